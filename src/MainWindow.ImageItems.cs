/*
 * Places imported bitmaps on the drawing canvas as editable grid items, and keeps the SVG material
 * and flip settings of such items in each element's Resources dictionary. Bitmaps arrive from a
 * file dialog or from the clipboard, are brought to 96 DPI, fitted to the base image, centred,
 * appended to DrawingCanvas, selected, marked modified and pushed to history, in that order.
 * CreateImageItem builds the item as an image, two dashed selection outlines, resize thumbs and a
 * rotate handle. Later, UpdateImportedImageScalingMode switches each image between exact 1:1 pixel
 * drawing and stretched high-quality drawing as size, angle or zoom change. The SVG style helpers
 * rewrite one property inside an inline style attribute.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Linq;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using SkiaSharp;
using Svg.Skia;

namespace Rectalog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rewrites every declaration of propertyName in an inline style and reports whether any value
    /// was changed. For example, with "fill:#000; stroke:none", "fill" and "#f00", the result is
    /// "fill:#f00; stroke:none" and the method returns true. The pattern needs the name to start
    /// the string or follow a semicolon, and a colon must come next, so "fill" does not match
    /// "fill-opacity". The match is case-insensitive.
    /// </summary>
    private static bool TryReplaceSvgStylePaint(string style, string propertyName, string newColor, out string updatedStyle)
    {
        var replaced = false;
        // The prefix group keeps the separator, the name, the colon and the surrounding spaces, so
        // only the text up to the next semicolon is swapped. Trailing spaces inside the old value
        // are dropped.
        var pattern = @"(?<prefix>(?:^|;)\s*" + Regex.Escape(propertyName) + @"\s*:\s*)(?<value>[^;]+)";
        updatedStyle = Regex.Replace(style, pattern, match =>
        {
            var value = match.Groups["value"].Value.Trim();
            // Paints that IsVisibleSvgPaint rejects are left exactly as written, including
            // their original spacing. An element that is not painted therefore stays unpainted
            // after a recolour.
            if (!IsVisibleSvgPaint(value))
            {
                return match.Value;
            }

            // Set from inside the match evaluator; it stays false when the property is missing or
            // every match was skipped.
            replaced = true;
            return match.Groups["prefix"].Value + newColor;
        }, RegexOptions.IgnoreCase);
        return replaced;
    }

    /// <summary>
    /// Sets propertyName to value in the element's style attribute, creating the attribute when
    /// absent. Matching declarations are overwritten in place; otherwise one declaration is
    /// appended. For example, "fill:red" plus stroke "blue" gives "fill:red;stroke:blue", and an
    /// empty style gives "stroke:blue".
    /// </summary>
    private static void SetSvgStyleProperty(System.Xml.Linq.XElement element, string propertyName, string value)
    {
        var style = element.Attribute("style")?.Value ?? string.Empty;
        var pattern = @"(?<prefix>(?:^|;)\s*" + Regex.Escape(propertyName) + @"\s*:\s*)(?<value>[^;]+)";
        if (Regex.IsMatch(style, pattern, RegexOptions.IgnoreCase))
        {
            style = Regex.Replace(style, pattern, match => match.Groups["prefix"].Value + value, RegexOptions.IgnoreCase);
        }
        else
        {
            // A separator is added only when the existing text, ignoring trailing spaces, does not
            // already end in one. "fill:red; " therefore becomes "fill:red; stroke:blue" without a
            // doubled semicolon.
            if (style.Length > 0 && !style.TrimEnd().EndsWith(";", StringComparison.Ordinal))
            {
                style += ";";
            }

            style += propertyName + ":" + value;
        }

        element.SetAttributeValue("style", style);
    }

    /// <summary>
    /// Same rewrite as TryReplaceSvgStylePaint, but it returns only the new style, and it keeps
    /// only the literal values "none" and "transparent" (any case) instead of asking
    /// IsVisibleSvgPaint.
    /// </summary>
    private static string ReplaceSvgStylePaint(string style, string propertyName, string newColor)
    {
        var pattern = @"(?<prefix>(?:^|;)\s*" + Regex.Escape(propertyName) + @"\s*:\s*)(?<value>[^;]+)";
        return Regex.Replace(style, pattern, match =>
        {
            var value = match.Groups["value"].Value.Trim();
            if (value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("transparent", StringComparison.OrdinalIgnoreCase))
            {
                return match.Value;
            }

            return match.Groups["prefix"].Value + newColor;
        }, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// An item counts as SVG material only when it is a Grid whose Uid is exactly "SvgMaterial".
    /// SetSvgMaterialMetadata sets that marker, and so does AddBitmapAsImageObject when axis
    /// stretch handles are requested.
    /// </summary>
    private static bool IsSvgMaterialItem(FrameworkElement element)
    {
        return element is Grid grid &&
               string.Equals(grid.Uid, "SvgMaterial", StringComparison.Ordinal);
    }

    /// <summary>
    /// Colours are normalised on write with the same defaults the getters use on read. A value that
    /// NormalizeHexColor rejects is therefore stored as the default: white fill, black stroke, blue
    /// shadow.
    /// </summary>
    private static void SetSvgMaterialMetadata(Grid item, string sourcePath, string fillColor, string strokeColor, string shadowColor, bool shadowEnabled)
    {
        item.Uid = "SvgMaterial";
        item.Cursor = Cursors.SizeAll;
        item.Resources[SvgMaterialSourcePathKey] = sourcePath;
        item.Resources[SvgMaterialFillColorKey] = NormalizeHexColor(fillColor, "#FFFFFF");
        item.Resources[SvgMaterialStrokeColorKey] = NormalizeHexColor(strokeColor, "#000000");
        item.Resources[SvgMaterialShadowColorKey] = NormalizeHexColor(shadowColor, "#2F80ED");
        item.Resources[SvgMaterialShadowEnabledKey] = shadowEnabled;
    }

    /// <summary>
    /// Returns null when no path was stored or the stored entry is not a string.
    /// </summary>
    private static string GetSvgMaterialSourcePath(Grid item)
    {
        return item.Resources[SvgMaterialSourcePathKey] as string;
    }

    private static string GetSvgMaterialFillColor(Grid item)
    {
        return NormalizeHexColor(item.Resources[SvgMaterialFillColorKey] as string, "#FFFFFF");
    }

    private static string GetSvgMaterialStrokeColor(Grid item)
    {
        return NormalizeHexColor(item.Resources[SvgMaterialStrokeColorKey] as string, "#000000");
    }

    private static string GetSvgMaterialShadowColor(Grid item)
    {
        return NormalizeHexColor(item.Resources[SvgMaterialShadowColorKey] as string, "#2F80ED");
    }

    private static bool GetSvgMaterialShadowEnabled(Grid item)
    {
        // A missing or non-bool entry counts as enabled, so a marked item that never received
        // metadata still shows a shadow.
        return !(item.Resources[SvgMaterialShadowEnabledKey] is bool enabled) || enabled;
    }

    private static bool GetImageItemFlipX(Grid item)
    {
        // Unlike the shadow flag, a missing or non-bool flip entry counts as not flipped.
        return item.Resources[ImageItemFlipXKey] is bool flipX && flipX;
    }

    private static bool GetImageItemFlipY(Grid item)
    {
        return item.Resources[ImageItemFlipYKey] is bool flipY && flipY;
    }

    private static void SetImageItemFlipState(Grid item, bool flipX, bool flipY)
    {
        item.Resources[ImageItemFlipXKey] = flipX;
        item.Resources[ImageItemFlipYKey] = flipY;
    }

    /// <summary>
    /// Flip state for general objects is kept under ObjectFlipXKey/ObjectFlipYKey, which is a
    /// separate pair of keys from the image item pair used above.
    /// </summary>
    private static bool GetGenericObjectFlipX(FrameworkElement item)
    {
        return item.Resources[ObjectFlipXKey] is bool flipX && flipX;
    }

    private static bool GetGenericObjectFlipY(FrameworkElement item)
    {
        return item.Resources[ObjectFlipYKey] is bool flipY && flipY;
    }

    private static void SetGenericObjectFlipState(FrameworkElement item, bool flipX, bool flipY)
    {
        item.Resources[ObjectFlipXKey] = flipX;
        item.Resources[ObjectFlipYKey] = flipY;
    }

    /// <summary>
    /// Replaces the whole RenderTransform with scale-then-rotate about the element's centre. A
    /// TransformGroup applies its children in order, so the element is mirrored in its own frame
    /// first and then turned. For example, flipX with angle 30 mirrors left to right and then
    /// rotates 30 degrees clockwise. Any transform set earlier is discarded.
    /// </summary>
    private static void ApplyGenericObjectTransform(FrameworkElement item, double angle, bool flipX, bool flipY)
    {
        item.RenderTransformOrigin = new Point(0.5, 0.5);

        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(flipX ? -1 : 1, flipY ? -1 : 1));
        group.Children.Add(new RotateTransform(angle));
        item.RenderTransform = group;
    }

    /// <summary>
    /// Adds mid-edge thumbs for single-axis stretching. These sit beside the four corner thumbs
    /// that CreateImageItem already adds.
    /// </summary>
    private void AddSvgAxisStretchHandles(Grid item)
    {
        AddImageResizeThumb(item, "Top", HorizontalAlignment.Center, VerticalAlignment.Top, Cursors.SizeNS);
        AddImageResizeThumb(item, "Bottom", HorizontalAlignment.Center, VerticalAlignment.Bottom, Cursors.SizeNS);
        AddImageResizeThumb(item, "Left", HorizontalAlignment.Left, VerticalAlignment.Center, Cursors.SizeWE);
        AddImageResizeThumb(item, "Right", HorizontalAlignment.Right, VerticalAlignment.Center, Cursors.SizeWE);
    }

    /// <summary>
    /// Returns null and adds nothing when no base image is loaded, because size and position are
    /// taken from currentBitmap.
    /// </summary>
    private Grid AddBitmapAsImageObject(BitmapSource bitmap, string statusMessage, bool enableAxisStretchHandles = false, bool preserveNativePixelSize = false)
    {
        if (currentBitmap == null)
        {
            return null;
        }

        var scale = 1.0;
        // When fitting, the bitmap is shrunk to fit within 70% of the base on each axis and is
        // never enlarged. For a 1000x800 base and a 2000x500 bitmap: maxWidth 700, maxHeight 560,
        // scale = min(1, 0.35, 1.12) = 0.35, giving 700x175.
        if (!preserveNativePixelSize)
        {
            double maxWidth = Math.Max(40, currentBitmap.PixelWidth * 0.7);
            double maxHeight = Math.Max(40, currentBitmap.PixelHeight * 0.7);
            scale = Math.Min(1.0, Math.Min(maxWidth / Math.Max(1, bitmap.PixelWidth), maxHeight / Math.Max(1, bitmap.PixelHeight)));
        }

        // Each side is at least 20 units, even for a tiny bitmap or after heavy down-scaling.
        double width = Math.Max(20, bitmap.PixelWidth * scale);
        double height = Math.Max(20, bitmap.PixelHeight * scale);

        var item = CreateImageItem(bitmap, width, height);
        if (enableAxisStretchHandles)
        {
            item.Uid = "SvgMaterial";
            AddSvgAxisStretchHandles(item);
        }

        // Centres the item on the base. It may start off-canvas: a 2000-wide bitmap kept at native
        // size on a 1000-wide base gets left = -500. In the 700x175 example, left is 150 and top
        // 312.5, which the snap rounds to 313.
        var left = (currentBitmap.PixelWidth - width) / 2.0;
        var top = (currentBitmap.PixelHeight - height) / 2.0;
        SnapImportedImagePositionToPixelGrid(item, ref left, ref top);

        Canvas.SetLeft(item, left);
        Canvas.SetTop(item, top);
        // The item is in the canvas before the history snapshot is pushed, so the snapshot already
        // holds it.
        InsertImageItemInLayer(item);
        SelectTool(EditorTool.Select);
        selectedElement = item;
        UpdateSelectionVisuals();
        MarkModified();
        PushHistorySnapshot();

        StatusText.Text = statusMessage;
        return item;
    }

    /// <summary>
    /// At 96 DPI one pixel is one WPF device-independent unit. That lets the PixelWidth/PixelHeight
    /// comparisons in CreateImageItem and UpdateImportedImageScalingMode match the layout size.
    /// Sources already within 0.01 DPI of 96 on both axes are returned unchanged.
    /// </summary>
    private static BitmapSource NormalizeBitmapDpiTo96(BitmapSource source)
    {
        if (Math.Abs(source.DpiX - 96.0) < 0.01 && Math.Abs(source.DpiY - 96.0) < 0.01)
        {
            return source;
        }

        var format = source.Format;
        var bitsPerPixel = format.BitsPerPixel;
        // A format that reports no bit depth is returned as is rather than copied.
        if (bitsPerPixel <= 0)
        {
            return source;
        }

        // Bytes per row are rounded up to whole bytes. A 3-pixel row at 24 bpp needs (72+7)/8 = 9
        // bytes, and a 10-pixel row at 1 bpp needs 2.
        var stride = (source.PixelWidth * bitsPerPixel + 7) / 8;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);

        // The palette is carried over so indexed formats keep their colours. Only the DPI changes;
        // the pixels are copied as they are.
        var normalized = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, format, source.Palette, pixels, stride);
        normalized.Freeze();
        return normalized;
    }

    /// <summary>
    /// Returns a frozen 96-DPI bitmap from the clipboard, or null when it holds no usable image or
    /// any clipboard call throws.
    /// </summary>
    private static BitmapSource GetClipboardBitmap()
    {
        try
        {
            var data = Clipboard.GetDataObject();
            if (data != null)
            {
                // 透過画像として受け付ける形式を優先して明示的に読みます。
                foreach (var format in new[] { "PNG", "image/png" })
                {
                    if (!data.GetDataPresent(format))
                    {
                        continue;
                    }

                    try
                    {
                        var raw = data.GetData(format);
                        if (raw is Stream stream)
                        {
                            // The stream may already have been read, so it is rewound when it can
                            // be; a non-seekable stream is decoded from where it stands.
                            if (stream.CanSeek)
                            {
                                stream.Position = 0;
                            }

                            // OnLoad decodes all pixels at once, so the bitmap stays valid after
                            // the stream is gone.
                            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            if (decoder.Frames.Count > 0)
                            {
                                var source = NormalizeBitmapDpiTo96(decoder.Frames[0]);
                                if (source.CanFreeze && !source.IsFrozen)
                                {
                                    source.Freeze();
                                }
                                return source;
                            }
                        }
                        else if (raw is byte[] bytes)
                        {
                            // The byte array is wrapped read-only. The using disposes it after
                            // decoding, which OnLoad makes harmless.
                            using var memory = new MemoryStream(bytes, false);
                            var decoder = new PngBitmapDecoder(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            if (decoder.Frames.Count > 0)
                            {
                                var source = NormalizeBitmapDpiTo96(decoder.Frames[0]);
                                if (source.CanFreeze && !source.IsFrozen)
                                {
                                    source.Freeze();
                                }
                                return source;
                            }
                        }
                    }
                    catch
                    {
                        // An entry that cannot be read or decoded falls through to the next
                        // format and then to the bitmap fallback below.
                    }
                }
            }

            // Fallback for clipboards that hold only a plain bitmap and no PNG entry.
            if (!Clipboard.ContainsImage())
            {
                return null;
            }

            var image = Clipboard.GetImage();
            if (image == null)
            {
                return null;
            }

            // Copied into a WriteableBitmap and frozen before the DPI pass.
            var writable = new WriteableBitmap(image);
            writable.Freeze();
            return NormalizeBitmapDpiTo96(writable);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// asBaseImage forces a new base document. The same happens when no base exists yet, since an
    /// object needs a base to sit on.
    /// </summary>
    private void PasteClipboardImage(bool asBaseImage)
    {
        // Refused while a paint stroke or text edit is in progress.
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit()) return;
        var bitmap = GetClipboardBitmap();
        if (bitmap == null)
        {
            StatusText.Text = "クリップボードに貼り付けられる画像がありません。";
            return;
        }

        if (asBaseImage || currentBitmap == null)
        {
            LoadBaseImageDocument(bitmap, null, "クリップボード画像");
            StatusText.Text = "クリップボードの画像を土台として貼り付けました。";
        }
        else
        {
            // Pasted objects keep their native pixel size instead of being fitted to 70% of the
            // base.
            AddBitmapAsImageObject(bitmap, "クリップボードから画像を貼り付けました。", preserveNativePixelSize: true);
        }
    }

    /// <summary>
    /// Pastes as an object, which still becomes the base when no document is open.
    /// </summary>
    private void ClipboardPasteButton_Click(object sender, RoutedEventArgs e)
    {
        PasteClipboardImage(false);
    }

    /// <summary>
    /// Adds an image file as a fitted, centred object on top of the current base. Decoding and
    /// insertion errors are shown in a message box, and nothing is added then.
    /// </summary>
    private void ImageImport_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap == null)
        {
            StatusText.Text = "先に「新規作成」または「画像を開く」で土台を用意してください。";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "画像を読み込み",
            Filter = OpenImageFilter
        };

        bool? result;
        // The bridge timer is paused while the modal dialog is open. The finally block resumes it
        // even if ShowDialog throws.
        PauseSkiaBridgeTimer();
        try
        {
            result = dialog.ShowDialog(this);
        }
        finally
        {
            ResumeSkiaBridgeTimer();
        }

        if (result != true)
        {
            return;
        }

        try
        {
            BitmapSource source = LoadBitmapSourceFromFile(dialog.FileName);

            // Same 70%-of-base fit and 20-unit minimum as AddBitmapAsImageObject; the position is
            // not snapped here.
            double maxWidth = Math.Max(40, currentBitmap.PixelWidth * 0.7);
            double maxHeight = Math.Max(40, currentBitmap.PixelHeight * 0.7);
            double scale = Math.Min(1.0, Math.Min(maxWidth / Math.Max(1, source.PixelWidth), maxHeight / Math.Max(1, source.PixelHeight)));
            double width = Math.Max(20, source.PixelWidth * scale);
            double height = Math.Max(20, source.PixelHeight * scale);

            var item = CreateImageItem(source, width, height);
            var left = (currentBitmap.PixelWidth - width) / 2.0;
            var top = (currentBitmap.PixelHeight - height) / 2.0;
            Canvas.SetLeft(item, left);
            Canvas.SetTop(item, top);
            InsertImageItemInLayer(item);
            SelectTool(EditorTool.Select);
            selectedElement = item;
            UpdateSelectionVisuals();
            MarkModified();
            PushHistorySnapshot();

            StatusText.Text = $"画像を追加しました：{System.IO.Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "画像を読み込めませんでした。\n\n" + ex.Message, "画像読み込みエラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Appending puts the new item last among the canvas children, drawing it above earlier
    /// children that share its z-index.
    /// </summary>
    private void InsertImageItemInLayer(Grid item)
    {
        DrawingCanvas.Children.Add(item);
    }

    private static void SnapImportedImagePositionToPixelGrid(Grid item, ref double left, ref double top)
    {
        // AwayFromZero sends halves outward: 312.5 becomes 313 and -0.5 becomes -1.
        left = Math.Round(left, MidpointRounding.AwayFromZero);
        top = Math.Round(top, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Chooses how the item's image is drawn from the item's current size, its rotation and the
    /// zoom. Items with no ImportedImage child or no bitmap source are left alone.
    /// </summary>
    private void UpdateImportedImageScalingMode(Grid item)
    {
        var image = FindDescendant<Image>(item, "ImportedImage");
        if (!(image?.Source is BitmapSource source))
        {
            return;
        }

        // ActualWidth is 0 before the first layout pass, so the set Width is used then.
        double w = item.ActualWidth > 0 ? item.ActualWidth : item.Width;
        double h = item.ActualHeight > 0 ? item.ActualHeight : item.Height;
        double angle = GetElementAngle(item);

        // Native only when both sides are within 0.01 of the pixel size and the angle is within
        // 0.001 degrees. For example, a 300x200 bitmap at 300x200, unrotated, is drawn 1:1.
        bool nativeSize = Math.Abs(w - source.PixelWidth) < 0.01 && Math.Abs(h - source.PixelHeight) < 0.01 && Math.Abs(angle) < 0.001;
        if (nativeSize)
        {
            image.Stretch = Stretch.None;
            image.HorizontalAlignment = HorizontalAlignment.Left;
            image.VerticalAlignment = VerticalAlignment.Top;
            image.Width = source.PixelWidth;
            image.Height = source.PixelHeight;
            // At 1:1, zooming below 0.999 uses linear filtering for the reduced view. At 100% or
            // above the default mode is used.
            RenderOptions.SetBitmapScalingMode(image, currentZoom < 0.999 ? BitmapScalingMode.Linear : BitmapScalingMode.Unspecified);
        }
        else
        {
            image.Stretch = Stretch.Fill;
            image.HorizontalAlignment = HorizontalAlignment.Stretch;
            image.VerticalAlignment = VerticalAlignment.Stretch;
            // NaN is WPF's Auto, so the image fills the grid through Stretch.Fill.
            image.Width = double.NaN;
            image.Height = double.NaN;
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        }

        RenderOptions.SetEdgeMode(image, EdgeMode.Unspecified);
    }

    /// <summary>
    /// Visits only direct canvas children that are Grids tagged "ImageItem".
    /// </summary>
    private void UpdateAllImportedImageScalingModes()
    {
        foreach (var child in DrawingCanvas.Children.OfType<Grid>())
        {
            if (child.Tag?.ToString() == "ImageItem")
            {
                UpdateImportedImageScalingMode(child);
            }
        }
    }

    /// <summary>
    /// Builds the item's children in drawing order: image, two dashed outlines, four corner thumbs,
    /// then the rotate line and thumb. Later children draw on top. The Transparent background keeps
    /// the whole rectangle hit-testable, while the image itself is not, so clicks land on the grid.
    /// </summary>
    private Grid CreateImageItem(BitmapSource bitmap, double width, double height)
    {
        var item = new Grid
        {
            Width = Math.Max(20, width),
            Height = Math.Max(20, height),
            Tag = "ImageItem",
            Background = Brushes.Transparent,
            ClipToBounds = false,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(0)
        };

        // The 1:1 test needs no angle check here because a new item starts at rotation 0.
        bool nativeSize = Math.Abs(width - bitmap.PixelWidth) < 0.01 && Math.Abs(height - bitmap.PixelHeight) < 0.01;

        // The Name "ImportedImage" is how UpdateImportedImageScalingMode finds this child again.
        var image = new Image
        {
            Name = "ImportedImage",
            Tag = "ImportedImage",
            Source = bitmap,
            Stretch = nativeSize ? Stretch.None : Stretch.Fill,
            HorizontalAlignment = nativeSize ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
            VerticalAlignment = nativeSize ? VerticalAlignment.Top : VerticalAlignment.Stretch,
            Width = nativeSize ? bitmap.PixelWidth : double.NaN,
            Height = nativeSize ? bitmap.PixelHeight : double.NaN,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        // The bridge's transparent mask is applied only when the bridge is on and a mask exists.
        if (SkiaBridgeEnabled && skiaBridgeTransparentMask != null)
        {
            image.OpacityMask = skiaBridgeTransparentMask;
        }
        RenderOptions.SetBitmapScalingMode(image, nativeSize
            ? (currentZoom < 0.999 ? BitmapScalingMode.Linear : BitmapScalingMode.Unspecified)
            : BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(image, EdgeMode.Unspecified);
        item.Children.Add(image);

        // Collapsed until the selection visuals show it. Drawn beneath the black 1-unit dash,
        // which has the same 2/2 pattern shifted by 2, so the two colours alternate and the
        // outline shows on light and dark content alike.
        var dashWhite = new Rectangle
        {
            Tag = "ImageSelectionDashWhite",
            Stroke = Brushes.White,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        item.Children.Add(dashWhite);

        var dashBlack = new Rectangle
        {
            Tag = "ImageSelectionDashBlack",
            Stroke = Brushes.Black,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            StrokeDashOffset = 2,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        item.Children.Add(dashBlack);

        AddImageResizeThumb(item, "TopLeft", HorizontalAlignment.Left, VerticalAlignment.Top, Cursors.SizeNWSE);
        AddImageResizeThumb(item, "TopRight", HorizontalAlignment.Right, VerticalAlignment.Top, Cursors.SizeNESW);
        AddImageResizeThumb(item, "BottomLeft", HorizontalAlignment.Left, VerticalAlignment.Bottom, Cursors.SizeNESW);
        AddImageResizeThumb(item, "BottomRight", HorizontalAlignment.Right, VerticalAlignment.Bottom, Cursors.SizeNWSE);
        AddImageRotateHandle(item);

        // Called after all children are added, so the item is complete before it becomes editable.
        MakeElementEditable(item);
        return item;
    }

    /// <summary>
    /// Adds the rotate guide line and grab thumb above the item's top edge. Both start collapsed
    /// and are positioned only by negative top margins, and ClipToBounds = false on the item lets
    /// them draw outside it.
    /// </summary>
    private void AddImageRotateHandle(Grid item)
    {
        // The line is 18 units tall and is lifted by exactly its own height, so it runs from the
        // top edge straight up.
        var line = new Line
        {
            X1 = 0.5,
            Y1 = 0,
            X2 = 0.5,
            Y2 = 18,
            Width = 1,
            Height = 18,
            Stroke = Brushes.Black,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -18, 0, 0),
            Tag = "ImageRotateLine",
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        item.Children.Add(line);

        // Lifted 38 units, which puts it further up than the 18-unit guide line.
        var thumb = new Thumb
        {
            Width = BaseRotateHandleSize,
            Height = BaseRotateHandleSize,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -38, 0, 0),
            Cursor = Cursors.Hand,
            Tag = "ImageRotate",
            Visibility = Visibility.Collapsed,
            Template = CreateRotateThumbTemplate()
        };
        thumb.DragDelta += ImageRotateThumb_DragDelta;
        thumb.DragCompleted += ImageRotateThumb_DragCompleted;
        item.Children.Add(thumb);
    }
}
