using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// When true, Skia draws the workspace and the saved picture, and the WPF copies of what it
    /// draws are hidden behind a transparent opacity mask.
    /// </summary>
    private const bool SkiaBridgeEnabled = true;

    /// <summary>
    /// Hides a WPF element's pixels while keeping its layout and hit testing, so Skia's drawing
    /// underneath shows instead. Null while the bridge is off.
    /// </summary>
    private Brush? skiaBridgeTransparentMask;

    /// <summary>
    /// Ticks about once a frame. It repaints the Skia surface when a redraw was requested or the
    /// scene signature changed, so many requests within one frame cost a single paint.
    /// </summary>
    private DispatcherTimer? skiaBridgeTimer;
    private bool skiaBridgeRedrawRequested;
    private int skiaBridgeSceneSignature;

    private void InitializeSkiaBridge()
    {
        if (!SkiaBridgeEnabled)
        {
            SkiaBridgeSurface.Visibility = Visibility.Collapsed;
            return;
        }

        skiaBridgeTransparentMask = Brushes.Transparent;
        // The surface only shows pixels; the WPF layers above it take all mouse input.
        SkiaBridgeSurface.IsHitTestVisible = false;
        EnsureSkiaBridgeMasks();

        // Render priority keeps the ticks running between input events during a drag.
        skiaBridgeTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        skiaBridgeTimer.Tick += SkiaBridgeTimer_Tick;
        skiaBridgeRedrawRequested = true;
        skiaBridgeTimer.Start();
    }

    /// <summary>
    /// Stops the timer and frees every cached SKBitmap, decoded bitmaps and SVG rasters alike.
    /// </summary>
    private void DisposeSkiaBridge()
    {
        if (skiaBridgeTimer != null)
        {
            skiaBridgeTimer.Stop();
            skiaBridgeTimer.Tick -= SkiaBridgeTimer_Tick;
            skiaBridgeTimer = null;
        }

        foreach (SKBitmap bitmap in skiaBridgeBitmapCache.Values)
        {
            bitmap.Dispose();
        }
        skiaBridgeBitmapCache.Clear();

        foreach (SvgRasterCacheEntry entry in skiaBridgeSvgRasterCache.Values)
        {
            entry.Dispose();
        }
        skiaBridgeSvgRasterCache.Clear();
    }

    /// <summary>
    /// Marks the Skia picture stale. The next timer tick repaints it once, however often this is
    /// called in between.
    /// </summary>
    private void RequestSkiaBridgeRedraw()
    {
        skiaBridgeRedrawRequested = true;
    }

    private void PauseSkiaBridgeTimer()
    {
        skiaBridgeTimer?.Stop();
    }

    /// <summary>
    /// Restarts the timer with a redraw pending, because the dialog that paused it may have changed
    /// the document.
    /// </summary>
    private void ResumeSkiaBridgeTimer()
    {
        if (skiaBridgeTimer == null)
        {
            return;
        }

        skiaBridgeRedrawRequested = true;
        skiaBridgeTimer.Start();
    }

    private void SkiaBridgeTimer_Tick(object? sender, EventArgs e)
    {
        // The WPF copies are hidden, so edits that never ask for a redraw (zoom, scroll, pen
        // points, shape previews, new or removed objects) are caught by comparing the signature.
        int signature = ComputeSkiaBridgeSceneSignature();
        if (!skiaBridgeRedrawRequested && signature == skiaBridgeSceneSignature)
        {
            return;
        }

        skiaBridgeRedrawRequested = false;
        skiaBridgeSceneSignature = signature;
        // Objects drawn, restored from history or added by other paths arrive without a mask; a
        // new object changes the signature, so it gets its mask here before it can show through.
        EnsureSkiaBridgeMasks();
        PruneSkiaBridgeCaches();
        SkiaBridgeSurface.InvalidateVisual();
    }

    /// <summary>
    /// Puts the transparent mask on the WPF copies of what Skia draws: the base image, the
    /// imported image inside each image item, and every shape Skia draws. Text items need none,
    /// because their TextContent block is collapsed. Selection chrome stays visible.
    /// </summary>
    private void EnsureSkiaBridgeMasks()
    {
        if (skiaBridgeTransparentMask == null)
        {
            return;
        }

        ApplySkiaBridgeMask(BaseImage);
        foreach (UIElement child in DrawingCanvas.Children)
        {
            if (child is Grid item && item.Tag?.ToString() == "ImageItem")
            {
                ApplySkiaBridgeMask(FindDescendant<Image>(item, "ImportedImage"));
            }
            else if (child is Shape shape && IsSkiaBridgeShape(shape))
            {
                ApplySkiaBridgeMask(shape);
            }
        }
    }

    private void ApplySkiaBridgeMask(UIElement? element)
    {
        if (element != null && !ReferenceEquals(element.OpacityMask, skiaBridgeTransparentMask))
        {
            element.OpacityMask = skiaBridgeTransparentMask;
        }
    }

    /// <summary>
    /// Gives where EditorSurface's top-left corner lies in WorkspaceHost and how many workspace
    /// units one image pixel takes, zoom and scroll included. False while the surface is not
    /// connected to the host.
    /// </summary>
    private bool TryGetSkiaBridgeView(out Point origin, out double scaleX, out double scaleY)
    {
        origin = default;
        scaleX = 1;
        scaleY = 1;
        if (!EditorSurface.IsDescendantOf(WorkspaceHost))
        {
            return false;
        }

        GeneralTransform transform = EditorSurface.TransformToAncestor(WorkspaceHost);
        origin = transform.Transform(new Point(0, 0));
        Point unit = transform.Transform(new Point(1, 1));
        scaleX = unit.X - origin.X;
        scaleY = unit.Y - origin.Y;
        return double.IsFinite(origin.X) && double.IsFinite(origin.Y) && Math.Abs(scaleX) > 1e-9 && Math.Abs(scaleY) > 1e-9;
    }

    /// <summary>
    /// A hash of everything on screen that can change without a redraw request: the view, the
    /// base bitmap and each canvas object's place, size, transform, opacity, paint and points.
    /// </summary>
    private int ComputeSkiaBridgeSceneSignature()
    {
        var hash = new HashCode();
        hash.Add(currentBitmap);
        hash.Add(SkiaBridgeSurface.RenderSize);
        hash.Add(WorkspaceScrollViewer.ViewportWidth);
        hash.Add(WorkspaceScrollViewer.ViewportHeight);
        if (TryGetSkiaBridgeView(out Point origin, out double scaleX, out double scaleY))
        {
            hash.Add(origin);
            hash.Add(scaleX);
            hash.Add(scaleY);
        }

        foreach (UIElement child in DrawingCanvas.Children)
        {
            hash.Add(child);
            hash.Add(child.Visibility);
            hash.Add(child.Opacity);
            hash.Add(child.RenderSize);
            hash.Add(child.RenderTransform?.Value ?? Matrix.Identity);
            hash.Add(Canvas.GetLeft(child));
            hash.Add(Canvas.GetTop(child));

            switch (child)
            {
                case Grid item:
                    hash.Add(FindDescendant<Image>(item, "ImportedImage")?.Source);
                    break;
                case Shape shape:
                    hash.Add(shape.Stroke);
                    hash.Add(shape.Fill);
                    hash.Add(shape.StrokeThickness);
                    hash.Add(shape.Effect);
                    if (shape is Polyline polyline)
                    {
                        hash.Add(polyline.Points);
                        hash.Add(polyline.Points.Count);
                        if (polyline.Points.Count > 0)
                        {
                            hash.Add(polyline.Points[polyline.Points.Count - 1]);
                        }
                    }
                    else if (shape is Line line)
                    {
                        hash.Add(line.X1);
                        hash.Add(line.Y1);
                        hash.Add(line.X2);
                        hash.Add(line.Y2);
                    }
                    else if (shape is System.Windows.Shapes.Path path)
                    {
                        hash.Add(path.Data);
                    }
                    break;
            }
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Frees decoded bitmaps whose source is no longer the base image or an image item's source
    /// (replaced by an edit, or left in the history), and SVG rasters of items no longer on the
    /// canvas. Anything needed again is decoded again on demand.
    /// </summary>
    private void PruneSkiaBridgeCaches()
    {
        var liveSources = new HashSet<BitmapSource>(ReferenceEqualityComparer.Instance);
        var liveItems = new HashSet<Grid>();
        if (currentBitmap != null)
        {
            liveSources.Add(currentBitmap);
        }

        foreach (UIElement child in DrawingCanvas.Children)
        {
            if (child is Grid item && item.Tag?.ToString() == "ImageItem")
            {
                liveItems.Add(item);
                if (FindDescendant<Image>(item, "ImportedImage")?.Source is BitmapSource source)
                {
                    liveSources.Add(source);
                }
            }
        }

        foreach (BitmapSource stale in skiaBridgeBitmapCache.Keys.Where(source => !liveSources.Contains(source)).ToList())
        {
            skiaBridgeBitmapCache[stale].Dispose();
            skiaBridgeBitmapCache.Remove(stale);
        }

        foreach (Grid stale in skiaBridgeSvgRasterCache.Keys.Where(item => !liveItems.Contains(item)).ToList())
        {
            skiaBridgeSvgRasterCache[stale].Dispose();
            skiaBridgeSvgRasterCache.Remove(stale);
        }
    }

    /// <summary>
    /// Paints the document where EditorSurface shows it, so the Skia picture lies exactly under
    /// the WPF layers. The surface is in device pixels and the scene is laid out in workspace
    /// units, so the canvas is scaled by the monitor DPI first.
    /// </summary>
    private void SkiaBridgeSurface_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        SKCanvas canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        if (currentBitmap == null || !TryGetSkiaBridgeView(out Point origin, out double scaleX, out double scaleY))
        {
            return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(SkiaBridgeSurface);
        int saveCount = canvas.Save();
        try
        {
            canvas.Scale((float)dpi.DpiScaleX, (float)dpi.DpiScaleY);
            // WPF shows the document only inside the scroll viewer's viewport, not under its
            // scroll bars, so the picture is clipped the same way.
            if (WorkspaceScrollViewer.ViewportWidth > 0 && WorkspaceScrollViewer.ViewportHeight > 0)
            {
                Point viewport = WorkspaceScrollViewer.TranslatePoint(new Point(0, 0), WorkspaceHost);
                canvas.ClipRect(SKRect.Create((float)viewport.X, (float)viewport.Y, (float)WorkspaceScrollViewer.ViewportWidth, (float)WorkspaceScrollViewer.ViewportHeight));
            }
            RenderSkiaBridgeScene(canvas, origin.X, origin.Y, scaleX, scaleY, (float)Math.Max(dpi.DpiScaleX, dpi.DpiScaleY), false);
        }
        catch (Exception ex)
        {
            // An exception here would escape from WPF's render pass and end the application, so
            // the failure is reported and the frame is left partly drawn.
            StatusText.Text = "画面の描画に失敗しました: " + ex.Message;
        }
        finally
        {
            canvas.RestoreToCount(saveCount);
        }
    }

    /// <summary>
    /// Renders the whole document through Skia at the base image's pixel size, one image pixel to
    /// one output pixel, without selection chrome or the screen-only checkerboard. The result is a
    /// frozen 96 DPI Pbgra32 bitmap, the same form the WPF capture gives.
    /// </summary>
    private BitmapSource RenderSkiaBridgeCompositeBitmap()
    {
        if (currentBitmap == null)
        {
            throw new InvalidOperationException("画像が読み込まれていません。");
        }

        // Objects added or resized just before saving must have their final layout sizes.
        EditorSurface.UpdateLayout();

        int width = currentBitmap.PixelWidth;
        int height = currentBitmap.PixelHeight;
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            RenderSkiaBridgeScene(canvas, 0, 0, 1, 1, 1f, true);
            canvas.Flush();
        }

        BitmapSource result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        result.Freeze();
        return result;
    }
}
