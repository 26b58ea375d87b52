/*
 * Handles zooming, panning and the navigator preview for the workspace, and also loads the text
 * dialog's controls from the main toolbar and the current text style. Zoom entry points (resize,
 * fit, menu, zoom in and out) first set the shared currentZoom and fitToWindow fields and then
 * call ApplyZoom. ApplyZoom scales the editor, rescales every text item's selection chrome, and
 * then restores the scroll position in a callback that runs after layout. Once the scroll position
 * is settled, the pan cursor and the navigator rectangle are refreshed from the scroll viewer's
 * offsets, extent and viewport.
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
using System.Windows.Threading;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Both suppress flags stay raised while the dialog is filled, so change handlers on its
    /// controls do not write back or apply styles during the load. The finally block clears them
    /// even if an assignment throws. Only the three core controls are required; every other dialog
    /// control is null-checked on its own, so a partly built dialog still gets filled.
    /// </summary>
    private void SyncTextDialogFromHiddenControls()
    {
        if (textDialogTextBox is null || textDialogFontFamilyComboBox is null || textDialogFontSizeComboBox is null)
            return;

        suppressTextDialogEvents = true;
        suppressTextApply = true;
        try
        {
            textDialogTextBox.Text = TextInputBox.Text;
            textDialogFontFamilyComboBox.IsEnabled = true;
            textDialogFontFamilyComboBox.ItemsSource = FontFamilyComboBox.ItemsSource;
            // The font match ignores case on FontFamily.Source. If the main combo's ItemsSource is
            // not an IEnumerable<FontFamily>, the cast yields null and the main combo's selected
            // item is used instead.
            var matchingFont = (FontFamilyComboBox.ItemsSource as IEnumerable<FontFamily>)?.FirstOrDefault(font =>
                string.Equals(font.Source, currentTextStyle.FontFamilySource, StringComparison.OrdinalIgnoreCase));
            textDialogFontFamilyComboBox.SelectedItem = matchingFont ?? FontFamilyComboBox.SelectedItem;
            // The text falls back from the matched font, to the main combo's selected FontFamily,
            // to the raw style string. This way the editable combo still shows a name when no list
            // item matches.
            textDialogFontFamilyComboBox.Text = matchingFont?.Source ?? (FontFamilyComboBox.SelectedItem as FontFamily)?.Source ?? currentTextStyle.FontFamilySource;
            textDialogFontSizeComboBox.Text = FontSizeComboBox.Text;
            if (textDialogAngleText is not null) textDialogAngleText.Text = TextAngleText.Text;
            if (textDialogColorPreview is not null) SetColorPreviewColor(textDialogColorPreview, textColorHex);
            var fillMode = string.IsNullOrWhiteSpace(currentTextStyle.FillMode) ? "単色" : currentTextStyle.FillMode;
            // "3色" is written back into currentTextStyle as "2色". Opening the dialog therefore
            // changes the stored style, not only what the dialog shows.
            if (fillMode == "3色")
            {
                fillMode = "2色";
                currentTextStyle.FillMode = fillMode;
            }
            // A "単色" fill checks the single-colour card and shows rainbow as the multi-colour
            // choice.
            bool isSingleColor = fillMode == "単色";
            if (textDialogSingleFillRadio is not null) textDialogSingleFillRadio.IsChecked = isSingleColor;
            if (textDialogMultiFillRadio is not null) textDialogMultiFillRadio.IsChecked = !isSingleColor;
            if (textDialogFillModeComboBox is not null)
            {
                // With a single-colour fill, the multi-colour combo is preset to "レインボー". If the
                // chosen mode is not one of the combo's items, WPF leaves SelectedItem null, and
                // the next line falls back to "レインボー".
                textDialogFillModeComboBox.SelectedItem = isSingleColor ? "レインボー" : fillMode;
                if (textDialogFillModeComboBox.SelectedItem is null) textDialogFillModeComboBox.SelectedItem = "レインボー";
            }
            // The rainbow radio is checked for both "単色" and "レインボー", so a single-colour style
            // already has rainbow chosen if the user switches to multi-colour.
            if (textDialogRainbowFillRadio is not null) textDialogRainbowFillRadio.IsChecked = fillMode == "単色" || fillMode == "レインボー";
            if (textDialogTwoColorFillRadio is not null) textDialogTwoColorFillRadio.IsChecked = fillMode == "2色";
            if (textDialogRainbowDirectionComboBox is not null) textDialogRainbowDirectionComboBox.SelectedItem = currentTextStyle.RainbowDirection;
            if (textDialogAlignmentComboBox is not null) textDialogAlignmentComboBox.SelectedItem = currentTextStyle.Alignment;
            if (textDialogAlignLeftRadio is not null) textDialogAlignLeftRadio.IsChecked = currentTextStyle.Alignment == "左";
            if (textDialogAlignCenterRadio is not null) textDialogAlignCenterRadio.IsChecked = currentTextStyle.Alignment == "中央";
            if (textDialogAlignRightRadio is not null) textDialogAlignRightRadio.IsChecked = currentTextStyle.Alignment == "右";
            if (textDialogGradientColor1Preview is not null) SetColorPreviewColor(textDialogGradientColor1Preview, currentTextStyle.GradientColor1);
            if (textDialogGradientColor2Preview is not null) SetColorPreviewColor(textDialogGradientColor2Preview, currentTextStyle.GradientColor2);
            if (textDialogGradientColor3Preview is not null) SetColorPreviewColor(textDialogGradientColor3Preview, currentTextStyle.GradientColor3);
            if (textDialogSmoothColorBoundariesCheckBox is not null) textDialogSmoothColorBoundariesCheckBox.IsChecked = currentTextStyle.SmoothColorBoundaries;
            // Called after the fill radios, combo and gradient previews are set, while both
            // suppress flags are still raised.
            UpdateTextFillControls();
            if (textDialogBoldCheckBox is not null) textDialogBoldCheckBox.IsChecked = currentTextStyle.Bold;
            if (textDialogItalicCheckBox is not null) textDialogItalicCheckBox.IsChecked = currentTextStyle.Italic;
            if (textDialogUnderlineCheckBox is not null) textDialogUnderlineCheckBox.IsChecked = currentTextStyle.Underline;
            if (textDialogVerticalCheckBox is not null) textDialogVerticalCheckBox.IsChecked = currentTextStyle.Vertical;
            if (textDialogAntiAliasCheckBox is not null) textDialogAntiAliasCheckBox.IsChecked = currentTextStyle.AntiAlias;
            // Opacity is stored as a 0–1 fraction, but the slider and label use percent. For
            // example, 0.35 becomes a slider value of 35 and the text "35%".
            if (textDialogOpacitySlider is not null) textDialogOpacitySlider.Value = currentTextStyle.Opacity * 100.0;
            if (textDialogOpacityText is not null) textDialogOpacityText.Text = $"{currentTextStyle.Opacity * 100.0:0}%";
            if (textDialogOutlineCheckBox is not null) textDialogOutlineCheckBox.IsChecked = currentTextStyle.OutlineEnabled;
            if (textDialogOutlineColorPreview is not null) SetColorPreviewColor(textDialogOutlineColorPreview, currentTextStyle.OutlineColor);
            // Invariant culture keeps a dot as the decimal separator in any locale. "0.#" drops a
            // trailing zero, so 1.0 shows as "1" and 2.5 as "2.5".
            if (textDialogOutlineThicknessTextBox is not null) textDialogOutlineThicknessTextBox.Text = currentTextStyle.OutlineThickness.ToString("0.#", CultureInfo.InvariantCulture);
            if (textDialogShadowCheckBox is not null) textDialogShadowCheckBox.IsChecked = currentTextStyle.ShadowEnabled;
            if (textDialogShadowColorPreview is not null) SetColorPreviewColor(textDialogShadowColorPreview, currentTextStyle.ShadowColor);
            if (textDialogShadowBlurSlider is not null) textDialogShadowBlurSlider.Value = currentTextStyle.ShadowBlur;
            if (textDialogShadowBlurText is not null) textDialogShadowBlurText.Text = $"{currentTextStyle.ShadowBlur:0}px";
            if (textDialogShadowOpacitySlider is not null) textDialogShadowOpacitySlider.Value = currentTextStyle.ShadowOpacity * 100.0;
            if (textDialogShadowOpacityText is not null) textDialogShadowOpacityText.Text = $"{currentTextStyle.ShadowOpacity * 100.0:0}%";
            if (textDialogShadowXTextBox is not null) textDialogShadowXTextBox.Text = currentTextStyle.ShadowX.ToString("0.#", CultureInfo.InvariantCulture);
            if (textDialogShadowYTextBox is not null) textDialogShadowYTextBox.Text = currentTextStyle.ShadowY.ToString("0.#", CultureInfo.InvariantCulture);
            if (textDialogAnchorComboBox is not null) textDialogAnchorComboBox.SelectedItem = currentTextStyle.Anchor;
            // Alignment is set a second time, now with a "中央" fallback when the value matches no
            // item. The radios below override the earlier ones, and any value other than "左" or
            // "右", including empty, checks the centre radio.
            if (textDialogAlignmentComboBox is not null)
            {
                textDialogAlignmentComboBox.SelectedItem = currentTextStyle.Alignment;
                if (textDialogAlignmentComboBox.SelectedItem is null) textDialogAlignmentComboBox.SelectedItem = "中央";
            }
            if (textDialogAlignLeftRadio is not null) textDialogAlignLeftRadio.IsChecked = currentTextStyle.Alignment == "左";
            if (textDialogAlignCenterRadio is not null) textDialogAlignCenterRadio.IsChecked = currentTextStyle.Alignment != "左" && currentTextStyle.Alignment != "右";
            if (textDialogAlignRightRadio is not null) textDialogAlignRightRadio.IsChecked = currentTextStyle.Alignment == "右";
        }
        finally
        {
            suppressTextApply = false;
            suppressTextDialogEvents = false;
        }
    }

    /// <summary>
    /// The fit zoom is recomputed on every resize, so it is current whenever fit is chosen later.
    /// It is applied only in fit mode. Otherwise the zoom stays put and only the cursor is
    /// refreshed, because a size change can make the image pannable or not.
    /// </summary>
    private void WorkspaceHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (currentBitmap is null) return;
        CalculateFitZoom();
        if (fitToWindow)
        {
            currentZoom = currentFitZoom;
            ApplyZoom(true);
        }
        else
        {
            UpdateWorkspacePanCursor();
        }
    }

    /// <summary>
    /// Reserves 46 units on each axis, with at least 1 left, and takes the tighter of the two
    /// ratios. Example: a 1046×846 host and a 2000×1000 bitmap give 1000/2000 = 0.5 and 800/1000 =
    /// 0.8, so the fit zoom is 0.5. The cap of 1.0 means small images are never enlarged, and the
    /// floor is 0.02.
    /// </summary>
    private void CalculateFitZoom()
    {
        if (currentBitmap is null) return;
        double availWidth = Math.Max(1, WorkspaceHost.ActualWidth - 46);
        double availHeight = Math.Max(1, WorkspaceHost.ActualHeight - 46);
        double horizontalFit = availWidth / currentBitmap.PixelWidth;
        double verticalFit = availHeight / currentBitmap.PixelHeight;
        currentFitZoom = Math.Min(1.0, Math.Min(horizontalFit, verticalFit));
        currentFitZoom = Math.Max(0.02, currentFitZoom);
    }

    /// <summary>
    /// Enters fit mode and passes true so the image is re-centred after layout instead of keeping
    /// the old scroll centre.
    /// </summary>
    private void ApplyFitZoom()
    {
        if (currentBitmap is null) return;
        CalculateFitZoom();
        fitToWindow = true;
        currentZoom = currentFitZoom;
        ApplyZoom(true);
    }

    /// <summary>
    /// Extra padding around the pan area, outside fit mode, lets the image be scrolled past its
    /// edges. In fit mode the padding is 0, so no empty scrollable margin surrounds the fitted
    /// image.
    /// </summary>
    private void UpdateWorkspaceOverscrollPadding()
    {
        if (WorkspacePanArea is null) return;

        double pad = fitToWindow
            ? 0
            : WorkspaceOverscrollScreenPadding;

        WorkspacePanArea.Padding = new Thickness(pad);
    }

    /// <summary>
    /// The visual centre is captured as a fraction of the scroll extent before the scale changes,
    /// then turned back into offsets once the new extent is known. With centerAfterLayout true the
    /// capture is skipped and the view is re-centred instead.
    /// </summary>
    private void ApplyZoom(bool centerAfterLayout = false)
    {
        UpdateWorkspaceOverscrollPadding();

        // Zoom changes should expand/shrink the image around the current visual center.
        // This prevents the image from moving up when zoomed out and keeps the middle stable.
        double centerXRatio = 0.5;
        double centerYRatio = 0.5;

        if (!centerAfterLayout && WorkspaceScrollViewer is not null)
        {
            double extentWidth = Math.Max(1, WorkspaceScrollViewer.ExtentWidth);
            double extentHeight = Math.Max(1, WorkspaceScrollViewer.ExtentHeight);
            double viewportWidth = Math.Max(1, WorkspaceScrollViewer.ViewportWidth);
            double viewportHeight = Math.Max(1, WorkspaceScrollViewer.ViewportHeight);

            // When the extent is no wider than the viewport (0.5 tolerance), nothing scrolls, so
            // the middle is used. Example: offset 300, viewport 400 and extent 1600 give (300 +
            // 200) / 1600 = 0.3125.
            centerXRatio = extentWidth <= viewportWidth + 0.5
                ? 0.5
                : Math.Clamp((WorkspaceScrollViewer.HorizontalOffset + viewportWidth / 2.0) / extentWidth, 0.0, 1.0);

            centerYRatio = extentHeight <= viewportHeight + 0.5
                ? 0.5
                : Math.Clamp((WorkspaceScrollViewer.VerticalOffset + viewportHeight / 2.0) / extentHeight, 0.0, 1.0);
        }

        EditorScaleTransform.ScaleX = currentZoom;
        EditorScaleTransform.ScaleY = currentZoom;
        // Linear scaling below 100% zoom, high quality at 100% and above. The 0.999 threshold
        // keeps a zoom of exactly 1.0 on the high-quality branch despite rounding.
        RenderOptions.SetBitmapScalingMode(EditorRoot, currentZoom < 0.999 ? BitmapScalingMode.Linear : BitmapScalingMode.HighQuality);
        UpdateZoomDisplay();
        UpdateAllTextChromeScales();
        UpdateAllImportedImageScalingModes();

        // Crop handles are rescaled when a selection exists or its rectangle is still visible.
        if (hasCropSelection || CropSelectionRectangle.Visibility == Visibility.Visible)
        {
            UpdateCropHandles();
        }

        // Queued at Loaded priority so it runs after the layout pass that applies the new scale,
        // when ExtentWidth and ExtentHeight reflect the new size. Cursor and navigator updates are
        // also deferred so they see the final offsets.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (centerAfterLayout)
            {
                ResetWorkspacePan();
            }
            else if (WorkspaceScrollViewer is not null)
            {
                WorkspaceScrollViewer.UpdateLayout();
                double extentWidth = Math.Max(1, WorkspaceScrollViewer.ExtentWidth);
                double extentHeight = Math.Max(1, WorkspaceScrollViewer.ExtentHeight);
                double viewportWidth = Math.Max(1, WorkspaceScrollViewer.ViewportWidth);
                double viewportHeight = Math.Max(1, WorkspaceScrollViewer.ViewportHeight);
                // Continuing the example: a ratio of 0.3125, a new extent of 3200 and a viewport
                // of 400 give 0.3125 × 3200 − 200 = 800, so the same image point stays in the
                // middle.
                double newHorizontal = centerXRatio * extentWidth - viewportWidth / 2.0;
                double newVertical = centerYRatio * extentHeight - viewportHeight / 2.0;
                // Offsets are clamped to the range from 0 to extent minus viewport. When the
                // content is smaller than the viewport, the upper bound is 0.
                WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Clamp(newHorizontal, 0, Math.Max(0, extentWidth - viewportWidth)));
                WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Clamp(newVertical, 0, Math.Max(0, extentHeight - viewportHeight)));
            }

            UpdateWorkspacePanCursor();
            UpdateNavigator();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Only direct children of DrawingCanvas are visited, and only Grids tagged "TextItem" are
    /// treated as text items.
    /// </summary>
    private void UpdateAllTextChromeScales()
    {
        foreach (UIElement element in DrawingCanvas.Children)
        {
            if (element is Grid item && item.Tag?.ToString() == "TextItem")
                UpdateTextChromeScale(item);
        }
    }

    /// <summary>
    /// Each chrome size is a screen size multiplied by 1/zoom. That factor cancels a scale of
    /// currentZoom, so handles, dashes and padding keep the same on-screen size at every zoom.
    /// </summary>
    private void UpdateTextChromeScale(Grid item)
    {
        // The 0.02 floor keeps the division finite if currentZoom is zero or negative.
        double zoom = Math.Max(0.02, currentZoom);
        double inverseScale = 1.0 / zoom;

        // Example: at zoom 0.5 the inverse scale is 2, so the 6-unit padding becomes 12 canvas
        // units, which the 0.5 scale draws as 6 on screen.
        double selectionPadding     = 6.0 * inverseScale;
        double rotateHandleSize     = BaseRotateHandleSize * inverseScale;
        double deleteHandleSize     = BaseDeleteHandleSize * inverseScale;
        double rotateHandleGap      = 8.0 * inverseScale;
        double rotateLineLength     = BaseRotateLineLength * inverseScale;
        double contentPadding       = 6.0 * inverseScale;
        double deleteHandleOffset   = 4.0 * inverseScale;
        double rotateHandleExtraGap = 0.0 * inverseScale;

        Border? selection = FindDescendant<Border>(item, "SelectionBorder");
        FrameworkElement? textElement = selection?.Child as FrameworkElement;
        if (textElement is not null)
        {
            selection!.Padding = new Thickness(contentPadding);
            // The item is the text plus padding on both sides, but never smaller than a rotate
            // handle wide or 28 screen units high. The size is only changed when the selection
            // border's child is a FrameworkElement.
            item.Width = Math.Max(BaseRotateHandleSize * inverseScale, textElement.Width + (contentPadding * 2));
            item.Height = Math.Max(28 * inverseScale, textElement.Height + (contentPadding * 2));
        }

        foreach (UIElement child in item.Children)
        {
            if (child is Rectangle dash && (dash.Tag?.ToString() == "SelectionDashWhite" || dash.Tag?.ToString() == "SelectionDashBlack"))
            {
                // The stroke is one screen unit thick at any zoom. The half-unit margin keeps the
                // stroke inside the item's edge.
                dash.StrokeThickness = inverseScale;
                dash.Margin = new Thickness(0.5 * inverseScale);
            }
            else if (child is Thumb thumb)
            {
                var tag = thumb.Tag?.ToString() ?? string.Empty;
                if (tag == "RotateHandle")
                {
                    thumb.Width = rotateHandleSize;
                    thumb.Height = rotateHandleSize;
                    // The negative top margin lifts the rotate handle above the item by the line
                    // length plus half of the handle size and gap combined. rotateHandleExtraGap
                    // is always 0, so it adds nothing.
                    thumb.Margin = new Thickness(0, -(rotateLineLength + rotateHandleExtraGap + (rotateHandleSize + rotateHandleGap) / 2.0), 0, 0);
                }
                else
                {
                    // Any thumb not tagged "RotateHandle" is sized to selectionPadding. A margin
                    // of minus half that size centres it on its alignment point.
                    thumb.Width = selectionPadding;
                    thumb.Height = selectionPadding;
                    thumb.Margin = new Thickness(-selectionPadding / 2.0);
                    thumb.BorderThickness = new Thickness(inverseScale);
                }
            }
            else if (child is Button btn && btn.Tag?.ToString() == "DeleteHandle")
            {
                btn.Width = deleteHandleSize;
                btn.Height = deleteHandleSize;
                // The delete button sits outside the right edge by its own width plus the offset,
                // and slightly above the top.
                btn.Margin = new Thickness(0, -2.0 * inverseScale, -(deleteHandleSize + deleteHandleOffset), 0);
            }
            else if (child is Line line && (line.Tag?.ToString() == "RotateLineWhite" || line.Tag?.ToString() == "RotateLineBlack"))
            {
                // The line is one screen unit wide and drawn down its centre. Its negative top
                // margin places it directly above the item, joining the rotate handle.
                line.Width = inverseScale;
                line.Height = rotateLineLength;
                line.X1 = inverseScale / 2.0;
                line.X2 = inverseScale / 2.0;
                line.Y1 = 0;
                line.Y2 = rotateLineLength;
                line.StrokeThickness = inverseScale;
                line.Margin = new Thickness(0, -rotateLineLength, 0, 0);
            }
        }
    }

    private void ZoomButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no context menu is attached. Otherwise the menu opens anchored to the
        // button.
        if (ZoomButton.ContextMenu is null) return;
        ZoomButton.ContextMenu.PlacementTarget = ZoomButton;
        ZoomButton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// A menu item's Tag is either "Fit" or a zoom factor parsed with invariant culture; for
    /// example, "1.5" means 150%. Tags that do not parse are ignored, and parsed values are clamped
    /// to the range 0.05–3.0.
    /// </summary>
    private void ZoomMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap is null || sender is not MenuItem item) return;
        string tag = item.Tag?.ToString() ?? string.Empty;
        if (tag == "Fit")
        {
            ApplyFitZoom();
            return;
        }

        if (!double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out double zoom)) return;
        fitToWindow = false;
        currentZoom = Math.Clamp(zoom, 0.05, 3.0);
        ApplyZoom(false);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap is null) return;
        fitToWindow = false;
        // Takes the first zoomLevels entry more than 0.001 above the current zoom; the tolerance
        // stops an equal level from counting as a step up. With no such entry the result is 3.0,
        // and the result is capped at 3.0 either way.
        double next = zoomLevels.Where(z => z > currentZoom + 0.001).DefaultIfEmpty(3.0).First();
        currentZoom = Math.Min(3.0, next);
        ApplyZoom(false);
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap is null) return;
        fitToWindow = false;
        // Takes the last zoomLevels entry more than 0.001 below the current zoom. With none, it
        // uses 75% of the current zoom. Example: from 0.06 that gives 0.045, which the 0.05 floor
        // raises to 0.05.
        double next = zoomLevels.Where(z => z < currentZoom - 0.001).DefaultIfEmpty(Math.Max(0.05, currentZoom * 0.75)).Last();
        currentZoom = Math.Max(0.05, next);
        ApplyZoom(false);
    }

    private void UpdateZoomDisplay()
    {
        // The grid overlay is refreshed on every call, even when no bitmap is loaded.
        UpdateGridOverlay();
        if (currentBitmap is null)
        {
            ZoomButton.Content = "全体";
            return;
        }
        // Fit mode adds the "全体" prefix. For example, fit at 0.5 shows "全体 50%", and a manual 1.25
        // shows "125%".
        ZoomButton.Content = fitToWindow ? $"全体 {currentZoom * 100.0:0}%" : $"{currentZoom * 100.0:0}%";
    }

    private bool CanWorkspacePan()
    {
        if (currentBitmap is null || WorkspaceScrollViewer is null)
            return false;

        // Panning is possible only when the scroll extent exceeds the viewport by more than half a
        // unit on at least one axis. Overscroll padding counts towards the extent here.
        return WorkspaceScrollViewer.ExtentWidth > WorkspaceScrollViewer.ViewportWidth + 0.5 ||
               WorkspaceScrollViewer.ExtentHeight > WorkspaceScrollViewer.ViewportHeight + 0.5;
    }

    private bool IsNavigatorNeeded()
    {
        if (currentBitmap is null || WorkspaceScrollViewer is null)
            return false;

        // Uses the scaled bitmap size rather than the scroll extent, so overscroll padding alone
        // never shows the navigator.
        double imageWidth = Math.Max(1, currentBitmap.PixelWidth * currentZoom);
        double imageHeight = Math.Max(1, currentBitmap.PixelHeight * currentZoom);
        double viewportWidth = Math.Max(1, WorkspaceScrollViewer.ViewportWidth);
        double viewportHeight = Math.Max(1, WorkspaceScrollViewer.ViewportHeight);

        return imageWidth > viewportWidth + 0.5 || imageHeight > viewportHeight + 0.5;
    }

    /// <summary>
    /// Forces layout so the extent is current, then centres both axes. A negative slack is clamped
    /// to 0.
    /// </summary>
    private void ResetWorkspacePan()
    {
        if (WorkspaceScrollViewer is null) return;
        WorkspaceScrollViewer.UpdateLayout();
        WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Max(0.0, (WorkspaceScrollViewer.ExtentWidth - WorkspaceScrollViewer.ViewportWidth) / 2.0));
        WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Max(0.0, (WorkspaceScrollViewer.ExtentHeight - WorkspaceScrollViewer.ViewportHeight) / 2.0));
        UpdateWorkspacePanCursor();
        UpdateNavigator();
    }

    /// <summary>
    /// Reads the live key state, so the result reflects the keyboard at call time, not the event
    /// that triggered the call.
    /// </summary>
    private bool IsSpacePanActive()
    {
        return Keyboard.IsKeyDown(Key.Space);
    }

    private bool CanCtrlMoveSelectedDrawShapeAtCurrentPointer()
    {
        // Requires the Draw tool, Ctrl held, and a selected Shape in the active draw category. The
        // pointer must also be inside that shape's move bounds in canvas coordinates.
        if (WorkspaceHost is null || DrawingCanvas is null ||
            currentTool != EditorTool.Draw ||
            !Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            selectedElement is not Shape shape ||
            !IsShapeInActiveDrawCategory(shape))
            return false;

        Point point = Mouse.GetPosition(DrawingCanvas);
        Rect bounds = GetSelectedDrawShapeMoveBounds(shape);
        return bounds.Contains(point);
    }

    private bool CanMoveSelectedPenStrokeAtCurrentPointer()
    {
        // Same bounds test as the Ctrl variant, but for pen-tagged shapes. It needs no Ctrl and
        // depends on usePenStrokeMoveBounds.
        if (WorkspaceHost is null || DrawingCanvas is null ||
            currentTool != EditorTool.Draw ||
            !usePenStrokeMoveBounds ||
            selectedElement is not Shape shape ||
            !IsPenTag(shape.Tag?.ToString()))
            return false;

        Point point = Mouse.GetPosition(DrawingCanvas);
        Rect bounds = GetSelectedDrawShapeMoveBounds(shape);
        return bounds.Contains(point);
    }

    private void UpdateWorkspacePanCursor()
    {
        if (WorkspaceHost is null)
            return;

        // Checks run in priority order: an armed paint bucket wins over space-panning, which wins
        // over the move cursor, and the arrow is the default.
        if (paintBucketArmed && currentTool == EditorTool.Paint)
        {
            WorkspaceHost.Cursor = GetPaintBucketCursor();
        }
        else if (IsSpacePanActive() && CanWorkspacePan())
        {
            WorkspaceHost.Cursor = Cursors.Hand;
        }
        else if (CanMoveSelectedPenStrokeAtCurrentPointer() || CanCtrlMoveSelectedDrawShapeAtCurrentPointer())
        {
            WorkspaceHost.Cursor = Cursors.SizeAll;
        }
        else
        {
            WorkspaceHost.Cursor = Cursors.Arrow;
        }
    }

    private void WorkspaceScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Every scroll, including ones made in the deferred ApplyZoom callback, moves the
        // navigator rectangle.
        UpdateNavigator();
    }

    private void UpdateNavigator()
    {
        if (NavigatorPanel is null || NavigatorCanvas is null || NavigatorImageBorder is null || NavigatorImage is null || NavigatorViewportRect is null)
            return;

        if (currentBitmap is null || WorkspaceScrollViewer is null)
        {
            NavigatorPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Layout is forced so the viewport sizes read below are current before visibility is
        // decided.
        WorkspaceScrollViewer.UpdateLayout();
        bool need = IsNavigatorNeeded();
        NavigatorPanel.Visibility = need ? Visibility.Visible : Visibility.Collapsed;
        if (!need)
            return;

        double docWidth = Math.Max(1, currentBitmap.PixelWidth);
        double docHeight = Math.Max(1, currentBitmap.PixelHeight);
        // One scale fits the whole document inside the preview's maximum box without distortion.
        // The 0.01 floor and the 48×22 minimum keep very large or very thin documents visible.
        double navScale = Math.Min(NavigatorMaxPreviewWidth / docWidth, NavigatorMaxPreviewHeight / docHeight);
        navScale = Math.Max(0.01, navScale);

        double previewWidth = Math.Max(48, docWidth * navScale);
        double previewHeight = Math.Max(22, docHeight * navScale);

        NavigatorCanvas.Width = previewWidth;
        NavigatorCanvas.Height = previewHeight;
        NavigatorImageBorder.Width = previewWidth;
        NavigatorImageBorder.Height = previewHeight;
        NavigatorImage.Source = currentBitmap;

        // Scroll offsets include the overscroll padding before the image starts, so it is
        // subtracted before converting offsets into image fractions.
        double activeOverscrollPadding = fitToWindow ? 0.0 : WorkspaceOverscrollScreenPadding;
        double imageWidth = Math.Max(1, docWidth * currentZoom);
        double imageHeight = Math.Max(1, docHeight * currentZoom);
        double viewportWidth = Math.Max(1, WorkspaceScrollViewer.ViewportWidth);
        double viewportHeight = Math.Max(1, WorkspaceScrollViewer.ViewportHeight);

        // Each visible edge is a 0–1 fraction of the scaled image. Example: padding 0, horizontal
        // offset 500, viewport 400 and an image 2000 wide give a left of 0.25 and a right of 0.45.
        double visibleLeft = Math.Clamp((WorkspaceScrollViewer.HorizontalOffset - activeOverscrollPadding) / imageWidth, 0.0, 1.0);
        double visibleTop = Math.Clamp((WorkspaceScrollViewer.VerticalOffset - activeOverscrollPadding) / imageHeight, 0.0, 1.0);
        double visibleRight = Math.Clamp((WorkspaceScrollViewer.HorizontalOffset + viewportWidth - activeOverscrollPadding) / imageWidth, 0.0, 1.0);
        double visibleBottom = Math.Clamp((WorkspaceScrollViewer.VerticalOffset + viewportHeight - activeOverscrollPadding) / imageHeight, 0.0, 1.0);

        double x = previewWidth * visibleLeft;
        double y = previewHeight * visibleTop;
        // The rectangle is at least 10 units on each side so it stays grabbable. If that minimum
        // pushes it past the preview's edge, the next lines shift it back inside.
        double w = Math.Max(10, previewWidth * Math.Max(0.0, visibleRight - visibleLeft));
        double h = Math.Max(10, previewHeight * Math.Max(0.0, visibleBottom - visibleTop));

        if (x + w > previewWidth) x = Math.Max(0, previewWidth - w);
        if (y + h > previewHeight) y = Math.Max(0, previewHeight - h);

        // Width and height are also capped at the preview size, so the rectangle never overflows
        // the preview.
        NavigatorViewportRect.Width = Math.Min(previewWidth, w);
        NavigatorViewportRect.Height = Math.Min(previewHeight, h);
        Canvas.SetLeft(NavigatorViewportRect, x);
        Canvas.SetTop(NavigatorViewportRect, y);
    }

    /// <summary>
    /// Hit-tests against the rectangle's canvas position. An unset Canvas.Left or Canvas.Top reads
    /// as NaN and is treated as 0, and each dimension is at least 1 unit.
    /// </summary>
    private bool IsPointInsideNavigatorViewport(Point point)
    {
        if (NavigatorViewportRect is null) return false;
        double left = Canvas.GetLeft(NavigatorViewportRect);
        double top = Canvas.GetTop(NavigatorViewportRect);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        Rect rect = new Rect(
            left,
            top,
            Math.Max(1, NavigatorViewportRect.Width),
            Math.Max(1, NavigatorViewportRect.Height));

        return rect.Contains(point);
    }
}
