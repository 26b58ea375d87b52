using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Per-channel distance (B, G, R and A) within which a pixel still counts as the clicked
    /// colour. RecolorFloodFillAntialiasFringe is tuned around this value.
    /// </summary>
    private const int PaintBucketTolerance = 32;

    /// <summary>
    /// True while the next click on the image is taken as one bucket fill. A fill disarms it; the
    /// settings window can arm it again.
    /// </summary>
    private bool paintBucketArmed;

    /// <summary>
    /// The modeless bucket window, open for the whole paint session and null outside it. Closing
    /// it without OK rolls back every fill of the session.
    /// </summary>
    private Window? paintSettingsWindow;

    /// <summary>
    /// The base image as it was before the first fill of the session on it, or null while the
    /// session has not filled the base image.
    /// </summary>
    private BitmapSource? paintSessionOriginalBaseBitmap;

    private bool IsPaintExclusiveEditActive => paintSettingsWindow is not null || paintBucketArmed;

    private void MosaicButton_Click(object sender, RoutedEventArgs e)
    {
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        // The selection chrome would sit over the area being dragged, so it is dropped first.
        ClearSelection();
        SelectTool(EditorTool.Mosaic);
        // SelectTool clears the status line, so the hint is written after it.
        StatusText.Text = "モザイク：ぼかしたい範囲を画像上でドラッグしてください。";
    }

    /// <summary>
    /// The return value tells the caller whether to abort its own action. It is true only during a
    /// paint session, and then the bucket window is brought forward.
    /// </summary>
    private bool BlockNonPaintActionDuringPaint()
    {
        if (!IsPaintExclusiveEditActive) return false;
        paintSettingsWindow?.Activate();
        StatusText.Text = "バケツで編集中です。OKまたはキャンセルで終了してください。";
        return true;
    }

    /// <summary>
    /// Starts a paint session: the Paint tool is selected, the bucket is armed for one click and
    /// the bucket window opens. The other panels stay locked until the window is closed.
    /// </summary>
    private void PaintBucketButton_Click(object sender, RoutedEventArgs e)
    {
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        // The size labels are kept so that a cancelled session shows them again; the fills call
        // MarkModified, which clears them.
        paintSessionOriginalFileSizeText = FileSizeText.Text;
        paintSessionOriginalEstimatedSizeText = EstimatedSizeText.Text;

        ClearSelection();
        SelectTool(EditorTool.Paint);
        paintBucketArmed = true;
        ShowPaintSettingsWindow();
        // The same exclusive lock as text editing: the side panels and the top menu stay disabled
        // until the session ends, so nothing else can change the objects being painted.
        SetTextExclusiveEditLock(true);
        UpdateWorkspacePanCursor();
        StatusText.Text = "バケツ：塗り替えたい場所を一度クリックしてください。";
    }

    private void ShowPaintSettingsWindow()
    {
        bool confirmed = false;
        const double windowWidth = 320;
        var workArea = GetOwnerMonitorWorkAreaDip();
        var window = new Window
        {
            Owner = this,
            Title = "バケツ",
            Width = windowWidth,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = workArea.Right - windowWidth - 24,
            Top = workArea.Top + 96,
            // The main window keeps the focus, so the first click on the image already fills and
            // Escape reaches Window_KeyDown.
            ShowActivated = false,
            ShowInTaskbar = false,
            Background = WpfBrushes.White
        };

        var root = new StackPanel { Margin = new Thickness(16) };
        AddDialogHeading(root, "バケツ",
            "画像をクリックすると、つながった同じ色の範囲をこの色で塗ります。図形をクリックすると図形の塗りを変えます。");

        var colorRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        colorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        colorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        colorRow.Children.Add(new TextBlock
        {
            Text = "塗る色",
            VerticalAlignment = VerticalAlignment.Center
        });
        var colorButton = new Button
        {
            Height = 30,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = WpfBrushes.White,
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(213, 217, 223)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            Content = CreateCompactColorPickerContent(paintColorHex, out Border colorSwatch)
        };
        colorButton.Click += (_, _) =>
        {
            // The new colour is used by the next fill; areas already filled keep theirs.
            string? picked = ShowAdvancedColorPicker(paintColorHex);
            if (picked is null)
            {
                return;
            }

            paintColorHex = picked;
            colorSwatch.Background = BrushFromHex(picked);
        };
        Grid.SetColumn(colorButton, 1);
        colorRow.Children.Add(colorButton);
        root.Children.Add(colorRow);

        var againButton = new Button
        {
            Content = "もう一度塗る",
            Height = 30,
            Margin = new Thickness(0, 0, 0, 14)
        };
        againButton.Click += (_, _) =>
        {
            paintBucketArmed = true;
            UpdateWorkspacePanCursor();
            StatusText.Text = "バケツ：塗り替えたい場所を一度クリックしてください。";
            Activate();
        };
        root.Children.Add(againButton);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var okButton = new Button
        {
            Content = "OK",
            Width = 90,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        okButton.Click += (_, _) =>
        {
            confirmed = true;
            window.Close();
        };
        var cancelButton = new Button
        {
            Content = "キャンセル",
            Width = 90,
            Height = 30,
            IsCancel = true
        };
        cancelButton.Click += (_, _) => window.Close();
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        root.Children.Add(buttons);

        window.Content = root;
        window.Loaded += (_, _) => ApplyDialogWindowIcon(window);
        // Every way of closing ends the session here; only OK keeps the fills.
        window.Closed += (_, _) => EndPaintSession(confirmed);
        paintSettingsWindow = window;
        window.Show();
    }

    /// <summary>
    /// Fills what lies under the point, in canvas (image pixel) coordinates. The topmost drawn
    /// shape under the point gets its fill (lines and pen strokes their colour); otherwise the
    /// topmost image object with a visible pixel there gets the connected area of that colour
    /// filled; otherwise the base image does. The first change to each target in the session
    /// records its original for Cancel.
    /// </summary>
    private void ApplyPaintBucketAt(Point point)
    {
        if (!paintBucketArmed)
        {
            StatusText.Text = "続けて塗るには、バケツの画面で「もう一度塗る」を押してください。";
            return;
        }

        // paintColorHex is an opaque "#RRGGBB", as the colour picker returns it.
        var fillColor = (Color)ColorConverter.ConvertFromString(paintColorHex);

        for (int index = DrawingCanvas.Children.Count - 1; index >= 0; index--)
        {
            if (DrawingCanvas.Children[index] is not FrameworkElement element ||
                element.Visibility != Visibility.Visible ||
                !IsSelectableCanvasObject(element))
            {
                continue;
            }

            if (element is Shape shape && IsPaintBucketShapeHit(shape, point))
            {
                if (!PaintShapeWithBucket(shape, fillColor))
                {
                    // A mosaic stroke has no colour of its own to change, and what lies under it
                    // is hidden by it.
                    StatusText.Text = "この図形はバケツで塗れません。";
                    return;
                }

                MarkModified();
                RequestSkiaBridgeRedraw();
                StatusText.Text = $"{GetObjectDisplayName(shape)}を塗りました。OKで確定、キャンセルで元に戻します。";
                return;
            }

            if (element is Grid imageItem && imageItem.Tag?.ToString() == "ImageItem" &&
                TryPaintImageItemWithBucket(imageItem, point, fillColor, out bool imageChanged))
            {
                if (imageChanged)
                {
                    MarkModified();
                    RequestSkiaBridgeRedraw();
                }

                StatusText.Text = imageChanged
                    ? "画像オブジェクトを塗りました。OKで確定、キャンセルで元に戻します。"
                    : TryGetSkiaBridgeSvgDescriptor(imageItem, out _, out _, out _, out _, out _, out _)
                        ? "アイコンやSVG素材はバケツで塗れません。"
                        : "その場所はすでにこの色です。";
                return;
            }
        }

        var baseBitmap = currentBitmap!;
        int x = Math.Clamp((int)Math.Floor(point.X), 0, baseBitmap.PixelWidth - 1);
        int y = Math.Clamp((int)Math.Floor(point.Y), 0, baseBitmap.PixelHeight - 1);
        var filled = CreatePaintBucketFilledBitmap(baseBitmap, x, y, fillColor);
        if (filled is null)
        {
            StatusText.Text = "その場所はすでにこの色です。";
            return;
        }

        paintSessionOriginalBaseBitmap ??= baseBitmap;
        SetBaseBitmap(filled);
        MarkModified();
        RequestSkiaBridgeRedraw();
        StatusText.Text = "画像を塗りました。OKで確定、キャンセルで元に戻します。";
    }

    /// <summary>
    /// Disarms the bucket after a click. The session goes on: the bucket window stays open for
    /// 「もう一度塗る」, OK or Cancel.
    /// </summary>
    private void FinishPaintBucketOneShot()
    {
        paintBucketArmed = false;
        UpdateWorkspacePanCursor();
    }

    /// <summary>
    /// Ends the session with every fill in it rolled back, as the bucket window's Cancel does.
    /// </summary>
    private void CancelPaintBucketOneShot()
    {
        EndPaintSession(false);
    }

    /// <summary>
    /// Closes the paint session. Confirmed fills become one undo step; otherwise every shape,
    /// image object and the base image get back what they had before the session, and so do the
    /// size labels. The tool returns to Select.
    /// </summary>
    private void EndPaintSession(bool confirmed)
    {
        bool changed = paintSessionOriginalShapeState.Count > 0 ||
                       paintSessionOriginalImageBitmaps.Count > 0 ||
                       paintSessionOriginalBaseBitmap is not null;

        if (!confirmed && changed)
        {
            foreach (var pair in paintSessionOriginalShapeState)
            {
                pair.Key.Fill = pair.Value.Fill;
                pair.Key.Stroke = pair.Value.Stroke;
                pair.Key.Tag = pair.Value.DataType;
            }

            foreach (var pair in paintSessionOriginalImageBitmaps)
            {
                var image = FindDescendant<WpfImage>(pair.Key, "ImportedImage");
                if (image is not null)
                {
                    image.Source = pair.Value;
                }
            }

            if (paintSessionOriginalBaseBitmap is not null)
            {
                SetBaseBitmap(paintSessionOriginalBaseBitmap);
            }

            FileSizeText.Text = paintSessionOriginalFileSizeText;
            EstimatedSizeText.Text = paintSessionOriginalEstimatedSizeText;
        }

        paintSessionOriginalShapeState.Clear();
        paintSessionOriginalImageBitmaps.Clear();
        paintSessionOriginalBaseBitmap = null;
        paintBucketArmed = false;
        paintSettingsWindow = null;

        SetTextExclusiveEditLock(false);
        SelectTool(EditorTool.Select);
        UpdateWorkspacePanCursor();
        RequestSkiaBridgeRedraw();

        if (confirmed && changed)
        {
            PushHistorySnapshot();
            StatusText.Text = "バケツで塗りました。";
        }
        else
        {
            StatusText.Text = changed ? "バケツの塗りを取り消しました。" : "バケツを終了しました。";
        }
    }

    /// <summary>
    /// Closed shapes and bubbles are hit inside their outline or on it; lines and pen strokes
    /// only on the stroke, widened to at least 6 px so thin strokes can be clicked.
    /// </summary>
    private bool IsPaintBucketShapeHit(Shape shape, Point canvasPoint)
    {
        try
        {
            var inverse = shape.TransformToAncestor(DrawingCanvas).Inverse;
            if (inverse is null || !inverse.TryTransform(canvasPoint, out Point local))
            {
                return false;
            }

            var geometry = shape.RenderedGeometry;
            var pen = new Pen(WpfBrushes.Black, Math.Max(6d, shape.StrokeThickness));
            if (shape is Line || shape is Polyline)
            {
                return geometry.StrokeContains(pen, local);
            }

            return geometry.FillContains(local) || geometry.StrokeContains(pen, local);
        }
        catch (InvalidOperationException)
        {
            // A shape that is not laid out yet falls back to its move bounds.
            return GetSelectedDrawShapeMoveBounds(shape).Contains(canvasPoint);
        }
    }

    /// <summary>
    /// Outline rectangles and ellipses become their filled kinds, so the fill is kept by history
    /// and saving, which read the kind from the tag. Returns false for shapes the bucket cannot
    /// paint.
    /// </summary>
    private bool PaintShapeWithBucket(Shape shape, Color fillColor)
    {
        string tag = shape.Tag?.ToString() ?? string.Empty;
        bool isBubble = tag.StartsWith("Bubble:", StringComparison.Ordinal);
        bool isStroke = shape is Line || shape is Polyline;
        if (tag == "Mosaic" || (!isBubble && !isStroke && !IsEditableDrawShape(shape)))
        {
            return false;
        }

        if (!paintSessionOriginalShapeState.ContainsKey(shape))
        {
            paintSessionOriginalShapeState[shape] = (shape.Fill, shape.Stroke, tag);
        }

        var brush = new SolidColorBrush(fillColor);
        brush.Freeze();
        if (isStroke)
        {
            shape.Stroke = brush;
            return true;
        }

        if (tag is "Rectangle" or "RoundedRectangle" or "Ellipse")
        {
            shape.Tag = "Filled" + tag;
        }

        shape.Fill = brush;
        return true;
    }

    /// <summary>
    /// Returns false when the point misses the image object or lands on a fully transparent pixel
    /// of it, so the click goes on to what lies below. Otherwise the connected area in the
    /// object's own bitmap is filled, with the point mapped through the object's size, rotation
    /// and flips; an icon or SVG material item is hit but left as it is.
    /// </summary>
    private bool TryPaintImageItemWithBucket(Grid item, Point canvasPoint, Color fillColor, out bool changed)
    {
        changed = false;
        var image = FindDescendant<WpfImage>(item, "ImportedImage");
        if (image?.Source is not BitmapSource source || !IsPointInsideSelectableObject(item, canvasPoint))
        {
            return false;
        }

        Point local;
        try
        {
            var inverse = image.TransformToAncestor(DrawingCanvas).Inverse;
            if (inverse is null || !inverse.TryTransform(canvasPoint, out local))
            {
                return false;
            }
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        double shownWidth = image.ActualWidth > 0 ? image.ActualWidth : item.Width;
        double shownHeight = image.ActualHeight > 0 ? image.ActualHeight : item.Height;
        if (!(shownWidth > 0) || !(shownHeight > 0))
        {
            return false;
        }

        int x = (int)Math.Floor(local.X * source.PixelWidth / shownWidth);
        int y = (int)Math.Floor(local.Y * source.PixelHeight / shownHeight);
        if (x < 0 || y < 0 || x >= source.PixelWidth || y >= source.PixelHeight)
        {
            return false;
        }

        var pixel = new byte[4];
        var bgra = source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        bgra.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        if (pixel[3] == 0)
        {
            return false;
        }

        // Icon and SVG material items are drawn by Skia from their SVG file, not from this
        // bitmap, so a fill would never show; the click is taken and nothing changes.
        if (TryGetSkiaBridgeSvgDescriptor(item, out _, out _, out _, out _, out _, out _))
        {
            return true;
        }

        var filled = CreatePaintBucketFilledBitmap(source, x, y, fillColor);
        if (filled is null)
        {
            return true;
        }

        if (!paintSessionOriginalImageBitmaps.ContainsKey(item))
        {
            paintSessionOriginalImageBitmaps[item] = source;
        }

        image.Source = filled;
        changed = true;
        return true;
    }

    /// <summary>
    /// Flood-fills the 4-connected area around (x, y) whose pixels are within
    /// PaintBucketTolerance of the clicked pixel on every channel, then recolours the
    /// anti-aliased fringe around it. Fully transparent pixels match each other whatever their
    /// colour bytes. Returns null when the clicked pixel already has the fill colour.
    /// </summary>
    private static BitmapSource? CreatePaintBucketFilledBitmap(BitmapSource source, int x, int y, Color fillColor)
    {
        var original = CopyBitmapPixelsAsBgra32(source, out int width, out int height, out int stride, out double dpiX, out double dpiY);
        if (x < 0 || y < 0 || x >= width || y >= height)
        {
            return null;
        }

        int start = y * width + x;
        byte targetB = original[start * 4];
        byte targetG = original[start * 4 + 1];
        byte targetR = original[start * 4 + 2];
        byte targetA = original[start * 4 + 3];
        if (targetB == fillColor.B && targetG == fillColor.G && targetR == fillColor.R && targetA == fillColor.A)
        {
            return null;
        }

        bool Matches(int pixel)
        {
            int offset = pixel * 4;
            byte a = original[offset + 3];
            if (a == 0 && targetA == 0)
            {
                return true;
            }

            return Math.Abs(original[offset] - targetB) <= PaintBucketTolerance &&
                   Math.Abs(original[offset + 1] - targetG) <= PaintBucketTolerance &&
                   Math.Abs(original[offset + 2] - targetR) <= PaintBucketTolerance &&
                   Math.Abs(a - targetA) <= PaintBucketTolerance;
        }

        var output = (byte[])original.Clone();
        var filledMask = new byte[checked(width * height)];
        var pending = new Stack<int>();
        filledMask[start] = 1;
        pending.Push(start);

        while (pending.Count > 0)
        {
            int pixel = pending.Pop();
            int offset = pixel * 4;
            output[offset] = fillColor.B;
            output[offset + 1] = fillColor.G;
            output[offset + 2] = fillColor.R;
            output[offset + 3] = fillColor.A;

            int px = pixel % width;
            int py = pixel / width;
            // Each neighbour is marked when it is pushed, so no pixel is queued twice.
            if (px > 0 && filledMask[pixel - 1] == 0 && Matches(pixel - 1)) { filledMask[pixel - 1] = 1; pending.Push(pixel - 1); }
            if (px < width - 1 && filledMask[pixel + 1] == 0 && Matches(pixel + 1)) { filledMask[pixel + 1] = 1; pending.Push(pixel + 1); }
            if (py > 0 && filledMask[pixel - width] == 0 && Matches(pixel - width)) { filledMask[pixel - width] = 1; pending.Push(pixel - width); }
            if (py < height - 1 && filledMask[pixel + width] == 0 && Matches(pixel + width)) { filledMask[pixel + width] = 1; pending.Push(pixel + width); }
        }

        RecolorFloodFillAntialiasFringe(original, output, filledMask, width, height, targetB, targetG, targetR, targetA, fillColor, PaintBucketTolerance);
        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, output);
    }

    /// <summary>
    /// The cursor shown over the workspace while the paint bucket is armed.
    /// </summary>
    private static Cursor GetPaintBucketCursor() => Cursors.Cross;
}
