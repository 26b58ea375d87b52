/*
 * Holds the state behind the main window's effect, icon-library and SVG-folder dialogs, which
 * build their WPF controls in code and bind them to settings or a selected file. In the effect
 * dialog, picking an effect card restyles the cards and rebuilds the settings panel. Each slider
 * and the film preset box writes into the shared settings object, and the preview is refreshed
 * after the write. The icon-library dialog fills a wrap panel with thumbnail cards asynchronously,
 * and a generation counter makes older loads stop touching the UI once a newer load starts or the
 * dialog closes. The folder dialog loads cards synchronously from a folder the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfOpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using WpfCursors = System.Windows.Input.Cursors;
using WpfStretch = System.Windows.Media.Stretch;
using WpfImage = System.Windows.Controls.Image;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        private sealed partial class EffectDialogState
        {
            /// <summary>
            /// Replaces the settings panel's contents with the controls for one effect, seeding
            /// every control from the current effectSettings so switching effects and back shows
            /// the values already chosen. Sepia and grayscale get only a header, and an effect kind
            /// not listed here leaves the panel empty.
            /// </summary>
            internal void BuildSettingsPanel(ImageEffectKind effect)
{
    // Clearing first makes each call a full rebuild, which matters because SelectEffect calls this
    // on every card click.
    settingsPanel!.Children.Clear();

    if (effect == ImageEffectKind.Adjust)
    {
        AddSettingsHeader("基本調整", "明るさ・コントラスト・彩度をまとめて調整します。");
        // Each slider gets its range, the current value, a step of 1, a label formatter and a
        // setter; the setters below only store the value.
        AddSliderSetting("明るさ", -100, 100, effectSettings!.Brightness, 1,
            SliderValueFormats.FormatSigned, SetBrightness);
        AddSliderSetting("コントラスト", -100, 100, effectSettings.Contrast, 1,
            SliderValueFormats.FormatSigned, SetContrast);
        AddSliderSetting("彩度", -100, 100, effectSettings.Saturation, 1,
            SliderValueFormats.FormatSigned, SetSaturation);
    }
    else if (effect == ImageEffectKind.Sharpen)
    {
        AddSettingsHeader("シャープ", "輪郭を強調します。半径を上げすぎると輪郭が強く出ます。");
        // The radius range is 1 to 8 and its setter rounds to an integer, while strength is shown
        // as a percentage.
        AddSliderSetting("半径", 1, 8, effectSettings!.SharpenRadius, 1,
            SliderValueFormats.FormatInteger, SetSharpenRadius);
        AddSliderSetting("強さ", 0, 200, effectSettings.SharpenStrength, 1,
            SliderValueFormats.FormatPercentage, SetSharpenStrength);
    }
    else if (effect == ImageEffectKind.Backlight)
    {
        AddSettingsHeader("バックライト", "暗い部分を中心に明るくして、逆光の見え方を補正します。");
        AddSliderSetting("補正量", 0, 100, effectSettings!.BacklightStrength, 1,
            SliderValueFormats.FormatPercentage, SetBacklightStrength);
    }
    else if (effect == ImageEffectKind.Bloom)
    {
        AddSettingsHeader("ブルーム", "明るい部分を柔らかく広げて光をにじませます。");
        AddSliderSetting("ぼかし", 0, 30, effectSettings!.BloomRadius, 1,
            SliderValueFormats.FormatInteger, SetBloomRadius);
        AddSliderSetting("強さ", 0, 100, effectSettings.BloomStrength, 1,
            SliderValueFormats.FormatPercentage, SetBloomStrength);
    }
    else if (effect == ImageEffectKind.Film)
    {
        AddSettingsHeader("フィルム", "Rectalog独自の色調プリセットを適用します。");

        // Film is the only effect with a non-slider control, so its label and combo box are built
        // by hand here.
        settingsPanel.Children.Add(new TextBlock
        {
            Text = "種類",
            FontSize = 11.5,
            Foreground = textBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });

        var presetCombo = new ComboBox
        {
            Height = 30,
            Margin = new Thickness(0, 0, 0, 10),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(7, 0, 3, 0)
        };

        // The item order is the mapping to FilmEffectPreset: the selected index is cast straight
        // to the enum, so index 0 must be enum value 0, and so on for all six items.
        presetCombo.Items.Add("暖色");
        presetCombo.Items.Add("寒色");
        presetCombo.Items.Add("鮮やか");
        presetCombo.Items.Add("フェード");
        presetCombo.Items.Add("シネマ");
        presetCombo.Items.Add("クロス");
        // The initial index is set before the handler is attached, so building the panel does not
        // trigger a preview refresh of its own.
        presetCombo.SelectedIndex = (int)effectSettings!.FilmPreset;
        presetCombo.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and casting that would give a preset
            // value outside the list.
            if (presetCombo.SelectedIndex >= 0)
            {
                effectSettings.FilmPreset = (FilmEffectPreset)presetCombo.SelectedIndex;
                // Unlike the slider setters, the combo handler refreshes the preview itself after
                // storing the preset.
                RefreshPreview();
            }
        };
        settingsPanel.Children.Add(presetCombo);

        AddSliderSetting("強さ", 0, 100, effectSettings.FilmStrength, 1,
            SliderValueFormats.FormatPercentage, SetFilmStrength);
    }
    else if (effect == ImageEffectKind.Sepia)
    {
        AddSettingsHeader("セピア", "画像全体を暖かいセピア調にします。");
    }
    else if (effect == ImageEffectKind.Grayscale)
    {
        AddSettingsHeader("白黒", "画像の色を取り除いてグレースケールにします。");
    }
}

        /// <summary>
        /// These setters only write into effectSettings; when one runs through SliderBinding, the
        /// value label and preview are updated after it.
        /// </summary>
        internal void SetBrightness(double v)
        {
            effectSettings!.Brightness = v;
        }

        internal void SetContrast(double v)
        {
            effectSettings!.Contrast = v;
        }

        internal void SetSaturation(double v)
        {
            effectSettings!.Saturation = v;
        }

        internal void SetSharpenRadius(double v)
        {
            // Rounds to the nearest integer, with midpoints going to the even neighbour, so 3.6
            // becomes 4 and 2.5 becomes 2.
            effectSettings!.SharpenRadius = (int)Math.Round(v);
        }

        internal void SetSharpenStrength(double v)
        {
            effectSettings!.SharpenStrength = v;
        }

        internal void SetBacklightStrength(double v)
        {
            effectSettings!.BacklightStrength = v;
        }

        internal void SetBloomRadius(double v)
        {
            effectSettings!.BloomRadius = (int)Math.Round(v);
        }

        internal void SetBloomStrength(double v)
        {
            effectSettings!.BloomStrength = v;
        }

        internal void SetFilmStrength(double v)
        {
            effectSettings!.FilmStrength = v;
        }

        /// <summary>
        /// Records the chosen effect and highlights only its card, then rebuilds the settings panel
        /// and refreshes the preview. The card loop compares every key, so the previously selected
        /// card is reset in the same pass.
        /// </summary>
        internal void SelectEffect(ImageEffectKind effect, string effectName)
        {
            selectedEffect = effect;
            selectedEffectName = effectName;
            foreach (var pair in effectCards!)
            {
                bool selected = pair.Key == effect;
                pair.Value.Background = selected ? selectedBackground : WpfBrushes.White;
                pair.Value.BorderBrush = selected ? selectedBorder : borderBrush;
            }
            BuildSettingsPanel(effect);
            RefreshPreview();
        }

        /// <summary>
        /// Returns the dialog to its starting state: default parameters, no selected effect, no
        /// highlighted card, the empty-settings text, the unmodified preview source and a disabled
        /// apply button.
        /// </summary>
        internal void ResetEffects(object sender, RoutedEventArgs e)
        {
            // A fresh settings object resets every parameter, and the next BuildSettingsPanel call
            // seeds its sliders from these defaults.
            effectSettings = new ImageEffectSettings();
            selectedEffect = null;
            selectedEffectName = "";
            foreach (var card in effectCards!.Values)
            {
                card.Background = WpfBrushes.White;
                card.BorderBrush = borderBrush;
            }
            settingsPanel!.Children.Clear();
            settingsPanel.Children.Add(emptySettingsText);
            previewImage!.Source = previewSource;
            previewStatus!.Text = "元画像";
            applyButton!.IsEnabled = false;
        }

        /// <summary>
        /// With no effect selected the click is ignored and the dialog stays open; otherwise
        /// DialogResult true tells the caller the effect was confirmed.
        /// </summary>
        internal void ConfirmEffects(object sender, RoutedEventArgs e)
        {
            if (selectedEffect == null)
            {
                return;
            }
            dialog!.DialogResult = true;
            dialog.Close();
        }
}
        /// <summary>
        /// Ties one slider to its setter, its value label and the dialog state, so the change
        /// handler can be a method instead of a closure.
        /// </summary>
        private sealed class SliderBinding
        {
            public Action<double>? setter;
            public TextBlock? valueText;
            public Func<double, string>? formatter;
            public EffectDialogState? dialogState;

            internal void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
            {
                // The setter runs before RefreshPreview, so the preview is computed from the new
                // value rather than the previous one.
                setter!(args.NewValue);
                valueText!.Text = formatter!(args.NewValue);
                dialogState!.RefreshPreview();
            }
        }
        /// <summary>
        /// Captures one card's effect kind and label, so each card's click handler selects its own
        /// effect.
        /// </summary>
        private sealed class EffectCardHandler
        {
            public ImageEffectKind kind;
            public string? label;
            public EffectDialogState? dialogState;

            internal void OnCardClicked(object sender, MouseButtonEventArgs e)
            {
                dialogState!.SelectEffect(kind, label!);
            }
        }
        /// <summary>
        /// Shared state for the icon-library dialog's handlers. It holds the current selection, a
        /// load generation that invalidates stale async work, a closed flag, and the set of files
        /// seen at the last load, which is used to report reload differences.
        /// </summary>
        private sealed class IconLibraryDialogState
        {
            public System.Windows.Controls.Border? selectedCard;
            public string? selectedPath;
            public Button? okButton;
            public bool dialogClosed;
            /// <summary>
            /// Raised by each LoadIconsAsync call and by closing the dialog. Async work captures
            /// the value when it starts and stops touching the UI once the current value differs.
            /// </summary>
            public int loadGeneration;
            public MainWindow? Owner;
            public ScrollViewer? scroll;
            public WrapPanel? thumbnailPanel;
            public Button? reloadButton;
            public string? folder;
            public System.Windows.Window? dialog;
            /// <summary>
            /// Lets a newer reload's status message outlive the three-second clear timer of an
            /// older reload.
            /// </summary>
            public int reloadFeedbackVersion;
            /// <summary>
            /// Besides holding the reload baseline, a non-empty set tells OnDialogLoaded that the
            /// initial load already ran.
            /// </summary>
            public HashSet<string> loadedIconFiles;
            public TextBlock? reloadStatusText;
            /// <summary>
            /// Resets the previously highlighted card to the same border, thickness and background
            /// a new card starts with, then highlights this card with a blue border twice as thick.
            /// At most one card is highlighted at a time, and a selection is what enables OK.
            /// </summary>
            internal void SelectCard(System.Windows.Controls.Border card, string path) {
            if (selectedCard != null)
            {
                selectedCard.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(214, 218, 224));
                selectedCard.BorderThickness = new Thickness(1);
                selectedCard.Background = WpfBrushes.White;
            }
            selectedCard = card;
            selectedPath = path;
            card.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(76, 139, 245));
            card.BorderThickness = new Thickness(2);
            card.Background = new SolidColorBrush(WpfColor.FromRgb(239, 246, 255));
            okButton!.IsEnabled = true;

        }
                    /// <summary>
                    /// Renders one thumbnail in the background and places it in the card's image
                    /// area. The area may have been cleared by a newer load or the dialog closed
                    /// during the await, so stale results are dropped instead of being written into
                    /// a detached card.
                    /// </summary>
                    internal async Task LoadThumbnailAsync(Border imageArea, string file, int generation)
{
    try
    {
        var bitmap = await MainWindow.GetBootstrapIconThumbnailAsync(file);
        if (dialogClosed || generation != loadGeneration)
        {
            return;
        }
        var image = MainWindow.CreateBitmapImage(bitmap);
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        imageArea.Child = image;
    }
    catch
    {
        // Any failure becomes a grey placeholder text, because the caller discards this task and
        // nothing else would observe the exception. The same staleness check applies first.
        if (dialogClosed || generation != loadGeneration)
        {
            return;
        }
        imageArea.Child = new TextBlock
        {
            Text = "表示不可",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = WpfBrushes.Gray
        };
    }
}

        /// <summary>
        /// Rebuilds the icon grid. It shows a loading message, lists the SVG files off the UI
        /// thread, then adds one card per file and restores the previous selection and scroll
        /// position. It returns the file list even when a newer load or closing cuts it short.
        /// </summary>
        internal async Task<string[]> LoadIconsAsync(bool preserveSelection, bool clearThumbnailCache)
        {
            // Unchecked so that at int.MaxValue the counter wraps to int.MinValue, which still
            // differs from every generation captured before it.
            int generation = unchecked(loadGeneration + 1);
            loadGeneration = generation;
        // With preserveSelection, the dialog's own pick wins over the owner's stored path. It must
        // be read here, because the selection is cleared just below.
        string pathToRestore = preserveSelection ? (selectedPath ?? Owner!.selectedBootstrapIconPath) : Owner!.selectedBootstrapIconPath;
        // Saved before the panel is cleared, since clearing shrinks the scroll extent; it is
        // reapplied after the new cards are laid out.
        double verticalOffset = scroll!.VerticalOffset;
        thumbnailPanel!.Children.Clear();
        selectedCard = null;
        selectedPath = null;
        okButton!.IsEnabled = false;
        // Reload stays disabled until this load finishes as the current one or finds no files.
        reloadButton!.IsEnabled = false;
        thumbnailPanel.Children.Add(new TextBlock
        {
            Text = "アイコンを読み込んでいます。",
            Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122)),
            Margin = new Thickness(8)
        });
        // Only OnReloadClicked passes true, so edited SVG files are re-rendered on reload while
        // the first open reuses cached thumbnails.
        if (clearThumbnailCache)
        {
            ClearBootstrapIconThumbnailCache(folder);
        }

        string[] svgFiles;
        try
        {
            // The await resumes on the UI dispatcher, so the panel updates below run on the UI
            // thread. A listing failure, such as a missing folder, is treated as no files.
            svgFiles = await Task.Run(() => GetSvgFiles());
        }
        catch
        {
            svgFiles = Array.Empty<string>();
        }

        // A newer load or closing may have happened during the await. A stale call leaves the
        // panel to the newer one but still hands back its list.
        if (dialogClosed || generation != loadGeneration)
        {
            return svgFiles;
        }

        thumbnailPanel.Children.Clear();
        // With no files only the message is shown, and reload is re-enabled so the user can retry
        // after adding files.
        if (svgFiles.Length == 0)
        {
            thumbnailPanel.Children.Add(new TextBlock
            {
                Text = "Assets\\BootstrapIcons にSVGファイルがありません。",
                Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122)),
                Margin = new Thickness(8)
            });
            reloadButton.IsEnabled = true;
            return svgFiles;
        }

        for (int i = 0; i < svgFiles.Length; i++)
        {
            // Checked on each card because the periodic yield lets a reload or close run between
            // batches.
            if (dialogClosed || generation != loadGeneration)
            {
                return svgFiles;
            }
            string file = svgFiles[i];

            var card = new System.Windows.Controls.Border
            {
                Width = 118,
                Height = 116,
                Margin = new Thickness(5),
                Background = WpfBrushes.White,
                BorderBrush = new SolidColorBrush(WpfColor.FromRgb(214, 218, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Cursor = WpfCursors.Hand
            };

            var cardGrid = new Grid();
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var imageArea = new Border
            {
                Margin = new Thickness(7, 7, 7, 3),
                Background = new SolidColorBrush(WpfColor.FromRgb(250, 250, 250)),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true
            };

            // A cached thumbnail is shown at once. Otherwise a placeholder is shown and
            // LoadThumbnailAsync fills the same image area later without being awaited, so the
            // grid appears before every thumbnail is rendered.
            if (MainWindow.TryGetCachedBootstrapIconThumbnail(file, out BitmapSource? cachedThumbnail) && cachedThumbnail != null)
            {
                var image = MainWindow.CreateBitmapImage(cachedThumbnail);
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                imageArea.Child = image;
            }
            else
            {
                imageArea.Child = new TextBlock
                {
                    Text = "…",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(WpfColor.FromRgb(170, 174, 182)),
                    IsHitTestVisible = false
                };
                _ = LoadThumbnailAsync(imageArea, file, generation);
            }
            Grid.SetRow(imageArea, 0);
            cardGrid.Children.Add(imageArea);

            var label = new TextBlock
            {
                Text = Path.GetFileNameWithoutExtension(file),
                FontSize = 10.5,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(5, 2, 5, 7),
                ToolTip = Path.GetFileName(file),
                IsHitTestVisible = false
            };
            Grid.SetRow(label, 1);
            cardGrid.Children.Add(label);

            card.Child = cardGrid;
            // A single click selects the card. The second press of a double click also confirms
            // and closes, and the selection was already set by the first press.
            card.MouseLeftButtonDown += (_, args) =>
            {
                SelectCard(card, file);
                if (args.ClickCount >= 2)
                {
                    dialog!.DialogResult = true;
                    dialog.Close();
                }
            };
            thumbnailPanel.Children.Add(card);
            // File paths are compared case-insensitively. If the remembered file no longer exists,
            // no card matches and OK stays disabled.
            if (!string.IsNullOrWhiteSpace(pathToRestore) &&
                string.Equals(pathToRestore, file, StringComparison.OrdinalIgnoreCase))
            {
                SelectCard(card, file);
            }

            // The loop yields to the dispatcher after every 24 cards so the UI stays responsive.
            // For example, 100 files yield after cards 24, 48, 72 and 96. Background priority lets
            // rendering and input run before the next batch.
            if ((i + 1) % 24 == 0)
            {
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }
        // The scroll restore is posted at Background priority so the new cards are laid out first;
        // an earlier restore could be clamped to the smaller extent.
        if (!dialogClosed && generation == loadGeneration)
        {
            dialog!.Dispatcher.BeginInvoke(new Action(delegate
            {
                scroll.ScrollToVerticalOffset(verticalOffset);
            }), DispatcherPriority.Background);
            reloadButton.IsEnabled = true;
        }
        return svgFiles;
        }

        /// <summary>
        /// Lists only SVG files directly in the folder, sorted by file name case-insensitively
        /// under the current culture. It throws if the folder cannot be listed, and LoadIconsAsync
        /// catches that.
        /// </summary>
        internal string[] GetSvgFiles()
        {
            return Directory.EnumerateFiles(folder!, "*.svg", SearchOption.TopDirectoryOnly)
                .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Reloads with the selection kept and the thumbnail cache cleared, then reports the change
        /// against the previous file set. For example, {a, b, c} becoming {b, c, d} gives three
        /// files, one added and one removed; an unchanged set shows only the count.
        /// </summary>
        internal async void OnReloadClicked(object sender, RoutedEventArgs _)
        {
            int feedbackVersion = unchecked(reloadFeedbackVersion + 1);
            reloadFeedbackVersion = feedbackVersion;
            string[] currentFiles = await LoadIconsAsync(true, true);
            var currentFileSet = new HashSet<string>(currentFiles, StringComparer.OrdinalIgnoreCase);
            // Both counts use set difference under case-insensitive comparison, matching how file
            // paths are compared elsewhere in the dialog.
            int added = currentFileSet.Except(loadedIconFiles, StringComparer.OrdinalIgnoreCase).Count();
            int removed = loadedIconFiles.Except(currentFileSet, StringComparer.OrdinalIgnoreCase).Count();
            // The baseline is replaced even if the dialog closed meanwhile, so the next comparison
            // starts from this listing.
            loadedIconFiles = currentFileSet;

            if (dialogClosed)
            {
                return;
            }
            reloadStatusText!.Text = added == 0 && removed == 0
                ? $"✓ 再読み込みしました（{currentFiles.Length}件）"
                : $"✓ 再読み込みしました（{currentFiles.Length}件 / +{added} / -{removed}）";
            // After three seconds the message is cleared, but only if no later reload has replaced
            // it and the dialog is still open.
            await Task.Delay(3000);
            if (!dialogClosed && feedbackVersion == reloadFeedbackVersion)
            {
                reloadStatusText.Text = "";
            }
        }
        /// <summary>
        /// OK does nothing without a selected path, so the dialog only returns true with a file
        /// chosen.
        /// </summary>
        internal void OnOkClicked(object sender, RoutedEventArgs __)
        {
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                dialog!.DialogResult = true;
                dialog.Close();
            }
        }

        /// <summary>
        /// Closing without setting DialogResult makes the caller's ShowDialog return false.
        /// </summary>
        internal void OnCancelClicked(object sender, RoutedEventArgs __)
        {
            dialog!.Close();
        }

        /// <summary>
        /// Raising the generation here makes every pending card load and thumbnail render abandon
        /// its work at its next check.
        /// </summary>
        internal void OnDialogClosed(object sender, EventArgs __)
        {
            dialogClosed = true;
            loadGeneration = unchecked(loadGeneration + 1);
        }

        /// <summary>
        /// Runs the first load, keeping the owner's stored icon selected when it is listed. It is
        /// skipped if files were already loaded or the dialog closed before Loaded fired.
        /// </summary>
        internal async void OnDialogLoaded(object sender, EventArgs __)
        {
            if (loadedIconFiles.Count > 0 || dialogClosed)
            {
                return;
            }
            string[] currentFiles = await LoadIconsAsync(true, false);
            loadedIconFiles = new HashSet<string>(currentFiles, StringComparer.OrdinalIgnoreCase);
        }

}
        private sealed partial class FolderDialogHandlers
        {
            /// <summary>
            /// Mirrors the icon dialog's selection fields. currentFolder is the folder last chosen,
            /// and it also seeds the folder picker's starting location.
            /// </summary>
            public System.Windows.Controls.Border? selectedCard;
            public string? selectedPath;
            public Button? okButton;
            public WrapPanel? thumbnailPanel;
            public TextBlock? folderPathText;
            public System.Windows.Window? dialog;
            public string currentFolder;
            public int reloadFeedbackVersion;
            public TextBlock? reloadStatusText;
            /// <summary>
            /// Same highlighting rules as the icon dialog: only one card is highlighted, and
            /// selecting a card enables OK.
            /// </summary>
            internal void SelectCard(System.Windows.Controls.Border card, string path) {
            if (selectedCard != null)
            {
                selectedCard.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(214, 218, 224));
                selectedCard.BorderThickness = new Thickness(1);
                selectedCard.Background = WpfBrushes.White;
            }
            selectedCard = card;
            selectedPath = path;
            card.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(76, 139, 245));
            card.BorderThickness = new Thickness(2);
            card.Background = new SolidColorBrush(WpfColor.FromRgb(239, 246, 255));
            okButton!.IsEnabled = true;

        }
                /// <summary>
                /// Rebuilds the grid synchronously from one folder and returns how many SVG files
                /// it shows. The selection is always reset first, and a blank or missing folder
                /// returns 0 with an empty path label and no message.
                /// </summary>
                internal int LoadFolder(string folder)
        {
            thumbnailPanel!.Children.Clear();
            selectedPath = null;
            selectedCard = null;
            okButton!.IsEnabled = false;

            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                folderPathText!.Text = "";
                return 0;
            }
            folderPathText!.Text = folder;

            string[] files;
            try
            {
                // Uses the same top-level listing and culture-aware case-insensitive file name
                // order as the icon dialog.
                files = Directory.EnumerateFiles(folder, "*.svg", SearchOption.TopDirectoryOnly)
                    .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // As in the icon dialog, a folder that cannot be listed falls through to the
                // empty message instead of escaping the click.
                files = Array.Empty<string>();
            }

            if (files.Length == 0)
            {
                thumbnailPanel.Children.Add(new TextBlock
                {
                    Text = "このフォルダにはSVGファイルがありません。",
                    Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122)),
                    Margin = new Thickness(8)
                });
                return 0;
            }

            foreach (var file in files)
            {
                var card = new System.Windows.Controls.Border
                {
                    Width = 132,
                    Height = 128,
                    Margin = new Thickness(5),
                    Background = WpfBrushes.White,
                    BorderBrush = new SolidColorBrush(WpfColor.FromRgb(214, 218, 224)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Cursor = WpfCursors.Hand
                };

                var cardGrid = new Grid();
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var imageArea = new Border
                {
                    Margin = new Thickness(7, 7, 7, 3),
                    Background = new SolidColorBrush(WpfColor.FromRgb(250, 250, 250)),
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true
                };
                // Each thumbnail is rendered on the UI thread while its card is built. A file that
                // fails to render gets a placeholder, and the remaining files still load.
                try
                {
                    var image = new WpfImage
                    {
                        Source = MainWindow.LoadSvgThumbnailAsBitmapSource(file),
                        Stretch = WpfStretch.Uniform,
                        Margin = new Thickness(5)
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                    imageArea.Child = image;
                }
                catch
                {
                    imageArea.Child = new TextBlock
                    {
                        Text = "表示不可",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = WpfBrushes.Gray
                    };
                }
                Grid.SetRow(imageArea, 0);
                cardGrid.Children.Add(imageArea);

                var label = new TextBlock
                {
                    Text = Path.GetFileNameWithoutExtension(file),
                    FontSize = 11,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(6, 2, 6, 7),
                    ToolTip = Path.GetFileName(file)
                };
                Grid.SetRow(label, 1);
                cardGrid.Children.Add(label);

                card.Child = cardGrid;
                // Selection happens on release and confirmation on press. In a double click, the
                // first release selects the card, then the second press has ClickCount 2 and
                // closes the dialog with that selection.
                card.MouseLeftButtonUp += (_, _) => SelectCard(card, file);
                card.MouseLeftButtonDown += (_, args) => { if (args.ClickCount >= 2) { dialog!.DialogResult = true; dialog.Close(); } };
                thumbnailPanel.Children.Add(card);
            }
            return files.Length;
        }

        /// <summary>
        /// Opens the folder picker at the current folder when it still exists. A chosen folder is
        /// saved and loaded; the file count LoadFolder returns is not used here.
        /// </summary>
        internal void OnBrowseClicked(object sender, RoutedEventArgs _)
        {
            var folderPicker = new WpfOpenFolderDialog
            {
                Title = "SVG素材フォルダを選択",
                Multiselect = false
            };
            if (!string.IsNullOrWhiteSpace(currentFolder) && Directory.Exists(currentFolder))
            {
                folderPicker.InitialDirectory = currentFolder;
            }
            // ShowDialog returns a nullable bool, and anything other than true means the picker
            // was cancelled, leaving the folder and grid unchanged.
            if (folderPicker.ShowDialog(dialog!) != true)
            {
                return;
            }

            currentFolder = folderPicker.FolderName;
            MainWindow.SaveSvgMaterialFolder(currentFolder);
            LoadFolder(currentFolder);
        }

}
}
}
