/*
 * Renders the workspace scene with SkiaSharp: the current bitmap first, then each image item, text
 * item and supported shape on DrawingCanvas, in child order, so later children cover earlier ones.
 * Every element is mapped from canvas units to the target through one origin and scale. When
 * forDocument is set, the checkerboard is skipped, image geometry comes from canvas positions
 * instead of on-screen layout, and SVGs are rasterized at a higher oversample. Decoded bitmaps are
 * cached per BitmapSource and SVG rasters per item Grid. The rest are helpers for sampling choice,
 * shape paths and paints, text line layout and gradient stops.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Linq;

namespace Rectalog
{
    public partial class MainWindow
    {
        /// <summary>
        /// Paints a checkerboard inside rect: a light fill, then gray squares on every cell where
        /// (x + y) is odd. Cells are aligned to multiples of 8 canvas units rather than to rect's
        /// corner, and the clip trims the edge cells. For example, Left 10 and Right 30 give cell
        /// columns 1 to 3, spanning 8 to 32 and clipped to 10 to 30.
        /// </summary>
        private void DrawSkiaBridgeTransparencyBackdrop(SKCanvas canvas, SKRect rect)
        {
            using var white = new SKPaint { Color = new SKColor(245, 246, 248) };
            using var gray = new SKPaint { Color = new SKColor(223, 226, 231) };
            // Cell size is in canvas units, not bitmap pixels, so the squares stay 8 units wide at
            // any zoom.
            const float checkerSize = 8f;

            // The Save and clip are undone by the Restore at the end, so the clip does not limit
            // anything drawn after the backdrop.
            canvas.Save();
            canvas.ClipRect(rect, SKClipOperation.Intersect);
            canvas.DrawRect(rect, white);

            int left = (int)Math.Floor(rect.Left / checkerSize);
            int right = (int)Math.Ceiling(rect.Right / checkerSize);
            int top = (int)Math.Floor(rect.Top / checkerSize);
            int bottom = (int)Math.Ceiling(rect.Bottom / checkerSize);
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    // Even-parity cells stay light: cell (0,0) is light and (1,0) is gray.
                    if (((x + y) & 1) == 0) continue;
                    canvas.DrawRect(x * checkerSize, y * checkerSize, checkerSize, checkerSize, gray);
                }
            }
            canvas.Restore();
        }

        /// <summary>
        /// Pixel p of the current bitmap lands at origin + p * scale, and every child is placed
        /// with the same mapping. Nothing is drawn when there is no current bitmap.
        /// </summary>
        private void RenderSkiaBridgeScene(SKCanvas canvas, double originX, double originY, double scaleX, double scaleY, float dpiScale, bool forDocument)
        {
            if (currentBitmap == null) return;

            // The mean of the absolute axis scales, passed to shapes as one zoom figure; scaleX 2
            // and scaleY -2 give 2.
            double viewScale = (Math.Abs(scaleX) + Math.Abs(scaleY)) * 0.5;
            SKBitmap baseBitmap = GetSkiaBridgeBitmap(currentBitmap);
            // Example: an 800x600 bitmap at origin (10,20) and scale 0.5 gives the rect
            // (10,20)-(410,320).
            SKRect baseRect = new SKRect(
                (float)originX,
                (float)originY,
                (float)(originX + currentBitmap.PixelWidth * scaleX),
                (float)(originY + currentBitmap.PixelHeight * scaleY));

            // The base bitmap is never rotated and one pixel is one canvas unit, so the angle is 0
            // and the zoom is the scale itself.
            SKSamplingOptions sampling = ResolveSkiaBridgeSampling(0, Math.Abs(scaleX), Math.Abs(scaleY));
            // The checkerboard is only drawn on screen; document output keeps the transparent
            // pixels as they are.
            if (!forDocument && currentBitmapHasTransparency)
            {
                DrawSkiaBridgeTransparencyBackdrop(canvas, baseRect);
            }

            canvas.DrawBitmap(baseBitmap, baseRect, sampling);

            // Children are tested by Tag and type; anything that matches none of the three kinds
            // is left out of the render.
            foreach (UIElement child in DrawingCanvas.Children)
            {
                if (child is Grid item && item.Tag?.ToString() == "ImageItem")
                {
                    DrawSkiaBridgeImageItem(canvas, item, originX, originY, scaleX, scaleY, dpiScale, forDocument);
                    continue;
                }

                if (child is Grid textItem && textItem.Tag?.ToString() == "TextItem")
                {
                    DrawSkiaBridgeTextItem(canvas, textItem, originX, originY, scaleX, scaleY, dpiScale, forDocument);
                    continue;
                }

                if (child is Shape shape && IsSkiaBridgeShape(shape))
                {
                    DrawSkiaBridgeShape(canvas, shape, originX, originY, scaleX, scaleY, viewScale, forDocument);
                }
            }
        }

        /// <summary>
        /// Decodes a BitmapSource through a PNG stream once, then returns the cached SKBitmap for
        /// the same source object. Because of this, a changed image needs a new source object to be
        /// decoded again. If decoding yields null, an InvalidOperationException is thrown and
        /// nothing is cached.
        /// </summary>
        private SKBitmap GetSkiaBridgeBitmap(BitmapSource source)
        {
            if (skiaBridgeBitmapCache.TryGetValue(source, out SKBitmap cached))
            {
                return cached;
            }

            using var stream = BitmapToPngStream(source);
            SKBitmap decoded = SKBitmap.Decode(stream) ?? throw new InvalidOperationException("Skiaで画像を読み込めませんでした。");
            skiaBridgeBitmapCache[source] = decoded;
            return decoded;
        }

        /// <summary>
        /// An explicit Width is used when it is finite and positive (unset is NaN). Otherwise
        /// ActualWidth is used, floored at 1 so later sizes and divisions never see zero: NaN with
        /// ActualWidth 0 gives 1.
        /// </summary>
        private static double GetSkiaBridgeElementWidth(FrameworkElement element)
        {
            if (double.IsFinite(element.Width) && element.Width > 0)
            {
                return element.Width;
            }

            return Math.Max(1, element.ActualWidth);
        }

        /// <summary>
        /// Same rule as the width: explicit Height if finite and positive, otherwise ActualHeight
        /// with a floor of 1.
        /// </summary>
        private static double GetSkiaBridgeElementHeight(FrameworkElement element)
        {
            if (double.IsFinite(element.Height) && element.Height > 0)
            {
                return element.Height;
            }

            return Math.Max(1, element.ActualHeight);
        }

        /// <summary>
        /// Finds the element's on-screen centre and size relative to WorkspaceHost by translating
        /// its centre and its four edge midpoints. Distances between opposite midpoints give the
        /// size under any rotation or flip. On false, the outputs keep the defaults (0, 0, 1, 1)
        /// and the caller computes its own box.
        /// </summary>
        private bool TryGetSkiaBridgeElementScreenBox(FrameworkElement element, double width, double height, out float centerX, out float centerY, out float screenWidth, out float screenHeight)
        {
            centerX = 0;
            centerY = 0;
            screenWidth = 1;
            screenHeight = 1;

            // A layout pass that is not current would give positions from the previous arrange, so
            // the caller falls back to canvas coordinates instead.
            if (!element.IsMeasureValid || !element.IsArrangeValid)
            {
                return false;
            }

            try
            {
                // TranslatePoint throws when the element and WorkspaceHost share no visual tree;
                // the catch below turns that into false.
                Point center = element.TranslatePoint(new Point(width / 2.0, height / 2.0), WorkspaceHost);
                Point left = element.TranslatePoint(new Point(0, height / 2.0), WorkspaceHost);
                Point right = element.TranslatePoint(new Point(width, height / 2.0), WorkspaceHost);
                Point top = element.TranslatePoint(new Point(width / 2.0, 0), WorkspaceHost);
                Point bottom = element.TranslatePoint(new Point(width / 2.0, height), WorkspaceHost);

                // Example: a 100-wide element rotated 90 degrees at zoom 2 has its left and right
                // midpoints 200 apart vertically, so screenW is 200.
                double screenW = (right - left).Length;
                double screenH = (bottom - top).Length;

                if (!double.IsFinite(center.X) || !double.IsFinite(center.Y) || !double.IsFinite(screenW) || !double.IsFinite(screenH) || screenW <= 0.001 || screenH <= 0.001)
                {
                    return false;
                }

                centerX = (float)center.X;
                centerY = (float)center.Y;
                screenWidth = (float)screenW;
                screenHeight = (float)screenH;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Draws one image item around its centre. On screen the centre and size come from the
        /// element's actual layout. For documents, or when that lookup fails, they are computed
        /// from the canvas position and view scale. The canvas is then moved to the centre,
        /// rotated, flipped, and the raster is drawn into a rect centred on the origin, so rotation
        /// and flip both pivot on the item's centre.
        /// </summary>
        private void DrawSkiaBridgeImageItem(SKCanvas canvas, Grid item, double originX, double originY, double scaleX, double scaleY, float dpiScale, bool forDocument)
        {
            Image imported = FindDescendant<Image>(item, "ImportedImage");
            // An item without an ImportedImage holding a BitmapSource draws nothing.
            if (!(imported?.Source is BitmapSource bitmap))
            {
                return;
            }

            double baseWidth = GetSkiaBridgeElementWidth(item);
            double baseHeight = GetSkiaBridgeElementHeight(item);
            double left = GetCanvasLeft(item);
            double top = GetCanvasTop(item);
            double angle = GetElementAngle(item);

            float centerX;
            float centerY;
            float screenWidth;
            float screenHeight;
            if (forDocument || !TryGetSkiaBridgeElementScreenBox(item, baseWidth, baseHeight, out centerX, out centerY, out screenWidth, out screenHeight))
            {
                // Example: left 50, width 100, originX 10, scaleX 2 gives centreX = 10 + (50 + 50)
                // * 2 = 210 and screenWidth 200.
                centerX = (float)(originX + (left + baseWidth / 2.0) * scaleX);
                centerY = (float)(originY + (top + baseHeight / 2.0) * scaleY);
                screenWidth = (float)Math.Abs(baseWidth * scaleX);
                screenHeight = (float)Math.Abs(baseHeight * scaleY);
            }
            // The item's opacity becomes the paint alpha, which fades the whole bitmap; Opacity
            // 0.5 gives 128.
            byte wpfOpacity = (byte)Math.Clamp((int)Math.Round(item.Opacity * 255.0), 0, 255);

            using var paint = new SKPaint
            {
                Color = new SKColor(255, 255, 255, wpfOpacity),
                IsAntialias = true,
            };

            SKBitmap raster;
            SKSamplingOptions sampling;

            // Items backed by an SVG file are re-rasterized at their screen size; all others draw
            // the decoded source bitmap.
            if (TryGetSkiaBridgeSvgDescriptor(item, out string path, out string monoColor, out string fillColor, out string strokeColor, out string shadowColor, out bool shadowEnabled))
            {
                raster = GetSkiaBridgeSvgRaster(item, path, monoColor, fillColor, strokeColor, shadowColor, shadowEnabled, screenWidth, screenHeight, dpiScale, forDocument);
                sampling = SkiaBridgeCubicSampling;
            }
            else
            {
                raster = GetSkiaBridgeBitmap(bitmap);
                // Zoom is drawn canvas units per bitmap pixel. A 200-wide item showing a 400-pixel
                // bitmap at scale 1 gives 0.5, which selects mipmapped linear sampling.
                double zoomX = baseWidth / Math.Max(1, bitmap.PixelWidth) * Math.Abs(scaleX);
                double zoomY = baseHeight / Math.Max(1, bitmap.PixelHeight) * Math.Abs(scaleY);
                sampling = ResolveSkiaBridgeSampling(angle, zoomX, zoomY);
            }

            canvas.Save();
            canvas.Translate(centerX, centerY);
            canvas.RotateDegrees((float)angle);
            // The flip is applied after the rotation, so it mirrors the item in its own rotated
            // frame about its centre.
            canvas.Scale(GetImageItemFlipX(item) ? -1f : 1f, GetImageItemFlipY(item) ? -1f : 1f);
            SKRect dest = new SKRect(-screenWidth / 2f, -screenHeight / 2f, screenWidth / 2f, screenHeight / 2f);
            canvas.DrawBitmap(raster, dest, sampling, paint);
            canvas.Restore();
        }

        /// <summary>
        /// Describes an item's SVG source. Bootstrap icons get one mono colour. SVG materials get
        /// fill, stroke and shadow colours and a shadow switch. Returns false, so the plain bitmap
        /// is drawn, when the item is neither kind or its file path is blank or missing.
        /// shadowEnabled starts true, so only materials can turn the shadow off.
        /// </summary>
        private bool TryGetSkiaBridgeSvgDescriptor(Grid item, out string path, out string? monoColor, out string? fillColor, out string? strokeColor, out string? shadowColor, out bool shadowEnabled)
        {
            path = string.Empty;
            monoColor = null;
            fillColor = null;
            strokeColor = null;
            shadowColor = null;
            shadowEnabled = true;

            if (IsBootstrapIconItem(item))
            {
                string bootstrapPath = GetBootstrapIconPath(item);
                if (string.IsNullOrWhiteSpace(bootstrapPath) || !File.Exists(bootstrapPath))
                {
                    return false;
                }

                path = bootstrapPath;
                monoColor = GetBootstrapIconColor(item);
                return true;
            }

            if (IsSvgMaterialItem(item))
            {
                string materialPath = GetSvgMaterialSourcePath(item);
                if (string.IsNullOrWhiteSpace(materialPath) || !File.Exists(materialPath))
                {
                    return false;
                }

                path = materialPath;
                fillColor = GetSvgMaterialFillColor(item);
                strokeColor = GetSvgMaterialStrokeColor(item);
                shadowColor = GetSvgMaterialShadowColor(item);
                shadowEnabled = GetSvgMaterialShadowEnabled(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Target pixel size is screen size * dpiScale * oversample (2.0 on screen, 2.5 for
        /// documents), clamped to 1..8192. Screen width 100 at dpiScale 1.5 on screen gives 300
        /// pixels. Each item keeps one cache entry, whose key holds the path, the file's write
        /// time, every colour, the shadow flag and the pixel size, so editing the file, recolouring
        /// or zooming forces a new raster.
        /// </summary>
        private SKBitmap GetSkiaBridgeSvgRaster(Grid item, string path, string? monoColor, string? fillColor, string? strokeColor, string? shadowColor, bool shadowEnabled, float screenWidth, float screenHeight, float dpiScale, bool forDocument)
        {
            double oversample = forDocument ? 2.5 : 2.0;
            int pixelWidth = Math.Clamp((int)Math.Ceiling(Math.Max(1, screenWidth * dpiScale * oversample)), 1, 8192);
            int pixelHeight = Math.Clamp((int)Math.Ceiling(Math.Max(1, screenHeight * dpiScale * oversample)), 1, 8192);

            // If reading the write time throws, the stamp stays 0 and the key is still built.
            long fileStamp = 0;
            try
            {
                fileStamp = File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch
            {
            }

            string key = string.Join("|", new[]
            {
                path,
                fileStamp.ToString(System.Globalization.CultureInfo.InvariantCulture),
                monoColor ?? "",
                fillColor ?? "",
                strokeColor ?? "",
                shadowColor ?? "",
                shadowEnabled ? "1" : "0",
                pixelWidth.ToString(System.Globalization.CultureInfo.InvariantCulture),
                pixelHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

            // A hit needs the stored key to match exactly. The returned bitmap stays owned by the
            // cache: a later miss for the same item disposes it, so callers must not keep or
            // dispose it.
            if (skiaBridgeSvgRasterCache.TryGetValue(item, out SvgRasterCacheEntry? cached) && cached.Key == key)
            {
                return cached.Bitmap;
            }

            SKBitmap bitmap = RasterizeSkiaBridgeSvg(path, monoColor, fillColor, strokeColor, shadowColor, shadowEnabled, pixelWidth, pixelHeight);
            // The old entry is disposed only after the new raster exists, so a throwing
            // rasterization leaves the previous entry in place.
            cached?.Dispose();
            skiaBridgeSvgRasterCache[item] = new SvgRasterCacheEntry { Key = key, Bitmap = bitmap };
            return bitmap;
        }

        /// <summary>
        /// Loads the SVG as XML, rewrites its colours in memory, saves it to a temp file, and loads
        /// that file with Svg.Skia as a picture. The picture is drawn on a surface of exactly
        /// pixelWidth by pixelHeight and stretched from its cull rect, so the aspect ratio is not
        /// kept. The result is read back through PNG into a standalone SKBitmap. The temp file is
        /// removed in the finally block whether or not a step throws.
        /// </summary>
        private static SKBitmap RasterizeSkiaBridgeSvg(string path, string? monoColor, string? fillColor, string? strokeColor, string? shadowColor, bool shadowEnabled, int pixelWidth, int pixelHeight)
        {
            XDocument doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            XElement root = doc.Root ?? throw new InvalidDataException("SVGのルート要素がありません。");

            // Mono mode: every fill, stroke and color attribute and style entry gets the mono
            // colour. Values of none or transparent, and url( references such as gradients, keep
            // their own paint.
            if (!string.IsNullOrWhiteSpace(monoColor))
            {
                string normalizedMono = NormalizeHexColor(monoColor, "#111111");
                foreach (XElement element in root.DescendantsAndSelf())
                {
                    foreach (string propertyName in new[] { "fill", "stroke", "color" })
                    {
                        XAttribute attribute = element.Attribute(propertyName);
                        if (attribute == null) continue;

                        string raw = attribute.Value.Trim();
                        if (raw.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                            raw.Equals("transparent", StringComparison.OrdinalIgnoreCase) ||
                            raw.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        attribute.Value = normalizedMono;
                    }

                    XAttribute styleAttribute = element.Attribute("style");
                    if (styleAttribute != null)
                    {
                        string style = styleAttribute.Value;
                        style = ReplaceSvgStylePaint(style, "fill", normalizedMono);
                        style = ReplaceSvgStylePaint(style, "stroke", normalizedMono);
                        style = ReplaceSvgStylePaint(style, "color", normalizedMono);
                        styleAttribute.Value = style;
                    }
                }

                // The root colour makes currentColor references resolve to the mono colour. A root
                // fill is added only when absent, so unfilled elements inherit the mono colour
                // instead of SVG's default black.
                root.SetAttributeValue("color", normalizedMono);
                if (root.Attribute("fill") == null)
                {
                    root.SetAttributeValue("fill", normalizedMono);
                }
            }
            else
            {
                // Material mode: each element is recoloured by its role from GetSvgRole: inside,
                // frame or shadow, compared without case. Elements with any other role are left
                // alone. The second arguments are the fallbacks passed to NormalizeHexColor.
                string inside = NormalizeHexColor(fillColor, "#FFFFFF");
                string frame = NormalizeHexColor(strokeColor, "#000000");
                string shadow = NormalizeHexColor(shadowColor, "#2F80ED");

                // Unlike mono mode, which walks DescendantsAndSelf, this loop does not examine the
                // root element itself.
                foreach (XElement element in doc.Descendants())
                {
                    string role = GetSvgRole(element);

                    if (role.Equals("inside", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the inside role passes forceFill true; frame and shadow pass false.
                        ApplySvgRoleColor(element, inside, forceFill: true);
                        continue;
                    }

                    if (role.Equals("frame", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplySvgRoleColor(element, frame, forceFill: false);
                        continue;
                    }

                    if (role.Equals("shadow", StringComparison.OrdinalIgnoreCase))
                    {
                        // A disabled shadow is hidden with display:none, which keeps the element
                        // in the document but stops it from drawing.
                        if (!shadowEnabled)
                        {
                            SetSvgStyleProperty(element, "display", "none");
                        }
                        else
                        {
                            ApplySvgRoleColor(element, shadow, forceFill: false);
                        }
                    }
                }
            }

            // A GUID in the name gives each call its own file, so repeated or overlapping
            // rasterizations do not overwrite each other.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Rectalog_skia_bridge_" + Guid.NewGuid().ToString("N") + ".svg");
            try
            {
                // Whitespace was kept when loading, and DisableFormatting writes it back without
                // adding indentation.
                doc.Save(tempPath, SaveOptions.DisableFormatting);

                using var svg = new Svg.Skia.SKSvg();
                SKPicture? picture = svg.Load(tempPath);
                if (picture == null)
                {
                    throw new InvalidOperationException("SVGをSkiaで読み込めませんでした。");
                }

                SKRect cullRect = picture.CullRect;
                // An empty cull rect has no extent to scale onto the surface.
                if (cullRect.Width <= 0 || cullRect.Height <= 0)
                {
                    throw new InvalidOperationException("SVGの表示サイズを取得できませんでした。");
                }

                using SKSurface? surface = SKSurface.Create(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
                if (surface == null)
                {
                    throw new InvalidOperationException("SVGの高品質描画領域を作成できませんでした。");
                }

                SKCanvas svgCanvas = surface.Canvas;
                svgCanvas.Clear(SKColors.Transparent);
                svgCanvas.Save();

                // Example: a 16x16 cull rect onto 48x32 pixels gives scales 3 and 2, filling the
                // surface without keeping the aspect ratio.
                float scaleX = pixelWidth / MathF.Max(0.001f, cullRect.Width);
                float scaleY = pixelHeight / MathF.Max(0.001f, cullRect.Height);
                svgCanvas.Scale(scaleX, scaleY);
                // The translate is given in picture units after the scale, so the cull rect's
                // top-left lands on pixel (0,0).
                svgCanvas.Translate(-cullRect.Left, -cullRect.Top);
                svgCanvas.DrawPicture(picture);
                svgCanvas.Restore();
                svgCanvas.Flush();

                using SKImage image = surface.Snapshot();
                using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
                if (data == null)
                {
                    throw new InvalidOperationException("SVGの高品質画像化に失敗しました。");
                }

                // Decoding the PNG bytes yields a bitmap independent of the surface and image,
                // which are disposed when this block ends.
                using var stream = new MemoryStream(data.ToArray());
                return SKBitmap.Decode(stream) ?? throw new InvalidOperationException("SVGの高品質画像を読み込めませんでした。");
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Both flags give BoldItalic, one flag gives that style alone, and neither gives Normal.
        /// </summary>
        private static SKFontStyle GetSkiaBridgeFontStyle(TextItemStyle style)
        {
            if (style.Bold && style.Italic)
            {
                return SKFontStyle.BoldItalic;
            }
            if (style.Bold)
            {
                return SKFontStyle.Bold;
            }
            return style.Italic ? SKFontStyle.Italic : SKFontStyle.Normal;
        }

        /// <summary>
        /// Parses with WPF's ColorConverter, so named colours and hex forms work. Blank text uses
        /// #111111, and text that fails to parse gives RGB 17,17,17. Opacity is clamped to 0..1 and
        /// multiplied into the colour's own alpha: #80FF0000 at opacity 0.5 gives alpha 64.
        /// </summary>
        private static SKColor ParseSkiaBridgeTextColor(string colorText, double opacity = 1.0)
        {
            try
            {
                System.Windows.Media.Color mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(colorText) ? "#111111" : colorText);
                byte alpha = (byte)Math.Clamp(Math.Round(mediaColor.A * Math.Clamp(opacity, 0.0, 1.0)), 0, 255);
                return new SKColor(mediaColor.R, mediaColor.G, mediaColor.B, alpha);
            }
            catch
            {
                byte alpha = (byte)Math.Clamp(Math.Round(255 * Math.Clamp(opacity, 0.0, 1.0)), 0, 255);
                return new SKColor(17, 17, 17, alpha);
            }
        }

        /// <summary>
        /// Lays out lines split on '\n', each 1.25 * fontSize apart, with the block centred
        /// vertically on 0. The first baseline is at -(lineCount * lineHeight) / 2 + fontSize. With
        /// fontSize 20 and three lines, lineHeight is 25 and the baselines are -17.5, 7.5 and 32.5.
        /// </summary>
        private static List<SkiaBridgeTextLineRun> BuildSkiaBridgeHorizontalLineRuns(TextItemStyle style, string source, SKFont font, SKPaint measurePaint, float fontSize)
        {
            var runs = new List<SkiaBridgeTextLineRun>();
            string[] lines = source.Split('\n');
            float lineHeight = Math.Max(1f, fontSize * 1.25f);
            float y = -(Math.Max(1, lines.Length) * lineHeight) / 2f + fontSize;
            float maxWidth = 0f;

            // A first pass finds the widest line, so the second pass can align every line inside a
            // block of that width.
            foreach (string line in lines)
            {
                // An empty line is measured and stored as a single space, so it keeps a width and
                // a run.
                string text = line.Length == 0 ? " " : line;
                float measuredWidth = font.MeasureText(text, measurePaint);
                maxWidth = Math.Max(maxWidth, measuredWidth);
            }

            foreach (string line in lines)
            {
                string text = line.Length == 0 ? " " : line;
                float measuredWidth = font.MeasureText(text, measurePaint);

                // "左" puts every line's left edge at -maxWidth/2, "右" puts every right edge at
                // +maxWidth/2, and any other value centres each line. With maxWidth 100 and a
                // 60-wide line, x is -50, -10 or -30.
                float x = style.Alignment switch
                {
                    "左" => -maxWidth / 2f,
                    "右" => (maxWidth / 2f) - measuredWidth,
                    _ => -measuredWidth / 2f
                };

                font.MeasureText(text, out SKRect inkBounds, measurePaint);
                float inkTop, inkBottom;
                // Ink bounds are measured from the baseline. Blank lines, or lines with empty or
                // non-finite bounds, fall back to a band from 0.72 * fontSize above to 0.18 *
                // fontSize below the baseline.
                if (!float.IsFinite(inkBounds.Top) || !float.IsFinite(inkBounds.Bottom) || inkBounds.Height <= 0 || string.IsNullOrWhiteSpace(line))
                {
                    inkTop = y - fontSize * 0.72f;
                    inkBottom = y + fontSize * 0.18f;
                }
                else
                {
                    inkTop = y + inkBounds.Top;
                    inkBottom = y + inkBounds.Bottom;
                }

                runs.Add(new SkiaBridgeTextLineRun(text, x, y, measuredWidth, inkTop, inkBottom));
                y += lineHeight;
            }

            return runs;
        }

        /// <summary>
        /// Interpolates each channel linearly with t clamped to 0..1. Black to white at 0.5 gives
        /// 127.5 per channel, which Math.Round makes 128.
        /// </summary>
        private static SKColor InterpolateSkiaBridgeColor(SKColor start, SKColor end, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            byte a = (byte)Math.Round(start.Alpha + (end.Alpha - start.Alpha) * t);
            byte r = (byte)Math.Round(start.Red + (end.Red - start.Red) * t);
            byte g = (byte)Math.Round(start.Green + (end.Green - start.Green) * t);
            byte b = (byte)Math.Round(start.Blue + (end.Blue - start.Blue) * t);
            return new SKColor(r, g, b, a);
        }

        /// <summary>
        /// Piecewise-linear lookup over ascending stop positions. t at or before the first stop
        /// gives the first colour, and t past the last gives the last colour. Empty arrays give
        /// opaque RGB 17,17,17. Example: stops 0, 0.5, 1 at t 0.75 give local 0.5 between the
        /// second and third colours.
        /// </summary>
        private static SKColor EvaluateSkiaBridgeGradientColor(SKColor[] colors, float[] positions, float t)
        {
            if (colors.Length == 0 || positions.Length == 0)
            {
                return new SKColor(17, 17, 17, 255);
            }

            t = Math.Clamp(t, 0f, 1f);
            if (t <= positions[0]) return colors[0];
            for (int i = 1; i < positions.Length; i++)
            {
                if (t <= positions[i])
                {
                    // The span floor prevents a division by zero when two stops share a position.
                    float span = Math.Max(0.0001f, positions[i] - positions[i - 1]);
                    float local = (t - positions[i - 1]) / span;
                    return InterpolateSkiaBridgeColor(colors[i - 1], colors[i], local);
                }
            }

            return colors[colors.Length - 1];
        }

        /// <summary>
        /// Recasts the part of a gradient between globalStart and globalEnd as its own 0..1
        /// gradient. Both ends are sampled, and the source stops strictly inside the range are kept
        /// and remapped. Stops 0, 0.5, 1 over 0.25..0.75 give positions 0, 0.5, 1, with the middle
        /// colour being the original 0.5 stop.
        /// </summary>
        private static void BuildSkiaBridgeGradientSegment(SKColor[] sourceColors, float[] sourcePositions, float globalStart, float globalEnd, out SKColor[] colors, out float[] positions)
        {
            globalStart = Math.Clamp(globalStart, 0f, 1f);
            globalEnd = Math.Clamp(globalEnd, 0f, 1f);

            // A near-empty range becomes a solid band with two stops, so callers always get at
            // least two colours.
            if (globalEnd - globalStart < 0.0001f)
            {
                SKColor solid = EvaluateSkiaBridgeGradientColor(sourceColors, sourcePositions, globalStart);
                colors = new[] { solid, solid };
                positions = new[] { 0f, 1f };
                return;
            }

            var outColors = new List<SKColor>();
            var outPositions = new List<float>();

            outColors.Add(EvaluateSkiaBridgeGradientColor(sourceColors, sourcePositions, globalStart));
            outPositions.Add(0f);

            for (int i = 0; i < sourcePositions.Length; i++)
            {
                float p = sourcePositions[i];
                // Stops exactly at either end are skipped, because those points were already
                // sampled as the endpoints.
                if (p <= globalStart || p >= globalEnd)
                {
                    continue;
                }

                outColors.Add(sourceColors[i]);
                outPositions.Add((p - globalStart) / (globalEnd - globalStart));
            }

            outColors.Add(EvaluateSkiaBridgeGradientColor(sourceColors, sourcePositions, globalEnd));
            outPositions.Add(1f);

            colors = outColors.ToArray();
            positions = outPositions.ToArray();
        }

        /// <summary>
        /// The "2色" fill mode uses GradientColor1 and GradientColor2. Smooth boundaries blend
        /// across the whole band. Otherwise each colour stays solid to 0.42 or from 0.58, with a
        /// blend only between them. Any other fill mode uses a seven-colour rainbow.
        /// </summary>
        private static void BuildSkiaBridgeTextSoftGradient(TextItemStyle style, double opacity, out SKColor[] colors, out float[] positions)
        {
            if (style.FillMode.Equals("2色", StringComparison.Ordinal))
            {
                SKColor start = ParseSkiaBridgeTextColor(style.GradientColor1, opacity);
                SKColor end = ParseSkiaBridgeTextColor(style.GradientColor2, opacity);
                if (style.SmoothColorBoundaries)
                {
                    colors = new[] { start, end };
                    positions = new[] { 0f, 1f };
                }
                else
                {
                    colors = new[] { start, start, end, end };
                    positions = new[] { 0f, 0.42f, 0.58f, 1f };
                }
                return;
            }

            // All rainbow stops share one alpha from the opacity; 0.5 gives 127.5, which rounds to
            // 128.
            byte alpha = (byte)Math.Round(255 * opacity);
            var rainbowColors = new[]
            {
                new SKColor(255, 48, 48, alpha),
                new SKColor(255, 138, 0, alpha),
                new SKColor(255, 221, 47, alpha),
                new SKColor(55, 199, 89, alpha),
                new SKColor(40, 199, 250, alpha),
                new SKColor(47, 107, 255, alpha),
                new SKColor(166, 77, 255, alpha)
            };

            if (style.SmoothColorBoundaries)
            {
                colors = rainbowColors;
                // Smooth rainbow: seven stops spaced evenly at i/6, from 0 to 1.
                positions = Enumerable.Range(0, 7).Select(i => i / 6f).ToArray();
                return;
            }

            // Hard rainbow: seven equal bands of 1/7, each boundary softened by a blend of 16% of
            // a band on each side. The first boundary at about 0.1429 stays red to about 0.1200
            // and is orange from about 0.1657. That makes 1 + 12 + 1 = 14 stops.
            const float segment = 1f / 7f;
            const float blend = segment * 0.16f;
            var outColors = new List<SKColor>(14);
            var outPositions = new List<float>(14);

            outColors.Add(rainbowColors[0]);
            outPositions.Add(0f);

            for (int c = 1; c < 7; c++)
            {
                float boundary = c * segment;
                outColors.Add(rainbowColors[c - 1]);
                outPositions.Add(Math.Clamp(boundary - blend, 0f, 1f));
                outColors.Add(rainbowColors[c]);
                outPositions.Add(Math.Clamp(boundary + blend, 0f, 1f));
            }

            outColors.Add(rainbowColors[^1]);
            outPositions.Add(1f);
            colors = outColors.ToArray();
            positions = outPositions.ToArray();
        }

        /// <summary>
        /// Maps a direction name to a unit vector in y-down canvas coordinates, with diagonal
        /// components of about 0.7071. Unknown names and the default case give (0,1), pointing
        /// down.
        /// </summary>
        private static SKPoint GetSkiaBridgeTextBandDirection(string direction)
        {
            return direction switch
            {
                "下→上" => new SKPoint(0f, -1f),
                "左→右" => new SKPoint(1f, 0f),
                "右→左" => new SKPoint(-1f, 0f),
                "左上→右下" => NormalizeSkiaBridgeVector(1f, 1f),
                "右下→左上" => NormalizeSkiaBridgeVector(-1f, -1f),
                "右上→左下" => NormalizeSkiaBridgeVector(-1f, 1f),
                "左下→右上" => NormalizeSkiaBridgeVector(1f, -1f),
                _ => new SKPoint(0f, 1f)
            };
        }

        /// <summary>
        /// A near-zero vector cannot be normalised and falls back to (0,1).
        /// </summary>
        private static SKPoint NormalizeSkiaBridgeVector(float x, float y)
        {
            float length = MathF.Sqrt(x * x + y * y);
            if (length < 0.0001f) return new SKPoint(0f, 1f);
            return new SKPoint(x / length, y / length);
        }

        /// <summary>
        /// Used for SVG rasters, which are made larger than they are shown, and for enlarged or
        /// rotated bitmaps. Mitchell keeps edges smooth without the ringing of sharper cubics.
        /// </summary>
        private static readonly SKSamplingOptions SkiaBridgeCubicSampling = new(SKCubicResampler.Mitchell);

        /// <summary>
        /// Chooses how a bitmap is filtered for a rotation angle and a zoom (drawn size over pixel
        /// size). Shrinking uses linear filtering with mipmaps so detail does not alias; an upright
        /// bitmap at its own size uses plain linear filtering, which keeps pixels exact when they
        /// line up; enlarging or rotating uses the cubic resampler.
        /// </summary>
        private static SKSamplingOptions ResolveSkiaBridgeSampling(double angle, double zoomX, double zoomY)
        {
            // Example: zooms 0.5 and 2 give minZoom 0.5, so mipmapped linear is chosen even though
            // the other axis enlarges.
            double minZoom = Math.Min(Math.Abs(zoomX), Math.Abs(zoomY));
            double maxZoom = Math.Max(Math.Abs(zoomX), Math.Abs(zoomY));
            // The 0.999 and 1.001 tolerances stop floating-point noise around a zoom of exactly 1
            // from switching the filter.
            if (minZoom < 0.999)
            {
                return new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
            }

            // IEEERemainder maps the angle into -45..45, so 0, 90, 180 and -270 count as upright
            // while 45 does not.
            bool upright = Math.Abs(Math.IEEERemainder(angle, 90.0)) < 0.01;
            if (upright && maxZoom < 1.001)
            {
                return new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
            }

            return SkiaBridgeCubicSampling;
        }

        /// <summary>
        /// The shapes Skia draws: bubbles ("Bubble:" paths), pen, square pen and airbrush
        /// polylines, lines, the rectangle and ellipse kinds, filled or not, and the dot a pen
        /// click without a drag leaves (an ellipse or square rectangle with the pen's tag).
        /// </summary>
        private static bool IsSkiaBridgeShape(Shape shape)
        {
            // A missing tag becomes the empty string, so without a tag only the
            // IsTransformableBoxShape test can admit a shape.
            string tag = shape.Tag?.ToString() ?? string.Empty;
            return shape switch
            {
                System.Windows.Shapes.Path => tag.StartsWith("Bubble:", StringComparison.Ordinal),
                Polyline => IsPenTag(tag),
                Line => tag == "Line",
                Rectangle or Ellipse => IsTransformableBoxShape(shape) || IsPenTag(tag),
                _ => false
            };
        }

        /// <summary>
        /// Draws one shape as WPF shows it on DrawingCanvas: at its canvas position, through its
        /// render transform, with its stroke, fill, width and blur. Opacity is applied to one layer
        /// holding the whole shape, as WPF does, so a fill and stroke that overlap are not doubled.
        /// </summary>
        private void DrawSkiaBridgeShape(SKCanvas canvas, Shape shape, double originX, double originY, double scaleX, double scaleY, double viewScale, bool forDocument)
        {
            // Hidden shapes and shapes whose opacity rounds to alpha 0 are skipped; Opacity 0.001
            // gives round(0.255) = 0.
            byte alpha = (byte)Math.Clamp((int)Math.Round(shape.Opacity * 255.0), 0, 255);
            if (shape.Visibility != Visibility.Visible || alpha == 0)
            {
                return;
            }

            double width = GetSkiaBridgeElementWidth(shape);
            double height = GetSkiaBridgeElementHeight(shape);
            // The WPF blur radius is turned into a Gaussian sigma of radius / 3; Radius 9 gives
            // sigma 3.
            double blurSigma = shape.Effect is System.Windows.Media.Effects.BlurEffect blur ? Math.Max(0, blur.Radius) / 3.0 : 0;

            // Shape space to workspace: the render transform about its origin, then the canvas
            // offset, then the view's scale and origin.
            Matrix matrix = Matrix.Identity;
            Transform? renderTransform = shape.RenderTransform;
            if (renderTransform != null && !renderTransform.Value.IsIdentity)
            {
                // RenderTransformOrigin is a fraction of the box: 0.5,0.5 on a 100x40 shape pivots
                // at (50,20).
                double pivotX = shape.RenderTransformOrigin.X * width;
                double pivotY = shape.RenderTransformOrigin.Y * height;
                matrix.Translate(-pivotX, -pivotY);
                matrix.Append(renderTransform.Value);
                matrix.Translate(pivotX, pivotY);
            }
            matrix.Translate(GetCanvasLeft(shape), GetCanvasTop(shape));
            matrix.Scale(scaleX, scaleY);
            matrix.Translate(originX, originY);

            // RestoreToCount in finally unwinds both the optional layer and the matrix, including
            // on the early return for bubbles.
            int saveCount = canvas.Save();
            try
            {
                using SKPaint? layerPaint = alpha < 255 ? new SKPaint { Color = new SKColor(0, 0, 0, alpha) } : null;
                if (layerPaint != null)
                {
                    // The layer is bounded by the shape's extent plus stroke, miter and blur, so a
                    // faded shape does not cost a layer the size of the whole surface.
                    Rect local = shape switch
                    {
                        Line line => new Rect(new Point(line.X1, line.Y1), new Point(line.X2, line.Y2)),
                        Polyline polyline when polyline.Points.Count > 0 => polyline.Points.Aggregate(new Rect(polyline.Points[0], polyline.Points[0]), Rect.Union),
                        _ => new Rect(0, 0, width, height)
                    };
                    // Example: stroke 4, miter limit 10, blur sigma 2 give a pad of 4 * 10 / 2 + 6
                    // + 2 = 28 units.
                    double pad = shape.StrokeThickness * Math.Max(1.0, shape.StrokeMiterLimit) / 2.0 + blurSigma * 3.0 + 2.0;
                    local.Inflate(pad, pad);
                    // Rect.Transform returns the axis-aligned box around the transformed rect, so
                    // the layer also covers rotated shapes.
                    Rect bounds = Rect.Transform(local, matrix);
                    canvas.SaveLayer(new SKRect((float)bounds.Left, (float)bounds.Top, (float)bounds.Right, (float)bounds.Bottom), layerPaint);
                }

                // Bubbles draw through their own routine with the raw view parameters. The matrix
                // below is not applied to them, but they still sit inside the opacity layer.
                if (shape is System.Windows.Shapes.Path bubble)
                {
                    DrawSkiaBridgeBubble(canvas, bubble, originX, originY, scaleX, scaleY, viewScale, forDocument);
                    return;
                }

                // WPF computes x' = x*M11 + y*M21 + OffsetX, so M21 fills the x-row skew slot of
                // the SKMatrix and M12 fills the y-row slot.
                var skMatrix = new SKMatrix(
                    (float)matrix.M11, (float)matrix.M21, (float)matrix.OffsetX,
                    (float)matrix.M12, (float)matrix.M22, (float)matrix.OffsetY,
                    0f, 0f, 1f);
                canvas.Concat(in skMatrix);

                using SKPath path = CreateSkiaBridgeShapePath(shape, width, height);
                using SKPaint? fillPaint = CreateSkiaBridgeFillPaint(shape);
                using SKPaint strokePaint = CreateSkiaBridgeStrokePaint(shape, 1.0);
                // The blur is given in shape units and follows the canvas scale, as the WPF
                // effect follows the zoom.
                using SKMaskFilter? blurFilter = blurSigma > 0.01 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)blurSigma) : null;
                if (fillPaint != null)
                {
                    fillPaint.MaskFilter = blurFilter;
                    canvas.DrawPath(path, fillPaint);
                }

                // The stroke is drawn after the fill so it sits on top. A transparent or
                // zero-width stroke draws nothing and is skipped.
                if (strokePaint.Color.Alpha > 0 && strokePaint.StrokeWidth > 0f)
                {
                    strokePaint.MaskFilter = blurFilter;
                    canvas.DrawPath(path, strokePaint);
                }
            }
            finally
            {
                canvas.RestoreToCount(saveCount);
            }
        }

        /// <summary>
        /// The shape's outline in its own coordinates. Rectangles and ellipses are inset by half
        /// the stroke width, as WPF fits them, so the stroke stays inside the element's box.
        /// </summary>
        private static SKPath CreateSkiaBridgeShapePath(Shape shape, double width, double height)
        {
            // Lines and polylines use the element's own point coordinates. A polyline with no
            // points, or any other shape type, yields an empty path.
            using var builder = new SKPathBuilder();
            switch (shape)
            {
                case Line line:
                    builder.MoveTo((float)line.X1, (float)line.Y1);
                    builder.LineTo((float)line.X2, (float)line.Y2);
                    break;

                case Polyline polyline:
                    for (int i = 0; i < polyline.Points.Count; i++)
                    {
                        var point = new SKPoint((float)polyline.Points[i].X, (float)polyline.Points[i].Y);
                        if (i == 0) builder.MoveTo(point);
                        else builder.LineTo(point);
                    }
                    break;

                case Rectangle or Ellipse:
                    // Example: a 100x40 box with stroke 4 gives the rect (2,2)-(98,38). Math.Max
                    // stops the rect from inverting when the stroke is wider than the box.
                    float inset = shape.Stroke == null ? 0f : (float)Math.Abs(shape.StrokeThickness) / 2f;
                    var rect = new SKRect(inset, inset, Math.Max(inset, (float)width - inset), Math.Max(inset, (float)height - inset));
                    if (shape is Rectangle rectangle)
                    {
                        // Negative corner radii are clamped to 0.
                        builder.AddRoundRect(rect, (float)Math.Max(0, rectangle.RadiusX), (float)Math.Max(0, rectangle.RadiusY), SKPathDirection.Clockwise);
                    }
                    else
                    {
                        builder.AddOval(rect, SKPathDirection.Clockwise);
                    }
                    break;
            }

            return builder.Detach();
        }

        /// <summary>
        /// A fill paint for the shape's solid fill, or null when it has no visible fill
        /// (transparent, missing or not a solid colour brush).
        /// </summary>
        private static SKPaint? CreateSkiaBridgeFillPaint(Shape shape)
        {
            if (!TryGetSkiaBridgeBrushColor(shape.Fill, out SKColor color))
            {
                return null;
            }

            return new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = color
            };
        }

        /// <summary>
        /// A stroke paint with the shape's colour, caps, join and miter limit, its width multiplied
        /// by scale. Without a visible stroke brush the colour is transparent, which callers skip.
        /// </summary>
        private static SKPaint CreateSkiaBridgeStrokePaint(Shape shape, double scale)
        {
            // The start cap sets both ends, and WPF caps without a Skia match become Round. The
            // miter limit is floored at 1.
            return new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = TryGetSkiaBridgeBrushColor(shape.Stroke, out SKColor color) ? color : SKColors.Transparent,
                StrokeWidth = (float)Math.Max(0, shape.StrokeThickness * scale),
                StrokeCap = shape.StrokeStartLineCap switch
                {
                    PenLineCap.Flat => SKStrokeCap.Butt,
                    PenLineCap.Square => SKStrokeCap.Square,
                    _ => SKStrokeCap.Round
                },
                StrokeJoin = shape.StrokeLineJoin switch
                {
                    PenLineJoin.Round => SKStrokeJoin.Round,
                    PenLineJoin.Bevel => SKStrokeJoin.Bevel,
                    _ => SKStrokeJoin.Miter
                },
                StrokeMiter = (float)Math.Max(1.0, shape.StrokeMiterLimit)
            };
        }

        /// <summary>
        /// The colour of a solid brush with the brush's own opacity folded into alpha. False for
        /// other brushes and for a fully transparent colour.
        /// </summary>
        private static bool TryGetSkiaBridgeBrushColor(Brush? brush, out SKColor color)
        {
            color = SKColors.Transparent;
            if (brush is not SolidColorBrush solid)
            {
                return false;
            }

            // Example: colour alpha 200 with brush Opacity 0.5 gives alpha 100.
            byte alpha = (byte)Math.Clamp((int)Math.Round(solid.Color.A * Math.Clamp(solid.Opacity, 0.0, 1.0)), 0, 255);
            if (alpha == 0)
            {
                return false;
            }

            color = new SKColor(solid.Color.R, solid.Color.G, solid.Color.B, alpha);
            return true;
        }

        /// <summary>
        /// One cached SVG raster of an image item; Key describes the file, colours and pixel size it
        /// was made for.
        /// </summary>
        private sealed class SvgRasterCacheEntry : IDisposable
        {
            public required string Key { get; init; }

            public required SKBitmap Bitmap { get; init; }

            /// <summary>
            /// Disposing an entry frees its bitmap; the cache calls this when an item's raster is
            /// replaced.
            /// </summary>
            public void Dispose() => Bitmap.Dispose();
        }

        /// <summary>
        /// One horizontal text line: its text, left x, baseline, advance width, and the top and
        /// bottom of its glyph ink, all relative to the text block's centre.
        /// </summary>
        private readonly record struct SkiaBridgeTextLineRun(string Text, float X, float Baseline, float LineWidth, float InkTop, float InkBottom)
        {
            /// <summary>
            /// Ink height of the line. For the fallback band at fontSize 20, InkTop is baseline -
            /// 14.4 and InkBottom is baseline + 3.6, giving 18.
            /// </summary>
            public float InkHeight => InkBottom - InkTop;
        }
    }
}
