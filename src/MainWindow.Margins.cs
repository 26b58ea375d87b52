using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using Image = System.Windows.Controls.Image;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.Windows.Shapes.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Vector = System.Windows.Vector;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Shows one rotate/resize frame over the selected element, or collapses it when nothing
    /// suitable is selected. It is fitted either as a thin strip along a line or as a padded box
    /// around the element's bounds, and mirrors the element's rotation.
    /// </summary>
    private void UpdateBubbleTransformAdorner()
    {
        if (BubbleTransformAdorner == null)
        {
            return;
        }

        if (selectedElement == null)
        {
            BubbleTransformAdorner.Visibility = Visibility.Collapsed;
            return;
        }

        // Only three kinds of selection get the frame: a Path whose Tag begins with "Bubble:", a
        // shape accepted by IsTransformableBoxShape, or a Line accepted by
        // IsTransformableDrawShape. Anything else collapses it.
        var isBubble = selectedElement is Path path && path.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) == true;
        var isBoxGeometry = selectedElement is Shape boxShape && IsTransformableBoxShape(boxShape);
        var isDrawLine = selectedElement is System.Windows.Shapes.Line drawLine && IsTransformableDrawShape(drawLine);

        if (!isBubble && !isBoxGeometry && !isDrawLine)
        {
            BubbleTransformAdorner.Visibility = Visibility.Collapsed;
            return;
        }

        // The rotate handle is shown in every case. For lines only the thumbs tagged "Left" or
        // "Right" stay visible, since a line is resized from its two ends. For bubbles and boxes
        // every thumb is shown.
        foreach (var handle in BubbleTransformAdorner.Children.OfType<Thumb>())
        {
            var tag = handle.Tag?.ToString() ?? string.Empty;
            if (handle == BubbleRotateHandle)
            {
                handle.Visibility = Visibility.Visible;
            }
            else if (isDrawLine)
            {
                handle.Visibility = tag is "Left" or "Right" ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                handle.Visibility = Visibility.Visible;
            }
        }

        if (isDrawLine && selectedElement is System.Windows.Shapes.Line editLine)
        {
            // For a line the frame becomes an 8-pixel-high strip running from endpoint to
            // endpoint, rotated about its centre to the line's angle. Example: p1 (0,0) and p2
            // (30,40) give length 50, angle about 53.13°, centre (15,20), left -10 and top 16. The
            // 8-pixel minimum length keeps the strip usable for very short or zero-length lines.
            var p1 = GetLineCanvasPoint(editLine, true);
            var p2 = GetLineCanvasPoint(editLine, false);
            var diff = p2 - p1;
            var length = Math.Max(8.0, diff.Length);
            var angle = Math.Atan2(diff.Y, diff.X) * 180.0 / Math.PI;
            var center = new Point((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0);

            BubbleTransformAdorner.Width = length;
            BubbleTransformAdorner.Height = 8.0;
            Canvas.SetLeft(BubbleTransformAdorner, center.X - length / 2.0);
            Canvas.SetTop(BubbleTransformAdorner, center.Y - 4.0);
            BubbleTransformAdorner.RenderTransformOrigin = new Point(0.5, 0.5);
            BubbleTransformAdorner.RenderTransform = new RotateTransform(angle);
            BubbleTransformAdorner.Visibility = Visibility.Visible;
            return;
        }

        var element = selectedElement;

        // An unset (NaN) or sub-pixel size is treated as 1, so the frame never gets a NaN or zero
        // size.
        var width = double.IsNaN(element.Width) ? 1.0 : Math.Max(1.0, element.Width);
        var height = double.IsNaN(element.Height) ? 1.0 : Math.Max(1.0, element.Height);
        var elementLeft = GetCanvasLeft(element);
        var elementTop = GetCanvasTop(element);
        var elementAngle = GetElementAngle(element);

        // The frame reaches 7 pixels past the element on each side, where the resize handles
        // expect their grab point, so it stays centred on the element with room around it.
        BubbleTransformAdorner.Width = width + 14.0;
        BubbleTransformAdorner.Height = height + 14.0;
        Canvas.SetLeft(BubbleTransformAdorner, elementLeft - 7.0);
        Canvas.SetTop(BubbleTransformAdorner, elementTop - 7.0);
        BubbleTransformAdorner.RenderTransformOrigin = new Point(0.5, 0.5);
        // Because the frame extends equally on every side, its centre matches the element's
        // centre, so rotating about (0.5, 0.5) keeps it aligned. Example: a 100×50 element at
        // (20,30) gets a 114×64 frame at (13,23).
        BubbleTransformAdorner.RenderTransform = new RotateTransform(elementAngle);
        BubbleTransformAdorner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Toggles the selection chrome of an image item by matching each child's Tag. It uses negative
    /// margins to push the chrome outside the grid, plus an extra 8 pixels for bootstrap icon
    /// items. Children with other tags are left untouched.
    /// </summary>
    private void SetImageItemSelection(Grid item, bool selected)
    {
        var imageChromeExtent = IsBootstrapIconItem(item) ? 8.0 : 0.0;

        foreach (var child in item.Children)
        {
            if (child is Rectangle dash && (dash.Tag?.ToString() == "ImageSelectionDashWhite" || dash.Tag?.ToString() == "ImageSelectionDashBlack"))
            {
                dash.Margin = new Thickness(-imageChromeExtent);
                dash.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            if (child is Thumb thumb && thumb.Tag?.ToString()?.StartsWith("ImageResize:", StringComparison.Ordinal) == true)
            {
                // Resize thumbs sit 5 pixels beyond the item's edge, or 13 for an icon item.
                thumb.Margin = new Thickness(-(5.0 + imageChromeExtent));
                thumb.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            if (child is Thumb rotateThumb && rotateThumb.Tag?.ToString() == "ImageRotate")
            {
                // The rotate thumb sits 38 pixels above the item, or 46 for an icon item. The
                // connector line below grows by the same extent, so its height and end point Y2
                // always equal its negative top margin.
                rotateThumb.Margin = new Thickness(0, -(38.0 + imageChromeExtent), 0, 0);
                rotateThumb.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            if (child is System.Windows.Shapes.Line rotateLine && rotateLine.Tag?.ToString() == "ImageRotateLine")
            {
                rotateLine.Margin = new Thickness(0, -(18.0 + imageChromeExtent), 0, 0);
                rotateLine.Height = 18.0 + imageChromeExtent;
                rotateLine.Y2 = 18.0 + imageChromeExtent;
                rotateLine.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Clears the chrome on every image item on the canvas, found by the "ImageItem" tag, without
    /// changing selectedElement.
    /// </summary>
    private void HideImageSelectionChromeOnly()
    {
        foreach (var item in DrawingCanvas.Children.OfType<Grid>().Where(g => g.Tag?.ToString() == "ImageItem"))
        {
            SetImageItemSelection(item, false);
        }
    }

    /// <summary>
    /// Same as the image version but for grids tagged "TextItem".
    /// </summary>
    private void HideTextSelectionChromeOnly()
    {
        foreach (var item in DrawingCanvas.Children.OfType<Grid>().Where(g => g.Tag?.ToString() == "TextItem"))
        {
            SetTextItemSelection(item, false);
        }
    }

    private static void SetTextItemSelection(Grid item, bool selected)
    {
        // The border brush is made transparent whether selecting or not; the dashed rectangles
        // carry the visible selection outline instead.
        var border = FindDescendant<Border>(item, "SelectionBorder");
        if (border != null)
        {
            border.BorderBrush = Brushes.Transparent;
        }

        foreach (var child in item.Children)
        {
            if (child is Rectangle dash && (dash.Tag?.ToString() == "SelectionDashWhite" || dash.Tag?.ToString() == "SelectionDashBlack"))
            {
                dash.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            // Unlike the image version, every Thumb child is toggled regardless of its tag.
            if (child is Thumb thumb)
            {
                thumb.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            if (child is Button deleteButton && deleteButton.Tag?.ToString() == "DeleteHandle")
            {
                deleteButton.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }

            if (child is System.Windows.Shapes.Line rotateLine && (rotateLine.Tag?.ToString() == "RotateLineWhite" || rotateLine.Tag?.ToString() == "RotateLineBlack"))
            {
                rotateLine.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Entry point for adding margins. It needs a loaded bitmap and no paint or text edit in
    /// progress. It then asks the dialog for the mode, the four sizes and the colour, and hands off
    /// to the inner or outer routine.
    /// </summary>
    private void MarginButton_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap == null)
        {
            return;
        }

        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        var objectsPresent = DrawingCanvas.Children.Count > 0;
        if (!ShowMarginDialog(currentBitmap.PixelWidth, currentBitmap.PixelHeight, objectsPresent, out var innerMargin, out var top, out var right, out var bottom, out var left, out var marginColor))
        {
            return;
        }

        // All-zero margins only update the status text: the bitmap, history and modified flag are
        // left alone.
        if (top == 0 && right == 0 && bottom == 0 && left == 0)
        {
            StatusText.Text = "余白は変更されませんでした。";
            return;
        }

        try
        {
            if (innerMargin)
            {
                ApplyInnerMargin(top, right, bottom, left, marginColor);
            }
            else
            {
                ApplyOuterMargin(top, right, bottom, left, marginColor);
            }
        }
        catch (OverflowException)
        {
            MessageBox.Show(this, "余白後の画像サイズが大きすぎるため、処理できませんでした。", "余白", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OutOfMemoryException)
        {
            MessageBox.Show(this, "余白後の画像サイズが大きすぎるため、処理できませんでした。", "余白", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Enlarges the image by placing the original pixels inside a larger buffer filled with the
    /// margin colour. Canvas objects shift by the left and top margins so they stay over the same
    /// pixels.
    /// </summary>
    private void ApplyOuterMargin(int top, int right, int bottom, int left, Color marginColor)
    {
        if (currentBitmap == null)
        {
            return;
        }

        // Converting to Bgra32 guarantees 4 bytes per pixel, which all the stride and offset
        // arithmetic below relies on.
        var source = currentBitmap.Format == PixelFormats.Bgra32
            ? currentBitmap
            : new FormatConvertedBitmap(currentBitmap, PixelFormats.Bgra32, null, 0);

        var newWidth = checked(source.PixelWidth + left + right);
        var newHeight = checked(source.PixelHeight + top + bottom);
        var sourceStride = checked(source.PixelWidth * 4);
        var destinationStride = checked(newWidth * 4);
        var sourcePixels = new byte[checked(sourceStride * source.PixelHeight)];
        source.CopyPixels(sourcePixels, sourceStride, 0);

        var destinationPixels = CreateFilledBgraBuffer(newWidth, newHeight, marginColor);
        var leftMarginBytes = checked(left * 4);

        for (var y = 0; y < source.PixelHeight; y++)
        {
            var sourceOffset = y * sourceStride;
            // Example: a 200×100 image with left 10, right 20, top 5 and bottom 0 becomes 230×105.
            // Source row y is copied whole to byte offset (y + 5) × 920 + 40.
            var destinationOffset = checked((y + top) * destinationStride + leftMarginBytes);
            System.Buffer.BlockCopy(sourcePixels, sourceOffset, destinationPixels, destinationOffset, sourceStride);
        }

        // A source reporting zero or negative DPI falls back to 96.
        var dpiX = source.DpiX > 0 ? source.DpiX : 96.0;
        var dpiY = source.DpiY > 0 ? source.DpiY : 96.0;
        var newBitmap = BitmapSource.Create(newWidth, newHeight, dpiX, dpiY, PixelFormats.Bgra32, null, destinationPixels, destinationStride);
        newBitmap.Freeze();

        // Move existing drawing/image/text objects so they keep their relative position.
        foreach (var child in DrawingCanvas.Children.OfType<FrameworkElement>())
        {
            Canvas.SetLeft(child, GetCanvasLeft(child) + left);
            Canvas.SetTop(child, GetCanvasTop(child) + top);
        }

        // The base bitmap is replaced before selection and crop state are reset. The fit zoom is
        // queued on the dispatcher, so it runs after this handler returns rather than immediately.
        // The history snapshot comes last, so it records the moved objects and the new bitmap
        // together.
        SetBaseBitmap(newBitmap);
        ResetCropSelection();
        ClearSelection();
        fitToWindow = true;
        Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
        MarkModified();
        PushHistorySnapshot();
        StatusText.Text = $"外側余白を追加しました。サイズ：{newWidth} × {newHeight} px。";
    }

    /// <summary>
    /// Keeps the image size unchanged and shrinks the picture into the area left inside the
    /// margins, filling the margins with the colour. Unlike the outer margin, canvas objects are
    /// not moved.
    /// </summary>
    private void ApplyInnerMargin(int top, int right, int bottom, int left, Color marginColor)
    {
        if (currentBitmap == null)
        {
            return;
        }

        var source = currentBitmap.Format == PixelFormats.Bgra32
            ? currentBitmap
            : new FormatConvertedBitmap(currentBitmap, PixelFormats.Bgra32, null, 0);

        var innerWidth = checked(source.PixelWidth - left - right);
        var innerHeight = checked(source.PixelHeight - top - bottom);
        // Margins that consume the whole width or height are raised as OverflowException, so the
        // caller shows its warning instead of building an empty bitmap.
        if (innerWidth <= 0 || innerHeight <= 0)
        {
            throw new OverflowException();
        }

        // Example: 200×100 with left 10, right 30, top 20 and bottom 0 gives a 160×80 area and
        // scale factors 0.8 and 0.8.
        var scaleX = (double)innerWidth / source.PixelWidth;
        var scaleY = (double)innerHeight / source.PixelHeight;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scaleX, scaleY));
        scaled.Freeze();

        // The scaled result is normalised to Bgra32 as well, so its rows can be block-copied into
        // the 4-byte-per-pixel output.
        BitmapSource normalizedScaled = scaled.Format == PixelFormats.Bgra32
            ? scaled
            : new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);

        var scaledWidth = normalizedScaled.PixelWidth;
        var scaledHeight = normalizedScaled.PixelHeight;
        var sourceStride = checked(source.PixelWidth * 4);
        var scaledStride = checked(scaledWidth * 4);
        var scaledPixels = new byte[checked(scaledStride * scaledHeight)];
        normalizedScaled.CopyPixels(scaledPixels, scaledStride, 0);

        // Inner margin: keep the same final image size and draw the shrunk image inside it.
        var outputPixels = CreateFilledBgraBuffer(source.PixelWidth, source.PixelHeight, marginColor);
        // The scaled bitmap's pixel size comes from the transform and may not equal innerWidth or
        // innerHeight exactly. Clamping to the space right of the left margin and below the top
        // margin keeps every copied row inside the output row and buffer.
        var copyWidthPixels = Math.Min(scaledWidth, Math.Max(0, source.PixelWidth - left));
        var copyHeightPixels = Math.Min(scaledHeight, Math.Max(0, source.PixelHeight - top));
        var copyWidthBytes = checked(copyWidthPixels * 4);

        for (var y = 0; y < copyHeightPixels; y++)
        {
            var sourceOffset = y * scaledStride;
            // The output has the source's width, so sourceStride is also the destination stride.
            var destinationOffset = checked((y + top) * sourceStride + left * 4);
            System.Buffer.BlockCopy(scaledPixels, sourceOffset, outputPixels, destinationOffset, copyWidthBytes);
        }

        var dpiX = source.DpiX > 0 ? source.DpiX : 96.0;
        var dpiY = source.DpiY > 0 ? source.DpiY : 96.0;
        var newBitmap = BitmapSource.Create(source.PixelWidth, source.PixelHeight, dpiX, dpiY, PixelFormats.Bgra32, null, outputPixels, sourceStride);
        newBitmap.Freeze();

        SetBaseBitmap(newBitmap);
        ResetCropSelection();
        ClearSelection();
        fitToWindow = true;
        Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
        MarkModified();
        PushHistorySnapshot();
        StatusText.Text = $"内側余白を追加しました。サイズ：{source.PixelWidth} × {source.PixelHeight} px。";
    }

    /// <summary>
    /// Builds a width × height BGRA buffer of one colour by filling a single row and block-copying
    /// it into each row. Alpha is always written as 255, so the margin is opaque whatever the
    /// colour's own alpha. A zero width or height yields an empty array.
    /// </summary>
    private static byte[] CreateFilledBgraBuffer(int width, int height, Color color)
    {
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];

        var firstRow = new byte[stride];
        for (var x = 0; x < width; x++)
        {
            var offset = x * 4;
            firstRow[offset] = color.B;
            firstRow[offset + 1] = color.G;
            firstRow[offset + 2] = color.R;
            firstRow[offset + 3] = 255;
        }

        for (var y = 0; y < height; y++)
        {
            System.Buffer.BlockCopy(firstRow, 0, pixels, y * stride, stride);
        }

        return pixels;
    }
}
