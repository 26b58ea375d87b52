/*
 * Renders the editor surface to a bitmap, encodes it, and reports encoded sizes, with WebP handled
 * by a hidden WebView2 whose canvas does the compression. WebP requests are serialized by
 * webpEncoderLock, and the WebView2 is set up lazily by a task cached in
 * webpEncoderInitializationTask, which later calls reuse. Pixels reach the page as a base64 PNG
 * data URL, and the WebP bytes come back as base64 in a web message matched by a per-request id.
 * AddExifToWebp can then splice an EXIF chunk into the resulting RIFF container. The remaining
 * helpers read and clamp control values, search the visual tree, and format names and sizes for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the RIFF container chunk by chunk. Any existing EXIF chunks are dropped, a VP8X
        /// extended header is ensured with its EXIF flag (0x08) set, and the new EXIF payload is
        /// appended last. width and height are used only when no VP8X chunk exists, to fill its
        /// canvas size fields.
        /// </summary>
        private static byte[] AddExifToWebp(byte[] webpBytes, byte[] exifBytes, int width, int height)
        {
            // Only the "RIFF" and "WEBP" tags are checked; the RIFF size at bytes 4..7 is ignored
            // because it is recomputed at the end.
            if (webpBytes.Length < 12 ||
                webpBytes[0] != (byte)'R' || webpBytes[1] != (byte)'I' || webpBytes[2] != (byte)'F' || webpBytes[3] != (byte)'F' ||
                webpBytes[8] != (byte)'W' || webpBytes[9] != (byte)'E' || webpBytes[10] != (byte)'B' || webpBytes[11] != (byte)'P')
            {
                throw new InvalidDataException("WebPデータの形式を確認できませんでした。");
            }

            var chunks = new List<(string FourCc, byte[] Data)>();
            var offset = 12;
            // Each chunk starts with an 8-byte header: a four-character code and then the payload
            // size. Fewer than 8 remaining bytes end the loop, so such a tail is dropped.
            while (offset + 8 <= webpBytes.Length)
            {
                var fourCc = new string(new[]
                {
                    (char)webpBytes[offset],
                    (char)webpBytes[offset + 1],
                    (char)webpBytes[offset + 2],
                    (char)webpBytes[offset + 3]
                });
                var size = BitConverter.ToUInt32(webpBytes, offset + 4);
                var dataOffset = offset + 8;
                // int plus uint is evaluated as long here, so a very large size cannot wrap around
                // before it is compared with the buffer length.
                if (dataOffset + size > webpBytes.Length)
                {
                    throw new InvalidDataException("WebPチャンクが破損しています。");
                }

                var data = new byte[(int)size];
                Buffer.BlockCopy(webpBytes, dataOffset, data, 0, (int)size);

                if (!string.Equals(fourCc, "EXIF", StringComparison.Ordinal))
                {
                    chunks.Add((fourCc, data));
                }

                // RIFF pads odd payloads to an even length. For example, size 13 at dataOffset 20
                // moves to 34 (20 + 13 + 1).
                offset = dataOffset + (int)size + ((size & 1) == 1 ? 1 : 0);
            }

            var vp8xIndex = chunks.FindIndex(chunk => string.Equals(chunk.FourCc, "VP8X", StringComparison.Ordinal));
            if (vp8xIndex >= 0)
            {
                var updated = chunks[vp8xIndex].Data;
                // A VP8X payload is 10 bytes: one flag byte, three reserved bytes, then 24-bit
                // width-1 and height-1. Bit 0x08 of the flag byte marks EXIF.
                if (updated.Length < 10)
                {
                    throw new InvalidDataException("WebPのVP8Xチャンクが不正です。");
                }

                updated[0] |= 0x08;
                chunks[vp8xIndex] = ("VP8X", updated);
            }
            else
            {
                // The new header's flags mirror the chunks present: 0x10 alpha, 0x20 ICC profile,
                // 0x04 XMP, 0x02 animation, plus 0x08 for the EXIF chunk added below.
                byte flags = 0x08;
                if (chunks.Any(chunk => chunk.FourCc == "ALPH")) flags |= 0x10;
                if (chunks.Any(chunk => chunk.FourCc == "ICCP")) flags |= 0x20;
                if (chunks.Any(chunk => chunk.FourCc == "XMP ")) flags |= 0x04;
                if (chunks.Any(chunk => chunk.FourCc is "ANIM" or "ANMF")) flags |= 0x02;

                var vp8x = new byte[10];
                vp8x[0] = flags;
                // Canvas sizes are stored minus one. For example, width 1920 is stored as 1919 =
                // 0x00077F, written as 7F 07 00. Math.Max keeps a zero width from becoming -1.
                WriteUInt24LittleEndian(vp8x, 4, Math.Max(0, width - 1));
                WriteUInt24LittleEndian(vp8x, 7, Math.Max(0, height - 1));
                // VP8X is inserted at index 0 so it precedes every other chunk.
                chunks.Insert(0, ("VP8X", vp8x));
            }

            chunks.Add(("EXIF", exifBytes));

            using var output = new MemoryStream();
            output.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            // Placeholder for the RIFF size, patched once the total length is known.
            output.Write(new byte[] { 0, 0, 0, 0 });
            output.Write(new byte[] { (byte)'W', (byte)'E', (byte)'B', (byte)'P' });

            foreach (var chunk in chunks)
            {
                var fourCc = chunk.FourCc;
                var data = chunk.Data;
                var header = new[] { (byte)fourCc[0], (byte)fourCc[1], (byte)fourCc[2], (byte)fourCc[3] };
                output.Write(header);
                output.Write(BitConverter.GetBytes((uint)data.Length));
                output.Write(data);
                // The pad byte follows the data but is not counted in the chunk's size field,
                // which stays the odd payload length.
                if ((data.Length & 1) == 1)
                {
                    output.WriteByte(0);
                }
            }

            var result = output.ToArray();
            // The RIFF size excludes the 8 bytes of "RIFF" and the size field itself, so a
            // 1000-byte result stores 992.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)(result.Length - 8)), 0, result, 4, 4);
            return result;
        }

        /// <summary>
        /// Writes the low 24 bits least significant byte first; higher bits are discarded.
        /// </summary>
        private static void WriteUInt24LittleEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
        }

        /// <summary>
        /// Gets the size by fully encoding the bitmap and returning the byte count. The bitmap is
        /// first adapted by PrepareBitmapForSaveFormat. Only the exact string ".webp" takes the
        /// WebView2 path; every other extension goes to EncodeBitmapToStandardBytes.
        /// </summary>
        private async Task<long> GetEncodedByteCountAsync(BitmapSource bitmap, string extension, int quality, bool preserveTransparency)
        {
            bitmap = PrepareBitmapForSaveFormat(bitmap, extension, preserveTransparency);

            if (extension == ".webp")
            {
                var webpBytes = await EncodeBitmapToWebpWithChromiumAsync(bitmap, quality);
                return webpBytes.Length;
            }

            var imageBytes = EncodeBitmapToStandardBytes(bitmap, extension, quality);
            return imageBytes.Length;
        }

        private async Task<byte[]> EncodeBitmapToWebpWithChromiumAsync(BitmapSource bitmap, int quality)
        {
            // The lock spans initialization and the whole round trip, so only one request drives
            // the shared WebView2 at a time. The outer finally releases it on every path.
            await webpEncoderLock.WaitAsync();
            try
            {
                await EnsureWebpEncoderReadyAsync();

                if (webpEncoderWebView?.CoreWebView2 == null)
                {
                    throw new InvalidOperationException("WebP圧縮エンジンを初期化できませんでした。");
                }

                using var pngStream = BitmapToPngStream(bitmap);
                // PNG carries the pixels, including alpha, into the page losslessly as a data URL.
                var pngBase64 = Convert.ToBase64String(pngStream.ToArray());
                // Quality 0..100 maps to the canvas 0..1 range, with a floor of 0.1. Invariant
                // culture guarantees a "." decimal separator inside the script; "0.00" keeps every
                // whole quality, so 85 becomes 0.85.
                var normalizedQuality = Math.Clamp(quality / 100.0, 0.1, 1.0);
                var qualityText = normalizedQuality.ToString("0.00", CultureInfo.InvariantCulture);
                // The "N" format gives 32 hex digits with no dashes, which fit inside the script's
                // single-quoted string literal. The id also lets the handler ignore replies meant
                // for other requests.
                var requestId = Guid.NewGuid().ToString("N");
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the WebMessageReceived callback.
                var completionSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Skips blank messages and those whose id differs. An "error" string faults the
                // task, and a "data" string completes it. A parse failure also faults it. A
                // matching message with neither field leaves the task pending until the timeout.
                // The Try methods make repeated messages harmless.
                void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(args.WebMessageAsJson))
                        {
                            return;
                        }

                        using var document = JsonDocument.Parse(args.WebMessageAsJson);
                        if (!document.RootElement.TryGetProperty("id", out var idElement) ||
                            !string.Equals(idElement.GetString(), requestId, StringComparison.Ordinal))
                        {
                            return;
                        }

                        if (document.RootElement.TryGetProperty("error", out var errorElement) &&
                            errorElement.ValueKind == JsonValueKind.String)
                        {
                            completionSource.TrySetException(new InvalidOperationException(errorElement.GetString()));
                            return;
                        }

                        if (document.RootElement.TryGetProperty("data", out var dataElement) &&
                            dataElement.ValueKind == JsonValueKind.String)
                        {
                            completionSource.TrySetResult(dataElement.GetString()!);
                        }
                    }
                    catch (Exception ex)
                    {
                        completionSource.TrySetException(ex);
                    }
                }

                // The handler is attached before the script runs so a fast reply cannot be missed.
                webpEncoderWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                try
                {
                    // $$ makes single braces literal JavaScript and {{...}} the C# holes. The
                    // outer function returns true at once, and the async body posts the result
                    // later. The bytes are turned into a binary string in 0x8000-byte slices,
                    // which bounds the argument count of each fromCharCode spread, before btoa.
                    var script = $$"""
                    (() => {
                        const requestId = '{{requestId}}';

                        (async () => {
                            try {
                                const img = new Image();
                                img.src = 'data:image/png;base64,{{pngBase64}}';

                                await img.decode();

                                const canvas = document.createElement('canvas');
                                canvas.width = img.naturalWidth;
                                canvas.height = img.naturalHeight;

                                const ctx = canvas.getContext('2d');
                                if (!ctx) {
                                    throw new Error('Canvas 2D context を作成できませんでした。');
                                }

                                ctx.clearRect(0, 0, canvas.width, canvas.height);
                                ctx.drawImage(img, 0, 0);

                                const blob = await new Promise((resolve, reject) => {
                                    canvas.toBlob((result) => {
                                        if (result) {
                                            resolve(result);
                                        } else {
                                            reject(new Error('WebPへの変換に失敗しました。'));
                                        }
                                    }, 'image/webp', {{qualityText}});
                                });

                                const buffer = await blob.arrayBuffer();
                                const bytes = new Uint8Array(buffer);

                                let binary = '';
                                const chunkSize = 0x8000;

                                for (let i = 0; i < bytes.length; i += chunkSize) {
                                    const chunk = bytes.subarray(i, Math.min(i + chunkSize, bytes.length));
                                    binary += String.fromCharCode(...chunk);
                                }

                                chrome.webview.postMessage({
                                    id: requestId,
                                    data: btoa(binary)
                                });
                            } catch (error) {
                                chrome.webview.postMessage({
                                    id: requestId,
                                    error: error instanceof Error ? error.message : String(error)
                                });
                            }
                        })();

                        return true;
                    })()
                    """;

                    // This completes when the script's outer function returns, not when encoding
                    // finishes; the result arrives through the handler.
                    await webpEncoderWebView.CoreWebView2.ExecuteScriptAsync(script);

                    // Waits at most 30 seconds. On timeout the finally detaches the handler, so a
                    // late reply is dropped.
                    var completed = await Task.WhenAny(completionSource.Task, Task.Delay(TimeSpan.FromSeconds(30)));
                    if (completed != completionSource.Task)
                    {
                        throw new TimeoutException("WebP圧縮エンジンの準備に時間がかかっています。もう一度お試しください。");
                    }

                    // Awaiting the task rethrows any exception set by the handler, such as a
                    // page-side error message.
                    var base64 = await completionSource.Task;
                    return Convert.FromBase64String(base64);
                }
                finally
                {
                    // Detached on every path, so handlers never pile up across requests.
                    webpEncoderWebView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                }
            }
            finally
            {
                webpEncoderLock.Release();
            }
        }

        /// <summary>
        /// Once assigned, the same task is returned to every later caller, so initialization runs
        /// at most once per window.
        /// </summary>
        private Task EnsureWebpEncoderReadyAsync()
        {
            webpEncoderInitializationTask ??= InitializeWebpEncoderAsync();
            return webpEncoderInitializationTask;
        }

        private async Task InitializeWebpEncoderAsync()
        {
            if (webpEncoderWebView == null)
            {
                // The WebView2 must sit in the visual tree to start, so the window's Content has
                // to be a Panel it can be added to.
                if (Content is not Panel contentPanel)
                {
                    throw new InvalidOperationException("WebP圧縮エンジンを配置できませんでした。");
                }

                // A 1x1 control pushed off-screen by the negative margin, with hit testing and
                // focus disabled, so it never shows or takes input.
                webpEncoderWebView = new WebView2
                {
                    Width = 1,
                    Height = 1,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(-100, -100, 0, 0),
                    IsHitTestVisible = false,
                    Focusable = false
                };

                contentPanel.Children.Add(webpEncoderWebView);
            }

            try
            {
                // The browser profile lives under LocalApplicationData\Rectalog\WebView2; the
                // folder is created before the environment uses it.
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Rectalog",
                    "WebView2");
                Directory.CreateDirectory(userDataFolder);

                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
                await webpEncoderWebView.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex)
            {
                // Any startup failure is rethrown as one InvalidOperationException that keeps the
                // original as its inner exception.
                throw new InvalidOperationException(
                    "WebP圧縮に必要な Microsoft Edge WebView2 Runtime を起動できませんでした。Windows Update または Edge の更新後にもう一度お試しください。",
                    ex);
            }
        }

        /// <summary>
        /// The position is reset to 0 so the caller can read from the start. The caller owns and
        /// disposes the stream.
        /// </summary>
        private static MemoryStream BitmapToPngStream(BitmapSource bitmap)
        {
            var stream = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Hides the grid and selection chrome, renders EditorSurface at the image's pixel size,
        /// then restores the UI. UpdateLayout runs after each visibility change so the render sees
        /// it.
        /// </summary>
        private BitmapSource RenderEditorBitmap()
        {
            if (currentBitmap == null)
            {
                throw new InvalidOperationException("画像が読み込まれていません。");
            }

            var previousGridVisibility = GridOverlay.Visibility;
            var shouldRestoreGrid = gridVisible;
            if (shouldRestoreGrid)
            {
                GridOverlay.Visibility = System.Windows.Visibility.Hidden;
                EditorSurface.UpdateLayout();
            }

            try
            {
                // The Skia path returns early without touching selection chrome; the finally still
                // restores the grid.
                if (SkiaBridgeEnabled)
                {
                    return RenderSkiaBridgeCompositeBitmap();
                }

                // selectedElement is saved before the chrome is hidden and put back afterward,
                // then UpdateSelectionVisuals redraws the selection.
                var previousSelectedElement = selectedElement;
                HideTextSelectionChromeOnly();
                HideImageSelectionChromeOnly();
                EditorSurface.UpdateLayout();

                // At 96 DPI one device-independent unit equals one pixel, so the output matches
                // currentBitmap's pixel dimensions.
                var rtb = new RenderTargetBitmap(
                    currentBitmap.PixelWidth,
                    currentBitmap.PixelHeight,
                    96,
                    96,
                    PixelFormats.Pbgra32);

                rtb.Render(EditorSurface);
                // Freezing makes the bitmap immutable and usable from other threads.
                rtb.Freeze();
                selectedElement = previousSelectedElement;
                UpdateSelectionVisuals();
                return rtb;
            }
            finally
            {
                if (shouldRestoreGrid)
                {
                    GridOverlay.Visibility = previousGridVisibility;
                }
            }
        }

        private double GetSelectedFontSize()
        {
            // Unparseable text falls back to a 28 font size. Parsed values are clamped to
            // 6..MaxTextFontSize.
            return double.TryParse(
                FontSizeComboBox.Text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value)
                ? Math.Clamp(value, 6, MaxTextFontSize)
                : 28;
        }

        private double GetStrokeWidth()
        {
            // Widths below 1 are raised to 1.
            return Math.Max(1, StrokeWidthSlider.Value);
        }

        /// <summary>
        /// Clears both size labels so stale sizes are not shown after an edit.
        /// </summary>
        private void MarkModified()
        {
            FileSizeText.Text = "";
            EstimatedSizeText.Text = "";
        }

        private static double GetCanvasLeft(FrameworkElement element)
        {
            // Canvas.GetLeft returns NaN when no position is set; that is treated as 0.
            var value = Canvas.GetLeft(element);
            return double.IsNaN(value) ? 0 : value;
        }

        private static double GetCanvasTop(FrameworkElement element)
        {
            var value = Canvas.GetTop(element);
            return double.IsNaN(value) ? 0 : value;
        }

        /// <summary>
        /// Lines and polylines prefer the stored geometry angle. Otherwise a RotateTransform gives
        /// its angle, and a TransformGroup sums all its rotations, for example 30 and 350 sum to
        /// 380, before NormalizeAngle. Any other transform gives 0.
        /// </summary>
        private static double GetElementAngle(FrameworkElement element)
        {
            if ((element is Line || element is Polyline) && TryGetStoredGeometryAngle(element, out var storedAngle))
            {
                return NormalizeAngle(storedAngle);
            }

            switch (element.RenderTransform)
            {
                case RotateTransform rotate:
                    return NormalizeAngle(rotate.Angle);
                case TransformGroup group:
                    var total = 0.0;
                    foreach (var child in group.Children)
                    {
                        if (child is RotateTransform rotateChild)
                        {
                            total += rotateChild.Angle;
                        }
                    }

                    return NormalizeAngle(total);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Depth-first search in child order that returns the first T whose Tag's string form
        /// equals tag, or null if none matches.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject parent, string tag) where T : FrameworkElement
        {
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed && typed.Tag?.ToString() == tag)
                {
                    return typed;
                }

                var nested = FindDescendant<T>(child, tag);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static Brush BrushFromHex(string hex)
        {
            // Accepts strings ColorConverter understands, such as "#FF0000".
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Tags are compared case-insensitively with the chosen hex. The match gets a 3-pixel blue
        /// border and the others a 1-pixel grey one. Non-button children are skipped.
        /// </summary>
        private static void UpdatePaletteSelection(Panel panel, string selectedHex)
        {
            foreach (var child in panel.Children)
            {
                if (child is not Button button)
                {
                    continue;
                }

                var isSelected = string.Equals(button.Tag?.ToString(), selectedHex, StringComparison.OrdinalIgnoreCase);
                button.BorderBrush = isSelected
                    ? new SolidColorBrush(Color.FromRgb(37, 116, 216))
                    : new SolidColorBrush(Color.FromRgb(184, 189, 197));
                button.BorderThickness = isSelected ? new Thickness(3) : new Thickness(1);
            }
        }

        /// <summary>
        /// Shortens names longer than 28 characters, keeping the extension after an ellipsis. For a
        /// 40-character ".png" name, baseMaxLen = 28 - 1 - 4 = 23, giving 23 + 1 + 4 = 28
        /// characters. If the extension is too long to fit, the name is cut at 27 characters plus
        /// the ellipsis.
        /// </summary>
        private static string FormatHeaderFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.Length <= 28)
            {
                return fileName ?? string.Empty;
            }

            var ext = System.IO.Path.GetExtension(fileName);
            var baseMaxLen = 28 - "…".Length - ext.Length;
            if (baseMaxLen < 1)
            {
                return fileName.Substring(0, Math.Max(1, 28 - "…".Length)) + "…";
            }

            return fileName.Substring(0, baseMaxLen) + "…" + ext;
        }

        /// <summary>
        /// Uses 1024-based units and the current culture's decimal separator. For example, 1536
        /// gives "1.5 KB" and 1048576 gives "1 MB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:0.#} KB";
            }

            return $"{bytes / 1024.0 / 1024.0:0.##} MB";
        }
    }
}
