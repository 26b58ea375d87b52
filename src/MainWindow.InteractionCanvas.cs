/*
 * Handles pointer and keyboard input on the image editing surface and runs two pixel operations
 * used by the editor. A left-button press picks its action from `currentTool`, and the crop and
 * mosaic paths set `isDrawing` and capture the mouse. While `isDrawing` is set, moves update the
 * preview, and the button release clears the flag, commits the result, marks the document modified
 * and pushes a history snapshot. A right-click either selects the frontmost object under the
 * pointer and opens its context menu, or opens a canvas menu with a paste item. The mosaic
 * operation replaces the base bitmap with block averages, and the fringe routine widens a
 * flood-fill result into anti-aliased edge pixels.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;


namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Grows a flood fill outward by up to three one-pixel rings and recolors edge pixels that
        /// look like anti-aliasing between the target color and the surroundings. Both pixel arrays
        /// are BGRA with 4 bytes per pixel and no row padding, and `filledMask` has one byte per
        /// pixel where nonzero means already filled. Each ring gathers the unfilled 8-neighbours of
        /// the filled area. It accepts a pixel that is semi-transparent and near the target color,
        /// or one whose color lies on the straight line between the target and a nearby reference
        /// color. Accepted pixels are written to `outputPixels` and join the area for the next
        /// ring. Returns how many pixels were recolored.
        /// </summary>
        private static int RecolorFloodFillAntialiasFringe(
            byte[] originalPixels,
            byte[] outputPixels,
            byte[] filledMask,
            int width,
            int height,
            byte targetB,
            byte targetG,
            byte targetR,
            byte targetA,
            Color fillColor,
            int tolerance)
        {
            // `checked` makes a width times height product that overflows `int` throw instead of
            // wrapping into a wrong array size.
            int pixelCount = checked(width * height);
            // Works on a copy so the caller's mask is left unchanged while the routine's own
            // filled area grows ring by ring.
            byte[] touched = (byte[])filledMask.Clone();
            // Per-ring marker so a pixel bordering several filled pixels enters `edge` only once.
            byte[] candidate = new byte[pixelCount];
            List<int> edge = new List<int>();
            List<int> accepted = new List<int>();
            int added = 0;

            // Upper limit on the squared distance between a pixel and its ideal blend color. 972
            // equals 3 × 18², so an error of 18 on every channel is exactly at the limit.
            double maxBlendError2 = 972d;
            // The reference color must lie farther from the target than the fill tolerance plus 8,
            // measured as a squared RGB distance. With tolerance 32 the reference must be at least
            // 40 away, which is 1600 squared.
            double minReferenceDelta2 = (tolerance + 8d) * (tolerance + 8d);

            // Three rings at most, so the fringe reaches no more than three pixels beyond the
            // filled area.
            for (int ring = 0; ring < 3; ring++)
            {
                Array.Clear(candidate, 0, candidate.Length);
                edge.Clear();

                // Each ring rescans the whole image, so the cost per ring is proportional to the
                // pixel count, not to the border length.
                for (int index = 0; index < pixelCount; index++)
                {
                    if (touched[index] == 0)
                    {
                        continue;
                    }

                    // Here `px` and `py` are pixel coordinates. In the acceptance loop below, `px`
                    // is reused as a byte offset.
                    int px = index % width;
                    int py = index / width;

                    // 8近傍を使うことで、 (-1,-1) や (+1,-1) 方向の輪郭も見逃しにくくします。
                    for (int yy = py - 1; yy <= py + 1; yy++)
                    {
                        if (yy < 0 || yy >= height)
                        {
                            continue;
                        }

                        for (int xx = px - 1; xx <= px + 1; xx++)
                        {
                            if (xx == px && yy == py)
                            {
                                continue;
                            }

                            if (xx < 0 || xx >= width)
                            {
                                continue;
                            }

                            int neighbor = (yy * width) + xx;
                            if (touched[neighbor] != 0 || candidate[neighbor] != 0)
                            {
                                continue;
                            }

                            candidate[neighbor] = 1;
                            edge.Add(neighbor);
                        }
                    }
                }

                // An empty ring means every pixel is already in the area, so no later ring can
                // find anything.
                if (edge.Count == 0)
                {
                    break;
                }

                accepted.Clear();

                foreach (int index in edge)
                {
                    // Byte offset of the BGRA quadruple for this pixel.
                    int px = index * 4;
                    byte srcB = originalPixels[px];
                    byte srcG = originalPixels[px + 1];
                    byte srcR = originalPixels[px + 2];
                    byte srcA = originalPixels[px + 3];

                    // 半透明アウトラインをすでに含むアンチエイリアスの外縁は、ここで塗ります。
                    if (srcA < 254 && targetA >= 254 &&
                        Math.Abs(srcB - targetB) <= tolerance &&
                        Math.Abs(srcG - targetG) <= tolerance &&
                        Math.Abs(srcR - targetR) <= tolerance)
                    {
                        outputPixels[px] = fillColor.B;
                        outputPixels[px + 1] = fillColor.G;
                        outputPixels[px + 2] = fillColor.R;
                        outputPixels[px + 3] = srcA;

                        accepted.Add(index);
                        added++;
                        continue;
                    }

                    int edgeX = index % width;
                    int edgeY = index / width;

                    bool hasReference = false;
                    byte refB = 0;
                    byte refG = 0;
                    byte refR = 0;
                    double bestReferenceDelta = -1d;

                    // The search window for the reference is 7×7 around the edge pixel, clipped to
                    // the image.
                    int refMinY = Math.Max(0, edgeY - 3);
                    int refMaxY = Math.Min(height - 1, edgeY + 3);
                    int refMinX = Math.Max(0, edgeX - 3);
                    int refMaxX = Math.Min(width - 1, edgeX + 3);

                    // 参照色には、まだ塗られていない近傍のうち、塗り対象色から最も離れた色を使います。
                    for (int yy = refMinY; yy <= refMaxY; yy++)
                    {
                        for (int xx = refMinX; xx <= refMaxX; xx++)
                        {
                            int reference = (yy * width) + xx;
                            // Pixels in the area, including those accepted in earlier rings, are
                            // skipped. Pixels accepted earlier in this ring still count because
                            // `touched` is only updated after the ring, and colors are always read
                            // from `originalPixels`.
                            if (reference == index || touched[reference] != 0)
                            {
                                continue;
                            }

                            int refPx = reference * 4;
                            double dB = originalPixels[refPx] - targetB;
                            double dG = originalPixels[refPx + 1] - targetG;
                            double dR = originalPixels[refPx + 2] - targetR;
                            double referenceDelta = dB * dB + dG * dG + dR * dR;

                            // A strict comparison keeps the first pixel found in row-major order
                            // when two candidates tie.
                            if (referenceDelta <= bestReferenceDelta)
                            {
                                continue;
                            }

                            bestReferenceDelta = referenceDelta;
                            refB = originalPixels[refPx];
                            refG = originalPixels[refPx + 1];
                            refR = originalPixels[refPx + 2];
                            hasReference = true;
                        }
                    }

                    // If the surroundings are too close to the target color, a blend between them
                    // cannot be told apart from the target, so the pixel is left alone.
                    if (!hasReference || bestReferenceDelta < minReferenceDelta2)
                    {
                        continue;
                    }

                    double abB = targetB - refB;
                    double abG = targetG - refG;
                    double abR = targetR - refR;
                    double abLength2 = abB * abB + abG * abG + abR * abR;

                    if (abLength2 < 1d)
                    {
                        continue;
                    }

                    double acB = srcB - refB;
                    double acG = srcG - refG;
                    double acR = srcR - refR;

                    // Projects the pixel's color onto the segment from reference to target. A
                    // value of 0 means pure reference and 1 means pure target. With reference
                    // (0,0,0), target (200,200,200) and pixel (100,100,100), t is 0.5.
                    double t = ((acB * abB) + (acG * abG) + (acR * abR)) / abLength2;
                    // Values this close to either end are treated as plain background or plain
                    // target and are not fringe.
                    if (t < 0.015 || t >= 0.995)
                    {
                        continue;
                    }

                    // 背景へ向かう線形アンチエイリアスとして一致するか確認します。
                    double blendB = refB + t * abB;
                    double blendG = refG + t * abG;
                    double blendR = refR + t * abR;

                    double dBlendB = srcB - blendB;
                    double dBlendG = srcG - blendG;
                    double dBlendR = srcR - blendR;
                    // Squared distance from the pixel to its projected point on the segment, which
                    // measures how far the pixel is from a clean linear blend.
                    double blendError2 = dBlendB * dBlendB + dBlendG * dBlendG + dBlendR * dBlendR;

                    if (blendError2 > maxBlendError2)
                    {
                        continue;
                    }

                    // Recreates the same blend fraction between the reference and the new fill
                    // color. With reference black, t = 0.5 and fill red 255, the red channel
                    // becomes Math.Round(127.5) = 128, because midpoint rounding goes to the even
                    // value.
                    byte outB = (byte)Math.Clamp((int)Math.Round(refB + t * (fillColor.B - refB)), 0, 255);
                    byte outG = (byte)Math.Clamp((int)Math.Round(refG + t * (fillColor.G - refG)), 0, 255);
                    byte outR = (byte)Math.Clamp((int)Math.Round(refR + t * (fillColor.R - refR)), 0, 255);

                    outputPixels[px] = outB;
                    outputPixels[px + 1] = outG;
                    outputPixels[px + 2] = outR;
                    // Alpha comes from the source pixel, so coverage is unchanged and only the
                    // color shifts.
                    outputPixels[px + 3] = srcA;

                    accepted.Add(index);
                    added++;
                }

                // If nothing was accepted, the next ring would produce the same edge set, so the
                // loop stops early.
                if (accepted.Count == 0)
                {
                    break;
                }

                // Newly accepted pixels join the area only now, so their neighbours become the
                // next ring's edge.
                foreach (int index in accepted)
                {
                    touched[index] = 1;
                }
            }

            return added;
        }
        /// <summary>
        /// Releasing either Ctrl key only refreshes the cursor. Releasing Space ends workspace
        /// panning and releases the WorkspaceHost mouse capture. Only the Space release is marked
        /// handled.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                UpdateWorkspacePanCursor();
                return;
            }

            if (e.Key != Key.Space)
            {
                return;
            }

            if (isWorkspacePanning)
            {
                isWorkspacePanning = false;
                if (WorkspaceHost.IsMouseCaptured)
                {
                    WorkspaceHost.ReleaseMouseCapture();
                }
            }

            UpdateWorkspacePanCursor();
            e.Handled = true;
        }

        /// <summary>
        /// When the window loses focus, the Space key-up may never arrive, so panning and capture
        /// are reset here. WorkspaceHost is null-checked because this event can be raised when that
        /// element is not available.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            isWorkspacePanning = false;
            if (WorkspaceHost != null && WorkspaceHost.IsMouseCaptured)
            {
                WorkspaceHost.ReleaseMouseCapture();
            }

            UpdateWorkspacePanCursor();
        }

        /// <summary>
        /// Pixelates a rectangle of the current base bitmap and installs the result through
        /// SetBaseBitmap. The rectangle is in image pixels and is widened outward to whole pixels:
        /// left 10.4 with width 5.2 gives columns 10 up to but not including 16. Blocks are aligned
        /// to the rectangle's top-left corner. Blocks cut off at the right or bottom edge average
        /// only the pixels they cover.
        /// </summary>
        private void ApplyMosaicToBaseBitmap(double left, double top, double width, double height, int blockSize)
        {
            if (currentBitmap == null)
            {
                return;
            }

            BitmapSource source = currentBitmap;
            // Converts to Bgra32 first so the 4-bytes-per-pixel indexing below is valid for any
            // source format.
            if (source.Format != PixelFormats.Bgra32)
            {
                FormatConvertedBitmap converted = new FormatConvertedBitmap();
                converted.BeginInit();
                converted.Source = source;
                converted.DestinationFormat = PixelFormats.Bgra32;
                converted.EndInit();
                converted.Freeze();
                source = converted;
            }

            int imageWidth = source.PixelWidth;
            int imageHeight = source.PixelHeight;
            // The row stride is exactly width × 4 with no padding, and `BitmapSource.Create` is
            // given the same stride.
            int stride = imageWidth * 4;
            byte[] pixels = new byte[stride * imageHeight];
            source.CopyPixels(pixels, stride, 0);

            int x0 = Math.Clamp((int)Math.Floor(left), 0, imageWidth);
            int y0 = Math.Clamp((int)Math.Floor(top), 0, imageHeight);
            int x1 = Math.Clamp((int)Math.Ceiling(left + width), 0, imageWidth);
            int y1 = Math.Clamp((int)Math.Ceiling(top + height), 0, imageHeight);

            // The rectangle lies fully outside the image or has zero area after clamping, so the
            // bitmap is left untouched.
            if (x1 <= x0 || y1 <= y0)
            {
                return;
            }

            // Block sizes below 2 are raised to 2, since a 1-pixel block would not change
            // anything.
            int block = Math.Max(2, blockSize);

            for (int by = y0; by < y1; by += block)
            {
                int blockBottom = Math.Min(by + block, y1);
                for (int bx = x0; bx < x1; bx += block)
                {
                    int blockRight = Math.Min(bx + block, x1);

                    long sumB = 0;
                    long sumG = 0;
                    long sumR = 0;
                    long sumA = 0;
                    int count = 0;

                    for (int yy = by; yy < blockBottom; yy++)
                    {
                        int rowStart = yy * stride;
                        for (int xx = bx; xx < blockRight; xx++)
                        {
                            int offset = rowStart + xx * 4;
                            sumB += pixels[offset];
                            sumG += pixels[offset + 1];
                            sumR += pixels[offset + 2];
                            sumA += pixels[offset + 3];
                            count++;
                        }
                    }

                    if (count == 0)
                    {
                        continue;
                    }

                    // Integer division truncates, so a sum of 5 over 2 pixels gives 2.
                    byte avgB = (byte)(sumB / count);
                    byte avgG = (byte)(sumG / count);
                    byte avgR = (byte)(sumR / count);
                    byte avgA = (byte)(sumA / count);

                    for (int yy = by; yy < blockBottom; yy++)
                    {
                        int rowStart = yy * stride;
                        for (int xx = bx; xx < blockRight; xx++)
                        {
                            int offset = rowStart + xx * 4;
                            pixels[offset] = avgB;
                            pixels[offset + 1] = avgG;
                            pixels[offset + 2] = avgR;
                            pixels[offset + 3] = avgA;
                        }
                    }
                }
            }

            // Falls back to 96 DPI when the source reports no DPI, so the new bitmap keeps a
            // usable physical size.
            BitmapSource result = BitmapSource.Create(
                imageWidth,
                imageHeight,
                source.DpiX > 0 ? source.DpiX : 96.0,
                source.DpiY > 0 ? source.DpiY : 96.0,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            // Freezing makes the bitmap immutable so it can be shared with other threads and
            // render paths.
            result.Freeze();

            SetBaseBitmap(result);
        }

        /// <summary>
        /// Right-click entry point. It does nothing without an image, in the crop tool, or when the
        /// click is outside the image bounds. Otherwise it records the paste position. It blocks
        /// everything during exclusive text editing. Over empty space it opens the canvas menu.
        /// Over an object it switches to the Select tool, makes that object the selection and opens
        /// its menu at the mouse.
        /// </summary>
        private void WorkspaceHost_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (currentBitmap == null || currentTool == EditorTool.Crop)
            {
                return;
            }

            Point point = e.GetPosition(DrawingCanvas);
            // The bound uses the bitmap's pixel size, so `DrawingCanvas` coordinates are treated
            // as image pixels here.
            if (point.X < 0 || point.Y < 0 || point.X > currentBitmap.PixelWidth || point.Y > currentBitmap.PixelHeight)
            {
                return;
            }

            // 右クリック貼り付けは、MSPaintやAdobe Creative-ToolSuite風に「クリックした位置に出す」挙動にします。
            // 編集画面外では、この位置をオブジェクトを貼り付けの基準点として使いません。
            objectPastePoint = point;

            // The paste point above is still recorded even when exclusive text editing blocks the
            // menu.
            if (IsTextExclusiveEditActive)
            {
                textSettingsWindow?.Activate();
                StatusText.Text = "文字編集中です。この文字だけを編集できます。OK またはキャンセルで終了してください。";
                e.Handled = true;
                return;
            }

            FrameworkElement? clickedObject = FindTopSelectableObjectAtPoint(point);

            // 編集画面側のオブジェクトを含め、イラストレーター系アプリのように右クリックで
            // オブジェクトの操作メニューを出すようにしています。
            // 文字・図形・線・吹き出し・SVG など、オブジェクト全体のメニューがここに集まります。
            if (clickedObject == null)
            {
                ContextMenu canvasMenu = CreateCanvasContextMenu();
                canvasMenu.PlacementTarget = InteractionCanvas;
                canvasMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                canvasMenu.IsOpen = true;
                e.Handled = true;
                return;
            }

            // 文字ツールを使って右クリックした場合は、文字ツールのままだと文字オブジェクトの右クリックメニューを出しにくいので、
            // 右クリックで扱えるようにします。
            if (currentTool != EditorTool.Select)
            {
                SelectTool(EditorTool.Select);
            }

            // 右クリック直前が自由ペン・四角ペンの場合は、オブジェクトを掴む範囲を
            // 各線分のBoundsではなく、線全体の外形へ広げます。
            usePenStrokeMoveBounds =
                clickedObject is Shape clickedShape && IsPenTag(clickedShape.Tag?.ToString());

            selectedElement = clickedObject;
            UpdateSelectionVisuals();
            UpdateToolHeader();
            UpdateObjectActionButtons();

            // The menu is built once per object and kept on the element. Later right-clicks reuse
            // it.
            if (clickedObject.ContextMenu == null)
            {
                clickedObject.ContextMenu = CreateObjectContextMenu();
            }

            clickedObject.ContextMenu.PlacementTarget = clickedObject;
            clickedObject.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            clickedObject.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Builds the single-item canvas menu. Whether paste is enabled is not decided here but
        /// each time the menu opens.
        /// </summary>
        private ContextMenu CreateCanvasContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            menu.Opened += CanvasContextMenu_Opened;

            MenuItem paste = new MenuItem
            {
                Header = "オブジェクトを貼り付け",
                Tag = "Paste"
            };
            paste.Click += ObjectContextMenu_Paste_Click;
            menu.Items.Add(paste);

            return menu;
        }

        /// <summary>
        /// Re-evaluated on every open, so the paste item tracks the current image and copy buffer.
        /// Paste is enabled only when both `currentBitmap` and `copiedObjectState` exist.
        /// </summary>
        private void CanvasContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu))
            {
                return;
            }

            bool canPaste = currentBitmap != null && copiedObjectState != null;

            foreach (object? item in menu.Items)
            {
                if (item is MenuItem menuItem)
                {
                    menuItem.IsEnabled = canPaste;
                }
            }
        }

        /// <summary>
        /// Returns the frontmost selectable child of `DrawingCanvas` whose hit area contains the
        /// point, or null when none does or the canvas is absent.
        /// </summary>
        private FrameworkElement? FindTopSelectableObjectAtPoint(Point canvasPoint)
        {
            if (DrawingCanvas == null)
            {
                return null;
            }

            // Childrenの末尾が手前にあるため、末尾側から順に当たり判定します。
            for (int index = DrawingCanvas.Children.Count - 1; index >= 0; index--)
            {
                if (!(DrawingCanvas.Children[index] is FrameworkElement element))
                {
                    continue;
                }

                if (!IsSelectableCanvasObject(element))
                {
                    continue;
                }

                if (IsPointInsideSelectableObject(element, canvasPoint))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Shapes are tested against the same move bounds used when dragging them. Other elements
        /// use their rendered size, or their declared size before layout, transformed into
        /// `DrawingCanvas` coordinates so offsets and render transforms are included. Elements with
        /// no usable size never match.
        /// </summary>
        private bool IsPointInsideSelectableObject(FrameworkElement element, Point canvasPoint)
        {
            if (element is Shape shape)
            {
                return GetSelectedDrawShapeMoveBounds(shape).Contains(canvasPoint);
            }

            try
            {
                double w = element.ActualWidth > 0 ? element.ActualWidth : element.Width;
                double h = element.ActualHeight > 0 ? element.ActualHeight : element.Height;

                if (double.IsNaN(w) || double.IsInfinity(w) || w <= 0 || double.IsNaN(h) || double.IsInfinity(h) || h <= 0)
                {
                    return false;
                }

                Rect bounds = new Rect(0, 0, w, h);
                // `TransformToAncestor` throws when the element is not a descendant of
                // `DrawingCanvas`, which sends control to the fallback below.
                Rect canvasBounds = element.TransformToAncestor(DrawingCanvas).TransformBounds(bounds);
                return canvasBounds.Contains(canvasPoint);
            }
            catch
            {
                // SVG要素など、ActualWidth/Heightやレイアウト後の状態から変換に失敗する場合はLeft/Top/Width/Heightで保守的に判定します。
                double left = GetCanvasLeft(element);
                double top = GetCanvasTop(element);
                // `Math.Max` returns NaN when `Width` is NaN, for example when no explicit size is
                // set, so the check below rejects such elements.
                double width = Math.Max(1, element.Width);
                double height = Math.Max(1, element.Height);
                if (double.IsNaN(width) || double.IsInfinity(width) || double.IsNaN(height) || double.IsInfinity(height))
                {
                    return false;
                }

                Rect bounds = new Rect(left, top, width, height);
                return bounds.Contains(canvasPoint);
            }
        }

        /// <summary>
        /// Finds where the segment from an outside point to an inside point first crosses the
        /// canvas border. It intersects the parametric line outside + t·(inside − outside) with the
        /// four edges and keeps hits with t in [0,1] that lie on the canvas within 0.001. It
        /// returns the hit with the smallest t. For outside (−10,50), inside (10,50) and width 100,
        /// the x = 0 edge gives t = 0.5 and the point (0,50). Without any hit, the inside point is
        /// clamped instead.
        /// </summary>
        private Point GetCanvasEntryPoint(Point outsidePoint, Point insidePoint)
        {
            double width = Math.Max(0, InteractionCanvas.Width);
            double height = Math.Max(0, InteractionCanvas.Height);
            double dx = insidePoint.X - outsidePoint.X;
            double dy = insidePoint.Y - outsidePoint.Y;

            List<(double T, Point Point)> candidates = new List<(double T, Point Point)>();

            void TryBoundary(double t)
            {
                if (double.IsNaN(t) || double.IsInfinity(t) || t < 0 || t > 1)
                {
                    return;
                }

                Point p = new Point(outsidePoint.X + dx * t, outsidePoint.Y + dy * t);
                if (p.X >= -0.001 && p.X <= width + 0.001 && p.Y >= -0.001 && p.Y <= height + 0.001)
                {
                    candidates.Add((t, ClampToCanvas(p)));
                }
            }

            // Skips edges parallel to the segment, which would otherwise divide by nearly zero.
            if (Math.Abs(dx) > 0.000001)
            {
                TryBoundary((0 - outsidePoint.X) / dx);
                TryBoundary((width - outsidePoint.X) / dx);
            }

            if (Math.Abs(dy) > 0.000001)
            {
                TryBoundary((0 - outsidePoint.Y) / dy);
                TryBoundary((height - outsidePoint.Y) / dy);
            }

            if (candidates.Count > 0)
            {
                return candidates.OrderBy(item => item.T).First().Point;
            }

            return ClampToCanvas(insidePoint);
        }

        private void InteractionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Events already handled, such as those from crop handle thumbs, are ignored here.
            if (currentBitmap == null || e.Handled)
            {
                return;
            }

            // Clamped so every tool starts from a point on the canvas, even when the press lands
            // on its border area.
            Point point = ClampToCanvas(e.GetPosition(InteractionCanvas));
            dragStart = point;

            if (currentTool == EditorTool.Crop)
            {
                // Gridliner風の枠ハンドルを掴んだ場合は、ここでトリミング新規作成を開始しません。
                // ハンドルのMouseLeftButtonDownは専用Thumb側で処理します。
                Thumb? draggedThumb = FindAncestor<Thumb>(e.OriginalSource as DependencyObject);
                if (draggedThumb != null && IsCropHandleThumb(draggedThumb))
                {
                    return;
                }

                if (!hasActiveCropMode)
                {
                    StatusText.Text = "自由トリミングまたはサイズ割り当てを選択してください。";
                    e.Handled = true;
                    return;
                }

                // A press outside an existing crop selection only clears it. Drawing a new
                // selection needs another press.
                if (hasCropSelection && !cropSelection.Contains(point))
                {
                    ResetCropSelection();
                    StatusText.Text = IsFixedCropMode
                        ? "サイズ割り当ての範囲を解除しました。トリミングは選択中です。"
                        : "自由トリミングの範囲を解除しました。トリミングは選択中です。";
                    e.Handled = true;
                    return;
                }

                // In fixed-size mode, or when a selection exists and the press is inside it, no
                // new selection is started here.
                if (!IsFixedCropMode && !hasCropSelection)
                {
                    BeginCrop(point);
                }
            }
            else if (currentTool == EditorTool.Draw)
            {
                // Ctrlが押され、かつ現在選択中の図形がある場合は図形を移動する
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && selectedElement is Shape selectedShape && IsShapeInActiveDrawCategory(selectedShape))
                {
                    if (GetSelectedDrawShapeMoveBounds(selectedShape).Contains(point))
                    {
                        isCtrlMovingSelectedDrawShape = true;
                        ctrlMovingDrawShape = selectedShape;
                        ctrlMoveMouseStart = point;
                        ctrlMoveElementLeft = GetCanvasLeft(selectedShape);
                        ctrlMoveElementTop = GetCanvasTop(selectedShape);
                        ctrlMoveChanged = false;
                        WorkspaceHost.CaptureMouse();
                        WorkspaceHost.Cursor = Cursors.SizeAll;
                        e.Handled = true;
                        return;
                    }
                }

                BeginDrawing(point);
            }
            else if (currentTool == EditorTool.Bubble)
            {
                BeginBubble(point);
            }
            else if (currentTool == EditorTool.Paint)
            {
                // The paint bucket acts once on press, and no drag state is started.
                ApplyPaintBucketAt(point);
                FinishPaintBucketOneShot();
            }
            else if (currentTool == EditorTool.Mosaic)
            {
                // The mosaic selection starts as a zero-size rectangle at the press point. Capture
                // keeps move and release events coming even if the pointer leaves the canvas.
                isDrawing = true;
                dragStart = point;
                InteractionCanvas.CaptureMouse();

                Canvas.SetLeft(MosaicSelectionRectangle, point.X);
                Canvas.SetTop(MosaicSelectionRectangle, point.Y);
                MosaicSelectionRectangle.Width = 0;
                MosaicSelectionRectangle.Height = 0;
                MosaicSelectionRectangle.Visibility = Visibility.Visible;
            }

            // Reached by every tool branch that did not return early, including tools with no
            // branch here.
            e.Handled = true;
        }

        private void InteractionCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves matter only between a press that set `isDrawing` and its release.
            if (!isDrawing)
            {
                return;
            }

            Point point = ClampToCanvas(e.GetPosition(InteractionCanvas));

            if (currentTool == EditorTool.Crop)
            {
                UpdateCrop(point);
            }
            else if (currentTool == EditorTool.Draw)
            {
                // 自由ペンは連続入力中のポインタ位置を滑らかにし、折れ線として追加します。
                if (IsPenKind(GetShapeKind()))
                {
                    if (activePolyline == null)
                    {
                        return;
                    }

                    // Exponential smoothing driven by the slider. u = slider / 20 is clamped to
                    // [0,1] and alpha = e^(−3.2u). Each move goes alpha of the way from the
                    // smoothed point toward the pointer. A slider value of 10 gives alpha ≈ 0.20,
                    // and 20 gives ≈ 0.04. A value of 0, or the first move of a stroke, follows
                    // the pointer exactly.
                    double smoothing = PenStabilizationSlider?.Value ?? 0.0;
                    Point smoothedPoint;

                    if (smoothing <= 0 || !stabilizedPenPoint.HasValue)
                    {
                        stabilizedPenPoint = point;
                    }
                    else
                    {
                        double u = Math.Clamp(smoothing / 20.0, 0.0, 1.0);
                        double alpha = Math.Exp(-3.2 * u);
                        Point p = stabilizedPenPoint.Value;
                        stabilizedPenPoint = new Point(
                            p.X + (point.X - p.X) * alpha,
                            p.Y + (point.Y - p.Y) * alpha);
                    }

                    smoothedPoint = stabilizedPenPoint.Value;
                    // Points closer than half a pixel to the last one are dropped to keep the
                    // polyline small.
                    if (activePolyline.Points.Count == 0 || (smoothedPoint - activePolyline.Points[activePolyline.Points.Count - 1]).Length >= 0.5)
                    {
                        activePolyline.Points.Add(smoothedPoint);
                    }
                    return;
                }

                UpdatePreviewShape(point);
            }
            else if (currentTool == EditorTool.Bubble)
            {
                UpdateBubblePreview(point);
            }
            else if (currentTool == EditorTool.Mosaic)
            {
                // Min and absolute value normalise the rectangle so dragging in any direction
                // gives a positive size.
                double x = Math.Min(dragStart.X, point.X);
                double y = Math.Min(dragStart.Y, point.Y);
                double width = Math.Abs(point.X - dragStart.X);
                double height = Math.Abs(point.Y - dragStart.Y);

                Canvas.SetLeft(MosaicSelectionRectangle, x);
                Canvas.SetTop(MosaicSelectionRectangle, y);
                MosaicSelectionRectangle.Width = width;
                MosaicSelectionRectangle.Height = height;
            }
        }

        private void InteractionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isDrawing)
            {
                return;
            }

            // The flag is cleared and capture released before any commit, so a later move cannot
            // reach the preview code.
            isDrawing = false;
            InteractionCanvas.ReleaseMouseCapture();

            if (currentTool == EditorTool.Crop)
            {
                // Selections narrower or shorter than 3 pixels count as a stray click and are
                // discarded.
                if (cropSelection.Width < 3 || cropSelection.Height < 3)
                {
                    ResetCropSelection();
                    return;
                }

                hasCropSelection = true;
                CropInlineExecuteButton.IsEnabled = true;
                ShowCropHandles();
                UpdateCropMask();
                UpdateCropFields();
                return;
            }

            if (currentTool == EditorTool.Bubble && previewElement != null)
            {
                bool previewIsSvg = IsSvgMaterialItem(previewElement);
                bool addedSuccessfully = false;
                // Bubbles or SVG items under 12 pixels on either side are removed as accidental.
                // In both outcomes the tool returns to Select with nothing selected.
                if (previewElement.Width < 12 || previewElement.Height < 12)
                {
                    DrawingCanvas.Children.Remove(previewElement);
                }
                else
                {
                    MakeElementEditable(previewElement);
                    addedSuccessfully = true;
                    MarkModified();
                    PushHistorySnapshot();
                    RequestSkiaBridgeRedraw();
                }

                previewElement = null;
                pendingSvgBubbleBitmap = null;
                pendingSvgBubbleSourcePath = null;
                SelectTool(EditorTool.Select);
                selectedElement = null;
                UpdateSelectionVisuals();
                UpdateToolHeader();
                UpdateObjectActionButtons();
                if (addedSuccessfully)
                {
                    StatusText.Text = previewIsSvg
                        ? "SVG素材を追加しました。必要なら選択・移動でクリックして選び直してください。"
                        : "吹き出しを追加しました。必要なら選択・移動でクリックして選び直してください。";
                }
                else
                {
                    StatusText.Text = previewIsSvg ? "SVG素材の作成をキャンセルしました。" : "吹き出しの作成をキャンセルしました。";
                }
                return;
            }

            if (currentTool == EditorTool.Mosaic)
            {
                double left = Canvas.GetLeft(MosaicSelectionRectangle);
                double top = Canvas.GetTop(MosaicSelectionRectangle);
                double width = MosaicSelectionRectangle.Width;
                double height = MosaicSelectionRectangle.Height;

                MosaicSelectionRectangle.Visibility = Visibility.Collapsed;

                // Drags under 3 pixels on either side only hide the rectangle, without changing
                // the image or history.
                if (width >= 3 && height >= 3)
                {
                    ApplyMosaicToBaseBitmap(left, top, width, height, mosaicBlockSize);
                    MarkModified();
                    PushHistorySnapshot();
                    StatusText.Text = "モザイクを適用しました。続けて別の範囲もドラッグできます。";
                }
                return;
            }

            if (currentTool == EditorTool.Draw && previewElement != null)
            {
                if (IsPenKind(GetShapeKind()))
                {
                    // A pen press without a real stroke leaves at most one point. Airbrush gets a
                    // second point 0.01 pixel away so the polyline has length. Other pens are
                    // replaced by a filled dot.
                    if (previewElement is Polyline freehandPolyline && freehandPolyline.Points.Count <= 1)
                    {
                        ShapeKind penKind = GetShapeKind();
                        if (penKind == ShapeKind.Airbrush)
                        {
                            Point airbrushPoint = freehandPolyline.Points.Count == 1 ? freehandPolyline.Points[0] : dragStart;
                            Point secondPoint = new Point(airbrushPoint.X + 0.01, airbrushPoint.Y + 0.01);
                            freehandPolyline.Points.Clear();
                            freehandPolyline.Points.Add(airbrushPoint);
                            freehandPolyline.Points.Add(secondPoint);
                        }
                        else
                        {
                            Point dotCenter = freehandPolyline.Points.Count == 1 ? freehandPolyline.Points[0] : dragStart;
                            // The dot is the stroke thickness wide, at least 1 pixel, centred on
                            // the click: an ellipse for round pens and a square for the square
                            // pen.
                            double dotThickness = Math.Max(1, freehandPolyline.StrokeThickness);
                            int originalIndex = DrawingCanvas.Children.IndexOf(freehandPolyline);
                            DrawingCanvas.Children.Remove(freehandPolyline);

                            Shape replacement;
                            if (penKind != ShapeKind.SquarePen)
                            {
                                replacement = new Ellipse
                                {
                                    Width = dotThickness,
                                    Height = dotThickness,
                                    Fill = freehandPolyline.Stroke,
                                    Stroke = freehandPolyline.Stroke,
                                    StrokeThickness = 0,
                                    Opacity = freehandPolyline.Opacity,
                                    Tag = penKind.ToString()
                                };
                            }
                            else
                            {
                                replacement = new System.Windows.Shapes.Rectangle
                                {
                                    Width = dotThickness,
                                    Height = dotThickness,
                                    Fill = freehandPolyline.Stroke,
                                    Stroke = freehandPolyline.Stroke,
                                    StrokeThickness = 0,
                                    Opacity = freehandPolyline.Opacity,
                                    Tag = penKind.ToString()
                                };
                            }

                            double replacementWidth = replacement is System.Windows.Shapes.Rectangle replacementRectangle ? replacementRectangle.Width : dotThickness;
                            double replacementHeight = replacement is System.Windows.Shapes.Rectangle replacementRectangleForHeight ? replacementRectangleForHeight.Height : dotThickness;
                            Canvas.SetLeft(replacement, dotCenter.X - replacementWidth / 2.0);
                            Canvas.SetTop(replacement, dotCenter.Y - replacementHeight / 2.0);
                            // Reinserting at the removed polyline's index keeps the dot at the
                            // same stacking position. An index equal to `Count` is valid for
                            // `Insert` when the polyline was the topmost child.
                            if (originalIndex >= 0 && originalIndex <= DrawingCanvas.Children.Count)
                            {
                                DrawingCanvas.Children.Insert(originalIndex, replacement);
                            }
                            else
                            {
                                DrawingCanvas.Children.Add(replacement);
                            }
                            previewElement = replacement;
                        }
                    }
                }

                // Stroke state is cleared so the next press starts fresh, and the new shape is
                // left unselected so drawing can continue.
                MakeElementEditable(previewElement);
                previewElement = null;
                activePolyline = null;
                stabilizedPenPoint = null;
                selectedElement = null;
                MarkModified();
                PushHistorySnapshot();
                UpdateSelectionVisuals();
                UpdateToolHeader();
                UpdateObjectActionButtons();
                StatusText.Text = "図形・線を追加しました。続けて描けます。編集したい場合は「選択・移動」で選び直してください。";
            }
        }

        /// <summary>
        /// Limits a point to the `InteractionCanvas` declared `Width` and `Height`, not its
        /// rendered size.
        /// </summary>
        private Point ClampToCanvas(Point point)
        {
            return new Point(
                Math.Clamp(point.X, 0, InteractionCanvas.Width),
                Math.Clamp(point.Y, 0, InteractionCanvas.Height));
        }

        /// <summary>
        /// True only for the eight resize handles of the crop frame.
        /// </summary>
        private bool IsCropHandleThumb(Thumb thumb)
        {
            return thumb == CropHandleTopLeft ||
                   thumb == CropHandleTop ||
                   thumb == CropHandleTopRight ||
                   thumb == CropHandleLeft ||
                   thumb == CropHandleRight ||
                   thumb == CropHandleBottomLeft ||
                   thumb == CropHandleBottom ||
                   thumb == CropHandleBottomRight;
        }

        /// <summary>
        /// Starts a free-form crop drag from a zero-size rectangle at the clamped point. The
        /// execute button stays disabled and the handles hidden until the release accepts a
        /// selection at least 3 pixels on each side.
        /// </summary>
        private void BeginCrop(Point point)
        {
            dragStart = ClampToCanvas(point);
            isDrawing = true;
            hasCropSelection = false;
            HideCropHandles();
            CropInlineExecuteButton.IsEnabled = false;
            CropSelectionRectangle.Visibility = Visibility.Visible;
            cropSelection = new Rect(dragStart.X, dragStart.Y, 0, 0);
            InteractionCanvas.CaptureMouse();
            ApplyCropRect();
        }
    }
}
