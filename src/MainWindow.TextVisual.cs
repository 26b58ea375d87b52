using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.Windows.Media.TextFormatting;
using SkiaSharp;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace Rectalog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a wrap panel of fixed colour chips. Clicking a chip calls onSelected with that chip's
    /// hex string, and the hex is also kept in Tag. Each chip gets a minimal template, so it draws
    /// exactly its own background and border without the hover and pressed looks of the standard
    /// Button template.
    /// </summary>
    private WrapPanel CreateDialogColorPalette(Action<string> onSelected)
    {
        string[] colors = ["#111111", "#FFFFFF", "#E53935", "#F2994A", "#F2C94C", "#27AE60", "#00A8A8", "#2F80ED", "#6C5CE7", "#9B51E0", "#EB5757", "#7F8C8D"];
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
        foreach (var hex in colors)
        {
            var chip = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(2),
                Background = BrushFromHex(hex),
                BorderBrush = new SolidColorBrush(Color.FromRgb(184, 189, 197)),
                BorderThickness = new Thickness(1),
                Tag = hex,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null
            };

            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // The Border binds to the Button through TemplatedParent, so changing a chip's
            // Background, BorderBrush or BorderThickness later still shows in the template.
            borderFactory.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            borderFactory.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            borderFactory.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            template.VisualTree = borderFactory;
            chip.Template = template;

            // The foreach variable is fresh on each pass, so each lambda captures its own hex
            // rather than the last colour in the array.
            chip.Click += (_, _) => onSelected(hex);
            panel.Children.Add(chip);
        }

        return panel;
    }

    /// <summary>
    /// Works like CreateDialogColorPalette with nine gray levels from black to white, smaller 22px
    /// chips, and a tooltip that shows each chip's hex value.
    /// </summary>
    private WrapPanel CreateDialogGrayPalette(Action<string> onSelected)
    {
        string[] grays = ["#000000", "#202020", "#404040", "#606060", "#808080", "#A0A0A0", "#C0C0C0", "#E0E0E0", "#FFFFFF"];
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
        foreach (var hex in grays)
        {
            var chip = new Button
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(2),
                Background = BrushFromHex(hex),
                BorderBrush = new SolidColorBrush(Color.FromRgb(184, 189, 197)),
                BorderThickness = new Thickness(1),
                Tag = hex,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                ToolTip = hex
            };

            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            borderFactory.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            borderFactory.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            template.VisualTree = borderFactory;
            chip.Template = template;

            chip.Click += (_, _) => onSelected(hex);
            panel.Children.Add(chip);
        }

        return panel;
    }

    /// <summary>
    /// The Transparent background (not null) makes the whole stretched Border hit-testable. The
    /// thumb can therefore be grabbed anywhere in its area, while only the centred 8px white dot
    /// with a black edge is visible.
    /// </summary>
    private static ControlTemplate CreateRotateThumbTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));
        var hitArea = new FrameworkElementFactory(typeof(Border));
        hitArea.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        hitArea.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        hitArea.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        root.AppendChild(hitArea);

        var dot = new FrameworkElementFactory(typeof(Border));
        dot.SetValue(FrameworkElement.WidthProperty, 8.0);
        dot.SetValue(FrameworkElement.HeightProperty, 8.0);
        dot.SetValue(Border.BackgroundProperty, Brushes.White);
        dot.SetValue(Border.BorderBrushProperty, Brushes.Black);
        dot.SetValue(Border.BorderThicknessProperty, new Thickness(1.0));
        dot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Snapping and layout rounding keep the 1px edge of the small dot sharp instead of blurred
        // across device pixels.
        dot.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        dot.SetValue(FrameworkElement.UseLayoutRoundingProperty, true);
        root.AppendChild(dot);

        var template = new ControlTemplate(typeof(Thumb));
        template.VisualTree = root;
        return template;
    }


    /// <summary>
    /// Uses the same transparent hit area as the rotate thumb, so the full button rectangle takes
    /// clicks. The icon is a 24x24 canvas inside a left-aligned Viewbox.
    /// </summary>
    private static ControlTemplate CreateDeleteButtonTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));
        var hitArea = new FrameworkElementFactory(typeof(Border));
        hitArea.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        hitArea.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        hitArea.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        root.AppendChild(hitArea);

        var icon = new FrameworkElementFactory(typeof(Viewbox));
        icon.SetValue(FrameworkElement.WidthProperty, 24.0);
        icon.SetValue(FrameworkElement.HeightProperty, 24.0);
        icon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(Viewbox.StretchProperty, Stretch.Fill);
        icon.SetValue(Viewbox.StretchDirectionProperty, StretchDirection.Both);
        var canvas = new FrameworkElementFactory(typeof(Canvas));
        canvas.SetValue(FrameworkElement.WidthProperty, 24.0);
        canvas.SetValue(FrameworkElement.HeightProperty, 24.0);
        canvas.SetValue(UIElement.ClipToBoundsProperty, false);
        icon.AppendChild(canvas);

        // Each call appends one more line to the shared canvas factory, so call order sets drawing
        // order: lines added later are painted on top of earlier ones.
        void AddXLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness)
        {
            var line = new FrameworkElementFactory(typeof(Line));
            line.SetValue(Line.X1Property, x1);
            line.SetValue(Line.Y1Property, y1);
            line.SetValue(Line.X2Property, x2);
            line.SetValue(Line.Y2Property, y2);
            line.SetValue(Shape.StrokeProperty, stroke);
            line.SetValue(Shape.StrokeThicknessProperty, thickness);
            line.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            line.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            line.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            line.SetValue(FrameworkElement.UseLayoutRoundingProperty, true);
            canvas.AppendChild(line);
        }

        // 太い白×の上に黒い×を重ねます。
        AddXLine(6.0, 6.0, 18.0, 18.0, Brushes.White, 4.0);
        AddXLine(18.0, 6.0, 6.0, 18.0, Brushes.White, 4.0);
        // The black strokes must come after the white ones. Reversed, the 4px white strokes would
        // hide the 1.8px black ones.
        AddXLine(6.0, 6.0, 18.0, 18.0, Brushes.Black, 1.8);
        AddXLine(18.0, 6.0, 6.0, 18.0, Brushes.Black, 1.8);
        root.AppendChild(icon);

        var template = new ControlTemplate(typeof(Button));
        template.VisualTree = root;
        return template;
    }
    // 文字オブジェクトの見た目は WPF の Grid/TextBlock で作らず、
    // MainWindow.SkiaBridge.cs 側の Skia ブリッジ画像で描画します。
    private Grid BuildTextVisual(TextItemStyle style, FontFamily fontFamily, double fontSize, string colorHex)
    {
        // 作成・編集時はフォントサイズを自動補正しません。選択したpt数のまま
        // Skia に渡し、Canvas／画像から文字がはみ出しても切られないようにします。
        double safeFontSize = Math.Clamp(fontSize, 6.0, MaxTextFontSize);
        // The container is sized from Skia's measurement of the text, not from WPF layout, so it
        // matches what the Skia bridge actually draws.
        SKSize skiaMetrics = MeasureSkiaBridgeTextContent(style, fontFamily.Source, (float)safeFontSize);
        // With an outline, the padding grows with the stroke so the stroke is not cut off. For
        // example, OutlineThickness 4 gives pad 6 and innerPad 9, so the width becomes the
        // measured width plus 18. With no outline, pad is 2 and innerPad is 5, adding 10.
        double skiaPad = style.OutlineEnabled ? Math.Max(2.0, style.OutlineThickness + 2.0) : 2.0;
        double skiaInnerPad = 3.0 + skiaPad;

        // Math.Max(1.0, …) keeps the Grid at a positive size even if the measurement comes back as
        // zero.
        var container = new Grid
        {
            Width = Math.Max(1.0, skiaMetrics.Width + skiaInnerPad * 2.0),
            Height = Math.Max(1.0, skiaMetrics.Height + skiaInnerPad * 2.0),
            ClipToBounds = false,
            Background = Brushes.Transparent
        };

        // 実描画：WPF文字ではなく OnPaintSurface で Skia Surface へ描く。
        var contentText = new TextBlock
        {
            Tag = "TextContent",
            Text = string.IsNullOrWhiteSpace(style.SourceText) ? "テキスト" : style.SourceText,
            FontFamily = fontFamily,
            FontSize = safeFontSize,
            FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = BrushFromHex(colorHex),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        // The hidden TextBlock holds the text settings in the tree. It shows placeholder text when
        // SourceText is null or whitespace, and being Collapsed and not hit-testable, it takes no
        // space and no clicks.
        container.Children.Add(contentText);

        return container;
    }

    /// <summary>
    /// The style is cached on the item's DataContext, so every later call returns the same instance
    /// and changes to it persist. On the first call, the style is cloned from the current global
    /// text style, and only SourceText is taken from the item's hidden TextBlock.
    /// </summary>
    private TextItemStyle GetTextItemStyle(Grid item)
    {
        if (item.DataContext is TextItemStyle existing)
            return existing;

        var style = currentTextStyle.Clone();
        var contentText = FindDescendant<TextBlock>(item, "TextContent");
        if (contentText is not null)
            style.SourceText = contentText.Text;
        item.DataContext = style;
        return style;
    }

    /// <summary>
    /// 文字編集時はレイアウトを自動調整しません。
    /// 選択したptサイズを維持し、Canvasやキャンバスを通り越す場合は
    /// Skia Surface 側できれいにはみ出してよい仕様です。
    /// </summary>
    private double ClampTextFontSize(TextItemStyle style, FontFamily fontFamily, double requestedFontSize, string colorHex)
    {
        // The result depends only on requestedFontSize. For example, 4 becomes 6, and anything
        // above MaxTextFontSize becomes MaxTextFontSize.
        return Math.Clamp(requestedFontSize, 6.0, MaxTextFontSize);
    }
    /// <summary>
    /// Items without a SelectionBorder are left untouched. The measurement and padding math must
    /// stay identical to BuildTextVisual, or a rebuilt item and a freshly built one would get
    /// different container sizes.
    /// </summary>
    private void RebuildTextItemVisual(Grid item, FontFamily fontFamily, double fontSize, string colorHex, bool resizeToContent)
    {
        var style = GetTextItemStyle(item);
        var selection = FindDescendant<Border>(item, "SelectionBorder");
        if (selection is null)
            return;

        double safeFontSize = Math.Clamp(fontSize, 6.0, MaxTextFontSize);
        SKSize metrics = MeasureSkiaBridgeTextContent(style, fontFamily.Source, (float)safeFontSize);
        double pad = style.OutlineEnabled ? Math.Max(2.0, style.OutlineThickness + 2.0) : 2.0;
        double innerPad = 3.0 + pad;
        double containerWidth = Math.Max(1.0, metrics.Width + innerPad * 2.0);
        double containerHeight = Math.Max(1.0, metrics.Height + innerPad * 2.0);

        // If the border's child is missing or is not a Grid, a new Grid replaces it.
        var container = selection.Child as Grid;
        if (container is null)
        {
            container = new Grid
            {
                Width = containerWidth,
                Height = containerHeight,
                ClipToBounds = false,
                Background = Brushes.Transparent
            };
            selection.Child = container;
        }

        // Sizes are reassigned even for a newly created Grid, so the reuse path and the creation
        // path end in the same state.
        container.Width = containerWidth;
        container.Height = containerHeight;
        container.Background = Brushes.Transparent;

        var content = FindDescendant<TextBlock>(container, "TextContent");
        if (content is null)
        {
            content = new TextBlock
            {
                Tag = "TextContent",
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            container.Children.Add(content);
        }

        // 実描画：この TextBlock は Skia Surface の測定・派生画像作成用の見え消しデータです。
        content.Text = string.IsNullOrWhiteSpace(style.SourceText) ? "テキスト" : style.SourceText;
        content.FontFamily = fontFamily;
        content.FontSize = safeFontSize;
        content.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
        content.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        content.Foreground = BrushFromHex(colorHex);
        // Opacity is reset to fully opaque on every rebuild, whatever it was set to before.
        item.Opacity = 1.0;

        // 編集時のリサイズハンドルは見た目のTextBlockではなく、外側Gridを使います。
        // これで実際に見えている文字サイズとドラッグ可能範囲がズレません。
        if (resizeToContent)
        {
            // The outer item gets 10px of extra space around the container. Its width never drops
            // below the rotate handle size and its height never drops below 28. When
            // resizeToContent is false, the item keeps its size and a larger container can spill
            // past it, since clipping is off.
            item.Width = Math.Max(BaseRotateHandleSize, containerWidth + 10.0);
            item.Height = Math.Max(28.0, containerHeight + 10.0);
        }

        // The chrome scaling and the Skia redraw run last, after every size and text property
        // above has been updated.
        UpdateTextChromeScale(item);
        RequestSkiaBridgeRedraw();
    }

    /// <summary>
    /// Sets the size on the container's direct TextBlock children only. The value is not clamped
    /// here, and the container is not re-measured and no redraw is requested.
    /// </summary>
    private void SetAllTextVisualFontSizes(Grid item, double fontSize)
    {
        // 画面に出る文字はSkia Bridge画像の容器で作るため、見え消しTextBlockのptも揃えます。
        // 次回の派生画像作成時もこの値が使われます。
        var selection = FindDescendant<Border>(item, "SelectionBorder");
        // The method does nothing when the item has no SelectionBorder or its child is not a Grid.
        if (selection?.Child is not Grid container)
            return;
        foreach (var content in container.Children.OfType<TextBlock>())
            content.FontSize = fontSize;
    }

    private void PositionTextItemByAnchor(Grid item, string anchor)
    {
        // Left-column anchors snap to x = 0, middle-column anchors centre the item, and any other
        // string, including an unknown one, goes to the right edge. For example, with a canvas 800
        // wide and an item 200 wide, centring gives 300 and the right edge gives 600. The Math.Max
        // pins an item wider than the canvas at 0.
        double left = anchor is "左上" or "左" or "左下"
            ? 0
            : anchor is "上" or "中央" or "下"
                ? Math.Max(0, (DrawingCanvas.Width - item.Width) / 2)
                : Math.Max(0, DrawingCanvas.Width - item.Width);
        // Rows follow the same scheme as columns: top, vertically centred, or bottom for any other
        // anchor.
        double top = anchor is "左上" or "上" or "右上"
            ? 0
            : anchor is "左" or "中央" or "右"
                ? Math.Max(0, (DrawingCanvas.Height - item.Height) / 2)
                : Math.Max(0, DrawingCanvas.Height - item.Height);
        Canvas.SetLeft(item, left);
        Canvas.SetTop(item, top);
    }

    /// <summary>
    /// True only while the text settings window is open and the item being edited is tagged as a
    /// text item.
    /// </summary>
    private bool IsTextExclusiveEditActive
        => textSettingsWindow is not null && textEditingItem is not null && textEditingItem.Tag?.ToString() == "TextItem";

    private void SetTextExclusiveEditLock(bool locked)
    {
        // Each panel is null-checked before use. While locked, the file toolbar and both side
        // panels are disabled, so only the text editing window stays usable.
        if (FileToolbarPanel is not null) FileToolbarPanel.IsEnabled = !locked;
        if (LeftControlPanel is not null) LeftControlPanel.IsEnabled = !locked;
        if (RightControlPanel is not null) RightControlPanel.IsEnabled = !locked;
        // The text navigation controls are refreshed only on unlock, when the panels become usable
        // again.
        if (!locked) UpdateTextNavigationControls();
    }

    /// <summary>
    /// Returns true when the caller should abandon its action. In that case it brings the text
    /// settings window to the front and explains in the status bar that only this text can be
    /// edited until OK or Cancel is pressed.
    /// </summary>
    private bool BlockNonTextActionDuringTextEdit()
    {
        if (!IsTextExclusiveEditActive) return false;
        textSettingsWindow?.Activate();
        StatusText.Text = "文字編集中です。この文字だけを編集できます。OK またはキャンセルで終了してください。";
        return true;
    }
}
