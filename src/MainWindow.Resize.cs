/*
 * Builds and runs two modal dialogs, one for image margins and one for pixel resizing, and applies
 * the chosen resize to the base bitmap and the canvas overlays. Each dialog is assembled in code,
 * keeps its working values in locals captured by nested handlers, and copies them to out
 * parameters only after ShowDialog returns with an accepted result. ApplyResize scales the bitmap,
 * then scales or moves each supported canvas child by the same per-axis factors, then resets the
 * crop, refits the zoom and records history. The two step helpers at the end back the margin
 * dialog's minus and plus buttons and similar numeric fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using DColor = System.Drawing.Color;
using DBitmap = System.Drawing.Bitmap;
using DGraphics = System.Drawing.Graphics;
using MWPoint = System.Windows.Point;
using WListBox = System.Windows.Controls.ListBox;
using WMouseEventArgs = System.Windows.Input.MouseEventArgs;
using DPoint = System.Drawing.Point;
using DRectangle = System.Drawing.Rectangle;
using WForms = System.Windows.Forms;

using Microsoft.Web.WebView2.Core;

namespace Rectalog
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shows the margin dialog and returns true only when Apply was pressed. The result is
        /// either an outer margin, which grows the image by the side values, or an inner margin
        /// with each side clamped between zero and the sum of width-1 and height-1. The margin
        /// color comes from the shared colorBoard. hasCanvasObjects only controls whether choosing
        /// inner mode shows a warning.
        /// </summary>
        private bool ShowMarginDialog(int currentWidth, int currentHeight, bool hasCanvasObjects, out bool innerMargin, out int top, out int right, out int bottom, out int left, out Color marginColor)
        {
            // The out parameters get neutral defaults first, because a cancelled or closed dialog
            // returns false without ever reaching the copy-out at the end.
            innerMargin = false;
            top = 0;
            right = 0;
            bottom = 0;
            left = 0;
            marginColor = Colors.White;

            // These locals are captured by the nested handlers below. syncing stops the four side
            // boxes from re-triggering each other while one edit is copied into the rest.
            bool accepted = false;
            bool syncing = false;
            Color selectedColor = Colors.White;
            Window dialog = new()
            {
                Owner = this,
                Title = "余白",
                Width = 460,
                Height = 485,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White,
                ShowInTaskbar = false
            };

            // Each side box starts at "0", so the same-for-all-sides state is already consistent
            // when the dialog opens.
            static TextBox MakeBox() => new()
            {
                Text = "0",
                Height = 30,
                Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            // Root rows, top to bottom: title, mode radios, same-sides checkbox, side fields,
            // color row, size preview (the star row that takes spare height), buttons.
            Grid root = new() { Margin = new Thickness(18) };
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });

            root.Children.Add(new TextBlock
            {
                Text = "余白",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(35, 39, 47)),
                Margin = new Thickness(0, 0, 0, 12)
            });

            StackPanel modePanel = new()
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };

            // The two radios share a GroupName, and the Checked handlers below also clear each
            // other explicitly. Outer mode is the default.
            RadioButton outerRadio = new()
            {
                Content = "外側",
                GroupName = "MarginMode",
                IsChecked = true,
                Margin = new Thickness(0, 0, 22, 0)
            };

            RadioButton innerRadio = new()
            {
                Content = "内側",
                GroupName = "MarginMode"
            };

            modePanel.Children.Add(outerRadio);
            modePanel.Children.Add(innerRadio);
            root.Children.Add(modePanel);
            Grid.SetRow(modePanel, 1);

            // Checked by default, so an edit to any one side is copied to all four until the user
            // unchecks it.
            CheckBox sameForAllSides = new()
            {
                Content = "四辺を同じにする",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 10)
            };
            root.Children.Add(sameForAllSides);
            Grid.SetRow(sameForAllSides, 2);

            Border box = new()
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(214, 218, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Background = Brushes.White
            };
            root.Children.Add(box);
            Grid.SetRow(box, 3);

            Grid fields = new();
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(26) });
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(110) });
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(26) });
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(110) });
            fields.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
            fields.RowDefinitions.Add(new() { Height = GridLength.Auto });
            fields.RowDefinitions.Add(new() { Height = GridLength.Auto });

            TextBox topBox = MakeBox();
            TextBox rightBox = MakeBox();
            TextBox bottomBox = MakeBox();
            TextBox leftBox = MakeBox();

            // Places a label, its text box and a minus/plus pair in one row. The buttons change
            // the text through AdjustNumericTextBox, which raises TextChanged, so syncing and the
            // size preview react exactly as they do for typing.
            void AddLabeledRow(string label, TextBox tb, int row, int col)
            {
                TextBlock labelText = new()
                {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right
                };
                Grid.SetRow(labelText, row);
                Grid.SetColumn(labelText, col);
                fields.Children.Add(labelText);

                Grid.SetRow(tb, row);
                Grid.SetColumn(tb, col + 1);
                fields.Children.Add(tb);

                Button minus = new()
                {
                    Content = "−",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb(238, 242, 247)),
                    Margin = new Thickness(4, 0, 2, 0)
                };
                Button plus = new()
                {
                    Content = "＋",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb(238, 242, 247)),
                    Margin = new Thickness(2, 0, 4, 0)
                };
                minus.Click += (_, _) => AdjustNumericTextBox(tb, -1);
                plus.Click += (_, _) => AdjustNumericTextBox(tb, 1);
                fields.Children.Add(minus);
                Grid.SetRow(minus, row);
                Grid.SetColumn(minus, col + 2);
                fields.Children.Add(plus);
                Grid.SetRow(plus, row);
                Grid.SetColumn(plus, col + 3);
            }

            // Top and bottom go in the left half of the field grid, right and left in the right
            // half.
            AddLabeledRow("上", topBox, 0, 0);
            AddLabeledRow("右", rightBox, 0, 4);
            AddLabeledRow("下", bottomBox, 1, 0);
            AddLabeledRow("左", leftBox, 1, 4);

            box.Child = fields;

            Grid colorRow = new()
            {
                Margin = new Thickness(0, 14, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            colorRow.ColumnDefinitions.Add(new() { Width = new GridLength(70) });
            colorRow.ColumnDefinitions.Add(new() { Width = new GridLength(150) });

            TextBlock colorLabel = new()
            {
                Text = "余白色",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(colorLabel, 0);
            colorRow.Children.Add(colorLabel);

            Button colorPicker = new()
            {
                Width = 150,
                Height = 30,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(213, 217, 223)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };
            // The helper returns the swatch Border through the out argument. UpdateColorSwatch
            // repaints that swatch later.
            colorPicker.Content = CreateCompactColorPickerContent("#FFFFFF", out Border colorSwatch);
            Grid.SetColumn(colorPicker, 1);
            colorRow.Children.Add(colorPicker);
            root.Children.Add(colorRow);
            Grid.SetRow(colorRow, 4);

            // The initial text assumes zero margins. UpdateResultSize is run again just before the
            // dialog is shown.
            TextBlock resultSizeText = new()
            {
                Text = $"変更後サイズ：{currentWidth} × {currentHeight} px",
                Margin = new Thickness(0, 14, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(90, 95, 104)),
                FontSize = 12.5
            };
            root.Children.Add(resultSizeText);
            Grid.SetRow(resultSizeText, 5);

            // Called for every side box. Writing the other three boxes raises their own
            // TextChanged, and those nested calls return at once because syncing is set, so the
            // preview is recalculated only once per user edit.
            void OnMarginTextChanged(object sender, TextChangedEventArgs e)
            {
                if (syncing)
                {
                    return;
                }
                // With the checkbox cleared, each side is edited on its own and only the preview
                // is refreshed.
                if (sameForAllSides.IsChecked == true)
                {
                    syncing = true;
                    if (sender == topBox)
                    {
                        rightBox.Text = topBox.Text;
                        bottomBox.Text = topBox.Text;
                        leftBox.Text = topBox.Text;
                    }
                    else if (sender == rightBox)
                    {
                        topBox.Text = rightBox.Text;
                        bottomBox.Text = rightBox.Text;
                        leftBox.Text = rightBox.Text;
                    }
                    else if (sender == bottomBox)
                    {
                        topBox.Text = bottomBox.Text;
                        rightBox.Text = bottomBox.Text;
                        leftBox.Text = bottomBox.Text;
                    }
                    else if (sender == leftBox)
                    {
                        topBox.Text = leftBox.Text;
                        rightBox.Text = leftBox.Text;
                        bottomBox.Text = leftBox.Text;
                    }
                    syncing = false;
                }
                UpdateResultSize();
            }

            // Rewrites the box as a plain integer before Accept parses it. Unparsable text becomes
            // 0, and when negatives are not allowed, for example "-5" becomes "0". After this,
            // int.Parse in Accept sees only text that int.ToString produced.
            void NormalizeSide(TextBox box, bool canNegative)
            {
                if (!int.TryParse(box.Text, out int n))
                {
                    n = 0;
                }
                if (!canNegative)
                {
                    n = Math.Max(0, n);
                }
                box.Text = n.ToString();
            }

            // Used only for the live preview. Non-numeric text counts as 0 here and the box text
            // is left as it is.
            static int ParseSide(TextBox box) => int.TryParse(box.Text, out int n) ? n : 0;

            // In inner mode the canvas keeps its size, so the current size is shown. In outer mode
            // the sides are added, for example 800×600 with left 10, right 10, top 20 and bottom 0
            // gives 820 × 620.
            void UpdateResultSize()
            {
                if (innerRadio.IsChecked == true)
                {
                    resultSizeText.Text = $"表示サイズ：{currentWidth} × {currentHeight} px";
                }
                else
                {
                    int width = currentWidth + ParseSide(leftBox) + ParseSide(rightBox);
                    int height = currentHeight + ParseSide(topBox) + ParseSide(bottomBox);
                    resultSizeText.Text = $"変更後サイズ：{width} × {height} px";
                }
            }

            topBox.TextChanged += OnMarginTextChanged;
            rightBox.TextChanged += OnMarginTextChanged;
            bottomBox.TextChanged += OnMarginTextChanged;
            leftBox.TextChanged += OnMarginTextChanged;
            // Only Checked is handled. Ticking the box refreshes the preview but does not copy
            // values between sides until the next edit.
            sameForAllSides.Checked += (_, _) => UpdateResultSize();

            // Takes the current color from the shared colorBoard when one exists, otherwise keeps
            // selectedColor. It then repaints the swatch and shows the color's text as a tooltip.
            void UpdateColorSwatch()
            {
                if (colorBoard is not null)
                {
                    selectedColor = colorBoard.SelectedColor;
                }
                colorSwatch.Background = new SolidColorBrush(selectedColor);
                colorSwatch.ToolTip = selectedColor.ToString();
            }

            // Clears the other radio and refreshes the preview, which switches between the added
            // size and the unchanged size.
            outerRadio.Checked += (_, _) =>
            {
                innerRadio.IsChecked = false;
                UpdateResultSize();
            };
            // When objects are already on the canvas, the user must confirm inner mode. Any answer
            // but OK puts outer mode back, and outerRadio's own Checked handler then clears inner
            // mode and refreshes the preview.
            innerRadio.Checked += (_, _) =>
            {
                outerRadio.IsChecked = false;
                if (hasCanvasObjects)
                {
                    string msg = "内側余白を追加すると、配置済みのテキストやオブジェクトの位置がずれる場合があります。";
                    // The message box is owned by the dialog, so it appears above the dialog and
                    // not above the main window.
                    MessageBoxResult res = System.Windows.MessageBox.Show(dialog, msg, "Rectalog", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (res != MessageBoxResult.OK)
                    {
                        outerRadio.IsChecked = true;
                        return;
                    }
                }
                UpdateResultSize();
            };

            // Positions the shared color popup next to this button and toggles it. The color
            // chosen there is read back through colorBoard in UpdateColorSwatch.
            colorPicker.Click += (_, _) =>
            {
                PlaceColorPopup(colorPicker);
                colorPopup.IsOpen = !colorPopup.IsOpen;
            };

            Button apply = new()
            {
                Content = "適用",
                Width = 100,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Button cancel = new()
            {
                Content = "キャンセル",
                Width = 100,
                Height = 28
            };
            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            buttons.Children.Add(apply);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);
            Grid.SetRow(buttons, 6);

            // The results are staged in locals because out parameters cannot be captured by a
            // local function or lambda. They are copied to the out parameters after ShowDialog
            // returns.
            int resultTop = 0;
            int resultRight = 0;
            int resultBottom = 0;
            int resultLeft = 0;
            bool resultInnerMargin = false;

            // Normalizes all four boxes, reads the final color, and stores the side values by mode
            // before closing. Setting accepted before Close is what makes the method return true.
            void Accept(object? _, RoutedEventArgs __)
            {
                // Negatives survive normalization only in inner mode. There they are clamped to
                // zero a few lines below, while outer mode clamps them here.
                NormalizeSide(topBox, innerRadio.IsChecked == true);
                NormalizeSide(rightBox, innerRadio.IsChecked == true);
                NormalizeSide(bottomBox, innerRadio.IsChecked == true);
                NormalizeSide(leftBox, innerRadio.IsChecked == true);
                UpdateResultSize();
                // Upper bound for each inner side. For example, an 800×600 image gives 799 + 599 =
                // 1398.
                int maxInner = Math.Max(0, currentWidth - 1) + Math.Max(0, currentHeight - 1);
                resultInnerMargin = innerRadio.IsChecked == true;
                // Reads the latest colorBoard value into selectedColor, which becomes marginColor
                // after the dialog closes.
                UpdateColorSwatch();
                if (resultInnerMargin)
                {
                    // Inner sides are clamped to the range 0..maxInner, whatever was typed.
                    resultTop = Math.Min(maxInner, Math.Max(0, int.Parse(topBox.Text)));
                    resultRight = Math.Min(maxInner, Math.Max(0, int.Parse(rightBox.Text)));
                    resultBottom = Math.Min(maxInner, Math.Max(0, int.Parse(bottomBox.Text)));
                    resultLeft = Math.Min(maxInner, Math.Max(0, int.Parse(leftBox.Text)));
                }
                else
                {
                    // In outer mode, NormalizeSide has already clamped each value to at least 0.
                    resultTop = int.Parse(topBox.Text);
                    resultRight = int.Parse(rightBox.Text);
                    resultBottom = int.Parse(bottomBox.Text);
                    resultLeft = int.Parse(leftBox.Text);
                }
                accepted = true;
                dialog.Close();
            }

            apply.Click += Accept;
            cancel.Click += (_, _) => dialog.Close();

            // Syncs the swatch and the preview with the starting state before the window appears.
            UpdateColorSwatch();
            UpdateResultSize();

            dialog.Content = root;
            // Blocks until Accept or Cancel closes the window, or the user closes it.
            dialog.ShowDialog();

            if (accepted)
            {
                innerMargin = resultInnerMargin;
                top = resultTop;
                right = resultRight;
                bottom = resultBottom;
                left = resultLeft;
                marginColor = selectedColor;
            }

            return accepted;
        }

        /// <summary>
        /// Does nothing when no image is loaded or the dialog is cancelled. Otherwise it passes the
        /// accepted size to ApplyResize.
        /// </summary>
        private void ResizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentBitmap is null)
            {
                return;
            }

            if (!ShowResizeDialog(currentBitmap.PixelWidth, currentBitmap.PixelHeight, out int newWidth, out int newHeight))
            {
                return;
            }

            ApplyResize(newWidth, newHeight);
        }

        /// <summary>
        /// Scales the base bitmap to the new pixel size and scales every supported canvas child by
        /// the same factors, so overlays stay aligned with the image. Non-positive sizes and a
        /// missing bitmap are ignored.
        /// </summary>
        private void ApplyResize(int newWidth, int newHeight)
        {
            if (currentBitmap is null || newWidth <= 0 || newHeight <= 0)
            {
                return;
            }

            // Per-axis factors. For example, 1000×500 resized to 500×500 gives scaleX 0.5 and
            // scaleY 1.0.
            double scaleX = newWidth / (double)currentBitmap.PixelWidth;
            double scaleY = newHeight / (double)currentBitmap.PixelHeight;

            // The ScaleTransform is applied to the bitmap source. Freezing the result makes it
            // read-only before it becomes the base bitmap.
            TransformedBitmap resized = new(currentBitmap, new ScaleTransform(scaleX, scaleY));
            resized.Freeze();

            // Children that match none of the types below are left unchanged.
            foreach (UIElement child in DrawingCanvas.Children)
            {
                // Grid children are text items. Only their canvas position is scaled, and their
                // size is not.
                if (child is Grid item)
                {
                    ScaleTextItem(item, scaleX, scaleY);
                    continue;
                }

                if (child is System.Windows.Shapes.Rectangle rect)
                {
                    ScaleShape(rect, scaleX, scaleY);
                    continue;
                }

                if (child is System.Windows.Shapes.Ellipse ellipse)
                {
                    ScaleShape(ellipse, scaleX, scaleY);
                    continue;
                }

                // Speech bubbles are Paths stretched to their Width and Height.
                if (child is System.Windows.Shapes.Path bubble)
                {
                    ScaleShape(bubble, scaleX, scaleY);
                    continue;
                }

                // Line endpoints are relative to the line's own canvas offset, so both the
                // endpoints and the offset are scaled.
                if (child is System.Windows.Shapes.Line line)
                {
                    line.X1 *= scaleX;
                    line.Y1 *= scaleY;
                    line.X2 *= scaleX;
                    line.Y2 *= scaleY;
                    Canvas.SetLeft(line, GetCanvasLeft(line) * scaleX);
                    Canvas.SetTop(line, GetCanvasTop(line) * scaleY);
                    // Stroke width follows the larger factor. For example, factors 0.5 and 0.25
                    // turn a width of 4 into 2.
                    line.StrokeThickness *= Math.Max(scaleX, scaleY);
                    continue;
                }

                // Each point is replaced in place, scaled per axis, and the polyline's canvas
                // offset is scaled the same way.
                if (child is System.Windows.Shapes.Polyline polyline)
                {
                    for (int i = 0; i < polyline.Points.Count; i++)
                    {
                        MWPoint p = polyline.Points[i];
                        polyline.Points[i] = new MWPoint(p.X * scaleX, p.Y * scaleY);
                    }
                    Canvas.SetLeft(polyline, GetCanvasLeft(polyline) * scaleX);
                    Canvas.SetTop(polyline, GetCanvasTop(polyline) * scaleY);
                    polyline.StrokeThickness *= Math.Max(scaleX, scaleY);
                    continue;
                }
            }

            // The bitmap is replaced only after every overlay has been scaled, so the history
            // snapshot taken last records the image and the overlays in their new state together.
            SetBaseBitmap(resized);
            // The old crop selection was in the previous pixel space, so it is cleared.
            ResetCropSelection();
            fitToWindow = true;
            // Fit zoom is queued on the dispatcher instead of run inline, so it runs after this
            // handler returns.
            Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
            MarkModified();
            PushHistorySnapshot();

            StatusText.Text = "画像サイズを変更しました。";
        }

        /// <summary>
        /// Moves a text item to its scaled position while keeping its own size.
        /// </summary>
        private static void ScaleTextItem(Grid item, double sx, double sy)
        {
            Canvas.SetLeft(item, GetCanvasLeft(item) * sx);
            Canvas.SetTop(item, GetCanvasTop(item) * sy);
        }

        /// <summary>
        /// Scales size, canvas offset and stroke width together. Rectangles, ellipses and bubble
        /// paths all use this.
        /// </summary>
        private static void ScaleShape(Shape shape, double sx, double sy)
        {
            shape.Width *= sx;
            shape.Height *= sy;
            Canvas.SetLeft(shape, GetCanvasLeft(shape) * sx);
            Canvas.SetTop(shape, GetCanvasTop(shape) * sy);
            shape.StrokeThickness *= Math.Max(sx, sy);
        }

        /// <summary>
        /// Shows the pixel-size dialog and returns true only when OK was pressed with two positive
        /// integers. newWidth and newHeight start as the current size, and the accepted values
        /// replace them only on success.
        /// </summary>
        private bool ShowResizeDialog(int currentWidth, int currentHeight, out int newWidth, out int newHeight)
        {
            newWidth = currentWidth;
            newHeight = currentHeight;

            bool accepted = false;
            // Aspect ratio used while the keep-aspect box is ticked. A zero height falls back to
            // 1.0 so the ratio is never a division by zero.
            double ratio = currentHeight == 0 ? 1.0 : (double)currentWidth / currentHeight;
            // suppress stops the width and height boxes from updating each other in a loop.
            bool suppress = false;
            Window dialog = new()
            {
                Owner = this,
                Title = "リサイズ",
                Width = 420,
                Height = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White
            };

            Grid root = new()
            {
                Margin = new Thickness(16)
            };
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = GridLength.Auto });
            root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new() { Width = new GridLength(100) });

            Border resizeBorder = new()
            {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D6DAE0")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(4)
            };
            Grid.SetRow(resizeBorder, 0);
            Grid.SetColumn(resizeBorder, 0);
            Grid.SetColumnSpan(resizeBorder, 2);

            Grid resizeGrid = new();
            resizeGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            resizeGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            resizeGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            resizeGrid.ColumnDefinitions.Add(new() { Width = new GridLength(108) });
            resizeGrid.ColumnDefinitions.Add(new() { Width = new GridLength(150) });

            TextBlock widthLabel = new()
            {
                Text = "幅（ピクセル）",
                VerticalAlignment = VerticalAlignment.Center
            };
            // The starting text uses the invariant culture. Accept and UpdateResizeUi read it back
            // with int.TryParse in the current culture.
            TextBox widthBox = new()
            {
                Text = currentWidth.ToString(CultureInfo.InvariantCulture),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(8, 4, 8, 4)
            };
            Grid.SetRow(widthLabel, 0);
            Grid.SetColumn(widthLabel, 0);
            Grid.SetRow(widthBox, 0);
            Grid.SetColumn(widthBox, 1);
            resizeGrid.Children.Add(widthLabel);
            resizeGrid.Children.Add(widthBox);

            TextBlock heightLabel = new()
            {
                Text = "高さ（ピクセル）",
                VerticalAlignment = VerticalAlignment.Center
            };
            TextBox heightBox = new()
            {
                Text = currentHeight.ToString(CultureInfo.InvariantCulture),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(8, 4, 8, 4)
            };
            Grid.SetRow(heightLabel, 1);
            Grid.SetColumn(heightLabel, 0);
            Grid.SetRow(heightBox, 1);
            Grid.SetColumn(heightBox, 1);
            resizeGrid.Children.Add(heightLabel);
            resizeGrid.Children.Add(heightBox);

            CheckBox keepAspect = new()
            {
                Content = "アスペクト比を保持",
                IsChecked = true
            };
            Grid.SetRow(keepAspect, 2);
            Grid.SetColumn(keepAspect, 1);
            resizeGrid.Children.Add(keepAspect);
            resizeBorder.Child = resizeGrid;
            root.Children.Add(resizeBorder);

            // The flag tells UpdateResizeUi which box the user edited, so only the other box is
            // recalculated.
            widthBox.TextChanged += (_, _) => UpdateResizeUi(true);
            heightBox.TextChanged += (_, _) => UpdateResizeUi(false);

            Button ok = new()
            {
                Content = "OK",
                Width = 100,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Button cancel = new()
            {
                Content = "キャンセル",
                Width = 100,
                Height = 28
            };

            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            Grid.SetRow(buttons, 1);
            Grid.SetColumn(buttons, 0);
            Grid.SetColumnSpan(buttons, 2);
            root.Children.Add(buttons);

            // As in the margin dialog, results are staged in locals because the out parameters
            // cannot be captured by the local Accept function.
            int resultWidth = currentWidth;
            int resultHeight = currentHeight;

            // Closes the dialog only when both boxes parse to positive integers.
            void Accept(object? _, RoutedEventArgs __)
            {
                if (int.TryParse(widthBox.Text, out int w) && int.TryParse(heightBox.Text, out int h) && w > 0 && h > 0)
                {
                    resultWidth = w;
                    resultHeight = h;
                    accepted = true;
                    dialog.Close();
                    return;
                }

                // On invalid input the dialog stays open, and the message goes to the main
                // window's status bar.
                StatusText.Text = "幅と高さには1以上の整数を入力してください。";
            }

            ok.Click += Accept;
            cancel.Click += (_, _) => dialog.Close();

            dialog.Content = root;
            dialog.ShowDialog();

            if (accepted)
            {
                newWidth = resultWidth;
                newHeight = resultHeight;
            }

            return accepted;

            // Declared after the return statement. It is still in scope for the handlers above,
            // because local functions are visible throughout their enclosing method.
            void UpdateResizeUi(bool changedWidth)
            {
                // Does nothing while the other box is being written or while keep-aspect is
                // cleared. Text that cannot be parsed leaves the other box unchanged.
                if (suppress || keepAspect.IsChecked != true)
                {
                    return;
                }

                suppress = true;
                if (changedWidth && int.TryParse(widthBox.Text, out int changedW))
                {
                    // For example, with 800×600 (ratio about 1.333), typing width 400 sets the
                    // height to round(400 / 1.333) = 300. Math.Max keeps the result at 1 or above.
                    heightBox.Text = Math.Max(1, (int)Math.Round(changedW / ratio)).ToString(CultureInfo.InvariantCulture);
                }
                else if (!changedWidth && int.TryParse(heightBox.Text, out int changedH))
                {
                    widthBox.Text = Math.Max(1, (int)Math.Round(changedH * ratio)).ToString(CultureInfo.InvariantCulture);
                }
                suppress = false;
            }
        }

        /// <summary>
        /// Steps a text box by delta. A null box is ignored.
        /// </summary>
        private static void AdjustNumericTextBox(TextBox? box, double delta)
        {
            if (box is null)
            {
                return;
            }

            // The parse here is culture-invariant, while NormalizeSide uses int.TryParse with the
            // current culture. Stepped values therefore only round-trip when they are whole
            // numbers.
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                // Text that cannot be parsed counts as 0. For example, "abc" stepped by -1 becomes
                // "-1".
                value = 0;
            }
            value += delta;
            // The "0.#" format keeps at most one decimal place and drops a trailing ".0", so 4.0
            // is shown as "4".
            box.Text = value.ToString("0.#", CultureInfo.InvariantCulture);
            // Moves the caret to the end so the user can keep typing after a step.
            box.CaretIndex = box.Text.Length;
        }

        /// <summary>
        /// Like AdjustNumericTextBox, but the result is held within min..max, and unparsable text
        /// starts from min instead of 0.
        /// </summary>
        private static void AdjustClampedNumericTextBox(TextBox? box, double delta, double min, double max)
        {
            if (box is null)
            {
                return;
            }

            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                value = min;
            }

            // For example, with min 1 and max 10, text "9.5" stepped by +1 gives 10, and "abc"
            // stepped by +1 gives 2.
            value = Math.Clamp(value + delta, min, max);
            box.Text = value.ToString("0.#", CultureInfo.InvariantCulture);
            box.CaretIndex = box.Text.Length;
        }
    }
}
