/*
 * Handles cleanup when the text settings dialog closes, and holds the live state of the speech
 * bubble picker dialog. OnDialogClosed cancels an unfinished text edit session, clears session
 * state, releases the edit lock, stops the font filter timer and nulls every dialog control field,
 * then returns focus to the main window. GradientColorHandler and AlignmentContext each hold one
 * control's index or value, so a live colour pick or an alignment radio click feeds back into the
 * text settings. TextRunRenderer draws one run of text with Skia as shadow, outline, fill and
 * underline, either in one call or split into two passes. In BubbleDialogState, each type
 * selection, colour pick and shadow toggle goes through SyncControls, which updates swatches,
 * enabled states, card highlights, the OK button and the large preview in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace Rectalog
{
    public partial class MainWindow :Window
    {
        /// <summary>
        /// テキスト調整ダイアログが閉じられたときに、編集セッションとダイアログ内コントロールへの参照を後始末する。
        /// </summary>
        private sealed partial class TextDialogController
        {
            /// <summary>
            /// Runs for both an OK close and a cancel close. The session is cancelled only if OK
            /// has not already finalized it, so a committed edit is not rolled back.
            /// ClearTextEditSessionState then runs in both cases.
            /// </summary>
            internal void OnDialogClosed(object sender, EventArgs _)
            {
                if (!mainWindow.textEditSessionFinalized)
                {
                    mainWindow.CancelTextEditSession();
                }

                mainWindow.ClearTextEditSessionState();
                mainWindow.textSettingsWindow = null;
                // The exclusive edit lock is released with false whether the session was committed
                // or cancelled.
                mainWindow.SetTextExclusiveEditLock(false);
                // The timer is stopped and its Tick handler removed before the control fields
                // below are nulled, so a pending tick cannot run TextDialogFontFilterTimer_Tick
                // against a dialog that is gone. Nulling the field lets the next dialog start with
                // a new timer.
                if (mainWindow.textDialogFontFilterTimer != null)
                {
                    mainWindow.textDialogFontFilterTimer.Stop();
                    mainWindow.textDialogFontFilterTimer.Tick -= mainWindow.TextDialogFontFilterTimer_Tick;
                    mainWindow.textDialogFontFilterTimer = null;
                }
                // Every control reference is dropped so the closed window's controls are not kept
                // alive through these fields. Code that null-checks them, such as SelectAlignment,
                // then treats the dialog as closed.
                mainWindow.textDialogTextBox = null;
                mainWindow.textDialogFontFamilyComboBox = null;
                mainWindow.textDialogFontSizeComboBox = null;
                mainWindow.textDialogAngleText = null;
                mainWindow.textDialogColorPreview = null;

                mainWindow.textDialogSingleFillRadio = null;
                mainWindow.textDialogMultiFillRadio = null;
                mainWindow.textDialogRainbowFillRadio = null;
                mainWindow.textDialogTwoColorFillRadio = null;
                mainWindow.textDialogSingleFillPanel = null;
                mainWindow.textDialogMultiFillPanel = null;
                mainWindow.textDialogSingleFillBox = null;
                mainWindow.textDialogMultiFillBox = null;
                mainWindow.textDialogSingleColorHost = null;
                mainWindow.textDialogFillModeComboBox = null;
                mainWindow.textDialogRainbowDirectionComboBox = null;
                mainWindow.textDialogDirectionPadCanvas = null;
                mainWindow.textDialogAlignmentComboBox = null;
                mainWindow.textDialogAlignLeftRadio = null;
                mainWindow.textDialogAlignCenterRadio = null;
                mainWindow.textDialogAlignRightRadio = null;

                mainWindow.textDialogRainbowDirectionHost = null;
                mainWindow.textDialogGradientColorsHost = null;
                mainWindow.textDialogGradientColor1Preview = null;
                mainWindow.textDialogGradientColor2Preview = null;
                mainWindow.textDialogGradientColor3Preview = null;
                mainWindow.textDialogSmoothColorBoundariesCheckBox = null;
                mainWindow.textDialogBoldCheckBox = null;
                mainWindow.textDialogItalicCheckBox = null;
                mainWindow.textDialogUnderlineCheckBox = null;
                mainWindow.textDialogVerticalCheckBox = null;
                mainWindow.textDialogAntiAliasCheckBox = null;
                mainWindow.textDialogOpacitySlider = null;
                mainWindow.textDialogOpacityText = null;
                mainWindow.textDialogOutlineCheckBox = null;
                mainWindow.textDialogOutlineColorPreview = null;
                mainWindow.textDialogOutlineThicknessTextBox = null;
                mainWindow.textDialogShadowCheckBox = null;
                mainWindow.textDialogShadowColorPreview = null;
                mainWindow.textDialogShadowBlurSlider = null;
                mainWindow.textDialogShadowBlurText = null;
                mainWindow.textDialogShadowOpacitySlider = null;
                mainWindow.textDialogShadowOpacityText = null;
                mainWindow.textDialogShadowXTextBox = null;
                mainWindow.textDialogShadowYTextBox = null;
                mainWindow.textDialogAnchorComboBox = null;
                mainWindow.textDialogXTextBox = null;
                mainWindow.textDialogYTextBox = null;


                // Focus comes back only when the main window is loaded, visible and not already
                // active, so closing the dialog never activates a hidden or unloaded window.
                if (mainWindow.IsLoaded &&
                    mainWindow.IsVisible &&
                    !mainWindow.IsActive)
                {
                    mainWindow.Activate();
                    mainWindow.Focus();
                }
            }
        }

        /// <summary>
        /// 3色グラデーションの色選択中に、選ばれた色を即時にテキストへ反映する。
        /// </summary>
        private sealed class GradientColorHandler
        {
            /// <summary>
            /// Chooses the gradient stop that ApplyGradientColor writes. 1 and 2 map to
            /// GradientColor1 and GradientColor2, and every other value, not only 3, maps to
            /// GradientColor3.
            /// </summary>
            public int index;

            /// <summary>
            /// Swatch that is recoloured with each live colour.
            /// </summary>
            public Border preview;

            /// <summary>
            /// Gives access to the owning window's currentTextStyle and AutoApplyTextSettings.
            /// </summary>
            public TextDialogController dialogHandler;

            /// <summary>
            /// liveHex is stored exactly as given. For example, index 2 with "#FF0000" sets
            /// GradientColor2 to "#FF0000", recolours the swatch, then reapplies the text settings.
            /// </summary>
            internal void ApplyGradientColor(string liveHex)
            {
                if (index == 1)
                {
                    dialogHandler.mainWindow.currentTextStyle.GradientColor1 = liveHex;
                }
                else if (index == 2)
                {
                    dialogHandler.mainWindow.currentTextStyle.GradientColor2 = liveHex;
                }
                else
                {
                    dialogHandler.mainWindow.currentTextStyle.GradientColor3 = liveHex;
                }

                // The preview swatch and the text are both updated on every live colour, so the
                // text shows the gradient while the picker is still open.
                MainWindow.SetColorPreviewColor(preview, liveHex);
                dialogHandler.mainWindow.AutoApplyTextSettings();
            }
        }

        /// <summary>
        /// 左右ラジオボタンの選択を配置コンボボックスへ反映し、テキスト設定を再同期する。
        /// </summary>
        private sealed class AlignmentContext
        {
            /// <summary>
            /// Value assigned to the alignment combo box's SelectedItem. It must equal one of the
            /// combo box's items for the selection to change.
            /// </summary>
            public string alignment;

            public TextDialogController dialogHandler;

            /// <summary>
            /// The alignment is selected on the combo box only if the dialog is still open. The
            /// text settings are refreshed either way.
            /// </summary>
            internal void SelectAlignment(object sender, RoutedEventArgs _)
            {
                if (dialogHandler.mainWindow.textDialogAlignmentComboBox != null)
                {
                    dialogHandler.mainWindow.textDialogAlignmentComboBox.SelectedItem = alignment;
                }

                dialogHandler.RefreshTextSettings(false);
            }
        }

    /// <summary>
    /// Holds the Skia canvas, font, style and paints for one text item, so each run only needs its
    /// string and position. Every DrawText call uses SKTextAlign.Left, so x is the left edge of the
    /// run and baseline is its text baseline.
    /// </summary>
    private sealed class TextRunRenderer
    {
        /// <summary>
        /// When null, no shadow is drawn. Otherwise the shadow is offset by the style's ShadowX and
        /// ShadowY.
        /// </summary>
        public SKPaint shadowPaint;

        public SKCanvas canvas;

        public TextItemStyle style;

        public SKFont font;

        /// <summary>
        /// When null, no outline is drawn.
        /// </summary>
        public SKPaint outlinePaint;

        public SKPaint fillPaint;

        /// <summary>
        /// Used only to derive the underline offset below the baseline.
        /// </summary>
        public float fontSize;

        /// <summary>
        /// Used only when style.Underline is set.
        /// </summary>
        public SKPaint underlinePaint;



        /// <summary>
        /// Paints back to front in one call: shadow, then outline, then fill, then underline. Each
        /// later layer covers the earlier ones at the same spot.
        /// </summary>
        internal void DrawTextRun(string runText, float x, float baseline, float lineWidth)
        {
            if (shadowPaint != null)
            {
                canvas.DrawText(
                    runText,
                    x + (float)style.ShadowX,
                    baseline + (float)style.ShadowY,
                    SKTextAlign.Left,
                    font,
                    shadowPaint);
            }

            if (outlinePaint != null)
            {
                canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, outlinePaint);
            }

            canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, fillPaint);

            if (style.Underline)
            {
                // The underline sits 6% of the font size below the baseline, at least 1 unit. For
                // example, size 30 gives 1.8 and size 10 gives 0.6, which is raised to 1.0. The
                // line runs from x to x + lineWidth, so its length comes from the caller.
                float underlineY = baseline + Math.Max(1.0f, fontSize * 0.06f);
                canvas.DrawLine(
                    x,
                    underlineY,
                    x + lineWidth,
                    underlineY,
                    underlinePaint);
            }
        }

        /// <summary>
        /// First pass of the split form of DrawTextRun. It draws only the shadow and outline and
        /// ignores the width argument. If every run goes through this pass before any run goes
        /// through DrawFillAndUnderline, no run's shadow or outline can paint over a neighbouring
        /// run's fill.
        /// </summary>
        internal void DrawShadowAndOutline(string runText, float x, float baseline, float _)
        {
            if (shadowPaint != null)
            {
                canvas.DrawText(
                    runText,
                    x + (float)style.ShadowX,
                    baseline + (float)style.ShadowY,
                    SKTextAlign.Left,
                    font,
                    shadowPaint);
            }

            if (outlinePaint != null)
            {
                canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, outlinePaint);
            }
        }

        /// <summary>
        /// Second pass. It draws the fill and, if enabled, the underline, with the same offset
        /// formula as DrawTextRun.
        /// </summary>
        internal void DrawFillAndUnderline(string runText, float x, float baseline, float lineWidth)
        {
            canvas.DrawText(runText, x, baseline, SKTextAlign.Left, font, fillPaint);

            if (style.Underline)
            {
                float underlineY = baseline + Math.Max(1.0f, fontSize * 0.06f);
                canvas.DrawLine(
                    x,
                    underlineY,
                    x + lineWidth,
                    underlineY,
                    underlinePaint);
            }
        }
    }

    /// <summary>
    /// 四角と補助吹き出しTypeBの簡易プレビューを作る。
    /// 色選択直後の現在色、frame上の左右線幅、四角Tailを即時反映する。
    /// </summary>
    private sealed partial class BubbleDialogState
    {
        /// <summary>プレビューのframe線幅TextBox。</summary>
        public TextBox widthBox;

        /// <summary>線幅TextBoxが不正値のときに使う選択型設定のframe線幅値。</summary>
        public double selectedStrokeWidth;

        /// <summary>通常吹き出しの選択カード。外枠色で選択状態を表す。</summary>
        public Dictionary<string, Border> basicCards;

        /// <summary>TypeB(SVG)を選択しているかどうか。</summary>
        public bool selectedIsSvg;

        /// <summary>選択中の通常吹き出し型。</summary>
        public string selectedType;

        /// <summary>TypeBサムネイルの選択カード。外枠色で選択状態を表す。</summary>
        public Dictionary<string, Border> svgCards;

        /// <summary>TypeBプレビューを使う場合のSVGパス。</summary>
        public string selectedSvgPath;

        /// <summary>吹き出しプレビューの親Grid。</summary>
        public Grid previewHost;

        /// <summary>編集中の通常吹き出しinside色。OKで確定、キャンセルで破棄。</summary>
        public string tempBasicFill;

        /// <summary>編集中の通常吹き出しframe色。OKで確定、キャンセルで破棄。</summary>
        public string tempBasicFrame;

        /// <summary>プレビュー下部の吹き出し名/SVGファイル名表示。</summary>
        public TextBlock selectedNameText;

        /// <summary>編集中のTypeB inside色。OKで確定、キャンセルで破棄。</summary>
        public string tempSvgFill;

        /// <summary>編集中のTypeB frame色。OKで確定、キャンセルで破棄。</summary>
        public string tempSvgFrame;

        /// <summary>編集中のTypeB shadow色。OKで確定、キャンセルで破棄。</summary>
        public string tempSvgShadow;

        /// <summary>選択中のTypeBに影(shadow)roleがあるか。</summary>
        public bool selectedSvgHasShadow;

        /// <summary>編集中のTypeB影表示オン/オフ。OKで確定、キャンセルで破棄。</summary>
        public bool tempSvgShadowEnabled;

        /// <summary>OKボタン。TypeB未選択時に無効化する。</summary>
        public Button okButton;

        /// <summary>色プレビューへ現在色を反映する中の再入防止フラグ。</summary>
        public bool syncingControls;

        /// <summary>inside色プレビュー。現在の編集色を表示する。</summary>
        public Border fillPreview;

        /// <summary>frame色プレビュー。現在の編集色を表示する。</summary>
        public Border framePreview;

        /// <summary>shadow色プレビュー。現在の編集色を表示する。</summary>
        public Border shadowPreview;

        /// <summary>TypeBで影表示をオン/オフするチェックボックス。</summary>
        public CheckBox shadowCheck;

        /// <summary>inside色の項目名。TypeBでinside role未保持もしくは未選択時に無効にする。</summary>
        public TextBlock fillLabel;

        /// <summary>TypeBでinside roleを保持しているかどうか。</summary>
        public bool selectedSvgHasInside;

        /// <summary>inside色preview全体の押下ボタン。TypeBでinside role未保持もしくは未選択時に無効にする。</summary>
        public Button fillButton;

        /// <summary>frame色の項目名。TypeBでframe role未保持もしくは未選択時に無効にする。</summary>
        public TextBlock frameLabel;

        /// <summary>TypeBでframe roleを保持しているかどうか。</summary>
        public bool selectedSvgHasFrame;

        /// <summary>frame色preview全体の押下ボタン。TypeBでframe role未保持もしくは未選択時に無効にする。</summary>
        public Button frameButton;

        /// <summary>shadow色の項目名。TypeBで表示オン時かつshadow role保持時だけ有効にする。</summary>
        public TextBlock shadowLabel;

        /// <summary>shadow色preview全体の押下ボタン。TypeBで表示オン時かつshadow role保持時だけ有効にする。</summary>
        public Button shadowButton;

        /// <summary>線幅（dot線）の項目名。TypeB選択時は非表示 or 非アクティブにする。</summary>
        public TextBlock widthLabel;

        /// <summary>線幅（dot線）入力エリア全体。TypeB選択時は非表示 or 非アクティブにする。</summary>
        public Grid widthEditor;

        /// <summary>TypeBサムネイルの並び先。枠がない領域に2段目以降を折り返す。</summary>
        public WrapPanel svgThumbnailPanel;

        /// <summary>
        /// Source of ShowAdvancedColorPicker for the three colour buttons. The other helpers used
        /// here are static members of MainWindow.
        /// </summary>
        public MainWindow Owner;

        public Window dialog;

        public Func<ComboBoxItem, bool> TypeMatchPredicate;



        /// <summary>
        /// 線幅TextBoxの値を数値化する。空欄や不正値のときは選択型設定の線幅を使う。
        /// </summary>
        internal double GetStrokeWidth()
        {
            // Parsing uses the invariant culture with NumberStyles.Float. "3.5" gives 3.5, "0" is
            // raised to 1, and "25" is lowered to 20. "3,5", blank or other text falls back to
            // selectedStrokeWidth, which is clamped to the same 1 to 20 range.
            if (double.TryParse(widthBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                return Math.Clamp(parsed, 1.0, 20.0);
            }

            return Math.Clamp(selectedStrokeWidth, 1.0, 20.0);
        }

        /// <summary>
        /// 四角/補助吹き出しカードとTypeBカードの選択表示を更新する。
        /// 選択中の型を太枠・水色にして、編集ダイアログ内でも選択位置を見失わないようにする。
        /// </summary>
        internal void RefreshCardSelection()
        {
            // Each call creates new brushes for every card, so a card's look depends only on the
            // current selection and never on what it showed before.
            foreach (KeyValuePair<string, Border> item in basicCards)
            {
                string type = item.Key;
                Border card = item.Value;
                // A basic card is highlighted only while the dialog is not in TypeB mode, with an
                // exact, case-sensitive type match. So switching to TypeB clears every basic
                // highlight.
                bool selected = !selectedIsSvg && type == selectedType;

                card.BorderBrush = selected
                    ? new SolidColorBrush(Color.FromRgb(83, 135, 204))
                    : new SolidColorBrush(Color.FromRgb(214, 218, 224));
                card.BorderThickness = new Thickness(selected ? 2 : 1);
                card.Background = selected
                    ? new SolidColorBrush(Color.FromRgb(237, 244, 253))
                    : Brushes.White;
            }

            foreach (KeyValuePair<string, Border> item in svgCards)
            {
                string path = item.Key;
                Border card = item.Value;
                // Card keys are full file paths, compared ignoring case, so a selected path that
                // differs from the enumerated path only in letter case still highlights its card.
                bool selected = selectedIsSvg && string.Equals(path, selectedSvgPath, StringComparison.OrdinalIgnoreCase);

                card.BorderBrush = selected
                    ? new SolidColorBrush(Color.FromRgb(76, 139, 245))
                    : new SolidColorBrush(Color.FromRgb(214, 218, 224));
                card.BorderThickness = new Thickness(selected ? 2 : 1);
                card.Background = selected
                    ? new SolidColorBrush(Color.FromRgb(239, 246, 255))
                    : Brushes.White;
            }
        }

        /// <summary>
        /// Rebuilds the large preview from the current mode and temporary colours. The host is
        /// cleared first, and each of the three branches (basic type, TypeB without a file, TypeB
        /// with a file) adds exactly one child and sets the name label.
        /// </summary>
        internal void RebuildPreview()
        {
            previewHost.Children.Clear();

            if (!selectedIsSvg)
            {
                try
                {
                    string tail = MainWindow.GetFixedBasicBubbleTail(selectedType);
                    // The geometry is built at 230 by 136, the same size as the Path below, with
                    // the type's fixed tail.
                    Geometry geometry = MainWindow.CreateBubbleGeometry(selectedType, tail, 230, 136);
                    System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
                    {
                        Data = geometry,
                        // Built-in shapes already fill the 230 by 136 box, so Fill keeps them and their
                        // frame width at their own scale; SVG template shapes keep their aspect ratio.
                        Stretch = MainWindow.UsesSvgBubbleTemplate(selectedType)
                            ? Stretch.Uniform
                            : Stretch.Fill,
                        Fill = MainWindow.BrushFromHex(tempBasicFill),
                        Stroke = MainWindow.BrushFromHex(tempBasicFrame),
                        StrokeThickness = Math.Min(GetStrokeWidth(), 16),
                        Width = 230,
                        Height = 136,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false
                    };
                    previewHost.Children.Add(path);
                }
                catch
                {
                    previewHost.Children.Add(new TextBlock
                    {
                        Text = "表示不可",
                        Foreground = Brushes.Gray,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }

                selectedNameText.Text = "タイプA：" + MainWindow.GetBubbleTypeLabel(selectedType);
                selectedNameText.ToolTip = null;
                return;
            }

            // A blank or whitespace-only path counts as no selection. UpdateOkButtonState and
            // SyncControls use the same test.
            if (string.IsNullOrWhiteSpace(selectedSvgPath))
            {
                previewHost.Children.Add(new TextBlock
                {
                    Text = "タイプBを選択してください。",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                selectedNameText.Text = "タイプBを選択してください。";
                selectedNameText.ToolTip = null;
                return;
            }

            try
            {
                // The shadow is drawn only when the file has a shadow role and the user has left
                // it enabled. The colours are the temporary ones, so the file on disk is never
                // changed.
                Image image = new Image
                {
                    Source = MainWindow.LoadRecoloredSvgAsBitmapSource(
                        selectedSvgPath,
                        tempSvgFill,
                        tempSvgFrame,
                        tempSvgShadow,
                        selectedSvgHasShadow && tempSvgShadowEnabled,
                        true),
                    Stretch = Stretch.Uniform
                };
                // Fant scaling smooths the rendered bitmap when Uniform stretch shrinks it into
                // the host.
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
                previewHost.Children.Add(image);
            }
            catch
            {
                previewHost.Children.Add(new TextBlock
                {
                    Text = "表示不可",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Reached whether the image loaded or the placeholder was shown. The label shows the
            // file name, and the tooltip shows the full path.
            selectedNameText.Text = System.IO.Path.GetFileName(selectedSvgPath);
            selectedNameText.ToolTip = selectedSvgPath;
        }



        /// <summary>
        /// Disables OK while TypeB is chosen with no file picked.
        /// </summary>
        internal void UpdateOkButtonState()
        {
            // In basic mode OK is always enabled. In TypeB mode it needs a non-blank path; for
            // example, after LoadSvgThumbnails clears the path, OK stays disabled until a
            // thumbnail is clicked.
            okButton.IsEnabled = !selectedIsSvg || !string.IsNullOrWhiteSpace(selectedSvgPath);
        }

        /// <summary>
        /// Central refresh after any state change. Setting shadowCheck.IsChecked raises Checked or
        /// Unchecked, and those handlers return early while syncingControls is true; without the
        /// flag they would call SyncControls again from inside itself.
        /// </summary>
        internal void SyncControls()
        {
            syncingControls = true;
            // The finally block clears the flag even if BrushFromHex or an appearance update
            // throws, so later user clicks on the shadow check box are not ignored.
            try
            {
                if (selectedIsSvg)
                {
                    fillPreview.Background = MainWindow.BrushFromHex(tempSvgFill);
                    framePreview.Background = MainWindow.BrushFromHex(tempSvgFrame);
                    shadowPreview.Background = MainWindow.BrushFromHex(tempSvgShadow);
                    // The box shows the effective state: checked only when the file has a shadow
                    // role and shadow is enabled.
                    shadowCheck.IsChecked = selectedSvgHasShadow && tempSvgShadowEnabled;
                    bool hasSelection = !string.IsNullOrWhiteSpace(selectedSvgPath);
                    MainWindow.SetEnabledAppearance(fillLabel, hasSelection && selectedSvgHasInside);
                    MainWindow.SetEnabledAppearance(fillButton, hasSelection && selectedSvgHasInside);
                    MainWindow.SetEnabledAppearance(frameLabel, hasSelection && selectedSvgHasFrame);
                    MainWindow.SetEnabledAppearance(frameButton, hasSelection && selectedSvgHasFrame);
                    bool showShadowColor = hasSelection && selectedSvgHasShadow;
                    MainWindow.SetEnabledAppearance(shadowCheck, showShadowColor);
                    // Shadow colour editing needs both the role and the enabled flag. For example,
                    // a file with a shadow role but the box unchecked has the check box enabled,
                    // while its colour label and button are disabled.
                    bool showShadowColorEditor = showShadowColor && tempSvgShadowEnabled;
                    MainWindow.SetEnabledAppearance(shadowLabel, showShadowColorEditor);
                    MainWindow.SetEnabledAppearance(shadowButton, showShadowColorEditor);
                    // Width editing is disabled in TypeB mode. The width handlers also check
                    // selectedIsSvg, so a stray click or text change cannot redraw the preview.
                    MainWindow.SetEnabledAppearance(widthLabel, false);
                    MainWindow.SetEnabledAppearance(widthEditor, false);
                }
                else
                {
                    // In basic mode, fill and frame are always editable and every shadow control
                    // is disabled. The shadow swatch still shows the TypeB temporary shadow
                    // colour.
                    fillPreview.Background = MainWindow.BrushFromHex(tempBasicFill);
                    framePreview.Background = MainWindow.BrushFromHex(tempBasicFrame);
                    shadowPreview.Background = MainWindow.BrushFromHex(tempSvgShadow);
                    // This assignment runs under syncingControls, so the Unchecked handler does
                    // not change tempSvgShadowEnabled.
                    shadowCheck.IsChecked = false;
                    MainWindow.SetEnabledAppearance(fillLabel, true);
                    MainWindow.SetEnabledAppearance(fillButton, true);
                    MainWindow.SetEnabledAppearance(frameLabel, true);
                    MainWindow.SetEnabledAppearance(frameButton, true);
                    MainWindow.SetEnabledAppearance(shadowLabel, false);
                    MainWindow.SetEnabledAppearance(shadowButton, false);
                    MainWindow.SetEnabledAppearance(shadowCheck, false);
                    MainWindow.SetEnabledAppearance(widthLabel, true);
                    MainWindow.SetEnabledAppearance(widthEditor, true);
                }
            }
            finally
            {
                syncingControls = false;
            }

            // These run after the flag is cleared, so highlights, OK state and the preview always
            // reflect the values set above.
            RefreshCardSelection();
            UpdateOkButtonState();
            RebuildPreview();
        }

        /// <summary>
        /// 四角/補助吹き出しの型を選択し、色・線幅設定とプレビューを同期する。
        /// </summary>
        internal void SelectBasicType(string type)
        {
            selectedIsSvg = false;
            selectedType = type;
            SyncControls();
        }

        /// <summary>
        /// 四角/補助吹き出しの選択カードを作る。内部にpreviewのPathを置く。
        /// </summary>
        internal Button CreateBasicCard(string label, string type)
        {
            string fixedTail = MainWindow.GetFixedBasicBubbleTail(type);
            // The thumbnail uses a 96 by 62 geometry with Uniform stretch and fixed white and dark
            // colours, so card thumbnails never show the temporary colours.
            Geometry geometry = MainWindow.CreateBubbleGeometry(type, fixedTail, 96, 62);
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Stretch = Stretch.Uniform,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                StrokeThickness = 1.8,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(8, 7, 8, 5),
                IsHitTestVisible = false
            };

            Grid content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border previewSurface = new Border
            {
                Margin = new Thickness(7, 7, 7, 3),
                Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Child = path
            };
            content.Children.Add(previewSurface);

            TextBlock nameText = new TextBlock
            {
                Text = label,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 59, 67)),
                Margin = new Thickness(6, 2, 6, 7)
            };
            Grid.SetRow(nameText, 1);
            content.Children.Add(nameText);

            Border card = new Border
            {
                Width = 132,
                Height = 116,
                CornerRadius = new CornerRadius(7),
                BorderBrush = new SolidColorBrush(Color.FromRgb(214, 218, 224)),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Margin = new Thickness(5),
                Child = content
            };
            // The card, not the button, is stored, because RefreshCardSelection restyles the
            // Border. Reusing a type key replaces the earlier entry, so only the last card made
            // for that type is ever highlighted.
            basicCards[type] = card;

            Button button = new Button
            {
                Width = 130,
                Height = 126,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                Content = card,
                ToolTip = label
            };
            // The lambda captures this card's type, so each button selects its own type.
            button.Click += (_, __) => SelectBasicType(type);
            return button;
        }

        /// <summary>
        /// TypeBのSVGを選択し、inside/frame/shadowの有無と現在色を読み込む。
        /// </summary>
        internal void SelectSvgFile(string path)
        {
            // The mode and path are set before loading, so a file that fails to parse stays
            // selected and OK stays enabled.
            selectedIsSvg = true;
            selectedSvgPath = path;
            try
            {
                // Loading throws on a missing file or invalid XML, which moves control to the
                // catch block.
                XDocument doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
                selectedSvgHasInside = MainWindow.HasSvgRole(doc, "inside");
                selectedSvgHasFrame = MainWindow.HasSvgRole(doc, "frame");
                selectedSvgHasShadow = MainWindow.HasSvgRole(doc, "shadow");
                // A missing role colour falls back to white, black or "#2F80ED", and normalising
                // uses the same fallback. So each temporary colour is always a normalised hex
                // value after a successful load.
                tempSvgFill = MainWindow.NormalizeHexColor(MainWindow.FindSvgRoleColor(doc, "inside", "#FFFFFF"), "#FFFFFF");
                tempSvgFrame = MainWindow.NormalizeHexColor(MainWindow.FindSvgRoleColor(doc, "frame", "#000000"), "#000000");
                tempSvgShadow = MainWindow.NormalizeHexColor(MainWindow.FindSvgRoleColor(doc, "shadow", "#2F80ED"), "#2F80ED");
                // A newly selected file starts with its shadow shown only if it has a shadow role.
                tempSvgShadowEnabled = selectedSvgHasShadow;
            }
            catch
            {
                // On failure all role flags turn off, so SyncControls disables the fill, frame and
                // shadow controls. The temporary colours keep whatever the previous selection left
                // in them.
                selectedSvgHasInside = false;
                selectedSvgHasFrame = false;
                selectedSvgHasShadow = false;
                tempSvgShadowEnabled = false;
            }

            SyncControls();
        }

        /// <summary>
        /// 平常吹き出しフォルダからSVGサムネイルを並べる。
        /// </summary>
        internal int LoadSvgThumbnails(string folder)
        {
            // Clears the panel, the card map and the TypeB selection before listing. The mode flag
            // and temporary colours are not reset here.
            svgThumbnailPanel.Children.Clear();
            svgCards.Clear();
            selectedSvgPath = null;
            selectedSvgHasInside = false;
            selectedSvgHasFrame = false;
            selectedSvgHasShadow = false;
            tempSvgShadowEnabled = false;

            // A blank or missing folder shows a message instead of cards and returns 0.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                svgThumbnailPanel.Children.Add(new TextBlock
                {
                    Text = "タイプBの素材が見つかりません。",
                    Foreground = new SolidColorBrush(Color.FromRgb(110, 114, 122)),
                    Margin = new Thickness(8)
                });
                return 0;
            }

            // Only .svg files directly in the folder are listed, ordered by file name in the
            // current culture, ignoring case. For example, "b.svg" and "A.svg" are listed as A,
            // then b.
            string[] files = Directory.EnumerateFiles(folder, "*.svg", SearchOption.TopDirectoryOnly)
                .OrderBy(x => System.IO.Path.GetFileName(x), StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            if (files.Length == 0)
            {
                svgThumbnailPanel.Children.Add(new TextBlock
                {
                    Text = "タイプBの素材がありません。",
                    Foreground = new SolidColorBrush(Color.FromRgb(110, 114, 122)),
                    Margin = new Thickness(8)
                });
                return 0;
            }

            foreach (string file in files)
            {
                Border card = new Border
                {
                    Width = 132,
                    Height = 116,
                    Margin = new Thickness(5),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(214, 218, 224)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Cursor = Cursors.Hand
                };
                // Keyed by full path, the same key SelectSvgFile receives and RefreshCardSelection
                // compares.
                svgCards[file] = card;

                Grid content = new Grid();
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Border previewSurface = new Border
                {
                    Margin = new Thickness(7, 7, 7, 3),
                    Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true
                };

                // A file whose thumbnail fails to render still gets a clickable card with a
                // placeholder, and the loop goes on to the next file.
                try
                {
                    Image previewImage = new Image
                    {
                        Source = MainWindow.LoadSvgThumbnailAsBitmapSource(file),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(5)
                    };
                    RenderOptions.SetBitmapScalingMode(previewImage, BitmapScalingMode.Fant);
                    previewSurface.Child = previewImage;
                }
                catch
                {
                    previewSurface.Child = new TextBlock
                    {
                        Text = "表示不可",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Gray
                    };
                }

                content.Children.Add(previewSurface);

                TextBlock fileName = new TextBlock
                {
                    Text = System.IO.Path.GetFileNameWithoutExtension(file),
                    FontSize = 11,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(6, 2, 6, 7),
                    ToolTip = System.IO.Path.GetFileName(file)
                };
                Grid.SetRow(fileName, 1);
                content.Children.Add(fileName);

                card.Child = content;
                // Selection happens when the left mouse button is released on the Border itself;
                // these cards are not Buttons.
                card.MouseLeftButtonUp += (_, __) => SelectSvgFile(file);
                svgThumbnailPanel.Children.Add(card);
            }

            // The count includes files whose thumbnails failed to render.
            return files.Length;
        }

        /// <summary>
        /// 線幅TextBoxを1ずつ増減する。数値欄の右へ縦並びした小型スピナーから使用する。
        /// </summary>
        internal void AdjustStrokeWidth(double step)
        {
            // The step is added to the current effective width and the result is clamped again.
            // For example, unparsable text with selectedStrokeWidth 4 and step 1 gives 5, and
            // "19.5" plus 1 gives 20.
            double size = Math.Clamp(GetStrokeWidth() + step, 1.0, 20.0);

            // The width is formatted with up to two decimals in the invariant form, so
            // GetStrokeWidth can parse it back. Setting Text raises TextChanged, which redraws
            // the preview.
            widthBox.Text = size.ToString("0.##", CultureInfo.InvariantCulture);
            // The caret moves to the end so typing after a spinner click continues after the
            // number.
            widthBox.CaretIndex = widthBox.Text.Length;
        }

        internal void OnWidthIncreaseClick(object _, RoutedEventArgs __)
        {
            if (!selectedIsSvg)
            {
                AdjustStrokeWidth(1);
            }
        }

        internal void OnWidthDecreaseClick(object _, RoutedEventArgs __)
        {
            if (!selectedIsSvg)
            {
                AdjustStrokeWidth(-1);
            }
        }

        /// <summary>
        /// Only basic mode redraws, because a TypeB preview does not use the stroke width.
        /// </summary>
        internal void OnWidthTextChanged(object _, System.Windows.Controls.TextChangedEventArgs __)
        {
            if (!selectedIsSvg)
            {
                RebuildPreview();
            }
        }

        /// <summary>
        /// 四角/補助吹き出しの編集色ボタンでinside色を1枚の色カードから選ぶ。
        /// </summary>
        internal void OnFillColorClick(object _, RoutedEventArgs __)
        {
            // Returns early when the button is disabled, which SyncControls sets for a TypeB file
            // without an inside role.
            if (!fillButton.IsEnabled)
            {
                return;
            }

            // The picker starts from the active mode's temporary colour, so basic and TypeB fill
            // colours are edited separately.
            string currentColor = selectedIsSvg ? tempSvgFill : tempBasicFill;
            string chosen = Owner.ShowAdvancedColorPicker(currentColor);
            // A null result from the picker leaves the temporary colour unchanged and skips the
            // resync.
            if (chosen == null)
            {
                return;
            }

            if (selectedIsSvg)
            {
                tempSvgFill = chosen;
            }
            else
            {
                tempBasicFill = chosen;
            }

            SyncControls();
        }

        /// <summary>
        /// 四角/補助吹き出しの編集色ボタンでframe色を1枚の色カードから選ぶ。
        /// </summary>
        internal void OnFrameColorClick(object _, RoutedEventArgs __)
        {
            if (!frameButton.IsEnabled)
            {
                return;
            }

            // Same flow as the fill button, applied to the active mode's frame colour.
            string currentColor = selectedIsSvg ? tempSvgFrame : tempBasicFrame;
            string chosen = Owner.ShowAdvancedColorPicker(currentColor);
            if (chosen == null)
            {
                return;
            }

            if (selectedIsSvg)
            {
                tempSvgFrame = chosen;
            }
            else
            {
                tempBasicFrame = chosen;
            }

            SyncControls();
        }

        /// <summary>
        /// 補助吹き出しTypeBの編集時だけ、shadow色のプレビューをクリックして1枚の色カードから選ぶ。
        /// shadow色は同一SVG内の影部分を対象にし、保存済みファイルへ直接書き込まない。
        /// </summary>
        internal void OnShadowColorClick(object _, RoutedEventArgs __)
        {
            // Also checks the mode, because in basic mode the shadow colour is not editable even
            // though the basic branch still shows the shadow swatch.
            if (!shadowButton.IsEnabled || !selectedIsSvg)
            {
                return;
            }

            string chosen = Owner.ShowAdvancedColorPicker(tempSvgShadow);
            if (chosen == null)
            {
                return;
            }

            tempSvgShadow = chosen;
            SyncControls();
        }

        /// <summary>
        /// 補助吹き出しTypeBで影表示をオンにしたとき、影部分の色プレビューと選択を表示する。
        /// </summary>
        internal void OnShadowChecked(object _, RoutedEventArgs __)
        {
            // Ignores the Checked event raised by SyncControls' own IsChecked assignment, and
            // ignores any event in basic mode.
            if (syncingControls || !selectedIsSvg)
            {
                return;
            }

            tempSvgShadowEnabled = true;
            SyncControls();
        }

        /// <summary>
        /// 補助吹き出しTypeBで影表示をオフにしたとき、影部分の色プレビューを表示しない。
        /// </summary>
        internal void OnShadowUnchecked(object _, RoutedEventArgs __)
        {
            // Same guard as OnShadowChecked. Turning the flag off disables the shadow colour label
            // and button and removes the shadow from the preview.
            if (syncingControls || !selectedIsSvg)
            {
                return;
            }

            tempSvgShadowEnabled = false;
            SyncControls();
        }
    }
    }

}
