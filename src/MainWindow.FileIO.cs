using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SkiaSharp;

namespace Rectalog;

/// <summary>
/// The document as a whole: a new blank base, opening or dropping an image file, the base bitmap
/// itself, the image information and whether the document has unsaved changes.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Size offered for a new image while no base image is open. With one open, its size is
    /// offered instead.
    /// </summary>
    private const int DefaultNewImageWidth = 1280;
    private const int DefaultNewImageHeight = 720;

    /// <summary>
    /// File the document was opened from or last saved to; null for a new, pasted or unsaved
    /// document.
    /// </summary>
    private string? currentFilePath;

    /// <summary>
    /// The originally opened file, which stays the source of EXIF data after the document is saved
    /// elsewhere. Null when the base did not come from a file.
    /// </summary>
    private string? sourceMetadataFilePath;

    /// <summary>
    /// True when at least one pixel of the current base bitmap is not fully opaque. It decides
    /// whether the transparency save option and the checkerboard backdrop are shown.
    /// </summary>
    private bool currentBitmapHasTransparency;

    /// <summary>
    /// The history entry that matches the file on disk (set on open, new and save). The document
    /// has unsaved changes whenever the current history entry is a different one; undoing back to
    /// it counts as unchanged again.
    /// </summary>
    private EditorSnapshot? savedHistorySnapshot;

    /// <summary>
    /// Extensions that can be opened as an image, matching the open and import dialog filters.
    /// </summary>
    private static readonly string[] OpenableImageExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".svg" };

    private const string OpenImageFilter = "画像ファイル|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.svg|SVGファイル|*.svg|すべてのファイル|*.*";

    private void NewImage_Click(object sender, RoutedEventArgs e)
    {
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit()) return;
        if (!ConfirmDiscardUnsavedChanges()) return;

        int initialWidth = currentBitmap?.PixelWidth ?? DefaultNewImageWidth;
        int initialHeight = currentBitmap?.PixelHeight ?? DefaultNewImageHeight;
        // The resize dialog already asks for a width and height of at least 1 pixel.
        if (!ShowResizeDialog(initialWidth, initialHeight, out int width, out int height))
        {
            return;
        }

        BitmapSource blank;
        try
        {
            byte[] pixels = CreateFilledBgraBuffer(width, height, Colors.White);
            blank = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, checked(width * 4));
            blank.Freeze();
        }
        catch (Exception ex) when (ex is OverflowException or OutOfMemoryException or ArgumentException)
        {
            MessageBox.Show(this,
                "この大きさの画像は作成できません。\n\n" + ex.Message,
                "新規作成エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        LoadBaseImageDocument(blank, null, "新規画像");
        StatusText.Text = $"新しい画像を作成しました。サイズ：{width} × {height} px。";
    }

    private void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit()) return;
        if (!ConfirmDiscardUnsavedChanges()) return;

        var dialog = new OpenFileDialog
        {
            Title = "画像を開く",
            Filter = OpenImageFilter
        };

        if (!ShowFileDialogInCurrentFolder(dialog))
        {
            return;
        }

        OpenBaseImageFile(dialog.FileName);
    }

    /// <summary>
    /// Shows an open or save dialog that starts in the folder of the current file. The Skia
    /// bridge timer is paused while the modal dialog is open, as for the image import dialog.
    /// Returns true when the user chose a file.
    /// </summary>
    private bool ShowFileDialogInCurrentFolder(FileDialog dialog)
    {
        string? folder = string.IsNullOrEmpty(currentFilePath) ? null : Path.GetDirectoryName(currentFilePath);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        PauseSkiaBridgeTimer();
        try
        {
            return dialog.ShowDialog(this) == true;
        }
        finally
        {
            ResumeSkiaBridgeTimer();
        }
    }

    /// <summary>
    /// Loads a file and makes it the base of a fresh document. A file that cannot be read is
    /// reported and the current document stays as it was.
    /// </summary>
    private void OpenBaseImageFile(string filePath)
    {
        BitmapSource bitmap;
        try
        {
            bitmap = LoadBitmapSourceFromFile(filePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "画像を開けませんでした。\n\n" + ex.Message,
                "画像読み込みエラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        LoadBaseImageDocument(bitmap, filePath, Path.GetFileName(filePath));
        StatusText.Text = $"画像を開きました：{Path.GetFileName(filePath)}（{bitmap.PixelWidth} × {bitmap.PixelHeight} px）";
    }

    /// <summary>
    /// Starts a fresh document on the given base: the canvas objects, crop, selection and history
    /// of the previous document are dropped, the file labels are set and the view is fitted. The
    /// new state counts as saved. filePath is null for a document that has no file yet.
    /// </summary>
    private void LoadBaseImageDocument(BitmapSource bitmap, string? filePath, string displayName)
    {
        currentFilePath = filePath;
        sourceMetadataFilePath = filePath;

        DrawingCanvas.Children.Clear();
        SetBaseBitmap(bitmap);
        ResetCropSelection();
        ClearSelection();
        EmptyStatePanel.Visibility = Visibility.Collapsed;

        FileNameText.Text = FormatHeaderFileName(displayName);
        FileNameText.ToolTip = filePath;
        FileSizeText.Text = filePath != null
            ? "(" + FormatFileSize(new FileInfo(filePath).Length) + ")"
            : string.Empty;
        EstimatedSizeText.Text = string.Empty;

        SaveButton.IsEnabled = true;
        ResizeButton.IsEnabled = true;
        EstimateButton.IsEnabled = true;

        fitToWindow = true;
        // The fit is deferred so it runs after layout has measured the new base image.
        Dispatcher.BeginInvoke(new Action(ApplyFitZoom));

        // Undo must not return to the previous document, so the new base is the only entry.
        history.Clear();
        historyIndex = -1;
        PushHistorySnapshot();
        savedHistorySnapshot = GetCurrentHistorySnapshot();
        SelectTool(EditorTool.Select);
    }

    /// <summary>
    /// Decodes an image file into a frozen 96-DPI Bgra32 bitmap, so one bitmap pixel is one canvas
    /// unit. PNG, JPEG, BMP and GIF go through the WPF decoders (first frame only), WebP through
    /// SkiaSharp because WPF has no WebP decoder of its own, and SVG is drawn by Svg.Skia at its own
    /// size.
    /// </summary>
    private static BitmapSource LoadBitmapSourceFromFile(string filePath)
    {
        if (string.Equals(Path.GetExtension(filePath), ".svg", StringComparison.OrdinalIgnoreCase))
        {
            return ConvertToBgra32At96(RenderSvgFileToBitmapSource(filePath));
        }

        // The whole file is read first, so the file is not kept open or locked after loading.
        byte[] data = File.ReadAllBytes(filePath);

        // WebP is recognised by its RIFF header rather than the extension.
        if (IsWebpData(data))
        {
            return ConvertToBgra32At96(DecodeImageWithSkia(data));
        }

        using var stream = new MemoryStream(data, false);
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidDataException("画像データが見つかりませんでした。");
        }

        return ConvertToBgra32At96(decoder.Frames[0]);
    }

    /// <summary>
    /// True for a RIFF container of type "WEBP".
    /// </summary>
    private static bool IsWebpData(byte[] data)
    {
        return data.Length >= 12 &&
               data[0] == (byte)'R' && data[1] == (byte)'I' && data[2] == (byte)'F' && data[3] == (byte)'F' &&
               data[8] == (byte)'W' && data[9] == (byte)'E' && data[10] == (byte)'B' && data[11] == (byte)'P';
    }

    /// <summary>
    /// Decodes with SkiaSharp into unpremultiplied BGRA, which is WPF's Bgra32 layout.
    /// </summary>
    private static BitmapSource DecodeImageWithSkia(byte[] data)
    {
        using var skData = SKData.CreateCopy(data);
        using SKCodec? codec = SKCodec.Create(skData);
        if (codec == null)
        {
            throw new InvalidDataException("画像の形式を確認できませんでした。");
        }

        SKImageInfo info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using SKBitmap? bitmap = SKBitmap.Decode(codec, info);
        if (bitmap == null)
        {
            throw new InvalidDataException("画像をデコードできませんでした。");
        }

        var result = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null, bitmap.Bytes, bitmap.RowBytes);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Converts any decoded bitmap to a frozen Bgra32 bitmap at 96 DPI; palettes, CMYK and
    /// premultiplied alpha are resolved by WPF's format converter.
    /// </summary>
    private static BitmapSource ConvertToBgra32At96(BitmapSource source)
    {
        BitmapSource converted = source;
        if (source.Format != PixelFormats.Bgra32)
        {
            var formatConverted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            formatConverted.Freeze();
            converted = formatConverted;
        }

        BitmapSource normalized = NormalizeBitmapDpiTo96(converted);
        if (normalized.CanFreeze && !normalized.IsFrozen)
        {
            normalized.Freeze();
        }

        return normalized;
    }

    /// <summary>
    /// Replaces the base bitmap and sizes the editor surface to it. This is the base-image step
    /// only: edits such as crop, resize, mosaic, merge and undo call it too, so it leaves the file
    /// path, canvas objects, selection, zoom and history to its callers.
    /// </summary>
    private void SetBaseBitmap(BitmapSource bitmap)
    {
        currentBitmap = bitmap;
        currentBitmapHasTransparency = BitmapHasTransparency(bitmap);

        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;

        // The surfaces are sized in pixels, so one image pixel is one canvas unit whatever DPI the
        // bitmap reports; the canvases' Width and Height are also read as the image bounds.
        BaseImage.Source = bitmap;
        BaseImage.Stretch = Stretch.Fill;
        BaseImage.Width = width;
        BaseImage.Height = height;
        EditorSurface.Width = width;
        EditorSurface.Height = height;
        DrawingCanvas.Width = width;
        DrawingCanvas.Height = height;
        InteractionCanvas.Width = width;
        InteractionCanvas.Height = height;

        NavigatorImage.Source = bitmap;

        ImageInfoText.Text = $"{width} × {height} px";

        // The transparency option and note depend on the new base.
        UpdateSaveSettingLabels();
        EnsureSkiaBridgeMasks();
        RequestSkiaBridgeRedraw();
    }

    /// <summary>
    /// True when any pixel has alpha below 255. Other formats are read as Bgra32, so a format
    /// without alpha reads as opaque.
    /// </summary>
    private static bool BitmapHasTransparency(BitmapSource bitmap)
    {
        BitmapSource bgra = bitmap.Format == PixelFormats.Bgra32 || bitmap.Format == PixelFormats.Pbgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);

        int stride = checked(bgra.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * bgra.PixelHeight)];
        bgra.CopyPixels(pixels, stride, 0);

        // Alpha is the fourth byte of every BGRA pixel.
        for (int i = 3; i < pixels.Length; i += 4)
        {
            if (pixels[i] < 255)
            {
                return true;
            }
        }

        return false;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = TryGetDroppedImagePath(e, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!TryGetDroppedImagePath(e, out string filePath))
        {
            return;
        }

        e.Handled = true;

        // The file is opened after the drop has returned, so the dragging application is not held
        // while the unsaved-changes question or an error message is shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Activate();
            if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit()) return;
            if (!ConfirmDiscardUnsavedChanges()) return;
            OpenBaseImageFile(filePath);
        }));
    }

    /// <summary>
    /// The first dropped file with an openable image extension; other drops are refused.
    /// </summary>
    private static bool TryGetDroppedImagePath(DragEventArgs e, out string filePath)
    {
        filePath = string.Empty;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return false;
        }

        foreach (string file in files)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (Array.IndexOf(OpenableImageExtensions, extension) >= 0 && File.Exists(file))
            {
                filePath = file;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True once the document was edited after it was opened, created or saved. Each edit pushes a
    /// new history entry, so the document is unchanged exactly while the current entry is the one
    /// recorded at the last open, new or save.
    /// </summary>
    private bool HasUnsavedChanges()
    {
        return currentBitmap != null && !ReferenceEquals(GetCurrentHistorySnapshot(), savedHistorySnapshot);
    }

    /// <summary>
    /// The history entry the editor shows now; null while there is none.
    /// </summary>
    private EditorSnapshot? GetCurrentHistorySnapshot()
    {
        return historyIndex >= 0 && historyIndex < history.Count ? history[historyIndex] : null;
    }

    /// <summary>
    /// Asks before the current document is replaced. Returns true when there is nothing unsaved or
    /// the user agrees to discard it; "No" is the default, as in the closing dialog.
    /// </summary>
    private bool ConfirmDiscardUnsavedChanges()
    {
        if (!HasUnsavedChanges())
        {
            return true;
        }

        return MessageBox.Show(this,
            "保存されていない変更があります。保存せずに現在の画像を閉じますか？",
            "未保存の変更",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private void InformationButton_Click(object sender, RoutedEventArgs e)
    {
        if (currentBitmap == null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        string fileName = currentFilePath != null ? Path.GetFileName(currentFilePath) : FileNameText.Text;
        string fileSize = currentFilePath != null && File.Exists(currentFilePath)
            ? FormatFileSize(new FileInfo(currentFilePath).Length)
            : "未保存";
        byte[]? exifBytes = TryGetSourceExifBytes();

        var lines = new List<string>
        {
            "ファイル名：" + (string.IsNullOrEmpty(fileName) ? "（なし）" : fileName),
            "保存場所：" + (currentFilePath ?? "（未保存）"),
            $"画像サイズ：{currentBitmap.PixelWidth} × {currentBitmap.PixelHeight} px",
            "ファイルサイズ：" + fileSize,
            "透過：" + (currentBitmapHasTransparency ? "あり" : "なし"),
            "元ファイル：" + (sourceMetadataFilePath ?? "（なし）"),
            "EXIF情報：" + (exifBytes != null && exifBytes.Length > 0 ? $"あり（{FormatFileSize(exifBytes.Length)}）" : "なし"),
            "未保存の変更：" + (HasUnsavedChanges() ? "あり" : "なし")
        };

        MessageBox.Show(this,
            string.Join("\n", lines),
            "画像の情報",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
