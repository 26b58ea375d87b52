/*
 * Shows a modal color picker built entirely in code and returns the chosen color as a hex string,
 * or null if the user does not confirm it. The user can pick a color in four ways: a
 * saturation/value field, a hue lane, a hex text box, or preset swatches, and there is also a
 * screen eyedropper. All the controls share a few captured locals: the selected RGB color, its
 * hue, saturation and value, and an updatingHex flag. Local functions keep these in step and
 * redraw the markers. Marker placement needs laid-out sizes, so the visuals are redrawn on Loaded
 * and on SizeChanged. Each change is also pushed to the optional livePreview callback.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using DrawingRect = System.Drawing.Rectangle;
using DrawingImage = System.Drawing.Image;
using DrawingSize = System.Drawing.Size;

namespace Rectalog;

public partial class MainWindow
{

    // ------------------------------------------------------------
    // 詳細カラーピッカー
    // ------------------------------------------------------------
    private string? ShowAdvancedColorPicker(string currentHex, Action<string>? livePreview = null)
    {
        // If the incoming string cannot be parsed, the picker starts from black.
        Color source;
        try { source = (Color)ColorConverter.ConvertFromString(currentHex); }
        catch { source = Colors.Black; }

        // Rebuilding the color with FromRgb drops any alpha, so the picker works only with opaque
        // colors.
        Color selected = Color.FromRgb(source.R, source.G, source.B);
        bool accepted = false;
        bool updatingHex = false;

        // The dialog is owned by whichever window is active, falling back to this window. Its left
        // edge sits 10 DIPs inside the work area, and it is centred vertically but never closer
        // than 10 to the top. For example, a work area 1000 high starting at 0 gives Top = max(10,
        // 205) = 205.
        Window owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
        var workArea = GetOwnerMonitorWorkAreaDip();
        Window dialog = new Window
        {
            Owner = owner,
            Title = "色を選択",
            Width = 470,
            Height = 590,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = workArea.Left + 10,
            Top = workArea.Top + Math.Max(10, (workArea.Height - 590) / 2),
            Background = Brushes.White,
            ShowInTaskbar = false
        };

        // The rows from top to bottom are the saturation/value field, the preview/hue/eyedropper
        // row, the hex row, the presets, and the OK/Cancel buttons.
        Grid root = new Grid { Margin = new Thickness(14) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(260) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The rest of the code treats hue as degrees from 0 to 360, and saturation and value as
        // fractions from 0 to 1.
        RgbToHsv(selected, out double currentHue, out double currentSaturation, out double currentValue);

        // These are declared before the local functions below capture them, and they are assigned
        // right after.
        Canvas svCanvas = null!;
        Rectangle hueBase = null!;
        Rectangle whiteOverlay = null!;
        Rectangle blackOverlay = null!;
        Ellipse svMarker = null!;
        Ellipse svMarkerOuter = null!;

        Border svHost = new Border
        {
            Height = 245,
            BorderBrush = new SolidColorBrush(Color.FromRgb(197, 201, 207)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = Brushes.Black
        };

        // The transparent background makes the whole canvas hit-testable, so clicks anywhere in
        // the field reach its mouse handlers.
        svCanvas = new Canvas
        {
            Height = 245,
            ClipToBounds = true,
            Cursor = Cursors.Cross,
            Background = Brushes.Transparent
        };
        // The hue layer shows the pure hue at full saturation and value; the overlays on top of it
        // build the saturation/value field.
        hueBase = new Rectangle { Fill = new SolidColorBrush(HsvToRgb(currentHue, 1, 1)), IsHitTestVisible = false };
        // The white overlay fades from white on the left to clear on the right, so x grows with
        // saturation.
        whiteOverlay = new Rectangle { Fill = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), new Point(0, 0.5), new Point(1, 0.5)), IsHitTestVisible = false };
        // The black overlay fades from clear at the top to black at the bottom, so y grows as
        // value falls. This matches the marker position, y = (1 - value) * height.
        blackOverlay = new Rectangle { Fill = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, new Point(0.5, 0), new Point(0.5, 1)), IsHitTestVisible = false };
        // The 16-wide white ring sits inside an 18-wide dark ring, so the marker stays visible on
        // both light and dark areas. The offsets of 8 and 9 used later centre both rings on the
        // point.
        svMarker = new Ellipse { Width = 16, Height = 16, Fill = Brushes.Transparent, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
        svMarkerOuter = new Ellipse { Width = 18, Height = 18, Fill = Brushes.Transparent, Stroke = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)), StrokeThickness = 1, IsHitTestVisible = false };
        // The order in which children are added sets their z-order: the gradient layers go first
        // and the markers last, so the markers draw on top.
        svCanvas.Children.Add(hueBase);
        svCanvas.Children.Add(whiteOverlay);
        svCanvas.Children.Add(blackOverlay);
        svCanvas.Children.Add(svMarkerOuter);
        svCanvas.Children.Add(svMarker);
        svHost.Child = svCanvas;
        Grid.SetRow(svHost, 0);
        root.Children.Add(svHost);

        Grid currentRow = new Grid { Margin = new Thickness(0, 10, 0, 8) };
        currentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        currentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        currentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });

        Border previewCircleHost = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            BorderBrush = new SolidColorBrush(Color.FromRgb(163, 168, 176)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(selected),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(previewCircleHost, 0);
        currentRow.Children.Add(previewCircleHost);

        // The 36-high transparent grid is the hit area for the hue lane. The thinner lane and the
        // marker layer inside it ignore hit testing.
        Grid hueArea = new Grid
        {
            Height = 36,
            Margin = new Thickness(8, 0, 8, 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        Border hueLane = new Border
        {
            Height = 14,
            CornerRadius = new CornerRadius(7),
            BorderBrush = new SolidColorBrush(Color.FromRgb(180, 185, 192)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(7, 0, 7, 0),
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Red, 0.000),
                new GradientStop(Colors.Yellow, 0.167),
                new GradientStop(Colors.Lime, 0.333),
                new GradientStop(Colors.Cyan, 0.500),
                new GradientStop(Colors.Blue, 0.667),
                new GradientStop(Colors.Magenta, 0.833),
                new GradientStop(Colors.Red, 1.000)
            }, new Point(0, 0.5), new Point(1, 0.5))
        };
        hueArea.Children.Add(hueLane);

        Canvas hueMarkerLayer = new Canvas { IsHitTestVisible = false };
        Ellipse hueMarker = new Ellipse
        {
            Width = 18,
            Height = 18,
            Fill = Brushes.White,
            Stroke = new SolidColorBrush(Color.FromRgb(76, 81, 89)),
            StrokeThickness = 1.3
        };
        // This initial top is replaced by UpdateHueControlVisual, which computes max(4, (36 - 18)
        // / 2) = 9, the same value.
        Canvas.SetTop(hueMarker, 9);
        hueMarkerLayer.Children.Add(hueMarker);
        hueArea.Children.Add(hueMarkerLayer);
        Grid.SetColumn(hueArea, 1);
        currentRow.Children.Add(hueArea);

        Button eyedropperButton = new Button
        {
            Content = "スポイト",
            Width = 86,
            Height = 32,
            ToolTip = "画面上の色をクリックして取得",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(eyedropperButton, 2);
        currentRow.Children.Add(eyedropperButton);
        Grid.SetRow(currentRow, 1);
        root.Children.Add(currentRow);

        Grid hexRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock hexLabel = new TextBlock
        {
            Text = "HEX",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(64, 69, 78))
        };
        Grid.SetColumn(hexLabel, 0);
        hexRow.Children.Add(hexLabel);

        TextBox hexBox = new TextBox
        {
            Height = 32,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
            Text = ColorToRgbHex(selected),
            ToolTip = "#RRGGBB 形式で直接入力できます"
        };
        Grid.SetColumn(hexBox, 1);
        hexRow.Children.Add(hexBox);
        Grid.SetRow(hexRow, 2);
        root.Children.Add(hexRow);

        StackPanel presetRow = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        TextBlock presetLabel = new TextBlock
        {
            Text = "プリセットカラー",
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(70, 75, 84)),
            Margin = new Thickness(0, 0, 0, 5)
        };
        presetRow.Children.Add(presetLabel);

        // The sixteen presets exactly fill the 8-by-2 uniform grid.
        string[] presetColors = new[]
        {
            "#000000", "#404040", "#808080", "#C0C0C0", "#FFFFFF",
            "#E53935", "#FB8C00", "#FDD835", "#43A047", "#00A6A6",
            "#1E88E5", "#5E35B1", "#8E24AA", "#D81B60", "#6D4C41", "#78909C"
        };
        System.Windows.Controls.Primitives.UniformGrid presetGrid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 8,
            Rows = 2
        };
        foreach (string hex in presetColors)
        {
            Button presetButton = new Button
            {
                Height = 27,
                Margin = new Thickness(2),
                Background = BrushFromHex(hex),
                BorderBrush = new SolidColorBrush(Color.FromRgb(185, 190, 198)),
                BorderThickness = new Thickness(1),
                Tag = hex,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                ToolTip = hex
            };
            // The template swaps the default button chrome for a plain Border bound to the
            // button's own Background, BorderBrush and BorderThickness, so each swatch shows its
            // preset color.
            FrameworkElementFactory presetBackgroundFactory = new FrameworkElementFactory(typeof(Border));
            presetBackgroundFactory.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            presetBackgroundFactory.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            presetBackgroundFactory.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            presetButton.Template = new ControlTemplate(typeof(Button)) { VisualTree = presetBackgroundFactory };
            // Each loop iteration captures its own hex, so every swatch applies its own color.
            presetButton.Click += (_, _) =>
            {
                selected = ParseRgbColorString(hex, selected);
                RgbToHsv(selected, out currentHue, out currentSaturation, out currentValue);
                // Writing the text fires TextChanged, but ApplyHex ignores it. UpdateDialogVisuals
                // then rewrites the box in the normalized form.
                hexBox.Text = hex;
                livePreview?.Invoke(ColorToRgbHex(selected));
                UpdateDialogVisuals();
            };
            presetGrid.Children.Add(presetButton);
        }
        presetRow.Children.Add(presetGrid);
        Grid.SetRow(presetRow, 3);
        root.Children.Add(presetRow);

        StackPanel buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Button okButton = new Button { Content = "OK", Width = 90, Height = 34, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        Button cancelButton = new Button { Content = "キャンセル", Width = 90, Height = 34, IsCancel = true };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        Grid.SetRow(buttons, 4);
        root.Children.Add(buttons);

        // Passes the current selection to the caller's callback, if one was given.
        void UpdateExternalPreview()
        {
            livePreview?.Invoke(ColorToRgbHex(selected));
        }


        // Redraws every visual from the shared state. The updatingHex flag covers the hex write,
        // so the TextChanged it raises is not parsed back into the state.
        void UpdateDialogVisuals()
        {
            if (updatingHex)
                return;

            updatingHex = true;
            hexBox.Text = ColorToRgbHex(selected);
            updatingHex = false;

            hueBase.Fill = new SolidColorBrush(HsvToRgb(currentHue, 1, 1));
            previewCircleHost.Background = new SolidColorBrush(selected);

            double width = svCanvas.ActualWidth;
            double height = svCanvas.ActualHeight;
            // Before layout, ActualWidth and ActualHeight are 0, so marker placement is skipped
            // until Loaded or SizeChanged runs this again. As a worked case, a 440-by-245 field
            // with saturation 0.5 and value 0.2 gives x = 220 and y = 196, so the outer ring's
            // top-left is at (211, 187).
            if (width > 1 && height > 1)
            {
                // The three layers fill the field; a Canvas gives its children no size of its own.
                hueBase.Width = whiteOverlay.Width = blackOverlay.Width = width;
                hueBase.Height = whiteOverlay.Height = blackOverlay.Height = height;
                double x = currentSaturation * width;
                double y = (1 - currentValue) * height;
                Canvas.SetLeft(svMarkerOuter, x - 9);
                Canvas.SetTop(svMarkerOuter, y - 9);
                Canvas.SetLeft(svMarker, x - 8);
                Canvas.SetTop(svMarker, y - 8);
            }

            UpdateHueControlVisual();
        }

        void UpdateHueControlVisual()
        {
            // The marker's left edge travels across the lane width minus the marker width, so the
            // marker never runs past either end. For example, with an area 300 wide, hue 180° gives
            // left = 141.
            double width = Math.Max(1, hueArea.ActualWidth - hueMarker.Width);
            double left = width * currentHue / 360.0;
            Canvas.SetLeft(hueMarker, left);
            Canvas.SetTop(hueMarker, Math.Max(4, (36 - hueMarker.Height) / 2));
        }

        // Maps a point to saturation and value. Clamping means a drag that leaves the field, while
        // the mouse is captured, pins the color at the edges. The Max(1, ...) avoids dividing by
        // zero before layout. For example, on a field 400 wide, X = 500 gives saturation 1 and Y =
        // -20 gives value 1.
        void UpdateFromSaturationValue(Point p)
        {
            double width = Math.Max(1, svCanvas.ActualWidth);
            double height = Math.Max(1, svCanvas.ActualHeight);
            currentSaturation = Math.Clamp(p.X / width, 0, 1);
            currentValue = 1 - Math.Clamp(p.Y / height, 0, 1);
            selected = HsvToRgb(currentHue, currentSaturation, currentValue);
            UpdateDialogVisuals();
            UpdateExternalPreview();
        }

        // This is the inverse of UpdateHueControlVisual: it subtracts half the marker width so the
        // marker's centre follows the pointer. In an area 300 wide, X = 150 gives (150 - 9) / 282
        // = 0.5, which is 180°.
        void UpdateFromHue(Point p)
        {
            double width = Math.Max(1, hueArea.ActualWidth - hueMarker.Width);
            currentHue = Math.Clamp((p.X - hueMarker.Width / 2.0) / width, 0, 1) * 360.0;
            selected = HsvToRgb(currentHue, currentSaturation, currentValue);
            UpdateDialogVisuals();
            UpdateExternalPreview();
        }

        // Parses the box text with ColorConverter and drops alpha. It redraws everything except
        // the hex box itself, so the text being typed is never rewritten under the caret.
        void ApplyHex()
        {
            if (updatingHex)
                return;

            // Only text that the user typed is applied. Programmatic writes such as a preset click
            // (hexBox.Text = hex) happen while the box has no focus, so they change
            // nothing here. Nor do the mouse-up calls from the SV field or the hue lane, unless
            // the box still holds keyboard focus.
            if (!hexBox.IsKeyboardFocusWithin)
                return;

            // Partly typed or invalid text throws, and the catch keeps the previous color until
            // the text parses.
            try
            {
                Color parsed = (Color)ColorConverter.ConvertFromString(hexBox.Text);
                selected = Color.FromRgb(parsed.R, parsed.G, parsed.B);
                RgbToHsv(selected, out currentHue, out currentSaturation, out currentValue);
                updatingHex = true;
                hueBase.Fill = new SolidColorBrush(HsvToRgb(currentHue, 1, 1));
                previewCircleHost.Background = new SolidColorBrush(selected);
                double width = svCanvas.ActualWidth;
                double height = svCanvas.ActualHeight;
                if (width > 1 && height > 1)
                {
                    double x = currentSaturation * width;
                    double y = (1 - currentValue) * height;
                    Canvas.SetLeft(svMarkerOuter, x - 9);
                    Canvas.SetTop(svMarkerOuter, y - 9);
                    Canvas.SetLeft(svMarker, x - 8);
                    Canvas.SetTop(svMarker, y - 8);
                }
                UpdateHueControlVisual();
                updatingHex = false;
                UpdateExternalPreview();
            }
            catch
            {
            }
        }

        // Capturing the mouse keeps the drag tracking even when the pointer leaves the field. The
        // capture is released on button up.
        svCanvas.MouseLeftButtonDown += (_, e) =>
        {
            svCanvas.CaptureMouse();
            UpdateFromSaturationValue(e.GetPosition(svCanvas));
            e.Handled = true;
        };
        svCanvas.MouseMove += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                UpdateFromSaturationValue(e.GetPosition(svCanvas));
        };
        svCanvas.MouseLeftButtonUp += (_, _) =>
        {
            svCanvas.ReleaseMouseCapture();
            ApplyHex();
        };

        // The hue lane uses the same press, drag and release pattern as the saturation/value
        // field.
        hueArea.MouseLeftButtonDown += (_, e) =>
        {
            hueArea.CaptureMouse();
            UpdateFromHue(e.GetPosition(hueArea));
            e.Handled = true;
        };
        hueArea.MouseMove += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                UpdateFromHue(e.GetPosition(hueArea));
        };
        hueArea.MouseLeftButtonUp += (_, _) =>
        {
            hueArea.ReleaseMouseCapture();
            ApplyHex();
        };

        // Every keystroke is applied as soon as the text parses. Enter and Tab apply it again
        // explicitly.
        hexBox.TextChanged += (_, _) => ApplyHex();
        hexBox.LostKeyboardFocus += (_, _) => ApplyHex();
        hexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
                ApplyHex();
        };
        // If picking fails while Escape is held down, the high bit from GetAsyncKeyState makes the
        // value negative. That case is treated as a cancel and returns silently; any other failure
        // shows a notice.
        eyedropperButton.Click += (_, _) =>
        {
            if (!TryPickScreenColor(out Color pickedColor))
            {
                if (PickerNativeMethods.GetAsyncKeyState(PickerNativeMethods.VK_ESCAPE) < 0)
                    return;
                ShowNoticeMessage("スポイトで色を取得できませんでした。", "スポイト取得");
                return;
            }

            selected = pickedColor;
            RgbToHsv(selected, out currentHue, out currentSaturation, out currentValue);
            UpdateDialogVisuals();
            UpdateExternalPreview();
        };
        // Takes the final color from the hex box text, passing the current selection along. It
        // then marks the dialog accepted, and setting DialogResult closes it.
        okButton.Click += (_, _) =>
        {
            selected = ParseRgbColorString(hexBox.Text, selected);
            accepted = true;
            dialog.DialogResult = true;
        };
        // This path, Esc through IsCancel, and closing from the title bar all leave accepted
        // false.
        cancelButton.Click += (_, _) =>
        {
            dialog.DialogResult = false;
        };
        // Runs the first full redraw once the dialog is loaded, when the field has a real size.
        dialog.Loaded += (_, _) =>
        {
            ApplyDialogWindowIcon(dialog);
            UpdateDialogVisuals();
        };
        // Resizing refits the gradient layers and moves both markers.
        svCanvas.SizeChanged += (_, _) => UpdateDialogVisuals();
        hueArea.SizeChanged += (_, _) => UpdateHueControlVisual();

        dialog.Content = root;
        // ShowDialog blocks until the dialog closes. Only the OK path leads to a returned color.
        dialog.ShowDialog();
        if (!accepted)
            return null;

        return ColorToRgbHex(selected);
    }


}
