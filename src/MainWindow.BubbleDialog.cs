using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Opens the bubble settings dialog: type A shapes drawn in code and type B SVG materials,
    /// with their colours, frame width and shadow. OK turns the Bubble tool on so the next drag
    /// draws the confirmed bubble.
    /// </summary>
    private void ShowCombinedBubbleSettingsDialog(bool editSelectedBubble)
    {
        if (BlockNonPaintActionDuringPaint() || BlockNonTextActionDuringTextEdit())
        {
            return;
        }

        if (currentBitmap == null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        var state = new BubbleDialogState
        {
            Owner = this,
            basicCards = new(),
            svgCards = new(),
            selectedIsSvg = false,
            selectedType = GetBubbleType(),
            selectedStrokeWidth = GetBubbleStrokeWidth(),
            tempBasicFill = NormalizeHexColor(bubbleFillColorHex, "#FFFFFF"),
            tempBasicFrame = NormalizeHexColor(bubbleStrokeColorHex, "#111111"),
            tempSvgFill = NormalizeHexColor(pendingSvgBubbleFillColor, "#FFFFFF"),
            tempSvgFrame = NormalizeHexColor(pendingSvgBubbleFrameColor, "#000000"),
            tempSvgShadow = NormalizeHexColor(pendingSvgBubbleShadowColor, "#2F80ED")
        };
        // Finds the Bubble type combo entry of the confirmed type when OK is pressed.
        state.TypeMatchPredicate = item => string.Equals(item.Tag?.ToString(), state.selectedType, StringComparison.Ordinal);

        Window dialog = CreateResizableDialogWindow("吹き出し設定", 1000, 700, 760, 560);
        dialog.FontFamily = new FontFamily("Yu Gothic UI");
        state.dialog = dialog;

        Grid root = new Grid { Margin = new Thickness(18) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // ---- Left: the two card lists ----
        StackPanel cardsPanel = new StackPanel();
        cardsPanel.Children.Add(CreateDialogLabel("タイプA（図形）", new Thickness(4, 0, 0, 4)));
        WrapPanel basicPanel = new WrapPanel();
        foreach (string type in new[] { "Oval", "Rounded", "Square", "Cloud", "Jagged", "Caption", "Design01" })
        {
            basicPanel.Children.Add(state.CreateBasicCard(GetBubbleTypeLabel(type), type));
        }
        cardsPanel.Children.Add(basicPanel);

        cardsPanel.Children.Add(CreateDialogLabel("タイプB（SVG素材）", new Thickness(4, 14, 0, 4)));
        state.svgThumbnailPanel = new WrapPanel();
        cardsPanel.Children.Add(state.svgThumbnailPanel);
        // Type B materials are the role-tagged SVGs (inside, frame, shadow) of the SVG material
        // folder that the SVG material dialog remembers.
        state.LoadSvgThumbnails(LoadSvgMaterialFolder());

        ScrollViewer cardsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = cardsPanel
        };
        Grid.SetColumn(cardsScroll, 0);
        Grid.SetRow(cardsScroll, 0);
        root.Children.Add(cardsScroll);

        // ---- Right: preview and settings ----
        StackPanel settingsPanel = new StackPanel();
        settingsPanel.Children.Add(CreateDialogLabel("プレビュー", new Thickness(0, 0, 0, 6)));
        state.previewHost = new Grid { Margin = new Thickness(10) };
        settingsPanel.Children.Add(new Border
        {
            Height = 180,
            Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(214, 218, 224)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Child = state.previewHost
        });
        state.selectedNameText = new TextBlock
        {
            Margin = new Thickness(2, 6, 2, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(90, 95, 104)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        settingsPanel.Children.Add(state.selectedNameText);

        Grid settingsGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < 5; i++)
        {
            settingsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        TextBlock AddSettingLabel(string text, int row)
        {
            TextBlock label = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 10)
            };
            Grid.SetRow(label, row);
            settingsGrid.Children.Add(label);
            return label;
        }

        Button AddColorSetting(int row, out Border preview)
        {
            preview = new Border
            {
                Width = 80,
                Height = 20,
                BorderBrush = new SolidColorBrush(Color.FromRgb(170, 176, 184)),
                BorderThickness = new Thickness(1)
            };
            Button button = new Button
            {
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 0, 10),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(213, 217, 223)),
                Cursor = Cursors.Hand,
                ToolTip = "クリックして色を選択",
                Content = preview
            };
            Grid.SetRow(button, row);
            Grid.SetColumn(button, 1);
            settingsGrid.Children.Add(button);
            return button;
        }

        state.fillLabel = AddSettingLabel("内側の色", 0);
        state.fillButton = AddColorSetting(0, out state.fillPreview);
        state.frameLabel = AddSettingLabel("枠線の色", 1);
        state.frameButton = AddColorSetting(1, out state.framePreview);

        state.shadowCheck = new CheckBox
        {
            Content = "影を表示",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(state.shadowCheck, 2);
        Grid.SetColumnSpan(state.shadowCheck, 2);
        settingsGrid.Children.Add(state.shadowCheck);

        state.shadowLabel = AddSettingLabel("影の色", 3);
        state.shadowButton = AddColorSetting(3, out state.shadowPreview);

        state.widthLabel = AddSettingLabel("線幅", 4);
        state.widthEditor = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
        state.widthEditor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        state.widthEditor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        state.widthBox = new TextBox
        {
            Height = 30,
            Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Text = state.selectedStrokeWidth.ToString("0.##", CultureInfo.InvariantCulture)
        };
        state.widthEditor.Children.Add(state.widthBox);
        // The small spinner sits to the right of the box, increase above decrease.
        StackPanel spinner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        RepeatButton widthUpButton = CreateTinyStepButton("▲");
        RepeatButton widthDownButton = CreateTinyStepButton("▼");
        widthUpButton.Height = 15;
        widthDownButton.Height = 15;
        spinner.Children.Add(widthUpButton);
        spinner.Children.Add(widthDownButton);
        Grid.SetColumn(spinner, 1);
        state.widthEditor.Children.Add(spinner);
        Grid.SetRow(state.widthEditor, 4);
        Grid.SetColumn(state.widthEditor, 1);
        settingsGrid.Children.Add(state.widthEditor);

        settingsPanel.Children.Add(settingsGrid);
        Grid.SetColumn(settingsPanel, 2);
        Grid.SetRow(settingsPanel, 0);
        root.Children.Add(settingsPanel);

        // ---- Buttons ----
        StackPanel buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        state.okButton = new Button { Content = "OK", Width = 96, Height = 34, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        Button cancelButton = new Button { Content = "キャンセル", Width = 96, Height = 34, IsCancel = true };
        buttons.Children.Add(state.okButton);
        buttons.Children.Add(cancelButton);
        Grid.SetRow(buttons, 1);
        Grid.SetColumnSpan(buttons, 3);
        root.Children.Add(buttons);

        // Handlers are attached only after every control exists, because each of them ends in
        // SyncControls or RebuildPreview, which touch all of them.
        state.widthBox.TextChanged += state.OnWidthTextChanged;
        widthUpButton.Click += state.OnWidthIncreaseClick;
        widthDownButton.Click += state.OnWidthDecreaseClick;
        state.fillButton.Click += state.OnFillColorClick;
        state.frameButton.Click += state.OnFrameColorClick;
        state.shadowButton.Click += state.OnShadowColorClick;
        state.shadowCheck.Checked += state.OnShadowChecked;
        state.shadowCheck.Unchecked += state.OnShadowUnchecked;
        state.okButton.Click += state.OnOkClick;

        state.SyncControls();
        dialog.Content = root;
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        ApplyBubbleDialogResult(state);
    }

    /// <summary>
    /// Copies what the dialog confirmed into the bubble settings the Bubble tool draws with: the
    /// rendered SVG material for type B, otherwise the type, fixed tail, colours and frame width.
    /// </summary>
    private void ApplyBubbleDialogResult(BubbleDialogState state)
    {
        if (state.selectedIsSvg)
        {
            pendingSvgBubbleFillColor = state.tempSvgFill;
            pendingSvgBubbleFrameColor = state.tempSvgFrame;
            pendingSvgBubbleShadowColor = state.tempSvgShadow;
            pendingSvgBubbleShadowEnabled = state.selectedSvgHasShadow && state.tempSvgShadowEnabled;

            SelectTool(EditorTool.Bubble);
            pendingSvgBubbleBitmap = state.renderedSvgBitmap;
            pendingSvgBubbleSourcePath = state.selectedSvgPath;
            StatusText.Text = "画像上をドラッグしてSVG素材を配置してください。";
            return;
        }

        string type = state.selectedType;
        string tail = GetFixedBasicBubbleTail(type);
        double width = state.GetStrokeWidth();

        pendingSvgBubbleBitmap = null;
        pendingSvgBubbleSourcePath = null;

        // Colours are stored before the combo boxes change, because a combo change reapplies
        // every bubble setting to a selected bubble.
        bubbleFillColorHex = NormalizeHexColor(state.tempBasicFill, "#FFFFFF");
        bubbleStrokeColorHex = NormalizeHexColor(state.tempBasicFrame, "#111111");
        BubbleFillColorPreview.Background = BrushFromHex(bubbleFillColorHex);
        BubbleStrokeColorPreview.Background = BrushFromHex(bubbleStrokeColorHex);

        // The combo boxes list every type and tail the dialog offers (InitializeComponent), and
        // GetBubbleType and GetBubbleTail read the selected item's Tag.
        BubbleTypeComboBox.SelectedItem = BubbleTypeComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(state.TypeMatchPredicate);
        BubbleTailComboBox.SelectedItem = BubbleTailComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tail, StringComparison.Ordinal));
        BubbleStrokeWidthTextBox.Text = width.ToString("0.##", CultureInfo.InvariantCulture);

        SelectTool(EditorTool.Bubble);
        StatusText.Text = "画像上をドラッグして吹き出しを配置してください。";
    }

    /// <summary>
    /// Japanese display name of a type A bubble; an unknown type shows its own name.
    /// </summary>
    private static string GetBubbleTypeLabel(string type)
    {
        return type switch
        {
            "Oval" => "楕円",
            "Rounded" => "角丸",
            "Square" => "四角",
            "Cloud" => "雲（思考）",
            "Jagged" => "ギザギザ",
            "Caption" => "キャプション",
            "Design01" => "デザイン01",
            _ => type
        };
    }

    /// <summary>
    /// Japanese display name of a tail position; an unknown tail shows its own name.
    /// </summary>
    private static string GetBubbleTailLabel(string tail)
    {
        return tail switch
        {
            "TopLeft" => "左上",
            "TopRight" => "右上",
            "Left" => "左",
            "Right" => "右",
            "BottomLeft" => "左下",
            "BottomRight" => "右下",
            "Center" => "下中央",
            _ => tail
        };
    }

    private sealed partial class BubbleDialogState
    {
        /// <summary>
        /// The type B material rendered in its confirmed colours when OK is pressed; the next
        /// bubble drag places it.
        /// </summary>
        public BitmapSource? renderedSvgBitmap;

        /// <summary>
        /// OK button. Type B is rendered in its confirmed colours before the dialog closes; when
        /// that fails the dialog stays open.
        /// </summary>
        internal void OnOkClick(object _, RoutedEventArgs __)
        {
            if (!okButton.IsEnabled)
            {
                return;
            }

            if (selectedIsSvg)
            {
                try
                {
                    // The final render (last argument false) is made here, so a broken file is
                    // reported while the user can still pick another one.
                    renderedSvgBitmap = MainWindow.LoadRecoloredSvgAsBitmapSource(
                        selectedSvgPath,
                        tempSvgFill,
                        tempSvgFrame,
                        tempSvgShadow,
                        selectedSvgHasShadow && tempSvgShadowEnabled,
                        false);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        dialog,
                        "タイプBの吹き出しを読み込めませんでした。\n\n" + ex.Message,
                        "吹き出し設定エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
            }

            dialog.DialogResult = true;
        }
    }
}
