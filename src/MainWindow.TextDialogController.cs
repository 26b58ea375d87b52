using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Rectalog;

public partial class MainWindow
{
    /// <summary>
    /// Upper limit for a text item's font size; every size path clamps to 6..MaxTextFontSize.
    /// The dialog's size list ends at this size, and the main panel's list is cut here.
    /// </summary>
    private const double MaxTextFontSize = 200.0;

    // The text settings dialog and its controls. ShowTextSettingsWindow creates them and
    // TextDialogController.OnDialogClosed sets every one back to null, so null means "no dialog".
    private Window? textSettingsWindow;
    private TextBox? textDialogTextBox;
    private ComboBox? textDialogFontFamilyComboBox;
    private ComboBox? textDialogFontSizeComboBox;
    private DispatcherTimer? textDialogFontFilterTimer;
    private TextBlock? textDialogAngleText;
    private Border? textDialogColorPreview;
    private RadioButton? textDialogSingleFillRadio;
    private RadioButton? textDialogMultiFillRadio;
    private RadioButton? textDialogRainbowFillRadio;
    private RadioButton? textDialogTwoColorFillRadio;
    private StackPanel? textDialogSingleFillPanel;
    private StackPanel? textDialogMultiFillPanel;
    private Border? textDialogSingleFillBox;
    private Border? textDialogMultiFillBox;
    private Grid? textDialogSingleColorHost;
    private ComboBox? textDialogFillModeComboBox;
    private ComboBox? textDialogRainbowDirectionComboBox;
    private Canvas? textDialogDirectionPadCanvas;
    private Border? textDialogRainbowDirectionHost;
    private StackPanel? textDialogGradientColorsHost;
    private Border? textDialogGradientColor1Preview;
    private Border? textDialogGradientColor2Preview;
    private Border? textDialogGradientColor3Preview;
    private CheckBox? textDialogSmoothColorBoundariesCheckBox;
    private CheckBox? textDialogBoldCheckBox;
    private CheckBox? textDialogItalicCheckBox;
    private CheckBox? textDialogUnderlineCheckBox;
    private CheckBox? textDialogVerticalCheckBox;
    private CheckBox? textDialogAntiAliasCheckBox;
    private ComboBox? textDialogAlignmentComboBox;
    private RadioButton? textDialogAlignLeftRadio;
    private RadioButton? textDialogAlignCenterRadio;
    private RadioButton? textDialogAlignRightRadio;
    private Slider? textDialogOpacitySlider;
    private TextBlock? textDialogOpacityText;
    private CheckBox? textDialogOutlineCheckBox;
    private Border? textDialogOutlineColorPreview;
    private TextBox? textDialogOutlineThicknessTextBox;
    private CheckBox? textDialogShadowCheckBox;
    private Border? textDialogShadowColorPreview;
    private Slider? textDialogShadowBlurSlider;
    private TextBlock? textDialogShadowBlurText;
    private Slider? textDialogShadowOpacitySlider;
    private TextBlock? textDialogShadowOpacityText;
    private TextBox? textDialogShadowXTextBox;
    private TextBox? textDialogShadowYTextBox;
    private ComboBox? textDialogAnchorComboBox;
    private TextBox? textDialogXTextBox;
    private TextBox? textDialogYTextBox;

    private sealed partial class TextDialogController
    {
        /// <summary>
        /// Flow directions picked on the direction pad, indexed by 45° sector clockwise from
        /// "pointing right" (screen coordinates, y down). Each entry names the flow that ends on the
        /// clicked side, matching the arrows drawn by UpdateTextDirectionPadVisual.
        /// </summary>
        private static readonly string[] DirectionPadFlows =
        {
            "左→右", "左上→右下", "上→下", "右上→左下", "右→左", "右下→左上", "下→上", "左下→右上"
        };

        public MainWindow mainWindow = null!;

        public Window dialog = null!;

        public Brush borderBrush = null!;

        /// <summary>
        /// The editable text box inside the font size combo box's template; null until the template
        /// has been applied.
        /// </summary>
        public TextBox? fontSizeEditor;

        /// <summary>
        /// True while the dialog's edits should reach the text: the dialog is open, its session is
        /// not yet confirmed or cancelled, and no code is filling the controls.
        /// </summary>
        private bool IsDialogLive =>
            !mainWindow.suppressTextDialogEvents &&
            mainWindow.textSettingsWindow is not null &&
            !mainWindow.textEditSessionFinalized;

        /// <summary>
        /// A section box of the dialog. The top padding leaves room for the section title, which
        /// sits on the border line through its negative top margin.
        /// </summary>
        internal Border CreateTextDialogBorder()
        {
            return new Border
            {
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White,
                Padding = new Thickness(14, 20, 14, 14)
            };
        }

        /// <summary>
        /// Places the dialog just right of the main window with the tops aligned. When that would
        /// leave the monitor's work area, it overlaps the main window's right edge instead; either
        /// way it is kept inside the work area.
        /// </summary>
        internal void PositionDialogNearWindow()
        {
            var area = mainWindow.GetOwnerMonitorWorkAreaDip();
            // A maximized window reports its restore position in Left/Top, so the work area stands
            // in for its bounds.
            var maximized = mainWindow.WindowState == WindowState.Maximized;
            var ownerLeft = maximized ? area.Left : mainWindow.Left;
            var ownerTop = maximized ? area.Top : mainWindow.Top;
            var ownerWidth = maximized ? area.Width : mainWindow.ActualWidth;

            var left = ownerLeft + ownerWidth + 8;
            if (left + dialog.Width > area.Right)
            {
                left = ownerLeft + ownerWidth - dialog.Width - 24;
            }

            dialog.Left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - dialog.Width));
            dialog.Top = Math.Clamp(ownerTop, area.Top, Math.Max(area.Top, area.Bottom - dialog.Height));
        }

        /// <summary>
        /// Fills the X/Y boxes with the edited item's canvas position, rounded to whole pixels, without
        /// moving the item back through their change handlers.
        /// </summary>
        internal void SyncPositionFieldsFromSelection()
        {
            var item = GetEditedTextItem();
            if (item is null)
            {
                return;
            }

            RunWithDialogEventsSuppressed(() =>
            {
                if (mainWindow.textDialogXTextBox is not null)
                {
                    mainWindow.textDialogXTextBox.Text = Math.Round(GetCanvasLeft(item)).ToString(CultureInfo.InvariantCulture);
                }
                if (mainWindow.textDialogYTextBox is not null)
                {
                    mainWindow.textDialogYTextBox.Text = Math.Round(GetCanvasTop(item)).ToString(CultureInfo.InvariantCulture);
                }
            });
        }

        /// <summary>
        /// Copies the dialog into the hidden main-panel controls and currentTextStyle, then applies
        /// it to the edited text. updateFillControls first refreshes the fill cards, sub-mode radios
        /// and direction pad, for changes that alter the fill mode or direction.
        /// </summary>
        internal void RefreshTextSettings(bool updateFillControls)
        {
            if (!IsDialogLive)
            {
                return;
            }

            if (updateFillControls)
            {
                // UpdateTextFillControls writes radios and the mode combo; their handlers must not
                // re-enter while it runs.
                RunWithDialogEventsSuppressed(mainWindow.UpdateTextFillControls);
            }

            mainWindow.SyncHiddenTextControlsFromDialog();
            mainWindow.SyncCurrentTextStyleFromDialog();
            mainWindow.AutoApplyTextSettings();
        }

        #region Text and fonts

        /// <summary>
        /// The text box's content changed: the text is applied, and the font list is re-filtered
        /// (debounced) to the fonts that can draw it.
        /// </summary>
        internal void OnFontFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsDialogLive)
            {
                return;
            }

            RefreshTextSettings(false);
            mainWindow.ScheduleTextDialogFontFilterRefresh();
        }

        /// <summary>
        /// A font family was selected in the list or matched while typing.
        /// </summary>
        internal void OnFontSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshTextSettings(false);

        /// <summary>
        /// The font family drop-down closed; applies whatever family it now shows.
        /// </summary>
        internal void OnFontFamilyDropDownClosed(object? sender, EventArgs e) => RefreshTextSettings(false);

        /// <summary>
        /// The font family box lost focus; applies a typed family name.
        /// </summary>
        internal void OnFontFamilyLostFocus(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>
        /// A size was picked from the list or matched while typing. An editable combo box updates
        /// its Text only after this event, so the apply waits until the combo box has settled;
        /// writing Text here would disturb its auto-completion.
        /// </summary>
        internal void OnFontSizeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsDialogLive)
            {
                return;
            }

            // RefreshTextSettings checks again when it runs, in case the dialog closed meanwhile.
            mainWindow.Dispatcher.InvokeAsync(() => RefreshTextSettings(false), DispatcherPriority.Input);
        }

        /// <summary>
        /// The font size drop-down closed; the shown size is normalized and applied.
        /// </summary>
        internal void OnFontSizeDropDownClosed(object? sender, EventArgs e) => CommitFontSizeText();

        /// <summary>
        /// The font size box lost focus; the typed size is normalized and applied.
        /// </summary>
        internal void OnFontSizeLostFocus(object sender, RoutedEventArgs e) => CommitFontSizeText();

        /// <summary>
        /// The font size combo box's template is in place, so its editable text box can be hooked.
        /// </summary>
        internal void OnFontSizeTemplateLoaded(object sender, RoutedEventArgs e) => AttachFontSizeEditorHandler();

        /// <summary>
        /// Hooks TextChanged of the font size combo box's editable text box, since the combo box
        /// raises no event while a size is typed. Safe to call repeatedly: a template that is not
        /// applied yet is skipped, and the same editor is hooked only once.
        /// </summary>
        internal void AttachFontSizeEditorHandler()
        {
            var combo = mainWindow.textDialogFontSizeComboBox;
            if (combo is null)
            {
                return;
            }

            combo.ApplyTemplate();
            if (combo.Template?.FindName("PART_EditableTextBox", combo) is not TextBox editor ||
                ReferenceEquals(editor, fontSizeEditor))
            {
                return;
            }

            fontSizeEditor = editor;
            fontSizeEditor.TextChanged += OnFontSizeEditorTextChanged;
        }

        /// <summary>
        /// A size is being typed. Only a complete size within 6..MaxTextFontSize is applied at once;
        /// anything else waits for the box to lose focus, so the "1" typed on the way to "12" is not
        /// applied as size 6.
        /// </summary>
        private void OnFontSizeEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            // The combo box's own handler on the editor runs first, so its Text is already current.
            var combo = mainWindow.textDialogFontSizeComboBox;
            if (!IsDialogLive || combo is null)
            {
                return;
            }

            if (TryParseNumber(combo.Text, out var size) && size >= 6.0 && size <= MaxTextFontSize)
            {
                RefreshTextSettings(false);
            }
        }

        /// <summary>
        /// Rewrites the size box as the size that is applied (GetCurrentDialogFontSize: a typed
        /// size clamped to 6..MaxTextFontSize, else the main panel's last applied size) and
        /// applies it.
        /// </summary>
        private void CommitFontSizeText()
        {
            var combo = mainWindow.textDialogFontSizeComboBox;
            if (!IsDialogLive || combo is null)
            {
                return;
            }

            var text = FormatNumber(mainWindow.GetCurrentDialogFontSize());
            if (combo.Text != text)
            {
                RunWithDialogEventsSuppressed(() => combo.Text = text);
            }
            RefreshTextSettings(false);
        }

        #endregion

        #region Style toggles and opacity

        // Each check box has one handler for Checked and one for Unchecked; both apply the box's
        // current state, which SyncCurrentTextStyleFromDialog reads.

        /// <summary>The bold box was checked.</summary>
        internal void OnBoldChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The bold box was unchecked.</summary>
        internal void OnBoldUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The italic box was checked.</summary>
        internal void OnItalicChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The italic box was unchecked.</summary>
        internal void OnItalicUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The underline box was checked.</summary>
        internal void OnUnderlineChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The underline box was unchecked.</summary>
        internal void OnUnderlineUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The vertical-writing box was checked.</summary>
        internal void OnVerticalChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The vertical-writing box was unchecked.</summary>
        internal void OnVerticalUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The anti-alias box was checked.</summary>
        internal void OnAntiAliasChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The anti-alias box was unchecked.</summary>
        internal void OnAntiAliasUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>
        /// The opacity slider moved; the style and its percentage label follow it.
        /// </summary>
        internal void OnOpacitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => RefreshTextSettings(false);

        #endregion

        #region Fill

        /// <summary>The single-colour fill card was chosen.</summary>
        internal void OnSingleFillChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(true);

        /// <summary>The multi-colour fill card was chosen.</summary>
        internal void OnMultiFillChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(true);

        /// <summary>
        /// Hooks a multi-colour sub-mode radio (rainbow or two colours) so checking it applies that
        /// mode.
        /// </summary>
        internal void RegisterFillRadioButton(RadioButton? radio)
        {
            if (radio is null)
            {
                return;
            }

            radio.Checked += OnMultiFillOptionChecked;
        }

        private void OnMultiFillOptionChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(true);

        /// <summary>The "blend colour boundaries" box was checked.</summary>
        internal void OnSmoothBoundariesChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The "blend colour boundaries" box was unchecked.</summary>
        internal void OnSmoothBoundariesUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>
        /// The fill mode combo box (which mirrors the sub-mode radios) changed: the matching radio
        /// is checked, then the fill is applied.
        /// </summary>
        internal void OnFillModeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsDialogLive)
            {
                return;
            }

            var twoColor = mainWindow.textDialogFillModeComboBox?.SelectedItem as string == "2色";
            var radio = twoColor ? mainWindow.textDialogTwoColorFillRadio : mainWindow.textDialogRainbowFillRadio;
            if (radio is not null)
            {
                RunWithDialogEventsSuppressed(() => radio.IsChecked = true);
            }
            RefreshTextSettings(true);
        }

        /// <summary>
        /// The gradient direction changed; the pad is redrawn and the direction applied.
        /// </summary>
        internal void OnDirectionSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshTextSettings(true);

        /// <summary>
        /// A click on the direction pad picks the flow whose arrow ends on the clicked side, in
        /// eight 45° sectors around the pad's centre. A click on the centre itself keeps the flow.
        /// </summary>
        internal void OnDirectionPadMouseDown(object sender, MouseButtonEventArgs e)
        {
            var combo = mainWindow.textDialogRainbowDirectionComboBox;
            if (sender is not FrameworkElement pad || combo is null)
            {
                return;
            }

            e.Handled = true;
            var point = e.GetPosition(pad);
            var dx = point.X - pad.ActualWidth / 2;
            var dy = point.Y - pad.ActualHeight / 2;
            if (dx * dx + dy * dy < 16)
            {
                return;
            }

            // Atan2 runs -π..π; rounding to 45° steps gives -4..4, wrapped to 0..7.
            var sector = ((int)Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) + 8) % 8;
            // The combo box's SelectionChanged handler applies the new direction.
            combo.SelectedItem = DirectionPadFlows[sector];
        }

        #endregion

        #region Colours

        /// <summary>
        /// Picks the single fill colour; the text follows the picker live.
        /// </summary>
        internal void OnTextColorClicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            PickColor(mainWindow.textColorHex, hex =>
            {
                mainWindow.textColorHex = hex;
                UpdatePaletteSelection(mainWindow.TextColorPalette, hex);
                ShowColorAndRefresh(mainWindow.textDialogColorPreview, hex);
            });
        }

        /// <summary>Picks the first colour of the two-colour fill.</summary>
        internal void OnGradientColor1Clicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            PickGradientColor(1, mainWindow.textDialogGradientColor1Preview, mainWindow.currentTextStyle.GradientColor1);
        }

        /// <summary>Picks the second colour of the two-colour fill.</summary>
        internal void OnGradientColor2Clicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            PickGradientColor(2, mainWindow.textDialogGradientColor2Preview, mainWindow.currentTextStyle.GradientColor2);
        }

        /// <summary>Picks the outline colour.</summary>
        internal void OnOutlineColorClicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            PickColor(mainWindow.currentTextStyle.OutlineColor, hex =>
            {
                mainWindow.currentTextStyle.OutlineColor = hex;
                ShowColorAndRefresh(mainWindow.textDialogOutlineColorPreview, hex);
            });
        }

        /// <summary>Picks the shadow colour.</summary>
        internal void OnShadowColorClicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            PickColor(mainWindow.currentTextStyle.ShadowColor, hex =>
            {
                mainWindow.currentTextStyle.ShadowColor = hex;
                ShowColorAndRefresh(mainWindow.textDialogShadowColorPreview, hex);
            });
        }

        private void PickGradientColor(int index, Border? preview, string originalHex)
        {
            if (preview is null)
            {
                return;
            }

            var handler = new GradientColorHandler { index = index, preview = preview, dialogHandler = this };
            PickColor(originalHex, handler.ApplyGradientColor);
        }

        /// <summary>
        /// Opens the colour picker with apply as its live preview, then applies the picked colour,
        /// or the original one again when the picker was cancelled.
        /// </summary>
        private void PickColor(string originalHex, Action<string> apply)
        {
            var picked = mainWindow.ShowAdvancedColorPicker(originalHex, apply);
            apply(string.IsNullOrWhiteSpace(picked) ? originalHex : picked);
        }

        private void ShowColorAndRefresh(Border? preview, string hex)
        {
            if (preview is not null)
            {
                SetColorPreviewColor(preview, hex);
            }
            RefreshTextSettings(false);
        }

        #endregion

        #region Alignment

        /// <summary>
        /// Hooks an alignment radio so checking it selects its alignment. An empty alignment is
        /// taken from which of the dialog's left, centre and right radios this is.
        /// </summary>
        internal void RegisterAlignmentRadioButton(RadioButton? radio, string alignment)
        {
            if (radio is null)
            {
                return;
            }

            if (string.IsNullOrEmpty(alignment))
            {
                alignment = ReferenceEquals(radio, mainWindow.textDialogAlignLeftRadio) ? "左"
                    : ReferenceEquals(radio, mainWindow.textDialogAlignRightRadio) ? "右"
                    : "中央";
            }

            var context = new AlignmentContext { alignment = alignment, dialogHandler = this };
            radio.Checked += context.SelectAlignment;
        }

        #endregion

        #region Outline and shadow

        /// <summary>The outline box was checked.</summary>
        internal void OnOutlineChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The outline box was unchecked.</summary>
        internal void OnOutlineUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>
        /// The outline thickness was typed; SyncCurrentTextStyleFromDialog keeps the old value for
        /// text that is no number and clamps the rest to 1..20.
        /// </summary>
        internal void OnOutlineThicknessTextChanged(object sender, TextChangedEventArgs e) => RefreshTextSettings(false);

        internal void OnOutlineThicknessIncrease(object sender, RoutedEventArgs e) => StepOutlineThickness(1);

        internal void OnOutlineThicknessDecrease(object sender, RoutedEventArgs e) => StepOutlineThickness(-1);

        /// <summary>The shadow box was checked.</summary>
        internal void OnShadowChecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The shadow box was unchecked.</summary>
        internal void OnShadowUnchecked(object sender, RoutedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The shadow blur slider moved.</summary>
        internal void OnShadowBlurSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => RefreshTextSettings(false);

        /// <summary>The shadow opacity slider moved.</summary>
        internal void OnShadowOpacitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => RefreshTextSettings(false);

        /// <summary>The shadow X offset was typed.</summary>
        internal void OnShadowXTextChanged(object sender, TextChangedEventArgs e) => RefreshTextSettings(false);

        /// <summary>The shadow Y offset was typed.</summary>
        internal void OnShadowYTextChanged(object sender, TextChangedEventArgs e) => RefreshTextSettings(false);

        internal void OnShadowXIncrease(object sender, RoutedEventArgs e) => StepShadowX(1);

        internal void OnShadowXDecrease(object sender, RoutedEventArgs e) => StepShadowX(-1);

        internal void OnShadowYIncrease(object sender, RoutedEventArgs e) => StepShadowY(1);

        internal void OnShadowYDecrease(object sender, RoutedEventArgs e) => StepShadowY(-1);

        /// <summary>Up/Down in the shadow X box step the offset by one pixel.</summary>
        internal void OnShadowXKeyDown(object sender, KeyEventArgs e) => StepOnArrowKey(e, StepShadowX);

        /// <summary>Up/Down in the shadow Y box step the offset by one pixel.</summary>
        internal void OnShadowYKeyDown(object sender, KeyEventArgs e) => StepOnArrowKey(e, StepShadowY);

        /// <summary>The wheel over the shadow X box steps the offset by one pixel a notch.</summary>
        internal void OnShadowXWheel(object sender, MouseWheelEventArgs e) => StepOnWheel(e, StepShadowX);

        /// <summary>The wheel over the shadow Y box steps the offset by one pixel a notch.</summary>
        internal void OnShadowYWheel(object sender, MouseWheelEventArgs e) => StepOnWheel(e, StepShadowY);

        private void StepOutlineThickness(double delta) =>
            StepNumericTextBox(mainWindow.textDialogOutlineThicknessTextBox, delta, mainWindow.currentTextStyle.OutlineThickness, 1, 20);

        // Shadow offsets have no range, like SyncCurrentTextStyleFromDialog, which does not clamp them.
        private void StepShadowX(double delta) =>
            StepNumericTextBox(mainWindow.textDialogShadowXTextBox, delta, mainWindow.currentTextStyle.ShadowX);

        private void StepShadowY(double delta) =>
            StepNumericTextBox(mainWindow.textDialogShadowYTextBox, delta, mainWindow.currentTextStyle.ShadowY);

        #endregion

        #region Position

        /// <summary>
        /// A new anchor was chosen: it is stored in the style, the item is placed at that spot of
        /// the canvas, and the X/Y boxes show the new position.
        /// </summary>
        internal void OnAnchorChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsDialogLive)
            {
                return;
            }

            RefreshTextSettings(false);
            var item = GetEditedTextItem();
            if (item is null || mainWindow.textDialogAnchorComboBox?.SelectedItem is not string anchor)
            {
                return;
            }

            mainWindow.PositionTextItemByAnchor(item, anchor);
            SyncPositionFieldsFromSelection();
            mainWindow.RequestSkiaBridgeRedraw();
        }

        /// <summary>A left position was typed; the item moves there.</summary>
        internal void OnXPositionTextChanged(object sender, TextChangedEventArgs e) =>
            MoveEditedItemFromField(mainWindow.textDialogXTextBox, true);

        /// <summary>A top position was typed; the item moves there.</summary>
        internal void OnYPositionTextChanged(object sender, TextChangedEventArgs e) =>
            MoveEditedItemFromField(mainWindow.textDialogYTextBox, false);

        internal void OnXPositionIncrease(object sender, RoutedEventArgs e) => StepPosition(mainWindow.textDialogXTextBox, 1, true);

        internal void OnXPositionDecrease(object sender, RoutedEventArgs e) => StepPosition(mainWindow.textDialogXTextBox, -1, true);

        internal void OnYPositionIncrease(object sender, RoutedEventArgs e) => StepPosition(mainWindow.textDialogYTextBox, 1, false);

        internal void OnYPositionDecrease(object sender, RoutedEventArgs e) => StepPosition(mainWindow.textDialogYTextBox, -1, false);

        /// <summary>
        /// Moves the edited item to the number in box, on the X axis when horizontal; text that is
        /// no number (such as a lone "-" while typing) leaves the item where it is.
        /// </summary>
        private void MoveEditedItemFromField(TextBox? box, bool horizontal)
        {
            var item = GetEditedTextItem();
            if (!IsDialogLive || box is null || item is null || !TryParseNumber(box.Text, out var value))
            {
                return;
            }

            if (horizontal)
            {
                Canvas.SetLeft(item, value);
            }
            else
            {
                Canvas.SetTop(item, value);
            }
            mainWindow.RequestSkiaBridgeRedraw();
        }

        private void StepPosition(TextBox? box, double delta, bool horizontal)
        {
            var item = GetEditedTextItem();
            var current = item is null ? 0 : horizontal ? GetCanvasLeft(item) : GetCanvasTop(item);
            StepNumericTextBox(box, delta, current);
        }

        #endregion

        #region OK and Cancel

        /// <summary>
        /// Confirms the edit session: the last dialog values are applied, a new text stays on the
        /// canvas, and the result becomes one undo step. Closing afterwards releases the lock
        /// without rolling back, because the session is marked finalized first.
        /// </summary>
        internal void OnTextDialogOk(object sender, RoutedEventArgs e)
        {
            RefreshTextSettings(false);
            var committedItem = GetEditedTextItem();
            var wasNewText = mainWindow.pendingNewText;
            mainWindow.textEditSessionFinalized = true;
            mainWindow.pendingNewText = false;
            if (committedItem is not null)
            {
                mainWindow.MarkModified();
                mainWindow.PushHistorySnapshot();
            }

            dialog.Close();
            if (committedItem is not null)
            {
                mainWindow.StatusText.Text = wasNewText ? "文字を追加しました。" : "文字の変更を確定しました。";
            }
        }

        /// <summary>
        /// Rolls the edit session back (a new text is removed, an edited one restored) and closes
        /// the dialog.
        /// </summary>
        internal void OnTextDialogCancel(object sender, RoutedEventArgs e)
        {
            mainWindow.CancelTextEditSession();
            dialog.Close();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The text item of the edit session, or null when the session holds no text item.
        /// </summary>
        private Grid? GetEditedTextItem()
        {
            var item = mainWindow.textEditingItem;
            return item?.Tag?.ToString() == "TextItem" ? item : null;
        }

        /// <summary>
        /// Runs action with the dialog's change handlers silenced, restoring the previous state
        /// afterwards so it also works inside another silenced block.
        /// </summary>
        private void RunWithDialogEventsSuppressed(Action action)
        {
            var previous = mainWindow.suppressTextDialogEvents;
            mainWindow.suppressTextDialogEvents = true;
            try
            {
                action();
            }
            finally
            {
                mainWindow.suppressTextDialogEvents = previous;
            }
        }

        /// <summary>
        /// Adds delta to the number in box (fallback when it holds none), clamped to min..max. The
        /// box's TextChanged handler then applies the new value.
        /// </summary>
        private static void StepNumericTextBox(
            TextBox? box,
            double delta,
            double fallback,
            double min = double.NegativeInfinity,
            double max = double.PositiveInfinity)
        {
            if (box is null)
            {
                return;
            }

            var current = TryParseNumber(box.Text, out var value) ? value : fallback;
            box.Text = FormatNumber(Math.Clamp(current + delta, min, max));
            box.CaretIndex = box.Text.Length;
        }

        private static void StepOnArrowKey(KeyEventArgs e, Action<double> step)
        {
            if (e.Key != Key.Up && e.Key != Key.Down)
            {
                return;
            }

            step(e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
        }

        private static void StepOnWheel(MouseWheelEventArgs e, Action<double> step)
        {
            step(Math.Sign(e.Delta));
            e.Handled = true;
        }

        private static bool TryParseNumber(string? text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static string FormatNumber(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        #endregion
    }
}
