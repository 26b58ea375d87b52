using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;

namespace Rectalog;

/// <summary>
/// The icon tool: choosing a Bootstrap Icons SVG from Assets/BootstrapIcons, colouring it, setting
/// its opacity, placing it as an image item, and stepping through the placed icons.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Resource key of the bitmap whose alpha is the icon's shape. Recolouring tints this mask
    /// instead of rendering the SVG again.
    /// </summary>
    private const string BootstrapIconMaskBitmapKey = "BootstrapIconMaskBitmap";
    /// <summary>Resource key of the full path of the icon's SVG file.</summary>
    private const string BootstrapIconPathKey = "BootstrapIconPath";
    /// <summary>Resource key of the icon's colour as #RRGGBB.</summary>
    private const string BootstrapIconColorKey = "BootstrapIconColor";
    /// <summary>An icon item's Uid is this prefix followed by the icon name, e.g. "BootstrapIcon:star".</summary>
    private const string BootstrapIconUidPrefix = "BootstrapIcon:";

    /// <summary>Longest side, in pixels, of the icon bitmap placed on the canvas.</summary>
    private const int BootstrapIconRasterSize = 256;
    /// <summary>Longest side, in pixels, of the icon shown in the icon tool panel.</summary>
    private const int BootstrapIconPreviewRasterSize = 64;
    /// <summary>Longest side, in pixels, of a card thumbnail in the icon library dialog.</summary>
    private const int BootstrapIconThumbnailRasterSize = 64;

    /// <summary>
    /// Thumbnails of the library dialog, keyed by full file path (case-insensitive). They are
    /// rendered off the UI thread, so the cache is concurrent and holds frozen bitmaps only.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> BootstrapIconThumbnailCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rendered icon masks, keyed by path, size and the file's write time, so an edited SVG is
    /// rendered again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> BootstrapIconMaskCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The SVG file the Place button puts on the canvas; null until an icon is chosen.</summary>
    private string? selectedBootstrapIconPath;
    /// <summary>Opacity (0 to 1) given to newly placed icons.</summary>
    private double bootstrapIconOpacity = 1.0;
    /// <summary>Raised while the icon opacity slider is written from code, so the change is not applied back.</summary>
    private bool suppressIconOpacitySync;
    /// <summary>Path and colour of the bitmap now shown in the icon tool panel; it is re-rendered only when they change.</summary>
    private string? iconToolPreviewKey;

    private static string? FindBootstrapIconsFolder()
    {
        return FindProjectAssetFolder("BootstrapIcons");
    }

    /// <summary>
    /// Shows the icon library: one card per SVG in the folder, with Reload, OK and Cancel. Returns
    /// the chosen file, or null when the dialog is cancelled or closed.
    /// </summary>
    private string? ShowBootstrapIconLibraryDialog(string folder)
    {
        Window dialog = CreateResizableDialogWindow("アイコンを選択", 780, 640, 420, 320);
        var state = new IconLibraryDialogState
        {
            Owner = this,
            dialog = dialog,
            folder = folder,
            loadedIconFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        };

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var folderText = new TextBlock
        {
            Text = "Bootstrap Icons：" + folder,
            ToolTip = folder,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(90, 96, 106)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(folderText, 0);
        header.Children.Add(folderText);

        state.reloadStatusText = new TextBlock
        {
            Foreground = new SolidColorBrush(WpfColor.FromRgb(34, 134, 58)),
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(state.reloadStatusText, 1);
        header.Children.Add(state.reloadStatusText);

        state.reloadButton = new Button
        {
            Content = "再読み込み",
            Height = 30,
            Padding = new Thickness(12, 0, 12, 0),
            IsEnabled = false,
            ToolTip = "フォルダのSVGを読み込み直します。"
        };
        state.reloadButton.Click += state.OnReloadClicked;
        Grid.SetColumn(state.reloadButton, 2);
        header.Children.Add(state.reloadButton);

        // Loading the cards disables OK until a card is chosen.
        state.thumbnailPanel = new WrapPanel { Margin = new Thickness(4) };
        StackPanel footer = CreateMaterialDialogFooter(dialog, "OK", state.OnOkClicked, state.OnCancelClicked, out state.okButton);
        dialog.Content = CreateCardDialogLayout(header, state.thumbnailPanel, footer, out state.scroll);
        dialog.Loaded += state.OnDialogLoaded;
        dialog.Closed += (_, closedArgs) => state.OnDialogClosed(dialog, closedArgs);

        bool? result = dialog.ShowDialog();
        return result == true && !string.IsNullOrWhiteSpace(state.selectedPath) ? state.selectedPath : null;
    }

    /// <summary>
    /// The library card thumbnail of an SVG. A cached bitmap is returned at once; otherwise the SVG
    /// is rendered on a worker thread and the frozen result is cached.
    /// </summary>
    private static async Task<BitmapSource> GetBootstrapIconThumbnailAsync(string file)
    {
        if (TryGetCachedBootstrapIconThumbnail(file, out BitmapSource? cached) && cached != null)
        {
            return cached;
        }

        BitmapSource bitmap = await Task.Run(() => RenderSvgFileToBitmapSource(file, BootstrapIconThumbnailRasterSize));
        BootstrapIconThumbnailCache[file] = bitmap;
        return bitmap;
    }

    private static bool TryGetCachedBootstrapIconThumbnail(string file, out BitmapSource? bitmap)
    {
        return BootstrapIconThumbnailCache.TryGetValue(file, out bitmap);
    }

    /// <summary>
    /// Drops the cached thumbnails of the files in the folder (all of them when no folder is given),
    /// so the next load renders them again from disk.
    /// </summary>
    private static void ClearBootstrapIconThumbnailCache(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            BootstrapIconThumbnailCache.Clear();
            return;
        }

        string folderPrefix;
        try
        {
            folderPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        }
        catch
        {
            BootstrapIconThumbnailCache.Clear();
            return;
        }

        foreach (string key in BootstrapIconThumbnailCache.Keys)
        {
            if (key.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                BootstrapIconThumbnailCache.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// The image element of a library card: the thumbnail fitted into a 48×48 box, centred. It
    /// ignores hit tests so clicks go to the card.
    /// </summary>
    private static WpfImage CreateBitmapImage(BitmapSource bitmap)
    {
        return new WpfImage
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// The icon in one colour: the raster mask with every pixel set to the colour and the mask's
    /// alpha kept. preview picks the small panel size instead of the canvas size.
    /// </summary>
    private static BitmapSource GetTintedBootstrapIconBitmap(string path, string colorHex, bool preview)
    {
        return TintBootstrapIconMask(GetBootstrapIconRasterMask(path, preview), colorHex);
    }

    /// <summary>
    /// Renders the SVG with Svg.Skia (longest side 256 px, or 64 px for preview) and returns it as
    /// a frozen bitmap whose alpha is the icon's shape. Results are cached per file, size and
    /// write time.
    /// </summary>
    private static BitmapSource GetBootstrapIconRasterMask(string path, bool preview)
    {
        int size = preview ? BootstrapIconPreviewRasterSize : BootstrapIconRasterSize;
        long stamp = 0;
        try
        {
            stamp = File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch
        {
        }

        string key = string.Join("|", path, size.ToString(System.Globalization.CultureInfo.InvariantCulture), stamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (BootstrapIconMaskCache.TryGetValue(key, out BitmapSource? cached))
        {
            return cached;
        }

        BitmapSource mask = RenderSvgFileToBitmapSource(path, size);
        BootstrapIconMaskCache[key] = mask;
        return mask;
    }

    /// <summary>
    /// Paints every pixel of the mask in the colour and keeps its alpha, so anti-aliased edges stay
    /// smooth. An unreadable colour falls back to the default icon colour #111111.
    /// </summary>
    private static BitmapSource TintBootstrapIconMask(BitmapSource mask, string colorHex)
    {
        WpfColor color = ParseRgbColorString(colorHex, WpfColor.FromRgb(0x11, 0x11, 0x11));

        byte[] pixels = CopyBitmapPixelsAsBgra32(mask, out int width, out int height, out int stride, out double dpiX, out double dpiY);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = color.B;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.R;
        }

        return CreateBgra32Bitmap(width, height, stride, dpiX, dpiY, pixels);
    }

    /// <summary>
    /// Renders an SVG file unchanged with Svg.Skia, fitted so its longest side is maxSide pixels,
    /// or at the size of its picture bounds when no maxSide is given.
    /// </summary>
    private static BitmapSource RenderSvgFileToBitmapSource(string path, int? maxSide = null)
    {
        using var svg = new Svg.Skia.SKSvg();
        SKPicture picture = LoadSvgPicture(svg, path);
        SKRect cullRect = picture.CullRect;
        SKSizeI size = FitSvgRasterSize(cullRect, maxSide ?? Math.Max(cullRect.Width, cullRect.Height));

        using var bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(size.Width / cullRect.Width, size.Height / cullRect.Height);
            canvas.Translate(-cullRect.Left, -cullRect.Top);
            canvas.DrawPicture(picture);
            canvas.Flush();
        }

        return CreatePbgra32BitmapSource(bitmap);
    }

    /// <summary>
    /// Loads the SVG file into svg, which owns the returned picture. Throws when the file gives no
    /// picture or a picture with empty bounds.
    /// </summary>
    private static SKPicture LoadSvgPicture(Svg.Skia.SKSvg svg, string path)
    {
        SKPicture? picture = svg.Load(path);
        if (picture == null)
        {
            throw new InvalidOperationException("SVGを読み込めませんでした。");
        }

        if (picture.CullRect.Width <= 0 || picture.CullRect.Height <= 0)
        {
            throw new InvalidOperationException("SVGの表示サイズを取得できませんでした。");
        }

        return picture;
    }

    /// <summary>
    /// The pixel size of the bounds scaled so the longer side is longestSide, keeping the aspect
    /// ratio: a 16×16 icon at 64 gives 64×64, a 200×100 drawing gives 64×32.
    /// </summary>
    private static SKSizeI FitSvgRasterSize(SKRect bounds, float longestSide)
    {
        float scale = longestSide / Math.Max(bounds.Width, bounds.Height);
        return new SKSizeI(
            Math.Clamp((int)Math.Round(bounds.Width * scale), 1, 8192),
            Math.Clamp((int)Math.Round(bounds.Height * scale), 1, 8192));
    }

    /// <summary>
    /// Copies a Skia bitmap into a frozen WPF bitmap (premultiplied BGRA, 96 DPI). Any other colour
    /// or alpha type is converted by drawing it onto a BGRA surface first.
    /// </summary>
    private static BitmapSource CreatePbgra32BitmapSource(SKBitmap source)
    {
        var info = new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        byte[] pixels;
        int stride;
        if (source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Premul)
        {
            pixels = source.Bytes;
            stride = source.RowBytes;
        }
        else
        {
            using var converted = new SKBitmap(info);
            using (var canvas = new SKCanvas(converted))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(source, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
                canvas.Flush();
            }

            pixels = converted.Bytes;
            stride = converted.RowBytes;
        }

        var bitmap = BitmapSource.Create(info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Marks the item as an icon: its Uid becomes "BootstrapIcon:&lt;name&gt;" and its SVG path and
    /// colour are stored for recolouring, history and the Skia bridge.
    /// </summary>
    private static void SetBootstrapIconMetadata(Grid item, string path, string colorHex, string name)
    {
        item.Uid = BootstrapIconUidPrefix + name;
        item.Resources[BootstrapIconPathKey] = path ?? string.Empty;
        item.Resources[BootstrapIconColorKey] = NormalizeHexColor(colorHex, "#111111");
    }

    private static string? GetBootstrapIconPath(Grid item)
    {
        return item.Resources[BootstrapIconPathKey] as string;
    }

    private static string GetBootstrapIconColor(Grid item)
    {
        return NormalizeHexColor(item.Resources[BootstrapIconColorKey] as string, "#111111");
    }

    private static bool IsBootstrapIconItem(FrameworkElement element)
    {
        return element is Grid grid &&
               grid.Tag?.ToString() == "ImageItem" &&
               grid.Uid != null &&
               grid.Uid.StartsWith(BootstrapIconUidPrefix, StringComparison.Ordinal);
    }

    /// <summary>The selected element when it is an icon item on the canvas; otherwise null.</summary>
    private Grid? GetSelectedBootstrapIconItem()
    {
        if (selectedElement is Grid grid && IsBootstrapIconItem(grid) && DrawingCanvas != null && DrawingCanvas.Children.Contains(grid))
        {
            return grid;
        }

        return null;
    }

    /// <summary>
    /// Recolours an icon item: its mask (or, without one, its file or its current bitmap) is tinted
    /// and shown, and the new colour is stored in its metadata.
    /// </summary>
    private void ApplyBootstrapIconColor(Grid item, string colorHex)
    {
        var image = FindDescendant<WpfImage>(item, "ImportedImage");
        if (image is null)
        {
            throw new InvalidOperationException("選択中アイコンの画像領域を取得できませんでした。");
        }

        string path = GetBootstrapIconPath(item) ?? string.Empty;
        BitmapSource? mask = item.Resources[BootstrapIconMaskBitmapKey] as BitmapSource;
        if (mask is null)
        {
            mask = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? GetBootstrapIconRasterMask(path, false)
                : image.Source as BitmapSource;
            if (mask is null)
            {
                throw new InvalidOperationException("アイコンの形状を取得できませんでした。");
            }

            item.Resources[BootstrapIconMaskBitmapKey] = mask;
        }

        image.Source = TintBootstrapIconMask(mask, colorHex);
        string name = item.Uid.Substring(BootstrapIconUidPrefix.Length);
        SetBootstrapIconMetadata(item, path, colorHex, name);
    }

    /// <summary>
    /// Refreshes the icon tool panel: the chosen icon's preview and name, the colour swatch, the
    /// opacity slider (the selected icon's opacity, or the one for new icons) and which buttons can
    /// be used.
    /// </summary>
    private void UpdateIconToolUi()
    {
        string? path = selectedBootstrapIconPath;
        bool hasIcon = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        string colorHex = NormalizeHexColor(bootstrapIconColorHex, "#111111");

        if (IconColorPreview != null)
        {
            IconColorPreview.Background = BrushFromHex(colorHex);
        }

        bool hasPreview = false;
        if (IconPreviewImage != null)
        {
            // The preview is rendered again only when the icon or its colour changed, because this
            // runs on every selection refresh.
            string previewKey = hasIcon ? path + "|" + colorHex : string.Empty;
            if (!string.Equals(previewKey, iconToolPreviewKey, StringComparison.Ordinal))
            {
                iconToolPreviewKey = previewKey;
                BitmapSource? preview = null;
                if (hasIcon)
                {
                    try
                    {
                        preview = GetTintedBootstrapIconBitmap(path!, colorHex, true);
                    }
                    catch
                    {
                        preview = null;
                    }
                }

                IconPreviewImage.Source = preview;
                RenderOptions.SetBitmapScalingMode(IconPreviewImage, BitmapScalingMode.HighQuality);
            }

            hasPreview = IconPreviewImage.Source != null;
            IconPreviewImage.Visibility = hasPreview ? Visibility.Visible : Visibility.Collapsed;
        }

        if (IconPreviewEmptyText != null)
        {
            IconPreviewEmptyText.Text = hasIcon ? "プレビューを表示できません。" : "アイコンが選択されていません。";
            IconPreviewEmptyText.Visibility = hasPreview ? Visibility.Collapsed : Visibility.Visible;
        }

        if (IconNameText != null)
        {
            IconNameText.Text = hasIcon ? Path.GetFileNameWithoutExtension(path) : string.Empty;
            IconNameText.ToolTip = hasIcon ? path : null;
        }

        if (IconOpacitySlider != null)
        {
            Grid? selectedIcon = GetSelectedBootstrapIconItem();
            double opacity = selectedIcon?.Opacity ?? bootstrapIconOpacity;
            double value = Math.Round(Math.Clamp(opacity, 0, 1) * 100);
            // The flag keeps the ValueChanged handler from writing this value back onto an icon;
            // finally clears it even if the write throws.
            suppressIconOpacitySync = true;
            try
            {
                IconOpacitySlider.Value = value;
                if (IconOpacityText != null)
                {
                    IconOpacityText.Text = $"{value:0}%";
                }
            }
            finally
            {
                suppressIconOpacitySync = false;
            }
        }

        bool hasImage = currentBitmap != null;
        if (PlaceIconButton != null)
        {
            PlaceIconButton.IsEnabled = hasImage && hasIcon;
        }

        bool canNavigate = hasImage &&
                           DrawingCanvas != null &&
                           DrawingCanvas.Children.OfType<Grid>().Any(IsBootstrapIconItem) &&
                           !IsTextExclusiveEditActive;
        if (PreviousIconButton != null)
        {
            PreviousIconButton.IsEnabled = canNavigate;
        }

        if (NextIconButton != null)
        {
            NextIconButton.IsEnabled = canNavigate;
        }
    }

    /// <summary>
    /// Takes the clicked icon's file, colour and opacity into the icon tool, so Place and the
    /// colour button continue from that icon.
    /// </summary>
    private void SyncIconToolFromSelectedItem(Grid item)
    {
        string? path = GetBootstrapIconPath(item);
        if (!string.IsNullOrWhiteSpace(path))
        {
            selectedBootstrapIconPath = path;
        }

        bootstrapIconColorHex = GetBootstrapIconColor(item);
        bootstrapIconOpacity = Math.Clamp(item.Opacity, 0, 1);
        UpdateIconToolUi();
    }

    /// <summary>
    /// Picks the icon colour. The selected icon follows the picker live; cancelling restores it,
    /// and a confirmed change is one history step. Without a selected icon the colour is kept for
    /// the next icon placed.
    /// </summary>
    private void IconColorButton_Click(object sender, RoutedEventArgs e)
    {
        Grid? iconItem = GetSelectedBootstrapIconItem();
        string originalHex = iconItem != null ? GetBootstrapIconColor(iconItem) : NormalizeHexColor(bootstrapIconColorHex, "#111111");
        WpfImage? iconImage = iconItem != null ? FindDescendant<WpfImage>(iconItem, "ImportedImage") : null;
        ImageSource? originalSource = iconImage?.Source;

        string? picked = ShowAdvancedColorPicker(originalHex, previewHex =>
        {
            string liveHex = NormalizeHexColor(previewHex, originalHex);
            if (IconColorPreview != null)
            {
                IconColorPreview.Background = BrushFromHex(liveHex);
            }

            if (iconItem != null)
            {
                try
                {
                    ApplyBootstrapIconColor(iconItem, liveHex);
                    RequestSkiaBridgeRedraw();
                }
                catch
                {
                    // The live preview is best effort; the confirmed colour is applied below and
                    // reports its own failure.
                }
            }
        });

        // A null result means the picker was cancelled: the icon gets back its bitmap and colour,
        // and no history entry is pushed.
        if (picked is null)
        {
            if (iconItem != null)
            {
                if (iconImage != null)
                {
                    iconImage.Source = originalSource;
                }

                SetBootstrapIconMetadata(iconItem, GetBootstrapIconPath(iconItem) ?? string.Empty, originalHex, iconItem.Uid.Substring(BootstrapIconUidPrefix.Length));
                RequestSkiaBridgeRedraw();
            }

            UpdateIconToolUi();
            return;
        }

        string pickedHex = NormalizeHexColor(picked, originalHex);
        bootstrapIconColorHex = pickedHex;

        if (iconItem != null)
        {
            try
            {
                ApplyBootstrapIconColor(iconItem, pickedHex);
                UpdateSelectionVisuals();
                RequestSkiaBridgeRedraw();
                if (!string.Equals(originalHex, pickedHex, StringComparison.OrdinalIgnoreCase))
                {
                    MarkModified();
                    PushHistorySnapshot();
                    StatusText.Text = "アイコンの色を変更しました。";
                }
            }
            catch (Exception ex)
            {
                if (iconImage != null)
                {
                    iconImage.Source = originalSource;
                }

                MessageBox.Show(
                    this,
                    "アイコンの色を変更できませんでした。\n\n" + ex.Message,
                    "アイコン",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        else
        {
            StatusText.Text = "アイコンの色を設定しました。";
        }

        UpdateIconToolUi();
    }

    private void IconOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label follows the slider even when the value is not applied.
        if (IconOpacityText != null)
        {
            IconOpacityText.Text = $"{e.NewValue:0}%";
        }

        if (suppressIconOpacitySync)
        {
            return;
        }

        double opacity = Math.Clamp(e.NewValue / 100.0, 0, 1);
        // The value is also kept for icons placed later.
        bootstrapIconOpacity = opacity;

        Grid? iconItem = GetSelectedBootstrapIconItem();
        // Changes smaller than 0.0001 are ignored, so writing back the same value does not mark
        // the document as modified.
        if (iconItem == null || Math.Abs(iconItem.Opacity - opacity) < 0.0001)
        {
            return;
        }

        iconItem.Opacity = opacity;
        // No history entry is pushed for each slider step: the object opacity slider's dirty flag
        // is shared, and the drag is recorded once when it ends.
        objectOpacityDirty = true;
        MarkModified();
    }

    private void IconOpacitySlider_MouseButtonUp(object sender, MouseButtonEventArgs e)
    {
        CommitObjectOpacityIfDirty();
    }

    private void IconOpacitySlider_LostMouseCapture(object sender, MouseEventArgs e)
    {
        CommitObjectOpacityIfDirty();
    }

    private void IconOpacitySlider_KeyUp(object sender, KeyEventArgs e)
    {
        CommitObjectOpacityIfDirty();
    }

    /// <summary>
    /// Places the chosen icon in the icon colour and opacity, centred on the image and sized to a
    /// fifth of its shorter side (24 to 512 px). The new icon is selected and the Icon tool stays
    /// active.
    /// </summary>
    private void PlaceIconButton_Click(object sender, RoutedEventArgs e)
    {
        if (BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        string? path = selectedBootstrapIconPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            StatusText.Text = "先に配置するアイコンを選択してください。";
            UpdateIconToolUi();
            return;
        }

        try
        {
            string colorHex = NormalizeHexColor(bootstrapIconColorHex, "#111111");
            BitmapSource mask = GetBootstrapIconRasterMask(path, false);
            BitmapSource tinted = TintBootstrapIconMask(mask, colorHex);

            double size = Math.Clamp(Math.Round(Math.Min(currentBitmap.PixelWidth, currentBitmap.PixelHeight) * 0.2), 24, 512);
            double longest = Math.Max(1, Math.Max(mask.PixelWidth, mask.PixelHeight));
            double width = Math.Max(20, Math.Round(size * mask.PixelWidth / longest));
            double height = Math.Max(20, Math.Round(size * mask.PixelHeight / longest));

            Grid item = CreateImageItem(tinted, width, height);
            item.Resources[BootstrapIconMaskBitmapKey] = mask;
            string name = Path.GetFileNameWithoutExtension(path);
            SetBootstrapIconMetadata(item, path, colorHex, name);
            item.Opacity = Math.Clamp(bootstrapIconOpacity, 0, 1);

            double left = (currentBitmap.PixelWidth - width) / 2.0;
            double top = (currentBitmap.PixelHeight - height) / 2.0;
            SnapImportedImagePositionToPixelGrid(item, ref left, ref top);

            Canvas.SetLeft(item, left);
            Canvas.SetTop(item, top);
            InsertImageItemInLayer(item);
            UpdateImportedImageScalingMode(item);

            selectedElement = item;
            UpdateSelectionVisuals();
            UpdateToolHeader();
            MarkModified();
            PushHistorySnapshot();
            RequestSkiaBridgeRedraw();
            StatusText.Text = "アイコンを配置しました：" + name;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "アイコンを配置できませんでした。\n\n" + ex.Message,
                "アイコン",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void PreviousIconButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAdjacentIcon(-1);
    }

    private void NextIconButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAdjacentIcon(1);
    }

    /// <summary>
    /// Selects the previous or next icon item in layer order, wrapping at the ends, and takes its
    /// settings into the icon tool.
    /// </summary>
    private void SelectAdjacentIcon(int direction)
    {
        if (BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        var icons = DrawingCanvas.Children.OfType<Grid>().Where(IsBootstrapIconItem).ToList();
        if (icons.Count == 0)
        {
            StatusText.Text = "選択できるアイコンがありません。";
            UpdateIconToolUi();
            return;
        }

        int currentIndex = selectedElement is Grid selectedGrid ? icons.IndexOf(selectedGrid) : -1;
        // With no icon selected, forward starts at the first icon and backward at the last.
        // Otherwise the index wraps: with 3 icons, index 0 and direction -1 gives 2.
        int nextIndex = currentIndex < 0
            ? (direction >= 0 ? 0 : icons.Count - 1)
            : (currentIndex + direction + icons.Count) % icons.Count;

        Grid next = icons[nextIndex];
        selectedElement = next;
        SyncIconToolFromSelectedItem(next);
        UpdateSelectionVisuals();
        UpdateToolPanels();
        UpdateToolHeader();
        StatusText.Text = $"アイコン {nextIndex + 1} / {icons.Count} を選択しました。アイコンツールを継続します。";
    }
}
