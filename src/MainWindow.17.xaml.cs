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
    /// Fields are assigned in InitializeComponent in visual order; a panel field must be set before
    /// any local helper adds children to it, such as FileToolbarPanel before AddTopMenuButton.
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

    /// <summary>
    /// LeftControlPanel must exist before AddCategory runs, because each category border is
    /// appended to it in call order, which is also the on-screen order.
    /// </summary>
    internal StackPanel LeftControlPanel;
    internal WpfButton SelectToolButton;
    internal WpfButton TextToolButton;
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
    internal Border BubbleSettingsPanel;
    internal WpfComboBox BubbleTypeComboBox;
    internal WpfComboBox BubbleTailComboBox;
    internal WpfButton BubbleFillColorButton;
    internal Border BubbleFillColorPreview;
    internal WpfButton BubbleStrokeColorButton;
    internal Border BubbleStrokeColorPreview;
    internal WpfTextBox BubbleStrokeWidthTextBox;
    internal Border CropSettingsInlinePanel;
    internal WpfButton CropFreeModeButton;
    internal WpfButton CropFixedModeButton;
    internal StackPanel CropFixedOptionsPanel;
    internal WpfTextBox CropWidthTextBox;
    internal WpfTextBox CropHeightTextBox;
    internal WpfButton CropInlineExecuteButton;

    /// <summary>
    /// The workspace children stack in insertion order: the Skia surface at the back, then the
    /// scroll viewer, navigator and empty-state panel on top. Reordering them changes which element
    /// receives mouse input first.
    /// </summary>
    internal Grid WorkspaceHost;
    internal SKElement SkiaBridgeSurface;
    internal ScrollViewer WorkspaceScrollViewer;
    internal Border WorkspacePanArea;
    internal Grid EditorRoot;
    internal ScaleTransform EditorScaleTransform;
    internal Grid EditorSurface;
    internal WpfImage BaseImage;
    internal WpfRectangle GridOverlay;
    /// <summary>
    /// DrawingCanvas is added to EditorSurface before InteractionCanvas, so crop, mosaic and
    /// adorner elements draw above drawn objects and take hits first.
    /// </summary>
    internal Canvas DrawingCanvas;
    internal Canvas InteractionCanvas;
    internal System.Windows.Shapes.Path CropMask;
    internal WpfRectangle MosaicSelectionRectangle;
    internal WpfRectangle CropSelectionRectangle;
    internal WpfRectangle CropSelectionContrastRectangle;
    /// <summary>
    /// The eight crop handles share one set of drag handlers, so those handlers must work out which
    /// handle moved from the sender.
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
    /// <summary>
    /// Only four of the eight bubble resize handles are kept in fields; the four added without one
    /// are reachable only through BubbleTransformAdorner.Children and still use the shared resize
    /// handlers.
    /// </summary>
    internal Grid BubbleTransformAdorner;
    internal WpfRectangle BubbleSelectionFrame;
    internal WpfThumb BubbleRotateHandle;
    internal WpfThumb BubbleHandleTop;
    internal WpfThumb BubbleHandleLeft;
    internal WpfThumb BubbleHandleRight;
    internal WpfThumb BubbleHandleBottom;
    /// <summary>
    /// NavigatorViewportRect is added after NavigatorImageBorder, so the viewport outline draws
    /// over the thumbnail.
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
    /// <summary>
    /// The opacity and rotation sliders also listen for mouse-up, lost capture and key-up, which
    /// lets a drag finish as one step apart from the ValueChanged updates while it is in progress.
    /// </summary>
    internal StackPanel ObjectOpacityPanel;
    internal TextBlock ObjectOpacityText;
    internal Slider ObjectOpacitySlider;
    internal WpfButton BringToFrontButton;
    internal WpfButton BringForwardButton;
    internal WpfButton SendBackwardButton;
    internal WpfButton SendToBackButton;
    internal WpfButton DeleteSelectedObjectButton;
    internal WpfButton MergeObjectsButton;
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
    internal WpfComboBox FontSizeComboBox;
    /// <summary>
    /// The text and stroke palettes each get 12 unnamed swatch buttons, so a swatch handler can
    /// tell which color was picked only from the sender.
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
    internal Slider ObjectRotationSlider;
    internal TextBlock ObjectRotationText;
    internal WpfButton ResetObjectRotationButton;
    internal WpfButton ZoomButton;

    /// <summary>
    /// HelpOverlay is added last and spans all three rows, so it covers the whole window and takes
    /// clicks ahead of everything beneath it.
    /// </summary>
    internal Grid HelpOverlay;
    internal Border HelpOverlayCard;
    internal TranslateTransform HelpOverlayTranslate;
    internal TextBlock HelpOverlayText;

    /// <summary>
    /// Builds the whole window in code, so every field above is null until this runs; the
    /// constructor must call it before any handler or layout code touches a control. Handlers are
    /// attached to the window first so keyboard, drag-and-drop and close events work no matter what
    /// the layout does.
    /// </summary>
    public void InitializeComponent()
    {
        PreviewKeyDown += Window_KeyDown;
        PreviewKeyUp += Window_KeyUp;
        DragOver += Window_DragOver;
        Drop += Window_Drop;
        Closing += Window_Closing;

        WpfButton AddButton(WpfPanel parent, RoutedEventHandler click)
        {
            var button = new WpfButton();
            button.Click += click;
            parent.Children.Add(button);
            return button;
        }

        WpfButton AddTopMenuButton(RoutedEventHandler click)
        {
            var button = AddButton(FileToolbarPanel, click);
            button.PreviewMouseLeftButtonDown += TopMenuButton_PreviewMouseLeftButtonDown;
            return button;
        }

        WpfButton AddColorButton(WpfPanel parent, RoutedEventHandler click, out Border preview)
        {
            var button = AddButton(parent, click);
            preview = new Border();
            button.Content = preview;
            return button;
        }

        TextBlock AddText(WpfPanel parent)
        {
            var text = new TextBlock();
            parent.Children.Add(text);
            return text;
        }

        Slider AddSlider(WpfPanel parent, RoutedPropertyChangedEventHandler<double> changed)
        {
            var slider = new Slider();
            slider.ValueChanged += changed;
            parent.Children.Add(slider);
            return slider;
        }

        WpfComboBox AddComboBox(WpfPanel parent, SelectionChangedEventHandler changed)
        {
            var comboBox = new WpfComboBox();
            comboBox.SelectionChanged += changed;
            parent.Children.Add(comboBox);
            return comboBox;
        }

        StackPanel AddCategory(out Border panel)
        {
            var content = new StackPanel();
            panel = new Border { Child = content };
            LeftControlPanel.Children.Add(panel);
            return content;
        }

        WpfThumb AddCropHandle()
        {
            var handle = new WpfThumb();
            handle.DragStarted += CropHandle_DragStarted;
            handle.DragCompleted += CropHandle_DragCompleted;
            handle.DragDelta += CropHandle_DragDelta;
            InteractionCanvas.Children.Add(handle);
            return handle;
        }

        WpfThumb AddBubbleResizeHandle()
        {
            var handle = new WpfThumb();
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
        TopNewImageButton = AddTopMenuButton(NewImage_Click);
        TopOpenImageButton = AddTopMenuButton(OpenImage_Click);
        SaveButton = AddTopMenuButton(SaveImage_Click);
        GridButton = AddTopMenuButton(GridButton_Click);
        ResizeButton = AddTopMenuButton(ResizeButton_Click);
        MarginButton = AddTopMenuButton(MarginButton_Click);
        UndoButton = AddTopMenuButton(Undo_Click);
        RedoButton = AddTopMenuButton(Redo_Click);
        InformationButton = AddButton(headerPanel, InformationButton_Click);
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
        SelectToolButton = AddButton(LeftControlPanel, ToolButton_Click);
        TextToolButton = AddButton(LeftControlPanel, ToolButton_Click);
        FreehandToolButton = AddButton(LeftControlPanel, DrawCategoryButton_Click);
        DrawToolButton = AddButton(LeftControlPanel, DrawCategoryButton_Click);
        IconToolButton = AddButton(LeftControlPanel, IconToolButton_Click);
        CropToolButton = AddButton(LeftControlPanel, ToolButton_Click);

        var selectCategory = AddCategory(out SelectCategoryPanel);
        AddButton(selectCategory, HelpTextButton_Click);

        var textCategory = AddCategory(out TextCategoryPanel);
        AddNewTextButton = AddButton(textCategory, TextToolButton_Click);
        EditSelectedTextButton = AddButton(textCategory, EditSelectedTextButton_Click);
        PreviousTextButton = AddButton(textCategory, PreviousTextButton_Click);
        NextTextButton = AddButton(textCategory, NextTextButton_Click);
        AddButton(textCategory, HelpTextButton_Click);

        var drawCategory = AddCategory(out DrawingSettingsPanel);
        ShapeTypeComboBox = AddComboBox(drawCategory, ShapeTypeComboBox_SelectionChanged);
        DrawColorButton = AddColorButton(drawCategory, DrawColorButton_Click, out DrawColorPreview);
        DrawStrokeWidthSlider = AddSlider(drawCategory, DrawStrokeWidthSlider_ValueChanged);
        DrawStrokeWidthValueText = AddText(drawCategory);
        DrawOpacitySlider = AddSlider(drawCategory, DrawOpacitySlider_ValueChanged);
        DrawOpacityValueText = AddText(drawCategory);
        PenStabilizationRow = new Grid();
        PenStabilizationRow.ColumnDefinitions.Add(new ColumnDefinition());
        PenStabilizationRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        drawCategory.Children.Add(PenStabilizationRow);
        PenStabilizationSlider = AddSlider(PenStabilizationRow, PenStabilizationSlider_ValueChanged);
        PenStabilizationValueText = AddText(PenStabilizationRow);
        Grid.SetColumn(PenStabilizationValueText, 1);
        PreviousShapeButton = AddButton(drawCategory, PreviousShapeButton_Click);
        NextShapeButton = AddButton(drawCategory, NextShapeButton_Click);
        DrawCategoryHelpText = AddButton(drawCategory, HelpTextButton_Click);
        DrawExistingHelpText = AddButton(drawCategory, HelpTextButton_Click);

        var iconCategory = AddCategory(out IconCategoryPanel);
        IconPreviewImage = new WpfImage();
        iconCategory.Children.Add(IconPreviewImage);
        IconPreviewEmptyText = AddText(iconCategory);
        IconNameText = AddText(iconCategory);
        ChooseIconButton = AddButton(iconCategory, ChooseIconButton_Click);
        IconColorButton = AddColorButton(iconCategory, IconColorButton_Click, out IconColorPreview);
        IconOpacitySlider = AddSlider(iconCategory, IconOpacitySlider_ValueChanged);
        IconOpacitySlider.PreviewMouseLeftButtonUp += IconOpacitySlider_MouseButtonUp;
        IconOpacitySlider.LostMouseCapture += IconOpacitySlider_LostMouseCapture;
        IconOpacitySlider.PreviewKeyUp += IconOpacitySlider_KeyUp;
        IconOpacityText = AddText(iconCategory);
        PlaceIconButton = AddButton(iconCategory, PlaceIconButton_Click);
        PreviousIconButton = AddButton(iconCategory, PreviousIconButton_Click);
        NextIconButton = AddButton(iconCategory, NextIconButton_Click);
        AddButton(iconCategory, HelpTextButton_Click);

        BubbleToolButton = AddButton(LeftControlPanel, ToolButton_Click);

        var bubbleCategory = AddCategory(out BubbleSettingsPanel);
        BubbleTypeComboBox = AddComboBox(bubbleCategory, BubbleSetting_Changed);
        BubbleTailComboBox = AddComboBox(bubbleCategory, BubbleSetting_Changed);
        BubbleFillColorButton = AddColorButton(bubbleCategory, BubbleFillColorButton_Click, out BubbleFillColorPreview);
        BubbleStrokeColorButton = AddColorButton(bubbleCategory, BubbleStrokeColorButton_Click, out BubbleStrokeColorPreview);
        var bubbleStrokeWidthRow = new StackPanel { Orientation = WpfOrientation.Horizontal };
        bubbleCategory.Children.Add(bubbleStrokeWidthRow);
        BubbleStrokeWidthTextBox = new WpfTextBox();
        BubbleStrokeWidthTextBox.TextChanged += BubbleStrokeWidthTextBox_TextChanged;
        bubbleStrokeWidthRow.Children.Add(BubbleStrokeWidthTextBox);
        for (int i = 0; i < 2; i++)
        {
            var stepButton = new WpfRepeatButton();
            stepButton.Click += BubbleStrokeWidthStep_Click;
            bubbleStrokeWidthRow.Children.Add(stepButton);
        }
        AddButton(bubbleCategory, HelpTextButton_Click);

        var cropCategory = AddCategory(out CropSettingsInlinePanel);
        CropFreeModeButton = AddButton(cropCategory, CropFreeModeButton_Click);
        CropFixedModeButton = AddButton(cropCategory, CropFixedModeButton_Click);
        CropFixedOptionsPanel = new StackPanel();
        cropCategory.Children.Add(CropFixedOptionsPanel);
        CropWidthTextBox = new WpfTextBox();
        CropHeightTextBox = new WpfTextBox();
        foreach (var sizeTextBox in new[] { CropWidthTextBox, CropHeightTextBox })
        {
            sizeTextBox.TextChanged += CropSizeTextBox_TextChanged;
            sizeTextBox.LostFocus += CropSizeTextBox_LostFocus;
            sizeTextBox.PreviewKeyDown += CropSizeTextBox_PreviewKeyDown;
            CropFixedOptionsPanel.Children.Add(sizeTextBox);
        }
        CropInlineExecuteButton = AddButton(cropCategory, ApplyCrop_Click);
        AddButton(cropCategory, HelpTextButton_Click);

        // Workspace
        WorkspaceHost = new Grid();
        Grid.SetColumn(WorkspaceHost, 1);
        mainGrid.Children.Add(WorkspaceHost);
        WorkspaceHost.SizeChanged += WorkspaceHost_SizeChanged;
        WorkspaceHost.PreviewMouseLeftButtonDown += WorkspaceHost_PreviewMouseLeftButtonDown;
        WorkspaceHost.PreviewMouseMove += WorkspaceHost_PreviewMouseMove;
        WorkspaceHost.PreviewMouseLeftButtonUp += WorkspaceHost_PreviewMouseLeftButtonUp;

        SkiaBridgeSurface = new SKElement();
        SkiaBridgeSurface.PaintSurface += SkiaBridgeSurface_PaintSurface;
        WorkspaceHost.Children.Add(SkiaBridgeSurface);

        WorkspaceScrollViewer = new ScrollViewer();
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

        DrawingCanvas = new Canvas();
        DrawingCanvas.MouseLeftButtonDown += DrawingCanvas_MouseLeftButtonDown;
        EditorSurface.Children.Add(DrawingCanvas);

        InteractionCanvas = new Canvas();
        InteractionCanvas.MouseLeftButtonDown += InteractionCanvas_MouseLeftButtonDown;
        InteractionCanvas.MouseMove += InteractionCanvas_MouseMove;
        InteractionCanvas.MouseLeftButtonUp += InteractionCanvas_MouseLeftButtonUp;
        EditorSurface.Children.Add(InteractionCanvas);

        CropMask = new System.Windows.Shapes.Path();
        InteractionCanvas.Children.Add(CropMask);
        MosaicSelectionRectangle = new WpfRectangle();
        InteractionCanvas.Children.Add(MosaicSelectionRectangle);
        CropSelectionRectangle = new WpfRectangle();
        CropSelectionRectangle.MouseLeftButtonDown += CropSelectionRectangle_MouseLeftButtonDown;
        CropSelectionRectangle.MouseMove += CropSelectionRectangle_MouseMove;
        CropSelectionRectangle.MouseLeftButtonUp += CropSelectionRectangle_MouseLeftButtonUp;
        InteractionCanvas.Children.Add(CropSelectionRectangle);
        CropSelectionContrastRectangle = new WpfRectangle();
        InteractionCanvas.Children.Add(CropSelectionContrastRectangle);

        CropHandleTopLeft = AddCropHandle();
        CropHandleTop = AddCropHandle();
        CropHandleTopRight = AddCropHandle();
        CropHandleLeft = AddCropHandle();
        CropHandleRight = AddCropHandle();
        CropHandleBottomLeft = AddCropHandle();
        CropHandleBottom = AddCropHandle();
        CropHandleBottomRight = AddCropHandle();

        PenSelectionFrame = new WpfRectangle();
        InteractionCanvas.Children.Add(PenSelectionFrame);

        BubbleTransformAdorner = new Grid();
        InteractionCanvas.Children.Add(BubbleTransformAdorner);
        BubbleSelectionFrame = new WpfRectangle();
        BubbleTransformAdorner.Children.Add(BubbleSelectionFrame);
        BubbleRotateHandle = new WpfThumb();
        BubbleRotateHandle.DragDelta += BubbleRotateHandle_DragDelta;
        BubbleRotateHandle.DragCompleted += BubbleTransform_DragCompleted;
        BubbleTransformAdorner.Children.Add(BubbleRotateHandle);
        AddBubbleResizeHandle();
        AddBubbleResizeHandle();
        BubbleHandleTop = AddBubbleResizeHandle();
        BubbleHandleLeft = AddBubbleResizeHandle();
        BubbleHandleRight = AddBubbleResizeHandle();
        BubbleHandleBottom = AddBubbleResizeHandle();
        AddBubbleResizeHandle();
        AddBubbleResizeHandle();

        NavigatorPanel = new Border();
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
        NavigatorViewportRect = new WpfRectangle();
        NavigatorCanvas.Children.Add(NavigatorViewportRect);
        NavigatorHintText = AddText(navigatorContent);

        EmptyStatePanel = new StackPanel();
        WorkspaceHost.Children.Add(EmptyStatePanel);

        // Right panel: image actions, object settings and saving
        RightControlPanel = new StackPanel();
        Grid.SetColumn(RightControlPanel, 2);
        mainGrid.Children.Add(RightControlPanel);
        ImageProcessingButton = AddButton(RightControlPanel, ImageProcessingButton_Click);
        MosaicButton = AddButton(RightControlPanel, MosaicButton_Click);
        BubbleButton = AddButton(RightControlPanel, BubbleButton_Click);
        PaintBucketButton = AddButton(RightControlPanel, PaintBucketButton_Click);
        RotateLeftButton = AddButton(RightControlPanel, RotateLeftButton_Click);
        RotateRightButton = AddButton(RightControlPanel, RotateRightButton_Click);
        MirrorButton = AddButton(RightControlPanel, MirrorButton_Click);
        FlipVerticalButton = AddButton(RightControlPanel, FlipVerticalButton_Click);
        ImageImportButton = AddButton(RightControlPanel, ImageImport_Click);
        ClipboardPasteButton = AddButton(RightControlPanel, ClipboardPasteButton_Click);
        SvgMaterialButton = AddButton(RightControlPanel, SvgColorTest_Click);
        AddButton(RightControlPanel, HelpTextButton_Click);

        ObjectOpacityPanel = new StackPanel();
        RightControlPanel.Children.Add(ObjectOpacityPanel);
        ObjectOpacityText = AddText(ObjectOpacityPanel);
        ObjectOpacitySlider = AddSlider(ObjectOpacityPanel, ObjectOpacitySlider_ValueChanged);
        ObjectOpacitySlider.PreviewMouseLeftButtonUp += ObjectOpacitySlider_MouseButtonUp;
        ObjectOpacitySlider.LostMouseCapture += ObjectOpacitySlider_LostMouseCapture;
        ObjectOpacitySlider.PreviewKeyUp += ObjectOpacitySlider_KeyUp;
        AddButton(RightControlPanel, HelpTextButton_Click);

        BringToFrontButton = AddButton(RightControlPanel, BringToFrontButton_Click);
        BringForwardButton = AddButton(RightControlPanel, BringForwardButton_Click);
        SendBackwardButton = AddButton(RightControlPanel, SendBackwardButton_Click);
        SendToBackButton = AddButton(RightControlPanel, SendToBackButton_Click);
        DeleteSelectedObjectButton = AddButton(RightControlPanel, DeleteSelectedObjectButton_Click);
        MergeObjectsButton = AddButton(RightControlPanel, MergeObjectsButton_Click);

        SaveFormatComboBox = AddComboBox(RightControlPanel, SaveFormatComboBox_SelectionChanged);
        QualitySlider = AddSlider(RightControlPanel, QualitySlider_ValueChanged);
        QualityText = AddText(RightControlPanel);
        PreserveTransparencyCheckBox = new WpfCheckBox();
        PreserveTransparencyCheckBox.Checked += SaveTransparencyOption_Changed;
        PreserveTransparencyCheckBox.Unchecked += SaveTransparencyOption_Changed;
        RightControlPanel.Children.Add(PreserveTransparencyCheckBox);
        TransparencySaveNoteText = AddText(RightControlPanel);
        EstimateButton = AddButton(RightControlPanel, EstimateSize_Click);
        EstimatedSizeText = AddText(RightControlPanel);
        ActiveToolText = AddText(RightControlPanel);

        SelectSettingsPanel = new StackPanel();
        RightControlPanel.Children.Add(SelectSettingsPanel);
        CropSettingsPanel = new StackPanel();
        RightControlPanel.Children.Add(CropSettingsPanel);

        TextSettingsPanel = new StackPanel();
        RightControlPanel.Children.Add(TextSettingsPanel);
        AddTextButton = AddButton(TextSettingsPanel, AddTextButton_Click);
        TextInputBox = new WpfTextBox();
        TextInputBox.TextChanged += TextInputBox_TextChanged;
        TextSettingsPanel.Children.Add(TextInputBox);
        FontFamilyComboBox = AddComboBox(TextSettingsPanel, TextStyleControl_Changed);
        FontSizeComboBox = AddComboBox(TextSettingsPanel, TextStyleControl_Changed);
        FontSizeComboBox.LostFocus += TextStyleControl_LostFocus;
        TextColorPalette = new WrapPanel();
        TextSettingsPanel.Children.Add(TextColorPalette);
        for (int i = 0; i < 12; i++)
        {
            AddButton(TextColorPalette, TextColorSwatch_Click);
        }
        AdvancedTextColorButton = AddButton(TextSettingsPanel, AdvancedTextColorButton_Click);
        TextAngleText = AddText(TextSettingsPanel);
        TextDoneButton = AddButton(TextSettingsPanel, TextDoneButton_Click);

        StrokeColorPalette = new WrapPanel();
        RightControlPanel.Children.Add(StrokeColorPalette);
        for (int i = 0; i < 12; i++)
        {
            AddButton(StrokeColorPalette, StrokeColorSwatch_Click);
        }
        AdvancedStrokeColorButton = AddButton(RightControlPanel, AdvancedStrokeColorButton_Click);
        StrokeWidthSlider = AddSlider(RightControlPanel, StrokeWidthSlider_ValueChanged);
        StrokeWidthText = AddText(RightControlPanel);

        // Status bar: status, object navigation, rotation and zoom
        var statusBar = new StackPanel { Orientation = WpfOrientation.Horizontal };
        Grid.SetRow(statusBar, 2);
        rootGrid.Children.Add(statusBar);
        StatusText = AddText(statusBar);
        ImageInfoText = AddText(statusBar);
        PreviousObjectButton = AddButton(statusBar, PreviousObjectButton_Click);
        NextObjectButton = AddButton(statusBar, NextObjectButton_Click);
        ObjectRotationSlider = AddSlider(statusBar, ObjectRotationSlider_ValueChanged);
        ObjectRotationSlider.PreviewMouseLeftButtonUp += ObjectRotationSlider_MouseButtonUp;
        ObjectRotationSlider.LostMouseCapture += ObjectRotationSlider_LostMouseCapture;
        ObjectRotationSlider.PreviewKeyUp += ObjectRotationSlider_KeyUp;
        ObjectRotationText = AddText(statusBar);
        ResetObjectRotationButton = AddButton(statusBar, ResetObjectRotationButton_Click);
        AddButton(statusBar, ZoomOut_Click);
        ZoomButton = AddButton(statusBar, ZoomButton_Click);
        var zoomMenu = new System.Windows.Controls.ContextMenu();
        for (int i = 0; i < 10; i++)
        {
            var zoomItem = new System.Windows.Controls.MenuItem();
            zoomItem.Click += ZoomMenuItem_Click;
            zoomMenu.Items.Add(zoomItem);
        }
        ZoomButton.ContextMenu = zoomMenu;
        AddButton(statusBar, ZoomIn_Click);

        // Help overlay
        HelpOverlay = new Grid();
        Grid.SetRowSpan(HelpOverlay, 3);
        HelpOverlay.MouseLeftButtonDown += HelpOverlay_MouseLeftButtonDown;
        rootGrid.Children.Add(HelpOverlay);
        HelpOverlayTranslate = new TranslateTransform();
        var helpContent = new StackPanel();
        HelpOverlayCard = new Border { RenderTransform = HelpOverlayTranslate, Child = helpContent };
        HelpOverlay.Children.Add(HelpOverlayCard);
        AddButton(helpContent, CloseHelpOverlay_Click);
        HelpOverlayText = AddText(helpContent);
    }
}
