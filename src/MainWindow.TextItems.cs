/*
 * Supports editing text items on the drawing canvas and the text dialog around them.
 * BeginTextEditSession snapshots the selected text item's style, font, color, angle and canvas
 * position. CancelTextEditSession later either removes a newly placed item or restores that
 * snapshot, and ClearTextEditSessionState empties the snapshot fields. The static helpers build
 * small dialog pieces: repeat step buttons, row labels and color previews whose swatch is found
 * again by its tag. The dialog handlers copy dialog values into the hidden main-window controls
 * and into currentTextStyle, and keep the enabled and dimmed state of the fill options consistent
 * with the selected radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Holding the button repeats its click after 350 ms, then every 75 ms. Its height of 14 lets
    /// an up and a down button stack beside a 28-px number box.
    /// </summary>
    private static RepeatButton CreateTinyStepButton(string content)
    {
        return new RepeatButton
        {
            Delay = 350,
            Interval = 75,
            Content = content,
            Width = 16,
            Height = 14,
            Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 0, 0),
            FontSize = 7,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Starts a session only when the selection is a Grid tagged "TextItem"; otherwise it returns
    /// before taking any snapshot. The finalized flag is reset first so that even an early return
    /// leaves the session open.
    /// </summary>
    private void BeginTextEditSession()
    {
        textEditSessionFinalized = false;
        textEditingItem = selectedElement as Grid;
        if ((textEditingItem == null) || textEditingItem.Tag?.ToString() != "TextItem")
        {
            return;
        }

        // A newly placed item has nothing to restore, so the style snapshot stays null.
        // CancelTextEditSession then removes the item instead of restoring it.
        if (pendingNewText)
        {
            textEditingOriginalStyle = null;
            return;
        }

        var textBlock = FindDescendant<TextBlock>(textEditingItem, "TextContent");
        // The style is cloned so that later edits to the item's live DataContext cannot change the
        // snapshot. The font, size and color fall back to "Segoe UI", the selected toolbar size
        // and the current textColorHex when the item has no TextContent block.
        textEditingOriginalStyle = GetTextItemStyle(textEditingItem).Clone();
        textEditingOriginalFontFamily = textBlock?.FontFamily ?? new FontFamily("Segoe UI");
        textEditingOriginalFontSize = textBlock?.FontSize ?? GetSelectedFontSize();
        textEditingOriginalColorHex = (textBlock?.Foreground as SolidColorBrush)?.Color.ToString() ?? textColorHex;
        textEditingOriginalAngle = GetElementAngle(textEditingItem);
        textEditingOriginalLeft = GetCanvasLeft(textEditingItem);
        textEditingOriginalTop = GetCanvasTop(textEditingItem);
    }

    /// <summary>
    /// With no item under edit, it only marks the session finalized. Otherwise it undoes the
    /// session, keeps the text tool active and reports the cancellation in the status bar.
    /// </summary>
    private void CancelTextEditSession()
    {
        if (textEditingItem == null)
        {
            textEditSessionFinalized = true;
            return;
        }

        if (pendingNewText)
        {
            DrawingCanvas.Children.Remove(textEditingItem);
        }
        else if (textEditingOriginalStyle != null)
        {
            // A fresh clone is assigned so the snapshot itself stays untouched and could be
            // applied again. The shared textColorHex is also put back, because it is a window-wide
            // value rather than a per-item one.
            textEditingItem.DataContext = textEditingOriginalStyle.Clone();
            textColorHex = textEditingOriginalColorHex;
            RebuildTextItemVisual(
                textEditingItem,
                textEditingOriginalFontFamily ?? new FontFamily("Segoe UI"),
                textEditingOriginalFontSize,
                textEditingOriginalColorHex,
                true);
            // A new RotateTransform replaces whatever transform the edit left on the item,
            // restoring the saved angle.
            textEditingItem.RenderTransform = new RotateTransform(textEditingOriginalAngle);
            Canvas.SetLeft(textEditingItem, textEditingOriginalLeft);
            Canvas.SetTop(textEditingItem, textEditingOriginalTop);
        }

        // This is captured before pendingNewText is cleared. A removed new item therefore leaves
        // nothing selected, while a restored item is reselected.
        var editedItem = pendingNewText ? null : (FrameworkElement)textEditingItem;
        pendingNewText = false;
        textEditSessionFinalized = true;
        SelectTool(EditorTool.Text);
        // Selection is assigned after SelectTool, so the following visual and panel updates see
        // this value.
        selectedElement = editedItem;
        UpdateSelectionVisuals();
        UpdateToolPanels();
        UpdateToolHeader();
        StatusText.Text = "文字編集をキャンセルしました。文字ツールを継続します。";
    }

    /// <summary>
    /// Resets the snapshot fields to empty or zero and reopens the finalized flag, so no stale
    /// snapshot carries into the next session.
    /// </summary>
    private void ClearTextEditSessionState()
    {
        textEditingItem = null;
        textEditingOriginalStyle = null;
        textEditingOriginalFontFamily = null;
        textEditingOriginalFontSize = 0;
        textEditingOriginalAngle = 0;
        textEditingOriginalLeft = 0;
        textEditingOriginalTop = 0;
        textEditSessionFinalized = false;
    }

    /// <summary>
    /// Produces a semi-bold label with a 5-px bottom gap, already placed in the given grid row.
    /// </summary>
    private static TextBlock MakeLabel(string text, int row)
    {
        var label = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 5)
        };
        Grid.SetRow(label, row);
        return label;
    }

    /// <summary>
    /// Lays out a star-width swatch beside a fixed 16-px arrow column. The swatch is tagged
    /// "ColorSwatch" so SetColorPreviewColor can locate it later without keeping a reference.
    /// </summary>
    private static Grid CreateCompactColorPickerContent(string hex, out Border swatch)
    {
        var grid = new Grid
        {
            Margin = new Thickness(3, 0, 3, 0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });

        swatch = new Border
        {
            Tag = "ColorSwatch",
            Height = 20,
            Margin = new Thickness(0, 0, 4, 0),
            Background = BrushFromHex(hex),
            BorderBrush = new SolidColorBrush(Color.FromRgb(170, 176, 184)),
            BorderThickness = new Thickness(1)
        };
        grid.Children.Add(swatch);

        // The arrow is not hit-testable, so clicks on it fall through to the surrounding clickable
        // container.
        var arrow = new TextBlock
        {
            Text = "▼",
            FontSize = 9,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);

        return grid;
    }

    private static Border CreateColorPreview(string hex)
    {
        // The swatch output is not kept here. Later color changes find it through its
        // "ColorSwatch" tag.
        var content = CreateCompactColorPickerContent(hex, out var swatch);

        return new Border
        {
            Width = 64,
            Height = 28,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(213, 217, 223)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Child = content
        };
    }

    /// <summary>
    /// Does nothing when the preview is null, its child is not a Grid, or no tagged swatch exists.
    /// Only the swatch background changes; the frame and arrow stay as built.
    /// </summary>
    private static void SetColorPreviewColor(Border preview, string hex)
    {
        if (preview?.Child is Grid content)
        {
            var swatch = content.Children.OfType<Border>()
                .FirstOrDefault(child => child.Tag?.ToString() == "ColorSwatch");
            if (swatch != null)
            {
                swatch.Background = BrushFromHex(hex);
            }
        }
    }

    /// <summary>
    /// Returns without copying unless the dialog's text box and both font combo boxes exist.
    /// </summary>
    private void SyncHiddenTextControlsFromDialog()
    {
        if (textDialogTextBox == null || textDialogFontFamilyComboBox == null || textDialogFontSizeComboBox == null)
        {
            return;
        }

        // suppressTextApply is held true only while the three hidden controls are written, and is
        // cleared right after.
        suppressTextApply = true;
        TextInputBox.Text = textDialogTextBox.Text;
        // A FontFamily chosen from the list is copied by its Source name. Otherwise whatever text
        // was typed into the combo box is copied.
        FontFamilyComboBox.Text = textDialogFontFamilyComboBox.SelectedItem is FontFamily family ? family.Source : textDialogFontFamilyComboBox.Text;
        FontSizeComboBox.Text = textDialogFontSizeComboBox.Text;
        suppressTextApply = false;
    }

    /// <summary>
    /// A null element is ignored. A disabled element is dimmed to 45% opacity, and an enabled one
    /// is restored to full opacity.
    /// </summary>
    private void SetTextDialogElementEnabled(FrameworkElement element, bool enabled)
    {
        if (element is null)
        {
            return;
        }

        element.IsEnabled = enabled;
        element.Opacity = enabled ? 1 : 0.45;
    }

    /// <summary>
    /// Redraws the direction pad from scratch: a line across the pad, a dot at the start and an
    /// arrowhead at the end. The pad falls back to 60 × 60 when it has no positive size. For
    /// example, at 60 × 60 the center is (30, 30) and the radius is 60/2 − 7 = 23.
    /// </summary>
    private void UpdateTextDirectionPadVisual()
    {
        if (textDialogDirectionPadCanvas is null)
        {
            return;
        }

        textDialogDirectionPadCanvas.Children.Clear();
        var width = textDialogDirectionPadCanvas.Width > 0 ? textDialogDirectionPadCanvas.Width : 60;
        var height = textDialogDirectionPadCanvas.Height > 0 ? textDialogDirectionPadCanvas.Height : 60;
        var centerX = width / 2;
        var centerY = height / 2;
        var radius = Math.Min(width, height) / 2 - 7;

        var direction = textDialogRainbowDirectionComboBox?.SelectedItem?.ToString() ?? "上→下";
        // Each vector points from the center toward the arrow's start, and the end is the mirrored
        // point. The default (0, −1) at 60 × 60 gives a start of (30, 7) and an end of (30, 53), a
        // top-to-bottom arrow. Diagonals use ±1/√2 so the arrow keeps the same radius.
        var (dirX, dirY) = direction switch
        {
            "下→上" => (0.0, 1.0),
            "左→右" => (-1.0, 0.0),
            "右→左" => (1.0, 0.0),
            "左上→右下" => (-0.70710678, -0.70710678),
            "右下→左上" => (0.70710678, 0.70710678),
            "右上→左下" => (0.70710678, -0.70710678),
            "左下→右上" => (-0.70710678, 0.70710678),
            _ => (0.0, -1.0)
        };

        var arrowStartX = centerX + dirX * radius;
        var arrowStartY = centerY + dirY * radius;
        var arrowEndX = centerX - dirX * radius;
        var arrowEndY = centerY - dirY * radius;

        var line = new Line
        {
            X1 = arrowStartX,
            Y1 = arrowStartY,
            X2 = arrowEndX,
            Y2 = arrowEndY,
            Stroke = new SolidColorBrush(Color.FromRgb(83, 92, 104)),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        textDialogDirectionPadCanvas.Children.Add(line);

        var startDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Stroke = Brushes.White,
            StrokeThickness = 1,
            IsHitTestVisible = false
        };
        // The 7-px dot is offset by half its size so it is centered on the start point.
        Canvas.SetLeft(startDot, arrowStartX - 3.5);
        Canvas.SetTop(startDot, arrowStartY - 3.5);
        textDialogDirectionPadCanvas.Children.Add(startDot);

        var dx = arrowEndX - arrowStartX;
        var dy = arrowEndY - arrowStartY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // The length check skips the arrowhead when start and end coincide, which avoids dividing
        // by zero during normalization.
        if (length > 0.001)
        {
            dx /= length;
            dy /= length;
            // (px, py) is the unit direction turned 90 degrees and sets the arrowhead's
            // half-width. Default example: (dx, dy) = (0, 1) and (px, py) = (−1, 0). The triangle
            // is then (30, 53), (26.5, 46) and (33.5, 46): a 7-px deep head, 7 px wide.
            var px = -dy;
            var py = dx;
            var headSize = 7.0;
            var headHalf = 3.5;
            var arrowHead = new Polygon
            {
                Fill = new SolidColorBrush(Color.FromRgb(83, 92, 104)),
                IsHitTestVisible = false,
                Points = new PointCollection
                {
                    new Point(arrowEndX, arrowEndY),
                    new Point(arrowEndX - dx * headSize + px * headHalf, arrowEndY - dy * headSize + py * headHalf),
                    new Point(arrowEndX - dx * headSize - px * headHalf, arrowEndY - dy * headSize - py * headHalf)
                }
            };
            textDialogDirectionPadCanvas.Children.Add(arrowHead);
        }
    }

    /// <summary>
    /// The single-color and multi-color radios decide which group is active. The inactive group's
    /// panel is dimmed to 62% and its box loses the blue highlight.
    /// </summary>
    private void UpdateTextFillControls()
    {
        var singleEnabled = textDialogSingleFillRadio?.IsChecked == true;
        var multiEnabled = textDialogMultiFillRadio?.IsChecked == true;
        var grayBorder = new SolidColorBrush(Color.FromRgb(213, 217, 223));
        var blueBorder = new SolidColorBrush(Color.FromRgb(144, 186, 255));
        var panelSelected = new SolidColorBrush(Color.FromRgb(240, 247, 255));

        if (textDialogSingleFillPanel is not null) textDialogSingleFillPanel.Opacity = singleEnabled ? 1 : 0.62;
        if (textDialogMultiFillPanel is not null) textDialogMultiFillPanel.Opacity = multiEnabled ? 1 : 0.62;
        if (textDialogSingleFillBox is not null)
        {
            textDialogSingleFillBox.Background = singleEnabled ? panelSelected : Brushes.White;
            textDialogSingleFillBox.BorderBrush = singleEnabled ? blueBorder : grayBorder;
        }
        if (textDialogMultiFillBox is not null)
        {
            textDialogMultiFillBox.Background = multiEnabled ? panelSelected : Brushes.White;
            textDialogMultiFillBox.BorderBrush = multiEnabled ? blueBorder : grayBorder;
        }
        // Both top-level radios are always left enabled at full opacity, so the user can switch
        // between groups from either state.
        if (textDialogSingleFillRadio is not null)
        {
            textDialogSingleFillRadio.IsEnabled = true;
            textDialogSingleFillRadio.Opacity = 1;
        }
        if (textDialogMultiFillRadio is not null)
        {
            textDialogMultiFillRadio.IsEnabled = true;
            textDialogMultiFillRadio.Opacity = 1;
        }
        if (textDialogColorPreview is not null)
        {
            textDialogColorPreview.IsEnabled = singleEnabled;
            textDialogColorPreview.Opacity = singleEnabled ? 1 : 0.45;
        }

        var rainbowEnabled = textDialogRainbowFillRadio?.IsChecked == true;
        var gradientEnabled = textDialogTwoColorFillRadio?.IsChecked == true;
        // When multi-color is chosen but neither sub-option is checked, rainbow is checked so the
        // multi group always has a mode.
        if (multiEnabled && !rainbowEnabled && !gradientEnabled && textDialogRainbowFillRadio is not null)
        {
            textDialogRainbowFillRadio.IsChecked = true;
            rainbowEnabled = true;
        }

        foreach (var option in new[] { textDialogRainbowFillRadio, textDialogTwoColorFillRadio })
        {
            if (option is not null)
            {
                option.IsEnabled = multiEnabled;
            }
        }
        if (textDialogRainbowDirectionComboBox is not null)
        {
            textDialogRainbowDirectionComboBox.IsEnabled = multiEnabled;
            textDialogRainbowDirectionComboBox.Opacity = multiEnabled ? 1 : 0.45;
        }
        if (textDialogRainbowDirectionHost is not null)
        {
            textDialogRainbowDirectionHost.IsEnabled = multiEnabled;
            textDialogRainbowDirectionHost.Opacity = multiEnabled ? 1 : 0.45;
        }

        // The first two gradient previews stay visible in every state and are enabled only for
        // multi-color with two-color chosen. The third preview is always collapsed and disabled.
        var twoColorSelected = multiEnabled && gradientEnabled;
        if (textDialogGradientColor1Preview is not null)
        {
            textDialogGradientColor1Preview.Visibility = Visibility.Visible;
            textDialogGradientColor1Preview.IsEnabled = twoColorSelected;
            textDialogGradientColor1Preview.Opacity = twoColorSelected ? 1 : 0.38;
        }

        if (textDialogGradientColor2Preview is not null)
        {
            textDialogGradientColor2Preview.Visibility = Visibility.Visible;
            textDialogGradientColor2Preview.IsEnabled = twoColorSelected;
            textDialogGradientColor2Preview.Opacity = twoColorSelected ? 1 : 0.38;
        }
        if (textDialogGradientColor3Preview is not null)
        {
            textDialogGradientColor3Preview.Visibility = Visibility.Collapsed;
            textDialogGradientColor3Preview.IsEnabled = false;
        }

        // The fill-mode combo mirrors only the sub-option: "2色" when two-color is checked,
        // otherwise "レインボー", even while single-color is active.
        if (textDialogFillModeComboBox is not null)
        {
            textDialogFillModeComboBox.SelectedItem = gradientEnabled ? "2色" : "レインボー";
        }
        if (textDialogSmoothColorBoundariesCheckBox is not null)
        {
            textDialogSmoothColorBoundariesCheckBox.IsEnabled = multiEnabled;
            textDialogSmoothColorBoundariesCheckBox.Opacity = multiEnabled ? 1 : 0.45;
        }
        // The pad is redrawn last so it reflects the direction combo box's current selection.
        UpdateTextDirectionPadVisual();
    }

    /// <summary>
    /// Returns without changing the style if any of the twelve required dialog controls is missing.
    /// The optional ones fall back to defaults or are skipped.
    /// </summary>
    private void SyncCurrentTextStyleFromDialog()
    {
        if (textDialogBoldCheckBox is null || textDialogItalicCheckBox is null || textDialogUnderlineCheckBox is null ||
            textDialogVerticalCheckBox is null || textDialogAntiAliasCheckBox is null || textDialogOpacitySlider is null ||
            textDialogOutlineCheckBox is null || textDialogOutlineThicknessTextBox is null || textDialogShadowCheckBox is null ||
            textDialogShadowBlurSlider is null || textDialogShadowOpacitySlider is null || textDialogAnchorComboBox is null)
        {
            return;
        }

        currentTextStyle.SourceText = textDialogTextBox?.Text ?? TextInputBox.Text;
        // A font picked from the list wins. Otherwise non-blank typed text is used after trimming.
        // When neither applies, the previous FontFamilySource is kept.
        if (textDialogFontFamilyComboBox?.SelectedItem is FontFamily selectedFont)
        {
            currentTextStyle.FontFamilySource = selectedFont.Source;
        }
        else if (!string.IsNullOrWhiteSpace(textDialogFontFamilyComboBox?.Text))
        {
            currentTextStyle.FontFamilySource = textDialogFontFamilyComboBox.Text.Trim();
        }
        currentTextStyle.Bold = textDialogBoldCheckBox.IsChecked == true;
        currentTextStyle.Italic = textDialogItalicCheckBox.IsChecked == true;
        currentTextStyle.Underline = textDialogUnderlineCheckBox.IsChecked == true;
        currentTextStyle.Vertical = textDialogVerticalCheckBox.IsChecked == true;
        currentTextStyle.AntiAlias = textDialogAntiAliasCheckBox.IsChecked == true;
        // Sliders run in percent and are stored as fractions: for example, 75 becomes 0.75,
        // clamped to 0–1.
        currentTextStyle.Opacity = Math.Clamp(textDialogOpacitySlider.Value / 100, 0, 1);
        // Single-color takes priority, then two-color. Rainbow is the fallback when neither is
        // checked.
        currentTextStyle.FillMode = textDialogSingleFillRadio?.IsChecked == true ? "単色" : textDialogTwoColorFillRadio?.IsChecked == true ? "2色" : "レインボー";
        currentTextStyle.RainbowDirection = textDialogRainbowDirectionComboBox?.SelectedItem?.ToString() ?? "上→下";
        currentTextStyle.SmoothColorBoundaries = textDialogSmoothColorBoundariesCheckBox?.IsChecked == true;
        currentTextStyle.OutlineEnabled = textDialogOutlineCheckBox.IsChecked == true;
        // Parsing uses the invariant culture, so "2.5" is read with a period as the decimal
        // separator whatever the system locale. Unparsable text keeps the previous thickness, and
        // parsed values are clamped to 1–20, so 0.5 becomes 1.
        if (double.TryParse(textDialogOutlineThicknessTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var outlineThickness))
        {
            currentTextStyle.OutlineThickness = Math.Clamp(outlineThickness, 1, 20);
        }
        currentTextStyle.ShadowEnabled = textDialogShadowCheckBox.IsChecked == true;
        currentTextStyle.ShadowBlur = Math.Clamp(textDialogShadowBlurSlider.Value, 0, 30);
        currentTextStyle.ShadowOpacity = Math.Clamp(textDialogShadowOpacitySlider.Value / 100, 0, 1);
        // The shadow offsets are taken as parsed with no clamping. A missing or unparsable box
        // keeps the previous offset.
        if (double.TryParse(textDialogShadowXTextBox?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var shadowX))
        {
            currentTextStyle.ShadowX = shadowX;
        }
        if (double.TryParse(textDialogShadowYTextBox?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var shadowY))
        {
            currentTextStyle.ShadowY = shadowY;
        }
        currentTextStyle.Anchor = textDialogAnchorComboBox.SelectedItem?.ToString() ?? "中央";
        currentTextStyle.Alignment = textDialogAlignmentComboBox?.SelectedItem?.ToString() ?? "中央";

        // The readouts show the raw slider values rounded by the "0" format, so 62.6 displays as
        // "63%".
        if (textDialogOpacityText is not null)
        {
            textDialogOpacityText.Text = $"{textDialogOpacitySlider.Value:0}%";
        }
        if (textDialogShadowBlurText is not null)
        {
            textDialogShadowBlurText.Text = $"{textDialogShadowBlurSlider.Value:0}px";
        }
        if (textDialogShadowOpacityText is not null)
        {
            textDialogShadowOpacityText.Text = $"{textDialogShadowOpacitySlider.Value:0}%";
        }
    }
}
