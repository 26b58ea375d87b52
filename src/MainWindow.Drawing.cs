/*
 * Handles the drawing tools of the editor window. It creates a shape when the mouse goes down and
 * resizes it during the drag. It pushes stroke colour, width and opacity onto the selected shape,
 * steps selection through drawn shapes, deletes objects, reorders them in DrawingCanvas.Children,
 * and sets per-object opacity for images and bubbles. The methods share state through
 * selectedElement, strokeColorHex, drawOpacity, previewElement and dragStart. BeginDrawing must
 * run before UpdatePreviewShape, because it creates the element that the drag resizes. The
 * suppressDrawInlineSync and suppressObjectOpacitySync flags stop slider writes made only for
 * display from being read back as user edits.
 */
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Svg.Skia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows.Shapes;
using WinPoint = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DpiScale = System.Windows.DpiScale;
using System.Windows.Media.Effects;
using Seg = System.Windows.Media.PathSegment;
using Fig = System.Windows.Media.PathFigure;
using MsPath = System.Windows.Shapes.Path;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A null result from the picker leaves the colour, its swatch and the selected bubble
        /// unchanged. Otherwise the new hex is stored and every bubble setting is applied again to
        /// the selected bubble, if there is one.
        /// </summary>
        private void BubbleStrokeColorButton_Click(object sender, RoutedEventArgs e)
        {
            string? picked = ShowAdvancedColorPicker(bubbleStrokeColorHex);
            if (picked is null) return;
            bubbleStrokeColorHex = picked;
            BubbleStrokeColorPreview.Background = BrushFromHex(picked);
            ApplyBubbleSettingsToSelected();
        }

        private void BubbleStrokeWidthTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips changes raised before the window has finished loading, such as the initial
            // text set while the controls are being built.
            if (!IsLoaded) return;
            ApplyBubbleSettingsToSelected();
        }

        private void BubbleStrokeWidthStep_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds a signed step, parsed with the invariant culture; a sender
            // that is not a FrameworkElement, or a Tag that does not parse, does nothing.
            if (sender is not FrameworkElement element ||
                !double.TryParse(element.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double delta))
                return;
            // The result is clamped to 1..20, so at 20 a Tag of "1" stays 20, and at 3 a Tag of
            // "-1" gives 2.
            double next = Math.Clamp(GetBubbleStrokeWidth() + delta, 1, 20);
            // Only the text is written here; the TextChanged handler then applies the width to the
            // selected bubble. The "0.##" format drops trailing zeros, so 2.5 shows as "2.5" and 3
            // as "3".
            BubbleStrokeWidthTextBox.Text = next.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void BubbleSetting_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            ApplyBubbleSettingsToSelected();
        }

        /// <summary>
        /// Acts only when the selection is a Path whose Tag starts with "Bubble:". It rebuilds the
        /// geometry for the current type and tail at the path's present size, then applies fill,
        /// stroke, width and transform from the current bubble fields. No history snapshot is
        /// pushed here.
        /// </summary>
        private void ApplyBubbleSettingsToSelected()
        {
            if (selectedElement is not MsPath p || !(p.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) ?? false)) return;
            string type = GetBubbleType();
            string tail = GetBubbleTail();
            // The size passed to the geometry builder is kept at least 1 in each direction, so a
            // zero-sized path still gets a geometry.
            p.Data = CreateBubbleGeometry(type, tail, Math.Max(1, p.Width), Math.Max(1, p.Height));
            // The Tag is rewritten so it keeps recording the type and tail now in use, in the form
            // "Bubble:type:tail".
            p.Tag = "Bubble:" + type + ":" + tail;
            p.Fill = BrushFromHex(bubbleFillColorHex);
            p.Stroke = BrushFromHex(bubbleStrokeColorHex);
            p.StrokeThickness = GetBubbleStrokeWidth();
            ApplyBubbleTransform(p, bubbleRotationAngle, bubbleScaleX, bubbleScaleY);
            MarkModified();
        }

        private ShapeKind GetShapeKind()
        {
            // The combo item's Tag must name a ShapeKind member for the parse to succeed.
            if (ShapeTypeComboBox.SelectedItem is ComboBoxItem selected &&
                Enum.TryParse(selected.Tag?.ToString(), out ShapeKind kind))
            {
                return kind;
            }

            // With nothing selected, or a Tag that does not parse, the Freehand category falls
            // back to Pen and every other category falls back to Rectangle.
            return activeDrawCategory == DrawCategory.Freehand ? ShapeKind.Pen : ShapeKind.Rectangle;
        }

        private void BeginDrawing(Point point)
        {
            isDrawing = true;
            // Capturing the mouse keeps move and release events coming to InteractionCanvas even
            // when the pointer leaves it mid-drag.
            InteractionCanvas.CaptureMouse();

            Brush strokeBrush = BrushFromHex(strokeColorHex);
            double width = GetStrokeWidth();
            ShapeKind kind = GetShapeKind();
            double opacity = GetCurrentDrawOpacity();

            // Each case adds its element to DrawingCanvas at once and keeps it in previewElement,
            // which the drag then resizes. A kind with no case leaves previewElement as it was,
            // although isDrawing is already set.
            switch (kind)
            {
                case ShapeKind.Rectangle:
                case ShapeKind.RoundedRectangle:
                case ShapeKind.FilledRectangle:
                case ShapeKind.FilledRoundedRectangle:
                    // Filled variants reuse the stroke brush as the fill, and rounded variants get
                    // a corner radius of 16.
                    bool rounded = kind is ShapeKind.RoundedRectangle or ShapeKind.FilledRoundedRectangle;
                    bool filled = kind is ShapeKind.FilledRectangle or ShapeKind.FilledRoundedRectangle;
                    // The rectangle starts with no Width or Height; UpdatePreviewShape gives it a
                    // size. The centred origin with a zero RotateTransform lets a later rotation
                    // pivot around the middle. The Tag records the kind name, which later code
                    // checks for a "Filled" prefix.
                    var rect = new Rectangle
                    {
                        Stroke = strokeBrush,
                        StrokeThickness = width,
                        Fill = filled ? strokeBrush : Brushes.Transparent,
                        RadiusX = rounded ? 16 : 0,
                        RadiusY = rounded ? 16 : 0,
                        Tag = kind.ToString(),
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(0),
                        Opacity = opacity
                    };
                    Canvas.SetLeft(rect, point.X);
                    Canvas.SetTop(rect, point.Y);
                    DrawingCanvas.Children.Add(rect);
                    previewElement = rect;
                    break;

                case ShapeKind.Ellipse:
                case ShapeKind.FilledEllipse:
                    bool filledEllipse = kind == ShapeKind.FilledEllipse;
                    var ellipse = new Ellipse
                    {
                        Stroke = strokeBrush,
                        StrokeThickness = width,
                        Fill = filledEllipse ? strokeBrush : Brushes.Transparent,
                        Tag = kind.ToString(),
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(0),
                        Opacity = opacity
                    };
                    Canvas.SetLeft(ellipse, point.X);
                    Canvas.SetTop(ellipse, point.Y);
                    DrawingCanvas.Children.Add(ellipse);
                    previewElement = ellipse;
                    break;

                // A line is placed by its own end points rather than by Canvas.Left and Top, and
                // starts with zero length at the press point.
                case ShapeKind.Line:
                    var line = new Line
                    {
                        X1 = point.X,
                        Y1 = point.Y,
                        X2 = point.X,
                        Y2 = point.Y,
                        Stroke = strokeBrush,
                        StrokeThickness = width,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Tag = "Line",
                        Opacity = opacity
                    };
                    DrawingCanvas.Children.Add(line);
                    previewElement = line;
                    break;

                case ShapeKind.Pen:
                case ShapeKind.SquarePen:
                case ShapeKind.Airbrush:
                    // SquarePen uses mitred joins and square caps for hard corners; Pen and
                    // Airbrush use round ones.
                    bool squarePen = kind == ShapeKind.SquarePen;
                    var pen = new Polyline
                    {
                        Stroke = strokeBrush,
                        StrokeThickness = width,
                        StrokeLineJoin = squarePen ? PenLineJoin.Miter : PenLineJoin.Round,
                        StrokeStartLineCap = squarePen ? PenLineCap.Square : PenLineCap.Round,
                        StrokeEndLineCap = squarePen ? PenLineCap.Square : PenLineCap.Round,
                        Opacity = opacity,
                        Tag = kind.ToString()
                    };
                    // Airbrush styling is applied before the first point is added.
                    if (kind == ShapeKind.Airbrush) ApplyAirbrushVisualStyle(pen);
                    pen.Points.Add(point);
                    // stabilizedPenPoint is seeded with the press point, and activePolyline is the
                    // polyline that later points are added to.
                    stabilizedPenPoint = point;
                    DrawingCanvas.Children.Add(pen);
                    activePolyline = pen;
                    previewElement = pen;
                    break;
            }
        }

        private void UpdatePreviewShape(Point current)
        {
            if (previewElement is null) return;

            // For a line only the end point follows the mouse; the start stays where BeginDrawing
            // put it.
            if (previewElement is Line line)
            {
                double x = current.X;
                double y = current.Y;

                // Shift snaps the line to whichever axis has the larger drag, and a tie goes
                // horizontal. For example, a start of (10,10) and a current point of (50,25) give
                // dx 40 ≥ dy 15, so the end becomes (50,10).
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    double dx = current.X - dragStart.X;
                    double dy = current.Y - dragStart.Y;

                    if (Math.Abs(dx) >= Math.Abs(dy))
                        y = dragStart.Y;
                    else
                        x = dragStart.X;
                }

                line.X2 = x;
                line.Y2 = y;
                return;
            }

            // Other shapes are given a box with positive size from dragStart to the pointer. For
            // example, from (100,100) to (60,130) the width is 40, the height 30, the left 60 and
            // the top 100.
            double dragWidth = current.X - dragStart.X;
            double dragHeight = current.Y - dragStart.Y;
            ShapeKind kind = GetShapeKind();
            // Only rectangles and ellipses, in their plain, rounded and filled forms, can be made
            // square with Shift.
            bool constrain = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
                             kind is ShapeKind.Rectangle or ShapeKind.RoundedRectangle or
                        ShapeKind.FilledRectangle or ShapeKind.FilledRoundedRectangle or
                        ShapeKind.Ellipse or ShapeKind.FilledEllipse;

            double width = Math.Abs(dragWidth);
            double height = Math.Abs(dragHeight);
            if (constrain)
                width = height = Math.Max(width, height);

            double left = dragWidth < 0 ? dragStart.X - width : dragStart.X;
            double top = dragHeight < 0 ? dragStart.Y - height : dragStart.Y;

            Canvas.SetLeft(previewElement, left);
            Canvas.SetTop(previewElement, top);
            previewElement.Width = width;
            previewElement.Height = height;
        }

        private void StrokeColorSwatch_Click(object sender, RoutedEventArgs e)
        {
            // Swatch buttons carry their colour hex in Tag; a button without a string Tag is
            // ignored.
            if (sender is not Button button || button.Tag is not string hex) return;
            strokeColorHex = hex;
            UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
            UpdateDrawInlineControls();
            // This call also pushes a history snapshot, because markHistory defaults to true.
            ApplyStrokeSettingsToSelectedShape();
        }

        private void AdvancedStrokeColorButton_Click(object sender, RoutedEventArgs e)
        {
            string? picked = ShowAdvancedColorPicker(strokeColorHex);
            if (picked is null) return;
            strokeColorHex = picked;
            UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
            UpdateDrawInlineControls();
            ApplyStrokeSettingsToSelectedShape();
        }

        private void StrokeWidthSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded) return;
            UpdateStrokeWidthLabel();
            // While the slider is only being filled from a shape (or from the inline slider, which
            // applies the width itself), the shape is left as it is.
            if (suppressDrawInlineSync) return;
            UpdateDrawInlineControls();
            // Passing false skips the history snapshot, so dragging the slider does not record one
            // entry per value change.
            ApplyStrokeSettingsToSelectedShape(false);
        }

        private void UpdateStrokeWidthLabel()
        {
            // Both labels show the width rounded to whole pixels; the inline label can be null
            // before its template exists.
            StrokeWidthText.Text = $"{GetStrokeWidth():0} px";
            if (DrawStrokeWidthValueText != null)
                DrawStrokeWidthValueText.Text = Math.Round(GetStrokeWidth()).ToString("0");
        }

        private void UpdateDrawOpacityLabel()
        {
            if (DrawOpacityValueText != null)
                DrawOpacityValueText.Text = $"{Math.Round(GetCurrentDrawOpacity() * 100):0}%";
        }

        /// <summary>
        /// Copies the current stroke colour, width and opacity into the inline draw controls. Width
        /// is clamped to the inline slider's own range. Opacity is shown as a whole percentage, so
        /// 0.5 appears as 50.
        /// </summary>
        private void UpdateDrawInlineControls()
        {
            if (DrawColorPreview != null)
                DrawColorPreview.Background = BrushFromHex(strokeColorHex);

            // The flag stays set while the sliders are written, so their change handlers treat
            // these writes as display updates and do not apply them to the shape.
            suppressDrawInlineSync = true;
            if (DrawStrokeWidthSlider != null)
            {
                DrawStrokeWidthSlider.Value = Math.Clamp(
                    GetStrokeWidth(),
                    DrawStrokeWidthSlider.Minimum,
                    DrawStrokeWidthSlider.Maximum);
            }
            if (DrawStrokeWidthValueText != null)
                DrawStrokeWidthValueText.Text = Math.Round(GetStrokeWidth()).ToString("0");
            if (DrawOpacitySlider != null)
                DrawOpacitySlider.Value = Math.Round(GetCurrentDrawOpacity() * 100);
            UpdateDrawOpacityLabel();
            suppressDrawInlineSync = false;
        }

        private void DrawColorButton_Click(object sender, RoutedEventArgs e)
        {
            // With an editable shape selected, the picker previews live on that shape and can be
            // undone on cancel.
            if (selectedElement is Shape selectedShape && IsEditableDrawShape(selectedShape))
            {
                // CloneCurrentValue takes copies of the brushes, so the preview callback can
                // replace Stroke and Fill while the originals are kept for restoring.
                Brush? originalStroke = selectedShape.Stroke?.CloneCurrentValue();
                Brush? originalFill   = selectedShape.Fill?.CloneCurrentValue();
                string originalHex    = strokeColorHex;
                string tag            = selectedShape.Tag?.ToString() ?? string.Empty;
                // Only shapes whose Tag starts with "Filled" get their fill previewed, matching
                // how ApplyStrokeSettingsToSelectedShape treats fills.
                bool isFilled         = tag.StartsWith("Filled", StringComparison.Ordinal);

                string? picked = ShowAdvancedColorPicker(originalHex,
                    previewHex =>
                    {
                        selectedShape.Stroke = BrushFromHex(previewHex);
                        if (isFilled) selectedShape.Fill = BrushFromHex(previewHex);
                        if (DrawColorPreview != null)
                            DrawColorPreview.Background = BrushFromHex(previewHex);
                    });

                // On cancel the shape's brushes and the stored hex go back to what they were, and
                // the palette and inline controls are refreshed to match.
                if (picked is null)
                {
                    selectedShape.Stroke = originalStroke;
                    selectedShape.Fill   = originalFill;
                    strokeColorHex       = originalHex;
                    UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
                    UpdateDrawInlineControls();
                    return;
                }

                strokeColorHex = picked;
                UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
                UpdateDrawInlineControls();
                // Accepting applies the colour through the normal path, which also pushes a
                // history snapshot.
                ApplyStrokeSettingsToSelectedShape();
            }
            else
            {
                // 選択図形がない場合（新規描画）はシンプルなカラーピッカー。
                string? picked = ShowAdvancedColorPicker(strokeColorHex);
                if (picked is null) return;

                strokeColorHex = picked;
                UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
                UpdateDrawInlineControls();
                ApplyStrokeSettingsToSelectedShape();
            }
        }

        private void DrawStrokeWidthTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void DrawStrokeWidthStep_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Limits navigation to editable draw shapes of the active category: pen-tagged shapes in
        /// Freehand, and all other editable shapes otherwise.
        /// </summary>
        private bool IsShapeInActiveDrawCategory(Shape shape)
        {
            if (!IsEditableDrawShape(shape)) return false;
            bool pen = IsPenTag(shape.Tag?.ToString());
            return activeDrawCategory == DrawCategory.Freehand ? pen : !pen;
        }

        private List<Shape> GetDrawShapesInLayerOrder()
        {
            // The order of DrawingCanvas.Children is the stacking order, back to front, so the
            // list comes out in layer order.
            return DrawingCanvas.Children.OfType<Shape>()
                .Where(IsShapeInActiveDrawCategory)
                .ToList();
        }

        private void UpdateShapeNavigationControls()
        {
            if (PreviousShapeButton is null || NextShapeButton is null) return;
            // Navigation is enabled only when an image is loaded, the active category has at least
            // one shape, and no exclusive text edit is running.
            bool canNavigate = currentBitmap is not null &&
                               GetDrawShapesInLayerOrder().Count > 0 &&
                               !IsTextExclusiveEditActive;
            PreviousShapeButton.IsEnabled = canNavigate;
            NextShapeButton.IsEnabled = canNavigate;
        }

        private void SelectAdjacentDrawShape(int direction)
        {
            // While an exclusive text edit is open, navigation is refused and the text settings
            // window is brought forward.
            if (IsTextExclusiveEditActive)
            {
                textSettingsWindow?.Activate();
                StatusText.Text = "文字編集中です。OK またはキャンセルで編集を終了してください。";
                return;
            }

            var shapes = GetDrawShapesInLayerOrder();
            if (shapes.Count == 0)
            {
                StatusText.Text = activeDrawCategory == DrawCategory.Freehand ? "選択できる描画がありません。" : "選択できる図形・線がありません。";
                UpdateShapeNavigationControls();
                return;
            }

            // A selection that is not in the list, including a non-shape selection, gives an index
            // of -1.
            int currentIndex = selectedElement is Shape selectedShape ? shapes.IndexOf(selectedShape) : -1;
            // From no match, direction 1 goes to the first shape and -1 to the last. Otherwise the
            // index wraps: with 3 shapes, going -1 from index 0 gives (0 - 1 + 3) % 3 = 2. The
            // wrap stays non-negative for steps no larger than the count, and both callers pass
            // ±1.
            int nextIndex = currentIndex < 0
                ? (direction >= 0 ? 0 : shapes.Count - 1)
                : (currentIndex + direction + shapes.Count) % shapes.Count;
            Shape next = shapes[nextIndex];

            selectedElement = next;
            // The tool takes on the shape's settings so that further drawing continues with them.
            // The colour is copied only from a solid brush, and Color.ToString gives an #AARRGGBB
            // string.
            if (next.Stroke is SolidColorBrush nextStroke)
            {
                strokeColorHex = nextStroke.Color.ToString();
                UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
            }
            // Opacity is kept at 0.01 or above.
            drawOpacity = Math.Clamp(next.Opacity, 0.01, 1);
            // The flag stops the stroke-width slider handler from writing the value straight back
            // onto the shape being selected.
            suppressDrawInlineSync = true;
            StrokeWidthSlider.Value = Math.Clamp(next.StrokeThickness, StrokeWidthSlider.Minimum, StrokeWidthSlider.Maximum);
            suppressDrawInlineSync = false;

            string nextTag = next.Tag?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(nextTag))
            {
                // The shape-type combo is switched only when an item's Tag matches the shape's Tag
                // exactly.
                foreach (ComboBoxItem item in ShapeTypeComboBox.Items.OfType<ComboBoxItem>())
                {
                    if (string.Equals(item.Tag?.ToString(), nextTag, StringComparison.Ordinal))
                    {
                        ShapeTypeComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            UpdateDrawInlineControls();
            UpdateSelectionVisuals();
            UpdateToolPanels();
            UpdateToolHeader();
            UpdateWorkspacePanCursor();
            string scope = activeDrawCategory == DrawCategory.Freehand ? "描画" : "図形・線";
            // The status text shows a 1-based position, for example "2 / 5".
            StatusText.Text = $"{scope} {nextIndex + 1} / {shapes.Count} を選択しました。{scope}ツールを継続します。";
        }

        private void PreviousShapeButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAdjacentDrawShape(-1);
        }

        private void NextShapeButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAdjacentDrawShape(1);
        }

        /// <summary>
        /// Pushes the current stroke colour, width and opacity onto the selected shape. markHistory
        /// is false for continuous slider changes and true for single colour picks.
        /// </summary>
        private void ApplyStrokeSettingsToSelectedShape(bool markHistory = true)
        {
            if (selectedElement is not Shape shape) return;

            string tagText = shape.Tag?.ToString() ?? string.Empty;
            shape.Stroke = BrushFromHex(strokeColorHex);
            bool filled = tagText.StartsWith("Filled", StringComparison.Ordinal);
            bool airbrush = IsAirbrushTag(tagText);

            // A filled shape keeps its stroke thickness while the Select tool is active; in every
            // other case the current stroke width is applied.
            if (!(currentTool == EditorTool.Select && filled))
                shape.StrokeThickness = GetStrokeWidth();
            // Filled shapes, and airbrush ellipses, get the stroke colour as their fill as well.
            if (filled)
                shape.Fill = BrushFromHex(strokeColorHex);
            else if (airbrush && shape is Ellipse)
                shape.Fill = BrushFromHex(strokeColorHex);

            shape.Opacity = GetCurrentDrawOpacity();
            if (airbrush) ApplyAirbrushVisualStyle(shape);
            MarkModified();
            if (markHistory)
                PushHistorySnapshot();
        }

        private void DeleteSelectedObjectButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedObject();
        }

        private bool DeleteSelectedObject()
        {
            // Fails with a status message when nothing is selected or the selection is no longer
            // on the canvas; the return value reports whether anything was removed.
            if (selectedElement == null || DrawingCanvas == null || !DrawingCanvas.Children.Contains(selectedElement))
            {
                StatusText.Text = "削除するオブジェクトを選択してください。";
                return false;
            }

            var elementToDelete = selectedElement;

            // If the text item being deleted is the one open in the text settings window, the
            // session flags are set to finished before the window is closed.
            if (elementToDelete is Grid gridToDelete &&
                gridToDelete.Tag?.ToString() == "TextItem" &&
                textSettingsWindow is not null &&
                textEditingItem == gridToDelete)
            {
                textEditSessionFinalized = true;
                pendingNewText = false;
                textSettingsWindow.Close();
            }

            // The display name is taken before removal so the status message can name what was
            // deleted.
            string displayName = GetObjectDisplayName(elementToDelete);
            DrawingCanvas.Children.Remove(elementToDelete);
            selectedElement = null;
            MarkModified();
            PushHistorySnapshot();
            UpdateSelectionVisuals();
            UpdateToolHeader();
            UpdateObjectActionButtons();
            StatusText.Text = $"{displayName}を削除しました。";
            return true;
        }

        /// <summary>
        /// Maps an element to the Japanese label used in status messages. Grid Tags and Uid
        /// prefixes tell bubble materials, icons, text and images apart. Bubble paths, polylines
        /// and lines are checked before the general Shape case, because each of them is also a
        /// Shape.
        /// </summary>
        private static string GetObjectDisplayName(FrameworkElement element)
        {
            if (element is Grid grid)
            {
                string tag = grid.Tag?.ToString() ?? string.Empty;
                if (tag == "ImageItem" && grid.Uid.StartsWith("BubbleMaterial:", StringComparison.Ordinal))
                    return "吹き出し素材";
                if (tag == "ImageItem" && grid.Uid.StartsWith(BootstrapIconUidPrefix, StringComparison.Ordinal))
                    return "アイコン";
                return tag == "TextItem" ? "文字" : tag == "ImageItem" ? "画像" : "オブジェクト";
            }

            if (element is MsPath p && (p.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) ?? false))
                return "吹き出し";

            if (element is Polyline) return "ペン";
            if (element is Line) return "直線";
            if (element is Shape) return "図形";
            return "オブジェクト";
        }

        private void BringToFrontButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedLayer(LayerMove.ToFront);
        }

        private void BringForwardButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedLayer(LayerMove.Forward);
        }

        private void SendBackwardButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedLayer(LayerMove.Backward);
        }

        private void SendToBackButton_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedLayer(LayerMove.ToBack);
        }

        private void MoveSelectedLayer(LayerMove move)
        {
            if (selectedElement == null || !DrawingCanvas.Children.Contains(selectedElement))
            {
                StatusText.Text = "重なり順を変更するオブジェクトを選択してください。";
                return;
            }

            // Each child's index in DrawingCanvas.Children is its layer position, and the last
            // child is drawn on top.
            int currentIndex = DrawingCanvas.Children.IndexOf(selectedElement);
            int lastIndex = DrawingCanvas.Children.Count - 1;
            if (currentIndex < 0 || lastIndex < 0)
                return;

            // The target index is worked out first only to detect a move that would change
            // nothing, such as sending the bottom element backward.
            int targetIndex = move switch
            {
                LayerMove.ToFront => lastIndex,
                LayerMove.Forward => Math.Min(lastIndex, currentIndex + 1),
                LayerMove.Backward => Math.Max(0, currentIndex - 1),
                LayerMove.ToBack => 0,
                _ => currentIndex
            };

            if (targetIndex == currentIndex)
            {
                StatusText.Text = move switch
                {
                    LayerMove.ToFront or LayerMove.Forward => "すでに一番上です。",
                    LayerMove.Backward or LayerMove.ToBack => "すでに一番下です。",
                    _ => ""
                };
                return;
            }

            FrameworkElement element = selectedElement;
            // After RemoveAt the collection is one shorter, so the insert positions below are
            // counted in the shortened list. For example, with [A,B,C] and B moved forward,
            // removal gives [A,C] and inserting at 2 gives [A,C,B]; moving B backward inserts at
            // 0, giving [B,A,C].
            DrawingCanvas.Children.RemoveAt(currentIndex);
            switch (move)
            {
                case LayerMove.ToFront:
                    DrawingCanvas.Children.Add(element);
                    break;
                case LayerMove.Forward:
                    // Clamping to Count keeps the insert in range when the element was already
                    // second from the top.
                    int forwardTarget = Math.Min(currentIndex + 1, DrawingCanvas.Children.Count);
                    DrawingCanvas.Children.Insert(forwardTarget, element);
                    break;
                case LayerMove.Backward:
                    int backTarget = Math.Max(0, currentIndex - 1);
                    DrawingCanvas.Children.Insert(backTarget, element);
                    break;
                case LayerMove.ToBack:
                    DrawingCanvas.Children.Insert(0, element);
                    break;
            }

            // The selection is set again after the remove and insert, and the Skia bridge is asked
            // to redraw the new order before a history snapshot is pushed.
            selectedElement = element;
            UpdateSelectionVisuals();
            MarkModified();
            RequestSkiaBridgeRedraw();
            PushHistorySnapshot();
            StatusText.Text = move switch
            {
                LayerMove.ToFront => "選択オブジェクトを最前面へ移動しました。",
                LayerMove.Forward => "選択オブジェクトを一つ前へ移動しました。",
                LayerMove.Backward => "選択オブジェクトを一つ後ろへ移動しました。",
                LayerMove.ToBack => "選択オブジェクトを最背面へ移動しました。",
                _ => ""
            };
        }

        private bool IsObjectOpacityTarget(FrameworkElement? element)
        {
            if (element == null || DrawingCanvas == null || !DrawingCanvas.Children.Contains(element))
                return false;

            // Per-object opacity applies only to image items that are not icons, and to bubble
            // paths, and only while they are on the canvas.
            return element switch
            {
                Grid grid => grid.Tag?.ToString() == "ImageItem" && !IsBootstrapIconItem(grid),
                MsPath path => path.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) ?? false,
                _ => false
            };
        }

        private void UpdateObjectOpacityControls()
        {
            if (ObjectOpacityPanel == null || ObjectOpacitySlider == null || ObjectOpacityText == null)
                return;

            // The panel is enabled only with the Select tool and a valid target; when disabled it
            // is dimmed to 0.48 and shows 100%.
            bool enabled = currentTool == EditorTool.Select && IsObjectOpacityTarget(selectedElement);
            ObjectOpacityPanel.IsEnabled = enabled;
            ObjectOpacityPanel.Opacity = enabled ? 1.0 : 0.48;

            // The flag, reset in finally, stops the slider handler below from writing the
            // displayed value back onto the element.
            suppressObjectOpacitySync = true;
            try
            {
                double value = 100;
                if (enabled && selectedElement != null)
                    value = Math.Round(Math.Clamp(selectedElement.Opacity, 0, 1) * 100);

                ObjectOpacitySlider.Value = value;
                ObjectOpacityText.Text = $"{value:0}%";
            }
            finally
            {
                suppressObjectOpacitySync = false;
            }
        }

        private void ObjectOpacitySlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // The label follows the slider even when the change is not applied.
            if (ObjectOpacityText != null)
                ObjectOpacityText.Text = $"{e.NewValue:0}%";

            if (suppressObjectOpacitySync || selectedElement == null || !IsObjectOpacityTarget(selectedElement))
                return;

            double opacity = Math.Clamp(e.NewValue / 100.0, 0, 1);
            // Changes smaller than 0.0001 are ignored, so setting the same value again does not
            // mark the document modified.
            if (Math.Abs(selectedElement.Opacity - opacity) < 0.0001)
                return;

            selectedElement.Opacity = opacity;
            // The change is recorded in objectOpacityDirty, and no history snapshot is pushed
            // here.
            objectOpacityDirty = true;
            MarkModified();
        }
    }
}
