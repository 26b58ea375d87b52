/*
 * Builds the modeless text settings dialog for the main window, or raises and refreshes the one
 * already open. On first open it starts a text edit session, creates each dialog control into
 * MainWindow's textDialog* fields, seeds them from the main window's hidden text controls and
 * currentTextStyle, and lays them out in titled sections: input with OK and Cancel, font, fill,
 * outline and shadow, then position. A new TextDialogController holds the dialog window, the
 * shared border brush and a reference back to this window, and receives the control events. The
 * window is stored in textSettingsWindow and the exclusive edit lock is taken before events are
 * wired, values synced, the dialog positioned and shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rectalog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keeps one dialog at a time: textSettingsWindow is the marker, so while it is set a call only
    /// activates and resyncs that window instead of building a second copy. Everything after the
    /// early return runs once per newly built dialog and ends by showing it modelessly, so the main
    /// window stays usable.
    /// </summary>
    private void ShowTextSettingsWindow()
    {
        // The controller gets a reference to this window, so its handlers can use this window's
        // fields and methods.
        var controller = new TextDialogController();
        controller.mainWindow = this;
        // Reuse path: Activate brings the existing window to the front, and the sync refills its
        // controls from the hidden main-window controls so it shows their current values. No new
        // edit session or lock is started on this path.
        if (textSettingsWindow is not null)
        {
            textSettingsWindow.Activate();
            SyncTextDialogFromHiddenControls();
            return;
        }

        // The edit session is started only on the build path, before any dialog control exists;
        // the reuse path above never reaches this call.
        BeginTextEditSession();

        // The brush is kept on the controller rather than in a local, so the same instance is
        // available to controller code; the input box and both fill cards below also draw their
        // frames with it.
        controller.borderBrush = new SolidColorBrush(Color.FromRgb(214, 218, 224));
        // Muted grey used here only for the angle readout.
        Brush labelBrush = new SolidColorBrush(Color.FromRgb(101, 108, 118));

        // Multi-line input seeded from the main window's TextInputBox. AcceptsReturn lets Enter
        // insert a line break instead of going to a default button, and wrapping plus the
        // automatic scroll bar keep long text inside the box. The height given here is replaced
        // further down.
        textDialogTextBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 112,
            Padding = new Thickness(8, 5, 8, 5),
            BorderBrush = controller.borderBrush,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Text = TextInputBox.Text,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Shares the main window's font list object as ItemsSource and starts on the same
        // selection. It is editable with text search, so typing jumps to a matching font name, and
        // StaysOpenOnEdit keeps the list open while typing.
        textDialogFontFamilyComboBox = new ComboBox
        {
            Height = 30,
            FontSize = 15,
            Padding = new Thickness(6, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ItemsSource = FontFamilyComboBox.ItemsSource,
            SelectedItem = FontFamilyComboBox.SelectedItem,
            IsEditable = true,
            IsTextSearchEnabled = true,
            StaysOpenOnEdit = true,
            Background = Brushes.White
        };
        // The size is copied as text, not as a selected item, so a size that is not among the
        // presets below still shows in the box.
        textDialogFontSizeComboBox = new ComboBox
        {
            Height = 30,
            FontSize = 15,
            Padding = new Thickness(6, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEditable = true,
            Text = FontSizeComboBox.Text,
            MaxDropDownHeight = 264,
            Background = Brushes.White
        };
        // Fixes every dropdown item at 24 units high; with MaxDropDownHeight 264 that gives 264 /
        // 24 = 11 visible sizes before the list scrolls.
        var fontSizeItemStyle = new Style(typeof(ComboBoxItem));
        fontSizeItemStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, 24.0));
        fontSizeItemStyle.Setters.Add(
            new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        textDialogFontSizeComboBox.ItemContainerStyle = fontSizeItemStyle;
        // Turning off content scrolling makes the dropdown scroll by pixels instead of whole
        // items.
        ScrollViewer.SetCanContentScroll(textDialogFontSizeComboBox, false);
        // Adds 21 preset sizes from 10 to 200, all as strings, so a picked item and typed text are
        // the same kind of value.
        foreach (var size in new[]
        {
            "10", "12", "14", "16", "18", "20", "24", "28", "32", "36", "40", "48", "54", "64", "72", "80", "96",
            "100", "120", "160", "200"
        })
        {
            textDialogFontSizeComboBox.Items.Add(size);
        }
        // Swatch for the single fill colour, taken from the current text colour hex.
        textDialogColorPreview = CreateColorPreview(textColorHex);
        // Two fill-mode choices, starting on the first one.
        textDialogFillModeComboBox = new ComboBox
        {
            Width = 96,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White
        };
        textDialogFillModeComboBox.Items.Add("レインボー");
        textDialogFillModeComboBox.Items.Add("2色");
        textDialogFillModeComboBox.SelectedItem = "レインボー";
        // Eight flow directions: the four axis directions, each followed by its reverse, then the
        // four diagonals paired the same way.
        textDialogRainbowDirectionComboBox = new ComboBox
        {
            Width = 104,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White
        };
        textDialogRainbowDirectionComboBox.Items.Add("上→下");
        textDialogRainbowDirectionComboBox.Items.Add("下→上");
        textDialogRainbowDirectionComboBox.Items.Add("左→右");
        textDialogRainbowDirectionComboBox.Items.Add("右→左");
        textDialogRainbowDirectionComboBox.Items.Add("左上→右下");
        textDialogRainbowDirectionComboBox.Items.Add("右下→左上");
        textDialogRainbowDirectionComboBox.Items.Add("右上→左下");
        textDialogRainbowDirectionComboBox.Items.Add("左下→右上");
        // One swatch for each of the three gradient colours stored in currentTextStyle. The widths
        // and margins set here are changed again when the multi-colour row is built.
        textDialogGradientColor1Preview = CreateColorPreview(currentTextStyle.GradientColor1);
        textDialogGradientColor2Preview = CreateColorPreview(currentTextStyle.GradientColor2);
        textDialogGradientColor3Preview = CreateColorPreview(currentTextStyle.GradientColor3);
        textDialogGradientColor1Preview.Width = 48;
        textDialogGradientColor2Preview.Width = 48;
        textDialogGradientColor3Preview.Width = 48;
        textDialogGradientColor1Preview.Margin = new Thickness(0, 0, 6, 0);
        textDialogGradientColor2Preview.Margin = new Thickness(0, 0, 6, 0);
        // Starts from the stored SmoothColorBoundaries flag; the tooltip describes it as softening
        // colour transitions.
        textDialogSmoothColorBoundariesCheckBox = new CheckBox
        {
            Content = "境界をなじませる",
            IsChecked = currentTextStyle.SmoothColorBoundaries,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "色の切り替わりをやわらかくします。"
        };
        // Only tooltips are given here; the visible B, I, U, vertical and AA labels are set during
        // layout after the toggle styling. Anti-alias is the only one that starts checked.
        textDialogBoldCheckBox = new CheckBox { ToolTip = "太字" };
        textDialogItalicCheckBox = new CheckBox { ToolTip = "斜体" };
        textDialogUnderlineCheckBox = new CheckBox { ToolTip = "下線" };
        textDialogVerticalCheckBox = new CheckBox { ToolTip = "垂直" };
        textDialogAntiAliasCheckBox = new CheckBox { ToolTip = "アンチエイリアス", IsChecked = true };
        // The shared GroupName keeps the three alignment buttons mutually exclusive even though
        // they sit among check boxes in the same row; centre starts checked.
        textDialogAlignLeftRadio = new RadioButton { GroupName = "TextAlignmentButtons", ToolTip = "左寄せ" };
        textDialogAlignCenterRadio = new RadioButton
        {
            GroupName = "TextAlignmentButtons",
            ToolTip = "中央寄せ",
            IsChecked = true
        };
        textDialogAlignRightRadio = new RadioButton { GroupName = "TextAlignmentButtons", ToolTip = "右寄せ" };
        // Text opacity in percent, 0 to 100, starting fully opaque. Snapping is off, so the 5-step
        // ticks do not limit the value and in-between values such as 37.4 are possible.
        textDialogOpacitySlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = 100,
            TickFrequency = 5,
            IsSnapToTickEnabled = false
        };
        // Readout next to the opacity slider; its width and alignment are replaced during layout.
        textDialogOpacityText = new TextBlock
        {
            Width = 46,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Outline toggle; its caption and margin are replaced during layout.
        textDialogOutlineCheckBox = new CheckBox { Content = "適用", Margin = new Thickness(0, 0, 10, 0) };
        textDialogOutlineColorPreview = CreateColorPreview(currentTextStyle.OutlineColor);
        // Outline thickness starts as the text "2"; the sync at the end of the method runs after
        // this value is in place.
        textDialogOutlineThicknessTextBox = new TextBox
        {
            Width = 44,
            Height = 28,
            Padding = new Thickness(5, 0, 5, 0),
            Text = "2",
            VerticalContentAlignment = VerticalAlignment.Center
        };
        textDialogShadowCheckBox = new CheckBox { Content = "適用", Margin = new Thickness(0, 0, 10, 0) };
        textDialogShadowColorPreview = CreateColorPreview(currentTextStyle.ShadowColor);
        // Blur range 0 to 30 starting at 6. Snapping stays at the WPF default of off, so the value
        // can be fractional.
        textDialogShadowBlurSlider = new Slider
        {
            Minimum = 0,
            Maximum = 30,
            Value = 6,
            TickFrequency = 1
        };
        textDialogShadowBlurText = new TextBlock
        {
            Width = 42,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The stored shadow opacity is turned into a percentage, e.g. 0.35 becomes 35. A Slider
        // coerces a value outside its range to the nearest bound, so 1.2 would show as 100.
        textDialogShadowOpacitySlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = currentTextStyle.ShadowOpacity * 100,
            TickFrequency = 5,
            IsSnapToTickEnabled = false
        };
        textDialogShadowOpacityText = new TextBlock
        {
            Width = 42,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Both shadow offset boxes start as the text "3".
        textDialogShadowXTextBox = new TextBox
        {
            Width = 44,
            Height = 28,
            Padding = new Thickness(5, 0, 5, 0),
            Text = "3",
            VerticalContentAlignment = VerticalAlignment.Center
        };
        textDialogShadowYTextBox = new TextBox
        {
            Width = 44,
            Height = 28,
            Padding = new Thickness(5, 0, 5, 0),
            Text = "3",
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Anchor picker; the width given here is widened to 136 in the position section.
        textDialogAnchorComboBox = new ComboBox
        {
            Height = 28,
            Width = 124,
            Padding = new Thickness(6, 0, 4, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White
        };
        textDialogAlignmentComboBox = new ComboBox
        {
            Height = 28,
            Width = 104,
            Padding = new Thickness(6, 0, 4, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White
        };
        // The X and Y position boxes start empty; the controller fills them from the selection
        // just before the dialog is shown.
        textDialogXTextBox = new TextBox
        {
            Width = 52,
            Height = 28,
            Padding = new Thickness(5, 0, 5, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        textDialogYTextBox = new TextBox
        {
            Width = 52,
            Height = 28,
            Padding = new Thickness(5, 0, 5, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Nine anchor points in reading order of a 3 by 3 grid, top-left to bottom-right, and
        // three alignment entries.
        foreach (var item in new[] { "左上", "上", "右上", "左", "中央", "右", "左下", "下", "右下" }) textDialogAnchorComboBox.Items.Add(item);
        foreach (var item in new[] { "左", "中央", "右" }) textDialogAlignmentComboBox.Items.Add(item);
        // Copies the main window's current angle readout text.
        textDialogAngleText = new TextBlock
        {
            Text = TextAngleText.Text,
            Foreground = labelBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 72
        };

        // Owner keeps the dialog above the main window and has WPF minimize and close it along
        // with its owner. The manual start location leaves placement to PositionDialogNearWindow
        // before Show. The fixed 560 by 820 size with resizing off keeps the fixed-width columns
        // below from being squeezed.
        controller.dialog = new Window
        {
            Owner = this,
            Title = "文字",
            Width = 560,
            Height = 820,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = false,
            Background = Brushes.White
        };
        // Stored right after creation, so a later call takes the early-return path; the exclusive
        // lock is taken only once the window exists.
        textSettingsWindow = controller.dialog;
        SetTextExclusiveEditLock(true);

        // Eight auto-sized rows plus one star row that takes up the leftover height. Sections go
        // into rows 0 to 4.
        var root = new Grid { Margin = new Thickness(16, 14, 16, 14) };
        for (var i = 0; i < 8; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var inputPane = new StackPanel();
        // The text box takes all width except a fixed 112-unit column that holds the OK and Cancel
        // buttons, stacked and top-aligned with a 10-unit gap.
        var textInputGrid = new Grid();
        textInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        textInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        // Replaces the 112 from the initializer; 74 is the height that takes effect.
        textDialogTextBox.Height = 74;
        Grid.SetColumn(textDialogTextBox, 0);
        textInputGrid.Children.Add(textDialogTextBox);
        var buttonColumn = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Click handlers for these two buttons are attached near the end, together with the other
        // events.
        var okButton = new Button
        {
            Content = "OK",
            Height = 34,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        var cancelButton = new Button { Content = "キャンセル", Height = 34 };
        buttonColumn.Children.Add(okButton);
        buttonColumn.Children.Add(cancelButton);
        Grid.SetColumn(buttonColumn, 1);
        textInputGrid.Children.Add(buttonColumn);
        inputPane.Children.Add(textInputGrid);
        Grid.SetRow(inputPane, 0);
        root.Children.Add(inputPane);

        // Each section sits in a border made by the controller. The 18-unit top margin leaves room
        // for the section title, which MakeSectionTitle pulls upward with a negative margin.
        var textSection = controller.CreateTextDialogBorder();
        textSection.Margin = new Thickness(0, 18, 0, 0);
        var textSectionPanel = new StackPanel();
        textSectionPanel.Children.Add(MakeSectionTitle("フォント"));

        // The font family combo fills the free width; an 8-unit gap comes before a 92-unit size
        // combo.
        var fontRow = new Grid();
        fontRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fontRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        fontRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        Grid.SetColumn(textDialogFontFamilyComboBox, 0);
        Grid.SetColumn(textDialogFontSizeComboBox, 2);
        fontRow.Children.Add(textDialogFontFamilyComboBox);
        fontRow.Children.Add(textDialogFontSizeComboBox);
        textSectionPanel.Children.Add(fontRow);

        var styleRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(2, 10, 0, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Toggle widths differ by label: 28 for the single letters, 38 for the vertical label and
        // 42 for the two-letter AA. Each label is set after ApplyToggleButtonStyle runs on the
        // box.
        ApplyToggleButtonStyle(textDialogBoldCheckBox, 28);
        textDialogBoldCheckBox.Content = new TextBlock
        {
            Text = "B",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyToggleButtonStyle(textDialogItalicCheckBox, 28);
        textDialogItalicCheckBox.Content = new TextBlock
        {
            Text = "I",
            FontSize = 14,
            FontStyle = FontStyles.Italic,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyToggleButtonStyle(textDialogUnderlineCheckBox, 28);
        textDialogUnderlineCheckBox.Content = new TextBlock
        {
            Text = "U",
            FontSize = 13,
            TextDecorations = TextDecorations.Underline,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyToggleButtonStyle(textDialogVerticalCheckBox, 38);
        textDialogVerticalCheckBox.Content = new TextBlock
        {
            Text = "縦",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyToggleButtonStyle(textDialogAntiAliasCheckBox, 42);
        textDialogAntiAliasCheckBox.Content = new TextBlock
        {
            Text = "AA",
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Thin 1 by 20 vertical rule separating the style toggles from the alignment buttons.
        var styleAlignmentDivider = new Border
        {
            Width = 1,
            Height = 20,
            Background = new SolidColorBrush(Color.FromRgb(220, 223, 228)),
            Margin = new Thickness(5, 4, 9, 4)
        };
        // Each alignment radio gets the same toggle look and a drawn four-line icon instead of
        // text.
        if (textDialogAlignLeftRadio is not null)
        {
            ApplyToggleButtonStyle(textDialogAlignLeftRadio, 28);
            textDialogAlignLeftRadio.Content = MakeAlignmentIcon("左");
        }
        if (textDialogAlignCenterRadio is not null)
        {
            ApplyToggleButtonStyle(textDialogAlignCenterRadio, 28);
            textDialogAlignCenterRadio.Content = MakeAlignmentIcon("中央");
        }
        if (textDialogAlignRightRadio is not null)
        {
            ApplyToggleButtonStyle(textDialogAlignRightRadio, 28);
            textDialogAlignRightRadio.Content = MakeAlignmentIcon("右");
        }
        // The order of the children is the left-to-right order: style toggles, divider, then left,
        // centre and right alignment.
        styleRow.Children.Add(textDialogBoldCheckBox);
        styleRow.Children.Add(textDialogItalicCheckBox);
        styleRow.Children.Add(textDialogUnderlineCheckBox);
        styleRow.Children.Add(textDialogVerticalCheckBox);
        styleRow.Children.Add(textDialogAntiAliasCheckBox);
        styleRow.Children.Add(styleAlignmentDivider);
        if (textDialogAlignLeftRadio is not null)
        {
            styleRow.Children.Add(textDialogAlignLeftRadio);
        }
        if (textDialogAlignCenterRadio is not null)
        {
            styleRow.Children.Add(textDialogAlignCenterRadio);
        }
        if (textDialogAlignRightRadio is not null)
        {
            styleRow.Children.Add(textDialogAlignRightRadio);
        }
        textSectionPanel.Children.Add(styleRow);

        // Columns: 64 for the label, 248 holding a 240-wide left-aligned slider, 48 for the
        // readout, and the rest empty.
        var opacityRow = new Grid
        {
            Height = 26,
            Margin = new Thickness(2, 8, 0, 0)
        };
        opacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        opacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(248) });
        opacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        opacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        opacityRow.Children.Add(new TextBlock
        {
            Text = "不透明",
            FontWeight = FontWeights.Normal,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        });
        textDialogOpacitySlider.Width = 240;
        textDialogOpacitySlider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Grid.SetColumn(textDialogOpacitySlider, 1);
        opacityRow.Children.Add(textDialogOpacitySlider);
        // Replaces the earlier 46-wide right-aligned setting so the number sits left-aligned, 6
        // units right of the slider.
        textDialogOpacityText.Width = 48;
        textDialogOpacityText.TextAlignment = TextAlignment.Left;
        textDialogOpacityText.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(textDialogOpacityText, 2);
        opacityRow.Children.Add(textDialogOpacityText);
        textSectionPanel.Children.Add(opacityRow);

        textSection.Child = textSectionPanel;
        Grid.SetRow(textSection, 1);
        root.Children.Add(textSection);

        var fillSection = controller.CreateTextDialogBorder();
        fillSection.Margin = new Thickness(0, 18, 0, 0);
        var fillSectionPanel = new StackPanel();
        fillSectionPanel.Children.Add(MakeSectionTitle("塗り"));

        // The two fill cards split the width left after the 12-unit gap at 0.6 to 1.6. For
        // example, with 480 units free, 468 are shared, giving about 128 to the single card and
        // 340 to the multi card.
        var fillCardsGrid = new Grid();
        fillCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
        fillCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        fillCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });

        // Single-colour card; its radio and the multi-colour radio share TextFillModeGroup, which
        // is what makes them exclusive although they sit in different parents.
        textDialogSingleFillBox = new Border
        {
            BorderBrush = controller.borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Background = Brushes.White,
            Padding = new Thickness(12, 10, 12, 12)
        };
        var singlePanel = new StackPanel();
        textDialogSingleFillRadio = new RadioButton
        {
            Content = "単色",
            GroupName = "TextFillModeGroup",
            FontWeight = FontWeights.SemiBold,
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 12)
        };
        singlePanel.Children.Add(textDialogSingleFillRadio);
        var singleColorRow = new Grid();
        singleColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        singleColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        singleColorRow.Children.Add(new TextBlock { Text = "色", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(textDialogColorPreview, 1);
        singleColorRow.Children.Add(textDialogColorPreview);
        singlePanel.Children.Add(singleColorRow);
        // The single-colour row and panel are kept in fields so code outside this method can reach
        // them.
        textDialogSingleColorHost = singleColorRow;
        textDialogSingleFillPanel = singlePanel;
        textDialogSingleFillBox.Child = singlePanel;
        Grid.SetColumn(textDialogSingleFillBox, 0);
        fillCardsGrid.Children.Add(textDialogSingleFillBox);

        textDialogMultiFillBox = new Border
        {
            BorderBrush = controller.borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Background = Brushes.White,
            Padding = new Thickness(12, 10, 12, 12)
        };
        var multiPanel = new StackPanel();
        // Same group as the single-colour radio, so picking this one unchecks that one.
        textDialogMultiFillRadio = new RadioButton
        {
            Content = "複数色",
            GroupName = "TextFillModeGroup",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        multiPanel.Children.Add(textDialogMultiFillRadio);
        var multiModeRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Rainbow and two-colour use their own group, so choosing between them does not clear the
        // single or multi choice above.
        textDialogRainbowFillRadio = new RadioButton
        {
            Content = "レインボー",
            GroupName = "TextMultiFillModeGroup",
            Margin = new Thickness(0, 0, 18, 0),
            IsChecked = true
        };
        textDialogTwoColorFillRadio = new RadioButton { Content = "二色", GroupName = "TextMultiFillModeGroup" };
        multiModeRow.Children.Add(textDialogRainbowFillRadio);
        multiModeRow.Children.Add(textDialogTwoColorFillRadio);
        multiPanel.Children.Add(multiModeRow);
        // Columns: 20 for the label, 114 for the swatch pair, a star spacer, 34 for the flow label
        // and 64 for the direction pad.
        var multiColorRow = new Grid();
        multiColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        multiColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(114) });
        multiColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        multiColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        multiColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        var multiColorLabel = new TextBlock
        {
            Text = "色",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(multiColorLabel, 0);
        multiColorRow.Children.Add(multiColorLabel);
        var gradientColorCells = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Replaces the width and margin set at creation: 52 + 5 + 52 = 109 units of swatches fit
        // in the 114-unit column, with the 5-unit left margin on the second swatch as the gap.
        textDialogGradientColor1Preview.Margin = new Thickness(0);
        textDialogGradientColor2Preview.Margin = new Thickness(5, 0, 0, 0);
        textDialogGradientColor1Preview.Width = 52;
        textDialogGradientColor2Preview.Width = 52;
        gradientColorCells.Children.Add(textDialogGradientColor1Preview);
        gradientColorCells.Children.Add(textDialogGradientColor2Preview);
        Grid.SetColumn(gradientColorCells, 1);
        multiColorRow.Children.Add(gradientColorCells);
        textDialogGradientColorsHost = gradientColorCells;
        var gradientDirectionLabel = new TextBlock
        {
            Text = "流れ",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        Grid.SetColumn(gradientDirectionLabel, 3);
        multiColorRow.Children.Add(gradientDirectionLabel);
        // A 62-unit square with corner radius 31, half its side, so it draws as a circle. The hand
        // cursor and tooltip mark it as clickable, and a left mouse press on it goes to the
        // controller.
        var directionPad = new Border
        {
            Width = 62,
            Height = 62,
            CornerRadius = new CornerRadius(31),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(188, 194, 202)),
            Background = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "色の流れを指定"
        };
        // 60 units is the 62-unit pad minus its 1-unit border on each side. ClipToBounds keeps
        // anything drawn on the canvas inside it, and the transparent background makes empty areas
        // hit-testable, so presses there still reach the pad.
        textDialogDirectionPadCanvas = new Canvas
        {
            Width = 60,
            Height = 60,
            Background = Brushes.Transparent,
            ClipToBounds = true
        };
        directionPad.Child = textDialogDirectionPadCanvas;
        Grid.SetColumn(directionPad, 4);
        multiColorRow.Children.Add(directionPad);
        textDialogRainbowDirectionHost = directionPad;
        directionPad.MouseLeftButtonDown += controller.OnDirectionPadMouseDown;
        multiPanel.Children.Add(multiColorRow);
        // The smooth-boundaries option sits under the colour row inside the multi-colour card.
        multiPanel.Children.Add(textDialogSmoothColorBoundariesCheckBox);
        textDialogMultiFillPanel = multiPanel;
        textDialogMultiFillBox.Child = multiPanel;
        Grid.SetColumn(textDialogMultiFillBox, 2);
        fillCardsGrid.Children.Add(textDialogMultiFillBox);

        fillSectionPanel.Children.Add(fillCardsGrid);

        fillSection.Child = fillSectionPanel;
        Grid.SetRow(fillSection, 2);
        root.Children.Add(fillSection);

        // A click on a swatch goes to the controller for that colour.
        textDialogColorPreview.MouseLeftButtonDown += controller.OnTextColorClicked;
        textDialogGradientColor1Preview.MouseLeftButtonDown += controller.OnGradientColor1Clicked;
        textDialogGradientColor2Preview.MouseLeftButtonDown += controller.OnGradientColor2Clicked;

        // Two equal columns; the 6-unit inner margins of the outline and shadow borders add up to
        // a 12-unit gap between them.
        var layoutGrid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var outerSection = controller.CreateTextDialogBorder();
        outerSection.Margin = new Thickness(0, 0, 6, 0);
        // Three rows: title, toggle with colour, thickness.
        var outerPanel = new Grid();
        for (var i = 0; i < 3; i++) outerPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var outerTitle = MakeSectionTitle("外枠");
        Grid.SetRow(outerTitle, 0);
        outerPanel.Children.Add(outerTitle);

        var outerColorRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        outerColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        outerColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        outerColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Replaces the caption and margin given when the toggle was created.
        textDialogOutlineCheckBox.Content = "外枠";
        textDialogOutlineCheckBox.Margin = new Thickness(0);
        Grid.SetColumn(textDialogOutlineCheckBox, 0);
        outerColorRow.Children.Add(textDialogOutlineCheckBox);
        Grid.SetColumn(textDialogOutlineColorPreview, 1);
        outerColorRow.Children.Add(textDialogOutlineColorPreview);
        Grid.SetRow(outerColorRow, 1);
        outerPanel.Children.Add(outerColorRow);

        // Same 90/76 columns as the colour row, so the thickness box lines up under the outline
        // swatch; the label is indented 20 units to sit under the toggle text.
        var outerThicknessRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        outerThicknessRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        outerThicknessRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        outerThicknessRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outerThicknessRow.Children.Add(new TextBlock
        {
            Text = "太さ",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0)
        });
        // 47 units for the text box plus a 17-unit column of stacked ▲ and ▼ buttons, which are
        // wired to increase and decrease near the end.
        var outerThicknessStepper = new Grid();
        outerThicknessStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(47) });
        outerThicknessStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
        textDialogOutlineThicknessTextBox.Width = 47;
        Grid.SetColumn(textDialogOutlineThicknessTextBox, 0);
        outerThicknessStepper.Children.Add(textDialogOutlineThicknessTextBox);
        var outerThicknessStepperButtons = new StackPanel();
        var outerThicknessUpButton = CreateTinyStepButton("▲");
        var outerThicknessDownButton = CreateTinyStepButton("▼");
        outerThicknessStepperButtons.Children.Add(outerThicknessUpButton);
        outerThicknessStepperButtons.Children.Add(outerThicknessDownButton);
        Grid.SetColumn(outerThicknessStepperButtons, 1);
        outerThicknessStepper.Children.Add(outerThicknessStepperButtons);
        Grid.SetColumn(outerThicknessStepper, 1);
        outerThicknessRow.Children.Add(outerThicknessStepper);
        Grid.SetRow(outerThicknessRow, 2);
        outerPanel.Children.Add(outerThicknessRow);
        outerSection.Child = outerPanel;
        Grid.SetColumn(outerSection, 0);
        layoutGrid.Children.Add(outerSection);

        // Five rows: title, toggle with colour, blur, opacity, X/Y offsets.
        var shadowSection = controller.CreateTextDialogBorder();
        shadowSection.Margin = new Thickness(6, 0, 0, 0);
        var shadowPanel = new Grid();
        for (var i = 0; i < 5; i++) shadowPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var shadowTitle = MakeSectionTitle("影");
        Grid.SetRow(shadowTitle, 0);
        shadowPanel.Children.Add(shadowTitle);

        var shadowColorRow = new Grid();
        shadowColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        shadowColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        shadowColorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        textDialogShadowCheckBox.Content = "影";
        textDialogShadowCheckBox.Margin = new Thickness(0);
        Grid.SetColumn(textDialogShadowCheckBox, 0);
        shadowColorRow.Children.Add(textDialogShadowCheckBox);
        Grid.SetColumn(textDialogShadowColorPreview, 1);
        shadowColorRow.Children.Add(textDialogShadowColorPreview);
        Grid.SetRow(shadowColorRow, 1);
        shadowPanel.Children.Add(shadowColorRow);

        // The blur and opacity rows share the 58 / star / 42 columns, so both sliders and readouts
        // line up.
        var shadowBlurRow = new Grid { Margin = new Thickness(0, 9, 0, 0) };
        shadowBlurRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        shadowBlurRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shadowBlurRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        shadowBlurRow.Children.Add(new TextBlock { Text = "ぼかし", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(textDialogShadowBlurSlider, 1);
        Grid.SetColumn(textDialogShadowBlurText, 2);
        shadowBlurRow.Children.Add(textDialogShadowBlurSlider);
        shadowBlurRow.Children.Add(textDialogShadowBlurText);
        Grid.SetRow(shadowBlurRow, 2);
        shadowPanel.Children.Add(shadowBlurRow);

        var shadowOpacityRow = new Grid { Margin = new Thickness(0, 7, 0, 0) };
        shadowOpacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        shadowOpacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shadowOpacityRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        shadowOpacityRow.Children.Add(new TextBlock { Text = "不透明", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(textDialogShadowOpacitySlider, 1);
        Grid.SetColumn(textDialogShadowOpacityText, 2);
        shadowOpacityRow.Children.Add(textDialogShadowOpacitySlider);
        shadowOpacityRow.Children.Add(textDialogShadowOpacityText);
        Grid.SetRow(shadowOpacityRow, 3);
        shadowPanel.Children.Add(shadowOpacityRow);

        // Columns 20 and 24 hold the X and Y labels; each 72-unit column holds a 44 + 17 = 61-unit
        // stepper.
        var shadowOffsetRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        shadowOffsetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        shadowOffsetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        shadowOffsetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        shadowOffsetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        shadowOffsetRow.Children.Add(new TextBlock { Text = "X", VerticalAlignment = VerticalAlignment.Center });
        var shadowXStepper = new Grid();
        shadowXStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        shadowXStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
        Grid.SetColumn(textDialogShadowXTextBox, 0);
        shadowXStepper.Children.Add(textDialogShadowXTextBox);
        var shadowXButtons = new StackPanel();
        var shadowXUpButton = CreateTinyStepButton("▲");
        var shadowXDownButton = CreateTinyStepButton("▼");
        shadowXButtons.Children.Add(shadowXUpButton);
        shadowXButtons.Children.Add(shadowXDownButton);
        Grid.SetColumn(shadowXButtons, 1);
        shadowXStepper.Children.Add(shadowXButtons);
        Grid.SetColumn(shadowXStepper, 1);
        shadowOffsetRow.Children.Add(shadowXStepper);
        var shadowYLabel = new TextBlock { Text = "Y", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(shadowYLabel, 2);
        shadowOffsetRow.Children.Add(shadowYLabel);
        var shadowYStepper = new Grid();
        shadowYStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        shadowYStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
        Grid.SetColumn(textDialogShadowYTextBox, 0);
        shadowYStepper.Children.Add(textDialogShadowYTextBox);
        var shadowYButtons = new StackPanel();
        var shadowYUpButton = CreateTinyStepButton("▲");
        var shadowYDownButton = CreateTinyStepButton("▼");
        shadowYButtons.Children.Add(shadowYUpButton);
        shadowYButtons.Children.Add(shadowYDownButton);
        Grid.SetColumn(shadowYButtons, 1);
        shadowYStepper.Children.Add(shadowYButtons);
        Grid.SetColumn(shadowYStepper, 3);
        shadowOffsetRow.Children.Add(shadowYStepper);
        Grid.SetRow(shadowOffsetRow, 4);
        shadowPanel.Children.Add(shadowOffsetRow);
        shadowSection.Child = shadowPanel;
        Grid.SetColumn(shadowSection, 1);
        layoutGrid.Children.Add(shadowSection);
        Grid.SetRow(layoutGrid, 3);
        root.Children.Add(layoutGrid);
        // Outline and shadow swatch clicks go to the controller for that colour.
        textDialogOutlineColorPreview.MouseLeftButtonDown += controller.OnOutlineColorClicked;
        textDialogShadowColorPreview.MouseLeftButtonDown += controller.OnShadowColorClicked;

        var positionSection = controller.CreateTextDialogBorder();
        positionSection.Margin = new Thickness(0, 18, 0, 0);
        var positionPanel = new StackPanel();
        positionPanel.Children.Add(MakeSectionTitle("位置"));
        // The 150-unit column holds the 136-wide anchor combo; 24-unit columns hold the X and Y
        // labels, and 84-unit columns hold the 52 + 17 = 69-unit steppers.
        var positionGrid = new Grid();
        positionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        positionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        positionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        positionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        positionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        textDialogAnchorComboBox.Width = 136;
        Grid.SetColumn(textDialogAnchorComboBox, 0);
        positionGrid.Children.Add(textDialogAnchorComboBox);
        var xLabel = new TextBlock
        {
            Text = "X",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        Grid.SetColumn(xLabel, 1);
        positionGrid.Children.Add(xLabel);
        var xStepper = new Grid();
        xStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        xStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
        textDialogXTextBox.Width = 52;
        Grid.SetColumn(textDialogXTextBox, 0);
        xStepper.Children.Add(textDialogXTextBox);
        var xButtons = new StackPanel();
        var xUpButton = CreateTinyStepButton("▲");
        var xDownButton = CreateTinyStepButton("▼");
        xButtons.Children.Add(xUpButton);
        xButtons.Children.Add(xDownButton);
        Grid.SetColumn(xButtons, 1);
        xStepper.Children.Add(xButtons);
        Grid.SetColumn(xStepper, 2);
        positionGrid.Children.Add(xStepper);
        var yLabel = new TextBlock
        {
            Text = "Y",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        Grid.SetColumn(yLabel, 3);
        positionGrid.Children.Add(yLabel);
        var yStepper = new Grid();
        yStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        yStepper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
        textDialogYTextBox.Width = 52;
        Grid.SetColumn(textDialogYTextBox, 0);
        yStepper.Children.Add(textDialogYTextBox);
        var yButtons = new StackPanel();
        var yUpButton = CreateTinyStepButton("▲");
        var yDownButton = CreateTinyStepButton("▼");
        yButtons.Children.Add(yUpButton);
        yButtons.Children.Add(yDownButton);
        Grid.SetColumn(yButtons, 1);
        yStepper.Children.Add(yButtons);
        Grid.SetColumn(yStepper, 4);
        positionGrid.Children.Add(yStepper);
        positionPanel.Children.Add(positionGrid);
        positionSection.Child = positionPanel;
        Grid.SetRow(positionSection, 4);
        root.Children.Add(positionSection);

        // Events are wired only after every control has its initial values, so initializer
        // settings such as IsChecked = true are not passed to controller handlers. Input box text
        // changes go to OnFontFilterTextChanged.
        textDialogTextBox.TextChanged += controller.OnFontFilterTextChanged;
        // The editable family and size boxes each listen for a selection change, for the list
        // closing, and for losing focus, which together cover picking from the list and typing
        // then leaving the field.
        textDialogFontFamilyComboBox.SelectionChanged += controller.OnFontSelectionChanged;
        textDialogFontFamilyComboBox.DropDownClosed += controller.OnFontFamilyDropDownClosed;
        textDialogFontFamilyComboBox.LostFocus += controller.OnFontFamilyLostFocus;
        textDialogFontSizeComboBox.SelectionChanged += controller.OnFontSizeSelectionChanged;
        textDialogFontSizeComboBox.DropDownClosed += controller.OnFontSizeDropDownClosed;
        textDialogFontSizeComboBox.LostFocus += controller.OnFontSizeLostFocus;
        // The editable part of a ComboBox exists only once its template is applied, so besides the
        // immediate AttachFontSizeEditorHandler call a Loaded hook is registered; fontSizeEditor
        // starts as null for both.
        controller.fontSizeEditor = null;
        textDialogFontSizeComboBox.Loaded += controller.OnFontSizeTemplateLoaded;
        controller.AttachFontSizeEditorHandler();
        // Each style toggle reports both directions through a Checked/Unchecked handler pair.
        textDialogBoldCheckBox.Checked += controller.OnBoldChecked;
        textDialogBoldCheckBox.Unchecked += controller.OnBoldUnchecked;
        textDialogItalicCheckBox.Checked += controller.OnItalicChecked;
        textDialogItalicCheckBox.Unchecked += controller.OnItalicUnchecked;
        textDialogUnderlineCheckBox.Checked += controller.OnUnderlineChecked;
        textDialogUnderlineCheckBox.Unchecked += controller.OnUnderlineUnchecked;
        textDialogVerticalCheckBox.Checked += controller.OnVerticalChecked;
        textDialogVerticalCheckBox.Unchecked += controller.OnVerticalUnchecked;
        textDialogAntiAliasCheckBox.Checked += controller.OnAntiAliasChecked;
        textDialogAntiAliasCheckBox.Unchecked += controller.OnAntiAliasUnchecked;
        textDialogOpacitySlider.ValueChanged += controller.OnOpacitySliderChanged;

        // Only Checked is handled here: within a radio group one button is unchecked by checking
        // the other, so Checked alone sees every switch between single and multi fill.
        if (textDialogSingleFillRadio is not null)
        {
            textDialogSingleFillRadio.Checked += controller.OnSingleFillChecked;
        }
        if (textDialogMultiFillRadio is not null)
        {
            textDialogMultiFillRadio.Checked += controller.OnMultiFillChecked;
        }
        // The rainbow and two-colour radios, and the three alignment radios below, are wired
        // through the controller's register methods instead of handler pairs written out here.
        controller.RegisterFillRadioButton(textDialogRainbowFillRadio);
        controller.RegisterFillRadioButton(textDialogTwoColorFillRadio);
        if (textDialogSmoothColorBoundariesCheckBox is not null)
        {
            textDialogSmoothColorBoundariesCheckBox.Checked += controller.OnSmoothBoundariesChecked;
            textDialogSmoothColorBoundariesCheckBox.Unchecked += controller.OnSmoothBoundariesUnchecked;
        }
        textDialogFillModeComboBox.SelectionChanged += controller.OnFillModeSelectionChanged;
        textDialogRainbowDirectionComboBox.SelectionChanged += controller.OnDirectionSelectionChanged;
        controller.RegisterAlignmentRadioButton(textDialogAlignLeftRadio, "");
        controller.RegisterAlignmentRadioButton(textDialogAlignCenterRadio, "");
        controller.RegisterAlignmentRadioButton(textDialogAlignRightRadio, "");
        textDialogOutlineCheckBox.Checked += controller.OnOutlineChecked;
        textDialogOutlineCheckBox.Unchecked += controller.OnOutlineUnchecked;
        // Outline thickness changes both on typing and on the ▲ and ▼ buttons.
        textDialogOutlineThicknessTextBox.TextChanged += controller.OnOutlineThicknessTextChanged;
        outerThicknessUpButton.Click += controller.OnOutlineThicknessIncrease;
        outerThicknessDownButton.Click += controller.OnOutlineThicknessDecrease;
        textDialogShadowCheckBox.Checked += controller.OnShadowChecked;
        textDialogShadowCheckBox.Unchecked += controller.OnShadowUnchecked;
        textDialogShadowBlurSlider.ValueChanged += controller.OnShadowBlurSliderChanged;
        textDialogShadowOpacitySlider.ValueChanged += controller.OnShadowOpacitySliderChanged;
        textDialogShadowXTextBox.TextChanged += controller.OnShadowXTextChanged;
        textDialogShadowYTextBox.TextChanged += controller.OnShadowYTextChanged;
        shadowXUpButton.Click += controller.OnShadowXIncrease;
        shadowXDownButton.Click += controller.OnShadowXDecrease;
        shadowYUpButton.Click += controller.OnShadowYIncrease;
        shadowYDownButton.Click += controller.OnShadowYDecrease;
        // Preview key and wheel events tunnel, so the controller sees them before the shadow
        // offset TextBoxes handle the key or wheel themselves.
        textDialogShadowXTextBox.PreviewKeyDown += controller.OnShadowXKeyDown;
        textDialogShadowYTextBox.PreviewKeyDown += controller.OnShadowYKeyDown;
        textDialogShadowXTextBox.PreviewMouseWheel += controller.OnShadowXWheel;
        textDialogShadowYTextBox.PreviewMouseWheel += controller.OnShadowYWheel;
        // Changing the anchor, typing X or Y, or using their steppers each goes to its own
        // controller handler.
        textDialogAnchorComboBox.SelectionChanged += controller.OnAnchorChanged;
        textDialogXTextBox.TextChanged += controller.OnXPositionTextChanged;
        textDialogYTextBox.TextChanged += controller.OnYPositionTextChanged;
        xUpButton.Click += controller.OnXPositionIncrease;
        xDownButton.Click += controller.OnXPositionDecrease;
        yUpButton.Click += controller.OnYPositionIncrease;
        yDownButton.Click += controller.OnYPositionDecrease;

        // Closed fires however the window is closed, including the title-bar close button, not
        // only through OK or Cancel.
        okButton.Click += controller.OnTextDialogOk;
        cancelButton.Click += controller.OnTextDialogCancel;
        controller.dialog.Closed += controller.OnDialogClosed;

        // Final order: content is attached, the controls are refilled from the hidden main-window
        // controls, the font list is refreshed, the position boxes are filled from the selection,
        // the window is placed, and Show is called last, so the dialog first appears filled in and
        // in place. Show returns at once.
        controller.dialog.Content = root;
        SyncTextDialogFromHiddenControls();
        RefreshTextDialogFontFamilies();
        controller.SyncPositionFieldsFromSelection();
        controller.PositionDialogNearWindow();
        controller.dialog.Show();

        // Pads the title with two spaces on each side over a white background. The -30 top margin
        // pulls it upward toward the section frame, the -4 left margin shifts it slightly left,
        // and the 14 bottom margin spaces it from the content below.
        TextBlock MakeSectionTitle(string textValue) =>
            new TextBlock
            {
                Text = "  " + textValue + "  ",
                Background = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(-4, -30, 0, 14)
            };
        // Draws a four-line paragraph icon on an 18 by 16 canvas. It is not hit-testable, so
        // clicks go through to the radio button that holds it.
        Canvas MakeAlignmentIcon(string alignment)
        {
            var icon = new Canvas
            {
                Width = 18,
                Height = 16,
                IsHitTestVisible = false
            };
            // Four line widths with matching tops every 4 units; both arrays must stay the same
            // length because one index reads both.
            var lineWidths = new double[] { 15, 11, 14, 9 };
            var lineTops = new double[] { 2, 6, 10, 14 };
            for (var i = 0; i < lineWidths.Length; i++)
            {
                // Left alignment starts each line at 1, right alignment ends it at 17, and
                // anything else centres it in 18. For the 11-wide line that gives 1, 17 - 11 = 6,
                // or (18 - 11) / 2 = 3.5.
                var left = alignment switch
                {
                    "左" => 1d,
                    "右" => 17d - lineWidths[i],
                    _ => (18d - lineWidths[i]) / 2d
                };
                // Each line is a 1.2-unit-tall, slightly rounded dark grey rectangle.
                var line = new Rectangle
                {
                    Width = lineWidths[i],
                    Height = 1.2,
                    Fill = new SolidColorBrush(Color.FromRgb(78, 84, 92)),
                    RadiusX = 0.4,
                    RadiusY = 0.4,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(line, left);
                Canvas.SetTop(line, lineTops[i]);
                icon.Children.Add(line);
            }
            return icon;
        }
    }

}
