/*
 * Keeps the canvas selection and its on-screen feedback in step, and applies rotation and resizing
 * to the selected element. ClearSelection and UpdateSelectionVisuals refresh cursors, the pen
 * selection frame, the transform adorner and the buttons whenever the selected element or the tool
 * changes. Lines and polylines are rotated by rewriting their points, and the result angle is kept
 * in the element's Uid. Box shapes and bubbles are rotated with a RenderTransform instead. Resize
 * handlers work in the rotated frame of the element, pinned to a fixed anchor, and DragCompleted
 * ends a drag by clearing the resize state and saving one history snapshot.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using Svg;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using IOPath = System.IO.Path;
using DrawingPoint = System.Windows.Point;
using DrawingRectangle = System.Windows.Shapes.Rectangle;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaBlurEffect = System.Windows.Media.Effects.BlurEffect;
using WpfImage = System.Windows.Controls.Image;
using Cursors = System.Windows.Input.Cursors;
using Color = System.Windows.Media.Color;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using WindowsClipboard = System.Windows.Clipboard;
using SelectionBrush = System.Windows.Media.Brush;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drops the current selection and runs the full visual refresh, so selected cursors, the
        /// pen frame and the adorner all return to their unselected state.
        /// </summary>
        private void ClearSelection()
        {
            // The pen-stroke move flag is reset together with the selection, so the next selection
            // starts with it off.
            usePenStrokeMoveBounds = false;
            selectedElement = null;
            UpdateSelectionVisuals();
            UpdateToolHeader();
        }

        /// <summary>
        /// Places PenSelectionFrame around a selected pen stroke, expanded slightly, and collapses
        /// it when the selection is not a pen-tagged shape.
        /// </summary>
        private void UpdatePenSelectionFrame()
        {
            // If the frame element is null, nothing is done.
            if (PenSelectionFrame == null)
            {
                return;
            }

            // Text grids, image grids and non-pen shapes all fail this test and hide the frame.
            if (selectedElement is not Shape selectedShape || !IsPenTag(selectedShape.Tag?.ToString()))
            {
                PenSelectionFrame.Visibility = Visibility.Collapsed;
                return;
            }

            Rect bounds;

            // A polyline's extent comes from its points rather than from its size, because the
            // points are stored relative to the polyline's canvas offset.
            if (selectedShape is Polyline polyline && polyline.Points.Count > 0)
            {
                double offsetX = GetCanvasLeft(polyline);
                double offsetY = GetCanvasTop(polyline);

                double left = polyline.Points.Min(p => p.X) + offsetX;
                double top = polyline.Points.Min(p => p.Y) + offsetY;
                double right = polyline.Points.Max(p => p.X) + offsetX;
                double bottom = polyline.Points.Max(p => p.Y) + offsetY;
                // Half the stroke thickness, but at least 1, is added on each side so that thick
                // strokes stay inside the frame. For example, thickness 10 adds 5 per side, so
                // points spanning 0..100 in X give a frame 110 wide before the overlay margin.
                double strokeExpansion = Math.Max(1, polyline.StrokeThickness / 2);

                bounds = new Rect(
                    left - strokeExpansion,
                    top - strokeExpansion,
                    Math.Max(1, right - left + strokeExpansion * 2),
                    Math.Max(1, bottom - top + strokeExpansion * 2));
            }
            else
            {
                double left = GetCanvasLeft(selectedShape);
                double top = GetCanvasTop(selectedShape);
                // ActualWidth is 0 before the first layout pass, so the set Width is used as a
                // fallback. The result is at least 1 so the frame never collapses.
                double width = Math.Max(1, selectedShape.ActualWidth > 0 ? selectedShape.ActualWidth : selectedShape.Width);
                double height = Math.Max(1, selectedShape.ActualHeight > 0 ? selectedShape.ActualHeight : selectedShape.Height);
                bounds = new Rect(left, top, width, height);
            }

            // A fixed 4-unit margin sits outside the stroke bounds. Airbrush strokes add their
            // blur radius as well, because the blur spreads past the geometry.
            double overlayExpansion = 4;
            if (IsAirbrushTag(selectedShape.Tag?.ToString()))
            {
                overlayExpansion += GetAirbrushBlurRadius(selectedShape.StrokeThickness);
            }

            Canvas.SetLeft(PenSelectionFrame, bounds.Left - overlayExpansion);
            Canvas.SetTop(PenSelectionFrame, bounds.Top - overlayExpansion);
            PenSelectionFrame.Width = bounds.Width + overlayExpansion * 2;
            PenSelectionFrame.Height = bounds.Height + overlayExpansion * 2;
            PenSelectionFrame.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Walks every canvas child to set its cursor according to selection and tool, then
        /// refreshes the dependent UI: adorner, pen frame, object buttons, text navigation, draw
        /// settings and icon tool.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            // The order of the checks matters: bubble Paths are also Shapes, so they must be
            // matched and skipped with continue before the generic Shape branch.
            foreach (UIElement child in DrawingCanvas.Children)
            {
                if (child is Grid grid && grid.Tag?.ToString() == "TextItem")
                {
                    bool isSelected = selectedElement == grid;
                    SetTextItemSelection(grid, isSelected);
                    // A selected text item shows the move cursor under both the Select and Text
                    // tools. Any other case shows the arrow.
                    grid.Cursor = isSelected && (currentTool == EditorTool.Select || currentTool == EditorTool.Text)
                        ? Cursors.SizeAll
                        : Cursors.Arrow;
                    continue;
                }

                // Image items show the move cursor when selected under the Select tool. Items that
                // IsBootstrapIconItem accepts show it under any tool. All other image items keep
                // the arrow.
                if (child is Grid imageGrid && imageGrid.Tag?.ToString() == "ImageItem")
                {
                    bool isSelected = selectedElement == imageGrid;
                    SetImageItemSelection(imageGrid, isSelected);
                    if (currentTool == EditorTool.Select)
                    {
                        imageGrid.Cursor = isSelected ? Cursors.SizeAll : Cursors.Arrow;
                    }
                    else if (IsBootstrapIconItem(imageGrid))
                    {
                        imageGrid.Cursor = isSelected ? Cursors.SizeAll : Cursors.Arrow;
                    }
                    else
                    {
                        imageGrid.Cursor = Cursors.Arrow;
                    }
                    continue;
                }

                // Bubbles are identified by a Tag that starts with "Bubble:", compared ordinally.
                if (child is Path bubblePath && bubblePath.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) == true)
                {
                    bool isSelected = selectedElement == bubblePath;
                    bubblePath.Cursor = currentTool == EditorTool.Select && isSelected
                        ? Cursors.SizeAll
                        : Cursors.Arrow;
                    continue;
                }

                // Remaining shapes get the move cursor only when selected under the Select tool.
                // Shapes that IsSelectableCanvasObject rejects keep whatever cursor they already
                // have.
                if (child is Shape shape && IsSelectableCanvasObject(shape))
                {
                    bool isSelected = selectedElement == shape;
                    shape.Cursor = currentTool == EditorTool.Select && isSelected ? Cursors.SizeAll : Cursors.Arrow;
                }
            }

            // These refreshes run after the cursor pass, so each one sees the final
            // selectedElement and currentTool.
            UpdateBubbleTransformAdorner();
            UpdatePenSelectionFrame();
            UpdateObjectActionButtons();
            UpdateTextNavigationControls();

            UpdateDrawSettingsAvailability(currentTool == EditorTool.Draw);
            UpdateIconToolUi();
        }

        /// <summary>
        /// Enables the previous, next and edit-text buttons from the canvas contents and the
        /// selection.
        /// </summary>
        private void UpdateTextNavigationControls()
        {
            // If any of the three buttons is null, the method returns without touching any of
            // them.
            if (PreviousTextButton == null || NextTextButton == null || EditSelectedTextButton == null)
            {
                return;
            }

            // Navigation needs a loaded bitmap and at least one grid tagged "TextItem" on the
            // canvas.
            bool hasTextItems = currentBitmap != null
                && DrawingCanvas.Children.OfType<Grid>().Any(item => item.Tag?.ToString() == "TextItem");
            // The selected grid must still be a child of DrawingCanvas, so a text item that has
            // been removed from the canvas can't be opened for editing.
            bool selectedTextIsEditable = selectedElement is Grid selectedTextGrid
                && selectedTextGrid.Tag?.ToString() == "TextItem"
                && DrawingCanvas.Children.Contains(selectedTextGrid);

            // While exclusive text editing is active, all three buttons are disabled, whatever the
            // other conditions say.
            PreviousTextButton.IsEnabled = hasTextItems && !IsTextExclusiveEditActive;
            NextTextButton.IsEnabled = hasTextItems && !IsTextExclusiveEditActive;
            EditSelectedTextButton.IsEnabled = selectedTextIsEditable && !IsTextExclusiveEditActive;
        }

        /// <summary>
        /// Decides whether the rotate and resize handles apply to a drawn shape: never for
        /// polylines, for lines only when tagged "Line", and otherwise by the box-tag list.
        /// </summary>
        private static bool IsTransformableDrawShape(Shape shape)
        {
            if (shape is Polyline)
                return false;
            if (shape is Line)
                return string.Equals(shape.Tag?.ToString(), "Line", StringComparison.Ordinal);

            return IsTransformableBoxShape(shape);
        }

        /// <summary>
        /// Accepts exactly six Tag values: the outlined and filled forms of rectangle, rounded
        /// rectangle and ellipse. A null Tag becomes an empty string and is rejected.
        /// </summary>
        private static bool IsTransformableBoxShape(Shape shape)
        {
            string tag = shape.Tag?.ToString() ?? string.Empty;
            return tag is "Rectangle" or "RoundedRectangle" or "Ellipse" or "FilledRectangle" or "FilledRoundedRectangle" or "FilledEllipse";
        }

        /// <summary>
        /// Converts one line endpoint from local to canvas coordinates by adding the line's canvas
        /// offset. first picks X1/Y1, otherwise X2/Y2.
        /// </summary>
        private static DrawingPoint GetLineCanvasPoint(Line line, bool first)
        {
            double offsetX = GetCanvasLeft(line);
            double offsetY = GetCanvasTop(line);
            return first
                ? new DrawingPoint(offsetX + line.X1, offsetY + line.Y1)
                : new DrawingPoint(offsetX + line.X2, offsetY + line.Y2);
        }

        /// <summary>
        /// The inverse of GetLineCanvasPoint: it stores canvas-space endpoints as local coordinates
        /// under the current offset, without moving the offset.
        /// </summary>
        private static void SetLineCanvasPoints(Line line, DrawingPoint p1, DrawingPoint p2)
        {
            double offsetX = GetCanvasLeft(line);
            double offsetY = GetCanvasTop(line);
            line.X1 = p1.X - offsetX;
            line.Y1 = p1.Y - offsetY;
            line.X2 = p2.X - offsetX;
            line.Y2 = p2.Y - offsetY;
        }

        /// <summary>
        /// Reads the angle stored by SetStoredGeometryAngle from the element's Uid. It returns
        /// false when the prefix is missing or the rest does not parse.
        /// </summary>
        private static bool TryGetStoredGeometryAngle(FrameworkElement element, out double angle)
        {
            angle = 0;
            string uid = element.Uid ?? string.Empty;
            const string prefix = "__geomangle:";
            if (!uid.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            // Invariant culture matches the writer, so a value such as "45.5" round-trips even
            // under cultures that use a comma as the decimal separator.
            return double.TryParse(uid.Substring(prefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out angle);
        }

        /// <summary>
        /// Saves the normalized angle in the Uid, formatted with invariant culture. Any earlier Uid
        /// value is overwritten.
        /// </summary>
        private static void SetStoredGeometryAngle(FrameworkElement element, double angle)
        {
            element.Uid = "__geomangle:" + NormalizeAngle(angle).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Moves the line's canvas offset to the top-left of its two endpoints, so both local
        /// points are non-negative, while the canvas position of each endpoint stays the same.
        /// </summary>
        private static void NormalizeLineToLocalBounds(Line line)
        {
            DrawingPoint p1 = GetLineCanvasPoint(line, first: true);
            DrawingPoint p2 = GetLineCanvasPoint(line, first: false);

            double left = Math.Min(p1.X, p2.X);
            double top = Math.Min(p1.Y, p2.Y);

            // Example: endpoints (50,80) and (20,30) in canvas space give an offset of (20,30) and
            // local points (30,50) and (0,0).
            Canvas.SetLeft(line, left);
            Canvas.SetTop(line, top);
            line.X1 = p1.X - left;
            line.Y1 = p1.Y - top;
            line.X2 = p2.X - left;
            line.Y2 = p2.Y - top;

            // Clearing the RenderTransform leaves the geometry alone to carry the line's
            // orientation.
            line.RenderTransform = Transform.Identity;
        }

        /// <summary>
        /// Rotates a line's endpoints about their midpoint by the difference between the target
        /// angle and GetElementAngle. The result is stored in the points, not in a transform, and
        /// the target angle is recorded in the Uid.
        /// </summary>
        private static void RotateLineGeometryToAngle(Line line, double targetAngle)
        {
            double currentAngle = GetElementAngle(line);
            double delta = NormalizeAngle(targetAngle - currentAngle);
            // A change under 0.001 degrees only records the angle, which avoids rewriting the
            // points for rounding noise.
            if (Math.Abs(delta) < 0.001)
            {
                SetStoredGeometryAngle(line, targetAngle);
                return;
            }

            DrawingPoint p1 = GetLineCanvasPoint(line, first: true);
            DrawingPoint p2 = GetLineCanvasPoint(line, first: false);
            // The midpoint is the pivot, so the line rotates in place and keeps its length.
            DrawingPoint center = new DrawingPoint((p1.X + p2.X) / 2d, (p1.Y + p2.Y) / 2d);

            double rad = delta * Math.PI / 180d;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            DrawingPoint Rotate(DrawingPoint p)
            {
                double dx = p.X - center.X;
                double dy = p.Y - center.Y;
                return new DrawingPoint(
                    center.X + dx * cos - dy * sin,
                    center.Y + dx * sin + dy * cos);
            }

            DrawingPoint r1 = Rotate(p1);
            DrawingPoint r2 = Rotate(p2);
            SetLineCanvasPoints(line, r1, r2);
            // After rotation one endpoint can lie above or left of the old offset, so the offset
            // is rebased.
            NormalizeLineToLocalBounds(line);
            SetStoredGeometryAngle(line, targetAngle);
        }

        /// <summary>
        /// Rotates a polyline's points about the center of their bounding box and rebases them so
        /// the smallest X and Y are 0. The new angle is recorded in the Uid.
        /// </summary>
        private static void RotatePolylineGeometryToAngle(Polyline polyline, double targetAngle)
        {
            // An empty polyline has no bounds to rotate around, so only the angle is stored.
            if (polyline.Points.Count == 0)
            {
                SetStoredGeometryAngle(polyline, targetAngle);
                return;
            }

            double currentAngle = GetElementAngle(polyline);
            double delta = NormalizeAngle(targetAngle - currentAngle);
            if (Math.Abs(delta) < 0.001)
            {
                SetStoredGeometryAngle(polyline, targetAngle);
                return;
            }

            // Points are moved to canvas space first, so the rotation and the new bounds don't
            // depend on the old offset.
            double left = GetCanvasLeft(polyline);
            double top = GetCanvasTop(polyline);

            var canvasPoints = polyline.Points.Select(p => new DrawingPoint(p.X + left, p.Y + top)).ToList();

            double minX = canvasPoints.Min(p => p.X);
            double minY = canvasPoints.Min(p => p.Y);
            double maxX = canvasPoints.Max(p => p.X);
            double maxY = canvasPoints.Max(p => p.Y);

            // The pivot is the bounding-box center, not the point average. A stroke with its
            // points bunched at one end still turns about the middle of its box.
            var center = new DrawingPoint((minX + maxX) / 2d, (minY + maxY) / 2d);
            double rad = delta * Math.PI / 180d;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            var rotated = new List<DrawingPoint>();
            foreach (DrawingPoint p in canvasPoints)
            {
                double dx = p.X - center.X;
                double dy = p.Y - center.Y;
                rotated.Add(new DrawingPoint(
                    center.X + dx * cos - dy * sin,
                    center.Y + dx * sin + dy * cos));
            }

            // Example: rotated points with minimum X 12 and minimum Y -5 put the polyline at
            // (12,-5), and each point is shifted by (-12,+5) so it stays at the same place on the
            // canvas.
            double newLeft = rotated.Min(p => p.X);
            double newTop = rotated.Min(p => p.Y);

            polyline.Points.Clear();
            foreach (DrawingPoint p in rotated)
            {
                polyline.Points.Add(new DrawingPoint(p.X - newLeft, p.Y - newTop));
            }

            Canvas.SetLeft(polyline, newLeft);
            Canvas.SetTop(polyline, newTop);
            // The transform is cleared because the rotation now lives in the points.
            polyline.RenderTransform = Transform.Identity;
            SetStoredGeometryAngle(polyline, targetAngle);
        }

        /// <summary>
        /// Resizes a rotated bubble from a handle drag with a fixed opposite anchor. Dragging past
        /// the anchor mirrors the bubble on that axis instead of stopping at the minimum size.
        /// </summary>
        private void ResizeBubbleAllowFlip(BubbleResizeState state, double minSize, double selectionPadding)
        {
            Path bubble = state.Item;
            double angleRad = state.Angle * Math.PI / 180d;
            // axisX and axisY are the bubble's local right and down directions in canvas space.
            // Projecting the mouse offset onto them gives sizes in the rotated frame.
            var axisX = new Vector(Math.Cos(angleRad), Math.Sin(angleRad));
            var axisY = new Vector(-Math.Sin(angleRad), Math.Cos(angleRad));
            DrawingPoint mouse = Mouse.GetPosition(DrawingCanvas);
            DrawingPoint fixedAnchor = state.FixedAnchor;
            // All sizes are measured from the fixed anchor, which stays put while the drag moves
            // the opposite side.
            Vector toMouse = mouse - fixedAnchor;

            string dragDirection = state.Direction;
            double width = state.InitialWidth;
            double height = state.InitialHeight;
            DrawingPoint center;
            bool flipX = false;
            bool flipY = false;
            string effectiveDirection = dragDirection;

            // On edge handles only the dragged dimension changes. The other keeps its initial
            // value.
            if (dragDirection == "Left" || dragDirection == "Right")
            {
                double directionSign = dragDirection == "Right" ? 1 : -1;

                // The projection is signed toward the dragged side, and selectionPadding is taken
                // off so the handle, not the shape edge, follows the mouse. Example: with "Right",
                // a projection of 80 and padding 6, the width is 74 and the center is 37 along
                // axisX from the anchor.
                double signedProjection = directionSign * Vector.Multiply(toMouse, axisX) - selectionPadding;
                flipX = signedProjection < 0;
                width = Math.Max(minSize, Math.Abs(signedProjection));

                // When the mouse crosses the anchor (say a projection of -20 gives -26), flipX is
                // set, the width becomes 26 and the center moves to the far side of the anchor.
                double centerSign = flipX ? -directionSign : directionSign;
                center = fixedAnchor + (axisX * (centerSign * width / 2d));
                // After a flip the shape extends the other way, so grid snapping is told the
                // opposite edge.
                effectiveDirection = flipX
                    ? (dragDirection == "Right" ? "Left" : "Right")
                    : dragDirection;
            }
            else if (dragDirection == "Top" || dragDirection == "Bottom")
            {
                double directionSign = dragDirection == "Bottom" ? 1 : -1;

                double signedProjection = directionSign * Vector.Multiply(toMouse, axisY) - selectionPadding;
                flipY = signedProjection < 0;
                height = Math.Max(minSize, Math.Abs(signedProjection));

                double centerSign = flipY ? -directionSign : directionSign;
                center = fixedAnchor + (axisY * (centerSign * height / 2d));
                effectiveDirection = flipY
                    ? (dragDirection == "Bottom" ? "Top" : "Bottom")
                    : dragDirection;
            }
            else
            {
                // Corner handles are named by combining the edge words. Any name without "Right"
                // counts as left, and any name without "Bottom" counts as top.
                double directionSignX = dragDirection.Contains("Right", StringComparison.Ordinal) ? 1 : -1;
                double directionSignY = dragDirection.Contains("Bottom", StringComparison.Ordinal) ? 1 : -1;

                double projectionX = directionSignX * Vector.Multiply(toMouse, axisX) - selectionPadding;
                double projectionY = directionSignY * Vector.Multiply(toMouse, axisY) - selectionPadding;

                flipX = projectionX < 0;
                flipY = projectionY < 0;
                double absProjectionX = Math.Abs(projectionX);
                double absProjectionY = Math.Abs(projectionY);

                // Corner drags scale both sides uniformly from the initial size, which keeps the
                // aspect ratio.
                double baseWidth = state.InitialWidth;
                double baseHeight = state.InitialHeight;
                double baseDiagonalSq = baseWidth * baseWidth + baseHeight * baseHeight;
                // The scale is the projection of the mouse offset onto the initial diagonal.
                // Example: initial 100x50 with projections 120 and 40 gives (12000+2000)/12500 =
                // 1.12, so 112x56. A near-zero diagonal uses scale 1.
                double cornerScale = baseDiagonalSq > 0.0001
                    ? (absProjectionX * baseWidth + absProjectionY * baseHeight) / baseDiagonalSq
                    : 1d;

                // The minimum size still holds when the shape shrinks.
                cornerScale = Math.Max(cornerScale, Math.Max(minSize / Math.Max(0.001, baseWidth), minSize / Math.Max(0.001, baseHeight)));

                width = baseWidth * cornerScale;
                height = baseHeight * cornerScale;

                double centerSignX = flipX ? -directionSignX : directionSignX;
                double centerSignY = flipY ? -directionSignY : directionSignY;
                center = fixedAnchor
                    + (axisX * (centerSignX * width / 2d))
                    + (axisY * (centerSignY * height / 2d));
            }

            double left = center.X - width / 2d;
            double top = center.Y - height / 2d;
            // Only edge drags snap to the grid. Corner drags keep the exact uniform scale.
            bool isAxisAlignedDrag = dragDirection == "Left" || dragDirection == "Right"
                || dragDirection == "Top" || dragDirection == "Bottom";
            if (isAxisAlignedDrag)
            {
                SnapAxisAlignedResizeToGrid(bubble, effectiveDirection, ref left, ref top, ref width, ref height, minSize);
            }
            bubble.Width = width;
            bubble.Height = height;
            Canvas.SetLeft(bubble, left);
            Canvas.SetTop(bubble, top);

            // Each flip from this drag toggles the mirroring the bubble had when the drag started,
            // so dragging past the anchor on an already-mirrored bubble un-mirrors it.
            bool baseFlipX = state.InitialScaleX < 0;
            bool baseFlipY = state.InitialScaleY < 0;
            bool effectiveFlipX = baseFlipX ^ flipX;
            bool effectiveFlipY = baseFlipY ^ flipY;

            // The magnitudes are kept at 0.0001 or more so the scale never becomes zero.
            double magnitudeX = Math.Max(0.0001, Math.Abs(state.InitialScaleX));
            double magnitudeY = Math.Max(0.0001, Math.Abs(state.InitialScaleY));

            ApplyBubbleTransform(
                bubble,
                state.Angle,
                effectiveFlipX ? -magnitudeX : magnitudeX,
                effectiveFlipY ? -magnitudeY : magnitudeY);

            // The bubble transform fields are set to the values just applied, so later code that
            // reads them sees the current drag.
            bubbleRotationAngle = state.Angle;
            bubbleScaleX = effectiveFlipX ? -magnitudeX : magnitudeX;
            bubbleScaleY = effectiveFlipY ? -magnitudeY : magnitudeY;
        }

        /// <summary>
        /// Resizes a rotated box-like element from a handle drag with a fixed anchor. Unlike the
        /// bubble version it never flips: crossing the anchor clamps the size to minSize.
        /// </summary>
        private void ResizeRotatedBox(
            FrameworkElement element,
            string direction,
            double angle,
            DrawingPoint fixedAnchor,
            double initialWidth,
            double initialHeight,
            double minSize,
            double selectionPadding,
            bool preserveAspectOnCorners)
        {
            double angleRad = angle * Math.PI / 180d;
            var axisX = new Vector(Math.Cos(angleRad), Math.Sin(angleRad));
            var axisY = new Vector(-Math.Sin(angleRad), Math.Cos(angleRad));
            DrawingPoint mouse = Mouse.GetPosition(DrawingCanvas);
            Vector toMouse = mouse - fixedAnchor;

            double width = initialWidth;
            double height = initialHeight;
            DrawingPoint center;

            switch (direction)
            {
                case "Left":
                case "Right":
                    {
                        double sign = direction == "Right" ? 1 : -1;
                        double signedProjection = sign * Vector.Multiply(toMouse, axisX) - selectionPadding;
                        // A negative projection, from the mouse passing the anchor, is held at
                        // minSize, and the shape stays on the dragged side.
                        width = Math.Max(minSize, signedProjection);
                        center = fixedAnchor + (axisX * (sign * width / 2d));
                        break;
                    }

                case "Top":
                case "Bottom":
                    {
                        double sign = direction == "Bottom" ? 1 : -1;
                        double signedProjection = sign * Vector.Multiply(toMouse, axisY) - selectionPadding;
                        height = Math.Max(minSize, signedProjection);
                        center = fixedAnchor + (axisY * (sign * height / 2d));
                        break;
                    }

                // Any direction that is not one of the four edges is treated as a corner.
                default:
                    {
                        double signX = direction.Contains("Right", StringComparison.Ordinal) ? 1 : -1;
                        double signY = direction.Contains("Bottom", StringComparison.Ordinal) ? 1 : -1;

                        double projectionX = signX * Vector.Multiply(toMouse, axisX) - selectionPadding;
                        double projectionY = signY * Vector.Multiply(toMouse, axisY) - selectionPadding;

                        if (preserveAspectOnCorners)
                        {
                            // Corner handles keep the original aspect ratio by scaling
                            // uniformly with a proportional heuristic.
                            double baseWidth = initialWidth;
                            double baseHeight = initialHeight;
                            double baseDiagonalSq = baseWidth * baseWidth + baseHeight * baseHeight;
                            // The same diagonal-projection scale as the bubble corner resize,
                            // using signed projections. The minimum-size clamp on the next line
                            // applies to both sides together.
                            double scale = baseDiagonalSq > 0.0001
                                ? (projectionX * baseWidth + projectionY * baseHeight) / baseDiagonalSq
                                : 1d;
                            scale = Math.Max(scale, Math.Max(minSize / Math.Max(0.001, baseWidth), minSize / Math.Max(0.001, baseHeight)));

                            width = baseWidth * scale;
                            height = baseHeight * scale;
                        }
                        else
                        {
                            // The corner handle sizes width and height freely.
                            width = Math.Max(minSize, projectionX);
                            height = Math.Max(minSize, projectionY);
                        }

                        // The center is offset half the new size along each axis toward the
                        // dragged corner, so the corner opposite the anchor follows the mouse.
                        center = fixedAnchor + (axisX * (signX * width / 2d)) + (axisY * (signY * height / 2d));
                        break;
                    }
            }

            double left = center.X - width / 2d;
            double top = center.Y - height / 2d;
            // As in the bubble resize, only edge drags snap to the grid.
            if (direction == "Left" || direction == "Right" || direction == "Top" || direction == "Bottom")
            {
                SnapAxisAlignedResizeToGrid(element, direction, ref left, ref top, ref width, ref height, minSize);
            }
            element.Width = width;
            element.Height = height;
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
        }

        /// <summary>
        /// Rotates the selected element so that its top points at the mouse. Lines get their
        /// endpoints rewritten, box shapes get a centered RotateTransform, and bubbles keep their
        /// scale while the angle changes.
        /// </summary>
        private void BubbleRotateHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (selectedElement == null)
            {
                return;
            }

            DrawingPoint mouse = Mouse.GetPosition(DrawingCanvas);

            // A line is rotated by rebuilding its endpoints around the midpoint, so its angle
            // lives in the geometry and in the Uid.
            if (selectedElement is Line selectedLine)
            {
                DrawingPoint p1 = GetLineCanvasPoint(selectedLine, first: true);
                DrawingPoint p2 = GetLineCanvasPoint(selectedLine, first: false);
                DrawingPoint anchor = new DrawingPoint((p1.X + p2.X) / 2d, (p1.Y + p2.Y) / 2d);
                // The length is clamped to at least 1 so a zero-length line still gets two
                // separate endpoints.
                double lineLength = Math.Max(1, (p2 - p1).Length);

                // Adding 90 makes a mouse straight above the pivot give 0 degrees (atan2 gives -90
                // there), and a mouse to the right give 90.
                double angle = (Math.Atan2(mouse.Y - anchor.Y, mouse.X - anchor.X) * 180d / Math.PI) + 90d;
                angle = NormalizeAngle(angle);
                double radians = angle * Math.PI / 180d;
                var axis = new Vector(Math.Cos(radians), Math.Sin(radians));

                // The endpoints are placed half a length on each side of the midpoint along the
                // new direction.
                DrawingPoint newP1 = anchor - (axis * (lineLength / 2d));
                DrawingPoint newP2 = anchor + (axis * (lineLength / 2d));

                SetLineCanvasPoints(selectedLine, newP1, newP2);
                // Rebasing keeps the line's offset at the top-left of its endpoints after the
                // rotation.
                NormalizeLineToLocalBounds(selectedLine);
                SetStoredGeometryAngle(selectedLine, angle);
                UpdateBubbleTransformAdorner();
                UpdateObjectRotationControls();
                MarkModified();
                RequestSkiaBridgeRedraw();
                e.Handled = true;
                return;
            }

            // Box shapes turn with a RenderTransform about their center. Their Width, Height and
            // canvas position don't change.
            if (selectedElement is Shape selectedShape && IsTransformableBoxShape(selectedShape))
            {
                double centerX = GetCanvasLeft(selectedShape) + selectedShape.Width / 2d;
                double centerY = GetCanvasTop(selectedShape) + selectedShape.Height / 2d;

                double angle = (Math.Atan2(mouse.Y - centerY, mouse.X - centerX) * 180d / Math.PI) + 90d;
                angle = NormalizeAngle(angle);
                // An origin of (0.5,0.5) makes the RotateTransform pivot on the shape's center,
                // which matches the center used to compute the angle.
                selectedShape.RenderTransformOrigin = new DrawingPoint(0.5, 0.5);
                selectedShape.RenderTransform = new RotateTransform(angle);
                UpdateBubbleTransformAdorner();
                UpdateObjectRotationControls();
                MarkModified();
                RequestSkiaBridgeRedraw();
                e.Handled = true;
                return;
            }

            // The bubble's center is taken from its canvas position and its set Width and Height.
            if (selectedElement is Path bubblePath
                && bubblePath.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) == true)
            {
                double centerX = GetCanvasLeft(bubblePath) + bubblePath.Width / 2d;
                double centerY = GetCanvasTop(bubblePath) + bubblePath.Height / 2d;

                double angle = (Math.Atan2(mouse.Y - centerY, mouse.X - centerX) * 180d / Math.PI) + 90d;
                angle = NormalizeAngle(angle);

                // The current scale is read back and reapplied, so rotating the bubble keeps its
                // size and mirroring.
                GetBubbleTransformState(bubblePath, out _, out double scaleX, out double scaleY);
                ApplyBubbleTransform(bubblePath, angle, scaleX, scaleY);
                // The bubble transform fields are updated to match what was just applied.
                bubbleRotationAngle = angle;
                bubbleScaleX = scaleX;
                bubbleScaleY = scaleY;
                UpdateBubbleTransformAdorner();
                UpdateObjectRotationControls();
                MarkModified();
                RequestSkiaBridgeRedraw();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Ends a rotate or resize drag by clearing both resize states and refreshing the adorner.
        /// </summary>
        private void BubbleTransform_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            bubbleResizeState = null;
            shapeResizeState = null;
            UpdateBubbleTransformAdorner();
            // The drag deltas only mark the document modified, so this single snapshot records the
            // whole drag as one history step.
            PushHistorySnapshot();
            e.Handled = true;
        }
    }
}
