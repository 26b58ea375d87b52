using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Rectalog
{
    public partial class MainWindow
    {
        private void SaveFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // These handlers can fire while the window is still being built, before its named
            // controls exist. The guard skips them until the window has loaded.
            if (!IsLoaded || QualityText == null || QualitySlider == null || EstimatedSizeText == null) return;

            UpdateSaveSettingLabels();
            // Any change to the save settings makes the last size estimate outdated, so it is
            // cleared.
            EstimatedSizeText.Text = "";
        }

        private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded || QualityText == null || QualitySlider == null || EstimatedSizeText == null) return;

            UpdateSaveSettingLabels();
            EstimatedSizeText.Text = "";
        }

        private void SaveSettings_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || QualityText == null || QualitySlider == null || EstimatedSizeText == null) return;

            UpdateSaveSettingLabels();
            EstimatedSizeText.Text = "";
        }

        private void SaveTransparencyOption_Changed(object sender, RoutedEventArgs e)
        {
            // This flag is set while UpdateSaveSettingLabels changes the checkbox itself. The
            // guard stops that programmatic change from overwriting the user's saved preference.
            if (suppressTransparencySaveOptionUpdate || PreserveTransparencyCheckBox == null) return;

            // The user's choice is remembered separately from the checkbox. It then comes back
            // when switching to a format that supports transparency.
            preserveTransparencyPreference = PreserveTransparencyCheckBox.IsChecked == true;

            if (EstimatedSizeText != null)
                EstimatedSizeText.Text = "";

            UpdateSaveSettingLabels();
        }

        private void UpdateSaveSettingLabels()
        {
            if (QualityText == null || QualitySlider == null || SaveFormatComboBox == null) return;

            bool hasImage = currentBitmap != null;
            SaveFormatComboBox.IsEnabled = hasImage;

            string ext = GetSelectedSaveExtension();
            // PNG is lossless, so quality applies only to the other formats.
            bool qualityAdjustableFormat = hasImage && ext != ".png";

            QualitySlider.IsEnabled = qualityAdjustableFormat;
            QualityText.Opacity = hasImage ? 1.0 : 0.45;

            if (PreserveTransparencyCheckBox != null)
            {
                bool alphaFormat = ext == ".png" || ext == ".webp";
                // The option is offered only when the base image has transparency and the chosen
                // format can store alpha (PNG or WebP).
                bool transparencyOptionVisible = hasImage && currentBitmapHasTransparency && alphaFormat;

                suppressTransparencySaveOptionUpdate = true;
                try
                {
                    PreserveTransparencyCheckBox.IsEnabled = transparencyOptionVisible;
                    // The checkbox is shown unchecked when the option is unavailable, but the
                    // stored preference is kept.
                    PreserveTransparencyCheckBox.IsChecked = transparencyOptionVisible && preserveTransparencyPreference;
                }
                finally
                {
                    suppressTransparencySaveOptionUpdate = false;
                }

                if (TransparencySaveNoteText != null)
                {
                    if (!hasImage || !currentBitmapHasTransparency)
                    {
                        TransparencySaveNoteText.Text = "";
                    }
                    else if (ext == ".jpg" || ext == ".jpeg")
                    {
                        TransparencySaveNoteText.Text = "JPGでは透明部分を白背景で保存します。";
                    }
                    else
                    {
                        TransparencySaveNoteText.Text = PreserveTransparencyCheckBox.IsChecked == true
                            ? "土台の透過を保持して保存します。"
                            : "土台の透明部分を白背景で保存します。";
                    }
                }
            }

            if (!hasImage)
            {
                QualityText.Text = $"{QualitySlider.Value:0}";
                QualitySlider.ToolTip = null;
                QualityText.ToolTip = null;
            }
            else if (qualityAdjustableFormat)
            {
                QualityText.Text = $"{QualitySlider.Value:0}";
                QualitySlider.ToolTip = "WebP / JPEG の保存品質";
                QualityText.ToolTip = null;
            }
            else
            {
                QualityText.Text = "PNGは品質設定なし";
                QualitySlider.ToolTip = "PNGは可逆圧縮のため、この品質スライダーは使用しません";
                QualityText.ToolTip = QualitySlider.ToolTip;
            }
        }

        /// <summary>
        /// The extension comes from the Tag string of the selected combo item. With no usable tag
        /// it falls back to ".webp".
        /// </summary>
        private string GetSelectedSaveExtension()
        {
            if (SaveFormatComboBox.SelectedItem is ComboBoxItem selectedItem &&
                selectedItem.Tag is string ext)
            {
                return ext;
            }

            return ".webp";
        }

        /// <summary>
        /// This matches the checkbox rules in UpdateSaveSettingLabels. The extra format check
        /// covers the case where the checkbox state has not been refreshed yet.
        /// </summary>
        private bool ShouldPreserveTransparencyForCurrentSave()
        {
            string ext = GetSelectedSaveExtension();
            bool canPreserve = currentBitmapHasTransparency && (ext == ".png" || ext == ".webp");
            return canPreserve && PreserveTransparencyCheckBox?.IsChecked == true;
        }

        private async void EstimateSize_Click(object sender, RoutedEventArgs e)
        {
            if (currentBitmap == null) return;

            try
            {
                EstimateButton.IsEnabled = false;

                // The estimate encodes the full rendered image with the real save settings, so the
                // figure is the actual encoded size.
                BitmapSource rendered = RenderEditorBitmap();
                string ext = GetSelectedSaveExtension();
                int quality = (int)Math.Round(QualitySlider.Value);
                bool preserveTransparency = ShouldPreserveTransparencyForCurrentSave();

                long byteCount = await GetEncodedByteCountAsync(rendered, ext, quality, preserveTransparency);

                EstimatedSizeText.Text = "予想容量：約 " + FormatFileSize(byteCount);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "容量の計算に失敗しました。\n\n" + ex.Message,
                    "計算エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The button is re-enabled only while an image is loaded.
                EstimateButton.IsEnabled = currentBitmap != null;
            }
        }

        private async void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            if (currentBitmap == null) return;

            try
            {
                SaveButton.IsEnabled = false;

                string ext = GetSelectedSaveExtension();
                int quality = (int)Math.Round(QualitySlider.Value);
                bool preserveTransparency = ShouldPreserveTransparencyForCurrentSave();

                BitmapSource rendered = RenderEditorBitmap();
                byte[] originalExifBytes = TryGetSourceExifBytes();
                bool hasExif = originalExifBytes != null && originalExifBytes.Length > 0;

                // Both are out parameters that the confirmation dialog fills in.
                bool keepExif = false;
                string saveFilePath;

                if (!ShowSaveConfirmation(
                    ext,
                    quality,
                    rendered,
                    hasExif,
                    currentBitmapHasTransparency,
                    preserveTransparency,
                    out keepExif,
                    out saveFilePath))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(saveFilePath))
                    return;

                // The extension typed in the dialog decides the encoder and can differ from the
                // combo selection. The combo choice is used only when the name has no extension.
                string selectedExtension = Path.GetExtension(saveFilePath).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(selectedExtension))
                    selectedExtension = ext;

                // The file is written to a unique path, so an existing file (including the
                // original) is never overwritten.
                string actualFilePath = BuildUniqueSavePath(saveFilePath);
                // EXIF from the source is written only when the dialog's keepExif option is
                // chosen.
                byte[] exifBytesForSave = keepExif ? originalExifBytes : null;

                await SaveBitmapToFileAsync(
                    rendered,
                    actualFilePath,
                    selectedExtension,
                    quality,
                    exifBytesForSave,
                    preserveTransparency);

                // From here on the editor refers to the saved copy. The reported size is the real
                // file size on disk.
                currentFilePath = actualFilePath;
                FileNameText.Text = FormatHeaderFileName(Path.GetFileName(actualFilePath));
                FileNameText.ToolTip = actualFilePath;
                FileSizeText.Text = "(" + FormatFileSize(new FileInfo(actualFilePath).Length) + ")";
                EstimatedSizeText.Text = "";

                StatusText.Text = "画像を保存しました。元ファイルは変更されていません。";

                MessageBox.Show(
                    this,
                    "画像を保存しました。\n\n" + Path.GetFileName(actualFilePath) + "\n\n元ファイルは変更されていません。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "画像の保存に失敗しました。\n\n" + ex.Message,
                    "保存エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SaveButton.IsEnabled = currentBitmap != null;
            }
        }

        /// <summary>
        /// Set while UpdateSaveSettingLabels changes the transparency checkbox itself, so that
        /// change is not taken as the user's preference.
        /// </summary>
        private bool suppressTransparencySaveOptionUpdate;

        /// <summary>
        /// The hidden WebView whose canvas encodes WebP; created on first use.
        /// </summary>
        private Microsoft.Web.WebView2.Wpf.WebView2? webpEncoderWebView;

        /// <summary>
        /// The one start-up of the WebP encoder, cached by EnsureWebpEncoderReadyAsync.
        /// </summary>
        private System.Threading.Tasks.Task? webpEncoderInitializationTask;

        /// <summary>
        /// The EXIF data of the file the document was opened from, as the TIFF block that follows
        /// the "Exif\0\0" header. Read from a JPEG APP1 segment or a WebP EXIF chunk; null when the
        /// document has no source file, the file is gone or unreadable, or it has no EXIF.
        /// </summary>
        private byte[]? TryGetSourceExifBytes()
        {
            if (string.IsNullOrEmpty(sourceMetadataFilePath) || !File.Exists(sourceMetadataFilePath))
                return null;

            try
            {
                byte[] data = File.ReadAllBytes(sourceMetadataFilePath);

                if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8)
                    return ReadJpegExifPayload(data);

                if (IsWebpData(data))
                    return ReadWebpExifPayload(data);

                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the JPEG marker segments up to the start of scan and returns the payload of the
        /// first APP1 segment that starts with "Exif\0\0", without that header.
        /// </summary>
        private static byte[]? ReadJpegExifPayload(byte[] data)
        {
            int offset = 2;
            while (offset + 4 <= data.Length)
            {
                if (data[offset] != 0xFF)
                    return null;

                byte marker = data[offset + 1];
                // 0xFF fill bytes may pad between segments.
                if (marker == 0xFF)
                {
                    offset++;
                    continue;
                }

                // Markers without a length field: TEM and the restart markers.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    offset += 2;
                    continue;
                }

                // Metadata segments all come before the image data.
                if (marker == 0xDA || marker == 0xD9)
                    return null;

                // The big-endian length counts its own two bytes but not the marker.
                int length = (data[offset + 2] << 8) | data[offset + 3];
                if (length < 2 || offset + 2 + length > data.Length)
                    return null;

                int payloadStart = offset + 4;
                int payloadLength = length - 2;
                if (marker == 0xE1 && payloadLength > 6 && StartsWithExifHeader(data, payloadStart))
                {
                    var exif = new byte[payloadLength - 6];
                    Buffer.BlockCopy(data, payloadStart + 6, exif, 0, exif.Length);
                    return exif;
                }

                offset += 2 + length;
            }

            return null;
        }

        /// <summary>
        /// Returns the payload of the WebP EXIF chunk. Some writers keep the JPEG-style
        /// "Exif\0\0" header inside the chunk; it is removed so both sources give the same block.
        /// </summary>
        private static byte[]? ReadWebpExifPayload(byte[] data)
        {
            int offset = 12;
            while (offset + 8 <= data.Length)
            {
                string fourCc = System.Text.Encoding.ASCII.GetString(data, offset, 4);
                uint size = BitConverter.ToUInt32(data, offset + 4);
                int dataOffset = offset + 8;
                if (dataOffset + (long)size > data.Length)
                    return null;

                if (fourCc == "EXIF")
                {
                    int skip = size > 6 && StartsWithExifHeader(data, dataOffset) ? 6 : 0;
                    var exif = new byte[(int)size - skip];
                    Buffer.BlockCopy(data, dataOffset + skip, exif, 0, exif.Length);
                    return exif.Length > 0 ? exif : null;
                }

                // Odd payloads are padded to an even length.
                offset = dataOffset + (int)size + ((size & 1) == 1 ? 1 : 0);
            }

            return null;
        }

        private static bool StartsWithExifHeader(byte[] data, int offset)
        {
            return offset + 6 <= data.Length &&
                   data[offset] == (byte)'E' && data[offset + 1] == (byte)'x' && data[offset + 2] == (byte)'i' &&
                   data[offset + 3] == (byte)'f' && data[offset + 4] == 0 && data[offset + 5] == 0;
        }

        /// <summary>
        /// Returns a copy of the EXIF block with the IFD0 Orientation tag set to 1. The editor shows
        /// and saves the pixels as they are stored, so a kept rotation flag would make viewers turn
        /// the saved picture away from what was edited. Blocks that cannot be parsed are returned
        /// unchanged.
        /// </summary>
        private static byte[] ResetExifOrientation(byte[] exifBytes)
        {
            var exif = (byte[])exifBytes.Clone();
            if (exif.Length < 8)
                return exif;

            bool littleEndian;
            if (exif[0] == (byte)'I' && exif[1] == (byte)'I')
                littleEndian = true;
            else if (exif[0] == (byte)'M' && exif[1] == (byte)'M')
                littleEndian = false;
            else
                return exif;

            int ReadUInt16(int at) => littleEndian ? exif[at] | (exif[at + 1] << 8) : (exif[at] << 8) | exif[at + 1];
            long ReadUInt32(int at) => littleEndian
                ? (uint)(exif[at] | (exif[at + 1] << 8) | (exif[at + 2] << 16) | (exif[at + 3] << 24))
                : (uint)((exif[at] << 24) | (exif[at + 1] << 16) | (exif[at + 2] << 8) | exif[at + 3]);

            long ifdOffset = ReadUInt32(4);
            if (ifdOffset < 8 || ifdOffset + 2 > exif.Length)
                return exif;

            int entryCount = ReadUInt16((int)ifdOffset);
            for (int i = 0; i < entryCount; i++)
            {
                int entry = (int)ifdOffset + 2 + i * 12;
                if (entry + 12 > exif.Length)
                    break;

                // Tag 0x0112 is Orientation, a single SHORT stored in the first two value bytes.
                if (ReadUInt16(entry) == 0x0112 && ReadUInt16(entry + 2) == 3)
                {
                    exif[entry + 8] = littleEndian ? (byte)1 : (byte)0;
                    exif[entry + 9] = littleEndian ? (byte)0 : (byte)1;
                    break;
                }
            }

            return exif;
        }

        /// <summary>
        /// Inserts the EXIF block as an APP1 segment right after SOI, or after the JFIF APP0
        /// segment when the encoder wrote one. A block too large for one segment is left out.
        /// </summary>
        private static byte[] AddExifToJpeg(byte[] jpegBytes, byte[] exifBytes)
        {
            // The segment length field counts itself (2) and the "Exif\0\0" header (6).
            int segmentLength = 2 + 6 + exifBytes.Length;
            if (segmentLength > 0xFFFF || jpegBytes.Length < 4 || jpegBytes[0] != 0xFF || jpegBytes[1] != 0xD8)
                return jpegBytes;

            int insertAt = 2;
            if (jpegBytes[2] == 0xFF && jpegBytes[3] == 0xE0 && jpegBytes.Length >= 6)
            {
                int app0Length = (jpegBytes[4] << 8) | jpegBytes[5];
                if (2 + 2 + app0Length <= jpegBytes.Length)
                    insertAt = 2 + 2 + app0Length;
            }

            using var output = new MemoryStream(jpegBytes.Length + segmentLength + 2);
            output.Write(jpegBytes, 0, insertAt);
            output.WriteByte(0xFF);
            output.WriteByte(0xE1);
            output.WriteByte((byte)(segmentLength >> 8));
            output.WriteByte((byte)(segmentLength & 0xFF));
            output.Write(new byte[] { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 });
            output.Write(exifBytes);
            output.Write(jpegBytes, insertAt, jpegBytes.Length - insertAt);
            return output.ToArray();
        }

        /// <summary>
        /// The save dialog: it shows a preview with the format, quality, pixel size and the
        /// transparency and EXIF notes, lets the user choose to keep the source EXIF
        /// (keepExif), then asks for the file name. Returns false when either step is
        /// cancelled. A name without a supported extension gets the selected one.
        /// </summary>
        private bool ShowSaveConfirmation(
            string extension,
            int quality,
            BitmapSource previewBitmap,
            bool hasExif,
            bool hasTransparency,
            bool preserveTransparency,
            out bool keepExif,
            out string saveFilePath)
        {
            keepExif = false;
            saveFilePath = string.Empty;

            bool isJpeg = extension == ".jpg" || extension == ".jpeg";
            bool isPng = extension == ".png";
            string formatName = isJpeg ? "JPEG" : isPng ? "PNG" : "WebP";

            Window dialog = new Window
            {
                Title = "保存の確認",
                Owner = this,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = System.Windows.Media.Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI")
            };

            StackPanel root = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };

            Border previewBorder = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(214, 218, 224)),
                BorderThickness = new Thickness(1),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 246, 248)),
                Padding = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Image
                {
                    Source = previewBitmap,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    MaxWidth = 400,
                    MaxHeight = 220
                }
            };
            root.Children.Add(previewBorder);

            void AddLine(string text)
            {
                root.Children.Add(new TextBlock
                {
                    Text = text,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }

            AddLine("形式：" + formatName);
            AddLine(isPng ? "品質：PNGは品質設定なし（可逆圧縮）" : $"品質：{quality}");
            AddLine($"画像サイズ：{previewBitmap.PixelWidth} × {previewBitmap.PixelHeight} px");

            // The same notes as the save settings panel.
            if (hasTransparency)
            {
                AddLine(isJpeg
                    ? "透過：JPGでは透明部分を白背景で保存します。"
                    : preserveTransparency
                        ? "透過：土台の透過を保持して保存します。"
                        : "透過：土台の透明部分を白背景で保存します。");
            }

            CheckBox exifCheckBox = new CheckBox
            {
                Content = "元画像のEXIF情報（撮影日時など）を引き継ぐ",
                IsEnabled = hasExif && !isPng,
                IsChecked = false,
                FontSize = 14,
                Margin = new Thickness(0, 12, 0, 0)
            };
            root.Children.Add(exifCheckBox);

            if (!hasExif)
            {
                AddLine("元画像にEXIF情報はありません。");
            }
            else if (isPng)
            {
                AddLine("PNGではEXIF情報を保存しません。");
            }

            AddLine("次の画面で保存先を選びます。同じ名前のファイルがある場合は上書きせず、「名前 (2)」のように別名で保存します。");

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            Button ok = new Button
            {
                Content = "保存先を選ぶ",
                Width = 120,
                Height = 34,
                FontSize = 15,
                IsDefault = true,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Button cancel = new Button
            {
                Content = "キャンセル",
                Width = 100,
                Height = 34,
                FontSize = 15,
                IsCancel = true
            };
            ok.Click += (_, _) => dialog.DialogResult = true;
            cancel.Click += (_, _) => dialog.DialogResult = false;
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);
            dialog.Content = root;

            if (dialog.ShowDialog() != true)
                return false;

            string baseName = !string.IsNullOrEmpty(currentFilePath)
                ? Path.GetFileNameWithoutExtension(currentFilePath)
                : "画像";

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "名前を付けて保存",
                Filter = "WebP画像|*.webp|PNG画像|*.png|JPEG画像|*.jpg;*.jpeg",
                FilterIndex = isPng ? 2 : isJpeg ? 3 : 1,
                DefaultExt = extension,
                AddExtension = true,
                // Existing files are never overwritten (see BuildUniqueSavePath), so there is
                // nothing to confirm.
                OverwritePrompt = false,
                FileName = baseName + extension
            };

            if (!ShowFileDialogInCurrentFolder(saveDialog) || string.IsNullOrWhiteSpace(saveDialog.FileName))
                return false;

            string path = saveDialog.FileName;
            string chosenExtension = Path.GetExtension(path).ToLowerInvariant();
            if (chosenExtension is not (".webp" or ".png" or ".jpg" or ".jpeg"))
                path += extension;

            keepExif = hasExif && exifCheckBox.IsChecked == true;
            saveFilePath = path;
            return true;
        }

        /// <summary>
        /// Returns the path unchanged when no file or folder has that name; otherwise the first
        /// free "name (2).ext", "name (3).ext"… in the same folder.
        /// </summary>
        private static string BuildUniqueSavePath(string filePath)
        {
            if (!File.Exists(filePath) && !Directory.Exists(filePath))
                return filePath;

            string folder = Path.GetDirectoryName(filePath) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);

            for (int number = 2; ; number++)
            {
                string candidate = Path.Combine(folder, $"{name} ({number}){extension}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Encodes the rendered image in the format of extension and writes it to a new file; an
        /// existing file is never replaced. EXIF, when given, is kept for JPEG and WebP with its
        /// orientation reset. On success the document state at the call counts as saved.
        /// </summary>
        private async System.Threading.Tasks.Task SaveBitmapToFileAsync(
            BitmapSource bitmap,
            string filePath,
            string extension,
            int quality,
            byte[]? exifBytes,
            bool preserveTransparency)
        {
            // Taken before any await, so an edit made while WebP is encoding still counts as
            // unsaved.
            EditorSnapshot? savedSnapshot = GetCurrentHistorySnapshot();

            BitmapSource prepared = PrepareBitmapForSaveFormat(bitmap, extension, preserveTransparency);
            byte[]? exif = exifBytes != null && exifBytes.Length > 0 ? ResetExifOrientation(exifBytes) : null;

            byte[] fileBytes;
            if (extension == ".webp")
            {
                fileBytes = await EncodeBitmapToWebpWithChromiumAsync(prepared, quality);
                if (exif != null)
                    fileBytes = AddExifToWebp(fileBytes, exif, prepared.PixelWidth, prepared.PixelHeight);
            }
            else
            {
                fileBytes = EncodeBitmapToStandardBytes(prepared, extension, quality);
                if (exif != null && (extension == ".jpg" || extension == ".jpeg"))
                    fileBytes = AddExifToJpeg(fileBytes, exif);
            }

            // CreateNew fails instead of overwriting if the name was taken in the meantime. A
            // partly written file is removed.
            var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            try
            {
                await stream.WriteAsync(fileBytes);
                await stream.FlushAsync();
                await stream.DisposeAsync();
            }
            catch
            {
                await stream.DisposeAsync();
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                }

                throw;
            }

            savedHistorySnapshot = savedSnapshot;
        }

        /// <summary>
        /// PNG and JPEG through the WPF encoders, JPEG at the given quality (1..100). WebP is
        /// encoded by EncodeBitmapToWebpWithChromiumAsync instead.
        /// </summary>
        private static byte[] EncodeBitmapToStandardBytes(BitmapSource bitmap, string extension, int quality)
        {
            BitmapEncoder encoder = extension switch
            {
                ".png" => new PngBitmapEncoder(),
                ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = quality },
                _ => throw new NotSupportedException($"{extension} 形式での保存には対応していません。")
            };

            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// JPEG, or any format with transparency not preserved, is flattened onto white into an
        /// opaque Bgr24 bitmap, as the save notes say. Otherwise the bitmap is returned unchanged.
        /// </summary>
        private static BitmapSource PrepareBitmapForSaveFormat(BitmapSource bitmap, string extension, bool preserveTransparency)
        {
            bool flatten = extension == ".jpg" || extension == ".jpeg" || !preserveTransparency;
            if (!flatten)
                return bitmap;

            BitmapSource premultiplied = bitmap.Format == System.Windows.Media.PixelFormats.Pbgra32
                ? bitmap
                : new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Pbgra32, null, 0);

            int width = premultiplied.PixelWidth;
            int height = premultiplied.PixelHeight;
            int sourceStride = checked(width * 4);
            int targetStride = checked(width * 3);
            byte[] source = new byte[checked(sourceStride * height)];
            byte[] target = new byte[checked(targetStride * height)];
            premultiplied.CopyPixels(source, sourceStride, 0);

            // Over white, a premultiplied channel c with alpha a becomes c + (255 - a).
            for (int y = 0; y < height; y++)
            {
                int sourceRow = y * sourceStride;
                int targetRow = y * targetStride;
                for (int x = 0; x < width; x++)
                {
                    int s = sourceRow + x * 4;
                    int t = targetRow + x * 3;
                    int white = 255 - source[s + 3];
                    target[t] = (byte)Math.Min(255, source[s] + white);
                    target[t + 1] = (byte)Math.Min(255, source[s + 1] + white);
                    target[t + 2] = (byte)Math.Min(255, source[s + 2] + white);
                }
            }

            var flattened = BitmapSource.Create(
                width,
                height,
                bitmap.DpiX,
                bitmap.DpiY,
                System.Windows.Media.PixelFormats.Bgr24,
                null,
                target,
                targetStride);
            flattened.Freeze();
            return flattened;
        }
    }
}
