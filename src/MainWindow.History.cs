/*
 * Undo and redo for the editor work over a list of EditorSnapshot values, with historyIndex
 * marking the entry currently shown. Undo_Click and Redo_Click move that index one step and pass
 * the entry to RestoreSnapshot. RestoreSnapshot first tries TryRestoreMovementOnly, which only
 * repositions the existing elements when nothing but positions differ. Otherwise it swaps the base
 * bitmap, clears DrawingCanvas and rebuilds every object through RestoreObject, which turns each
 * captured state back into a WPF element by its Kind string. The restoringHistory flag stays true
 * for the whole restore on both paths, and UpdateUndoRedoButtons derives the button states from
 * historyIndex and the list length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rectalog
{
    public partial class MainWindow
    {
        /// <summary>
        /// Uses an absolute tolerance of 0.0001. For example, 10.00005 and 10.0001 differ by
        /// 0.00005 and compare equal, while 1.0 and 1.001 do not. A NaN on either side makes the
        /// comparison false, so NaN never equals even itself.
        /// </summary>
        private static bool HistoryDoubleEquals(double left, double right)
        {
            return Math.Abs(left - right) <= 0.0001;
        }

        private static bool HistoryPointsEqual(List<Point> left, List<Point> right)
        {
            // Two null lists pass here too, because ReferenceEquals(null, null) is true.
            if (ReferenceEquals(left, right))
                return true;
            // Exactly one null list, or lists of different lengths, can never match.
            if (left == null || right == null || left.Count != right.Count)
                return false;

            // Points are compared pairwise in order with the tolerance, so the same points in
            // another order count as different.
            for (int i = 0; i < left.Count; i++)
            {
                if (!HistoryDoubleEquals(left[i].X, right[i].X) ||
                    !HistoryDoubleEquals(left[i].Y, right[i].Y))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the listed fields, and Left and Top are not among them, so two states that
        /// differ only in position compare equal. Strings are compared ordinally and
        /// case-sensitively. ObjectBitmap is compared by reference, so a separate bitmap with
        /// identical pixels still counts as a change and forces a full rebuild.
        /// </summary>
        private static bool HistoryStateEqualsExceptPosition(EditorObjectState current, EditorObjectState target)
        {
            return string.Equals(current.Kind, target.Kind, StringComparison.Ordinal) &&
                   HistoryDoubleEquals(current.Width, target.Width) &&
                   HistoryDoubleEquals(current.Height, target.Height) &&
                   HistoryDoubleEquals(current.Angle, target.Angle) &&
                   string.Equals(current.Text, target.Text, StringComparison.Ordinal) &&
                   string.Equals(current.FontFamily, target.FontFamily, StringComparison.Ordinal) &&
                   HistoryDoubleEquals(current.FontSize, target.FontSize) &&
                   string.Equals(current.Foreground, target.Foreground, StringComparison.Ordinal) &&
                   current.TextBold == target.TextBold &&
                   current.TextItalic == target.TextItalic &&
                   current.TextUnderline == target.TextUnderline &&
                   current.TextVertical == target.TextVertical &&
                   current.TextAntiAlias == target.TextAntiAlias &&
                   HistoryDoubleEquals(current.TextOpacity, target.TextOpacity) &&
                   current.TextOutlineEnabled == target.TextOutlineEnabled &&
                   string.Equals(current.TextOutlineColor, target.TextOutlineColor, StringComparison.Ordinal) &&
                   HistoryDoubleEquals(current.TextOutlineThickness, target.TextOutlineThickness) &&
                   current.TextShadowEnabled == target.TextShadowEnabled &&
                   string.Equals(current.TextShadowColor, target.TextShadowColor, StringComparison.Ordinal) &&
                   HistoryDoubleEquals(current.TextShadowBlur, target.TextShadowBlur) &&
                   HistoryDoubleEquals(current.TextShadowOpacity, target.TextShadowOpacity) &&
                   HistoryDoubleEquals(current.TextShadowX, target.TextShadowX) &&
                   HistoryDoubleEquals(current.TextShadowY, target.TextShadowY) &&
                   string.Equals(current.TextAnchor, target.TextAnchor, StringComparison.Ordinal) &&
                   string.Equals(current.TextAlignment, target.TextAlignment, StringComparison.Ordinal) &&
                   string.Equals(current.TextFillMode, target.TextFillMode, StringComparison.Ordinal) &&
                   string.Equals(current.TextRainbowDirection, target.TextRainbowDirection, StringComparison.Ordinal) &&
                   string.Equals(current.TextGradientColor1, target.TextGradientColor1, StringComparison.Ordinal) &&
                   string.Equals(current.TextGradientColor2, target.TextGradientColor2, StringComparison.Ordinal) &&
                   string.Equals(current.TextGradientColor3, target.TextGradientColor3, StringComparison.Ordinal) &&
                   current.TextSmoothColorBoundaries == target.TextSmoothColorBoundaries &&
                   string.Equals(current.Stroke, target.Stroke, StringComparison.Ordinal) &&
                   string.Equals(current.Fill, target.Fill, StringComparison.Ordinal) &&
                   HistoryDoubleEquals(current.StrokeWidth, target.StrokeWidth) &&
                   HistoryDoubleEquals(current.X1, target.X1) &&
                   HistoryDoubleEquals(current.Y1, target.Y1) &&
                   HistoryDoubleEquals(current.X2, target.X2) &&
                   HistoryDoubleEquals(current.Y2, target.Y2) &&
                   HistoryPointsEqual(current.Points, target.Points) &&
                   ReferenceEquals(current.ObjectBitmap, target.ObjectBitmap) &&
                   string.Equals(current.ObjectUid, target.ObjectUid, StringComparison.Ordinal) &&
                   string.Equals(current.ObjectSourcePath, target.ObjectSourcePath, StringComparison.Ordinal) &&
                   string.Equals(current.ObjectColor, target.ObjectColor, StringComparison.Ordinal) &&
                   string.Equals(current.ObjectSecondaryColor, target.ObjectSecondaryColor, StringComparison.Ordinal) &&
                   string.Equals(current.ObjectTertiaryColor, target.ObjectTertiaryColor, StringComparison.Ordinal) &&
                   current.ObjectShadowEnabled == target.ObjectShadowEnabled &&
                   current.ObjectFlipX == target.ObjectFlipX &&
                   current.ObjectFlipY == target.ObjectFlipY &&
                   string.Equals(current.GeometryData, target.GeometryData, StringComparison.Ordinal) &&
                   string.Equals(current.BubbleType, target.BubbleType, StringComparison.Ordinal) &&
                   string.Equals(current.BubbleTail, target.BubbleTail, StringComparison.Ordinal) &&
                   HistoryDoubleEquals(current.Opacity, target.Opacity);
        }

        /// <summary>
        /// Takes the cheap restore path when only positions changed. It pairs captured states and
        /// tracked elements by index, so it relies on CaptureSnapshot and GetHistoryTrackedElements
        /// listing objects in the same order. It returns false without touching the canvas when any
        /// check fails, which leaves the full rebuild to the caller.
        /// </summary>
        private bool TryRestoreMovementOnly(EditorSnapshot snapshot)
        {
            // Without a current bitmap, or with a different bitmap instance than the snapshot's,
            // the base image itself must change, so only a rebuild can restore it.
            if (currentBitmap == null || !ReferenceEquals(currentBitmap, snapshot.Bitmap))
                return false;

            // Captures the live state so each object can be compared with its snapshot
            // counterpart.
            EditorSnapshot current = CaptureSnapshot();
            if (current.Objects.Count != snapshot.Objects.Count)
                return false;

            // The element list is indexed in the move loop below, so its count must match as well.
            // Otherwise positions would land on the wrong elements or the index would run past the
            // end.
            List<FrameworkElement> currentElements = GetHistoryTrackedElements();
            if (currentElements.Count != snapshot.Objects.Count)
                return false;

            // Every object is checked before any element is moved, so a mismatch found late cannot
            // leave the canvas half restored.
            for (int i = 0; i < snapshot.Objects.Count; i++)
            {
                if (!HistoryStateEqualsExceptPosition(current.Objects[i], snapshot.Objects[i]))
                    return false;
            }

            // Only Left and Top are written. All other properties were just shown to match
            // already.
            for (int i = 0; i < snapshot.Objects.Count; i++)
            {
                EditorObjectState state = snapshot.Objects[i];
                FrameworkElement element = currentElements[i];
                Canvas.SetLeft(element, state.Left);
                Canvas.SetTop(element, state.Top);
            }

            // The tail matches the full rebuild, except that the zoom is not refit here.
            ResetCropSelection();
            ClearSelection();
            RequestSkiaBridgeRedraw();
            MarkModified();
            UpdateUndoRedoButtons();
            StatusText.Text = "履歴から復元しました。";
            return true;
        }

        /// <summary>
        /// Only a solid stroke brush yields its colour string. Any other brush, or none, falls back
        /// to "#111111".
        /// </summary>
        private static string GetShapeStrokeHex(Shape shape)
        {
            if (shape.Stroke is SolidColorBrush brush)
                return brush.Color.ToString();
            return "#111111";
        }

        /// <summary>
        /// A fill that is not a solid brush, including no fill at all, is reported as
        /// "Transparent". RestoreObject treats that same string specially.
        /// </summary>
        private static string GetShapeFillHex(Shape shape)
        {
            if (shape.Fill is SolidColorBrush brush)
                return brush.Color.ToString();
            return "Transparent";
        }

        /// <summary>
        /// Entry 0 is the oldest state, so undo stops there. The index is lowered before the
        /// restore, so the restore shows the earlier entry.
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (historyIndex <= 0) return;
            historyIndex--;
            RestoreSnapshot(history[historyIndex]);
        }

        /// <summary>
        /// Redo stops at the newest entry, so historyIndex never passes history.Count - 1.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (historyIndex >= history.Count - 1) return;
            historyIndex++;
            RestoreSnapshot(history[historyIndex]);
        }

        /// <summary>
        /// Rebuilds the editor from one history entry. restoringHistory is set first and cleared in
        /// finally, so it is true throughout both paths and is reset even if the rebuild throws.
        /// </summary>
        private void RestoreSnapshot(EditorSnapshot snapshot)
        {
            restoringHistory = true;

            try
            {
                // Returning from inside the try block still runs the finally block, so the flag is
                // cleared on the fast path too.
                if (TryRestoreMovementOnly(snapshot))
                    return;

                // The base bitmap is replaced before the canvas is cleared, and then each state is
                // recreated in snapshot order. Most kinds are appended with Children.Add, so the
                // list order becomes the stacking order.
                SetBaseBitmap(snapshot.Bitmap);
                DrawingCanvas.Children.Clear();

                foreach (EditorObjectState state in snapshot.Objects)
                    RestoreObject(state);

                ResetCropSelection();
                ClearSelection();

                // Setting fitToWindow and queuing ApplyFitZoom through BeginInvoke makes the zoom
                // refit run after this method returns, not during the rebuild.
                fitToWindow = true;
                Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
                MarkModified();
                UpdateUndoRedoButtons();
                StatusText.Text = "履歴から復元しました。";
            }
            finally
            {
                restoringHistory = false;
            }
        }

        /// <summary>
        /// Chooses the branch by an exact match on state.Kind. A kind with no case falls through
        /// the switch, so nothing is added for it.
        /// </summary>
        private void RestoreObject(EditorObjectState state)
        {
            switch (state.Kind)
            {
                case "Text":
                {
                    // Copies the captured text styling into a TextItemStyle. Font size, foreground
                    // and angle are passed to CreateTextItem separately.
                    TextItemStyle style = new TextItemStyle
                    {
                        SourceText = state.Text,
                        FontFamilySource = state.FontFamily,
                        Bold = state.TextBold,
                        Italic = state.TextItalic,
                        Underline = state.TextUnderline,
                        Vertical = state.TextVertical,
                        AntiAlias = state.TextAntiAlias,
                        Opacity = state.TextOpacity,
                        OutlineEnabled = state.TextOutlineEnabled,
                        OutlineColor = state.TextOutlineColor,
                        OutlineThickness = state.TextOutlineThickness,
                        ShadowEnabled = state.TextShadowEnabled,
                        ShadowColor = state.TextShadowColor,
                        ShadowBlur = state.TextShadowBlur,
                        ShadowOpacity = state.TextShadowOpacity,
                        ShadowX = state.TextShadowX,
                        ShadowY = state.TextShadowY,
                        Anchor = state.TextAnchor,
                        Alignment = state.TextAlignment,
                        FillMode = state.TextFillMode,
                        RainbowDirection = state.TextRainbowDirection,
                        GradientColor1 = state.TextGradientColor1,
                        GradientColor2 = state.TextGradientColor2,
                        GradientColor3 = state.TextGradientColor3,
                        SmoothColorBoundaries = state.TextSmoothColorBoundaries
                    };

                    Grid textGrid = CreateTextItem(
                        state.Text,
                        ResolveFontFamily(state.FontFamily),
                        state.FontSize,
                        state.Foreground,
                        state.Angle,
                        style);

                    // The captured size is applied after creation, so it overrides whatever size
                    // CreateTextItem gave the grid.
                    textGrid.Width = state.Width;
                    textGrid.Height = state.Height;
                    Canvas.SetLeft(textGrid, state.Left);
                    Canvas.SetTop(textGrid, state.Top);
                    // The flip state is stored on the grid first, then a single transform
                    // combining the angle and both flips is applied.
                    SetGenericObjectFlipState(textGrid, state.ObjectFlipX, state.ObjectFlipY);
                    ApplyGenericObjectTransform(textGrid, state.Angle, state.ObjectFlipX, state.ObjectFlipY);
                    DrawingCanvas.Children.Add(textGrid);
                    break;
                }

                case "Image":
                {
                    // An image state without a bitmap cannot be drawn, so that object is left out
                    // of the restored canvas.
                    if (state.ObjectBitmap == null)
                        break;

                    // Each side is raised to at least 20. For example, a captured 12 × 300 image
                    // comes back as 20 × 300.
                    Grid imageGrid = CreateImageItem(
                        state.ObjectBitmap,
                        Math.Max(20, state.Width),
                        Math.Max(20, state.Height));

                    // A null Uid becomes empty. The Uid picks the special cases below: a
                    // "BootstrapIcon:" prefix or exactly "SvgMaterial".
                    imageGrid.Uid = state.ObjectUid ?? "";
                    if (imageGrid.Uid.StartsWith("BootstrapIcon:", StringComparison.Ordinal))
                    {
                        // The icon name is the rest of the Uid. For example, "BootstrapIcon:star"
                        // gives "star".
                        string iconName = imageGrid.Uid.Substring("BootstrapIcon:".Length);
                        string iconSourcePath = state.ObjectSourcePath ?? "";
                        // A missing or unusable colour is replaced by the default given to
                        // NormalizeHexColor.
                        string iconColor = NormalizeHexColor(state.ObjectColor, "#111111");

                        // When no source path was captured, it looks for "<name>.svg" in the icons
                        // folder. If the folder or the file is not found, the path stays empty.
                        if (string.IsNullOrWhiteSpace(iconSourcePath))
                        {
                            string folder = FindBootstrapIconsFolder();
                            if (!string.IsNullOrWhiteSpace(folder))
                            {
                                string candidatePath = System.IO.Path.Combine(folder, iconName + ".svg");
                                if (File.Exists(candidatePath))
                                    iconSourcePath = candidatePath;
                            }
                        }

                        SetBootstrapIconMetadata(imageGrid, iconSourcePath, iconColor, iconName);
                        // The captured bitmap is stored in the grid's resources under
                        // BootstrapIconMaskBitmapKey.
                        imageGrid.Resources[BootstrapIconMaskBitmapKey] = state.ObjectBitmap;
                    }
                    else if (string.Equals(imageGrid.Uid, "SvgMaterial", StringComparison.Ordinal))
                    {
                        string materialSourcePath = state.ObjectSourcePath ?? "";
                        // Each of the three material colours has its own default: white fill,
                        // black stroke, and #2F80ED for the shadow.
                        string fillColor = NormalizeHexColor(state.ObjectColor, "#FFFFFF");
                        string strokeColor = NormalizeHexColor(state.ObjectSecondaryColor, "#000000");
                        string shadowColor = NormalizeHexColor(state.ObjectTertiaryColor, "#2F80ED");
                        SetSvgMaterialMetadata(
                            imageGrid,
                            materialSourcePath,
                            fillColor,
                            strokeColor,
                            shadowColor,
                            state.ObjectShadowEnabled);
                        // SVG materials get their axis stretch handles again, since the grid was
                        // just created.
                        AddSvgAxisStretchHandles(imageGrid);
                    }

                    double restoredLeft = state.Left;
                    double restoredTop = state.Top;
                    // Pixel-grid snapping only happens when the angle is within 0.01 degrees of
                    // zero, and it may adjust both coordinates through ref. Rotated images keep
                    // their exact captured position.
                    if (Math.Abs(state.Angle) <= 0.01)
                        SnapImportedImagePositionToPixelGrid(imageGrid, ref restoredLeft, ref restoredTop);

                    Canvas.SetLeft(imageGrid, restoredLeft);
                    Canvas.SetTop(imageGrid, restoredTop);
                    // Rotation is applied about the centre of the grid.
                    imageGrid.RenderTransformOrigin = new Point(0.5, 0.5);
                    imageGrid.RenderTransform = new RotateTransform(state.Angle);
                    SetImageItemFlipState(imageGrid, state.ObjectFlipX, state.ObjectFlipY);
                    // Opacity is clamped to 0..1. For example, 1.4 becomes 1 and -0.2 becomes 0.
                    imageGrid.Opacity = Math.Clamp(state.Opacity, 0, 1);
                    InsertImageItemInLayer(imageGrid);
                    break;
                }

                case "Bubble":
                {
                    Geometry bubbleGeometry;

                    try
                    {
                        // Stored path data is used when present. Empty data, or data that
                        // Geometry.Parse rejects, falls back to a geometry rebuilt from the bubble
                        // type and tail.
                        bubbleGeometry = !string.IsNullOrWhiteSpace(state.GeometryData)
                            ? Geometry.Parse(state.GeometryData)
                            : CreateBubbleGeometry(state.BubbleType, state.BubbleTail);
                    }
                    catch
                    {
                        bubbleGeometry = CreateBubbleGeometry(state.BubbleType, state.BubbleTail);
                    }

                    // Stretch.Fill scales the geometry to Width and Height. The Tag carries type
                    // and tail as "Bubble:<type>:<tail>".
                    System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
                    {
                        Width = state.Width,
                        Height = state.Height,
                        Stretch = Stretch.Fill,
                        Stroke = BrushFromHex(state.Stroke),
                        StrokeThickness = state.StrokeWidth,
                        Fill = state.Fill == "Transparent" ? Brushes.Transparent : BrushFromHex(state.Fill),
                        Data = bubbleGeometry,
                        Tag = "Bubble:" + state.BubbleType + ":" + state.BubbleTail,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        Opacity = Math.Clamp(state.Opacity, 0, 1)
                    };

                    Canvas.SetLeft(path, state.Left);
                    Canvas.SetTop(path, state.Top);
                    // Each flip is passed as a scale sign, -1 when flipped and 1 otherwise.
                    ApplyBubbleTransform(
                        path,
                        state.Angle,
                        state.ObjectFlipX ? -1 : 1,
                        state.ObjectFlipY ? -1 : 1);
                    MakeElementEditable(path);

                    DrawingCanvas.Children.Add(path);
                    break;
                }

                case "PaintOverlay":
                {
                    if (state.ObjectBitmap == null)
                        break;

                    // The overlay is tagged "PaintFillOverlay" and cannot be hit-tested, so clicks
                    // pass through it. Unlike the shapes, it is not made editable.
                    Image overlay = new Image
                    {
                        Source = state.ObjectBitmap,
                        Width = state.Width,
                        Height = state.Height,
                        Stretch = Stretch.Fill,
                        Tag = "PaintFillOverlay",
                        IsHitTestVisible = false
                    };
                    RenderOptions.SetBitmapScalingMode(overlay, BitmapScalingMode.HighQuality);

                    Canvas.SetLeft(overlay, state.Left);
                    Canvas.SetTop(overlay, state.Top);

                    DrawingCanvas.Children.Add(overlay);
                    break;
                }

                case "Rectangle":
                case "RoundedRectangle":
                case "FilledRectangle":
                case "FilledRoundedRectangle":
                {
                    // Four kinds share this branch, and two flags derived from the kind decide the
                    // differences. Rounded corners use a fixed radius of 16. A filled shape whose
                    // captured fill is "Transparent" is filled with its stroke colour instead.
                    bool rounded = state.Kind == "RoundedRectangle" || state.Kind == "FilledRoundedRectangle";
                    bool filled = state.Kind == "FilledRectangle" || state.Kind == "FilledRoundedRectangle";

                    Rectangle rectangle = new Rectangle
                    {
                        Width = state.Width,
                        Height = state.Height,
                        Stroke = BrushFromHex(state.Stroke),
                        StrokeThickness = state.StrokeWidth,
                        Fill = filled
                            ? (state.Fill == "Transparent" ? BrushFromHex(state.Stroke) : BrushFromHex(state.Fill))
                            : Brushes.Transparent,
                        RadiusX = rounded ? 16 : 0,
                        RadiusY = rounded ? 16 : 0,
                        Tag = state.Kind,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(state.Angle),
                        Opacity = Math.Clamp(state.Opacity, 0, 1)
                    };

                    Canvas.SetLeft(rectangle, state.Left);
                    Canvas.SetTop(rectangle, state.Top);
                    MakeElementEditable(rectangle);

                    DrawingCanvas.Children.Add(rectangle);
                    break;
                }

                case "Ellipse":
                case "FilledEllipse":
                {
                    // Follows the same fill rule as the rectangles: FilledEllipse with a
                    // "Transparent" fill takes the stroke colour.
                    bool filled = state.Kind == "FilledEllipse";

                    Ellipse ellipse = new Ellipse
                    {
                        Width = state.Width,
                        Height = state.Height,
                        Stroke = BrushFromHex(state.Stroke),
                        StrokeThickness = state.StrokeWidth,
                        Fill = filled
                            ? (state.Fill == "Transparent" ? BrushFromHex(state.Stroke) : BrushFromHex(state.Fill))
                            : Brushes.Transparent,
                        Tag = state.Kind,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(state.Angle),
                        Opacity = Math.Clamp(state.Opacity, 0, 1)
                    };

                    Canvas.SetLeft(ellipse, state.Left);
                    Canvas.SetTop(ellipse, state.Top);
                    MakeElementEditable(ellipse);

                    DrawingCanvas.Children.Add(ellipse);
                    break;
                }

                case "Line":
                {
                    // The line keeps its own endpoints, and Left and Top offset the whole line.
                    // Its angle is stored with SetStoredGeometryAngle, not given a RotateTransform
                    // like the shapes above.
                    Line line = new Line
                    {
                        X1 = state.X1,
                        Y1 = state.Y1,
                        X2 = state.X2,
                        Y2 = state.Y2,
                        Stroke = BrushFromHex(state.Stroke),
                        StrokeThickness = state.StrokeWidth,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Tag = "Line",
                        Opacity = Math.Clamp(state.Opacity, 0, 1)
                    };

                    Canvas.SetLeft(line, state.Left);
                    Canvas.SetTop(line, state.Top);
                    SetStoredGeometryAngle(line, state.Angle);
                    MakeElementEditable(line);

                    DrawingCanvas.Children.Add(line);
                    break;
                }

                case "Pen":
                case "SquarePen":
                case "Airbrush":
                {
                    // Chooses miter joins and square caps for the square pen, and round ones
                    // otherwise, both for the dot and for the stroke.
                    bool squarePen = IsSquarePenTag(state.Kind);
                    // A pen click without a drag was kept as a dot (an Ellipse, or a Rectangle for
                    // the square pen), which is captured with its size and no points.
                    if (state.Points == null && !IsAirbrushTag(state.Kind))
                    {
                        // Airbrush states never take this dot branch, even without points; they
                        // fall through to an empty polyline.
                        Shape dot = squarePen ? new Rectangle() : new Ellipse();
                        dot.Width = state.Width;
                        dot.Height = state.Height;
                        dot.Fill = BrushFromHex(state.Fill);
                        dot.Stroke = BrushFromHex(state.Stroke);
                        dot.StrokeThickness = state.StrokeWidth;
                        dot.Tag = state.Kind;
                        dot.Opacity = Math.Clamp(state.Opacity, 0, 1);
                        dot.RenderTransformOrigin = new Point(0.5, 0.5);
                        dot.RenderTransform = new RotateTransform(state.Angle);
                        Canvas.SetLeft(dot, state.Left);
                        Canvas.SetTop(dot, state.Top);
                        MakeElementEditable(dot);
                        DrawingCanvas.Children.Add(dot);
                        break;
                    }

                    // Shared stroke settings come first. The airbrush style is applied afterwards,
                    // on top of them.
                    Polyline polyline = new Polyline
                    {
                        Stroke = BrushFromHex(state.Stroke),
                        StrokeThickness = state.StrokeWidth,
                        StrokeLineJoin = squarePen ? PenLineJoin.Miter : PenLineJoin.Round,
                        StrokeStartLineCap = squarePen ? PenLineCap.Square : PenLineCap.Round,
                        StrokeEndLineCap = squarePen ? PenLineCap.Square : PenLineCap.Round,
                        Tag = state.Kind,
                        Opacity = Math.Clamp(state.Opacity, 0, 1)
                    };

                    if (IsAirbrushTag(state.Kind))
                        ApplyAirbrushVisualStyle(polyline);

                    // Null points, which reach this line only for airbrush states, leave the
                    // polyline empty.
                    if (state.Points != null)
                    {
                        foreach (Point point in state.Points)
                            polyline.Points.Add(point);
                    }

                    Canvas.SetLeft(polyline, state.Left);
                    Canvas.SetTop(polyline, state.Top);
                    // As with lines, the angle is stored on the element and not applied as a
                    // RenderTransform.
                    SetStoredGeometryAngle(polyline, state.Angle);
                    MakeElementEditable(polyline);

                    DrawingCanvas.Children.Add(polyline);
                    break;
                }
            }
        }

        /// <summary>
        /// For example, with 3 entries and index 2, undo is on and redo is off. With index 0, only
        /// redo is on. With index -1, both are off.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            UndoButton.IsEnabled = historyIndex > 0;
            RedoButton.IsEnabled = historyIndex >= 0 && historyIndex < history.Count - 1;
        }
    }
}
