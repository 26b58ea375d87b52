/*
 * Lets the user pick a colour from the screen and keeps the editor's undo history.
 * ShowScreenEyedropper freezes a snapshot of the current monitor's work area in device pixels. It
 * then covers that area with a borderless, almost transparent topmost window that shows a
 * magnifier lens over the snapshot and returns the clicked pixel's colour. Two monitor helpers
 * supply the same work area in device-independent units for placing the window and in pixels for
 * capturing and sampling. The rest are small colour helpers, plus PushHistorySnapshot and
 * CaptureSnapshot, which record the drawing canvas's objects into a redo-truncating history of at
 * most 30 entries shared through the history, historyIndex, restoringHistory and currentBitmap
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfColor = System.Windows.Media.Color;
using WpfRect = System.Windows.Rect;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the picked colour, or null when capture fails, the user presses Esc, or the
        /// picker closes without a click. The whole interaction runs inside a modal ShowDialog
        /// call.
        /// </summary>
        private WpfColor? ShowScreenEyedropper()
        {
            WpfColor? pickedColor = null;
            var ownerArea = GetOwnerMonitorWorkAreaDip();
            var ownerPixelArea = GetOwnerMonitorWorkAreaPixels();
            // The screen is captured before the picker window exists, so the lens and the click
            // read this frozen image, not the live screen, and the overlay never appears in it.
            BitmapSource screenSnapshot;
            try
            {
                screenSnapshot = CaptureScreenRegion(ownerPixelArea.X, ownerPixelArea.Y, ownerPixelArea.Width, ownerPixelArea.Height);
            }
            catch
            {
                // Any capture failure, including the InvalidOperationException thrown by
                // CaptureScreenRegion, ends the pick with no colour and no window shown.
                return null;
            }

            // The window is sized in device-independent units to the same work area that was
            // captured in pixels. Its alpha-1 background is practically invisible but not fully
            // transparent, so a window with AllowsTransparency still receives the mouse over its
            // whole area.
            var picker = new Window
            {
                Left = ownerArea.Left,
                Top = ownerArea.Top,
                Width = ownerArea.Width,
                Height = ownerArea.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = new SolidColorBrush(WpfColor.FromArgb(1, 0, 0, 0)),
                Topmost = true,
                ShowInTaskbar = false,
                Cursor = Cursors.None
            };

            // The root canvas also gets an alpha-1 background so that MouseMove fires anywhere on
            // it, not only over the lens or the chip.
            var pickerRoot = new Canvas
            {
                Background = new SolidColorBrush(WpfColor.FromArgb(1, 0, 0, 0)),
                Cursor = Cursors.None
            };

            // The hint chip ignores hit testing so clicks over it still reach the window's click
            // handler.
            var infoChip = new Border
            {
                Width = 350,
                Background = new SolidColorBrush(WpfColor.FromArgb(225, 28, 31, 36)),
                BorderBrush = new SolidColorBrush(WpfColor.FromArgb(160, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 7, 12, 7),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = "中央の赤枠が取得色　クリック：決定　Esc：キャンセル",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 12.5,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };
            // Centres the 350-wide chip horizontally, but never closer than 8 to the left edge;
            // for a 1920-wide area the left is (1920 - 350) / 2 = 785.
            Canvas.SetLeft(infoChip, Math.Max(8, (ownerArea.Width - infoChip.Width) / 2));
            Canvas.SetTop(infoChip, 14);
            pickerRoot.Children.Add(infoChip);

            // The lens samples a 5 by 5 block; the buffer holds 5 × 5 × 4 = 100 BGRA bytes, with a
            // stride of 5 × 4 = 20 bytes per row.
            var pickerBitmap = new WriteableBitmap(5, 5, 96, 96, PixelFormats.Bgra32, null);
            var samplePixels = new byte[100];
            // 95 = 5 × 19, so each sampled pixel becomes a 19-unit cell when the bitmap is
            // stretched.
            var pickerImage = new WpfImage
            {
                Width = 95,
                Height = 95,
                Stretch = System.Windows.Media.Stretch.Fill,
                Source = pickerBitmap,
                IsHitTestVisible = false
            };
            // Nearest-neighbour scaling keeps each magnified pixel a flat square instead of a blur
            // between neighbours.
            RenderOptions.SetBitmapScalingMode(pickerImage, BitmapScalingMode.NearestNeighbor);

            // The elliptical clip cuts the square grid to a circle of the same 95-unit size, and
            // aliased edges keep the thin grid lines sharp.
            var pixelGrid = new Canvas { Width = 95, Height = 95, IsHitTestVisible = false, Clip = new EllipseGeometry(new WpfRect(0, 0, 95, 95)) };
            RenderOptions.SetEdgeMode(pixelGrid, EdgeMode.Aliased);
            pixelGrid.Children.Add(pickerImage);
            // Draws four vertical and four horizontal lines at 19, 38, 57 and 76, the borders
            // between the five cells.
            for (int i = 1; i < 5; i++)
            {
                double offset = i * 19;
                pixelGrid.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = offset,
                    Y1 = 0,
                    X2 = offset,
                    Y2 = 95,
                    Stroke = new SolidColorBrush(WpfColor.FromArgb(65, 0, 0, 0)),
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                });
                pixelGrid.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = 0,
                    Y1 = offset,
                    X2 = 95,
                    Y2 = offset,
                    Stroke = new SolidColorBrush(WpfColor.FromArgb(65, 0, 0, 0)),
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                });
            }
            // The red square marks cell index 2 (samplingSize / 2), the one matching the pointer
            // pixel; 2 × 19 = 38 is its left and top.
            var redCenterRect = new System.Windows.Shapes.Rectangle
            {
                Width = 19,
                Height = 19,
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 2,
                Fill = System.Windows.Media.Brushes.Transparent,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(redCenterRect, 38);
            Canvas.SetTop(redCenterRect, 38);
            pixelGrid.Children.Add(redCenterRect);
            // The ring is 2 units wider than the 95-unit grid, and the grid is offset by 1 inside
            // the 97-unit lens, so the outline sits just around the clipped circle.
            var pixelSampleRing = new System.Windows.Shapes.Ellipse
            {
                Width = 97, Height = 97,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)),
                StrokeThickness = 1,
                Fill = System.Windows.Media.Brushes.Transparent,
                SnapsToDevicePixels = false,
                IsHitTestVisible = false
            };
            var lens = new Canvas { Width = 97, Height = 97, IsHitTestVisible = false, SnapsToDevicePixels = true };
            Canvas.SetLeft(pixelGrid, 1);
            Canvas.SetTop(pixelGrid, 1);
            lens.Children.Add(pixelGrid);
            lens.Children.Add(pixelSampleRing);
            // The large Z index keeps the lens drawn above the hint chip when the two overlap.
            Panel.SetZIndex(lens, 1000);
            pickerRoot.Children.Add(lens);
            // Starting at DateTime.MinValue makes the first refresh pass the time check below.
            var lastPixelRefresh = DateTime.MinValue;

            // Copies the 5 by 5 block centred on a screen pixel from the snapshot into the lens
            // bitmap.
            void RefreshPixels(int sampleX, int sampleY)
            {
                // Refreshes closer together than 24 ms are dropped, which limits the copies done
                // while the mouse moves fast.
                if ((DateTime.UtcNow - lastPixelRefresh).TotalMilliseconds < 24)
                {
                    return;
                }
                lastPixelRefresh = DateTime.UtcNow;
                int samplingSize = 5;
                int width = samplingSize;
                int height = samplingSize;
                int centerOffset = samplingSize / 2;
                // Near the top or left edge the block start is clamped to the work-area origin
                // instead of going negative in snapshot coordinates.
                int startX = Math.Max(ownerPixelArea.X, sampleX - centerOffset);
                int startY = Math.Max(ownerPixelArea.Y, sampleY - centerOffset);
                int maxWidth = ownerPixelArea.X + ownerPixelArea.Width - startX;
                int maxHeight = ownerPixelArea.Y + ownerPixelArea.Height - startY;
                // Near the right or bottom edge the lens keeps its previous pixels. For example,
                // with the area ending at x = 1920 and sampleX = 1919, startX is 1917 and maxWidth
                // is 3, which is less than 5, so nothing is copied.
                if (maxWidth < width || maxHeight < height)
                {
                    return;
                }

                // The capture is opaque, but its fourth byte may be 0, so alpha is set to 255.
                screenSnapshot.CopyPixels(new Int32Rect(startX - ownerPixelArea.X, startY - ownerPixelArea.Y, width, height), samplePixels, 20, 0);
                for (int i = 3; i < samplePixels.Length; i += 4) samplePixels[i] = 255;
                // Writes the whole 5 by 5 buffer into the lens bitmap with the same 20-byte stride
                // used for the copy.
                pickerBitmap.WritePixels(new Int32Rect(0, 0, 5, 5), samplePixels, 20, 0);
            }

            void UpdatePicker()
            {
                // Windows Forms MousePosition gives the pointer in screen pixels, the same space
                // as the capture and the work-area pixel rectangle. The lens is placed in the
                // picker's own units and centred on the pointer, so its red centre cell sits on
                // the pixel that is sampled.
                var screenPoint = System.Windows.Forms.Control.MousePosition;
                // Converts the screen-pixel pointer into the root canvas's units, which differ
                // from pixels when display scaling is not 100%.
                WpfPoint pointer = pickerRoot.PointFromScreen(new WpfPoint(screenPoint.X, screenPoint.Y));
                // Subtracting half the 97-unit lens (48.5) centres the lens on the pointer.
                Canvas.SetLeft(lens, pointer.X - lens.Width / 2);
                Canvas.SetTop(lens, pointer.Y - lens.Height / 2);
                RefreshPixels(screenPoint.X, screenPoint.Y);
                // OverrideCursor hides the cursor for the whole application, not just this window,
                // so the lens alone shows the pointer; it is reset after ShowDialog returns.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.None;
            }

            // Listening on the root canvas works across the full window because of the canvas's
            // alpha-1 background.
            pickerRoot.MouseMove += (_, _) => UpdatePicker();
            // The preview event on the window fires for a click anywhere, even over elements that
            // do not hit test.
            picker.PreviewMouseLeftButtonDown += (_, _) =>
            {
                var screenPoint = System.Windows.Forms.Control.MousePosition;
                // The usual path reads the snapshot at the pointer minus the work-area origin, the
                // same offset RefreshPixels uses, so the chosen pixel is the one under the red
                // cell.
                if (screenSnapshot.PixelWidth >= 5 && screenSnapshot.PixelHeight >= 5)
                {
                    pickedColor = ReadPixel(screenSnapshot, screenPoint.X - ownerPixelArea.X, screenPoint.Y - ownerPixelArea.Y);
                }
                else if (screenPoint.X >= 0 && screenPoint.Y >= 0 && screenPoint.X < screenSnapshot.PixelWidth && screenPoint.Y < screenSnapshot.PixelHeight)
                {
                    // For a snapshot smaller than 5 by 5, the pointer is used as snapshot
                    // coordinates directly, and only when it falls inside the image. Otherwise
                    // pickedColor stays null.
                    pickedColor = ReadPixel(screenSnapshot, screenPoint.X, screenPoint.Y);
                }
                // Setting DialogResult closes the modal window and makes ShowDialog return true,
                // even if no colour was read.
                picker.DialogResult = true;
            };
            picker.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Marking Esc handled keeps it from reaching other handlers before the dialog
                    // closes with false.
                    e.Handled = true;
                    picker.DialogResult = false;
                }
            };

            // Positions the lens and fills it once on load, so it is correct before the first
            // mouse move.
            picker.Loaded += (_, _) => UpdatePicker();
            picker.Content = pickerRoot;
            bool? accepted = picker.ShowDialog();
            // The hidden cursor set by UpdatePicker is given back once the picker is closed.
            Mouse.OverrideCursor = null;
            // A colour is returned only when the dialog ended through a click; Esc or any other
            // close yields null.
            return accepted == true ? pickedColor : null;
        }

        /// <summary>
        /// Copies a rectangle of the screen, given in device pixels, into a frozen BitmapSource
        /// using GDI. It throws InvalidOperationException when the screen DC cannot be obtained or
        /// BitBlt fails.
        /// </summary>
        private static BitmapSource CaptureScreenRegion(int x, int y, int width, int height)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero) throw new InvalidOperationException("画面を取得できませんでした。");
            IntPtr memoryDc = IntPtr.Zero;
            IntPtr bitmap = IntPtr.Zero;
            IntPtr previousBitmap = IntPtr.Zero;
            try
            {
                // The memory DC and bitmap are created compatible with the screen DC so BitBlt can
                // copy into them directly.
                memoryDc = CreateCompatibleDC(screenDc);
                bitmap = CreateCompatibleBitmap(screenDc, width, height);
                // The previous bitmap is kept so it can be selected back before the new one is
                // deleted.
                previousBitmap = SelectObject(memoryDc, bitmap);
                const int SRCCOPY = 0x00CC0020;
                if (!BitBlt(memoryDc, 0, 0, width, height, screenDc, x, y, SRCCOPY))
                {
                    throw new InvalidOperationException("画面を取得できませんでした。");
                }
                // CreateBitmapSourceFromHBitmap builds a WPF bitmap from the GDI bitmap; an empty
                // source rect takes the whole bitmap.
                BitmapSource result = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the result immutable and usable from other threads.
                result.Freeze();
                return result;
            }
            finally
            {
                // The steps run in reverse order of creation, and only for handles that were
                // actually obtained. The original bitmap is reselected first, because a GDI bitmap
                // cannot be deleted while it is still selected into a DC.
                if (previousBitmap != IntPtr.Zero && memoryDc != IntPtr.Zero) SelectObject(memoryDc, previousBitmap);
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        /// <summary>
        /// Formats as "#RRGGBB" in uppercase hex and drops alpha; for example, R 255, G 8, B 0
        /// gives "#FF0800".
        /// </summary>
        private static string ColorToRgbHex(WpfColor color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// Returns the work area of the monitor holding this window in device-independent units,
        /// for sizing and placing the picker.
        /// </summary>
        private WpfRect GetOwnerMonitorWorkAreaDip()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero)
                {
                    // The monitor is chosen by MonitorFromWindow with flag 2 for this window's
                    // handle; rcWork is that monitor's work area in device pixels.
                    var monitor = MonitorFromWindow(handle, 2);
                    var info = new NativeMonitorInfo { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMonitorInfo>() };
                    if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                    {
                        var topLeft = new WpfPoint(info.rcWork.Left, info.rcWork.Top);
                        var bottomRight = new WpfPoint(info.rcWork.Right, info.rcWork.Bottom);
                        var source = PresentationSource.FromVisual(this);
                        if (source?.CompositionTarget != null)
                        {
                            // TransformFromDevice turns pixels into device-independent units; at
                            // 150% scaling, pixels 0,0 to 2880,1800 become 0,0 to 1920,1200.
                            var fromDevice = source.CompositionTarget.TransformFromDevice;
                            topLeft = fromDevice.Transform(topLeft);
                            bottomRight = fromDevice.Transform(bottomRight);
                            return new WpfRect(topLeft, bottomRight);
                        }
                        // With no composition target to convert through, the pixel rectangle is
                        // returned unchanged.
                        return new WpfRect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right - info.rcWork.Left, info.rcWork.Bottom - info.rcWork.Top);
                    }
                }
            }
            catch
            {
            }
            // When there is no window handle, no monitor info, or any exception, the fallback is
            // SystemParameters.WorkArea.
            return SystemParameters.WorkArea;
        }

        /// <summary>
        /// Pixel counterpart of GetOwnerMonitorWorkAreaDip, used for the capture and for turning
        /// screen coordinates into snapshot coordinates. Unlike that method, it catches no
        /// exceptions.
        /// </summary>
        private Int32Rect GetOwnerMonitorWorkAreaPixels()
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                var monitor = MonitorFromWindow(handle, 2);
                var info = new NativeMonitorInfo { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMonitorInfo>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                {
                    // Width and height are floored at 1 so the capture and Int32Rect always get a
                    // positive size.
                    return new Int32Rect(info.rcWork.Left, info.rcWork.Top, Math.Max(1, info.rcWork.Right - info.rcWork.Left), Math.Max(1, info.rcWork.Bottom - info.rcWork.Top));
                }
            }

            // The fallback rounds SystemParameters.WorkArea to whole numbers and applies the same
            // minimum size of 1.
            return new Int32Rect(
                (int)Math.Round(SystemParameters.WorkArea.Left),
                (int)Math.Round(SystemParameters.WorkArea.Top),
                Math.Max(1, (int)Math.Round(SystemParameters.WorkArea.Width)),
                Math.Max(1, (int)Math.Round(SystemParameters.WorkArea.Height)));
        }

        /// <summary>
        /// Converts HSV to RGB using the chroma, secondary and offset values c, x and m, choosing
        /// the channel order by 60-degree hue sector.
        /// </summary>
        private static WpfColor HsvToRgb(double hue, double saturation, double value)
        {
            // Wraps any hue into 0 to 360, negatives included; -30 becomes (-30 + 360) % 360 =
            // 330, and 360 becomes 0.
            hue = (hue % 360 + 360) % 360;
            saturation = Math.Clamp(saturation, 0, 1);
            value = Math.Clamp(value, 0, 1);

            double c = value * saturation;
            // Worked example: hue 90, saturation 1 and value 1 give c = 1, x = 1 - |1.5 - 1| = 0.5
            // and m = 0. That falls in the "< 120" sector (0.5, 1, 0), so the result is RGB (128,
            // 255, 0), because Math.Round rounds 127.5 to the even 128.
            double x = c * (1 - Math.Abs((hue / 60.0) % 2 - 1));
            double m = value - c;
            var (r1, g1, b1) = hue switch
            {
                < 60 => (c, x, 0.0),
                < 120 => (x, c, 0.0),
                < 180 => (0.0, c, x),
                < 240 => (0.0, x, c),
                < 300 => (x, 0.0, c),
                _ => (c, 0.0, x)
            };
            // Adding m lifts every channel by the same amount, and scaling by 255 maps 0 to 1 onto
            // byte range.
            return WpfColor.FromRgb(
                (byte)Math.Round((r1 + m) * 255),
                (byte)Math.Round((g1 + m) * 255),
                (byte)Math.Round((b1 + m) * 255));
        }

        /// <summary>
        /// Builds a padded text box with a bottom margin so stacked colour rows are spaced apart.
        /// </summary>
        private static TextBox CreateColorInputBox(string initialText)
        {
            return new TextBox
            {
                Text = initialText,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Puts the label in column 0 and the box in column 1 of the given row. The caller's grid
        /// needs those rows and columns defined, or WPF places the children in its last row or
        /// column.
        /// </summary>
        private static void AddColorRow(Grid root, int row, string label, TextBox box)
        {
            var labelBlock = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(labelBlock, row);
            Grid.SetColumn(labelBlock, 0);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            root.Children.Add(labelBlock);
            root.Children.Add(box);
        }

        /// <summary>
        /// Parses a plain integer 0 to 255 with invariant culture, so surrounding spaces and a
        /// leading sign are accepted. Out-of-range text such as "256" or "-1" returns false with 0.
        /// </summary>
        private static bool TryParseByte(string text, out byte value)
        {
            if (byte.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Records the current state as a new undo step. It does nothing while a history restore is
        /// in progress or when no bitmap is loaded.
        /// </summary>
        private void PushHistorySnapshot()
        {
            if (restoringHistory || currentBitmap == null)
            {
                return;
            }

            var snapshot = CaptureSnapshot();
            // A new step after an undo drops the redo branch; with 5 entries and index 2, entries
            // 3 and 4 are removed before adding.
            if (historyIndex < history.Count - 1)
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            }

            history.Add(snapshot);
            // The history is capped at 30: a 31st entry pushes out the oldest, and the index then
            // points at the new last entry, 29.
            if (history.Count > 30)
            {
                history.RemoveAt(0);
            }
            historyIndex = history.Count - 1;
            UpdateUndoRedoButtons();
        }

        /// <summary>
        /// Builds a snapshot of the current bitmap and one state per recognised child of
        /// DrawingCanvas, in child order so z-order is kept. It throws if no bitmap is loaded,
        /// which is why PushHistorySnapshot checks first.
        /// </summary>
        private EditorSnapshot CaptureSnapshot()
        {
            if (currentBitmap == null)
            {
                throw new InvalidOperationException();
            }

            var objects = new List<EditorObjectState>();
            // The order of the type checks matters: tagged Grids, bubble Paths and the
            // fill-overlay Image are matched before the generic shape branches. Children of any
            // other type are not recorded.
            foreach (UIElement element in DrawingCanvas.Children)
            {
                if (element is Grid textItem && textItem.Tag?.ToString() == "TextItem")
                {
                    var text = FindDescendant<TextBlock>(textItem, "TextContent");
                    // A text item without its TextContent block is skipped, not recorded
                    // half-filled.
                    if (text == null)
                    {
                        continue;
                    }
                    objects.Add(new EditorObjectState
                    {
                        Kind = "Text",
                        Left = GetCanvasLeft(textItem),
                        Top = GetCanvasTop(textItem),
                        Width = textItem.Width,
                        Height = textItem.Height,
                        Angle = GetElementAngle(textItem),
                        Text = GetTextItemStyle(textItem).SourceText,
                        FontFamily = text.FontFamily.Source,
                        FontSize = text.FontSize,
                        Foreground = text.Foreground is SolidColorBrush brush ? brush.Color.ToString() : "#111111",
                        TextBold = GetTextItemStyle(textItem).Bold,
                        TextItalic = GetTextItemStyle(textItem).Italic,
                        TextUnderline = GetTextItemStyle(textItem).Underline,
                        TextVertical = GetTextItemStyle(textItem).Vertical,
                        TextAntiAlias = GetTextItemStyle(textItem).AntiAlias,
                        TextOpacity = GetTextItemStyle(textItem).Opacity,
                        TextOutlineEnabled = GetTextItemStyle(textItem).OutlineEnabled,
                        TextOutlineColor = GetTextItemStyle(textItem).OutlineColor,
                        TextOutlineThickness = GetTextItemStyle(textItem).OutlineThickness,
                        TextShadowEnabled = GetTextItemStyle(textItem).ShadowEnabled,
                        TextShadowColor = GetTextItemStyle(textItem).ShadowColor,
                        TextShadowBlur = GetTextItemStyle(textItem).ShadowBlur,
                        TextShadowOpacity = GetTextItemStyle(textItem).ShadowOpacity,
                        TextShadowX = GetTextItemStyle(textItem).ShadowX,
                        TextShadowY = GetTextItemStyle(textItem).ShadowY,
                        TextAnchor = GetTextItemStyle(textItem).Anchor,
                        TextAlignment = GetTextItemStyle(textItem).Alignment,
                        TextFillMode = GetTextItemStyle(textItem).FillMode,
                        TextRainbowDirection = GetTextItemStyle(textItem).RainbowDirection,
                        TextGradientColor1 = GetTextItemStyle(textItem).GradientColor1,
                        TextGradientColor2 = GetTextItemStyle(textItem).GradientColor2,
                        TextGradientColor3 = GetTextItemStyle(textItem).GradientColor3,
                        TextSmoothColorBoundaries = GetTextItemStyle(textItem).SmoothColorBoundaries,
                        ObjectFlipX = GetGenericObjectFlipX(textItem),
                        ObjectFlipY = GetGenericObjectFlipY(textItem)
                    });
                }
                else if (element is Grid imageItem && imageItem.Tag?.ToString() == "ImageItem")
                {
                    var image = FindDescendant<WpfImage>(imageItem, "ImportedImage");
                    // Image items are recorded only when the inner image holds a BitmapSource.
                    if (image?.Source is BitmapSource source)
                    {
                        objects.Add(new EditorObjectState
                        {
                            Kind = "Image",
                            Left = GetCanvasLeft(imageItem),
                            Top = GetCanvasTop(imageItem),
                            Width = imageItem.Width,
                            Height = imageItem.Height,
                            Angle = GetElementAngle(imageItem),
                            ObjectBitmap = source,
                            ObjectUid = imageItem.Uid ?? "",
                            ObjectSourcePath = IsBootstrapIconItem(imageItem) ? GetBootstrapIconPath(imageItem) ?? "" : IsSvgMaterialItem(imageItem) ? GetSvgMaterialSourcePath(imageItem) ?? "" : "",
                            ObjectColor = IsBootstrapIconItem(imageItem) ? GetBootstrapIconColor(imageItem) : IsSvgMaterialItem(imageItem) ? GetSvgMaterialFillColor(imageItem) : "",
                            ObjectSecondaryColor = IsSvgMaterialItem(imageItem) ? GetSvgMaterialStrokeColor(imageItem) : "",
                            ObjectTertiaryColor = IsSvgMaterialItem(imageItem) ? GetSvgMaterialShadowColor(imageItem) : "",
                            ObjectShadowEnabled = !IsSvgMaterialItem(imageItem) || GetSvgMaterialShadowEnabled(imageItem),
                            ObjectFlipX = GetImageItemFlipX(imageItem),
                            ObjectFlipY = GetImageItemFlipY(imageItem),
                            Opacity = imageItem.Opacity
                        });
                    }
                }
                else if (element is System.Windows.Shapes.Path bubble && bubble.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) == true)
                {
                    // The tag has the form "Bubble:Type:Tail". "Bubble:Cloud:Right" gives type
                    // Cloud and tail Right, and missing parts default to "Oval" and "Left".
                    var parts = (bubble.Tag?.ToString() ?? "").Split(':');
                    objects.Add(new EditorObjectState
                    {
                        Kind = "Bubble",
                        Left = GetCanvasLeft(bubble),
                        Top = GetCanvasTop(bubble),
                        Width = bubble.Width,
                        Height = bubble.Height,
                        Stroke = GetShapeStrokeHex(bubble),
                        Fill = GetShapeFillHex(bubble),
                        StrokeWidth = bubble.StrokeThickness,
                        GeometryData = bubble.Data?.ToString(CultureInfo.InvariantCulture) ?? "",
                        BubbleType = parts.Length > 1 ? parts[1] : "Oval",
                        BubbleTail = parts.Length > 2 ? parts[2] : "Left",
                        Angle = GetElementAngle(bubble),
                        ObjectFlipX = GetBubbleFlipX(bubble),
                        ObjectFlipY = GetBubbleFlipY(bubble),
                        Opacity = bubble.Opacity
                    });
                }
                else if (element is WpfImage fillOverlay && fillOverlay.Tag?.ToString() == "PaintFillOverlay" && fillOverlay.Source is BitmapSource fillSource)
                {
                    objects.Add(new EditorObjectState
                    {
                        Kind = "PaintOverlay",
                        Left = GetCanvasLeft(fillOverlay),
                        Top = GetCanvasTop(fillOverlay),
                        Width = fillOverlay.Width,
                        Height = fillOverlay.Height,
                        ObjectBitmap = fillSource
                    });
                }
                else if (element is WpfRectangle rectangle)
                {
                    // A rectangle's tag, when present, becomes its Kind, so tagged rectangles keep
                    // their role; the same applies to ellipses and polylines.
                    objects.Add(new EditorObjectState
                    {
                        Kind = rectangle.Tag?.ToString() ?? "Rectangle",
                        Left = GetCanvasLeft(rectangle),
                        Top = GetCanvasTop(rectangle),
                        Width = rectangle.Width,
                        Height = rectangle.Height,
                        Stroke = GetShapeStrokeHex(rectangle),
                        Fill = GetShapeFillHex(rectangle),
                        StrokeWidth = rectangle.StrokeThickness,
                        Angle = GetElementAngle(rectangle),
                        Opacity = rectangle.Opacity
                    });
                }
                else if (element is System.Windows.Shapes.Ellipse ellipse)
                {
                    objects.Add(new EditorObjectState
                    {
                        Kind = ellipse.Tag?.ToString() ?? "Ellipse",
                        Left = GetCanvasLeft(ellipse),
                        Top = GetCanvasTop(ellipse),
                        Width = ellipse.Width,
                        Height = ellipse.Height,
                        Stroke = GetShapeStrokeHex(ellipse),
                        Fill = GetShapeFillHex(ellipse),
                        StrokeWidth = ellipse.StrokeThickness,
                        Angle = GetElementAngle(ellipse),
                        Opacity = ellipse.Opacity
                    });
                }
                else if (element is System.Windows.Shapes.Line line)
                {
                    // Lines store their endpoints instead of a width and height.
                    objects.Add(new EditorObjectState
                    {
                        Kind = "Line",
                        Left = GetCanvasLeft(line),
                        Top = GetCanvasTop(line),
                        X1 = line.X1,
                        Y1 = line.Y1,
                        X2 = line.X2,
                        Y2 = line.Y2,
                        Stroke = GetShapeStrokeHex(line),
                        StrokeWidth = line.StrokeThickness,
                        Angle = GetElementAngle(line),
                        Opacity = line.Opacity
                    });
                }
                else if (element is System.Windows.Shapes.Polyline polyline)
                {
                    objects.Add(new EditorObjectState
                    {
                        Kind = polyline.Tag?.ToString() ?? "Pen",
                        Left = GetCanvasLeft(polyline),
                        Top = GetCanvasTop(polyline),
                        Stroke = GetShapeStrokeHex(polyline),
                        StrokeWidth = polyline.StrokeThickness,
                        Angle = GetElementAngle(polyline),
                        Points = polyline.Points.Select(p => new WpfPoint(p.X, p.Y)).ToList(),
                        Opacity = polyline.Opacity
                    });
                }
            }

            return new EditorSnapshot
            {
                Bitmap = currentBitmap,
                Objects = objects
            };
        }

        /// <summary>
        /// Lists the canvas children with the same filters and in the same order as
        /// CaptureSnapshot. Because of this, the i-th element matches the i-th object state of a
        /// snapshot taken at the same moment.
        /// </summary>
        private List<FrameworkElement> GetHistoryTrackedElements()
        {
            var list = new List<FrameworkElement>();
            foreach (UIElement element in DrawingCanvas.Children)
            {
                // These conditions repeat the skip rules of CaptureSnapshot: text items need
                // TextContent and image items need a BitmapSource, so skipped children never shift
                // the pairing.
                if (element is Grid textItem && textItem.Tag?.ToString() == "TextItem" && FindDescendant<TextBlock>(textItem, "TextContent") != null)
                {
                    list.Add(textItem);
                }
                else if (element is Grid imageItem && imageItem.Tag?.ToString() == "ImageItem" && FindDescendant<WpfImage>(imageItem, "ImportedImage")?.Source is BitmapSource)
                {
                    list.Add(imageItem);
                }
                else if (element is System.Windows.Shapes.Path bubble && bubble.Tag?.ToString()?.StartsWith("Bubble:", StringComparison.Ordinal) == true)
                {
                    list.Add(bubble);
                }
                else if (element is WpfImage fillOverlay && fillOverlay.Tag?.ToString() == "PaintFillOverlay" && fillOverlay.Source is BitmapSource)
                {
                    list.Add(fillOverlay);
                }
                else if (element is WpfRectangle || element is System.Windows.Shapes.Ellipse || element is System.Windows.Shapes.Line || element is System.Windows.Shapes.Polyline)
                {
                    list.Add((FrameworkElement)element);
                }
            }
            return list;
        }
    }

}
