using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfColor = System.Windows.Media.Color;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// How close, in screen pixels, an edge must come to a grid line to snap to it. It is divided
    /// by the zoom, so the pull feels the same at every zoom level.
    /// </summary>
    private const double GridSnapDistanceScreenPixels = 8d;

    /// <summary>
    /// Whether GridOverlay is shown over the image. RenderEditorBitmap hides it while capturing.
    /// </summary>
    private bool gridVisible;

    /// <summary>
    /// Whether moved and resized objects snap their edges to the grid lines.
    /// </summary>
    private bool gridSnapEnabled;

    /// <summary>
    /// The grid button shows the grid and turns snapping on together, and hides it and turns
    /// snapping off on the next click.
    /// </summary>
    private void GridButton_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        gridVisible = !gridVisible;
        gridSnapEnabled = gridVisible;
        UpdateGridOverlay();
        StatusText.Text = gridVisible
            ? $"グリッドを表示しました（{gridSpacing:0}px 間隔）。移動やサイズ変更でオブジェクトがグリッドに吸着します。"
            : "グリッドを非表示にしました。吸着も解除しました。";
    }

    /// <summary>
    /// Draws GridOverlay as a tiled brush, one cell per gridSpacing image pixels, over the whole
    /// image. The overlay lives inside the zoomed editor surface, so its cells scale with the
    /// image; the line width is divided by the zoom so the lines stay one screen pixel thin.
    /// </summary>
    private void UpdateGridOverlay()
    {
        if (!gridVisible || currentBitmap is null)
        {
            GridOverlay.Visibility = Visibility.Collapsed;
            GridOverlay.Fill = null;
            return;
        }

        double spacing = gridSpacing;
        double lineWidth = 1d / Math.Max(0.05, currentZoom);

        // Each tile holds its top and left line as thin rectangles; tiling repeats them into the
        // full grid, with the first lines on the image's top and left edges.
        var lines = new GeometryGroup();
        lines.Children.Add(new RectangleGeometry(new Rect(0, 0, spacing, lineWidth)));
        lines.Children.Add(new RectangleGeometry(new Rect(0, 0, lineWidth, spacing)));
        var lineBrush = new SolidColorBrush(WpfColor.FromArgb(150, 76, 139, 245));
        var drawing = new GeometryDrawing(lineBrush, null, lines);

        var tile = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            Viewbox = new Rect(0, 0, spacing, spacing),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, spacing, spacing),
            ViewportUnits = BrushMappingMode.Absolute
        };
        tile.Freeze();

        // The overlay keeps its default stretch over EditorSurface, which SetBaseBitmap sizes to
        // the image, so a rotated or cropped image is covered without another call here.
        GridOverlay.Fill = tile;
        GridOverlay.IsHitTestVisible = false;
        GridOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns true and the nearest grid line when value lies within the snap distance of it.
    /// Returns false, with value unchanged, when snapping is off or no line is close enough.
    /// </summary>
    private bool TrySnapValueToGrid(double value, out double snappedValue)
    {
        snappedValue = value;
        if (!gridSnapEnabled || !double.IsFinite(value))
        {
            return false;
        }

        double nearest = Math.Round(value / gridSpacing) * gridSpacing;
        // Never more than half a cell, or every value would snap at low zoom.
        double snapDistance = Math.Min(gridSpacing / 2d, GridSnapDistanceScreenPixels / Math.Max(0.05, currentZoom));
        if (Math.Abs(nearest - value) > snapDistance)
        {
            return false;
        }

        snappedValue = nearest;
        return true;
    }

    /// <summary>
    /// Moves a proposed position so that the nearest edge of the object's visible box (rotation
    /// and flips included) lands on a grid line. Each axis snaps on its own, and the edge closer
    /// to a line wins.
    /// </summary>
    private void SnapObjectPositionToGrid(FrameworkElement element, ref double left, ref double top)
    {
        if (!gridSnapEnabled)
        {
            return;
        }

        Rect box = GetGridSnapLocalBounds(element);
        if (box.IsEmpty)
        {
            return;
        }

        box.Offset(left, top);
        if (TryGetGridSnapDelta(box.Left, box.Right, out double deltaX))
        {
            left += deltaX;
        }

        if (TryGetGridSnapDelta(box.Top, box.Bottom, out double deltaY))
        {
            top += deltaY;
        }
    }

    /// <summary>
    /// During a side or corner resize, snaps the dragged edges to the grid while the opposite
    /// edges stay where they are, keeping at least minSize. Rotated objects are left alone,
    /// because their edges do not run along the grid.
    /// </summary>
    private void SnapAxisAlignedResizeToGrid(FrameworkElement element, string direction, ref double left, ref double top, ref double width, ref double height, double minSize)
    {
        if (!gridSnapEnabled || Math.Abs(GetElementAngle(element)) > 0.01)
        {
            return;
        }

        SnapResizedAxisToGrid(direction, "Left", "Right", ref left, ref width, minSize);
        SnapResizedAxisToGrid(direction, "Top", "Bottom", ref top, ref height, minSize);
    }

    /// <summary>
    /// One axis of SnapAxisAlignedResizeToGrid. When direction names the high edge (Right or
    /// Bottom) that edge snaps and start stays; when it names the low edge, that edge snaps and
    /// the high edge stays. The length never drops below minSize.
    /// </summary>
    private void SnapResizedAxisToGrid(string direction, string lowEdge, string highEdge, ref double start, ref double length, double minSize)
    {
        if (direction.Contains(highEdge, StringComparison.Ordinal) &&
            TrySnapValueToGrid(start + length, out double snappedHigh))
        {
            length = Math.Max(minSize, snappedHigh - start);
        }
        else if (direction.Contains(lowEdge, StringComparison.Ordinal) &&
                 TrySnapValueToGrid(start, out double snappedLow))
        {
            double end = start + length;
            length = Math.Max(minSize, end - snappedLow);
            start = end - length;
        }
    }

    /// <summary>
    /// Chooses between snapping the low and the high edge of one axis; the one that moves less
    /// wins.
    /// </summary>
    private bool TryGetGridSnapDelta(double low, double high, out double delta)
    {
        delta = 0;
        bool lowSnaps = TrySnapValueToGrid(low, out double snappedLow);
        bool highSnaps = TrySnapValueToGrid(high, out double snappedHigh);
        if (!lowSnaps && !highSnaps)
        {
            return false;
        }

        double lowDelta = snappedLow - low;
        double highDelta = snappedHigh - high;
        delta = lowSnaps && (!highSnaps || Math.Abs(lowDelta) <= Math.Abs(highDelta)) ? lowDelta : highDelta;
        return true;
    }

    /// <summary>
    /// The object's visible box relative to its Canvas.Left/Top. Lines and pen strokes use their
    /// geometry, whose points are stored relative to that corner; every other object uses its
    /// size, passed through its render transform around the transform origin.
    /// </summary>
    private static Rect GetGridSnapLocalBounds(FrameworkElement element)
    {
        if (element is Line || element is Polyline)
        {
            return ((Shape)element).RenderedGeometry?.Bounds ?? Rect.Empty;
        }

        double width = double.IsFinite(element.Width) && element.Width > 0 ? element.Width : element.ActualWidth;
        double height = double.IsFinite(element.Height) && element.Height > 0 ? element.Height : element.ActualHeight;
        if (!(width > 0) || !(height > 0))
        {
            return Rect.Empty;
        }

        var box = new Rect(0, 0, width, height);
        var transform = element.RenderTransform;
        if (transform is null || transform.Value.IsIdentity)
        {
            return box;
        }

        double originX = element.RenderTransformOrigin.X * width;
        double originY = element.RenderTransformOrigin.Y * height;
        var matrix = Matrix.Identity;
        matrix.Translate(-originX, -originY);
        matrix.Append(transform.Value);
        matrix.Translate(originX, originY);
        box.Transform(matrix);
        return box;
    }
}
