using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rectalog;

public partial class MainWindow
{
    // ------------------------------------------------------------
    // Screen eyedropper
    // ------------------------------------------------------------

    /// <summary>
    /// Lets the user click any pixel on the monitor that holds this window and returns its opaque
    /// colour. Returns false when the pick is cancelled with Escape, nothing is read, or the screen
    /// cannot be captured.
    /// </summary>
    private bool TryPickScreenColor(out Color color)
    {
        color = Colors.Black;
        Color? picked;
        // The window the eyedropper was started from (the colour picker) is moved beyond the
        // top-left of the virtual screen before the capture, so it hides nothing that could be
        // picked; it is put back afterwards, whether or not a colour was picked.
        Window? dialog = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this);
        double dialogLeft = dialog?.Left ?? 0;
        double dialogTop = dialog?.Top ?? 0;
        if (dialog is not null)
        {
            dialog.Left = SystemParameters.VirtualScreenLeft - dialog.ActualWidth - 200d;
            dialog.Top = SystemParameters.VirtualScreenTop - dialog.ActualHeight - 200d;
        }

        try
        {
            picked = ShowScreenEyedropper();
        }
        catch (Exception)
        {
            picked = null;
        }
        finally
        {
            // The eyedropper hides the system cursor through OverrideCursor on every mouse move
            // and restores it when it closes; this reset also covers an eyedropper that threw.
            Mouse.OverrideCursor = null;
            if (dialog is not null)
            {
                dialog.Left = dialogLeft;
                dialog.Top = dialogTop;
                dialog.Activate();
            }
        }

        if (picked is not Color value)
        {
            return false;
        }

        color = value;
        return true;
    }

    /// <summary>
    /// Returns the opaque colour of one pixel of a screen capture. Coordinates outside the bitmap
    /// are clamped to its nearest edge, and formats other than 32-bit BGR are converted first.
    /// </summary>
    private static Color ReadPixel(BitmapSource source, int x, int y)
    {
        x = Math.Clamp(x, 0, source.PixelWidth - 1);
        y = Math.Clamp(y, 0, source.PixelHeight - 1);

        BitmapSource bgra = source.Format == PixelFormats.Bgra32 ||
                            source.Format == PixelFormats.Bgr32 ||
                            source.Format == PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        byte[] pixel = new byte[4];
        bgra.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);

        // Byte order is B, G, R, A. The alpha byte is ignored: a capture is opaque, but its fourth
        // byte may be 0, which is also why a 32-bit capture is read as it is, not converted.
        return Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }

    /// <summary>
    /// Key state query the colour picker uses to tell an Escape-cancelled eyedropper from a
    /// failed one.
    /// </summary>
    private static class PickerNativeMethods
    {
        /// <summary>Virtual-key code of the Escape key.</summary>
        public const int VK_ESCAPE = 0x1B;

        /// <summary>
        /// The most significant bit is set (the value is negative) while the key is down.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);
    }

    // ------------------------------------------------------------
    // Win32 imports for screen capture and monitor work areas
    // ------------------------------------------------------------

    /// <summary>A null window handle returns the DC of the whole screen.</summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);

    /// <summary>Returns the object previously selected into the DC.</summary>
    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, int rop);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr ho);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(IntPtr hdc);

    /// <summary>
    /// dwFlags 2 (MONITOR_DEFAULTTONEAREST) returns the nearest monitor when the window is on
    /// none.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    /// <summary>info.cbSize must hold the size of NativeMonitorInfo before the call.</summary>
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref NativeMonitorInfo info);
}
