/*
 * Renders text items and speech-bubble shapes from WPF elements onto a SkiaSharp canvas, using
 * coordinates centered on each element so rotation and flips pivot about its middle.
 * VisitSkiaBridgeTextRuns is the shared layout routine: it splits the text into horizontal lines
 * or vertical right-to-left columns and hands every run's text, left x, baseline y and width to a
 * visitor. Ink bounds and each drawing pass in DrawSkiaBridgeTextItem go through that visitor, so
 * they agree on placement. MeasureSkiaBridgeTextContent and GetSkiaBridgeTextGradientBounds repeat
 * the same spacing constants (1.25 line height, 1.08 glyph advance, 0.08 padding), so those must
 * change together. Bubbles are flattened WPF geometry, stretched to the element's on-screen size
 * and drawn after the same translate, rotate and scale sequence.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SkiaSharp;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Coordinates are relative to the text block's center, and y is a baseline. Horizontal lines
    /// stack downward 1.25×fontSize apart. Example: fontSize 20 with two lines gives lineHeight 25,
    /// a first baseline of -(2×25)/2 + 20 = -5 and a second of 20.
    /// </summary>
    private static void VisitSkiaBridgeTextRuns(
        TextItemStyle style,
        string source,
        SKFont font,
        SKPaint measurePaint,
        float fontSize,
        Action<string, float, float, float> visitor)
    {
        if (!style.Vertical)
        {
            // Only '\n' splits lines; callers in this file strip '\r' first. An empty source still
            // yields one empty line.
            var lines = source.Split('\n');
            float lineHeight = MathF.Max(1f, fontSize * 1.25f);
            float baseY = -(MathF.Max(1, lines.Length) * lineHeight) / 2f + fontSize;
            float maxWidth = 0f;
            // The first pass finds the widest line so left and right alignment can share the
            // block's common edges.
            foreach (string item in lines)
            {
                // An empty line is measured and emitted as a single space, so it still has a width
                // and still advances the baseline.
                string text = item.Length == 0 ? " " : item;
                maxWidth = MathF.Max(maxWidth, font.MeasureText(text, measurePaint));
            }

            foreach (string item in lines)
            {
                string text = item.Length == 0 ? " " : item;
                float lineWidth = font.MeasureText(text, measurePaint);
                // "左" puts the line's left edge at -maxWidth/2, "右" puts its right edge at
                // +maxWidth/2, and any other value centers it. Example: maxWidth 100 and lineWidth
                // 60 give -50, -10 and -30.
                float lineX = style.Alignment switch
                {
                    "左" => -maxWidth / 2f,
                    "右" => maxWidth / 2f - lineWidth,
                    _ => -lineWidth / 2f
                };
                visitor(text, lineX, baseY, lineWidth);
                baseY += lineHeight;
            }
            return;
        }

        // In vertical mode each source line becomes a column of single glyphs, and the first
        // column is placed rightmost.
        string[] columns = source.Split('\n');
        float cellWidth = fontSize;
        int maxColumnLength = 0;
        // The pre-pass takes cellWidth as the widest single glyph (at least fontSize) and counts
        // the visible glyphs per column. Tabs, ASCII spaces and ideographic spaces occupy no cell.
        foreach (string column in columns)
        {
            int count = 0;
            foreach (char item in column)
            {
                if (item is '\t' or ' ' or '　')
                {
                    continue;
                }

                string text = item.ToString();
                cellWidth = MathF.Max(cellWidth, font.MeasureText(text, measurePaint));
                count++;
            }
            maxColumnLength = Math.Max(maxColumnLength, count);
        }

        // Each glyph advances 1.08×fontSize downward. A column is 1.08×fontSize wide, or the
        // widest glyph plus 0.08×fontSize, whichever is larger.
        float glyphAdvance = MathF.Max(1f, fontSize * 1.08f);
        float columnWidth = MathF.Max(fontSize * 1.08f, cellWidth + fontSize * 0.08f);
        float columnsWidth = Math.Max(1, columns.Length) * columnWidth;
        float contentHeight = Math.Max(1, maxColumnLength) * glyphAdvance;
        for (int c = 0; c < columns.Length; c++)
        {
            // The column index is reversed so c = 0 sits at the right. Example: three columns of
            // width 20 give columnsWidth 60, so c = 0 is centered at -30 + 2.5×20 = 20 and c = 2
            // at -20.
            float x = -columnsWidth / 2f + (columns.Length - 1 - c + 0.5f) * columnWidth;
            // Every column starts at the same top, so shorter columns are top-aligned.
            float y = -contentHeight / 2f + fontSize;
            foreach (char item in columns[c])
            {
                if (item is '\t' or ' ' or '　')
                {
                    continue;
                }

                string text = item.ToString();
                float width = font.MeasureText(text, measurePaint);
                // Each glyph is centered horizontally on its column's center line.
                visitor(text, x - width / 2f, y, width);
                y += glyphAdvance;
            }
        }
    }

    /// <summary>
    /// Unions the real glyph ink rectangles of every run in the same centered space. If no run has
    /// measurable ink, or the union is thinner than 1 unit either way, the result is a fallbackSize
    /// rectangle centered on the origin.
    /// </summary>
    private static SKRect GetSkiaBridgeTextInkBounds(
        TextItemStyle style,
        string source,
        SKFont font,
        SKPaint measurePaint,
        float fontSize,
        SKSize fallbackSize)
    {
        bool hasBounds = false;
        float left = 0f;
        float top = 0f;
        float right = 0f;
        float bottom = 0f;

        VisitSkiaBridgeTextRuns(style, source, font, measurePaint, fontSize, (runText, x, baseline, _) =>
        {
            // Skia's glyph bounds describe the actual ink, including descenders and vertical overhangs.
            font.MeasureText(runText, out SKRect runBounds, measurePaint);
            // Runs with non-finite or empty ink, such as a line made only of a space, are skipped
            // so they cannot stretch the union.
            if (!float.IsFinite(runBounds.Left) || !float.IsFinite(runBounds.Top) ||
                !float.IsFinite(runBounds.Right) || !float.IsFinite(runBounds.Bottom)
                || runBounds.Width <= 0f || runBounds.Height <= 0f)
            {
                return;
            }

            // Skia reports bounds relative to the run origin, so they are shifted by the run's x
            // and baseline.
            float runLeft = runBounds.Left + x;
            float runTop = runBounds.Top + baseline;
            float runRight = runBounds.Right + x;
            float runBottom = runBounds.Bottom + baseline;

            // The first valid run seeds the union; starting from zeros would wrongly include the
            // origin.
            if (!hasBounds)
            {
                left = runLeft;
                top = runTop;
                right = runRight;
                bottom = runBottom;
                hasBounds = true;
                return;
            }

            left = Math.Min(left, runLeft);
            top = Math.Min(top, runTop);
            right = Math.Max(right, runRight);
            bottom = Math.Max(bottom, runBottom);
        });

        if (!hasBounds || right - left < 1f || bottom - top < 1f)
        {
            return new SKRect(
                -fallbackSize.Width / 2f,
                -fallbackSize.Height / 2f,
                fallbackSize.Width / 2f,
                fallbackSize.Height / 2f);
        }

        return new SKRect(left, top, right, bottom);
    }

    /// <summary>
    /// Returns the layout box, not the ink box: the widest line by the line count, or columns by
    /// the longest column. A blank family falls back to "Yu Gothic UI", and a null lookup falls
    /// back to the default typeface.
    /// </summary>
    private static SKSize MeasureSkiaBridgeTextContent(TextItemStyle style, string fontFamilySource, float fontSize)
    {
        var typeface = SKTypeface.FromFamilyName(
            string.IsNullOrWhiteSpace(fontFamilySource) ? "Yu Gothic UI" : fontFamilySource,
            GetSkiaBridgeFontStyle(style));
        // The font size is clamped to at least 1.
        using var measureFont = new SKFont(typeface ?? SKTypeface.Default, Math.Max(1f, fontSize));
        measureFont.Edging = style.AntiAlias ? SKFontEdging.Antialias : SKFontEdging.Alias;
        using var measurePaint = new SKPaint { IsAntialias = style.AntiAlias };

        // Blank text is measured as the same placeholder that drawing uses. Removing '\r' makes
        // CRLF text split the same way as LF text.
        string source = string.IsNullOrWhiteSpace(style.SourceText) ? "テキスト" : style.SourceText.Replace("\r", "");
        float width;
        float height;

        if (!style.Vertical)
        {
            string[] lines = source.Split('\n');
            float lineHeight = MathF.Max(1f, fontSize * 1.25f);
            width = 0f;
            foreach (string item in lines)
            {
                string line = item.Length == 0 ? " " : item;
                width = MathF.Max(width, measureFont.MeasureText(line, measurePaint));
            }
            height = MathF.Max(1, lines.Length) * lineHeight;
        }
        else
        {
            string[] columns = source.Split('\n');
            float cellWidth = fontSize;
            int maxColumnLength = 0;
            foreach (string column in columns)
            {
                int count = 0;
                foreach (char item in column)
                {
                    if (item is '\t' or ' ' or '　')
                    {
                        continue;
                    }

                    cellWidth = MathF.Max(cellWidth, measureFont.MeasureText(item.ToString(), measurePaint));
                    count++;
                }
                maxColumnLength = Math.Max(maxColumnLength, count);
            }

            // These formulas match the vertical layout in VisitSkiaBridgeTextRuns, so the measured
            // size fits what is drawn.
            float glyphAdvance = MathF.Max(1f, fontSize * 1.08f);
            float columnWidth = MathF.Max(fontSize * 1.08f, cellWidth + fontSize * 0.08f);
            width = MathF.Max(1, columns.Length) * columnWidth;
            height = MathF.Max(1, maxColumnLength) * glyphAdvance;
        }

        // Only a typeface created here is disposed; when the default typeface is used, this
        // variable is null and nothing is released.
        typeface?.Dispose();
        // Both sides are at least 12. For example, one narrow glyph measuring 8 wide reports a
        // width of 12.
        return new SKSize(Math.Max(12f, width), Math.Max(12f, height));
    }

    /// <summary>
    /// Draws one run as shadow, then outline, then fill, so the fill ends up on top. A null paint
    /// skips its pass, and the shadow is offset by shadowX and shadowY. Left alignment is used
    /// because x is already the run's left edge.
    /// </summary>
    private static void DrawSkiaBridgeTextRun(
        SKCanvas canvas,
        string text,
        float x,
        float y,
        SKFont font,
        SKPaint? shadowPaint,
        SKPaint? outlinePaint,
        SKPaint fillPaint,
        float shadowX,
        float shadowY)
    {
        if (shadowPaint is not null)
        {
            canvas.DrawText(text, x + shadowX, y + shadowY, SKTextAlign.Left, font, shadowPaint);
        }

        if (outlinePaint is not null)
        {
            canvas.DrawText(text, x, y, SKTextAlign.Left, font, outlinePaint);
        }

        canvas.DrawText(text, x, y, SKTextAlign.Left, font, fillPaint);
    }

    /// <summary>
    /// Gives the vertical span from the font's top metric above the first baseline to its bottom
    /// metric below the last one. Example: fontSize 20 with two horizontal lines gives baselines -5
    /// and 20; with Top -18 and Bottom 5 the span is -23 to 25.
    /// </summary>
    private static (float Top, float Bottom) GetSkiaBridgeTextGradientBounds(
        TextItemStyle style,
        SKFont font,
        float fontSize)
    {
        string source = string.IsNullOrWhiteSpace(style.SourceText) ? "テキスト" : style.SourceText.Replace("\r", "");
        SKFontMetrics metrics = font.Metrics;
        // Non-finite metrics fall back to -fontSize above the baseline and 0.2×fontSize below it.
        float localTop = float.IsFinite(metrics.Top) ? metrics.Top : -fontSize;
        float localBottom = float.IsFinite(metrics.Bottom) ? metrics.Bottom : fontSize * 0.2f;
        float contentTop;
        float contentBottom;

        if (!style.Vertical)
        {
            string[] lines = source.Split('\n');
            int lineCount = Math.Max(1, lines.Length);
            float lineHeight = MathF.Max(1f, fontSize * 1.25f);
            // The first baseline uses the same formula as the horizontal layout.
            contentTop = -(lineCount * lineHeight) / 2f + fontSize;
            contentBottom = contentTop + ((lineCount - 1) * lineHeight);
        }
        else
        {
            string[] columns = source.Split('\n');
            int maxColumnLength = 0;
            foreach (string column in columns)
            {
                int count = 0;
                foreach (char item in column)
                {
                    if (item is '\t' or ' ' or '　')
                    {
                        continue;
                    }

                    count++;
                }
                maxColumnLength = Math.Max(maxColumnLength, count);
            }

            // At least one glyph is assumed, so empty vertical text still spans one cell.
            maxColumnLength = Math.Max(1, maxColumnLength);
            float glyphAdvance = MathF.Max(1f, fontSize * 1.08f);
            contentTop = -(maxColumnLength * glyphAdvance) / 2f + fontSize;
            contentBottom = contentTop + ((maxColumnLength - 1) * glyphAdvance);
        }

        float gradientTop = contentTop + localTop;
        float gradientBottom = contentBottom + localBottom;
        // A non-finite span, or one under 1 unit, falls back to ±fontSize/2 around the origin.
        if (!float.IsFinite(gradientTop) || !float.IsFinite(gradientBottom)
            || gradientBottom - gradientTop < 1f)
        {
            gradientTop = -fontSize / 2f;
            gradientBottom = fontSize / 2f;
        }

        return (gradientTop, gradientBottom);
    }

    /// <summary>
    /// Draws one text Grid and returns early when it holds no TextBlock named "TextContent". Its
    /// center maps as origin + (left + width/2) × scale; for example, originX 10, left 100, width
    /// 50 and scaleX 2 give cx 260.
    /// </summary>
    private void DrawSkiaBridgeTextItem(
        SKCanvas canvas,
        Grid item,
        double originX,
        double originY,
        double scaleX,
        double scaleY,
        float dpiScale,
        bool forDocument)
    {
        var style = GetTextItemStyle(item);
        var textBlock = FindDescendant<TextBlock>(item, "TextContent");
        if (textBlock is null)
        {
            return;
        }

        double width = GetSkiaBridgeElementWidth(item);
        double height = GetSkiaBridgeElementHeight(item);
        double left = GetCanvasLeft(item);
        double top = GetCanvasTop(item);
        double angle = GetElementAngle(item);
        float fontSize = (float)Math.Max(1d, textBlock.FontSize);
        float cx = (float)(originX + (left + width / 2d) * scaleX);
        float cy = (float)(originY + (top + height / 2d) * scaleY);
        // One uniform factor is used: the average of the absolute axis scales, kept above zero.
        float scale = (float)Math.Max(0.0001, (Math.Abs(scaleX) + Math.Abs(scaleY)) * 0.5);
        // The TextBlock's own font family wins over the style's when it is set.
        string fontFamilySource = string.IsNullOrWhiteSpace(textBlock.FontFamily?.Source)
            ? style.FontFamilySource
            : textBlock.FontFamily.Source;
        var typeface = SKTypeface.FromFamilyName(fontFamilySource, GetSkiaBridgeFontStyle(style));
        using var font = new SKFont(typeface ?? SKTypeface.Default, fontSize);
        font.Edging = style.AntiAlias ? SKFontEdging.Antialias : SKFontEdging.Alias;
        // Style opacity and element opacity multiply and are clamped to 0..1, and every paint
        // below derives its alpha from the result.
        double opacity = Math.Clamp(style.Opacity * item.Opacity, 0d, 1d);
        // A brush that is not a solid color falls back to a fixed dark fill.
        string fillColor = textBlock.Foreground is SolidColorBrush solid
            ? solid.Color.ToString()
            : "#111111";
        // Only used as the fallback size for the ink bounds in gradient mode.
        SKSize contentSize = MeasureSkiaBridgeTextContent(style, fontFamilySource, fontSize);

        using SKPaint fillPaint = new()
        {
            IsAntialias = style.AntiAlias,
            Style = SKPaintStyle.Fill,
            Color = ParseSkiaBridgeTextColor(fillColor, opacity)
        };
        SKShader? rainbowShader = null;

        SKPaint? outlinePaint = null;
        if (style.OutlineEnabled && style.OutlineThickness > 0d)
        {
            // The stroke is twice the thickness because it straddles the glyph edge and the later
            // fill covers its inner half.
            outlinePaint = new SKPaint
            {
                IsAntialias = style.AntiAlias,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)Math.Max(0.5, style.OutlineThickness * 2d),
                StrokeJoin = SKStrokeJoin.Round,
                Color = ParseSkiaBridgeTextColor(style.OutlineColor, opacity)
            };
        }

        SKPaint? shadowPaint = null;
        SKMaskFilter? shadowMaskFilter = null;
        if (style.ShadowEnabled && style.ShadowOpacity > 0d)
        {
            // Shadow alpha is item opacity times the shadow's own opacity, clamped to 0..1.
            double shadowOpacity = opacity * Math.Clamp(style.ShadowOpacity, 0d, 1d);
            shadowPaint = new SKPaint
            {
                IsAntialias = style.AntiAlias,
                Style = SKPaintStyle.Fill,
                Color = ParseSkiaBridgeTextColor(style.ShadowColor, shadowOpacity)
            };
            // Blur is added only above 0.01, with sigma equal to 0.55×ShadowBlur.
            if (style.ShadowBlur > 0.01d)
            {
                float sigma = (float)Math.Max(0.01d, style.ShadowBlur * 0.55d);
                shadowMaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma);
                shadowPaint.MaskFilter = shadowMaskFilter;
            }
        }

        using SKPaint underlinePaint = new()
        {
            IsAntialias = style.AntiAlias,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1f, fontSize / 18f),
            StrokeCap = SKStrokeCap.Round,
            Color = ParseSkiaBridgeTextColor(fillColor, opacity)
        };

        // The finally block releases the optional paints, filter, shader and typeface even if
        // drawing throws; the font and the two always-created paints are freed by using.
        try
        {
            // Layout coordinates are centered, so translating to the item center lets rotation and
            // the negative scale used for flips pivot about the middle.
            canvas.Save();
            canvas.Translate(cx, cy);
            canvas.RotateDegrees((float)angle);
            canvas.Scale(
                scale * (GetGenericObjectFlipX(item) ? -1.0f : 1.0f),
                scale * (GetGenericObjectFlipY(item) ? -1.0f : 1.0f));
            string source = string.IsNullOrWhiteSpace(style.SourceText) ? "テキスト" : style.SourceText.Replace("\r", "");
            // "単色" selects a plain fill; any other fill mode takes the gradient branch.
            if (style.FillMode.Equals("単色", StringComparison.Ordinal))
            {
                VisitSkiaBridgeTextRuns(
                    style,
                    source,
                    font,
                    fillPaint,
                    fontSize,
                    (runText, x, baseline, lineWidth) =>
                    {
                        // Each run draws shadow, outline and fill together. The shadow offset is
                        // in layout units and is scaled by the canvas transform.
                        if (shadowPaint is not null)
                        {
                            canvas.DrawText(
                                runText,
                                x + (float)style.ShadowX,
                                baseline + (float)style.ShadowY,
                                SKTextAlign.Left,
                                font,
                                shadowPaint);
                        }

                        if (outlinePaint is not null)
                        {
                            canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, outlinePaint);
                        }

                        canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, fillPaint);
                        if (style.Underline)
                        {
                            // The underline sits 0.06×fontSize below the baseline (at least 1) and
                            // spans the run. In vertical mode each glyph is its own run, so each
                            // gets its own short line.
                            float underlineY = baseline + MathF.Max(1f, fontSize * 0.06f);
                            canvas.DrawLine(x, underlineY, x + lineWidth, underlineY, underlinePaint);
                        }
                    });
            }
            else
            {
                // Shadows and outlines for all runs are drawn first, so the later gradient fill
                // lies above every outline, even where runs overlap.
                VisitSkiaBridgeTextRuns(
                    style,
                    source,
                    font,
                    fillPaint,
                    fontSize,
                    (runText, x, baseline, _) =>
                    {
                        if (shadowPaint is not null)
                        {
                            canvas.DrawText(
                                runText,
                                x + (float)style.ShadowX,
                                baseline + (float)style.ShadowY,
                                SKTextAlign.Left,
                                font,
                                shadowPaint);
                        }

                        if (outlinePaint is not null)
                        {
                            canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, outlinePaint);
                        }
                    });

                BuildSkiaBridgeTextSoftGradient(style, opacity, out SKColor[] bandColors, out float[] bandStops);
                // contentSize is passed as the fallback box in case no glyph has measurable ink.
                SKRect inkBounds = GetSkiaBridgeTextInkBounds(style, source, font, fillPaint, fontSize, contentSize);
                SKPoint bandDirection = GetSkiaBridgeTextBandDirection(style.RainbowDirection);
                bool drewHorizontalLineBands = false;
                // Special case: multi-line horizontal text with a purely vertical band, that is,
                // |X| < 0.001 and |Y| > 0.999.
                if (!style.Vertical && source.Contains('\n')
                    && MathF.Abs(bandDirection.X) < 0.001f
                    && MathF.Abs(bandDirection.Y) > 0.999f)
                {
                    // Multi-line horizontal text must share one global top-to-bottom band rather than
                    // each line restarting its own two-color gradient at its own overhang bounds.
                    var lineRuns = BuildSkiaBridgeHorizontalLineRuns(style, source, font, fillPaint, fontSize)
                        .Where(run => !string.IsNullOrWhiteSpace(run.Text) && run.InkHeight > 0.5f)
                        .ToList();
                    // At least two inked lines must remain; otherwise the general gradient below
                    // is used.
                    if (lineRuns.Count > 1)
                    {
                        // Lines are ordered along the band: top-first for a downward band,
                        // bottom-first by ink bottom for an upward one.
                        var orderedLineRuns = (bandDirection.Y >= 0f
                                ? lineRuns.OrderBy(run => run.InkTop)
                                : lineRuns.OrderByDescending(run => run.InkBottom))
                            .ToList();
                        // Each line takes a slice of the gradient proportional to its ink height.
                        // Example: ink heights 30 and 10 give slices 0..0.75 and 0.75..1.
                        float totalInkHeight = orderedLineRuns.Sum(run => MathF.Max(1f, run.InkHeight));
                        float runningHeight = 0f;
                        foreach (var run in orderedLineRuns)
                        {
                            float runHeight = MathF.Max(1f, run.InkHeight);
                            float segmentStart = runningHeight / totalInkHeight;
                            float segmentEnd = (runningHeight + runHeight) / totalInkHeight;
                            runningHeight += runHeight;
                            BuildSkiaBridgeGradientSegment(
                                bandColors,
                                bandStops,
                                segmentStart,
                                segmentEnd,
                                out SKColor[] lineBandColors,
                                out float[] lineBandStops);
                            // The line's shader spans only its own ink, so its slice of colors
                            // stretches over its glyphs; the endpoints swap for an upward band.
                            var lineStart = new SKPoint(
                                0f,
                                bandDirection.Y >= 0f ? run.InkTop : run.InkBottom);
                            var lineEnd = new SKPoint(
                                0f,
                                bandDirection.Y >= 0f ? run.InkBottom : run.InkTop);
                            // The shader is disposed at the end of each iteration. The paints'
                            // shaders are cleared after the loop, so neither keeps a disposed
                            // shader.
                            using var lineShader = SKShader.CreateLinearGradient(
                                lineStart,
                                lineEnd,
                                lineBandColors,
                                lineBandStops,
                                SKShaderTileMode.Clamp);
                            fillPaint.Shader = lineShader;
                            underlinePaint.Shader = lineShader;
                            canvas.DrawText(run.Text, run.X, run.Baseline, SKTextAlign.Left, font, fillPaint);
                            if (style.Underline)
                            {
                                float underlineY = run.Baseline + MathF.Max(1f, fontSize * 0.06f);
                                canvas.DrawLine(
                                    run.X,
                                    underlineY,
                                    run.X + run.LineWidth,
                                    underlineY,
                                    underlinePaint);
                            }
                        }
                        fillPaint.Shader = null;
                        underlinePaint.Shader = null;
                        drewHorizontalLineBands = true;
                    }
                }

                if (!drewHorizontalLineBands)
                {
                    // The ink box corners are projected onto the band direction to find the text's
                    // extent along it.
                    var edgePoints = new[]
                    {
                        new SKPoint(inkBounds.Left, inkBounds.Top),
                        new SKPoint(inkBounds.Right, inkBounds.Top),
                        new SKPoint(inkBounds.Right, inkBounds.Bottom),
                        new SKPoint(inkBounds.Left, inkBounds.Bottom)
                    };
                    float projectedMin = float.MaxValue;
                    float projectedMax = float.MinValue;
                    foreach (var edgePoint in edgePoints)
                    {
                        float projection = edgePoint.X * bandDirection.X + edgePoint.Y * bandDirection.Y;
                        projectedMin = Math.Min(projectedMin, projection);
                        projectedMax = Math.Max(projectedMax, projection);
                    }
                    // Example: direction (0,1) with ink from -20 to 10 gives a range of 30, an
                    // inset of 0.025×30 = 0.75, and gradient ends at -19.25 and 9.25.
                    float projectedRange = Math.Max(1f, projectedMax - projectedMin);
                    // Keep the saved 0..1 ratios inside the complete glyph ink. Diagonal rainbow
                    // needs a larger inset: taking only the extreme edge vertices can still miss
                    // a wide-but-short kanji cap, which then renders as one red-to-blue sweep.
                    float gradientInset = MathF.Abs(bandDirection.X) > 0.01f &&
                                          MathF.Abs(bandDirection.Y) > 0.01f
                        ? 0.075f
                        : 0.025f;
                    float inset = projectedRange * gradientInset;
                    float firstProjection = projectedMin + inset;
                    float lastProjection = projectedMax - inset;
                    // If the insets leave less than 1 unit, the full projected range is used
                    // instead.
                    if (lastProjection - firstProjection < 1f)
                    {
                        firstProjection = projectedMin;
                        lastProjection = projectedMax;
                    }
                    // The endpoints are the direction vector scaled by the two projections, so the
                    // colors vary only along the band direction.
                    var gradientStart = new SKPoint(
                        bandDirection.X * firstProjection,
                        bandDirection.Y * firstProjection);
                    var gradientEnd = new SKPoint(
                        bandDirection.X * lastProjection,
                        bandDirection.Y * lastProjection);
                    // Kept in a variable so the finally block can dispose it.
                    rainbowShader = SKShader.CreateLinearGradient(
                        gradientStart,
                        gradientEnd,
                        bandColors,
                        bandStops,
                        SKShaderTileMode.Clamp);
                    fillPaint.Shader = rainbowShader;
                    underlinePaint.Shader = rainbowShader;
                    // The fill pass shares one shader with the underline, so an underline takes
                    // the gradient color at its own position.
                    VisitSkiaBridgeTextRuns(
                        style,
                        source,
                        font,
                        fillPaint,
                        fontSize,
                        (runText, x, baseline, lineWidth) =>
                        {
                            canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, fillPaint);
                            if (style.Underline)
                            {
                                float underlineY = baseline + MathF.Max(1f, fontSize * 0.06f);
                                canvas.DrawLine(x, underlineY, x + lineWidth, underlineY, underlinePaint);
                            }
                        });
                }
            }
            canvas.Restore();
        }
        finally
        {
            shadowMaskFilter?.Dispose();
            shadowPaint?.Dispose();
            outlinePaint?.Dispose();
            rainbowShader?.Dispose();
            typeface?.Dispose();
        }
    }

    /// <summary>
    /// Positions the bubble's center the same way as text. The path is built at absolute screen
    /// size (|width×scaleX|), so the canvas scale applies only the unit factors from
    /// GetBubbleTransformState.
    /// </summary>
    private void DrawSkiaBridgeBubble(
        SKCanvas canvas,
        Path bubble,
        double originX,
        double originY,
        double scaleX,
        double scaleY,
        double uniformScale,
        bool forDocument)
    {
        double width = GetSkiaBridgeElementWidth(bubble);
        double height = GetSkiaBridgeElementHeight(bubble);
        double left = GetCanvasLeft(bubble);
        double top = GetCanvasTop(bubble);
        double rotation, scaleXUnit, scaleYUnit;
        GetBubbleTransformState(
            bubble,
            out rotation,
            out scaleXUnit,
            out scaleYUnit);

        float cx = (float)(originX + (left + width / 2d) * scaleX);
        float cy = (float)(originY + (top + height / 2d) * scaleY);
        float screenWidth = (float)Math.Abs(width * scaleX);
        float screenHeight = (float)Math.Abs(height * scaleY);
        using SKPath path = CreateSkiaBridgeBubblePath(bubble, screenWidth, screenHeight);
        if (path.IsEmpty)
        {
            return;
        }

        canvas.Save();
        canvas.Translate(cx, cy);
        canvas.RotateDegrees((float)rotation);
        canvas.Scale((float)scaleXUnit, (float)scaleYUnit);
        using SKPaint? fillPaint = CreateSkiaBridgeFillPaint(bubble);
        using SKPaint strokePaint = CreateSkiaBridgeStrokePaint(bubble, uniformScale);
        // A null fill paint means the bubble gets an outline only.
        if (fillPaint is not null)
        {
            canvas.DrawPath(path, fillPaint);
        }

        // The stroke is drawn only when it has visible alpha and a positive width.
        if (strokePaint.Color.Alpha > 0 && strokePaint.StrokeWidth > 0f)
        {
            canvas.DrawPath(path, strokePaint);
        }

        canvas.Restore();
    }

    /// <summary>
    /// Flattens the WPF geometry to straight segments at a 0.12 absolute tolerance. It maps every
    /// point into a screenWidth×screenHeight box centered on the origin, stretching the geometry's
    /// bounds to fill that box. Non-geometry data, or bounds of 0.0001 or less on either side,
    /// return an empty path, which the caller skips.
    /// </summary>
    private static SKPath CreateSkiaBridgeBubblePath(Path bubble, float screenWidth, float screenHeight)
    {
        using var builder = new SKPathBuilder();
        builder.FillType = SKPathFillType.Winding;
        if (bubble.Data is not Geometry geometry)
        {
            return builder.Detach();
        }

        PathGeometry flat = geometry.GetFlattenedPathGeometry(0.12, ToleranceType.Absolute);
        Rect bounds = flat.Bounds;
        if (bounds.Width <= 0.0001 || bounds.Height <= 0.0001)
        {
            return builder.Detach();
        }

        foreach (PathFigure figure in flat.Figures)
        {
            // Each figure starts a new contour at its mapped start point, and its line and
            // polyline points are appended in order.
            SKPoint start = MapBubbleGeometryPoint(figure.StartPoint, bounds, screenWidth, screenHeight);
            builder.MoveTo(start);
            foreach (PathSegment segment in figure.Segments)
            {
                if (segment is LineSegment line)
                {
                    builder.LineTo(MapBubbleGeometryPoint(line.Point, bounds, screenWidth, screenHeight));
                    continue;
                }

                if (segment is PolyLineSegment polyline)
                {
                    foreach (Point loopPoint in polyline.Points)
                    {
                        builder.LineTo(MapBubbleGeometryPoint(loopPoint, bounds, screenWidth, screenHeight));
                    }
                }
            }

            // Closing the figure makes the stroke join back at the start point instead of leaving
            // an open end.
            if (figure.IsClosed)
            {
                builder.Close();
            }
        }

        return builder.Detach();
    }

    /// <summary>
    /// Normalizes the point within bounds, scales it to the screen size and shifts it by half.
    /// Example: bounds left 10 and width 40 with a screen width of 200 map x = 10, 30 and 50 to
    /// -100, 0 and 100; a degenerate axis maps to 0.
    /// </summary>
    private static SKPoint MapBubbleGeometryPoint(Point point, Rect bounds, float screenWidth, float screenHeight)
    {
        float x = bounds.Width > 0.0001
            ? (float)((point.X - bounds.Left) / bounds.Width * screenWidth - screenWidth / 2f)
            : 0f;
        float y = bounds.Height > 0.0001
            ? (float)((point.Y - bounds.Top) / bounds.Height * screenHeight - screenHeight / 2f)
            : 0f;
        return new SKPoint(x, y);
    }
}
