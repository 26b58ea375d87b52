using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Svg.Skia;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace Rectalog
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the close confirmation dialog in code and returns true only when the user clicks
        /// the yes button; the no button, Escape, Enter and closing the dialog from its title bar
        /// all give false.
        /// </summary>
        private bool ShowUnsavedChangesDialog()
        {
            Window dialog = new Window
            {
                Title = "未保存の変更",
                Owner = this,
                Width = 520,
                Height = 200,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = Brushes.White,
                FontFamily = new FontFamily("Yu Gothic UI")
            };

            Grid root = new Grid
            {
                Margin = new Thickness(22, 20, 22, 18)
            };
            // The message row takes the remaining height and the button row sizes to its content,
            // so the buttons stay at the bottom as the text wraps.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock icon = new TextBlock
            {
                Text = "⚠",
                FontSize = 28,
                Foreground = new SolidColorBrush(Color.FromRgb(214, 156, 0)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            Grid.SetColumn(icon, 0);
            inner.Children.Add(icon);

            TextBlock message = new TextBlock
            {
                Text = "保存されていない変更があります。保存せずに終了しますか？",
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(35, 39, 47)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(message, 1);
            inner.Children.Add(message);
            Grid.SetRow(inner, 0);
            root.Children.Add(inner);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            Button yes = new Button
            {
                Content = "はい(Y)",
                Width = 92,
                Height = 34,
                FontSize = 15,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // This button is both IsDefault and IsCancel, so Enter and Escape both choose the
            // answer that keeps the window open.
            Button no = new Button
            {
                Content = "いいえ(N)",
                Width = 92,
                Height = 34,
                FontSize = 15,
                IsDefault = true,
                IsCancel = true
            };

            yes.Click += (_, _) => dialog.DialogResult = true;
            no.Click += (_, _) => dialog.DialogResult = false;
            buttons.Children.Add(yes);
            buttons.Children.Add(no);
            Grid.SetRow(buttons, 1);
            root.Children.Add(buttons);
            dialog.Content = root;

            // ShowDialog returns a nullable bool, and a dialog closed without setting DialogResult
            // gives false rather than true, so comparing with true treats it as a refusal.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// The dialog appears only when there are unsaved changes; otherwise the close goes ahead
        /// without a prompt.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!HasUnsavedChanges())
            {
                return;
            }

            if (!ShowUnsavedChangesDialog())
            {
                // Cancelling the event keeps the main window open when the user declines to
                // discard changes.
                e.Cancel = true;
            }
        }

    }
}

namespace Rectalog
{
    public partial class MainWindow
    {
        /// <summary>
        /// Converted Skia bitmaps cached per WPF BitmapSource, compared with
        /// BitmapSourceReferenceComparer instead of the default equality.
        /// </summary>
        private readonly Dictionary<BitmapSource, SKBitmap> skiaBridgeBitmapCache = new(new BitmapSourceReferenceComparer());
        private readonly Dictionary<Grid, SvgRasterCacheEntry> skiaBridgeSvgRasterCache = new();

        /// <summary>
        /// Ascending zoom steps from 10% to 300%; currentZoom starts at the 1.00 entry.
        /// </summary>
        private readonly double[] zoomLevels = { 0.10, 0.25, 0.50, 0.75, 1.00, 1.25, 1.50, 2.00, 2.50, 3.00 };

        private bool preserveTransparencyPreference = true;
        /// <summary>
        /// A count of one with a maximum of one lets only one holder in at a time, so WebP encodes
        /// run one after another; the semaphore is disposed when the window closes.
        /// </summary>
        private readonly SemaphoreSlim webpEncoderLock = new(1, 1);
        private string bootstrapIconColorHex = "#111111";
        private string pendingSvgBubbleFillColor = "#FFFFFF";
        private string pendingSvgBubbleFrameColor = "#000000";
        private string pendingSvgBubbleShadowColor = "#2F80ED";
        private bool fitToWindow = true;
        private double currentZoom = 1.00;
        private double currentFitZoom = 1.00;
        private double gridSpacing = 100;
        private string textColorHex = "#111111";
        private string strokeColorHex = "#111111";
        private double drawOpacity = 1.0;
        private double fixedCropAspectRatio = 1.0;
        private int mosaicBlockSize = 12;
        private string bubbleFillColorHex = "#FFFFFF";
        private string bubbleStrokeColorHex = "#111111";
        private double bubbleScaleX = 1.0;
        private double bubbleScaleY = 1.0;
        private string paintColorHex = "#FFFFFF";
        /// <summary>
        /// Keyed by shape instance, storing the fill, the stroke and a data-type string together,
        /// so each shape has at most one saved entry.
        /// </summary>
        private readonly Dictionary<Shape, (Brush Fill, Brush Stroke, string DataType)> paintSessionOriginalShapeState = new();
        private readonly Dictionary<Grid, BitmapSource> paintSessionOriginalImageBitmaps = new();
        private string paintSessionOriginalFileSizeText = "";
        private string paintSessionOriginalEstimatedSizeText = "";
        /// <summary>
        /// Glyph typefaces per font family source, compared without regard to case and filled
        /// lazily by FontFamilySupportsCodePoints; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, List<GlyphTypeface>> textFontGlyphTypefaceCache = new(StringComparer.OrdinalIgnoreCase);
        private string textEditingOriginalColorHex = "#111111";
        private TextItemStyle currentTextStyle = new();

        private readonly List<EditorSnapshot> history = new();
        /// <summary>
        /// Position of the current snapshot in history; -1 means the list holds no snapshot yet.
        /// </summary>
        private int historyIndex = -1;

        public MainWindow()
        {
            // InitializeComponent must run first, because the calls after it and the handler
            // hooked on WorkspaceHost use controls it creates.
            InitializeComponent();
            InitializeSkiaBridge();
            PopulateShapeTypeComboBoxForCategory(null);
            UpdatePenStabilizationAvailability();
            // Control refreshes that need the palettes and the font list are put off until Loaded,
            // when the visual tree exists.
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            Deactivated += Window_Deactivated;
            WorkspaceHost.PreviewMouseRightButtonDown += WorkspaceHost_PreviewMouseRightButtonDown;
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            DisposeSkiaBridge();
            // The WebView encoder may never have been created, hence the null-conditional dispose.
            webpEncoderWebView?.Dispose();
            webpEncoderLock.Dispose();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The main font list is sorted by family name; RefreshTextDialogFontFamilies reuses it
            // as its starting set.
            FontFamilyComboBox.ItemsSource = Fonts.SystemFontFamilies.OrderBy(font => font.Source).ToList();
            FontFamilyComboBox.SelectedItem = new FontFamily("Yu Gothic UI");
            UpdatePaletteSelection(TextColorPalette, textColorHex);
            UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
            UpdateSaveSettingLabels();
            UpdateStrokeWidthLabel();
            UpdateDrawInlineControls();
            UpdateToolPanels();
            UpdateToolHeader();
            UpdateUndoRedoButtons();
            UpdateZoomDisplay();
        }

        /// <summary>
        /// Falls back to Yu Gothic UI for null, empty or whitespace input and when the constructor
        /// throws; other input is trimmed first, so " Arial " becomes "Arial".
        /// </summary>
        private static FontFamily ResolveFontFamily(string? familySource)
        {
            string source = string.IsNullOrWhiteSpace(familySource) ? "Yu Gothic UI" : familySource.Trim();
            try
            {
                return new FontFamily(source);
            }
            catch
            {
                return new FontFamily("Yu Gothic UI");
            }
        }

        /// <summary>
        /// Collects the distinct code points a font must cover; for "A😀 A" the result is 0x41 and
        /// 0x1F600, because the space is skipped and the second A is already in the set.
        /// </summary>
        private static List<int> GetRequiredFontCodePoints(string text)
        {
            HashSet<int> codePoints = new();
            if (string.IsNullOrEmpty(text))
            {
                return new List<int>();
            }

            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                if (char.IsWhiteSpace(character) || char.IsControl(character))
                {
                    continue;
                }

                int codePoint;
                if (char.IsHighSurrogate(character) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                {
                    // The index++ + 1 form reads the low surrogate and moves the index onto it, so
                    // the loop's own increment then steps past the whole pair.
                    codePoint = char.ConvertToUtf32(character, text[index++ + 1]);
                }
                else if (char.IsSurrogate(character))
                {
                    // A lone surrogate can't form a code point and is skipped instead of being
                    // added.
                    continue;
                }
                else
                {
                    codePoint = character;
                }

                // Ignore joiners and variation selectors; font filtering should be based on required base glyphs.
                if (codePoint == 0x200D || codePoint == 0xFE0E || codePoint == 0xFE0F)
                {
                    continue;
                }

                codePoints.Add(codePoint);
            }

            return codePoints.ToList();
        }

        /// <summary>
        /// Returns true when every code point has a glyph in at least one typeface of the family;
        /// different characters may be found in different styles, such as regular and bold.
        /// </summary>
        private bool FontFamilySupportsCodePoints(FontFamily fontFamily, IReadOnlyList<int> codePoints)
        {
            if (codePoints.Count == 0)
            {
                // Empty input counts as supported, which matches RefreshTextDialogFontFamilies
                // keeping the full list for text with no required characters.
                return true;
            }

            if (!textFontGlyphTypefaceCache.TryGetValue(fontFamily.Source, out List<GlyphTypeface>? glyphTypefaces))
            {
                glyphTypefaces = new List<GlyphTypeface>();
                // An exception while enumerating typefaces is swallowed, and whatever typefaces
                // were collected before it are cached.
                try
                {
                    foreach (Typeface typeface in fontFamily.GetTypefaces())
                    {
                        if (typeface.TryGetGlyphTypeface(out GlyphTypeface? glyphTypeface) && glyphTypeface != null)
                        {
                            glyphTypefaces.Add(glyphTypeface);
                        }
                    }
                }
                catch
                {
                }

                // The list is cached even when empty, so a family with no usable glyph typefaces
                // is not enumerated again and is reported as unsupported for any non-empty input.
                textFontGlyphTypefaceCache[fontFamily.Source] = glyphTypefaces;
            }

            if (glyphTypefaces.Count == 0)
            {
                return false;
            }

            foreach (int codePoint in codePoints)
            {
                bool supported = false;
                foreach (GlyphTypeface glyphTypeface in glyphTypefaces)
                {
                    if (glyphTypeface.CharacterToGlyphMap.ContainsKey(codePoint))
                    {
                        supported = true;
                        break;
                    }
                }

                if (!supported)
                {
                    return false;
                }
            }

            return true;
        }

        private void RefreshTextDialogFontFamilies()
        {
            if (textDialogTextBox == null || textDialogFontFamilyComboBox == null)
            {
                return;
            }

            // Uses the main window's sorted font list when it is set and otherwise builds the same
            // sorted list from the system fonts.
            List<FontFamily> availableFonts = (FontFamilyComboBox.ItemsSource as IEnumerable<FontFamily>)?.ToList()
                ?? Fonts.SystemFontFamilies.OrderBy(font => font.Source).ToList();
            List<int> codePoints = GetRequiredFontCodePoints(textDialogTextBox.Text);
            List<FontFamily> supportedFonts = codePoints.Count == 0
                ? availableFonts
                : availableFonts.Where(font => FontFamilySupportsCodePoints(font, codePoints)).ToList();

            // The previous choice is the selected item, then the combo text, then the current text
            // style's family.
            string? previousSource = (textDialogFontFamilyComboBox.SelectedItem as FontFamily)?.Source
                ?? textDialogFontFamilyComboBox.Text
                ?? currentTextStyle.FontFamilySource;
            FontFamily? selected = supportedFonts.FirstOrDefault(font => string.Equals(font.Source, previousSource, StringComparison.OrdinalIgnoreCase));
            if (selected == null && supportedFonts.Count > 0)
            {
                // If the previous family cannot show the text, Yu Gothic UI is chosen when it is
                // supported, else the first supported font; with no supported fonts, selected
                // stays null.
                selected = supportedFonts.FirstOrDefault(font => string.Equals(font.Source, "Yu Gothic UI", StringComparison.OrdinalIgnoreCase))
                    ?? supportedFonts[0];
            }

            // Selection counts as changed only when a font was picked and its name differs from
            // the previous one, ignoring case.
            bool selectionChanged = selected != null
                && !string.Equals(selected.Source, previousSource, StringComparison.OrdinalIgnoreCase);

            // The flag stays raised while the items and selection are replaced, so
            // ScheduleTextDialogFontFilterRefresh returns early during the update; the finally
            // block lowers it even if an assignment throws.
            suppressTextDialogEvents = true;
            try
            {
                textDialogFontFamilyComboBox.ItemsSource = supportedFonts;
                textDialogFontFamilyComboBox.SelectedItem = selected;
                if (selected != null)
                {
                    textDialogFontFamilyComboBox.Text = selected.Source;
                }
                else
                {
                    // With no supported fonts the list is empty but the typed family name is kept
                    // in the text.
                    textDialogFontFamilyComboBox.Text = previousSource;
                }
            }
            finally
            {
                suppressTextDialogEvents = false;
            }

            // The hidden controls, the text style and the applied settings are updated only when
            // the filter forced a different font.
            if (selectionChanged)
            {
                SyncHiddenTextControlsFromDialog();
                SyncCurrentTextStyleFromDialog();
                AutoApplyTextSettings();
            }
        }

        /// <summary>
        /// Debounces font filtering: each call restarts a 180 ms timer, so a burst of typing
        /// triggers one refresh 180 ms after the last call.
        /// </summary>
        private void ScheduleTextDialogFontFilterRefresh()
        {
            if (suppressTextDialogEvents || textDialogTextBox == null || textDialogFontFamilyComboBox == null)
            {
                return;
            }

            textDialogFontFilterTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };

            textDialogFontFilterTimer.Stop();
            // Removing the handler before adding it keeps exactly one Tick subscription no matter
            // how often this runs.
            textDialogFontFilterTimer.Tick -= TextDialogFontFilterTimer_Tick;
            textDialogFontFilterTimer.Tick += TextDialogFontFilterTimer_Tick;
            textDialogFontFilterTimer.Start();
        }

        private void TextDialogFontFilterTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping the timer first makes it fire once per scheduled refresh rather than every
            // 180 ms.
            textDialogFontFilterTimer?.Stop();
            RefreshTextDialogFontFamilies();
        }
    }
}
