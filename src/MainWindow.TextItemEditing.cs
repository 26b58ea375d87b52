/*
 * Builds and edits the text items placed on the drawing canvas, and holds helpers for
 * speech-bubble transforms and bubble settings. CreateTextItem puts together a Grid that holds the
 * text visual, a dashed selection outline, four corner resize thumbs and a rotate handle with its
 * guide line. All of these start collapsed. The resize and rotate thumbs change the item's font
 * size, position and angle directly while dragging, and push one history snapshot when the drag
 * ends. ApplyTextSettingsToItem and LoadTextSettingsFromItem copy style and font settings between
 * an item and currentTextStyle and the panel and dialog controls, raising the suppress flags while
 * they write control text from code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using SkiaSharp;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        private Grid CreateTextItem(string text, FontFamily fontFamily, double fontSize, string colorHex, double angle, TextItemStyle itemStyle = null)
        {
            // The style is cloned, from the given style or from currentTextStyle, so each item
            // owns its own copy and later edits to the source don't leak into it. Blank or
            // whitespace text is replaced by a fixed default string.
            var style = itemStyle?.Clone() ?? currentTextStyle.Clone();
            style.SourceText = string.IsNullOrWhiteSpace(text) ? "テキスト" : text;
            // Font size is kept within 6 and MaxTextFontSize before the visual is built, so a size
            // of 2 becomes 6.
            fontSize = Math.Clamp(fontSize, 6.0, MaxTextFontSize);
            // The rotation sits on the grid with origin (0.5, 0.5), so the angle turns the item
            // about its own centre. The rotate drag handler relies on this when it measures angles
            // from the item's centre.
            var grid = new Grid
            {
                Tag = "TextItem",
                Cursor = System.Windows.Input.Cursors.SizeAll,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new RotateTransform(angle),
                DataContext = style,
                Opacity = 1.0,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            var borderVisual = new System.Windows.Controls.Border
            {
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Tag = "SelectionBorder",
                Child = BuildTextVisual(style, fontFamily, fontSize, colorHex)
            };
            grid.Children.Add(borderVisual);
            // White and black outlines share the same 1-on/1-off dash, and the black one is offset
            // by 1. The two therefore alternate pixel by pixel, and the outline stays visible on
            // both light and dark backgrounds.
            var dashWhite = new Rectangle
            {
                Tag = "SelectionDashWhite",
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 1, 1 },
                StrokeDashCap = System.Windows.Media.PenLineCap.Flat,
                Fill = System.Windows.Media.Brushes.Transparent,
                Margin = new Thickness(0.5),
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            // Aliased edges keep the 1-pixel dashes crisp instead of blurring into grey.
            RenderOptions.SetEdgeMode(dashWhite, EdgeMode.Aliased);
            var dashBlack = new Rectangle
            {
                Tag = "SelectionDashBlack",
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 1, 1 },
                StrokeDashOffset = 1,
                StrokeDashCap = System.Windows.Media.PenLineCap.Flat,
                Fill = System.Windows.Media.Brushes.Transparent,
                Margin = new Thickness(0.5),
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(dashBlack, EdgeMode.Aliased);
            grid.Children.Add(dashWhite);
            grid.Children.Add(dashBlack);
            // The text visual is measured with unlimited space to get its natural size. When it is
            // a Grid, its explicit Width and Height are used instead of DesiredSize.
            borderVisual.Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (borderVisual.Child is Grid tvMeasured)
            {
                // The item is the text size plus 10 of padding, with a floor of
                // BaseRotateHandleSize wide and 28 high. For example, an 80×20 text gives a 90×30
                // item, and a 10×10 text gives a 28-high item.
                grid.Width = Math.Max(BaseRotateHandleSize, tvMeasured.Width + 10.0);
                grid.Height = Math.Max(28.0, tvMeasured.Height + 10.0);
            }
            else
            {
                grid.Width = Math.Max(BaseRotateHandleSize, borderVisual.Child.DesiredSize.Width + 10.0);
                grid.Height = Math.Max(28.0, borderVisual.Child.DesiredSize.Height + 10.0);
            }
            // Each corner thumb carries its corner name in Tag. The resize handlers read "Left"
            // and "Top" from that name to pick the fixed opposite corner.
            AddTextResizeThumb(grid, "TopLeft", HorizontalAlignment.Left, VerticalAlignment.Top, System.Windows.Input.Cursors.SizeNWSE);
            AddTextResizeThumb(grid, "TopRight", HorizontalAlignment.Right, VerticalAlignment.Top, System.Windows.Input.Cursors.SizeNESW);
            AddTextResizeThumb(grid, "BottomLeft", HorizontalAlignment.Left, VerticalAlignment.Bottom, System.Windows.Input.Cursors.SizeNESW);
            AddTextResizeThumb(grid, "BottomRight", HorizontalAlignment.Right, VerticalAlignment.Bottom, System.Windows.Input.Cursors.SizeNWSE);
            // The negative top margin of BaseRotateLineLength puts this guide line just above the
            // item's top edge, reaching up towards the rotate handle. Like the outline, it pairs
            // with a black copy whose dash offset is 1.
            var rotateLineVisibleWhite = new Line
            {
                Width = 1,
                Height = BaseRotateLineLength,
                X1 = 0.5,
                Y1 = 0,
                X2 = 0.5,
                Y2 = BaseRotateLineLength,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 1, 1 },
                StrokeDashOffset = 0,
                StrokeDashCap = System.Windows.Media.PenLineCap.Flat,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -BaseRotateLineLength, 0, 0),
                Tag = "RotateLineWhite",
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(rotateLineVisibleWhite, EdgeMode.Aliased);
            grid.Children.Add(rotateLineVisibleWhite);
            var rotateLineVisibleBlack = new Line
            {
                Width = 1,
                Height = BaseRotateLineLength,
                X1 = 0.5,
                Y1 = 0,
                X2 = 0.5,
                Y2 = BaseRotateLineLength,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 1, 1 },
                StrokeDashOffset = 1,
                StrokeDashCap = System.Windows.Media.PenLineCap.Flat,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -BaseRotateLineLength, 0, 0),
                Tag = "RotateLineBlack",
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(rotateLineVisibleBlack, EdgeMode.Aliased);
            grid.Children.Add(rotateLineVisibleBlack);
            // The 24×24 handle sits 44 above the item's top edge, centred horizontally. Its drag
            // turns the item, and when the drag completes it records history like the resize
            // thumbs do.
            var rotateHandle = new Thumb
            {
                Width = 24,
                Height = 24,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = "RotateHandle",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -44, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed,
                Template = CreateRotateThumbTemplate()
            };
            rotateHandle.DragDelta += TextRotateThumb_DragDelta;
            rotateHandle.DragCompleted += TextTransform_DragCompleted;
            grid.Children.Add(rotateHandle);
            MakeElementEditable(grid);
            UpdateTextChromeScale(grid);
            return grid;
        }

        private void AddTextResizeThumb(Grid item, string direction, HorizontalAlignment horizontal, VerticalAlignment vertical, System.Windows.Input.Cursor cursor)
        {
            // A margin of -3 on a 6×6 thumb centres it on the item's corner rather than inside it.
            var thumb = new Thumb
            {
                Width = 6,
                Height = 6,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = System.Windows.Media.Brushes.Black,
                BorderThickness = new Thickness(1),
                Cursor = cursor,
                Tag = direction,
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Margin = new Thickness(-3),
                Visibility = System.Windows.Visibility.Collapsed,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            RenderOptions.SetEdgeMode(thumb, EdgeMode.Aliased);
            thumb.DragStarted += TextResizeThumb_DragStarted;
            thumb.DragDelta += TextResizeThumb_DragDelta;
            thumb.DragCompleted += TextTransform_DragCompleted;
            item.Children.Add(thumb);
        }

        /// <summary>
        /// The font is resolved in order: the dialog's selected font, then the dialog's typed text,
        /// then currentTextStyle's source. Only when both text sources are blank does the main
        /// panel's selected font win. Otherwise the chosen source name goes to ResolveFontFamily.
        /// </summary>
        private FontFamily GetCurrentDialogFontFamily()
        {
            if (textDialogFontFamilyComboBox?.SelectedItem is FontFamily selected)
            {
                return selected;
            }
            var source = textDialogFontFamilyComboBox?.Text;
            if (string.IsNullOrWhiteSpace(source))
            {
                source = currentTextStyle.FontFamilySource;
            }
            if (string.IsNullOrWhiteSpace(source))
            {
                if (FontFamilyComboBox.SelectedItem is FontFamily fallback)
                {
                    return fallback;
                }
            }
            return ResolveFontFamily(source);
        }

        private double GetCurrentDialogFontSize()
        {
            // Parsing uses the invariant culture, so "12.5" works but "12,5" fails. Failed, zero
            // or negative input falls back to GetSelectedFontSize. Accepted values are clamped, so
            // "3" gives 6.
            return double.TryParse(textDialogFontSizeComboBox?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0
                ? Math.Clamp(value, 6.0, MaxTextFontSize)
                : GetSelectedFontSize();
        }

        private void ApplyTextSettingsToItem(Grid item)
        {
            // The canvas position is read before the visual is rebuilt and written back
            // afterwards, so the item keeps its top-left position.
            var pos = new System.Windows.Point(GetCanvasLeft(item), GetCanvasTop(item));
            var style = GetTextItemStyle(item);
            // Every style field is copied from currentTextStyle onto the item's own style object.
            // The font source copied here is then replaced by the dialog's resolved family, which
            // is also written back into currentTextStyle.
            style.SourceText = string.IsNullOrWhiteSpace(TextInputBox.Text) ? "テキスト" : TextInputBox.Text;
            style.FontFamilySource = currentTextStyle.FontFamilySource;
            style.Bold = currentTextStyle.Bold;
            style.Italic = currentTextStyle.Italic;
            style.Underline = currentTextStyle.Underline;
            style.Vertical = currentTextStyle.Vertical;
            style.AntiAlias = currentTextStyle.AntiAlias;
            style.Opacity = currentTextStyle.Opacity;
            style.FillMode = currentTextStyle.FillMode;
            style.RainbowDirection = currentTextStyle.RainbowDirection;
            style.GradientColor1 = currentTextStyle.GradientColor1;
            style.GradientColor2 = currentTextStyle.GradientColor2;
            style.GradientColor3 = currentTextStyle.GradientColor3;
            style.SmoothColorBoundaries = currentTextStyle.SmoothColorBoundaries;
            style.OutlineEnabled = currentTextStyle.OutlineEnabled;
            style.OutlineColor = currentTextStyle.OutlineColor;
            style.OutlineThickness = currentTextStyle.OutlineThickness;
            style.ShadowEnabled = currentTextStyle.ShadowEnabled;
            style.ShadowColor = currentTextStyle.ShadowColor;
            style.ShadowBlur = currentTextStyle.ShadowBlur;
            style.ShadowOpacity = currentTextStyle.ShadowOpacity;
            style.ShadowX = currentTextStyle.ShadowX;
            style.ShadowY = currentTextStyle.ShadowY;
            style.Anchor = currentTextStyle.Anchor;
            style.Alignment = currentTextStyle.Alignment;
            var family = GetCurrentDialogFontFamily();
            style.FontFamilySource = family.Source;
            currentTextStyle.FontFamilySource = family.Source;
            double requestedFontSize = GetCurrentDialogFontSize();
            // The requested size is clamped once more. Should that change it, the size boxes
            // below are updated to show the size actually used.
            double fontSize = ClampTextFontSize(style, family, requestedFontSize, textColorHex);
            RebuildTextItemVisual(item, family, fontSize, textColorHex, true);
            Canvas.SetLeft(item, pos.X);
            Canvas.SetTop(item, pos.Y);
            // The tolerance of 0.05 matches the "0.#" display format, so the boxes are only
            // rewritten when the shown value would differ. For example, a request for 200 clamped
            // to 150 shows "150". The suppress flags are raised only while the text is set from
            // code.
            if (Math.Abs(fontSize - requestedFontSize) > 0.05)
            {
                suppressTextApply = true;
                FontSizeComboBox.Text = fontSize.ToString("0.#", CultureInfo.InvariantCulture);
                suppressTextApply = false;
                if (textDialogFontSizeComboBox != null)
                {
                    suppressTextDialogEvents = true;
                    textDialogFontSizeComboBox.Text = FontSizeComboBox.Text;
                    suppressTextDialogEvents = false;
                }
            }
        }

        private void LoadTextSettingsFromItem(Grid item)
        {
            // The item's TextBlock tagged "TextContent" is the source of truth for font family and
            // size. Without one, nothing is loaded.
            var tv = FindDescendant<TextBlock>(item, "TextContent");
            if (tv == null) return;
            var style = GetTextItemStyle(item);
            style.FontFamilySource = tv.FontFamily.Source;
            // currentTextStyle gets a clone, so later panel edits change the item only through an
            // explicit apply.
            currentTextStyle = style.Clone();
            suppressTextApply = true;
            TextInputBox.Text = style.SourceText;
            FontFamilyComboBox.Text = tv.FontFamily.Source;
            FontSizeComboBox.Text = tv.FontSize.ToString("0.#", CultureInfo.InvariantCulture);
            // The colour is only taken from a solid brush. For any other kind of foreground brush,
            // textColorHex and the palette keep their previous value.
            if (tv.Foreground is System.Windows.Media.SolidColorBrush brush)
            {
                textColorHex = brush.Color.ToString();
                UpdatePaletteSelection(TextColorPalette, textColorHex);
            }
            TextAngleText.Text = $"角度 {GetElementAngle(item):0}°";
            suppressTextApply = false;
            // The dialog is synced after suppressTextApply is cleared, from the hidden controls
            // just filled.
            SyncTextDialogFromHiddenControls();
        }

        private void TextResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (sender is not Thumb thumb || thumb.Parent is not Grid item) return;
            var tv = FindDescendant<TextBlock>(item, "TextContent");
            if (tv == null) return;
            // A snapshot of the item's size, position, font size and the mouse position on
            // DrawingCanvas is stored on the thumb itself. Every later delta is computed from this
            // fixed start rather than from summed drag changes, so rounding does not build up. A
            // thumb with no Tag acts as BottomRight.
            thumb.DataContext = new TextResizeState
            {
                Item = item,
                Direction = thumb.Tag?.ToString() ?? "BottomRight",
                InitialWidth = item.Width,
                InitialHeight = item.Height,
                InitialLeft = GetCanvasLeft(item),
                InitialTop = GetCanvasTop(item),
                InitialFontSize = tv.FontSize,
                InitialMouse = System.Windows.Input.Mouse.GetPosition(DrawingCanvas)
            };
            e.Handled = true;
        }

        private void TextResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb || thumb.DataContext is not TextResizeState state) return;
            var mouse = System.Windows.Input.Mouse.GetPosition(DrawingCanvas);
            // The anchor is the corner opposite the dragged thumb, taken from the starting bounds.
            // For a TopLeft drag of an item at (0,0) sized 100×50, the anchor is (100,50).
            var anchor = new System.Windows.Point(
                state.Direction.Contains("Left", StringComparison.Ordinal) ? state.InitialLeft + state.InitialWidth : state.InitialLeft,
                state.Direction.Contains("Top", StringComparison.Ordinal) ? state.InitialTop + state.InitialHeight : state.InitialTop);
            var initialDrag = state.InitialMouse - anchor;
            var currentDrag = mouse - anchor;
            // The scale is the current drag projected onto the starting drag, divided by the
            // starting drag's squared length. Moving sideways to the drag line therefore changes
            // nothing. In the example, a start at (0,0) gives (-100,-50), and a mouse at
            // (-100,-50) gives (-200,-100). The dot product 25000 over 12500 gives a scale of 2.
            // The floor of 1 avoids dividing by zero when the drag starts on the anchor.
            double denominator = Math.Max(1.0, initialDrag.LengthSquared);
            double scale = Vector.Multiply(currentDrag, initialDrag) / denominator;
            scale = Math.Clamp(scale, 0.05, 20.0);
            // The scale is clamped to 0.05 through 20, then the font size to 6 through
            // MaxTextFontSize, then ClampTextFontSize may limit it further. In the example, font
            // 20 becomes 40.
            double newFontSize = Math.Clamp(state.InitialFontSize * scale, 6.0, MaxTextFontSize);
            var family = GetCurrentDialogFontFamily();
            var style = GetTextItemStyle(state.Item);
            double clampedFontSize = ClampTextFontSize(style, family, newFontSize, textColorHex);
            RebuildTextItemVisual(state.Item, family, clampedFontSize, textColorHex, true);
            double newLeft = state.InitialLeft;
            double newTop = state.InitialTop;
            // After the rebuild gives the item its new size, left and top drags move the origin by
            // the size change. This keeps the right or bottom edge fixed at the anchor, so in the
            // example the new left is 100 minus the new width.
            if (state.Direction.Contains("Left", StringComparison.Ordinal))
            {
                newLeft = state.InitialLeft + state.InitialWidth - state.Item.Width;
            }
            if (state.Direction.Contains("Top", StringComparison.Ordinal))
            {
                newTop = state.InitialTop + state.InitialHeight - state.Item.Height;
            }
            Canvas.SetLeft(state.Item, newLeft);
            Canvas.SetTop(state.Item, newTop);
            // Positions are rounded to whole units for the dialog boxes, with events suppressed so
            // these writes don't feed back into the item.
            if (textDialogXTextBox != null && textDialogYTextBox != null)
            {
                suppressTextDialogEvents = true;
                textDialogXTextBox.Text = Math.Round(newLeft).ToString(CultureInfo.InvariantCulture);
                textDialogYTextBox.Text = Math.Round(newTop).ToString(CultureInfo.InvariantCulture);
                suppressTextDialogEvents = false;
            }
            FontSizeComboBox.Text = clampedFontSize.ToString("0.#", CultureInfo.InvariantCulture);
            if (textDialogFontSizeComboBox != null)
            {
                suppressTextDialogEvents = true;
                textDialogFontSizeComboBox.Text = FontSizeComboBox.Text;
                suppressTextDialogEvents = false;
            }
            RequestSkiaBridgeRedraw();
            e.Handled = true;
        }

        private void TextRotateThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb || thumb.Parent is not Grid item) return;
            var mouse = System.Windows.Input.Mouse.GetPosition(DrawingCanvas);
            // The centre is found in canvas coordinates, matching the grid's centred rotation
            // origin.
            double centerX = GetCanvasLeft(item) + item.Width / 2.0;
            double centerY = GetCanvasTop(item) + item.Height / 2.0;
            // Adding 90 makes straight up 0°. A mouse directly above the centre gives Atan2 of
            // -90, plus 90, which is 0. A mouse to the right gives 90, so angles grow clockwise on
            // screen.
            double angle = Math.Atan2(mouse.Y - centerY, mouse.X - centerX) * 180.0 / Math.PI + 90.0;
            angle = NormalizeAngle(angle);
            // The existing flip state is read back and passed in, so rotating keeps any mirroring.
            ApplyGenericObjectTransform(item, angle, GetGenericObjectFlipX(item), GetGenericObjectFlipY(item));
            TextAngleText.Text = $"角度 {angle:0}°";
            if (textDialogAngleText != null) textDialogAngleText.Text = TextAngleText.Text;
            UpdateObjectRotationControls();
            MarkModified();
            RequestSkiaBridgeRedraw();
            e.Handled = true;
        }

        private void TextTransform_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Only the end of a resize or rotate drag records history, giving one undo step per
            // drag instead of one per mouse move.
            PushHistorySnapshot();
            e.Handled = true;
        }

        /// <summary>
        /// Folds any angle into the range above -180 up to 180. For example, 370 becomes 10, and
        /// -180 becomes 180.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            while (angle > 180.0) angle -= 360.0;
            while (angle <= -180.0) angle += 360.0;
            return angle;
        }

        /// <summary>
        /// Reads angle and scale from any of three transform shapes: a lone rotate, a lone scale,
        /// or a group. In a group, scales multiply and angles add, and only the summed group angle
        /// is normalised. For example, a group of scale (-1,1) and rotate 200 gives scaleX -1 and
        /// angle -160. Any other transform reports the defaults of 0 and 1,1.
        /// </summary>
        private static void GetBubbleTransformState(Path bubble, out double angle, out double scaleX, out double scaleY)
        {
            angle = 0.0;
            scaleX = 1.0;
            scaleY = 1.0;
            if (bubble.RenderTransform is RotateTransform rotate) angle = rotate.Angle;
            else if (bubble.RenderTransform is ScaleTransform scale) { scaleX = scale.ScaleX; scaleY = scale.ScaleY; }
            else if (bubble.RenderTransform is TransformGroup group)
            {
                foreach (var child in group.Children)
                {
                    if (child is ScaleTransform childScale) { scaleX *= childScale.ScaleX; scaleY *= childScale.ScaleY; }
                    else if (child is RotateTransform childRotate) angle += childRotate.Angle;
                }
                angle = NormalizeAngle(angle);
            }
        }

        /// <summary>
        /// The old transform is always replaced by a group of scale then rotate, centred. This is a
        /// shape GetBubbleTransformState reads back exactly.
        /// </summary>
        private static void ApplyBubbleTransform(Path bubble, double angle, double scaleX, double scaleY)
        {
            bubble.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(scaleX, scaleY));
            group.Children.Add(new RotateTransform(angle));
            bubble.RenderTransform = group;
        }

        /// <summary>
        /// A flip is stored as a negative scale, so the sign alone reports it.
        /// </summary>
        private static bool GetBubbleFlipX(Path bubble)
        {
            GetBubbleTransformState(bubble, out _, out double scaleX, out _);
            return scaleX < 0;
        }

        private static bool GetBubbleFlipY(Path bubble)
        {
            GetBubbleTransformState(bubble, out _, out _, out double scaleY);
            return scaleY < 0;
        }

        private void TextColorSwatch_Click(object sender, RoutedEventArgs e)
        {
            // Each swatch button carries its colour string in Tag. Buttons without a string Tag
            // are ignored.
            if (sender is not Button button || button.Tag is not string hex) return;
            textColorHex = hex;
            UpdatePaletteSelection(TextColorPalette, textColorHex);
            SyncTextDialogFromHiddenControls();
            AutoApplyTextSettings();
        }

        private void AdvancedTextColorButton_Click(object sender, RoutedEventArgs e)
        {
            // A null result leaves the current colour, palette and dialog untouched.
            string result = ShowAdvancedColorPicker(textColorHex, null);
            if (result == null) return;
            textColorHex = result;
            UpdatePaletteSelection(TextColorPalette, textColorHex);
            SyncTextDialogFromHiddenControls();
            AutoApplyTextSettings();
        }

        private string GetBubbleType()
        {
            // An unselected combo box, or an item without a Tag, falls back to "Oval". The tail
            // getter below falls back to "Left" the same way.
            var item = BubbleTypeComboBox.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? "Oval";
        }

        private string GetBubbleTail()
        {
            var item = BubbleTailComboBox.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? "Left";
        }

        private double GetBubbleStrokeWidth()
        {
            // Width is parsed with the invariant culture and clamped to 1 through 20. Unparseable
            // text gives 2.
            return double.TryParse(BubbleStrokeWidthTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? Math.Clamp(value, 1.0, 20.0)
                : 2.0;
        }

        private static bool UsesSvgBubbleTemplate(string type)
        {
            // Four bubble types use SVG templates, and Design01 is the only one of them without
            // tail variants below.
            return type == "Oval" || type == "Rounded" || type == "Cloud" || type == "Design01";
        }

        private static bool BubbleHasTailVariants(string type)
        {
            return type == "Oval" || type == "Rounded" || type == "Cloud";
        }

        private static string GetFixedBasicBubbleTail(string type) => "BottomLeft";

        /// <summary>
        /// Maps tail names to SVG file-name suffixes. "Center" maps to "bottom-center", and any
        /// name not listed, including "BottomRight", maps to "bottom-right".
        /// </summary>
        private static string BubbleTailToSvgSuffix(string tail)
        {
            return tail switch
            {
                "TopLeft" => "top-left",
                "TopRight" => "top-right",
                "Left" => "left",
                "Right" => "right",
                "BottomLeft" => "bottom-left",
                "Center" => "bottom-center",
                _ => "bottom-right"
            };
        }
    }
}
