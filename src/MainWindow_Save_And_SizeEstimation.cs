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

                long byteCount = await EncodeBitmapToBytesAsync(rendered, ext, quality, preserveTransparency);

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
                bool useSameFilter = false;
                string saveFilePath;

                if (!ShowSaveConfirmation(
                    ext,
                    quality,
                    rendered,
                    hasExif,
                    currentBitmapHasTransparency,
                    preserveTransparency,
                    out useSameFilter,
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
                // EXIF from the source is written only when the dialog's useSameFilter option is
                // chosen.
                byte[] exifBytesForSave = useSameFilter ? originalExifBytes : null;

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
    }
}
