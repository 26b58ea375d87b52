/*
 * Pixel editing for the main window: effect filters, whole-bitmap transforms, the rotate and
 * mirror buttons, and Bootstrap icon selection. Every effect filter copies the bitmap into a
 * tightly packed BGRA32 byte array, recomputes the three color bytes of each pixel as doubles,
 * clamps them back to bytes, and wraps the array in a new frozen bitmap, so the source is never
 * changed. ApplyBitmapEdit picks one target per click: a selected canvas object gets its angle,
 * scale or flip state changed; otherwise a selected image item, or else the base bitmap, has its
 * pixels replaced through TransformBitmap. Each successful edit marks the document modified and
 * then pushes a history snapshot of the new state. FindProjectAssetFolder searches a fixed list of
 * Assets locations and returns the first one that exists.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Svg.Skia;
using Path = System.IO.Path;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Steps run in a fixed order on unclamped doubles: brightness offset, then contrast around
    /// mid-gray 127.5, then saturation around luma. Clamping happens only at the end. Example: a
    /// byte of 200 with Brightness 10 becomes 215; with Contrast 50 (factor 2) it becomes (215 −
    /// 127.5) × 2 + 127.5 = 302.5, which is clamped to 255. The alpha byte at i + 3 is never
    /// written.
    /// </summary>
    private static BitmapSource ApplyBasicAdjustmentEffect(BitmapSource source, ImageEffectSettings settings)
    {
        var pixels = CopyBitmapPixelsAsBgra32(source, out var width, out var height, out var stride, out var dpiX, out var dpiY);
        var brightness = settings.Brightness * 1.5d;
        // Positive contrast scales twice as fast as negative contrast. Contrast 50 gives a factor
        // of 2 and −50 gives 0.5. A setting of −100 flattens every channel to 127.5 before
        // saturation is applied.
        var contrastFactor = settings.Contrast >= 0
            ? 1d + settings.Contrast / 50d
            : 1d + settings.Contrast / 100d;
        // Saturation −100 gives a factor of 0, which turns every pixel into its gray value. +100
        // gives a factor of 2, which doubles each channel's distance from gray.
        var saturationFactor = 1d + settings.Saturation / 100d;

        // The array holds blue, green, red, alpha per pixel, so the loop steps four bytes at a
        // time.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i] + brightness;
            double g = pixels[i + 1] + brightness;
            double r = pixels[i + 2] + brightness;

            r = (r - 127.5d) * contrastFactor + 127.5d;
            g = (g - 127.5d) * contrastFactor + 127.5d;
            b = (b - 127.5d) * contrastFactor + 127.5d;

            // These are the Rec. 709 luma weights. Saturation scales each channel's distance from
            // this gray.
            var gray = r * 0.2126d + g * 0.7152d + b * 0.0722d;
            r = gray + (r - gray) * saturationFactor;
            g = gray + (g - gray) * saturationFactor;
            b = gray + (b - gray) * saturationFactor;

            pixels[i] = ClampEffectByte(b);
            pixels[i + 1] = ClampEffectByte(g);
            pixels[i + 2] = ClampEffectByte(r);
        }

        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, pixels);
    }

    /// <summary>
    /// This is an unsharp mask: each color byte becomes original + (original − blurred) × amount.
    /// Example: a byte of 100 with a blurred value of 80 and strength 50 (amount 0.5) becomes 110.
    /// Radius is limited to 1–8 and amount to 0–2.
    /// </summary>
    private static BitmapSource ApplySharpenEffect(BitmapSource source, ImageEffectSettings settings)
    {
        var pixels = CopyBitmapPixelsAsBgra32(source, out var width, out var height, out var stride, out var dpiX, out var dpiY);
        var radius = Math.Clamp(settings.SharpenRadius, 1, 8);
        var amount = Math.Clamp(settings.SharpenStrength / 100d, 0d, 2d);
        // At zero strength the method still returns a new bitmap built from the copied pixels, not
        // the source object.
        if (amount <= 0.0001d)
        {
            return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, pixels);
        }

        var blurred = BoxBlurRgb(pixels, width, height, radius);
        // Results go into a clone so the loop reads unmodified originals, and the alpha bytes
        // carry over unchanged.
        var result = (byte[])pixels.Clone();
        for (var i = 0; i < pixels.Length; i += 4)
        {
            for (var channel = 0; channel < 3; channel++)
            {
                var sharpened = pixels[i + channel] + (pixels[i + channel] - blurred[i + channel]) * amount;
                result[i + channel] = ClampEffectByte(sharpened);
            }
        }

        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, result);
    }

    /// <summary>
    /// Dark pixels are lifted toward white. The weight (1 − luma)^1.55 is 1 for black and 0 for
    /// white, and the factor is capped at 0.62 × strength. Example: at strength 100, a black byte
    /// gets 0 + 255 × 0.62 = 158.1, which rounds to 158. A white pixel stays unchanged.
    /// </summary>
    private static BitmapSource ApplyBacklightEffect(BitmapSource source, ImageEffectSettings settings)
    {
        var pixels = CopyBitmapPixelsAsBgra32(source, out var width, out var height, out var stride, out var dpiX, out var dpiY);
        var strength = Math.Clamp(settings.BacklightStrength / 100d, 0d, 1d);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i];
            double g = pixels[i + 1];
            double r = pixels[i + 2];
            var luma = (r * 0.2126d + g * 0.7152d + b * 0.0722d) / 255d;
            var shadow = Math.Pow(1d - luma, 1.55d);
            var factor = strength * 0.62d * shadow;
            pixels[i] = ClampEffectByte(b + (255d - b) * factor);
            pixels[i + 1] = ClampEffectByte(g + (255d - g) * factor);
            pixels[i + 2] = ClampEffectByte(r + (255d - r) * factor);
        }

        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, pixels);
    }

    /// <summary>
    /// Only bright areas glow. A mask keeps pixels whose luma is above 150 and reaches full weight
    /// at 255. The masked colors are box-blurred, scaled by strength, and screen-blended over the
    /// original. Because screen blending never darkens, every output byte is at least its input
    /// byte.
    /// </summary>
    private static BitmapSource ApplyBloomEffect(BitmapSource source, ImageEffectSettings settings)
    {
        var pixels = CopyBitmapPixelsAsBgra32(source, out var width, out var height, out var stride, out var dpiX, out var dpiY);
        var strength = Math.Clamp(settings.BloomStrength / 100d, 0d, 1d);
        var radius = Math.Clamp(settings.BloomRadius, 0, 30);
        if (strength <= 0.0001d)
        {
            return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, pixels);
        }

        var bloom = new byte[pixels.Length];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i];
            double g = pixels[i + 1];
            double r = pixels[i + 2];
            var luma = (r * 0.2126d + g * 0.7152d + b * 0.0722d);
            // Example: a luma of 202.5 gives a mask of (202.5 − 150) / 105 = 0.5, so that pixel
            // contributes half its color. Any luma of 150 or less contributes nothing.
            var mask = Math.Clamp((luma - 150d) / 105d, 0d, 1d);
            bloom[i] = ClampEffectByte(b * mask);
            bloom[i + 1] = ClampEffectByte(g * mask);
            bloom[i + 2] = ClampEffectByte(r * mask);
            bloom[i + 3] = pixels[i + 3];
        }

        // Radius 0 is handled here because BoxBlurRgb raises any radius below 1 to 1, which would
        // still blur.
        var blurredBloom = radius == 0
            ? bloom
            : BoxBlurRgb(bloom, width, height, radius);
        var result = (byte[])pixels.Clone();
        for (var i = 0; i < pixels.Length; i += 4)
        {
            for (var channel = 0; channel < 3; channel++)
            {
                var baseValue = pixels[i + channel];
                var blurValue = blurredBloom[i + channel] * strength;
                // This is the screen blend. Example: a base of 100 with a blur value of 128 gives
                // 255 − 155 × 127 / 255 ≈ 177.8, which rounds to 178.
                var screened = 255d - ((255d - baseValue) * (255d - blurValue) / 255d);
                result[i + channel] = ClampEffectByte(screened);
            }
        }

        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, result);
    }

    /// <summary>
    /// Each pixel is graded by the chosen preset and then mixed back toward its original by
    /// strength. A strength of 0 leaves the pixel as it was, and 0.5 lands halfway. A preset value
    /// not listed in the switch leaves r, g and b as they were, so the output matches the input.
    /// </summary>
    private static BitmapSource ApplyFilmEffect(BitmapSource source, ImageEffectSettings settings)
    {
        var pixels = CopyBitmapPixelsAsBgra32(source, out var width, out var height, out var stride, out var dpiX, out var dpiY);
        var strength = Math.Clamp(settings.FilmStrength / 100d, 0d, 1d);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i];
            double g = pixels[i + 1];
            double r = pixels[i + 2];
            var originalR = r;
            var originalG = g;
            var originalB = b;

            switch (settings.FilmPreset)
            {
                case FilmEffectPreset.Warm:
                    r = r * 1.12d + 10d;
                    g = g * 1.02d + 3d;
                    b = b * 0.86d - 2d;
                    ApplyEffectContrast(ref r, ref g, ref b, 1.06d);
                    break;
                case FilmEffectPreset.Cool:
                    r = r * 0.88d - 2d;
                    g = g * 1.01d + 3d;
                    b = b * 1.14d + 10d;
                    ApplyEffectContrast(ref r, ref g, ref b, 1.04d);
                    break;
                case FilmEffectPreset.Vivid:
                    ApplyEffectContrast(ref r, ref g, ref b, 1.18d);
                    ApplyEffectSaturation(ref r, ref g, ref b, 1.38d);
                    break;
                case FilmEffectPreset.Fade:
                    r = 24d + r * 0.82d;
                    g = 23d + g * 0.84d;
                    b = 30d + b * 0.78d;
                    ApplyEffectSaturation(ref r, ref g, ref b, 0.76d);
                    break;
                case FilmEffectPreset.Cinema:
                    // This is split toning by luma. At luma 1, red gains 20 and blue loses 9. At
                    // luma 0, red loses 5 and blue gains 18. Green always gains 3.
                    var luma = Math.Clamp((r * 0.2126d + g * 0.7152d + b * 0.0722d) / 255d, 0d, 1d);
                    r += (luma * 20d) - ((1d - luma) * 5d);
                    g += 3d;
                    b += ((1d - luma) * 18d) - (luma * 9d);
                    ApplyEffectContrast(ref r, ref g, ref b, 1.10d);
                    ApplyEffectSaturation(ref r, ref g, ref b, 0.92d);
                    break;
                case FilmEffectPreset.Cross:
                    r = r * 1.16d + 5d;
                    g = g * 1.05d + 2d;
                    b = b * 0.84d + 13d;
                    ApplyEffectContrast(ref r, ref g, ref b, 1.12d);
                    ApplyEffectSaturation(ref r, ref g, ref b, 1.18d);
                    break;
            }

            // The original values are kept from before the switch so the strength blend can
            // interpolate from them.
            r = originalR + (r - originalR) * strength;
            g = originalG + (g - originalG) * strength;
            b = originalB + (b - originalB) * strength;
            pixels[i] = ClampEffectByte(b);
            pixels[i + 1] = ClampEffectByte(g);
            pixels[i + 2] = ClampEffectByte(r);
        }

        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, pixels);
    }

    /// <summary>
    /// The source is converted to BGRA32 only when its format differs. Rows are packed with no
    /// padding (stride = width × 4), and every effect and blur index relies on this layout. A DPI
    /// of 0 or less falls back to 96.
    /// </summary>
    private static byte[] CopyBitmapPixelsAsBgra32(BitmapSource source, out int width, out int height, out int stride, out double dpiX, out double dpiY)
    {
        var working = source;
        if (source.Format != PixelFormats.Bgra32)
        {
            var converted = new FormatConvertedBitmap();
            converted.BeginInit();
            converted.Source = source;
            converted.DestinationFormat = PixelFormats.Bgra32;
            converted.EndInit();
            // Freezing makes the converted bitmap read-only before its pixels are copied out.
            converted.Freeze();
            working = converted;
        }

        width = working.PixelWidth;
        height = working.PixelHeight;
        stride = width * 4;
        dpiX = source.DpiX > 0 ? source.DpiX : 96;
        dpiY = source.DpiY > 0 ? source.DpiY : 96;
        var pixels = new byte[stride * height];
        working.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    private static BitmapSource CreateBgra32Bitmap(int width, int height, int stride, double dpiX, double dpiY, byte[] pixels)
    {
        // The returned bitmap is frozen, so it cannot be modified, and a frozen WPF object can be
        // used from other threads.
        var bitmap = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Bgra32, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// This is a separable box blur. A horizontal pass fills temp, and a vertical pass over temp
    /// fills output. Each pass keeps running sums, so the cost per pixel does not grow with radius.
    /// Samples past an edge are clamped to the edge pixel. The three sums track bytes 0–2 of each
    /// pixel, and alpha is copied from the source. Math.Clamp throws when its maximum is below its
    /// minimum, so width and height must both be at least 1.
    /// </summary>
    private static byte[] BoxBlurRgb(byte[] source, int width, int height, int radius)
    {
        radius = Math.Max(1, radius);
        var window = radius * 2 + 1;
        var temp = new byte[source.Length];
        var output = new byte[source.Length];

        for (var y = 0; y < height; y++)
        {
            var rowBase = y * width * 4;
            int sumR = 0, sumG = 0, sumB = 0;
            // This seeds the window for x = 0. With radius 2, positions −2, −1 and 0 all clamp to
            // pixel 0, so pixel 0 is counted three times and pixels 1 and 2 once each. The window
            // is 5 wide.
            for (var x = -radius; x <= radius; x++)
            {
                var safeX = Math.Clamp(x, 0, width - 1);
                var sample = rowBase + safeX * 4;
                sumR += source[sample]; sumG += source[sample + 1]; sumB += source[sample + 2];
            }
            for (var x = 0; x < width; x++)
            {
                var destination = rowBase + x * 4;
                // Integer division truncates, so averages round down.
                temp[destination] = (byte)(sumR / window);
                temp[destination + 1] = (byte)(sumG / window);
                temp[destination + 2] = (byte)(sumB / window);
                temp[destination + 3] = source[destination + 3];
                // After writing x, the window slides one step to x + 1: the clamped left sample is
                // removed and the clamped next right sample is added. Example: at x = 0 with
                // radius 2, pixel 0 is removed and pixel 3 is added.
                var removeX = Math.Clamp(x - radius, 0, width - 1);
                var addX = Math.Clamp(x + radius + 1, 0, width - 1);
                var remove = rowBase + removeX * 4;
                var add = rowBase + addX * 4;
                sumR += source[add] - source[remove]; sumG += source[add + 1] - source[remove + 1]; sumB += source[add + 2] - source[remove + 2];
            }
        }

        for (var x = 0; x < width; x++)
        {
            int sumR = 0, sumG = 0, sumB = 0;
            // The vertical pass seeds and slides its window the same way, reading the horizontally
            // blurred temp buffer.
            for (var y = -radius; y <= radius; y++)
            {
                var safeY = Math.Clamp(y, 0, height - 1);
                var sample = (safeY * width + x) * 4;
                sumR += temp[sample]; sumG += temp[sample + 1]; sumB += temp[sample + 2];
            }
            for (var y = 0; y < height; y++)
            {
                var destination = (y * width + x) * 4;
                output[destination] = (byte)(sumR / window);
                output[destination + 1] = (byte)(sumG / window);
                output[destination + 2] = (byte)(sumB / window);
                output[destination + 3] = source[destination + 3];
                var removeY = Math.Clamp(y - radius, 0, height - 1);
                var addY = Math.Clamp(y + radius + 1, 0, height - 1);
                var remove = (removeY * width + x) * 4;
                var add = (addY * width + x) * 4;
                sumR += temp[add] - temp[remove]; sumG += temp[add + 1] - temp[remove + 1]; sumB += temp[add + 2] - temp[remove + 2];
            }
        }

        return output;
    }

    /// <summary>
    /// Stretches or compresses each channel around mid-gray 127.5. A factor above 1 raises
    /// contrast.
    /// </summary>
    private static void ApplyEffectContrast(ref double r, ref double g, ref double b, double factor)
    {
        r = (r - 127.5d) * factor + 127.5d;
        g = (g - 127.5d) * factor + 127.5d;
        b = (b - 127.5d) * factor + 127.5d;
    }

    /// <summary>
    /// Moves each channel away from (factor &gt; 1) or toward (factor &lt; 1) its Rec. 709 luma.
    /// </summary>
    private static void ApplyEffectSaturation(ref double r, ref double g, ref double b, double factor)
    {
        var gray = r * 0.2126d + g * 0.7152d + b * 0.0722d;
        r = gray + (r - gray) * factor;
        g = gray + (g - gray) * factor;
        b = gray + (b - gray) * factor;
    }

    private static byte ClampEffectByte(double value)
    {
        // Math.Round defaults to round-half-to-even, so 127.5 becomes 128 but 126.5 becomes 126.
        // Values outside 0–255 are clamped after rounding.
        return (byte)Math.Clamp((int)Math.Round(value), 0, 255);
    }

    /// <summary>
    /// Each button passes its operation and a display label. ApplyBitmapEdit uses the label only in
    /// the status message.
    /// </summary>
    private void RotateLeftButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyBitmapEdit(BitmapEditOperation.RotateLeft, "左回転");
    }

    private void RotateRightButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyBitmapEdit(BitmapEditOperation.RotateRight, "右回転");
    }

    private void MirrorButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyBitmapEdit(BitmapEditOperation.Mirror, "鏡面");
    }

    private void FlipVerticalButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyBitmapEdit(BitmapEditOperation.FlipVertical, "上下反転");
    }

    private void ApplyBitmapEdit(BitmapEditOperation operation, string operationName)
    {
        // Every edit requires a base bitmap, even when a canvas object is selected.
        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を用意してください。";
            return;
        }

        // Rotate and mirror operations go to the selected object's own transform when it is still
        // on the canvas and selectable. Other operations, such as grayscale or sepia, skip this
        // branch.
        if (operation is BitmapEditOperation.RotateLeft or BitmapEditOperation.RotateRight or BitmapEditOperation.Mirror or BitmapEditOperation.FlipVertical &&
            selectedElement is not null &&
            DrawingCanvas.Children.Contains(selectedElement) &&
            IsSelectableCanvasObject(selectedElement))
        {
            ApplySelectedObjectTransformOperation(selectedElement, operation);
            UpdateSelectionVisuals();
            UpdateObjectRotationControls();
            // The redraw and modified flag are set before the history snapshot, so the snapshot
            // records the edited state.
            RequestSkiaBridgeRedraw();
            MarkModified();
            PushHistorySnapshot();
            StatusText.Text = $"選択中の{GetObjectDisplayName(selectedElement)}に「{operationName}」を適用しました。";
            return;
        }

        // This branch handles an image item that the object branch did not take. It replaces the
        // item's bitmap pixels rather than changing a transform.
        if (selectedElement is Grid itemGrid && itemGrid.Tag?.ToString() == "ImageItem")
        {
            var image = FindDescendant<Image>(itemGrid, "ImportedImage");
            var sourceBitmap = image?.Source as BitmapSource;
            if (sourceBitmap is null)
            {
                StatusText.Text = "選択画像を取得できませんでした。";
                return;
            }

            var transformedItemBitmap = TransformBitmap(sourceBitmap, operation);
            // The null-forgiving operator is valid here because sourceBitmap came from
            // image.Source and was checked for null above.
            image!.Source = transformedItemBitmap;
            MarkModified();
            PushHistorySnapshot();
            UpdateSelectionVisuals();
            StatusText.Text = $"選択画像に「{operationName}」を適用しました。";
            return;
        }

        var transformedBitmap = TransformBitmap(currentBitmap, operation);

        // Rotation can swap width and height, so fit-to-window is switched back on. The zoom is
        // queued on the dispatcher so it runs after this handler returns.
        SetBaseBitmap(transformedBitmap);
        fitToWindow = true;
        Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
        MarkModified();
        PushHistorySnapshot();
        StatusText.Text = $"土台画像に「{operationName}」を適用しました。";
    }

    /// <summary>
    /// Rotation adds −90 or +90 degrees to the current angle for any element kind. Mirroring
    /// depends on the kind: bubble paths negate a scale, image and text items toggle flip flags,
    /// and lines and polylines have their geometry reflected. An element of any other kind is left
    /// unchanged when mirrored.
    /// </summary>
    private void ApplySelectedObjectTransformOperation(FrameworkElement element, BitmapEditOperation operation)
    {
        if (operation is BitmapEditOperation.RotateLeft or BitmapEditOperation.RotateRight)
        {
            var delta = operation == BitmapEditOperation.RotateLeft ? -90d : 90d;
            ApplySelectedObjectAngle(NormalizeAngle(GetElementAngle(element) + delta));
            return;
        }

        var mirrorX = operation == BitmapEditOperation.Mirror;
        var mirrorY = operation == BitmapEditOperation.FlipVertical;

        if (element is System.Windows.Shapes.Path path && path.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) == true)
        {
            GetBubbleTransformState(path, out double angle, out double scaleX, out double scaleY);
            if (mirrorX)
            {
                scaleX *= -1d;
            }

            if (mirrorY)
            {
                scaleY *= -1d;
            }

            ApplyBubbleTransform(path, angle, scaleX, scaleY);
            // The window-level bubble angle and scale fields are set to match the transform just
            // applied.
            bubbleRotationAngle = angle;
            bubbleScaleX = scaleX;
            bubbleScaleY = scaleY;
            return;
        }

        if (element is Grid itemGrid && itemGrid.Tag?.ToString() == "ImageItem")
        {
            var imageFlipX = GetImageItemFlipX(itemGrid);
            var imageFlipY = GetImageItemFlipY(itemGrid);
            if (mirrorX)
            {
                imageFlipX = !imageFlipX;
            }

            if (mirrorY)
            {
                imageFlipY = !imageFlipY;
            }

            SetImageItemFlipState(itemGrid, imageFlipX, imageFlipY);
            UpdateImportedImageScalingMode(itemGrid);
            return;
        }

        if (element is Grid textGrid && textGrid.Tag?.ToString() == "TextItem")
        {
            var textFlipX = GetGenericObjectFlipX(textGrid);
            var textFlipY = GetGenericObjectFlipY(textGrid);
            if (mirrorX)
            {
                textFlipX = !textFlipX;
            }

            if (mirrorY)
            {
                textFlipY = !textFlipY;
            }

            SetGenericObjectFlipState(textGrid, textFlipX, textFlipY);
            // Text items store their flip flags and then have their transform rebuilt from the
            // current angle plus those flags.
            ApplyGenericObjectTransform(textGrid, GetElementAngle(textGrid), textFlipX, textFlipY);
            return;
        }

        if (element is Line line)
        {
            ReflectLineGeometry(line, mirrorX, mirrorY);
            return;
        }

        if (element is Polyline polyline)
        {
            ReflectPolylineGeometry(polyline, mirrorX, mirrorY);
            return;
        }
    }

    /// <summary>
    /// Both endpoints are reflected about their midpoint. Example: start (0,0) and end (10,4)
    /// mirrored horizontally, with center x 5, become (10,0) and (0,4). The stored angle is
    /// reflected as well: a horizontal mirror maps a to 180 − a (30° becomes 150°), and a vertical
    /// flip maps a to −a.
    /// </summary>
    private static void ReflectLineGeometry(Line line, bool mirrorX, bool mirrorY)
    {
        var start = GetLineCanvasPoint(line, true);
        var end = GetLineCanvasPoint(line, false);
        var centerX = (start.X + end.X) / 2d;
        var centerY = (start.Y + end.Y) / 2d;

        Point Reflect(Point point)
        {
            return new Point(
                mirrorX ? centerX - (point.X - centerX) : point.X,
                mirrorY ? centerY - (point.Y - centerY) : point.Y);
        }

        SetLineCanvasPoints(line, Reflect(start), Reflect(end));
        NormalizeLineToLocalBounds(line);

        var angle = GetElementAngle(line);
        if (mirrorX)
        {
            angle = NormalizeAngle(180d - angle);
        }

        if (mirrorY)
        {
            angle = NormalizeAngle(-angle);
        }

        SetStoredGeometryAngle(line, angle);
    }

    /// <summary>
    /// Points are converted to canvas coordinates, reflected about the center of their bounding
    /// box, and shifted back so the smallest x and y are 0. The new minimum becomes the polyline's
    /// Canvas Left/Top. An empty point list returns early, because LINQ Min and Max throw on an
    /// empty sequence.
    /// </summary>
    private static void ReflectPolylineGeometry(Polyline polyline, bool mirrorX, bool mirrorY)
    {
        if (polyline.Points.Count == 0)
        {
            return;
        }

        var left = GetCanvasLeft(polyline);
        var top = GetCanvasTop(polyline);
        var absolutePoints = polyline.Points.Select(p => new Point(p.X + left, p.Y + top)).ToList();
        var minX = absolutePoints.Min(p => p.X);
        var minY = absolutePoints.Min(p => p.Y);
        var maxX = absolutePoints.Max(p => p.X);
        var maxY = absolutePoints.Max(p => p.Y);
        var centerX = (minX + maxX) / 2d;
        var centerY = (minY + maxY) / 2d;

        var reflected = absolutePoints.Select(p => new Point(
            mirrorX ? centerX - (p.X - centerX) : p.X,
            mirrorY ? centerY - (p.Y - centerY) : p.Y)).ToList();
        var newMinX = reflected.Min(p => p.X);
        var newMinY = reflected.Min(p => p.Y);

        polyline.Points.Clear();
        foreach (var point in reflected)
        {
            polyline.Points.Add(new Point(point.X - newMinX, point.Y - newMinY));
        }

        Canvas.SetLeft(polyline, newMinX);
        Canvas.SetTop(polyline, newMinY);

        var angle = GetElementAngle(polyline);
        if (mirrorX)
        {
            angle = NormalizeAngle(180d - angle);
        }

        if (mirrorY)
        {
            angle = NormalizeAngle(-angle);
        }

        SetStoredGeometryAngle(polyline, angle);
    }

    /// <summary>
    /// Grayscale and sepia recolor each pixel in place. All other operations remap pixel positions
    /// into a new buffer. The output is always BGRA32 at 96 DPI, whatever DPI the source had.
    /// </summary>
    private static BitmapSource TransformBitmap(BitmapSource source, BitmapEditOperation operation)
    {
        var working = source;
        if (source.Format != PixelFormats.Bgra32)
        {
            var converted = new FormatConvertedBitmap();
            converted.BeginInit();
            converted.Source = source;
            converted.DestinationFormat = PixelFormats.Bgra32;
            converted.EndInit();
            converted.Freeze();
            working = converted;
        }

        var width = working.PixelWidth;
        var height = working.PixelHeight;
        var sourceStride = width * 4;
        var sourcePixels = new byte[sourceStride * height];
        working.CopyPixels(sourcePixels, sourceStride, 0);

        if (operation is BitmapEditOperation.Grayscale or BitmapEditOperation.Sepia)
        {
            var colorPixels = (byte[])sourcePixels.Clone();
            for (var i = 0; i < colorPixels.Length; i += 4)
            {
                var b = colorPixels[i];
                var g = colorPixels[i + 1];
                var r = colorPixels[i + 2];

                if (operation == BitmapEditOperation.Grayscale)
                {
                    // Rec. 601 weights are used here, not the Rec. 709 weights used by the effect
                    // filters.
                    var gray = (byte)Math.Clamp((int)Math.Round(r * 0.299 + g * 0.587 + b * 0.114), 0, 255);
                    colorPixels[i] = gray;
                    colorPixels[i + 1] = gray;
                    colorPixels[i + 2] = gray;
                    continue;
                }

                // The sepia weights for each channel sum to more than 1, so bright pixels
                // overflow. Example: white gives sepiaR = 255 × 1.351 ≈ 344.5, which is clamped to
                // 255.
                var sepiaR = (int)Math.Round(r * 0.393 + g * 0.769 + b * 0.189);
                var sepiaG = (int)Math.Round(r * 0.349 + g * 0.686 + b * 0.168);
                var sepiaB = (int)Math.Round(r * 0.272 + g * 0.534 + b * 0.131);
                colorPixels[i] = (byte)Math.Clamp(sepiaB, 0, 255);
                colorPixels[i + 1] = (byte)Math.Clamp(sepiaG, 0, 255);
                colorPixels[i + 2] = (byte)Math.Clamp(sepiaR, 0, 255);
            }

            var colorBitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, colorPixels, sourceStride);
            colorBitmap.Freeze();
            return colorBitmap;
        }

        // A quarter turn swaps width and height. Mirror and flip keep the size.
        var destinationWidth = operation is BitmapEditOperation.RotateLeft or BitmapEditOperation.RotateRight ? height : width;
        var destinationHeight = operation is BitmapEditOperation.RotateLeft or BitmapEditOperation.RotateRight ? width : height;
        var destinationStride = destinationWidth * 4;
        var destinationPixels = new byte[destinationStride * destinationHeight];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                int destinationX;
                int destinationY;

                switch (operation)
                {
                    // Clockwise turn. Example: in a 3×2 image, source (0,0) maps to (height − 1 −
                    // 0, 0) = (1,0), which is the top-right corner of the 2×3 result.
                    case BitmapEditOperation.RotateRight:
                        destinationX = height - 1 - y;
                        destinationY = x;
                        break;
                    // Counter-clockwise turn. Source (0,0) in a 3×2 image maps to (0, width − 1) =
                    // (0,2), which is the bottom-left corner.
                    case BitmapEditOperation.RotateLeft:
                        destinationX = y;
                        destinationY = width - 1 - x;
                        break;
                    case BitmapEditOperation.Mirror:
                        destinationX = width - 1 - x;
                        destinationY = y;
                        break;
                    case BitmapEditOperation.FlipVertical:
                        destinationX = x;
                        destinationY = height - 1 - y;
                        break;
                    // Any other operation copies pixels to the same position.
                    default:
                        destinationX = x;
                        destinationY = y;
                        break;
                }

                var sourceIndex = y * sourceStride + x * 4;
                var destinationIndex = destinationY * destinationStride + destinationX * 4;
                destinationPixels[destinationIndex] = sourcePixels[sourceIndex];
                destinationPixels[destinationIndex + 1] = sourcePixels[sourceIndex + 1];
                destinationPixels[destinationIndex + 2] = sourcePixels[sourceIndex + 2];
                destinationPixels[destinationIndex + 3] = sourcePixels[sourceIndex + 3];
            }
        }

        var transformedBitmap = BitmapSource.Create(destinationWidth, destinationHeight, 96, 96, PixelFormats.Bgra32, null, destinationPixels, destinationStride);
        transformedBitmap.Freeze();
        return transformedBitmap;
    }

    private void IconToolButton_Click(object sender, RoutedEventArgs e)
    {
        // While the text settings window is open for a selected text item, the tool switch is
        // refused and that window is brought to the front instead.
        if (textSettingsWindow is not null && selectedElement is Grid selectedTextGrid && selectedTextGrid.Tag?.ToString() == "TextItem")
        {
            textSettingsWindow.Activate();
            StatusText.Text = "文字編集中です。OK またはキャンセルで編集を終了してください。";
            return;
        }

        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        SelectTool(EditorTool.Icon);
        UpdateIconToolUi();
    }

    private void ChooseIconButton_Click(object sender, RoutedEventArgs e)
    {
        ChooseBootstrapIcon();
    }

    /// <summary>
    /// If the selection is an icon item, the chosen SVG replaces its image and mask, and the item
    /// keeps its current color. Otherwise the choice is only remembered for the icon tool. The
    /// folder shown in the not-found message is one guessed location, while the search itself
    /// checks several.
    /// </summary>
    private void ChooseBootstrapIcon()
    {
        var folder = FindBootstrapIconsFolder();
        if (string.IsNullOrWhiteSpace(folder))
        {
            var guessedSvgFolder = Path.Combine(Environment.CurrentDirectory, "Assets", "BootstrapIcons");
            MessageBox.Show(
                this,
                $"Bootstrap Icons フォルダが見つかりません。\n\nAssets\\BootstrapIcons にSVGを入れてください。\n\n現在の確認先：\n{guessedSvgFolder}",
                "アイコン",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The target is taken from the selection before the library dialog opens. Any grid that is
        // not an icon item is ignored.
        var targetIconItem = selectedElement as Grid;
        if (targetIconItem is not null && !IsBootstrapIconItem(targetIconItem))
        {
            targetIconItem = null;
        }

        var selectedFile = ShowBootstrapIconLibraryDialog(folder);
        if (string.IsNullOrWhiteSpace(selectedFile))
        {
            return;
        }

        // The path is stored even when an existing item is replaced, so the icon tool uses the
        // same icon afterward.
        selectedBootstrapIconPath = selectedFile;

        if (targetIconItem is not null)
        {
            try
            {
                var currentColorHex = GetBootstrapIconColor(targetIconItem);
                var tintedIconBitmap = GetTintedBootstrapIconBitmap(selectedFile, currentColorHex, false);
                var image = FindDescendant<Image>(targetIconItem, "ImportedImage");
                if (image is null)
                {
                    throw new InvalidOperationException("選択中アイコンの画像領域を取得できませんでした。");
                }

                image.Source = tintedIconBitmap;
                // The raster mask is stored in the item's resources alongside the tinted image.
                targetIconItem.Resources[BootstrapIconMaskBitmapKey] = GetBootstrapIconRasterMask(selectedFile, false);
                var selectedName = Path.GetFileNameWithoutExtension(selectedFile);
                SetBootstrapIconMetadata(targetIconItem, selectedFile, currentColorHex, selectedName);
                bootstrapIconColorHex = currentColorHex;
                UpdateImportedImageScalingMode(targetIconItem);
                UpdateIconToolUi();
                UpdateSelectionVisuals();
                MarkModified();
                PushHistorySnapshot();
                StatusText.Text = "アイコンを変更しました：" + selectedName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "選択中のアイコンを変更できませんでした。\n\n" + ex.Message,
                    "アイコン",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return;
        }

        UpdateIconToolUi();
        StatusText.Text = "アイコンを選択しました：" + Path.GetFileNameWithoutExtension(selectedFile);
    }

    /// <summary>
    /// Candidates are checked in order: the working directory, the application base directory, then
    /// the base directory and up to seven of its parents. The first existing folder is returned, or
    /// null if none exists.
    /// </summary>
    private static string? FindProjectAssetFolder(string assetFolderName)
    {
        var candidates = new List<string>
        {
            Path.Combine(Environment.CurrentDirectory, "Assets", assetFolderName),
            Path.Combine(AppContext.BaseDirectory, "Assets", assetFolderName),
        };

        var current = new DirectoryInfo(AppContext.BaseDirectory);
        // Eight iterations starting at the base directory itself. The loop stops early at the
        // root, where Parent is null.
        for (var i = 0; i < 8 && current is not null; i++, current = current.Parent)
        {
            candidates.Add(Path.Combine(current.FullName, "Assets", assetFolderName));
        }

        // Full paths are compared case-insensitively. The base directory appears twice in the
        // list, and its repeat is skipped here.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            try
            {
                var fullPath = Path.GetFullPath(candidate);
                if (!visited.Add(fullPath))
                {
                    continue;
                }

                if (Directory.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            catch
            {
                // パスが変な場合は飛ばして、次の候補を確認します。
            }
        }

        return null;
    }
}
