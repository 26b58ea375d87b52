// Stand-in for SkiaSharp.Views.WPF.SKElement and SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs
// (the registry here does not serve SkiaSharp.Views.WPF): a WPF element that renders through Skia
// into a WriteableBitmap of its size in device pixels. Only the members Rectalog calls.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.Desktop
{
    /// <summary>Arguments of <see cref="SkiaSharp.Views.WPF.SKElement.PaintSurface"/>: the surface to draw on and its image info.</summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.WPF
{
    /// <summary>An element that raises <see cref="PaintSurface"/> with a Skia surface over its pixels each time it renders.</summary>
    public class SKElement : FrameworkElement
    {
        private WriteableBitmap? bitmap;

        /// <summary>Raised when the element renders, with a surface the size of the element in device pixels.</summary>
        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var dpi = VisualTreeHelper.GetDpi(this);
            int width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
            int height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
            if (width <= 0 || height <= 0 || Visibility != Visibility.Visible) return;

            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY, PixelFormats.Pbgra32, null);
            }

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            bitmap.Lock();
            try
            {
                using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
                {
                    PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                    surface.Flush();
                }

                bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                bitmap.Unlock();
            }

            drawingContext.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }
    }
}
