/*
 * Builds the whole window in code. InitializeComponent creates a root grid with three rows: a
 * header toolbar, a three-column main area (tools, workspace, settings) and a status bar. A help
 * overlay spans all three rows. Each control is stored in a field, and its events are hooked as it
 * is created. Local helpers create a control, hook its handler and add it to a parent, so that
 * parent must exist first: LeftControlPanel before AddCategory, InteractionCanvas before
 * AddCropHandle, and BubbleTransformAdorner before AddBubbleResizeHandle.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Svg.Skia;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfCursors = System.Windows.Input.Cursors;
using WpfThumb = System.Windows.Controls.Primitives.Thumb;
using WpfRepeatButton = System.Windows.Controls.Primitives.RepeatButton;
using WpfPanel = System.Windows.Controls.Panel;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace Rectalog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Toolbar buttons also get TopMenuButton_PreviewMouseLeftButtonDown; InformationButton sits
    /// beside the toolbar panel without it. SaveButton and ResizeButton start disabled.
    /// </summary>
    internal StackPanel FileToolbarPanel;
    internal WpfButton TopNewImageButton;
    internal WpfButton TopOpenImageButton;
    internal WpfButton SaveButton;
    internal WpfButton GridButton;
    internal WpfButton ResizeButton;
    internal WpfButton MarginButton;
    internal WpfButton UndoButton;
    internal WpfButton RedoButton;
    internal WpfButton InformationButton;
    internal TextBlock FileNameText;
    internal TextBlock FileSizeText;

    internal StackPanel LeftControlPanel;
    internal WpfButton SelectToolButton;
    internal WpfButton TextToolButton;
    /// <summary>
    /// Freehand and Draw share DrawCategoryButton_Click, and their CommandParameter ("Freehand" or
    /// "Shapes") tells the handler which one was pressed.
    /// </summary>
    internal WpfButton FreehandToolButton;
    internal WpfButton DrawToolButton;
    internal WpfButton IconToolButton;
    internal WpfButton CropToolButton;
    internal Border SelectCategoryPanel;
    internal Border TextCategoryPanel;
    internal WpfButton AddNewTextButton;
    internal WpfButton EditSelectedTextButton;
    internal WpfButton PreviousTextButton;
    internal WpfButton NextTextButton;
    internal Border DrawingSettingsPanel;
    internal WpfComboBox ShapeTypeComboBox;
    internal WpfButton DrawColorButton;
    internal Border DrawColorPreview;
    internal Slider DrawStrokeWidthSlider;
    internal TextBlock DrawStrokeWidthValueText;
    internal Slider DrawOpacitySlider;
    internal TextBlock DrawOpacityValueText;
    internal Grid PenStabilizationRow;
    internal Slider PenStabilizationSlider;
    internal TextBlock PenStabilizationValueText;
    internal WpfButton PreviousShapeButton;
    internal WpfButton NextShapeButton;
    internal WpfButton DrawCategoryHelpText;
    internal WpfButton DrawExistingHelpText;
    internal Border IconCategoryPanel;
    internal WpfImage IconPreviewImage;
    internal TextBlock IconPreviewEmptyText;
    internal TextBlock IconNameText;
    internal WpfButton ChooseIconButton;
    internal WpfButton IconColorButton;
    internal Border IconColorPreview;
    internal Slider IconOpacitySlider;
    internal TextBlock IconOpacityText;
    internal WpfButton PlaceIconButton;
    internal WpfButton PreviousIconButton;
    internal WpfButton NextIconButton;
    internal WpfButton BubbleToolButton;
    /// <summary>
    /// AddCategory collapses the other category panels, but this one starts visible. It follows
    /// BubbleToolButton, which is added after the icon category.
    /// </summary>
    internal Border BubbleSettingsPanel;
    internal WpfComboBox BubbleTypeComboBox;
    internal WpfComboBox BubbleTailComboBox;
    internal WpfButton BubbleFillColorButton;
    internal Border BubbleFillColorPreview;
    internal WpfButton BubbleStrokeColorButton;
    internal Border BubbleStrokeColorPreview;
    /// <summary>
    /// Starts at "2". Two repeat buttons tagged "-1" and "+1" share BubbleStrokeWidthStep_Click and
    /// keep firing while held.
    /// </summary>
    internal WpfTextBox BubbleStrokeWidthTextBox;
    internal Border CropSettingsInlinePanel;
    internal WpfButton CropFreeModeButton;
    internal WpfButton CropFixedModeButton;
    internal StackPanel CropFixedOptionsPanel;
    internal WpfTextBox CropWidthTextBox;
    internal WpfTextBox CropHeightTextBox;
    internal WpfButton CropInlineExecuteButton;

    internal Grid WorkspaceHost;
    /// <summary>
    /// Added to WorkspaceHost before the scroll viewer, navigator and empty-state panel, so it is
    /// drawn beneath them.
    /// </summary>
    internal SKElement SkiaBridgeSurface;
    internal ScrollViewer WorkspaceScrollViewer;
    internal Border WorkspacePanArea;
    internal Grid EditorRoot;
    /// <summary>
    /// As a LayoutTransform, the scale changes EditorRoot's measured size, so zooming also changes
    /// the scroll extent.
    /// </summary>
    internal ScaleTransform EditorScaleTransform;
    internal Grid EditorSurface;
    internal WpfImage BaseImage;
    internal WpfRectangle GridOverlay;
    /// <summary>
    /// The transparent background makes empty areas clickable. InteractionCanvas, added later, lies
    /// on top with no background, so clicks on its empty areas pass through.
    /// </summary>
    internal Canvas DrawingCanvas;
    internal Canvas InteractionCanvas;
    internal System.Windows.Shapes.Path CropMask;
    internal WpfRectangle MosaicSelectionRectangle;
    internal WpfRectangle CropSelectionRectangle;
    internal WpfRectangle CropSelectionContrastRectangle;
    /// <summary>
    /// Each handle carries its direction in Tag, starts collapsed and shares the three crop drag
    /// handlers.
    /// </summary>
    internal WpfThumb CropHandleTopLeft;
    internal WpfThumb CropHandleTop;
    internal WpfThumb CropHandleTopRight;
    internal WpfThumb CropHandleLeft;
    internal WpfThumb CropHandleRight;
    internal WpfThumb CropHandleBottomLeft;
    internal WpfThumb CropHandleBottom;
    internal WpfThumb CropHandleBottomRight;
    internal WpfRectangle PenSelectionFrame;
    internal Grid BubbleTransformAdorner;
    internal WpfRectangle BubbleSelectionFrame;
    internal WpfThumb BubbleRotateHandle;
    /// <summary>
    /// Only the four side handles are stored in fields; the corner handles are created but not
    /// kept. The rotate handle sits 24 px above the frame.
    /// </summary>
    internal WpfThumb BubbleHandleTop;
    internal WpfThumb BubbleHandleLeft;
    internal WpfThumb BubbleHandleRight;
    internal WpfThumb BubbleHandleBottom;
    /// <summary>
    /// Pinned bottom-right with a 24 px margin. The hint text is not hit-testable, so drags over it
    /// reach NavigatorCanvas.
    /// </summary>
    internal Border NavigatorPanel;
    internal Canvas NavigatorCanvas;
    internal Border NavigatorImageBorder;
    internal WpfImage NavigatorImage;
    internal WpfRectangle NavigatorViewportRect;
    internal TextBlock NavigatorHintText;
    internal StackPanel EmptyStatePanel;

    internal StackPanel RightControlPanel;
    internal WpfButton ImageProcessingButton;
    internal WpfButton MosaicButton;
    internal WpfButton BubbleButton;
    internal WpfButton PaintBucketButton;
    internal WpfButton RotateLeftButton;
    internal WpfButton RotateRightButton;
    internal WpfButton MirrorButton;
    internal WpfButton FlipVerticalButton;
    internal WpfButton ImageImportButton;
    internal WpfButton ClipboardPasteButton;
    internal WpfButton SvgMaterialButton;
    internal StackPanel ObjectOpacityPanel;
    internal TextBlock ObjectOpacityText;
    internal Slider ObjectOpacitySlider;
    internal WpfButton BringToFrontButton;
    internal WpfButton BringForwardButton;
    internal WpfButton SendBackwardButton;
    internal WpfButton SendToBackButton;
    internal WpfButton DeleteSelectedObjectButton;
    internal WpfButton MergeObjectsButton;
    /// <summary>
    /// Item tags are file extensions, with ".webp" selected at start. QualitySlider runs from 1 to
    /// 100 and starts at 90.
    /// </summary>
    internal WpfComboBox SaveFormatComboBox;
    internal Slider QualitySlider;
    internal TextBlock QualityText;
    internal WpfCheckBox PreserveTransparencyCheckBox;
    internal TextBlock TransparencySaveNoteText;
    internal WpfButton EstimateButton;
    internal TextBlock EstimatedSizeText;
    internal TextBlock ActiveToolText;
    internal StackPanel SelectSettingsPanel;
    internal StackPanel CropSettingsPanel;
    internal StackPanel TextSettingsPanel;
    internal WpfButton AddTextButton;
    internal WpfTextBox TextInputBox;
    internal WpfComboBox FontFamilyComboBox;
    /// <summary>
    /// Editable, so any size can be typed; LostFocus handles typed text, which starts as "48".
    /// </summary>
    internal WpfComboBox FontSizeComboBox;
    /// <summary>
    /// Both palettes use the same twelve colours, and each swatch keeps its hex string in Tag.
    /// </summary>
    internal WrapPanel TextColorPalette;
    internal WpfButton AdvancedTextColorButton;
    internal TextBlock TextAngleText;
    internal WpfButton TextDoneButton;
    internal WrapPanel StrokeColorPalette;
    internal WpfButton AdvancedStrokeColorButton;
    internal Slider StrokeWidthSlider;
    internal TextBlock StrokeWidthText;

    internal TextBlock StatusText;
    internal TextBlock ImageInfoText;
    internal WpfButton PreviousObjectButton;
    internal WpfButton NextObjectButton;
    /// <summary>
    /// Runs from -180 to 180. Like the opacity sliders, it hooks mouse-up, lost capture and key-up,
    /// where a change ends.
    /// </summary>
    internal Slider ObjectRotationSlider;
    internal TextBlock ObjectRotationText;
    internal WpfButton ResetObjectRotationButton;
    /// <summary>
    /// Tags use the invariant culture, so a level of 0.5 gives header "50%" and tag "0.5" in any
    /// locale.
    /// </summary>
    internal WpfButton ZoomButton;

    /// <summary>
    /// Added last and spanning every row, so it covers the window. It starts collapsed, fully
    /// transparent and not hit-testable, with its card shifted 8 px down.
    /// </summary>
    internal Grid HelpOverlay;
    internal Border HelpOverlayCard;
    internal TranslateTransform HelpOverlayTranslate;
    internal TextBlock HelpOverlayText;

    /// <summary>
    /// AddSlider sets Value, and AddComboBox selects the item whose tag matches, before hooking the
    /// change handler, so starting values never fire it. Without selectedTag, nothing is selected.
    /// </summary>
    public void InitializeComponent()
    {
        Title = "Rectalog";
        Width = 1280;
        Height = 820;
        PreviewKeyDown += Window_KeyDown;
        PreviewKeyUp += Window_KeyUp;
        AllowDrop = true;
        DragOver += Window_DragOver;
        Drop += Window_Drop;
        Closing += Window_Closing;

        WpfButton AddButton(WpfPanel parent, RoutedEventHandler click, string? content = null)
        {
            var button = new WpfButton { Content = content };
            button.Click += click;
            parent.Children.Add(button);
            return button;
        }

        WpfButton AddTopMenuButton(RoutedEventHandler click, string content)
        {
            var button = AddButton(FileToolbarPanel, click, content);
            button.PreviewMouseLeftButtonDown += TopMenuButton_PreviewMouseLeftButtonDown;
            return button;
        }

        WpfButton AddColorButton(WpfPanel parent, RoutedEventHandler click, string caption, string hex, out Border preview)
        {
            var button = AddButton(parent, click);
            preview = new Border { Width = 28, Height = 16, Background = BrushFromHex(hex) };
            button.Content = preview;
            button.ToolTip = caption;
            return button;
        }

        void AddColorSwatch(WpfPanel palette, RoutedEventHandler click, string hex)
        {
            var swatch = AddButton(palette, click);
            swatch.Tag = hex;
            swatch.Background = BrushFromHex(hex);
            swatch.Width = 22;
            swatch.Height = 22;
        }

        TextBlock AddText(WpfPanel parent, string initialText = "")
        {
            var text = new TextBlock { Text = initialText };
            parent.Children.Add(text);
            return text;
        }

        Slider AddSlider(WpfPanel parent, RoutedPropertyChangedEventHandler<double> changed, string caption, double minimum, double maximum, double value)
        {
            var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, ToolTip = caption };
            slider.ValueChanged += changed;
            parent.Children.Add(slider);
            return slider;
        }

        WpfComboBox AddComboBox(WpfPanel parent, SelectionChangedEventHandler changed, string caption, string? selectedTag = null, params (string Content, string Tag)[] items)
        {
            var comboBox = new WpfComboBox { ToolTip = caption };
            foreach (var (content, tag) in items)
            {
                var item = new ComboBoxItem { Content = content, Tag = tag };
                comboBox.Items.Add(item);
                if (tag == selectedTag)
                    comboBox.SelectedItem = item;
            }
            comboBox.SelectionChanged += changed;
            parent.Children.Add(comboBox);
            return comboBox;
        }

        StackPanel AddCategory(out Border panel, Visibility visibility = Visibility.Collapsed)
        {
            var content = new StackPanel();
            panel = new Border { Child = content, Visibility = visibility };
            LeftControlPanel.Children.Add(panel);
            return content;
        }

        WpfThumb AddCropHandle(string direction)
        {
            var handle = new WpfThumb { Tag = direction, Visibility = Visibility.Collapsed };
            handle.DragStarted += CropHandle_DragStarted;
            handle.DragCompleted += CropHandle_DragCompleted;
            handle.DragDelta += CropHandle_DragDelta;
            InteractionCanvas.Children.Add(handle);
            return handle;
        }

        WpfThumb AddBubbleResizeHandle(string direction)
        {
            var handle = new WpfThumb
            {
                Tag = direction,
                Width = 10,
                Height = 10,
                // Centred on the frame's edge, 7 px outside the bubble, where ResizeBubbleAllowFlip
                // expects the grab point (its selectionPadding).
                Margin = new Thickness(-5),
                HorizontalAlignment = direction.Contains("Left") ? HorizontalAlignment.Left : direction.Contains("Right") ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                VerticalAlignment = direction.Contains("Top") ? VerticalAlignment.Top : direction.Contains("Bottom") ? VerticalAlignment.Bottom : VerticalAlignment.Center
            };
            handle.DragStarted += BubbleResizeHandle_DragStarted;
            handle.DragDelta += BubbleResizeHandle_DragDelta;
            handle.DragCompleted += BubbleTransform_DragCompleted;
            BubbleTransformAdorner.Children.Add(handle);
            return handle;
        }

        var rootGrid = new Grid();
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(new RowDefinition());
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = rootGrid;

        // Header: file toolbar and file information
        var headerPanel = new StackPanel { Orientation = WpfOrientation.Horizontal };
        rootGrid.Children.Add(headerPanel);

        FileToolbarPanel = new StackPanel { Orientation = WpfOrientation.Horizontal };
        headerPanel.Children.Add(FileToolbarPanel);
        TopNewImageButton = AddTopMenuButton(NewImage_Click, "新規作成");
        TopOpenImageButton = AddTopMenuButton(OpenImage_Click, "画像を開く");
        SaveButton = AddTopMenuButton(SaveImage_Click, "保存");
        SaveButton.IsEnabled = false;
        GridButton = AddTopMenuButton(GridButton_Click, "グリッド");
        ResizeButton = AddTopMenuButton(ResizeButton_Click, "リサイズ");
        ResizeButton.IsEnabled = false;
        MarginButton = AddTopMenuButton(MarginButton_Click, "余白");
        UndoButton = AddTopMenuButton(Undo_Click, "元に戻す");
        RedoButton = AddTopMenuButton(Redo_Click, "やり直す");
        InformationButton = AddButton(headerPanel, InformationButton_Click, "情報");
        FileNameText = AddText(headerPanel);
        FileSizeText = AddText(headerPanel);

        var mainGrid = new Grid();
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(mainGrid, 1);
        rootGrid.Children.Add(mainGrid);

        // Left panel: tools and their settings
        LeftControlPanel = new StackPanel();
        mainGrid.Children.Add(LeftControlPanel);
        SelectToolButton = AddButton(LeftControlPanel, ToolButton_Click, "選択・移動");
        TextToolButton = AddButton(LeftControlPanel, ToolButton_Click, "文字");
        FreehandToolButton = AddButton(LeftControlPanel, DrawCategoryButton_Click, "描画");
        FreehandToolButton.CommandParameter = "Freehand";
        DrawToolButton = AddButton(LeftControlPanel, DrawCategoryButton_Click, "図形・線");
        DrawToolButton.CommandParameter = "Shapes";
        IconToolButton = AddButton(LeftControlPanel, IconToolButton_Click, "アイコン");
        CropToolButton = AddButton(LeftControlPanel, ToolButton_Click, "トリミング");

        var selectCategory = AddCategory(out SelectCategoryPanel);
        AddButton(selectCategory, HelpTextButton_Click, "画像上のオブジェクトをクリックして選択し、ドラッグで移動します。矢印キーで1px（Shift+矢印で10px）動かせます。Deleteで削除、Escで選択を解除します。");

        var textCategory = AddCategory(out TextCategoryPanel);
        AddNewTextButton = AddButton(textCategory, TextToolButton_Click, "新しい文字");
        EditSelectedTextButton = AddButton(textCategory, EditSelectedTextButton_Click, "文字を編集");
        PreviousTextButton = AddButton(textCategory, PreviousTextButton_Click, "◀");
        NextTextButton = AddButton(textCategory, NextTextButton_Click, "▶");
        AddButton(textCategory, HelpTextButton_Click, "「新しい文字」で文字を作成し、設定画面で内容・フォント・色などを決めてOKで確定します。作成済みの文字は◀ ▶で選び、「文字を編集」で変更できます。");

        var drawCategory = AddCategory(out DrawingSettingsPanel);
        ShapeTypeComboBox = AddComboBox(drawCategory, ShapeTypeComboBox_SelectionChanged, "種類");
        DrawColorButton = AddColorButton(drawCategory, DrawColorButton_Click, "色", strokeColorHex, out DrawColorPreview);
        DrawStrokeWidthSlider = AddSlider(drawCategory, DrawStrokeWidthSlider_ValueChanged, "太さ", 1, 60, 4);
        DrawStrokeWidthValueText = AddText(drawCategory);
        DrawOpacitySlider = AddSlider(drawCategory, DrawOpacitySlider_ValueChanged, "不透明度 (%)", 1, 100, 100);
        DrawOpacityValueText = AddText(drawCategory);
        PenStabilizationRow = new Grid();
        PenStabilizationRow.ColumnDefinitions.Add(new ColumnDefinition());
        PenStabilizationRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        drawCategory.Children.Add(PenStabilizationRow);
        PenStabilizationSlider = AddSlider(PenStabilizationRow, PenStabilizationSlider_ValueChanged, "手ぶれ補正", 0, 20, 5);
        PenStabilizationValueText = AddText(PenStabilizationRow, PenStabilizationSlider.Value.ToString("0"));
        Grid.SetColumn(PenStabilizationValueText, 1);
        PreviousShapeButton = AddButton(drawCategory, PreviousShapeButton_Click, "◀");
        NextShapeButton = AddButton(drawCategory, NextShapeButton_Click, "▶");
        DrawCategoryHelpText = AddButton(drawCategory, HelpTextButton_Click);
        DrawExistingHelpText = AddButton(drawCategory, HelpTextButton_Click);

        var iconCategory = AddCategory(out IconCategoryPanel);
        IconPreviewImage = new WpfImage();
        iconCategory.Children.Add(IconPreviewImage);
        IconPreviewEmptyText = AddText(iconCategory);
        IconNameText = AddText(iconCategory);
        ChooseIconButton = AddButton(iconCategory, ChooseIconButton_Click, "アイコンを選ぶ");
        IconColorButton = AddColorButton(iconCategory, IconColorButton_Click, "色", bootstrapIconColorHex, out IconColorPreview);
        IconOpacitySlider = AddSlider(iconCategory, IconOpacitySlider_ValueChanged, "不透明度 (%)", 0, 100, 100);
        IconOpacitySlider.PreviewMouseLeftButtonUp += IconOpacitySlider_MouseButtonUp;
        IconOpacitySlider.LostMouseCapture += IconOpacitySlider_LostMouseCapture;
        IconOpacitySlider.PreviewKeyUp += IconOpacitySlider_KeyUp;
        IconOpacityText = AddText(iconCategory);
        PlaceIconButton = AddButton(iconCategory, PlaceIconButton_Click, "配置");
        PreviousIconButton = AddButton(iconCategory, PreviousIconButton_Click, "◀");
        NextIconButton = AddButton(iconCategory, NextIconButton_Click, "▶");
        AddButton(iconCategory, HelpTextButton_Click, "「アイコンを選ぶ」で一覧から選び、色と不透明度を決めて「配置」で画像に追加します。作成済みのアイコンは◀ ▶で選択できます。");

        BubbleToolButton = AddButton(LeftControlPanel, ToolButton_Click, "吹き出し");

        var bubbleCategory = AddCategory(out BubbleSettingsPanel, Visibility.Visible);
        BubbleTypeComboBox = AddComboBox(bubbleCategory, BubbleSetting_Changed, "種類", "Oval",
            new[] { "Oval", "Rounded", "Square", "Cloud", "Jagged", "Caption", "Design01" }.Select(type => (GetBubbleTypeLabel(type), type)).ToArray());
        BubbleTailComboBox = AddComboBox(bubbleCategory, BubbleSetting_Changed, "しっぽの向き", "BottomLeft",
            new[] { "TopLeft", "TopRight", "Left", "Right", "BottomLeft", "Center", "BottomRight" }.Select(tail => (GetBubbleTailLabel(tail), tail)).ToArray());
        BubbleFillColorButton = AddColorButton(bubbleCategory, BubbleFillColorButton_Click, "塗りの色", bubbleFillColorHex, out BubbleFillColorPreview);
        BubbleStrokeColorButton = AddColorButton(bubbleCategory, BubbleStrokeColorButton_Click, "線の色", bubbleStrokeColorHex, out BubbleStrokeColorPreview);
        var bubbleStrokeWidthRow = new StackPanel { Orientation = WpfOrientation.Horizontal };
        bubbleCategory.Children.Add(bubbleStrokeWidthRow);
        BubbleStrokeWidthTextBox = new WpfTextBox { Text = "2", ToolTip = "線の太さ" };
        BubbleStrokeWidthTextBox.TextChanged += BubbleStrokeWidthTextBox_TextChanged;
        bubbleStrokeWidthRow.Children.Add(BubbleStrokeWidthTextBox);
        for (int i = 0; i < 2; i++)
        {
            var stepButton = new WpfRepeatButton { Content = i == 0 ? "－" : "＋", Tag = i == 0 ? "-1" : "+1" };
            stepButton.Click += BubbleStrokeWidthStep_Click;
            bubbleStrokeWidthRow.Children.Add(stepButton);
        }
        AddButton(bubbleCategory, HelpTextButton_Click, "種類・しっぽの向き・色・線の太さを選び、画像上をドラッグして吹き出しを配置します。Escで作成をキャンセルできます。");

        var cropCategory = AddCategory(out CropSettingsInlinePanel);
        CropFreeModeButton = AddButton(cropCategory, CropFreeModeButton_Click, "自由トリミング");
        CropFixedModeButton = AddButton(cropCategory, CropFixedModeButton_Click, "サイズ割り当て");
        CropFixedOptionsPanel = new StackPanel();
        cropCategory.Children.Add(CropFixedOptionsPanel);
        CropWidthTextBox = new WpfTextBox { ToolTip = "幅 (px)" };
        CropHeightTextBox = new WpfTextBox { ToolTip = "高さ (px)" };
        foreach (var sizeTextBox in new[] { CropWidthTextBox, CropHeightTextBox })
        {
            sizeTextBox.TextChanged += CropSizeTextBox_TextChanged;
            sizeTextBox.LostFocus += CropSizeTextBox_LostFocus;
            sizeTextBox.PreviewKeyDown += CropSizeTextBox_PreviewKeyDown;
            CropFixedOptionsPanel.Children.Add(sizeTextBox);
        }
        CropInlineExecuteButton = AddButton(cropCategory, ApplyCrop_Click, "実行");
        AddButton(cropCategory, HelpTextButton_Click, "自由トリミング：画像上をドラッグして範囲を作り、「実行」を押します。サイズ割り当て：幅と高さを数値で指定し、枠を動かして「実行」を押します。");

        // Workspace
        WorkspaceHost = new Grid { Background = new SolidColorBrush(WpfColor.FromRgb(228, 231, 235)), Focusable = true };
        Grid.SetColumn(WorkspaceHost, 1);
        mainGrid.Children.Add(WorkspaceHost);
        WorkspaceHost.SizeChanged += WorkspaceHost_SizeChanged;
        WorkspaceHost.PreviewMouseLeftButtonDown += WorkspaceHost_PreviewMouseLeftButtonDown;
        WorkspaceHost.PreviewMouseMove += WorkspaceHost_PreviewMouseMove;
        WorkspaceHost.PreviewMouseLeftButtonUp += WorkspaceHost_PreviewMouseLeftButtonUp;

        SkiaBridgeSurface = new SKElement();
        SkiaBridgeSurface.PaintSurface += SkiaBridgeSurface_PaintSurface;
        WorkspaceHost.Children.Add(SkiaBridgeSurface);

        WorkspaceScrollViewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        WorkspaceScrollViewer.ScrollChanged += WorkspaceScrollViewer_ScrollChanged;
        WorkspaceHost.Children.Add(WorkspaceScrollViewer);

        WorkspacePanArea = new Border();
        WorkspaceScrollViewer.Content = WorkspacePanArea;

        EditorScaleTransform = new ScaleTransform();
        EditorRoot = new Grid { LayoutTransform = EditorScaleTransform };
        WorkspacePanArea.Child = EditorRoot;

        EditorSurface = new Grid();
        EditorRoot.Children.Add(EditorSurface);

        BaseImage = new WpfImage();
        EditorSurface.Children.Add(BaseImage);
        GridOverlay = new WpfRectangle();
        EditorSurface.Children.Add(GridOverlay);

        DrawingCanvas = new Canvas { Background = Brushes.Transparent };
        DrawingCanvas.MouseLeftButtonDown += DrawingCanvas_MouseLeftButtonDown;
        EditorSurface.Children.Add(DrawingCanvas);

        InteractionCanvas = new Canvas();
        InteractionCanvas.MouseLeftButtonDown += InteractionCanvas_MouseLeftButtonDown;
        InteractionCanvas.MouseMove += InteractionCanvas_MouseMove;
        InteractionCanvas.MouseLeftButtonUp += InteractionCanvas_MouseLeftButtonUp;
        EditorSurface.Children.Add(InteractionCanvas);

        CropMask = new System.Windows.Shapes.Path { Fill = new SolidColorBrush(WpfColor.FromArgb(110, 0, 0, 0)), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        InteractionCanvas.Children.Add(CropMask);
        MosaicSelectionRectangle = new WpfRectangle { Stroke = Brushes.OrangeRed, StrokeThickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        InteractionCanvas.Children.Add(MosaicSelectionRectangle);
        // The transparent fill lets the inside of the frame be grabbed to move it.
        CropSelectionRectangle = new WpfRectangle { Stroke = Brushes.White, StrokeThickness = 2, Fill = Brushes.Transparent, Cursor = WpfCursors.SizeAll, Visibility = Visibility.Collapsed };
        CropSelectionRectangle.MouseLeftButtonDown += CropSelectionRectangle_MouseLeftButtonDown;
        CropSelectionRectangle.MouseMove += CropSelectionRectangle_MouseMove;
        CropSelectionRectangle.MouseLeftButtonUp += CropSelectionRectangle_MouseLeftButtonUp;
        InteractionCanvas.Children.Add(CropSelectionRectangle);
        CropSelectionContrastRectangle = new WpfRectangle();
        InteractionCanvas.Children.Add(CropSelectionContrastRectangle);

        CropHandleTopLeft = AddCropHandle("TopLeft");
        CropHandleTop = AddCropHandle("Top");
        CropHandleTopRight = AddCropHandle("TopRight");
        CropHandleLeft = AddCropHandle("Left");
        CropHandleRight = AddCropHandle("Right");
        CropHandleBottomLeft = AddCropHandle("BottomLeft");
        CropHandleBottom = AddCropHandle("Bottom");
        CropHandleBottomRight = AddCropHandle("BottomRight");

        PenSelectionFrame = new WpfRectangle { Stroke = Brushes.DodgerBlue, StrokeThickness = 1, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        InteractionCanvas.Children.Add(PenSelectionFrame);

        BubbleTransformAdorner = new Grid { Visibility = Visibility.Collapsed };
        InteractionCanvas.Children.Add(BubbleTransformAdorner);
        BubbleSelectionFrame = new WpfRectangle { Stroke = Brushes.DodgerBlue, StrokeThickness = 1 };
        BubbleTransformAdorner.Children.Add(BubbleSelectionFrame);
        BubbleRotateHandle = new WpfThumb { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -24, 0, 0) };
        BubbleRotateHandle.DragDelta += BubbleRotateHandle_DragDelta;
        BubbleRotateHandle.DragCompleted += BubbleTransform_DragCompleted;
        BubbleTransformAdorner.Children.Add(BubbleRotateHandle);
        AddBubbleResizeHandle("TopLeft");
        AddBubbleResizeHandle("TopRight");
        BubbleHandleTop = AddBubbleResizeHandle("Top");
        BubbleHandleLeft = AddBubbleResizeHandle("Left");
        BubbleHandleRight = AddBubbleResizeHandle("Right");
        BubbleHandleBottom = AddBubbleResizeHandle("Bottom");
        AddBubbleResizeHandle("BottomLeft");
        AddBubbleResizeHandle("BottomRight");

        NavigatorPanel = new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 24), Background = Brushes.White, Padding = new Thickness(6) };
        WorkspaceHost.Children.Add(NavigatorPanel);
        var navigatorContent = new Grid();
        NavigatorPanel.Child = navigatorContent;
        NavigatorCanvas = new Canvas();
        NavigatorCanvas.MouseLeftButtonDown += NavigatorCanvas_MouseLeftButtonDown;
        NavigatorCanvas.MouseMove += NavigatorCanvas_MouseMove;
        NavigatorCanvas.MouseLeftButtonUp += NavigatorCanvas_MouseLeftButtonUp;
        navigatorContent.Children.Add(NavigatorCanvas);
        NavigatorImage = new WpfImage();
        NavigatorImageBorder = new Border { Child = NavigatorImage };
        NavigatorCanvas.Children.Add(NavigatorImageBorder);
        NavigatorViewportRect = new WpfRectangle { Stroke = Brushes.Red, StrokeThickness = 2 };
        NavigatorCanvas.Children.Add(NavigatorViewportRect);
        NavigatorHintText = AddText(navigatorContent, "ドラッグで表示位置を移動");
        NavigatorHintText.IsHitTestVisible = false;

        EmptyStatePanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        WorkspaceHost.Children.Add(EmptyStatePanel);
        AddText(EmptyStatePanel, "「新規作成」または「画像を開く」で画像を用意してください（ファイルのドロップでも開けます）。");

        // Right panel: image actions, object settings and saving
        RightControlPanel = new StackPanel();
        Grid.SetColumn(RightControlPanel, 2);
        mainGrid.Children.Add(RightControlPanel);
        ImageProcessingButton = AddButton(RightControlPanel, ImageProcessingButton_Click, "画像処理");
        MosaicButton = AddButton(RightControlPanel, MosaicButton_Click, "モザイク");
        BubbleButton = AddButton(RightControlPanel, BubbleButton_Click, "吹き出し設定");
        PaintBucketButton = AddButton(RightControlPanel, PaintBucketButton_Click, "バケツ");
        RotateLeftButton = AddButton(RightControlPanel, RotateLeftButton_Click, "左回転");
        RotateRightButton = AddButton(RightControlPanel, RotateRightButton_Click, "右回転");
        MirrorButton = AddButton(RightControlPanel, MirrorButton_Click, "鏡面");
        FlipVerticalButton = AddButton(RightControlPanel, FlipVerticalButton_Click, "上下反転");
        ImageImportButton = AddButton(RightControlPanel, ImageImport_Click, "画像を追加");
        ClipboardPasteButton = AddButton(RightControlPanel, ClipboardPasteButton_Click, "貼り付け");
        SvgMaterialButton = AddButton(RightControlPanel, SvgMaterialButton_Click, "SVG素材");
        AddButton(RightControlPanel, HelpTextButton_Click, "左回転・右回転・鏡面・上下反転は、選択中のオブジェクトがあればそれに、なければ土台画像に適用します。「画像を追加」「貼り付け」「SVG素材」は画像をオブジェクトとして重ねます。Ctrl+Vでクリップボードの画像を土台として貼り付けます。");

        ObjectOpacityPanel = new StackPanel();
        RightControlPanel.Children.Add(ObjectOpacityPanel);
        ObjectOpacityText = AddText(ObjectOpacityPanel, "100%");
        ObjectOpacitySlider = AddSlider(ObjectOpacityPanel, ObjectOpacitySlider_ValueChanged, "不透明度 (%)", 0, 100, 100);
        ObjectOpacitySlider.PreviewMouseLeftButtonUp += ObjectOpacitySlider_MouseButtonUp;
        ObjectOpacitySlider.LostMouseCapture += ObjectOpacitySlider_LostMouseCapture;
        ObjectOpacitySlider.PreviewKeyUp += ObjectOpacitySlider_KeyUp;
        AddButton(RightControlPanel, HelpTextButton_Click, "「選択・移動」で選んだ吹き出しや画像の不透明度を変更します。");

        BringToFrontButton = AddButton(RightControlPanel, BringToFrontButton_Click, "最前面へ");
        BringForwardButton = AddButton(RightControlPanel, BringForwardButton_Click, "前面へ");
        SendBackwardButton = AddButton(RightControlPanel, SendBackwardButton_Click, "背面へ");
        SendToBackButton = AddButton(RightControlPanel, SendToBackButton_Click, "最背面へ");
        DeleteSelectedObjectButton = AddButton(RightControlPanel, DeleteSelectedObjectButton_Click, "削除");
        MergeObjectsButton = AddButton(RightControlPanel, MergeObjectsButton_Click, "画像とオブジェクトを統合");

        SaveFormatComboBox = AddComboBox(RightControlPanel, SaveFormatComboBox_SelectionChanged, "保存形式", ".webp",
            ("WebP", ".webp"), ("PNG", ".png"), ("JPG", ".jpg"));
        QualitySlider = AddSlider(RightControlPanel, QualitySlider_ValueChanged, "保存品質", 1, 100, 90);
        QualityText = AddText(RightControlPanel);
        PreserveTransparencyCheckBox = new WpfCheckBox { Content = "透過を保持" };
        PreserveTransparencyCheckBox.Checked += SaveTransparencyOption_Changed;
        PreserveTransparencyCheckBox.Unchecked += SaveTransparencyOption_Changed;
        RightControlPanel.Children.Add(PreserveTransparencyCheckBox);
        TransparencySaveNoteText = AddText(RightControlPanel);
        EstimateButton = AddButton(RightControlPanel, EstimateSize_Click, "容量を計算");
        EstimateButton.IsEnabled = false;
        EstimatedSizeText = AddText(RightControlPanel);
        ActiveToolText = AddText(RightControlPanel);

        SelectSettingsPanel = new StackPanel { Visibility = Visibility.Collapsed };
        RightControlPanel.Children.Add(SelectSettingsPanel);
        CropSettingsPanel = new StackPanel { Visibility = Visibility.Collapsed };
        RightControlPanel.Children.Add(CropSettingsPanel);

        TextSettingsPanel = new StackPanel { Visibility = Visibility.Collapsed };
        RightControlPanel.Children.Add(TextSettingsPanel);
        AddTextButton = AddButton(TextSettingsPanel, AddTextButton_Click, "文字を追加");
        TextInputBox = new WpfTextBox();
        TextInputBox.TextChanged += TextInputBox_TextChanged;
        TextSettingsPanel.Children.Add(TextInputBox);
        FontFamilyComboBox = AddComboBox(TextSettingsPanel, TextStyleControl_Changed, "フォント");
        FontSizeComboBox = AddComboBox(TextSettingsPanel, TextStyleControl_Changed, "サイズ");
        FontSizeComboBox.IsEditable = true;
        // The sizes the text dialog offers, up to MaxTextFontSize.
        foreach (string size in new[] { "10", "12", "14", "16", "18", "20", "24", "28", "32", "36", "40", "48", "54", "64", "72", "80", "96", "100", "120", "160", "200" })
        {
            FontSizeComboBox.Items.Add(size);
        }
        FontSizeComboBox.Text = "48";
        FontSizeComboBox.LostFocus += TextStyleControl_LostFocus;
        string[] paletteHexColors =
        {
            "#111111", "#FFFFFF", "#757575", "#E53935", "#FB8C00", "#FDD835",
            "#43A047", "#00ACC1", "#1E88E5", "#3949AB", "#8E24AA", "#D81B60"
        };
        TextColorPalette = new WrapPanel();
        TextSettingsPanel.Children.Add(TextColorPalette);
        for (int i = 0; i < 12; i++)
        {
            AddColorSwatch(TextColorPalette, TextColorSwatch_Click, paletteHexColors[i]);
        }
        AdvancedTextColorButton = AddButton(TextSettingsPanel, AdvancedTextColorButton_Click, "その他の色…");
        TextAngleText = AddText(TextSettingsPanel, "角度 0°");
        TextDoneButton = AddButton(TextSettingsPanel, TextDoneButton_Click, "完了");

        StrokeColorPalette = new WrapPanel();
        RightControlPanel.Children.Add(StrokeColorPalette);
        for (int i = 0; i < 12; i++)
        {
            AddColorSwatch(StrokeColorPalette, StrokeColorSwatch_Click, paletteHexColors[i]);
        }
        AdvancedStrokeColorButton = AddButton(RightControlPanel, AdvancedStrokeColorButton_Click, "その他の色…");
        StrokeWidthSlider = AddSlider(RightControlPanel, StrokeWidthSlider_ValueChanged, "線の太さ", 1, 60, 4);
        StrokeWidthText = AddText(RightControlPanel);

        // Status bar: status, object navigation, rotation and zoom
        var statusBar = new StackPanel { Orientation = WpfOrientation.Horizontal };
        Grid.SetRow(statusBar, 2);
        rootGrid.Children.Add(statusBar);
        StatusText = AddText(statusBar);
        ImageInfoText = AddText(statusBar);
        PreviousObjectButton = AddButton(statusBar, PreviousObjectButton_Click, "◀");
        NextObjectButton = AddButton(statusBar, NextObjectButton_Click, "▶");
        ObjectRotationSlider = AddSlider(statusBar, ObjectRotationSlider_ValueChanged, "回転 (°)", -180, 180, 0);
        ObjectRotationSlider.PreviewMouseLeftButtonUp += ObjectRotationSlider_MouseButtonUp;
        ObjectRotationSlider.LostMouseCapture += ObjectRotationSlider_LostMouseCapture;
        ObjectRotationSlider.PreviewKeyUp += ObjectRotationSlider_KeyUp;
        ObjectRotationText = AddText(statusBar, "0°");
        ResetObjectRotationButton = AddButton(statusBar, ResetObjectRotationButton_Click, "回転リセット");
        AddButton(statusBar, ZoomOut_Click, "－");
        ZoomButton = AddButton(statusBar, ZoomButton_Click);
        var zoomMenu = new System.Windows.Controls.ContextMenu();
        for (int i = 0; i < 10; i++)
        {
            // The first item fits the image to the window; the others are the zoomLevels presets
            // from 25% up, tagged with the factor ZoomMenuItem_Click parses.
            var zoomItem = new System.Windows.Controls.MenuItem
            {
                Header = i == 0 ? "全体表示" : $"{zoomLevels[i] * 100:0}%",
                Tag = i == 0 ? "Fit" : zoomLevels[i].ToString(CultureInfo.InvariantCulture)
            };
            zoomItem.Click += ZoomMenuItem_Click;
            zoomMenu.Items.Add(zoomItem);
        }
        ZoomButton.ContextMenu = zoomMenu;
        AddButton(statusBar, ZoomIn_Click, "＋");

        // Help overlay
        HelpOverlay = new Grid
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Opacity = 0,
            Background = new SolidColorBrush(WpfColor.FromArgb(0x66, 0, 0, 0))
        };
        Grid.SetRowSpan(HelpOverlay, 3);
        HelpOverlay.MouseLeftButtonDown += HelpOverlay_MouseLeftButtonDown;
        rootGrid.Children.Add(HelpOverlay);
        HelpOverlayTranslate = new TranslateTransform { Y = 8 };
        var helpContent = new StackPanel();
        HelpOverlayCard = new Border
        {
            RenderTransform = HelpOverlayTranslate,
            Child = helpContent,
            Background = Brushes.White,
            Padding = new Thickness(16),
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        HelpOverlay.Children.Add(HelpOverlayCard);
        AddButton(helpContent, CloseHelpOverlay_Click, "閉じる");
        HelpOverlayText = AddText(helpContent);
        HelpOverlayText.TextWrapping = TextWrapping.Wrap;
    }
}
