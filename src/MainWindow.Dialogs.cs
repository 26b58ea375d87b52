/*
 * Holds the state objects and event handlers behind the window's modal dialogs: picking a file
 * from a folder, recolouring an SVG, adding margins, resizing and choosing a colour. Each class
 * keeps the controls and values its dialog needs, and its methods run as that dialog's event
 * handlers. Accepted input is either copied into result fields with an accepted flag or acted on
 * at once, and then the dialog closes. The syncing, suppress and updatingHex flags are raised
 * while code writes into text boxes itself. The SVG editor draws a quick preview on the UI thread
 * and runs the full render on a background task keyed by the colours, so the OK button can reuse a
 * render already under way.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        private sealed partial class FolderDialogHandlers
        {
            /// <summary>
            /// Reloads the current folder and shows a success message that clears itself after
            /// three seconds. Each click takes a new version number, and the message is cleared
            /// only if no later click has happened. For example, clicks at 0 s and 2 s take
            /// versions 1 and 2. At 3 s the first wait ends, sees 2 ≠ 1 and leaves the text. At 5 s
            /// the second wait clears it.
            /// </summary>
            internal async void OnReloadClicked(object sender, RoutedEventArgs e)
            {
                if (string.IsNullOrWhiteSpace(currentFolder))
                    return;

                reloadFeedbackVersion++;
                int feedbackVersion = reloadFeedbackVersion;
                // LoadFolder's return value is the item count shown in the message.
                int count = LoadFolder(currentFolder);
                reloadStatusText.Text = $"✓ 再読み込みしました（{count}件）";
                await Task.Delay(3000);
                if (feedbackVersion == reloadFeedbackVersion)
                    reloadStatusText.Text = "";
            }

            internal void ConfirmSelection(object sender, RoutedEventArgs e)
            {
                // With nothing selected the click does nothing and the dialog stays open.
                if (string.IsNullOrWhiteSpace(selectedPath))
                    return;

                dialog.DialogResult = true;
                dialog.Close();
            }

            internal void CancelSelection(object sender, RoutedEventArgs e)
            {
                dialog.DialogResult = false;
                dialog.Close();
            }
        }

        /// <summary>
        /// One instance is bound to each card, so its handlers know which file and Border were
        /// clicked and can hand them to the shared folder handlers.
        /// </summary>
        private sealed class CardClickHandlers
        {
            public string file;
            public Border card;
            public FolderDialogHandlers folderHandlers;

            internal void SelectCard(object sender, MouseButtonEventArgs e)
            {
                folderHandlers.SelectCard(card, file);
            }

            internal void OnCardDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // MouseDown fires on every click, so only the second click of a double click
                // commits. The card is selected first so that it becomes the selection before the
                // dialog closes with a true result.
                if (e.ClickCount != 2)
                    return;

                folderHandlers.SelectCard(card, file);
                folderHandlers.dialog.DialogResult = true;
                folderHandlers.dialog.Close();
            }
        }

        /// <summary>
        /// State for the SVG recolour dialog. pendingFinalRenderTask is the latest full-quality
        /// background render, and pendingFinalRenderKey holds the colour key it was started for.
        /// Together they let the OK handler reuse that render when the colours have not changed
        /// since.
        /// </summary>
        private sealed class SvgColorEditorState
        {
            public string svgPath;
            public MainWindow owner;
            public bool hasShadow;
            public CheckBox shadowEnabledCheckBox;
            public TextBlock shadowLabel;
            public TextBox shadowBox;
            public Border shadowPreview;
            public Task<BitmapSource> pendingFinalRenderTask;
            public string pendingFinalRenderKey;
            public TextBox fillBox;
            public TextBox frameBox;
            public Border fillPreview;
            public Border framePreview;
            public Image previewImage;
            public Window dialog;
            public Button okButton;
            public KeyEventHandler keyDownHandler;
            public KeyboardFocusChangedEventHandler focusChangedHandler;

            internal bool IsShadowChecked()
            {
                // The shadow counts as on only when the SVG has a shadow and the box is checked. A
                // null (indeterminate) IsChecked counts as unchecked.
                return hasShadow && shadowEnabledCheckBox.IsChecked.GetValueOrDefault();
            }

            internal void UpdateShadowControls()
            {
                bool enabled = IsShadowChecked();
                shadowLabel.IsEnabled = enabled;
                shadowBox.IsEnabled = enabled;
                shadowPreview.IsEnabled = enabled;
                shadowPreview.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
                shadowPreview.ToolTip = enabled ? "クリックして色を選択" : null;
                // Controls are dimmed to 0.62 when the SVG has a shadow that is switched off, and
                // to 0.36 when it has none at all. In the second case the checkbox itself also
                // drops to 0.4.
                double disabledOpacity = hasShadow ? 0.62 : 0.36;
                shadowLabel.Opacity = enabled ? 1.0 : disabledOpacity;
                shadowBox.Opacity = enabled ? 1.0 : disabledOpacity;
                shadowPreview.Opacity = enabled ? 1.0 : disabledOpacity;
                shadowEnabledCheckBox.Opacity = hasShadow ? 1.0 : 0.4;
                shadowBox.Background = enabled
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(238, 240, 243));
            }

            internal void QueueFinalRender(string fill, string frame, string shadow, bool shadowEnabled)
            {
                // The key joins the normalised colours and the shadow flag, for example
                // "#FF0000|#000000|#2F80ED|1". If a render for the same key is already queued,
                // nothing new starts, so repeated refreshes (Enter followed by focus loss) run one
                // background render.
                string key = string.Join("|", fill, frame, shadow, shadowEnabled ? "1" : "0");
                if (pendingFinalRenderTask != null && string.Equals(pendingFinalRenderKey, key, StringComparison.Ordinal))
                    return;

                pendingFinalRenderKey = key;
                // A new key replaces the stored task. Only the newest task is checked by the OK
                // handler. The final argument false asks for the final render, while the on-screen
                // preview passes true.
                pendingFinalRenderTask = Task.Run(() => LoadRecoloredSvgAsBitmapSource(svgPath, fill, frame, shadow, shadowEnabled, false));
            }

            internal void RefreshPreview(bool queueFinalRender = true)
            {
                // Each box falls back to its own default colour. The normalised values are written
                // back into the boxes, so the text always shows exactly what the preview was drawn
                // with.
                string fill = NormalizeHexColor(fillBox.Text, "#FFFFFF");
                string frame = NormalizeHexColor(frameBox.Text, "#000000");
                string shadow = NormalizeHexColor(shadowBox.Text, "#2F80ED");
                bool shadowEnabled = IsShadowChecked();
                fillBox.Text = fill;
                frameBox.Text = frame;
                shadowBox.Text = shadow;
                SetColorPreviewColor(fillPreview, fill);
                SetColorPreviewColor(framePreview, frame);
                SetColorPreviewColor(shadowPreview, shadow);
                UpdateShadowControls();
                // The preview render runs on the UI thread; an exception here propagates to the
                // caller: the dialog's opening, or TryRefreshPreview, which shows a message box.
                previewImage.Source = LoadRecoloredSvgAsBitmapSource(svgPath, fill, frame, shadow, shadowEnabled, true);
                // Callers pass false for live picker updates and picker cancels, so dragging in
                // the picker redraws the preview without starting a background render at every
                // step.
                if (queueFinalRender)
                    QueueFinalRender(fill, frame, shadow, shadowEnabled);
            }

            internal void OpenColorPicker(TextBox box, Border preview, string fallback)
            {
                // Disabled boxes, such as the shadow box while the shadow is unchecked, ignore
                // swatch clicks.
                if (!box.IsEnabled)
                    return;

                // The starting colour is kept so a cancelled picker can restore it. Meanwhile the
                // live handler pushes every intermediate colour into the box, the swatch and the
                // preview.
                string originalHex = NormalizeHexColor(box.Text, fallback);
                var liveHandler = new ColorPickerLiveHandler { box = box, preview = preview, svgDialog = this };
                string pickedHex = owner.ShowAdvancedColorPicker(originalHex, liveHandler.ApplyLiveColor);
                // A blank result means the picker was cancelled. The box returns to the starting
                // colour and the preview is redrawn without queuing a final render.
                if (string.IsNullOrWhiteSpace(pickedHex))
                {
                    box.Text = originalHex;
                    SetColorPreviewColor(preview, originalHex);
                    TryRefreshPreview(false);
                    return;
                }

                box.Text = pickedHex;
                SetColorPreviewColor(preview, pickedHex);
                // Only a confirmed pick queues the final render for the new colours.
                TryRefreshPreview(true);
            }

            internal void OnFillSwatchClick(object sender, MouseButtonEventArgs e)
            {
                OpenColorPicker(fillBox, fillPreview, "#FFFFFF");
            }

            internal void OnFrameSwatchClick(object sender, MouseButtonEventArgs e)
            {
                OpenColorPicker(frameBox, framePreview, "#000000");
            }

            internal void OnShadowSwatchClick(object sender, MouseButtonEventArgs e)
            {
                OpenColorPicker(shadowBox, shadowPreview, "#2F80ED");
            }

            /// <summary>
            /// Every event handler refreshes through here, so a failed render is shown in a message
            /// box on the dialog instead of escaping from the handler.
            /// </summary>
            internal void TryRefreshPreview(bool queueFinalRender = true)
            {
                try
                {
                    RefreshPreview(queueFinalRender);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dialog, "SVGの色変更プレビューを作成できませんでした。\n\n" + ex.Message, "SVG色変更エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
            {
                // Enter applies the typed colour at once. Marking the key handled keeps it from
                // routing on to other handlers.
                if (e.Key == Key.Enter)
                {
                    TryRefreshPreview();
                    e.Handled = true;
                }
            }

            internal void OnPreviewFocusLost(object sender, KeyboardFocusChangedEventArgs e)
            {
                TryRefreshPreview();
            }

            internal void OnInputChanged(object sender, RoutedEventArgs e)
            {
                TryRefreshPreview();
            }

            internal void OnOptionChanged(object sender, RoutedEventArgs e)
            {
                TryRefreshPreview();
            }

            /// <summary>
            /// Snapshots the colours into a FinalRenderContext before awaiting, so the added bitmap
            /// and its metadata match even if the boxes change meanwhile. The OK button stays
            /// disabled during the render to block a second click.
            /// </summary>
            internal async void AddSvgAsync(object sender, RoutedEventArgs e)
            {
                // The button's original caption is kept so it can be restored if adding fails.
                string originalContent = okButton.Content?.ToString() ?? "OK";
                try
                {
                    var render = new FinalRenderContext { svgDialog = this };
                    okButton.IsEnabled = false;
                    okButton.Content = "追加中...";
                    render.fill = NormalizeHexColor(fillBox.Text, "#FFFFFF");
                    render.frame = NormalizeHexColor(frameBox.Text, "#000000");
                    render.shadow = NormalizeHexColor(shadowBox.Text, "#2F80ED");
                    render.shadowEnabled = IsShadowChecked();
                    string key = string.Join("|", render.fill, render.frame, render.shadow, render.shadowEnabled ? "1" : "0");

                    Task<BitmapSource> renderTask;
                    // Reuses the background render queued by the last refresh when its key matches
                    // the current colours. Otherwise it starts a fresh one and stores it under the
                    // new key. If the reused task has faulted, the await below throws into the
                    // catch.
                    if (pendingFinalRenderTask != null && string.Equals(pendingFinalRenderKey, key, StringComparison.Ordinal))
                    {
                        renderTask = pendingFinalRenderTask;
                    }
                    else
                    {
                        pendingFinalRenderKey = key;
                        pendingFinalRenderTask = Task.Run<BitmapSource>(render.RenderSvg);
                        renderTask = pendingFinalRenderTask;
                    }

                    BitmapSource bitmap = await renderTask;
                    // The returned object may be null. The SVG path and the colours used are
                    // attached only when an object was actually created.
                    Grid imageObject = owner.AddBitmapAsImageObject(bitmap, "SVG素材を追加しました：" + System.IO.Path.GetFileName(svgPath), true, false);
                    if (imageObject != null)
                        SetSvgMaterialMetadata(imageObject, svgPath, render.fill, render.frame, render.shadow, render.shadowEnabled);

                    // The dialog closes only after the image object has been added.
                    dialog.DialogResult = true;
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    // On failure the button is restored and the dialog stays open so the user can
                    // retry; the failed render is dropped so a retry renders again.
                    pendingFinalRenderTask = null;
                    okButton.IsEnabled = true;
                    okButton.Content = originalContent;
                    MessageBox.Show(dialog, "SVG素材を追加できませんでした。\n\n" + ex.Message, "SVG追加エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            internal void CloseDialog(object sender, RoutedEventArgs e)
            {
                dialog.Close();
            }
        }

        /// <summary>
        /// Callback handed to the colour picker. Every colour the user passes through is written
        /// into the box and swatch, and the preview is redrawn without queuing a final render.
        /// </summary>
        private sealed class ColorPickerLiveHandler
        {
            public TextBox box;
            public Border preview;
            public SvgColorEditorState svgDialog;

            internal void ApplyLiveColor(string liveHex)
            {
                box.Text = liveHex;
                SetColorPreviewColor(preview, liveHex);
                svgDialog.TryRefreshPreview(false);
            }
        }

        /// <summary>
        /// Holds a fixed copy of the colours for one final render, so the background task reads
        /// these values rather than the live text boxes.
        /// </summary>
        private sealed class FinalRenderContext
        {
            public string fill;
            public string frame;
            public string shadow;
            public bool shadowEnabled;
            public SvgColorEditorState svgDialog;

            internal BitmapSource RenderSvg()
            {
                return LoadRecoloredSvgAsBitmapSource(svgDialog.svgPath, fill, frame, shadow, shadowEnabled, false);
            }
        }

        private sealed class FolderPathChecker
        {
            public string fullFolder;

            /// <summary>
            /// Resolves the path to its full form and tests, ignoring case, whether it begins with
            /// fullFolder. This works only when fullFolder is also in full form. A path that makes
            /// GetFullPath throw is treated as outside.
            /// </summary>
            internal bool IsInsideFolder(string path)
            {
                try
                {
                    return System.IO.Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// State for the margin dialog. The result fields are filled only by a successful Accept,
        /// and accepted tells the caller whether to apply them.
        /// </summary>
        private sealed class MarginDialog
        {
            public Grid fields;
            public TextBox topBox;
            public TextBox rightBox;
            public TextBox bottomBox;
            public TextBox leftBox;
            public TextBlock resultSizeText;
            public RadioButton innerRadio;
            public int currentWidth;
            public int currentHeight;
            public bool syncing;
            public CheckBox sameForAllSides;
            public Border colorSwatch;
            public Color selectedColor;
            public MainWindow owner;
            public Window dialog;
            public bool hasCanvasObjects;
            public bool resultInnerMargin;
            public int resultTop;
            public int resultRight;
            public int resultBottom;
            public int resultLeft;
            public bool accepted;

            /// <summary>
            /// Places a label, the box and a "px" unit in three neighbouring columns starting at
            /// labelColumn. For example, labelColumn 0 uses columns 0–2 and labelColumn 3 uses
            /// columns 3–5. Row 0 gets a 10 px bottom gap to separate it from the next row.
            /// </summary>
            internal void AddLabeledRow(string labelText, TextBox box, int row, int labelColumn)
            {
                double rowSpacing = row == 0 ? 10 : 0;

                var label = new TextBlock
                {
                    Text = labelText,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 6, rowSpacing)
                };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, labelColumn);
                fields.Children.Add(label);

                box.Margin = new Thickness(0, 0, 0, rowSpacing);
                Grid.SetRow(box, row);
                Grid.SetColumn(box, labelColumn + 1);
                fields.Children.Add(box);

                var unit = new TextBlock
                {
                    Text = "px",
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(90, 95, 104)),
                    Margin = new Thickness(6, 0, 0, rowSpacing)
                };
                Grid.SetRow(unit, row);
                Grid.SetColumn(unit, labelColumn + 2);
                fields.Children.Add(unit);
            }

            /// <summary>
            /// Any box that does not hold a non-negative integer shows a dash. The sums use long so
            /// that large margins cannot overflow int before the range check.
            /// </summary>
            internal void UpdateResultSize()
            {
                if (!TryParseNonNegativeInt(topBox, out int top) || !TryParseNonNegativeInt(rightBox, out int right)
                    || !TryParseNonNegativeInt(bottomBox, out int bottom) || !TryParseNonNegativeInt(leftBox, out int left))
                {
                    resultSizeText.Text = "変更後サイズ：－";
                    return;
                }

                // An inner margin keeps the image size and only checks that some area is left. For
                // example, at 100 × 80, left 30 and right 30 leave a width of 40, which is fine.
                // Left 60 and right 40 leave 0, which shows the warning.
                if (innerRadio.IsChecked.GetValueOrDefault())
                {
                    long innerWidth = (long)currentWidth - left - right;
                    long innerHeight = (long)currentHeight - top - bottom;
                    resultSizeText.Text = innerWidth > 0 && innerHeight > 0
                        ? $"変更後サイズ：{currentWidth} × {currentHeight} px（サイズ維持）"
                        : "内側余白が画像サイズを超えています";
                    return;
                }

                // An outer margin grows the image. For example, 100 × 80 with 10 on every side
                // becomes 120 × 100.
                long newWidth = (long)currentWidth + left + right;
                long newHeight = (long)currentHeight + top + bottom;
                resultSizeText.Text = newWidth <= int.MaxValue && newHeight <= int.MaxValue
                    ? $"変更後サイズ：{newWidth} × {newHeight} px"
                    : "変更後サイズ：大きすぎます";
            }

            internal void OnMarginTextChanged(object sender, TextChangedEventArgs e)
            {
                // Writing into the other boxes raises their own TextChanged events. The flag makes
                // those nested calls return at once, so the copy does not recurse and the size is
                // recomputed a single time.
                if (syncing)
                    return;

                if (sameForAllSides.IsChecked.GetValueOrDefault() && sender is TextBox source)
                {
                    syncing = true;
                    string text = source.Text;
                    topBox.Text = text;
                    rightBox.Text = text;
                    bottomBox.Text = text;
                    leftBox.Text = text;
                    syncing = false;
                }

                UpdateResultSize();
            }

            /// <summary>
            /// When the same-for-all option is switched on, the top value is copied to the other
            /// three sides.
            /// </summary>
            internal void OnSameForAllSidesChecked(object sender, RoutedEventArgs e)
            {
                if (syncing)
                    return;

                syncing = true;
                string text = topBox.Text;
                rightBox.Text = text;
                bottomBox.Text = text;
                leftBox.Text = text;
                syncing = false;
                UpdateResultSize();
            }

            internal void OnInnerRadioChecked(object sender, RoutedEventArgs e)
            {
                UpdateResultSize();
            }

            internal void OnOuterRadioChecked(object sender, RoutedEventArgs e)
            {
                UpdateResultSize();
            }

            internal void UpdateColorSwatch()
            {
                colorSwatch.Background = new SolidColorBrush(selectedColor);
            }

            internal void PickSwatchColor(object sender, RoutedEventArgs e)
            {
                // No live callback is passed, so the swatch changes only on confirm. A blank
                // result means the picker was cancelled.
                string pickedHex = owner.ShowAdvancedColorPicker(ColorToRgbHex(selectedColor), null);
                if (string.IsNullOrWhiteSpace(pickedHex))
                    return;

                try
                {
                    // Alpha is dropped and only RGB is kept. A string that does not parse is
                    // ignored, so the previous colour stays.
                    var color = (Color)ColorConverter.ConvertFromString(pickedHex);
                    selectedColor = Color.FromRgb(color.R, color.G, color.B);
                    UpdateColorSwatch();
                }
                catch
                {
                }
            }

            internal void Accept(object sender, RoutedEventArgs e)
            {
                // Input is validated again here rather than relying on the size text, because the
                // boxes can be in any state when OK is clicked.
                if (!TryParseNonNegativeInt(topBox, out int top) || !TryParseNonNegativeInt(rightBox, out int right)
                    || !TryParseNonNegativeInt(bottomBox, out int bottom) || !TryParseNonNegativeInt(leftBox, out int left))
                {
                    MessageBox.Show(dialog, "余白には 0 以上の整数を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                bool inner = innerRadio.IsChecked.GetValueOrDefault();
                if (inner)
                {
                    // Inner margins are refused while the canvas holds objects.
                    if (hasCanvasObjects)
                    {
                        MessageBox.Show(dialog, "内側余白を使用する前に、右側の「画像とオブジェクトを統合」で\n画像とオブジェクトを1枚に統合してください。", "余白", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    long innerWidth = (long)currentWidth - left - right;
                    long innerHeight = (long)currentHeight - top - bottom;
                    if (innerWidth <= 0 || innerHeight <= 0)
                    {
                        MessageBox.Show(dialog, "内側余白が画像サイズを超えています。\n上下・左右の余白を小さくしてください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                {
                    long newWidth = (long)currentWidth + left + right;
                    long newHeight = (long)currentHeight + top + bottom;
                    if (newWidth <= 0 || newHeight <= 0 || newWidth > int.MaxValue || newHeight > int.MaxValue)
                    {
                        MessageBox.Show(dialog, "変更後の画像サイズが大きすぎます。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // The results are written only after every check has passed, and accepted is set
                // before Close so the caller sees it once the dialog returns.
                resultInnerMargin = inner;
                resultTop = top;
                resultRight = right;
                resultBottom = bottom;
                resultLeft = left;
                accepted = true;
                dialog.Close();
            }

            internal void Cancel(object sender, RoutedEventArgs e)
            {
                dialog.Close();
            }
        }

        /// <summary>
        /// State for the resize dialog. From the sync formulas, ratio is width divided by height,
        /// and results are filled only by a successful Accept.
        /// </summary>
        private sealed class ResizeDialog
        {
            public bool suppress;
            public CheckBox keepAspect;
            public TextBox widthBox;
            public TextBox heightBox;
            public double ratio;
            public Window dialog;
            public int resultWidth;
            public int resultHeight;
            public bool accepted;

            internal void SyncHeightFromWidth()
            {
                if (suppress || !keepAspect.IsChecked.GetValueOrDefault())
                    return;

                // NumberStyles.Integer rejects decimals, so text such as "12.5" leaves the height
                // unchanged. The suppress flag stops the height write from syncing the width back
                // again. Without it, rounding would overwrite what the user typed: with ratio 1.5,
                // typing 301 gives height round(200.67) = 201, which would give width round(301.5)
                // = 302.
                if (double.TryParse(widthBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out double width))
                {
                    suppress = true;
                    // Dividing by at least 0.0001 avoids division by zero, and the result is kept
                    // at 1 or more. For example, ratio 1.5 and width 300 give height 200.
                    heightBox.Text = Math.Max(1, (int)Math.Round(width / Math.Max(0.0001, ratio))).ToString(CultureInfo.InvariantCulture);
                    suppress = false;
                }
            }

            internal void SyncWidthFromHeight()
            {
                if (suppress || !keepAspect.IsChecked.GetValueOrDefault())
                    return;

                if (double.TryParse(heightBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out double height))
                {
                    suppress = true;
                    // For example, ratio 1.5 and height 200 give width 300. The result is kept at
                    // 1 or more.
                    widthBox.Text = Math.Max(1, (int)Math.Round(height * ratio)).ToString(CultureInfo.InvariantCulture);
                    suppress = false;
                }
            }

            internal void OnWidthTextChanged(object sender, TextChangedEventArgs e)
            {
                SyncHeightFromWidth();
            }

            internal void OnHeightTextChanged(object sender, TextChangedEventArgs e)
            {
                SyncWidthFromHeight();
            }

            internal void Accept(object sender, RoutedEventArgs e)
            {
                // Both values must be whole numbers in invariant format, with 1 or more on each
                // side.
                if (!int.TryParse(widthBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int width)
                    || !int.TryParse(heightBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int height)
                    || width <= 0 || height <= 0)
                {
                    MessageBox.Show(dialog, "幅と高さには 1 以上の数値を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                resultWidth = width;
                resultHeight = height;
                accepted = true;
                dialog.Close();
            }

            internal void Cancel(object sender, RoutedEventArgs e)
            {
                dialog.Close();
            }
        }

        private sealed partial class ColorPickerContext
        {
            /// <summary>
            /// Colour picker state. The colour is held both as selected (RGB) and as currentHue
            /// (0–360) with currentSaturation and currentValue (0–1). Each update path keeps the
            /// two forms and all the markers in step.
            /// </summary>
            public MainWindow owner;
            public Rectangle hueBase;
            public double currentHue;
            public Canvas svCanvas;
            public double currentSaturation;
            public double currentValue;
            public Ellipse svMarkerOuter;
            public Ellipse svMarker;
            public Grid hueArea;
            public Ellipse hueMarker;
            public Color selected;
            public Border previewCircleHost;
            public bool updatingHex;
            public TextBox hexBox;
            public Action<string> livePreview;
            public Window dialog;
            public bool accepted;
            public Rectangle whiteOverlay;
            public Rectangle blackOverlay;

            internal bool IsOtherWindowActive(Window window)
            {
                // True for an active window other than the main window.
                return window.IsActive && window != owner;
            }

            internal void UpdateHueBase()
            {
                hueBase.Fill = new SolidColorBrush(HsvToRgb(currentHue, 1.0, 1.0));
            }

            internal void UpdateSvMarkers()
            {
                // The size is floored at 1 so the markers get positions even before layout.
                // Saturation runs left to right, and value runs from 1 at the top to 0 at the
                // bottom. For example, a 200 × 150 canvas with S 0.5 and V 0.8 puts the centre at
                // (100, 30). Subtracting half of each ellipse's size centres it on that point.
                double width = Math.Max(1.0, svCanvas.ActualWidth);
                double height = Math.Max(1.0, svCanvas.ActualHeight);
                double x = currentSaturation * width;
                double y = (1.0 - currentValue) * height;
                Canvas.SetLeft(svMarkerOuter, x - svMarkerOuter.Width / 2.0);
                Canvas.SetTop(svMarkerOuter, y - svMarkerOuter.Height / 2.0);
                Canvas.SetLeft(svMarker, x - svMarker.Width / 2.0);
                Canvas.SetTop(svMarker, y - svMarker.Height / 2.0);
            }

            internal void UpdateHueMarker()
            {
                // The hue track is shortened by 14 so the marker stays inside the area at hue
                // 360.
                double trackWidth = Math.Max(1.0, hueArea.ActualWidth - 14);
                // For example, a hue area 214 wide gives a track of 200, and hue 180 puts the
                // marker's left edge at 100.
                double left = Math.Clamp(currentHue / 360.0, 0.0, 1.0) * trackWidth;
                Canvas.SetLeft(hueMarker, left);
            }

            internal void SyncFromSelected(bool updateHexText)
            {
                // Hue, saturation and value are derived from the RGB colour, then the preview, hue
                // base and markers are redrawn to match.
                RgbToHsv(selected, out currentHue, out currentSaturation, out currentValue);
                previewCircleHost.Background = new SolidColorBrush(selected);
                UpdateHueBase();
                UpdateSvMarkers();
                UpdateHueMarker();
                if (updateHexText)
                {
                    // updatingHex is raised while the code writes hexBox itself, and the caret is
                    // moved to the end of the new text.
                    updatingHex = true;
                    hexBox.Text = ColorToRgbHex(selected);
                    hexBox.CaretIndex = hexBox.Text.Length;
                    updatingHex = false;
                }
            }

            internal void SetColor(Color color, bool updateHexText = true)
            {
                // Alpha is dropped. The live callback, when one was given, receives the new colour
                // as a hex string.
                selected = Color.FromRgb(color.R, color.G, color.B);
                SyncFromSelected(updateHexText);
                livePreview?.Invoke(ColorToRgbHex(selected));
            }

            internal void UpdateFromHsv(bool updateHexText = true)
            {
                // The HSV values are not derived back from RGB, so the hue and saturation the user
                // set stay as they are. This matters where several HSV values map to one RGB
                // colour, such as any hue at value 0.
                selected = HsvToRgb(currentHue, currentSaturation, currentValue);
                previewCircleHost.Background = new SolidColorBrush(selected);
                if (updateHexText)
                {
                    updatingHex = true;
                    hexBox.Text = ColorToRgbHex(selected);
                    hexBox.CaretIndex = hexBox.Text.Length;
                    updatingHex = false;
                }

                UpdateHueBase();
                UpdateSvMarkers();
                UpdateHueMarker();
                livePreview?.Invoke(ColorToRgbHex(selected));
            }

            internal void SetSaturationValue(Point point)
            {
                // Before layout the canvas has no size, so the click is ignored.
                if (svCanvas.ActualWidth <= 0 || svCanvas.ActualHeight <= 0)
                    return;

                // Clamping pins positions outside the canvas to its edges. For example, on a 200
                // wide canvas, X 250 gives saturation 1, and Y −10 gives value 1.
                currentSaturation = Math.Clamp(point.X / svCanvas.ActualWidth, 0.0, 1.0);
                currentValue = 1.0 - Math.Clamp(point.Y / svCanvas.ActualHeight, 0.0, 1.0);
                UpdateFromHsv(true);
            }

            internal void SetHueFromPoint(Point point)
            {
                // The 7 px inset on each side matches the 14 taken off the track in
                // UpdateHueMarker. For example, an area 214 wide gives a track of 200, and X 107
                // gives ratio 0.5, which is hue 180.
                double inset = 7.0;
                double trackWidth = Math.Max(1.0, hueArea.ActualWidth - inset * 2.0);
                double ratio = Math.Clamp((point.X - inset) / trackWidth, 0.0, 1.0);
                currentHue = ratio * 360.0;
                UpdateFromHsv(true);
            }

            internal void OnSvCanvasMouseDown(object sender, MouseButtonEventArgs e)
            {
                // Capturing the mouse keeps mouse events coming to the canvas while the pointer is
                // dragged outside it, so saturation and value can keep following the drag with
                // clamping.
                svCanvas.CaptureMouse();
                SetSaturationValue(e.GetPosition(svCanvas));
                e.Handled = true;
            }
        }
    }
}
