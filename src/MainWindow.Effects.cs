using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// The preview is rendered from a copy of the base image that fits inside this box, so slider
    /// drags stay responsive on large pictures. Apply always works on the full-size image.
    /// </summary>
    private const int EffectPreviewMaxWidth = 560;
    private const int EffectPreviewMaxHeight = 440;

    /// <summary>
    /// Settings of the image processing dialog. Adjust starts neutral (no change); every other
    /// effect starts at a visible strength, so picking it shows what it does before any slider is
    /// touched. The ranges are those of the sliders in BuildSettingsPanel.
    /// </summary>
    private sealed class ImageEffectSettings
    {
        /// <summary>-100 to 100; 0 leaves the brightness as it is.</summary>
        public double Brightness { get; set; }

        /// <summary>-100 to 100; 0 leaves the contrast as it is.</summary>
        public double Contrast { get; set; }

        /// <summary>-100 to 100; 0 leaves the saturation as it is, -100 is grayscale.</summary>
        public double Saturation { get; set; }

        /// <summary>Blur radius of the unsharp mask in pixels, 1 to 8.</summary>
        public int SharpenRadius { get; set; } = 1;

        /// <summary>0 to 200 percent; 100 pushes each channel once its distance from the blur.</summary>
        public double SharpenStrength { get; set; } = 100;

        /// <summary>0 to 100 percent of the shadow lift.</summary>
        public double BacklightStrength { get; set; } = 50;

        /// <summary>Glow blur radius in pixels, 0 to 30; 0 keeps the glow unblurred.</summary>
        public int BloomRadius { get; set; } = 12;

        /// <summary>0 to 100 percent of the screened glow.</summary>
        public double BloomStrength { get; set; } = 50;

        public FilmEffectPreset FilmPreset { get; set; } = FilmEffectPreset.Warm;

        /// <summary>0 to 100 percent; 100 is the preset at full strength.</summary>
        public double FilmStrength { get; set; } = 100;

        internal ImageEffectSettings Clone()
        {
            return (ImageEffectSettings)MemberwiseClone();
        }
    }

    /// <summary>
    /// Holds the slider value formatters that BuildSettingsPanel hands to AddSliderSetting. Each
    /// turns a slider value into the text shown beside the slider's label.
    /// </summary>
    private static class SliderValueFormats
    {
        /// <summary>
        /// Positive values get an explicit plus sign, so +20 and -20 read as offsets from the
        /// neutral 0.
        /// </summary>
        internal static string FormatSigned(double value)
        {
            var rounded = (int)Math.Round(value);
            return rounded > 0 ? "+" + rounded : rounded.ToString();
        }

        internal static string FormatInteger(double value)
        {
            return ((int)Math.Round(value)).ToString();
        }

        internal static string FormatPercentage(double value)
        {
            return ((int)Math.Round(value)) + "%";
        }
    }

    private sealed partial class EffectDialogState
    {
        public Window? dialog;
        public StackPanel? settingsPanel;
        public ImageEffectSettings? effectSettings;
        public WpfImage? previewImage;
        public BitmapSource? previewSource;
        public TextBlock? previewStatus;
        public Button? applyButton;
        public ImageEffectKind? selectedEffect;
        public string selectedEffectName = "";
        public Dictionary<ImageEffectKind, Border>? effectCards;
        public Brush? selectedBackground;
        public Brush? selectedBorder;
        public Brush? borderBrush;
        public Brush? textBrush;
        public TextBlock? emptySettingsText;

        /// <summary>
        /// Preview pixels per full-image pixel. Blur radii are multiplied by it for the preview,
        /// so a radius looks on the small preview as it will on the applied image.
        /// </summary>
        public double previewScale = 1d;

        internal void AddSettingsHeader(string title, string description)
        {
            AddDialogHeading(settingsPanel!, title, description);
        }

        /// <summary>
        /// Adds a label with the formatted value on the right and a slider below it. The slider
        /// snaps to multiples of step, and each change goes through a SliderBinding: setter first,
        /// then the value text, then the preview.
        /// </summary>
        internal void AddSliderSetting(string label, double minimum, double maximum, double value, double step, Func<double, string> formatter, Action<double> setter)
        {
            var header = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            header.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                Foreground = textBrush
            });

            var valueText = new TextBlock
            {
                Text = formatter(value),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush
            };
            Grid.SetColumn(valueText, 1);
            header.Children.Add(valueText);
            settingsPanel!.Children.Add(header);

            // Minimum and Maximum are set before Value, so the starting value is not coerced by
            // the default 0–10 range.
            var slider = new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Clamp(value, minimum, maximum),
                SmallChange = step,
                LargeChange = step * 10,
                TickFrequency = step,
                IsSnapToTickEnabled = true,
                Margin = new Thickness(0, 0, 0, 12)
            };

            // The handler is attached after the starting value is in place, so building the panel
            // does not render the preview once per slider.
            var binding = new SliderBinding
            {
                setter = setter,
                valueText = valueText,
                formatter = formatter,
                dialogState = this
            };
            slider.ValueChanged += binding.OnSliderChanged;
            settingsPanel.Children.Add(slider);
        }

        /// <summary>
        /// Shows the chosen effect rendered on the preview copy with the current settings, and
        /// enables Apply. Called once an effect is chosen (ResetEffects shows the original itself).
        /// </summary>
        internal void RefreshPreview()
        {
            var effect = selectedEffect!.Value;
            var settings = effectSettings!.Clone();
            if (previewScale < 1d)
            {
                // The sharpen radius never drops below 1, as in ApplySharpenEffect. A bloom radius
                // of 0 stays 0, because 0 means no blur there.
                settings.SharpenRadius = Math.Max(1, (int)Math.Round(settings.SharpenRadius * previewScale));
                settings.BloomRadius = settings.BloomRadius == 0
                    ? 0
                    : Math.Max(1, (int)Math.Round(settings.BloomRadius * previewScale));
            }

            try
            {
                previewImage!.Source = ApplyImageEffect(previewSource!, effect, settings);
                previewStatus!.Text = selectedEffectName + " のプレビュー";
                applyButton!.IsEnabled = true;
            }
            catch (Exception ex)
            {
                previewImage!.Source = previewSource;
                previewStatus!.Text = "プレビューを作成できませんでした：" + ex.Message;
                applyButton!.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Adds a semi-bold title and a wrapped grey description under it, as the head of a dialog's
    /// panel (the effect settings, the bucket window).
    /// </summary>
    private static void AddDialogHeading(Panel panel, string title, string description)
    {
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(35, 39, 47)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122)),
            Margin = new Thickness(0, 0, 0, 14)
        });
    }

    /// <summary>
    /// Renders one effect of the image processing dialog. Sepia and grayscale have no settings and
    /// reuse the bitmap edit code; the others use the effect functions with the given settings.
    /// </summary>
    private static BitmapSource ApplyImageEffect(BitmapSource source, ImageEffectKind effect, ImageEffectSettings settings)
    {
        return effect switch
        {
            ImageEffectKind.Adjust => ApplyBasicAdjustmentEffect(source, settings),
            ImageEffectKind.Sharpen => ApplySharpenEffect(source, settings),
            ImageEffectKind.Backlight => ApplyBacklightEffect(source, settings),
            ImageEffectKind.Bloom => ApplyBloomEffect(source, settings),
            ImageEffectKind.Film => ApplyFilmEffect(source, settings),
            ImageEffectKind.Sepia => TransformBitmap(source, BitmapEditOperation.Sepia),
            ImageEffectKind.Grayscale => TransformBitmap(source, BitmapEditOperation.Grayscale),
            _ => source
        };
    }

    private void ImageProcessingButton_Click(object sender, RoutedEventArgs e)
    {
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        if (currentBitmap is null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        var state = ShowImageEffectDialog(currentBitmap);
        if (state?.selectedEffect is not ImageEffectKind effect || state.effectSettings is null)
        {
            return;
        }

        BitmapSource result;
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            result = ApplyImageEffect(currentBitmap, effect, state.effectSettings);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "画像処理を適用できませんでした。\n\n" + ex.Message,
                "画像処理",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = previousCursor;
        }

        // The size is unchanged, so the zoom and the objects stay as they are. The snapshot is
        // pushed after the change, so one undo step returns to the picture before the effect.
        SetBaseBitmap(result);
        MarkModified();
        PushHistorySnapshot();
        StatusText.Text = $"土台画像に「{state.selectedEffectName}」を適用しました。";
    }

    /// <summary>
    /// Shows the image processing dialog: one card per effect on the left, the preview in the
    /// middle and the chosen effect's settings on the right. Returns the dialog state when Apply
    /// was pressed with an effect chosen, and null when the dialog was cancelled.
    /// </summary>
    private EffectDialogState? ShowImageEffectDialog(BitmapSource source)
    {
        var state = new EffectDialogState
        {
            effectSettings = new ImageEffectSettings(),
            effectCards = new Dictionary<ImageEffectKind, Border>(),
            selectedBackground = new SolidColorBrush(WpfColor.FromRgb(239, 246, 255)),
            selectedBorder = new SolidColorBrush(WpfColor.FromRgb(76, 139, 245)),
            borderBrush = new SolidColorBrush(WpfColor.FromRgb(214, 218, 224)),
            textBrush = new SolidColorBrush(WpfColor.FromRgb(35, 39, 47))
        };

        // The preview copy is made once. Scaling happens only downwards, so small pictures are
        // previewed at their own size.
        double scale = Math.Min(1d, Math.Min(
            EffectPreviewMaxWidth / (double)Math.Max(1, source.PixelWidth),
            EffectPreviewMaxHeight / (double)Math.Max(1, source.PixelHeight)));
        BitmapSource scaled = source;
        if (scale < 1d)
        {
            var transformed = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            transformed.Freeze();
            scaled = transformed;
        }
        var previewPixels = CopyBitmapPixelsAsBgra32(scaled, out int previewWidth, out int previewHeight, out int previewStride, out double previewDpiX, out double previewDpiY);
        state.previewSource = CreateBgra32Bitmap(previewWidth, previewHeight, previewStride, previewDpiX, previewDpiY, previewPixels);
        state.previewScale = previewWidth / (double)Math.Max(1, source.PixelWidth);

        var dialog = CreateResizableDialogWindow("画像処理", 1000, 620, 820, 480);
        state.dialog = dialog;

        var root = new Grid { Margin = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Effect cards, in the order of ImageEffectKind.
        var effects = new (ImageEffectKind Kind, string Name, string Summary)[]
        {
            (ImageEffectKind.Adjust, "基本調整", "明るさ・コントラスト・彩度"),
            (ImageEffectKind.Sharpen, "シャープ", "輪郭をくっきり"),
            (ImageEffectKind.Backlight, "バックライト", "逆光の暗部を補正"),
            (ImageEffectKind.Bloom, "ブルーム", "明るい部分をにじませる"),
            (ImageEffectKind.Film, "フィルム", "色調プリセット"),
            (ImageEffectKind.Sepia, "セピア", "暖かい単色調"),
            (ImageEffectKind.Grayscale, "白黒", "グレースケール")
        };

        var cardPanel = new StackPanel();
        foreach (var (kind, name, summary) in effects)
        {
            var cardContent = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
            cardContent.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = state.textBrush
            });
            cardContent.Children.Add(new TextBlock
            {
                Text = summary,
                FontSize = 11,
                Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var card = new Border
            {
                Background = WpfBrushes.White,
                BorderBrush = state.borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                Child = cardContent
            };
            var handler = new EffectCardHandler
            {
                kind = kind,
                label = name,
                dialogState = state
            };
            card.MouseLeftButtonUp += handler.OnCardClicked;
            state.effectCards[kind] = card;
            cardPanel.Children.Add(card);
        }

        var cardScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = cardPanel,
            Margin = new Thickness(0, 0, 14, 0)
        };
        root.Children.Add(cardScroll);

        // Preview in the middle, with a status line under it.
        var previewGrid = new Grid();
        previewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        previewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        state.previewImage = new WpfImage
        {
            Source = state.previewSource,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(8)
        };
        RenderOptions.SetBitmapScalingMode(state.previewImage, BitmapScalingMode.HighQuality);
        previewGrid.Children.Add(new Border
        {
            Background = new SolidColorBrush(WpfColor.FromRgb(244, 245, 247)),
            BorderBrush = state.borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = state.previewImage
        });
        state.previewStatus = new TextBlock
        {
            Text = "元画像",
            FontSize = 11.5,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetRow(state.previewStatus, 1);
        previewGrid.Children.Add(state.previewStatus);
        Grid.SetColumn(previewGrid, 1);
        root.Children.Add(previewGrid);

        // Settings of the chosen effect on the right.
        state.emptySettingsText = new TextBlock
        {
            Text = "左の一覧から効果を選んでください。",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(110, 114, 122))
        };
        state.settingsPanel = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        state.settingsPanel.Children.Add(state.emptySettingsText);
        var settingsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = state.settingsPanel
        };
        Grid.SetColumn(settingsScroll, 2);
        root.Children.Add(settingsScroll);

        // Buttons: reset on the left, apply and cancel on the right.
        var buttonRow = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var resetButton = new Button
        {
            Content = "リセット",
            Width = 100,
            Height = 32
        };
        resetButton.Click += state.ResetEffects;
        buttonRow.Children.Add(resetButton);

        var rightButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        state.applyButton = new Button
        {
            Content = "適用",
            Width = 100,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
            IsEnabled = false
        };
        state.applyButton.Click += state.ConfirmEffects;
        var cancelButton = new Button
        {
            Content = "キャンセル",
            Width = 100,
            Height = 32,
            IsCancel = true
        };
        rightButtons.Children.Add(state.applyButton);
        rightButtons.Children.Add(cancelButton);
        Grid.SetColumn(rightButtons, 2);
        buttonRow.Children.Add(rightButtons);

        Grid.SetRow(buttonRow, 1);
        Grid.SetColumnSpan(buttonRow, 3);
        root.Children.Add(buttonRow);

        dialog.Content = root;

        // ConfirmEffects sets DialogResult only with an effect chosen; Cancel, Escape and the
        // title-bar button leave it unset.
        return dialog.ShowDialog() == true && state.selectedEffect is not null ? state : null;
    }
}
