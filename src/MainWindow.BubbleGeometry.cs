/*
 * Builds the outlines of speech bubbles drawn on the WPF canvas, and sizes them while the user
 * drags one out. CreateBubbleGeometry with a size is the main entry point. For types the template
 * check accepts, it loads and unions the ellipse and path elements of a packaged SVG and caches
 * the frozen result; if reading or parsing fails, it falls back to shapes built in code. Built-in
 * conversation shapes join a body (rectangle, rounded rectangle or ellipse) with one tail figure,
 * laid out in a space whose shorter side measures 100. BeginBubble must run before
 * UpdateBubblePreview, because the preview relies on the dragStart and previewElement it sets.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Svg.Skia;
using Path = System.Windows.Shapes.Path;
using WinForms = System.Windows.Forms;

namespace Rectalog;

public partial class MainWindow : Window {
    /// <summary>
    /// Parses one SVG attribute value with the invariant culture and NumberStyles.Float, so "12.5"
    /// reads as 12.5 and "1e2" as 100. A value such as "1,5", or a missing attribute arriving as
    /// null, throws InvalidDataException. CreateBubbleGeometry catches that exception type, so a
    /// bad template number ends in the built-in fallback rather than a crash.
    /// </summary>
    private static double ParseSvgNumber(string value) {
        if (string.IsNullOrWhiteSpace(value) ||
            !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) {
            throw new InvalidDataException($"SVGの数値を読み取れません: {value}");
        }

        return parsed;
    }

    /// <summary>
    /// Returns the union of every ellipse and path in the bubble's SVG template as one frozen
    /// geometry in the template's own coordinates; no size is involved. A type that passes the
    /// template check but is not one of the four mapped names throws InvalidOperationException,
    /// which CreateBubbleGeometry does not catch. Only successful loads are cached, so a missing or
    /// broken file is reopened, and fails again, on every call.
    /// </summary>
    private static Geometry LoadBubbleSvgTemplateGeometry(string type, string tail) {
        if (!UsesSvgBubbleTemplate(type)) {
            throw new InvalidOperationException($"SVGテンプレート未対応の吹き出し種類です: {type}");
        }

        string tailSuffix = BubbleTailToSvgSuffix(tail);
        bool hasTailVariants = BubbleHasTailVariants(type);
        // Types with tail variants get one cache entry per tail ("type:suffix"). Other types share
        // a single entry whatever tail is asked for, which matches the single file name chosen for
        // them below.
        string cacheKey = hasTailVariants ? $"{type}:{tailSuffix}" : type;
        if (BubbleSvgGeometryCache.TryGetValue(cacheKey, out Geometry cached)) {
            return cached;
        }

        string baseName = type switch {
            "Oval" => "conversation-oval",
            "Rounded" => "conversation-rounded",
            "Cloud" => "thought-cloud",
            "Design01" => "design-bubble-01",
            _ => throw new InvalidOperationException($"SVGテンプレート未対応の吹き出し種類です: {type}"),
        };
        // The file name is the base name, plus "-suffix" when the type has tail variants. The same
        // type and tail therefore always resolve to the same resource and the same cache key.
        string fileName = hasTailVariants ? $"{baseName}-{tailSuffix}.svg" : $"{baseName}.svg";

        // The template is read from the application's packaged resources under Assets/Bubbles. A
        // missing one can surface as a null result, handled next, or as an IOException from this
        // call; both reach the fallback in CreateBubbleGeometry.
        StreamResourceInfo info = Application.GetResourceStream(
            new Uri($"pack://application:,,,/Assets/Bubbles/{fileName}", UriKind.Absolute));
        if (info is null) {
            throw new FileNotFoundException($"SVG吹き出しテンプレートが見つかりません: {fileName}");
        }

        System.Xml.Linq.XDocument document;
        // The resource stream is disposed once XDocument.Load has read it; afterwards only the
        // in-memory document is used.
        using (info.Stream) {
            document = System.Xml.Linq.XDocument.Load(info.Stream);
        }

        System.Xml.Linq.XElement root = document.Root
            ?? throw new InvalidDataException($"SVGのルート要素がありません: {fileName}");
        // Element names are matched in the root's own namespace, so templates that declare the SVG
        // namespace and templates with no namespace both match. Elements in any other namespace
        // are skipped.
        System.Xml.Linq.XNamespace ns = root.Name.Namespace;
        Geometry combined = null;

        // Descendants also walks into nested groups, but only the geometry attributes are read.
        // Transform, style and fill attributes play no part in the result.
        foreach (System.Xml.Linq.XElement element in root.Descendants()) {
            Geometry geometry = null;
            // An ellipse needs all four of cx, cy, rx and ry. One missing or unparsable value
            // throws and abandons the whole template.
            if (element.Name == ns + "ellipse") {
                double cx = ParseSvgNumber(element.Attribute("cx")?.Value);
                double cy = ParseSvgNumber(element.Attribute("cy")?.Value);
                double rx = ParseSvgNumber(element.Attribute("rx")?.Value);
                double ry = ParseSvgNumber(element.Attribute("ry")?.Value);
                geometry = new EllipseGeometry(new Point(cx, cy), rx, ry);
            } else if (element.Name == ns + "path") {
                // A path with an empty or blank d attribute is skipped rather than failing. An
                // invalid d string makes Geometry.Parse throw.
                string data = element.Attribute("d")?.Value;
                if (!string.IsNullOrWhiteSpace(data)) {
                    geometry = Geometry.Parse(data);
                }
            }

            // Each shape found is unioned into the running result, so overlapping pieces merge
            // into one outline with no inner edges.
            if (geometry is not null) {
                combined = combined is null
                    ? geometry
                    : Geometry.Combine(
                        combined,
                        geometry,
                        GeometryCombineMode.Union,
                        null);
            }
        }

        // A template with no usable ellipse or path counts as unreadable data, which also leads to
        // the fallback.
        if (combined is null) {
            throw new InvalidDataException($"SVGから吹き出し形状を読み込めませんでした: {fileName}");
        }

        // Freezing makes the shared cached instance read-only, so no caller can alter the geometry
        // another bubble is using.
        combined.Freeze();
        BubbleSvgGeometryCache[cacheKey] = combined;
        return combined;
    }

    /// <summary>
    /// Gives the width over height of the bubble's outline; SVG template bubbles are locked to this
    /// ratio when drawn. For example, bounds of 120 by 80 give 1.5. An empty or degenerate outline
    /// gives 1, so the division in ConstrainSvgBubbleSize never sees zero.
    /// </summary>
    private static double GetSvgBubbleAspectRatio(string type, string tail) {
        // Read through CreateBubbleGeometry so a missing or unreadable template falls back to
        // the built-in shape here too.
        Rect bounds = CreateBubbleGeometry(type, tail, 100, 100).Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) {
            return 1;
        }

        return bounds.Width / bounds.Height;
    }

    /// <summary>
    /// Grows the requested box along one axis so it matches the template's aspect ratio, and never
    /// shrinks either side. With ratio 1.5, a 300 by 100 request keeps width 300 and becomes 200
    /// tall, while a 120 by 200 request keeps height 200 and becomes 300 wide. Non-template types
    /// keep the requested size once the minimum is applied.
    /// </summary>
    private static void ConstrainSvgBubbleSize(
        string type,
        string tail,
        double requestedWidth,
        double requestedHeight,
        out double width,
        out double height) {
        // Both sides are first raised to at least BaseRotateHandleSize, so even a 1-pixel drag
        // yields a bubble at least that size in each direction.
        requestedWidth = Math.Max(BaseRotateHandleSize, requestedWidth);
        requestedHeight = Math.Max(BaseRotateHandleSize, requestedHeight);

        if (!UsesSvgBubbleTemplate(type)) {
            width = requestedWidth;
            height = requestedHeight;
            return;
        }

        double ratio = GetSvgBubbleAspectRatio(type, tail);
        // The side that is already long enough for the ratio drives the size, and the other side
        // is derived from it. The result therefore covers the requested box in both directions.
        if (requestedWidth >= requestedHeight * ratio) {
            width = requestedWidth;
            height = width / ratio;
        } else {
            height = requestedHeight;
            width = height * ratio;
        }
    }

    /// <summary>
    /// Starts a bubble drag at point: it records the anchor, captures the mouse and adds a 1 by 1
    /// preview element that UpdateBubblePreview later resizes. A pending SVG bitmap that has a
    /// source path takes precedence over the regular bubble settings.
    /// </summary>
    private void BeginBubble(Point point) {
        isDrawing = true;
        dragStart = point;

        // Capturing the mouse keeps move and release events coming to the canvas if the pointer
        // leaves it mid-drag.
        InteractionCanvas.CaptureMouse();
        if (pendingSvgBubbleBitmap is not null &&
            !string.IsNullOrWhiteSpace(pendingSvgBubbleSourcePath)) {
            // The SVG material preview is created as an image item and then shrunk to 1 by 1, so
            // it starts as a point at the press position and grows with the drag.
            Grid svgPreview = CreateImageItem(pendingSvgBubbleBitmap, 20, 20);
            svgPreview.Width = 1;
            svgPreview.Height = 1;
            AddSvgAxisStretchHandles(svgPreview);
            SetSvgMaterialMetadata(
                svgPreview,
                pendingSvgBubbleSourcePath,
                pendingSvgBubbleFillColor,
                pendingSvgBubbleFrameColor,
                pendingSvgBubbleShadowColor,
                pendingSvgBubbleShadowEnabled);
            Canvas.SetLeft(svgPreview, point.X);
            Canvas.SetTop(svgPreview, point.Y);
            DrawingCanvas.Children.Add(svgPreview);
            previewElement = svgPreview;
            RequestSkiaBridgeRedraw();
            return;
        }

        // The regular preview is a Path with Stretch.Fill, so geometry in its own coordinates is
        // scaled to the path's Width and Height. Its Tag records "Bubble:type:tail" (for example
        // "Bubble:Oval:BottomRight"), which UpdateBubblePreview splits on ':' to rebuild the shape
        // with the same settings.
        Path path = new Path {
            Width = 1,
            Height = 1,
            Stretch = Stretch.Fill,
            Stroke = BrushFromHex(bubbleStrokeColorHex),
            StrokeThickness = GetBubbleStrokeWidth(),
            Fill = BrushFromHex(bubbleFillColorHex),
            Data = CreateBubbleGeometry(
                GetBubbleType(),
                GetBubbleTail(),
                1,
                1),
            Tag = $"Bubble:{GetBubbleType()}:{GetBubbleTail()}"
        };
        // Rotation and scale are applied here as well as on every update, so the very first
        // preview frame already carries them.
        ApplyBubbleTransform(path, bubbleRotationAngle, bubbleScaleX, bubbleScaleY);

        Canvas.SetLeft(path, point.X);
        Canvas.SetTop(path, point.Y);
        DrawingCanvas.Children.Add(path);
        previewElement = path;
    }

    /// <summary>
    /// Resizes the preview to span from dragStart to current in whichever direction the pointer
    /// moved. Starting at (100,100) and moving to (40,130) gives dx -60 and dy 30, so the box is 60
    /// by 30 with its left edge at 40 and its top at 100. Each side is at least 1.
    /// </summary>
    private void UpdateBubblePreview(Point current) {
        double dx = current.X - dragStart.X;
        double dy = current.Y - dragStart.Y;

        // SVG material previews are recognised by the Uid "SvgMaterial" and follow the pointer
        // freely, with no aspect constraint. A Grid without that Uid falls through and, not being
        // a Path, is left unchanged.
        if (previewElement is Grid svgPreview &&
            string.Equals(svgPreview.Uid, "SvgMaterial", StringComparison.Ordinal)) {
            double width = Math.Max(1, Math.Abs(dx));
            double height = Math.Max(1, Math.Abs(dy));
            double left = dx < 0 ? dragStart.X - width : dragStart.X;
            double top = dy < 0 ? dragStart.Y - height : dragStart.Y;
            svgPreview.Width = width;
            svgPreview.Height = height;
            Canvas.SetLeft(svgPreview, left);
            Canvas.SetTop(svgPreview, top);
            UpdateImportedImageScalingMode(svgPreview);
            RequestSkiaBridgeRedraw();
            return;
        }

        if (previewElement is not Path path) {
            return;
        }

        // The type and tail are read back from the Tag. A missing part defaults to Oval or
        // BottomRight, so a Path with no Tag is still drawn as an oval with a bottom-right tail.
        string[] bubbleTag = (path.Tag?.ToString() ?? "").Split(':');
        string bubbleType = bubbleTag.Length > 1 ? bubbleTag[1] : "Oval";
        string tail = bubbleTag.Length > 2 ? bubbleTag[2] : "BottomRight";
        double rawWidth = Math.Max(1, Math.Abs(dx));
        double rawHeight = Math.Max(1, Math.Abs(dy));
        // The constrained size can exceed the pointer distance. The edge at dragStart stays fixed,
        // so the bubble extends past the pointer on the far side.
        ConstrainSvgBubbleSize(bubbleType, tail, rawWidth, rawHeight,
            out double constrainedW, out double constrainedH);
        double pathLeft = dx < 0 ? dragStart.X - constrainedW : dragStart.X;
        double pathTop = dy < 0 ? dragStart.Y - constrainedH : dragStart.Y;

        Canvas.SetLeft(path, pathLeft);
        Canvas.SetTop(path, pathTop);
        path.Width = constrainedW;
        path.Height = constrainedH;
        // The geometry is rebuilt at the constrained size so the adaptive shapes recompute their
        // coordinate space. With Stretch.Fill, the result then fills exactly Width by Height.
        path.Data = CreateBubbleGeometry(bubbleType, tail, constrainedW, constrainedH);
        // Horizontal scale is taken as a magnitude of at least 0.0001 and negated when dragging
        // leftwards, which mirrors the bubble. Vertical scale keeps its sign; only a near-zero
        // value is replaced by 1.
        double scaleX = Math.Max(0.0001, Math.Abs(bubbleScaleX));
        double scaleY = Math.Abs(bubbleScaleY) < 0.0001 ? 1 : bubbleScaleY;
        ApplyBubbleTransform(path, bubbleRotationAngle, dx < 0 ? -scaleX : scaleX, scaleY);
    }

    /// <summary>
    /// Builds the fixed-layout shapes, designed on a 100 by 100 grid that the drawing element
    /// stretches to its size. Caption ignores tail. Oval, Rounded and Square hand off to the
    /// conversation builders at 100 by 100, and the remaining types pick a path from type and tail.
    /// The Center cloud tail blob ends below y 100, so that outline is taller than the grid.
    /// </summary>
    private static Geometry CreateBubbleGeometry(string type, string tail) {
        // SVG tail tip positions:
        //   TopLeft=28, TopRight=72, Left=28, Right=72
        //   BottomLeft=28, BottomRight=72, Center=50
        double tipCoord = tail switch {
            "TopLeft" => 28,
            "TopRight" => 72,
            "Left" => 28,
            "Right" => 72,
            "BottomLeft" => 28,
            "BottomRight" => 72,
            "Center" => 50,
            _ => 50,
        };

        // Unlisted tails, including null, leave all three flags false. They fall into the
        // bottom-tail layout below, with tipCoord 50 from the switch's default arm.
        bool isTopTail = tail == "TopLeft" || tail == "TopRight";
        bool isLeftTail = tail == "Left";
        bool isRightTail = tail == "Right";

        // ---- Caption (角丸四角) ----
        if (type == "Caption") {
            // Caption returns the same rounded square for every tail.
            return Geometry.Parse(
                "M 6,12 Q 6,6 12,6 L 88,6 Q 94,6 94,12 L 94,88 Q 94,94 88,94 L 12,94 Q 6,94 6,88 Z");
        }
        if (type == "Oval") {
            return CreateConversationOvalGeometry(tail);
        }
        if (type == "Rounded") {
            return CreateConversationRoundedGeometry(tail);
        }
        if (type == "Square") {
            return CreateConversationSquareGeometry(tail);
        }

        // ---- Cloud / 思考形状 ----
        if (type == "Cloud") {
            // The cloud body and the two tail blobs are separate figures within one path string.
            // The blob pair is chosen by tail and appended after the body; any tail not listed,
            // BottomLeft included, gets the bottom-left pair.
            const string cloudBody =
                "M 18,66 C 6,62 4,48 13,41 C 9,27 22,17 34,22 " +
                "C 42,9 61,10 68,23 C 83,17 95,29 91,42 C 101,50 96,66 84,69 " +
                "C 79,82 62,86 52,78 C 41,88 24,83 23,73 C 16,74 11,71 18,66 Z ";

            string tailBlobs = tail switch {
                "TopLeft" =>
                    "M 24,20 C 18,14 20,8 27,7 C 34,6 38,12 35,17 Z " +
                    "M 16,8 C 12,4 14,0 19,0 C 24,0 26,4 23,8 Z",
                "TopRight" =>
                    "M 76,20 C 82,14 80,8 73,7 C 66,6 62,12 65,17 Z " +
                    "M 84,8 C 88,4 86,0 81,0 C 76,0 74,4 77,8 Z",
                "Left" =>
                    "M 15,54 C 8,50 3,53 3,59 C 3,65 9,68 14,64 Z " +
                    "M 4,69 C 0,67 -2,70 0,74 C 2,78 6,77 8,73 Z",
                "Right" =>
                    "M 85,54 C 92,50 97,53 97,59 C 97,65 91,68 86,64 Z " +
                    "M 96,69 C 100,67 102,70 100,74 C 98,78 94,77 92,73 Z",
                "BottomRight" =>
                    "M 74,80 C 82,79 86,85 82,91 C 78,97 71,94 70,88 Z " +
                    "M 88,92 C 94,91 97,96 93,100 C 89,104 84,101 85,96 Z",
                "Center" =>
                    "M 50,80 C 58,80 61,87 56,92 C 51,97 45,94 45,88 Z " +
                    "M 50,94 C 56,94 58,99 54,103 C 50,107 45,104 46,99 Z",
                _ => // BottomLeft
                    "M 26,80 C 18,79 14,85 18,91 C 22,97 29,94 30,88 Z " +
                    "M 12,92 C 6,91 3,96 7,100 C 11,104 16,101 15,96 Z",
            };
            return Geometry.Parse(cloudBody + tailBlobs);
        }

        // ---- 左右の尾 ----
        if (isLeftTail) {
            return type switch {
                "Rounded" => Geometry.Parse(
                    "M 18,8 L 88,8 Q 96,8 96,18 L 96,82 Q 96,92 86,92 L 18,92 Q 8,92 8,82 " +
                    "L 8,60 L 0,50 L 8,40 L 8,18 Q 8,8 18,8 Z"),
                "Square" => Geometry.Parse(
                    "M 8,8 L 96,8 L 96,92 L 8,92 L 8,60 L 0,50 L 8,40 Z"),
                "Jagged" => Geometry.Parse(
                    "M 12,10 L 22,4 L 32,10 L 42,4 L 52,10 L 62,4 L 72,10 L 82,4 L 94,12 " +
                    "L 90,24 L 96,34 L 90,44 L 98,52 L 90,62 L 96,72 L 88,88 L 76,84 " +
                    "L 64,92 L 52,84 L 40,92 L 28,84 L 16,90 L 8,80 L 10,62 L 0,50 " +
                    "L 10,38 L 6,24 Z"),
                _ => Geometry.Parse(
                    "M 52,6 C 78,6 96,24 96,50 C 96,76 78,94 52,94 C 30,94 14,82 9,63 " +
                    "L 0,50 L 9,37 C 14,18 30,6 52,6 Z"),
            };
        }
        if (isRightTail) {
            return type switch {
                "Rounded" => Geometry.Parse(
                    "M 12,8 L 82,8 Q 92,8 92,18 L 92,40 L 100,50 L 92,60 L 92,82 " +
                    "Q 92,92 82,92 L 12,92 Q 4,92 4,82 L 4,18 Q 4,8 12,8 Z"),
                "Square" => Geometry.Parse(
                    "M 4,8 L 92,8 L 92,40 L 100,50 L 92,60 L 92,92 L 4,92 Z"),
                "Jagged" => Geometry.Parse(
                    "M 8,12 L 20,4 L 32,10 L 44,4 L 56,10 L 68,4 L 80,10 L 94,20 " +
                    "L 90,38 L 100,50 L 90,62 L 94,80 L 84,90 L 72,84 L 60,92 L 48,84 " +
                    "L 36,92 L 24,84 L 12,90 L 4,76 L 10,64 L 4,52 L 10,40 L 4,28 Z"),
                _ => Geometry.Parse(
                    "M 48,6 C 70,6 86,18 91,37 L 100,50 L 91,63 " +
                    "C 86,82 70,94 48,94 C 22,94 4,76 4,50 C 4,24 22,6 48,6 Z"),
            };
        }

        // ---- 下寄り尾 / 上寄り尾 ----
        double bodyTop = isTopTail ? 26 : 4;
        // Bottom and top tails push the body away from the tail. A bottom tail keeps the body
        // between y 4 and 74 with the tip at y 98; a top tail puts it between 26 and 96 with the
        // tip at y 2. rectTop is the body edge the tail leaves from.
        double bodyBottom = isTopTail ? 96 : 74;
        double tailY = isTopTail ? 2 : 98;
        double rectTop = isTopTail ? 26 : 74;

        // For tipCoord 28, the tail base runs from x 19 to 38 and meets the tip at (28, tailY).
        // Every value formatted into these strings is a whole number, so the current culture's
        // decimal separator never appears in the text Geometry.Parse reads.
        if (type == "Square") {
            if (isTopTail) {
                return Geometry.Parse(
                    $"M 4,{bodyTop} " +
                    $"L {tipCoord - 9},{bodyTop} " +
                    $"L {tipCoord},{tailY} " +
                    $"L {tipCoord + 10},{bodyTop} " +
                    $"L 96,{bodyTop} " +
                    $"L 96,{bodyBottom} " +
                    $"L 4,{bodyBottom} Z");
            }
            return Geometry.Parse(
                $"M 4,{bodyTop} " +
                $"L 96,{bodyTop} " +
                $"L 96,{bodyBottom} " +
                $"L {tipCoord + 10},{rectTop} " +
                $"L {tipCoord},{tailY} " +
                $"L {tipCoord - 9},{rectTop} " +
                $"L 4,{bodyBottom} Z");
        }

        if (type == "Rounded") {
            if (isTopTail) {
                return Geometry.Parse(
                    $"M 16,{bodyTop} " +
                    $"L {tipCoord - 9},{bodyTop} " +
                    $"L {tipCoord},{tailY} " +
                    $"L {tipCoord + 10},{bodyTop} " +
                    $"L 84,{bodyTop} " +
                    $"Q 96,{bodyTop} 96,{bodyTop + 12} " +
                    $"L 96,{bodyBottom - 12} " +
                    $"Q 96,{bodyBottom} 84,{bodyBottom} " +
                    $"L 16,{bodyBottom} " +
                    $"Q 4,{bodyBottom} 4,{bodyBottom - 12} " +
                    $"L 4,{bodyTop + 12} " +
                    $"Q 4,{bodyTop} 16,{bodyTop} Z");
            }
            return Geometry.Parse(
                $"M 16,{bodyTop} " +
                $"L 84,{bodyTop} " +
                $"Q 96,{bodyTop} 96,{bodyTop + 12} " +
                $"L 96,{bodyBottom - 12} " +
                $"Q 96,{bodyBottom} 84,{bodyBottom} " +
                $"L {tipCoord + 10},{rectTop} " +
                $"L {tipCoord},{tailY} " +
                $"L {tipCoord - 9},{rectTop} " +
                $"L 16,{bodyBottom} " +
                $"Q 4,{bodyBottom} 4,{bodyBottom - 12} " +
                $"L 4,{bodyTop + 12} " +
                $"Q 4,{bodyTop} 16,{bodyTop} Z");
        }

        // For BottomRight (tipCoord 72), the bottom-tail zigzag leaves the body at (83,78), dips
        // to the tip at (72,98) and returns at (62,78).
        if (type == "Jagged") {
            if (isTopTail) { // 上寄り尾
                return Geometry.Parse(
                    $"M 8,30 " +
                    $"L 18,22 " +
                    $"L {tipCoord - 10},28 " +
                    $"L {tipCoord},{tailY} " +
                    $"L {tipCoord + 10},28 " +
                    $"L 42,22 L 52,28 L 62,22 L 72,28 L 82,22 L 94,32 L 90,44 L 97,54 L 91,64 L 97,74 L 90,88 L 78,84 " +
                    $"L 66,92 L 54,84 L 42,92 L 30,84 L 18,90 L 7,80 L 11,68 L 4,58 L 10,48 L 4,38 Z");
            }
            // 下寄り尾
            return Geometry.Parse(
                $"M 8,10 " +
                $"L 18,4 L 28,10 L 38,4 L 48,10 L 58,4 L 68,10 L 78,4 L 92,12 L 88,24 " +
                $"L 96,34 L 90,44 L 96,54 L 90,64 L 94,74 L 82,78 L 72,72 " +
                $"L {tipCoord + 11},78 " +
                $"L {tipCoord},{tailY} " +
                $"L {tipCoord - 10},78 " +
                $"L 32,72 L 22,78 L 10,72 L 14,60 L 6,50 L 12,40 L 6,30 Z");
        }

        // The remaining types get an ellipse-like outline. A top tail drops the body's top to pad
        // 24, with the tail base 8 units either side of tipCoord. A bottom tail ends the body
        // curve at y 74, with the base running from tipCoord - 8 to tipCoord + 10.
        if (isTopTail) {
            // 上寄り尾
            double pad = 24;
            return Geometry.Parse(
                $"M 50,{pad} " +
                $"C 78,{pad} 96,38 96,58 C 96,80 78,94 50,94 C 22,94 4,80 4,58 " +
                $"C 4,38 22,{pad} {tipCoord - 8},{pad} " +
                $"L {tipCoord},{tailY} " +
                $"L {tipCoord + 8},{pad} " +
                $"C {tipCoord + 18},{pad} 40,{pad} 50,{pad} Z");
        }
        else {
            // 下寄り尾
            return Geometry.Parse(
                $"M 50,4 " +
                $"C 78,4 96,18 96,39 C 96,58 80,71 {tipCoord + 10},74 " +
                $"L {tipCoord},{tailY} " +
                $"L {tipCoord - 8},74 " +
                $"C 22,71 4,58 4,39 C 4,18 22,4 50,4 Z");
        }
    }

    /// <summary>
    /// Template types try the cached SVG first. Only the listed read and parse exception types fall
    /// back; others, such as InvalidOperationException for an unmapped type, still propagate.
    /// Fallbacks differ in how they handle size: Rounded adapts to width and height, Oval and Cloud
    /// use the fixed 100 by 100 layouts, Design01 uses an inline outline, and any other type gets
    /// the oval.
    /// </summary>
    private static Geometry CreateBubbleGeometry(string type, string tail, double width, double height) {
        if (UsesSvgBubbleTemplate(type)) {
            try {
                return LoadBubbleSvgTemplateGeometry(type, tail);
            } catch (Exception ex) when (
                ex is FileNotFoundException or IOException or InvalidDataException or UriFormatException or System.Xml.XmlException) {
                return type switch {
                    "Oval" => CreateBubbleGeometry("Oval", tail),
                    "Rounded" => CreateConversationRoundedGeometry(tail, width, height),
                    "Cloud" => CreateBubbleGeometry("Cloud", tail),
                    "Design01" => Geometry.Parse(
                        "M 50,4 C 54,15 60,18 66,11 L 74,6 C 72,18 77,22 86,16 L 96,12 " +
                        "C 89,23 90,29 99,32 L 92,36 C 85,40 87,46 96,52 L 83,51 " +
                        "C 77,50 75,55 79,64 L 67,57 C 61,53 57,58 56,68 L 50,59 " +
                        "C 46,53 41,55 35,63 L 36,52 C 36,47 30,45 21,51 L 26,41 " +
                        "C 29,35 24,32 11,33 L 19,27 C 25,23 22,18 12,13 L 26,17 " +
                        "C 33,19 37,14 36,5 L 45,12 C 48,15 50,11 50,4 Z"),
                    _ => CreateBubbleGeometry("Oval", tail),
                };
            }
        }

        // For non-template types, Rounded and Square are rebuilt in a coordinate space matching
        // width and height. Every other type uses the fixed layouts of the two-argument overload.
        return type switch {
            "Rounded" => CreateConversationRoundedGeometry(tail, width, height),
            "Square" => CreateConversationSquareGeometry(tail, width, height),
            _ => CreateBubbleGeometry(type, tail),
        };
    }

    /// <summary>
    /// Scales the size so its shorter side becomes 100 while keeping the aspect ratio; conversation
    /// bodies and tails are measured in this space. 300 by 100 gives (300, 100), and 50 by 200
    /// gives (100, 400). Zero or negative sizes are raised to 1, so 0 by 0 gives (100, 100). Tails
    /// and corners therefore keep their proportions when Stretch.Fill maps this space onto the
    /// element.
    /// </summary>
    private static (double Width, double Height) GetAdaptiveBubbleCoordinateSize(double width, double height) {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        double shortSide = Math.Max(1, Math.Min(width, height));
        double coordWidth = 100.0 * width / shortSide;
        double coordHeight = 100.0 * height / shortSide;
        return (coordWidth, coordHeight);
    }

    /// <summary>
    /// Builds one closed tail figure on the body edge named by tail: a base 20 units wide and a tip
    /// 18 units beyond that edge, clamped to the coordinate space, joined by two Bezier curves. For
    /// an Oval at 100 by 100 with the default tail, the body is (4,4,92,78). That makes cx 68.4, so
    /// the base runs from (58.4,78) to (78.4,78) and the tip lands at (81.4,100).
    /// </summary>
    private static StreamGeometry CreateSharedConversationTailGeometry(
        string tail,
        Rect bodyRect,
        double coordWidth,
        double coordHeight,
        string bodyType) {
        // 楕円は矩形よりわずかに内側で描かれるため、尾の始点を
        // 楕円の実カーブ上へ寄せてスキマを防ぐ。
        double overlap = bodyType == "Oval" ? 4.0 : 0.0;
        var tailGeometry = new StreamGeometry();
        using (StreamGeometryContext context = tailGeometry.Open()) {
            switch (tail) {
                // Top tails sit 30% or 70% of the way across the body and lean outward by 13
                // units, so each tip is pushed towards its own side.
                case "TopLeft": {
                    double cx = bodyRect.Left + bodyRect.Width * 0.30;
                    double y = bodyRect.Top + overlap;
                    var start = new Point(cx - 10, y);
                    var tip = new Point(cx - 13, Math.Max(0, bodyRect.Top - 18));
                    var end = new Point(cx + 10, y);
                    // isClosed adds a straight edge from end back to start along the body. The
                    // union with the body in the callers absorbs that edge.
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(start.X - 1.5, y - 5),
                        new Point(tip.X + 2.5, tip.Y + 4),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X + 8, tip.Y + 3),
                        new Point(end.X - 2, y - 4),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
                case "TopRight": {
                    double cx = bodyRect.Left + bodyRect.Width * 0.70;
                    double y = bodyRect.Top + overlap;
                    var start = new Point(cx - 10, y);
                    var tip = new Point(cx + 13, Math.Max(0, bodyRect.Top - 18));
                    var end = new Point(cx + 10, y);
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(start.X + 2, y - 4),
                        new Point(tip.X - 8, tip.Y + 3),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X - 2.5, tip.Y + 4),
                        new Point(end.X + 1.5, y - 5),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
                // Side tails leave from the vertical middle of the body. Left clamps its tip at x
                // 0, and Right clamps its tip at coordWidth.
                case "Left": {
                    double x = bodyRect.Left + overlap;
                    double cy = bodyRect.Top + bodyRect.Height * 0.50;
                    var start = new Point(x, cy - 10);
                    var tip = new Point(Math.Max(0, bodyRect.Left - 18), cy);
                    var end = new Point(x, cy + 10);
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(x - 5, start.Y + 1.5),
                        new Point(tip.X + 4, tip.Y - 2.5),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X + 4, tip.Y + 2.5),
                        new Point(x - 5, end.Y - 1.5),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
                case "Right": {
                    double x = bodyRect.Right - overlap;
                    double cy = bodyRect.Top + bodyRect.Height * 0.50;
                    var start = new Point(x, cy - 10);
                    var tip = new Point(Math.Min(coordWidth, bodyRect.Right + 18), cy);
                    var end = new Point(x, cy + 10);
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(x + 5, start.Y + 1.5),
                        new Point(tip.X - 4, tip.Y - 2.5),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X - 4, tip.Y + 2.5),
                        new Point(x + 5, end.Y - 1.5),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
                case "BottomLeft": {
                    double cx = bodyRect.Left + bodyRect.Width * 0.30;
                    double y = bodyRect.Bottom - overlap;
                    var start = new Point(cx - 10, y);
                    var tip = new Point(cx - 13, Math.Min(coordHeight, bodyRect.Bottom + 18));
                    var end = new Point(cx + 10, y);
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(start.X - 1.5, y + 5),
                        new Point(tip.X + 2.5, tip.Y - 4),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X + 8, tip.Y - 3),
                        new Point(end.X - 2, y + 4),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
                case "Center": {
                    double cx = bodyRect.Left + bodyRect.Width * 0.50;
                    double y = bodyRect.Bottom - overlap;
                    var start = new Point(cx - 10, y);
                    var tip = new Point(cx, Math.Min(coordHeight, bodyRect.Bottom + 18));
                    var end = new Point(cx + 10, y);
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(start.X + 1, y + 5),
                        new Point(tip.X - 3, tip.Y - 4),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X + 3, tip.Y - 4),
                        new Point(end.X - 1, y + 5),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
                // The default arm covers BottomRight and every unrecognised tail, matching the
                // body rectangle's default of reserving space below.
                default: {
                    double cx = bodyRect.Left + bodyRect.Width * 0.70;
                    double y = bodyRect.Bottom - overlap;
                    var start = new Point(cx - 10, y);
                    var tip = new Point(cx + 13, Math.Min(coordHeight, bodyRect.Bottom + 18));
                    var end = new Point(cx + 10, y);
                    context.BeginFigure(start, isFilled: true, isClosed: true);
                    context.BezierTo(
                        new Point(start.X + 2, y + 4),
                        new Point(tip.X - 8, tip.Y - 3),
                        tip,
                        isStroked: true,
                        isSmoothJoin: false);
                    context.BezierTo(
                        new Point(tip.X - 2.5, tip.Y - 4),
                        new Point(end.X + 1.5, y + 5),
                        end,
                        isStroked: true,
                        isSmoothJoin: false);
                    break;
                }
            }
        }
        // The tail is frozen before it is returned, so the callers' union works on a geometry that
        // can no longer change.
        tailGeometry.Freeze();
        return tailGeometry;
    }

    /// <summary>
    /// Reserves 18 units on the tail's side for the tail, plus a 4-unit margin on the other sides.
    /// Its switch defaults match CreateSharedConversationTailGeometry, so body and tail agree on
    /// where the tail goes. At 100 by 100, a Left tail gives (18,4,78,92). Each side is held to at
    /// least 8.
    /// </summary>
    private static Rect CreateConversationBodyRect(string tail, double coordWidth, double coordHeight) {
        return tail switch {
            "TopLeft" or "TopRight" => new Rect(4, 18, Math.Max(8, coordWidth - 8), Math.Max(8, coordHeight - 18 - 4)),
            "Left" => new Rect(18, 4, Math.Max(8, coordWidth - 18 - 4), Math.Max(8, coordHeight - 8)),
            "Right" => new Rect(4, 4, Math.Max(8, coordWidth - 18 - 4), Math.Max(8, coordHeight - 8)),
            _ => new Rect(4, 4, Math.Max(8, coordWidth - 8), Math.Max(8, coordHeight - 18 - 4)),
        };
    }

    /// <summary>
    /// Fixed 100 by 100 version, used where no size is known. With the default tail, the square
    /// coordinate space gives a 92 by 78 body.
    /// </summary>
    private static Geometry CreateConversationSquareGeometry(string tail) {
        return CreateConversationSquareGeometry(tail, 100, 100);
    }

    private static Geometry CreateConversationSquareGeometry(string tail, double width, double height) {
        // 絶対pxではなく「短辺が100になる座標系」で本体と尾の寸法を決める。
        (double coordWidth, double coordHeight) =
            GetAdaptiveBubbleCoordinateSize(width, height);
        Rect bodyRect = CreateConversationBodyRect(tail, coordWidth, coordHeight);
        var bodyGeometry = new RectangleGeometry(bodyRect);
        Geometry tailGeometry = CreateSharedConversationTailGeometry(
            tail,
            bodyRect,
            coordWidth,
            coordHeight,
            "Square");

        // The union merges body and tail into one outline, so stroking it draws no seam where the
        // tail joins. The combined geometry is then frozen like the tail.
        var combined = Geometry.Combine(
            bodyGeometry,
            tailGeometry,
            GeometryCombineMode.Union,
            null);
        combined.Freeze();
        return combined;
    }

    private static Geometry CreateConversationRoundedGeometry(string tail) {
        return CreateConversationRoundedGeometry(tail, 100, 100);
    }

    private static Geometry CreateConversationRoundedGeometry(string tail, double width, double height) {
        // 本体と角の半径は「短辺が100」の座標系で決める。
        (double coordWidth, double coordHeight) =
            GetAdaptiveBubbleCoordinateSize(width, height);
        Rect bodyRect = CreateConversationBodyRect(tail, coordWidth, coordHeight);
        // The corner radius is 10% of the body's shorter side, held between 8 and 18. Because the
        // coordinate space's shorter side is exactly 100, the body's shorter side is at most 92,
        // so the radius lands between 8 and 9.2. At 100 by 100 with the default tail, it is 7.8,
        // raised to 8.
        double radius = Math.Clamp(
            Math.Min(bodyRect.Width, bodyRect.Height) * 0.10,
            8,
            18);
        var bodyGeometry = new RectangleGeometry(bodyRect, radius, radius);
        Geometry tailGeometry = CreateSharedConversationTailGeometry(
            tail,
            bodyRect,
            coordWidth,
            coordHeight,
            "Rounded");

        var combined = Geometry.Combine(
            bodyGeometry,
            tailGeometry,
            GeometryCombineMode.Union,
            null);
        combined.Freeze();
        return combined;
    }

    private static Geometry CreateConversationOvalGeometry(string tail) {
        return CreateConversationOvalGeometry(tail, 100, 100);
    }

    private static Geometry CreateConversationOvalGeometry(string tail, double width, double height) {
        // 楕円も「短辺が100」の座標系を使う。
        (double coordWidth, double coordHeight) =
            GetAdaptiveBubbleCoordinateSize(width, height);
        Rect bodyRect = CreateConversationBodyRect(tail, coordWidth, coordHeight);
        // EllipseGeometry(Rect) fits the ellipse to the body rectangle, so its radii are half the
        // rectangle's width and height.
        var bodyGeometry = new EllipseGeometry(bodyRect);
        Geometry tailGeometry = CreateSharedConversationTailGeometry(
            tail,
            bodyRect,
            coordWidth,
            coordHeight,
            "Oval");

        var combined = Geometry.Combine(
            bodyGeometry,
            tailGeometry,
            GeometryCombineMode.Union,
            null);
        combined.Freeze();
        return combined;
    }

    /// <summary>
    /// Opens the colour picker on the current fill colour. A null result leaves everything
    /// unchanged. Otherwise the new colour is stored, shown in the swatch and passed on through
    /// ApplyBubbleSettingsToSelected.
    /// </summary>
    private void BubbleFillColorButton_Click(object sender, RoutedEventArgs e) {
        string color = ShowAdvancedColorPicker(bubbleFillColorHex, null);
        if (color is null) return;
        bubbleFillColorHex = color;
        BubbleFillColorPreview.Background = BrushFromHex(color);
        ApplyBubbleSettingsToSelected();
    }
}
