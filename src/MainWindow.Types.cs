/*
 * Holds the main window's nested helper types: the editor's enums, the native structs used for
 * monitor queries, and the handler objects that keep state for a color picker dialog, a screen
 * eyedropper overlay and a WebP conversion message exchange. In the color picker, mouse positions
 * on the saturation/value canvas and the hue strip go through SetSaturationValue and
 * SetHueFromPoint, and the hex text box goes through parsing into SetColor. The eyedropper session
 * maps overlay coordinates onto a captured screen bitmap and refreshes a 5×5 sample for its lens.
 * The WebP request completes its TaskCompletionSource from whichever web message carries its id.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SkiaSharp;
using Svg.Skia;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace Rectalog;

public partial class MainWindow : Window
{
    private enum EditorTool { Select, Crop, Text, Draw, Icon, Bubble, Mosaic, Paint }
    private enum DrawCategory { Freehand, Shapes }
    private enum ShapeKind { Pen, SquarePen, Airbrush, Line, Rectangle, RoundedRectangle, Ellipse, FilledRectangle, FilledRoundedRectangle, FilledEllipse }
    private enum FilmEffectPreset { Warm, Cool, Vivid, Fade, Cinema, Cross }
    private enum BitmapEditOperation { Sepia, Grayscale, RotateLeft, RotateRight, Mirror, FlipVertical }
    private enum ImageEffectKind { Adjust, Sharpen, Backlight, Bloom, Film, Sepia, Grayscale }
    private enum LayerMove { ToFront, Forward, Backward, ToBack }

    private struct CanvasTemplate
    {
        public FrameworkElementFactory canvas;
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order so the struct matches the native record
    /// it is marshalled to. The same holds by default for the two plain structs below, which it
    /// embeds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct NativeMonitorInfo
    {
        public int cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public uint dwFlags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private sealed partial class ColorPickerContext
    {
        /// <summary>
        /// Only tracks while the left button is held, so hovering over the canvas never changes the
        /// color.
        /// </summary>
        internal void OnSvCanvasMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SetSaturationValue(e.GetPosition(svCanvas));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the release position one last time before dropping capture, so a quick click
        /// without any move still sets the color.
        /// </summary>
        internal void OnSvCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            SetSaturationValue(e.GetPosition(svCanvas));
            if (svCanvas.IsMouseCaptured)
            {
                svCanvas.ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        internal void OnHueAreaMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and up events coming to the hue strip even when the
            // pointer leaves it mid-drag.
            hueArea.CaptureMouse();
            SetHueFromPoint(e.GetPosition(hueArea));
            e.Handled = true;
        }

        internal void OnHueAreaMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SetHueFromPoint(e.GetPosition(hueArea));
                e.Handled = true;
            }
        }

        internal void OnHueAreaMouseUp(object sender, MouseButtonEventArgs e)
        {
            SetHueFromPoint(e.GetPosition(hueArea));
            if (hueArea.IsMouseCaptured)
            {
                hueArea.ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Normalises the text by prepending '#' when absent, then accepts only a 7-character
        /// result. For example, "008066" becomes "#008066" and parses, while "#0A6" is rejected by
        /// length before parsing is tried. Returns whether the color was applied.
        /// </summary>
        internal bool TryApplyHexText(bool showError)
        {
            string hex = hexBox.Text.Trim();
            if (!hex.StartsWith("#", StringComparison.Ordinal))
            {
                hex = "#" + hex;
            }
            if (hex.Length == 7)
            {
                try
                {
                    var color = (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    SetColor(color, true);
                    return true;
                }
                catch
                {
                }
            }
            if (showError)
            {
                // The message asks for the six-digit #RRGGBB form.
                System.Windows.MessageBox.Show(dialog, "色コードは #RRGGBB の6桁で入力してください。\n例：#008066", "色コード", MessageBoxButton.OK, MessageBoxImage.Information);
                // Raising updatingHex around the write makes OnHexTextChanged skip this
                // programmatic change instead of reparsing it.
                updatingHex = true;
                hexBox.Text = ColorToRgbHex(selected);
                // Caret to end, then focus and select all, so the user can retype at once.
                hexBox.CaretIndex = hexBox.Text.Length;
                updatingHex = false;
                hexBox.Focus();
                hexBox.SelectAll();
            }
            return false;
        }

        /// <summary>
        /// Live preview while typing: incomplete or unparsable input is silently ignored rather
        /// than reported, leaving the current color unchanged.
        /// </summary>
        internal void OnHexTextChanged(object sender, TextChangedEventArgs e)
        {
            if (updatingHex)
            {
                return;
            }
            string hex = hexBox.Text.Trim();
            if (!hex.StartsWith("#", StringComparison.Ordinal))
            {
                hex = "#" + hex;
            }
            if (hex.Length != 7)
            {
                return;
            }
            try
            {
                var color = (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                SetColor(color, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Leaving the box applies valid text quietly; invalid text stays without a message.
        /// </summary>
        internal void OnHexBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TryApplyHexText(false);
        }

        internal void OnHexBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter validates with an error message.
                TryApplyHexText(true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Saves the dialog's position and hit-test state, moves the dialog outside the virtual
        /// screen (past its top-left corner by its own size plus 200) and makes it click-through
        /// while owner.ShowScreenEyedropper runs. It restores all three afterwards whether or not a
        /// color came back.
        /// </summary>
        internal void OnEyedropperClick(object sender, RoutedEventArgs e)
        {
            double left = dialog.Left;
            double top = dialog.Top;
            bool hitTestVisible = dialog.IsHitTestVisible;
            dialog.IsHitTestVisible = false;
            dialog.Left = SystemParameters.VirtualScreenLeft - dialog.Width - 200d;
            dialog.Top = SystemParameters.VirtualScreenTop - dialog.Height - 200d;
            WpfColor? picked = owner.ShowScreenEyedropper();
            dialog.Left = left;
            dialog.Top = top;
            dialog.IsHitTestVisible = hitTestVisible;
            if (picked.HasValue)
            {
                SetColor(picked.Value, true);
            }
            // Re-activating brings the dialog back to the front and returns keyboard focus to the
            // hex box.
            dialog.Activate();
            hexBox.Focus();
            hexBox.CaretIndex = hexBox.Text.Length;
        }

        internal void OnOkClick(object sender, RoutedEventArgs e)
        {
            // OK re-validates the hex text first; an invalid entry shows the message and keeps the
            // dialog open, leaving accepted false.
            if (!TryApplyHexText(true))
            {
                return;
            }
            accepted = true;
            dialog.Close();
        }

        internal void OnCancelClick(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        /// <summary>
        /// The three layered elements are stretched to the canvas's actual size because a Canvas
        /// does not size its children. Only then can the picker state be synced from the selected
        /// color.
        /// </summary>
        internal void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            hueBase.Width = svCanvas.ActualWidth;
            hueBase.Height = svCanvas.ActualHeight;
            whiteOverlay.Width = svCanvas.ActualWidth;
            whiteOverlay.Height = svCanvas.ActualHeight;
            blackOverlay.Width = svCanvas.ActualWidth;
            blackOverlay.Height = svCanvas.ActualHeight;
            SyncFromSelected(true);
        }

        internal void OnDialogSizeChanged(object sender, SizeChangedEventArgs e)
        {
            hueBase.Width = svCanvas.ActualWidth;
            hueBase.Height = svCanvas.ActualHeight;
            whiteOverlay.Width = svCanvas.ActualWidth;
            whiteOverlay.Height = svCanvas.ActualHeight;
            blackOverlay.Width = svCanvas.ActualWidth;
            blackOverlay.Height = svCanvas.ActualHeight;
            // After resizing, the markers are repositioned for the new canvas size.
            UpdateSvMarkers();
        }

        internal void OnHueSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHueMarker();
        }
    }

    private sealed class SwatchClickHandler
    {
        public string hex;
        public ColorPickerContext pickerContext;

        /// <summary>
        /// Each swatch button gets its own handler instance carrying that swatch's hex string.
        /// </summary>
        internal void ApplyStoredHex(object sender, RoutedEventArgs e)
        {
            var color = (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            pickerContext.SetColor(color, true);
        }
    }

    private sealed class EyedropperSession
    {
        public BitmapSource screenSnapshot;
        public Window overlay;
        public Canvas lens;
        public DateTime lastPixelRefresh;
        public byte[] samplePixels;
        public WriteableBitmap sampleBitmap;
        public Canvas overlayRoot;
        public WpfColor? pickedColor;

        /// <summary>
        /// Clamps the coordinates into the bitmap, then copies one pixel with a 4-byte stride.
        /// Bytes 2, 1 and 0 are read as red, green and blue, so a 32-bit blue-green-red byte order
        /// is assumed and the fourth byte is ignored.
        /// </summary>
        internal WpfColor GetPixelColor(int px, int py)
        {
            int x = Math.Clamp(px, 0, screenSnapshot.PixelWidth - 1);
            int y = Math.Clamp(py, 0, screenSnapshot.PixelHeight - 1);
            byte[] pixel = new byte[4];
            screenSnapshot.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return WpfColor.FromRgb(pixel[2], pixel[1], pixel[0]);
        }

        /// <summary>
        /// The 97-unit lens is centred on the pointer by subtracting 48.5 and clamped inside the
        /// overlay. Math.Max(0) keeps the clamp range valid when the overlay is smaller than the
        /// lens, since Math.Clamp throws when min exceeds max.
        /// </summary>
        internal WpfColor UpdateLensAt(WpfPoint localMouse, bool forcePixelRefresh = false)
        {
            double lensLeft = Math.Clamp(localMouse.X - 48.5, 0d, Math.Max(0d, overlay.ActualWidth - 97d));
            double lensTop = Math.Clamp(localMouse.Y - 48.5, 0d, Math.Max(0d, overlay.ActualHeight - 97d));
            Canvas.SetLeft(lens, lensLeft);
            Canvas.SetTop(lens, lensTop);
            // Maps overlay units to snapshot pixels by proportion, e.g. X 960 on a 1920-wide
            // overlay over a 3840-pixel snapshot gives ratio 0.5 and pixel round(0.5 × 3839) =
            // 1920. A zero-size overlay maps to pixel 0.
            double ratioX = overlay.ActualWidth <= 0d ? 0d : localMouse.X / overlay.ActualWidth;
            double ratioY = overlay.ActualHeight <= 0d ? 0d : localMouse.Y / overlay.ActualHeight;
            int pixelX = (int)Math.Round(ratioX * (screenSnapshot.PixelWidth - 1));
            int pixelY = (int)Math.Round(ratioY * (screenSnapshot.PixelHeight - 1));
            pixelX = Math.Clamp(pixelX, 0, screenSnapshot.PixelWidth - 1);
            pixelY = Math.Clamp(pixelY, 0, screenSnapshot.PixelHeight - 1);
            DateTime now = DateTime.UtcNow;
            // The 5×5 sample refreshes at most once every 33 ms unless forced. A snapshot narrower
            // or shorter than 5 pixels skips it, because the copy rectangle would not fit.
            if ((forcePixelRefresh || (now - lastPixelRefresh).TotalMilliseconds >= 33d) && screenSnapshot.PixelWidth >= 5 && screenSnapshot.PixelHeight >= 5)
            {
                lastPixelRefresh = now;
                // The window starts 2 pixels before the target so the target sits in the centre,
                // and it shifts inward near the edges.
                int sampleX = Math.Clamp(pixelX - 2, 0, Math.Max(0, screenSnapshot.PixelWidth - 5));
                int sampleY = Math.Clamp(pixelY - 2, 0, Math.Max(0, screenSnapshot.PixelHeight - 5));
                // A stride of 20 is 5 pixels × 4 bytes, so samplePixels must hold at least 100
                // bytes.
                screenSnapshot.CopyPixels(new Int32Rect(sampleX, sampleY, 5, 5), samplePixels, 20, 0);
                sampleBitmap.WritePixels(new Int32Rect(0, 0, 5, 5), samplePixels, 20, 0);
            }
            return GetPixelColor(pixelX, pixelY);
        }

        internal void OnOverlayMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            UpdateLensAt(e.GetPosition(overlayRoot), false);
        }

        internal void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click forces a fresh sample, stores the color, and closes with a true dialog
            // result.
            pickedColor = UpdateLensAt(e.GetPosition(overlay), true);
            overlay.DialogResult = true;
            overlay.Close();
            e.Handled = true;
        }

        internal void OnOverlayKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes with a false result and leaves pickedColor unset.
            if (e.Key == Key.Escape)
            {
                overlay.DialogResult = false;
                overlay.Close();
                e.Handled = true;
            }
        }

        internal void OnOverlayLoaded(object sender, RoutedEventArgs e)
        {
            // Activating and focusing the overlay lets it receive the Escape key without a prior
            // click.
            overlay.Activate();
            overlay.Focus();
            Keyboard.Focus(overlay);
            WpfPoint position = Mouse.GetPosition(overlayRoot);
            // When the pointer position is NaN or outside the overlay, the lens starts at the
            // centre instead.
            if (double.IsNaN(position.X) || double.IsNaN(position.Y) || position.X < 0d || position.Y < 0d || position.X > overlay.ActualWidth || position.Y > overlay.ActualHeight)
            {
                position = new WpfPoint(overlay.ActualWidth / 2d, overlay.ActualHeight / 2d);
            }
            UpdateLensAt(position, true);
        }
    }

    private sealed class WebPConversionRequest
    {
        public string requestId;
        public TaskCompletionSource<string> completionSource;

        /// <summary>
        /// Ignores any message whose "id" is missing or differs from requestId, so several requests
        /// can listen on the same WebView at once. The Try* completion calls make later messages
        /// for an already finished request no-ops.
        /// </summary>
        internal void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
                JsonElement root = document.RootElement;
                if (!root.TryGetProperty("id", out JsonElement id) || id.GetString() != requestId)
                {
                    return;
                }
                if (root.TryGetProperty("error", out JsonElement error))
                {
                    // Falls back to a message saying the WebP conversion failed when the error
                    // value is null.
                    string message = error.GetString() ?? "WebPへの変換に失敗しました。";
                    completionSource.TrySetException(new InvalidOperationException(message));
                    return;
                }
                // Both a missing "data" property and a blank string fault the task with a message
                // that the compression result could not be obtained.
                if (!root.TryGetProperty("data", out JsonElement data))
                {
                    completionSource.TrySetException(new InvalidOperationException("WebP圧縮結果を取得できませんでした。"));
                    return;
                }
                string result = data.GetString();
                if (string.IsNullOrWhiteSpace(result))
                {
                    completionSource.TrySetException(new InvalidOperationException("WebP圧縮結果を取得できませんでした。"));
                    return;
                }
                completionSource.TrySetResult(result);
            }
            catch (Exception ex)
            {
                completionSource.TrySetException(ex);
            }
        }
    }
}
