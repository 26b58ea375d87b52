/*
 * Switches the editor between its tools and keeps the side panels, toolbar highlights and status
 * line in step with that choice. Click handlers first check two things: no text edit may be in
 * progress, and an image must be loaded. They then set mode state such as activeDrawCategory or
 * the crop flags, and call SelectTool. SelectTool records currentTool, marks the matching toolbar
 * button "Active", splits mouse input between InteractionCanvas and DrawingCanvas, and clears
 * state owned by other tools. It then refreshes the selection visuals, panels and header. Mode
 * state must be set before SelectTool, because SelectTool and the panel refresh read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rectalog;

public partial class MainWindow : Window
{
    private void DrawCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not a Button whose CommandParameter is a string.
        if (sender is not Button { CommandParameter: string category }) return;
        // While the settings window is open on a selected text item, switching is refused and the
        // window is brought forward, so the pending text edit must be ended with OK or Cancel
        // first.
        if (textSettingsWindow != null && selectedElement is Grid grid && (grid.Tag?.ToString() == "TextItem"))
        {
            textSettingsWindow.Activate();
            StatusText.Text = "文字編集中です。OK またはキャンセルで編集を終了してください。";
            return;
        }

        if (currentBitmap == null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        // The match is ordinal and case-sensitive, so any parameter other than exactly "Shapes"
        // (for example "shapes") selects Freehand.
        var targetCategory = string.Equals(category, "Shapes", StringComparison.Ordinal)
            ? DrawCategory.Shapes
            : DrawCategory.Freehand;
        // The category is set before the tool switch because SelectTool reads activeDrawCategory
        // to decide whether the Freehand or the Draw toolbar button is marked active.
        SetDrawCategory(targetCategory);
        SelectTool(EditorTool.Draw);
    }

    private void SetDrawCategory(DrawCategory category, string? preferredTag = null)
    {
        activeDrawCategory = category;
        // Drops a selected shape that belongs to the other category, so the draw settings never
        // edit a shape from the category being left.
        if (selectedElement is Shape selectedShape && !IsShapeInActiveDrawCategory(selectedShape))
        {
            selectedElement = null;
        }

        PopulateShapeTypeComboBoxForCategory(preferredTag);
        UpdateDrawCategoryUi();
    }

    private void PopulateShapeTypeComboBoxForCategory(string? preferredTag = null)
    {
        if (ShapeTypeComboBox == null) return;

        // A caller's preferredTag wins. Otherwise the current item's tag is read before the list
        // is cleared, so the same kind is reselected if the new list has it. Switching from Shapes
        // with "Line" selected to Freehand finds no "Line" and falls back to the first item,
        // "Pen".
        var effectiveTag = preferredTag ?? (ShapeTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        var definitions = activeDrawCategory == DrawCategory.Freehand
            ? new[]
            {
                ("ペン", "Pen"),
                ("四角ペン", "SquarePen"),
                ("エアブラシ", "Airbrush")
            }
            : new[]
            {
                ("直線", "Line"),
                ("四角形", "Rectangle"),
                ("角丸四角形", "RoundedRectangle"),
                ("円", "Ellipse"),
                ("塗りつぶし四角形", "FilledRectangle"),
                ("塗りつぶし角丸四角形", "FilledRoundedRectangle"),
                ("塗りつぶし円", "FilledEllipse")
            };

        // Clearing, adding and selecting items all raise SelectionChanged. The flag makes
        // ShapeTypeComboBox_SelectionChanged return early during the rebuild, and the finally
        // block lowers it even if the rebuild throws.
        suppressDrawCategoryComboSync = true;
        try
        {
            ShapeTypeComboBox.Items.Clear();
            ComboBoxItem? selectedComboItem = null;

            foreach (var (displayName, tag) in definitions)
            {
                var item = new ComboBoxItem { Content = displayName, Tag = tag };
                ShapeTypeComboBox.Items.Add(item);
                if (!string.IsNullOrWhiteSpace(effectiveTag) &&
                    string.Equals(effectiveTag, tag, StringComparison.Ordinal))
                {
                    selectedComboItem = item;
                }
            }

            // Both definition lists are non-empty, so Items[0] always exists as the fallback.
            ShapeTypeComboBox.SelectedItem = selectedComboItem ?? ShapeTypeComboBox.Items[0];
        }
        finally
        {
            suppressDrawCategoryComboSync = false;
        }

        // Once the flag is lowered, the refresh the suppressed handler skipped is run here.
        UpdateDrawCategoryUi();
        UpdatePenStabilizationAvailability();
    }

    /// <summary>
    /// Shows the pen stabilization row only for Freehand, and swaps help texts and navigation
    /// tooltips between freehand and shape wording. Each control is null-checked and skipped when
    /// absent.
    /// </summary>
    private void UpdateDrawCategoryUi()
    {
        var isFreehandCategory = activeDrawCategory == DrawCategory.Freehand;

        if (PenStabilizationRow != null)
            PenStabilizationRow.Visibility = isFreehandCategory ? Visibility.Visible : Visibility.Collapsed;

        if (DrawCategoryHelpText != null)
        {
            DrawCategoryHelpText.Content = isFreehandCategory
                ? "画像上をドラッグして描画します。ペン系では補正を調整できます。"
                : "Shiftを押しながら描くと、直線は0°/90°、四角形は正方形、円は真円になります。";
        }

        if (DrawExistingHelpText != null)
        {
            DrawExistingHelpText.Content = isFreehandCategory
                ? "作成済みの描画は◀ ▶で選択し、太さ・色・不透明度を変更できます。Ctrlを押しながら選択枠内をドラッグすると移動できます。"
                : "作成済み図形・線は◀ ▶で選択し、太さ・色・不透明度を変更できます。Ctrlを押しながら選択枠内をドラッグすると移動できます。";
        }

        if (PreviousShapeButton != null)
            PreviousShapeButton.ToolTip = isFreehandCategory ? "前の描画を選択" : "前の図形・線を選択";
        if (NextShapeButton != null)
            NextShapeButton.ToolTip = isFreehandCategory ? "次の描画を選択" : "次の図形・線を選択";
    }

    private void TextToolButton_Click(object sender, RoutedEventArgs e)
    {
        // During an exclusive text edit, the only response is to bring the settings window
        // forward.
        if (IsTextExclusiveEditActive)
        {
            textSettingsWindow?.Activate();
            StatusText.Text = "文字編集中です。この文字だけを編集できます。";
            return;
        }

        if (currentBitmap == null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        // The previous selection is cleared first; switching to Text itself never clears a
        // selection.
        selectedElement = null;
        UpdateSelectionVisuals();
        SelectTool(EditorTool.Text);

        currentTextStyle.SourceText = "テキスト";
        // The flag is raised only while the input box is filled with the default text, so change
        // handling tied to that flag is skipped for this programmatic assignment.
        suppressTextApply = true;
        TextInputBox.Text = "テキスト";
        suppressTextApply = false;

        // The new item starts with the default text and the current font, size, color and a clone
        // of the current style.
        var textItem = CreateTextItem("テキスト", ResolveFontFamily(currentTextStyle.FontFamilySource), GetSelectedFontSize(), textColorHex, 0, currentTextStyle.Clone());
        DrawingCanvas.Children.Add(textItem);
        PositionTextItemByAnchor(textItem, currentTextStyle.Anchor);
        selectedElement = textItem;
        // pendingNewText marks the item as not yet confirmed; the status text tells the user OK
        // confirms the addition.
        pendingNewText = true;
        LoadTextSettingsFromItem(textItem);
        UpdateSelectionVisuals();
        UpdateToolHeader();
        StatusText.Text = "新しい文字を設定して、OKで追加を確定します。";
        ShowTextSettingsWindow();
    }

    /// <summary>
    /// Children order is the layer order, so the list runs from the back-most to the front-most
    /// text item; only Grids tagged "TextItem" count.
    /// </summary>
    private List<Grid> GetTextItemsInLayerOrder()
    {
        return DrawingCanvas.Children.OfType<Grid>()
            .Where(item => item.Tag?.ToString() == "TextItem")
            .ToList();
    }

    private void SelectAdjacentText(int direction)
    {
        if (IsTextExclusiveEditActive)
        {
            textSettingsWindow?.Activate();
            StatusText.Text = "文字編集中です。OK またはキャンセルで編集を終了してください。";
            return;
        }

        var textItems = GetTextItemsInLayerOrder();
        if (textItems.Count == 0)
        {
            selectedElement = null;
            UpdateSelectionVisuals();
            UpdateToolHeader();
            StatusText.Text = "選択できる文字がありません。";
            return;
        }

        // When nothing or a non-text element is selected, currentIndex is -1.
        var currentIndex = selectedElement is Grid selectedGrid ? textItems.IndexOf(selectedGrid) : -1;
        // With no current text, +1 starts at the first item and -1 at the last. Otherwise the
        // index wraps: for 3 items, index 0 with direction -1 gives (0 - 1 + 3) % 3 = 2. Adding
        // Count keeps the dividend non-negative for the -1 and +1 the buttons pass.
        var nextIndex = currentIndex < 0
            ? (direction >= 0 ? 0 : textItems.Count - 1)
            : (currentIndex + direction + textItems.Count) % textItems.Count;

        selectedElement = textItems[nextIndex];
        UpdateSelectionVisuals();
        UpdateToolPanels();
        UpdateToolHeader();
        // The status shows a 1-based position, such as "2 / 3".
        StatusText.Text = $"文字 {nextIndex + 1} / {textItems.Count} を選択しました。文字ツールを継続します。";
    }

    private void PreviousTextButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAdjacentText(-1);
    }

    private void NextTextButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAdjacentText(1);
    }

    private void EditSelectedTextButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsTextExclusiveEditActive)
        {
            textSettingsWindow?.Activate();
            return;
        }

        // Only a selected Grid tagged "TextItem" can be edited; anything else just prompts for a
        // selection.
        if (selectedElement is not Grid textItem || textItem.Tag?.ToString() != "TextItem")
        {
            StatusText.Text = "編集する文字を◀ ▶で選択してください。";
            return;
        }

        // The tool switch runs first. The item is then set as the selection and its settings
        // loaded, so the window opens on this item's values.
        SelectTool(EditorTool.Text);
        selectedElement = textItem;
        LoadTextSettingsFromItem(textItem);
        UpdateSelectionVisuals();
        UpdateToolHeader();
        ShowTextSettingsWindow();
    }

    private void CropFreeModeButton_Click(object sender, RoutedEventArgs e)
    {
        ActivateCropMode(fixedMode: false, createFixedSelection: false);
    }

    private void CropFixedModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Fixed mode starts with a frame the size of the whole image; free mode waits for a drag.
        ActivateCropMode(fixedMode: true, createFixedSelection: true);
    }

    private void ActivateCropMode(bool fixedMode, bool createFixedSelection)
    {
        if (currentBitmap == null)
        {
            StatusText.Text = "先に画像を開いてください。";
            return;
        }

        if (textSettingsWindow != null && selectedElement is Grid grid && (grid.Tag?.ToString() == "TextItem"))
        {
            textSettingsWindow.Activate();
            StatusText.Text = "文字編集中です。OK またはキャンセルで編集を終了してください。";
            return;
        }

        // Mode flags are set before SelectTool so that the panel refresh inside it sees the new
        // mode. That refresh calls UpdateCropModeButtons again once currentTool is Crop, which
        // makes the highlight appear.
        hasActiveCropMode = true;
        isFixedCropMode = fixedMode;
        UpdateCropModeButtons();
        SelectTool(EditorTool.Crop);
        // SelectTool only resets the crop selection when leaving Crop, so moving between free and
        // fixed mode needs this explicit reset.
        ResetCropSelection();

        if (fixedMode)
        {
            UpdateCropInlineControls(true);
            if (createFixedSelection)
            {
                // Requests the full pixel size; CreateCropSelectionFromSize centers it on the
                // interaction canvas.
                CreateCropSelectionFromSize(currentBitmap.PixelWidth, currentBitmap.PixelHeight);
            }
            StatusText.Text = "サイズ割り当て：数値または枠で範囲を調整して「実行」を押してください。";
        }
        else
        {
            UpdateCropInlineControls(false);
            StatusText.Text = "自由トリミング：画像上をドラッグして範囲を作り、「実行」を押してください。";
        }
    }

    private void UpdateCropModeButtons()
    {
        if (CropFreeModeButton == null || CropFixedModeButton == null)
            return;

        // A mode button is highlighted only while the crop tool is current and its mode matches;
        // at most one of the two can be lit.
        ApplyCropModeButtonVisual(CropFreeModeButton, hasActiveCropMode && !isFixedCropMode && currentTool == EditorTool.Crop);
        ApplyCropModeButtonVisual(CropFixedModeButton, hasActiveCropMode && isFixedCropMode && currentTool == EditorTool.Crop);
    }

    private static void ApplyCropModeButtonVisual(Button button, bool active)
    {
        // Active buttons get a light blue fill, blue border and dark blue text; inactive ones get
        // white with a grey border and near-black text.
        button.Background = active
            ? new SolidColorBrush(Color.FromRgb(231, 239, 251))
            : Brushes.White;
        button.BorderBrush = active
            ? new SolidColorBrush(Color.FromRgb(108, 156, 230))
            : new SolidColorBrush(Color.FromRgb(214, 218, 224));
        button.Foreground = active
            ? new SolidColorBrush(Color.FromRgb(24, 89, 184))
            : new SolidColorBrush(Color.FromRgb(37, 40, 45));
    }

    private void SelectTool(EditorTool tool)
    {
        // Leaving the bubble tool with no preview in progress drops the pending SVG bubble source;
        // if a preview exists, the source is kept.
        if (tool != EditorTool.Bubble &&
            currentTool == EditorTool.Bubble &&
            previewElement == null)
        {
            pendingSvgBubbleBitmap = null;
            pendingSvgBubbleSourcePath = null;
        }

        if (tool != EditorTool.Select)
        {
            // The pen-stroke move bounds apply only in Select, so any other tool turns them off.
            usePenStrokeMoveBounds = false;
        }

        currentTool = tool;

        // All button tags are cleared before one is set. Mosaic and Paint have no case below, so
        // no listed button stays highlighted for them.
        SelectToolButton.Tag = null;
        TextToolButton.Tag = null;
        FreehandToolButton.Tag = null;
        DrawToolButton.Tag = null;
        IconToolButton.Tag = null;
        BubbleToolButton.Tag = null;
        CropToolButton.Tag = null;

        switch (tool)
        {
            case EditorTool.Select:
                SelectToolButton.Tag = "Active";
                break;
            case EditorTool.Text:
                TextToolButton.Tag = "Active";
                break;
            case EditorTool.Draw:
                if (activeDrawCategory == DrawCategory.Freehand)
                {
                    FreehandToolButton.Tag = "Active";
                }
                else
                {
                    DrawToolButton.Tag = "Active";
                }
                break;
            case EditorTool.Icon:
                IconToolButton.Tag = "Active";
                break;
            case EditorTool.Bubble:
                BubbleToolButton.Tag = "Active";
                break;
            case EditorTool.Crop:
                CropToolButton.Tag = "Active";
                break;
        }

        // Pointer-driven tools take input on InteractionCanvas, while Select, Text and Icon let
        // elements on DrawingCanvas be hit. Select enables both.
        InteractionCanvas.IsHitTestVisible = tool == EditorTool.Select || tool == EditorTool.Crop || tool == EditorTool.Draw || tool == EditorTool.Bubble || tool == EditorTool.Mosaic || tool == EditorTool.Paint;
        // In Select, a null background leaves empty areas of InteractionCanvas without hits; other
        // tools use Transparent so the whole surface catches the mouse.
        InteractionCanvas.Background = tool == EditorTool.Select ? null : Brushes.Transparent;
        DrawingCanvas.IsHitTestVisible = tool == EditorTool.Select || tool == EditorTool.Text || tool == EditorTool.Icon;

        if (tool != EditorTool.Crop)
        {
            ResetCropSelection();
        }

        if (tool != EditorTool.Mosaic && MosaicSelectionRectangle != null)
        {
            MosaicSelectionRectangle.Visibility = Visibility.Collapsed;
        }

        // Leaving Text hides the text selection chrome. A selected text item is dropped unless the
        // new tool is Select, where it stays selected so it can be moved.
        if (tool != EditorTool.Text)
        {
            HideTextSelectionChromeOnly();
            if (selectedElement is Grid textGrid && textGrid.Tag?.ToString() == "TextItem" && tool != EditorTool.Select)
            {
                selectedElement = null;
            }
        }

        UpdateSelectionVisuals();
        UpdateToolPanels();
        UpdateToolHeader();
        // The status line is cleared here; callers that need a message set it after SelectTool
        // returns.
        StatusText.Text = string.Empty;
    }

    private void UpdateToolHeader()
    {
        // For Text, the header shows the editing label whenever any Grid is selected.
        ActiveToolText.Text = currentTool switch
        {
            EditorTool.Select => "選択・移動",
            EditorTool.Crop => "トリミング",
            EditorTool.Text => selectedElement is Grid ? "文字を編集" : "文字",
            EditorTool.Draw => activeDrawCategory == DrawCategory.Freehand ? "描画" : "図形・線",
            EditorTool.Icon => "アイコン",
            EditorTool.Bubble => "吹き出し",
            EditorTool.Mosaic => "モザイク",
            EditorTool.Paint => "バケツ",
            _ => ""
        };
    }

    private void UpdateToolPanels()
    {
        // These three panels are always collapsed here and are not reopened below.
        SelectSettingsPanel.Visibility = Visibility.Collapsed;
        CropSettingsPanel.Visibility = Visibility.Collapsed;
        TextSettingsPanel.Visibility = Visibility.Collapsed;

        var selectActive = currentTool == EditorTool.Select;
        var textActive = currentTool == EditorTool.Text;
        var drawActive = currentTool == EditorTool.Draw;
        var iconActive = currentTool == EditorTool.Icon;
        var cropActive = currentTool == EditorTool.Crop;

        // The select category panel appears only when an image is loaded.
        SelectCategoryPanel.Visibility = selectActive && currentBitmap != null ? Visibility.Visible : Visibility.Collapsed;
        TextCategoryPanel.Visibility = textActive ? Visibility.Visible : Visibility.Collapsed;
        DrawingSettingsPanel.Visibility = drawActive ? Visibility.Visible : Visibility.Collapsed;
        IconCategoryPanel.Visibility = iconActive ? Visibility.Visible : Visibility.Collapsed;
        CropSettingsInlinePanel.Visibility = cropActive ? Visibility.Visible : Visibility.Collapsed;

        UpdateDrawCategoryUi();
        UpdateDrawSettingsAvailability(drawActive);

        UpdateIconToolUi();
        var isBubbleTool = currentTool == EditorTool.Bubble;
        // The bubble and crop inline panels are disabled and dimmed to 0.48 opacity when their
        // tool is not current.
        BubbleSettingsPanel.IsEnabled = isBubbleTool;
        BubbleSettingsPanel.Opacity = isBubbleTool ? 1.0 : 0.48;
        CropSettingsInlinePanel.IsEnabled = cropActive;
        CropSettingsInlinePanel.Opacity = cropActive ? 1.0 : 0.48;
        if (CropFixedOptionsPanel != null)
        {
            // Fixed-size options are enabled only while cropping in fixed mode.
            CropFixedOptionsPanel.IsEnabled = cropActive && hasActiveCropMode && IsFixedCropMode;
        }
        UpdateCropModeButtons();
    }

    private static bool IsPenKind(ShapeKind kind) => kind is ShapeKind.Pen or ShapeKind.SquarePen or ShapeKind.Airbrush;

    private static bool IsPenTag(string? tag)
    {
        return tag is "Pen" or "SquarePen" or "Airbrush";
    }

    private static bool IsSquarePenKind(ShapeKind kind) => kind == ShapeKind.SquarePen;

    private static bool IsSquarePenTag(string? tag)
    {
        return string.Equals(tag, "SquarePen", StringComparison.Ordinal);
    }

    private static bool IsAirbrushKind(ShapeKind kind) => kind == ShapeKind.Airbrush;

    private static bool IsAirbrushTag(string? tag)
    {
        return string.Equals(tag, "Airbrush", StringComparison.Ordinal);
    }

    /// <summary>
    /// The blur radius is 55% of the stroke width, kept between 1.6 and 24: width 10 gives 5.5,
    /// width 2 gives 1.1 raised to 1.6, and width 50 gives 27.5 cut to 24.
    /// </summary>
    private static double GetAirbrushBlurRadius(double strokeWidth)
    {
        return Math.Clamp(strokeWidth * 0.55, 1.6, 24.0);
    }

    private static void ApplyAirbrushVisualStyle(Shape shape)
    {
        // Only shapes tagged "Airbrush" get the blur, which replaces any Effect already set.
        if (!IsAirbrushTag(shape.Tag?.ToString()))
            return;

        shape.Effect = new System.Windows.Media.Effects.BlurEffect
        {
            Radius = GetAirbrushBlurRadius(shape.StrokeThickness),
            KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
        };
    }

    private double GetCurrentDrawOpacity()
    {
        // Keeps opacity within 0.01 to 1.0, so a stored 0 yields 0.01 and the stroke never becomes
        // fully invisible.
        return Math.Clamp(drawOpacity, 0.01, 1.0);
    }

    private void ShapeTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while the combo box is being rebuilt.
        if (suppressDrawCategoryComboSync)
        {
            return;
        }

        UpdatePenStabilizationAvailability();
        UpdateDrawSettingsAvailability(currentTool == EditorTool.Draw);
    }

    private void DrawStrokeWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The flag is raised while the mirrored StrokeWidthSlider is set, so sync handlers that
        // check it don't echo the value back here.
        if (!IsLoaded || suppressDrawInlineSync || StrokeWidthSlider == null) return;

        // The value is clamped to StrokeWidthSlider's own range before assignment, so differing
        // slider limits cannot push it out of range.
        var newValue = Math.Clamp(e.NewValue, StrokeWidthSlider.Minimum, StrokeWidthSlider.Maximum);
        suppressDrawInlineSync = true;
        StrokeWidthSlider.Value = newValue;
        if (DrawStrokeWidthValueText != null)
        {
            DrawStrokeWidthValueText.Text = Math.Round(newValue).ToString("0");
        }
        suppressDrawInlineSync = false;

        UpdateStrokeWidthLabel();
        ApplyStrokeSettingsToSelectedShape(false);
    }

    private void DrawOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded || suppressDrawInlineSync) return;

        // The slider works in percent, so 50 becomes 0.5 and 0 becomes 0.01.
        drawOpacity = Math.Clamp(e.NewValue / 100.0, 0.01, 1.0);
        UpdateDrawOpacityLabel();
        ApplyStrokeSettingsToSelectedShape(false);
    }

    private void PenStabilizationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PenStabilizationValueText != null)
        {
            PenStabilizationValueText.Text = Math.Round(e.NewValue).ToString("0");
        }
    }

    private void UpdatePenStabilizationAvailability()
    {
        if (PenStabilizationSlider == null || PenStabilizationValueText == null)
            return;

        // Pen context means the chosen shape type is a pen kind while drawing, or a selected shape
        // tagged as a pen kind in Select; every other tool gives false.
        var isPenContext = currentTool == EditorTool.Draw
            ? IsPenKind(GetShapeKind())
            : currentTool == EditorTool.Select && selectedElement is Shape selectedShape && IsPenTag(selectedShape.Tag?.ToString());

        PenStabilizationSlider.IsEnabled = isPenContext;
        PenStabilizationSlider.Opacity = isPenContext ? 1.0 : 0.45;
        PenStabilizationValueText.Opacity = isPenContext ? 1.0 : 0.45;
    }

    private void UpdateDrawSettingsAvailability(bool drawActive)
    {
        // True only in Select with an editable draw shape selected.
        var shouldEnableCreatedDrawEditing = currentTool == EditorTool.Select &&
                                             selectedElement is Shape created &&
                                             IsEditableDrawShape(created);

        // Scans every shape on the canvas, so the panel stays enabled whenever any editable
        // drawing exists, even with nothing selected. The individual controls below still need
        // drawing or a selection.
        var hasEditableCreatedShape = DrawingCanvas != null &&
                                      DrawingCanvas.Children.OfType<Shape>().Any(IsEditableDrawShape);

        var enableDrawSettings = drawActive || shouldEnableCreatedDrawEditing || hasEditableCreatedShape;

        DrawingSettingsPanel.IsEnabled = enableDrawSettings;
        DrawingSettingsPanel.Opacity = enableDrawSettings ? 1.0 : 0.48;

        if (ShapeTypeComboBox != null)
        {
            ShapeTypeComboBox.IsEnabled = drawActive;
        }

        var hasSelectedStrokeTarget = shouldEnableCreatedDrawEditing;
        // Filled shapes are recognized by a tag starting with "Filled".
        var isFilledTarget = hasSelectedStrokeTarget && selectedElement is Shape targetShape &&
                             (targetShape.Tag?.ToString() ?? string.Empty).StartsWith("Filled", StringComparison.Ordinal);

        var kind = GetShapeKind();
        var isFilledKind = kind is ShapeKind.FilledRectangle or ShapeKind.FilledRoundedRectangle or ShapeKind.FilledEllipse;
        // Stroke width is off for filled kinds. Drawing with FilledEllipse disables it, while a
        // selected "Rectangle" in Select enables it. isFilledKind matters only while drawing.
        var enableStrokeWidth = (drawActive && !isFilledKind) || (hasSelectedStrokeTarget && !isFilledTarget);
        if (DrawStrokeWidthSlider != null)
        {
            DrawStrokeWidthSlider.IsEnabled = enableStrokeWidth;
            DrawStrokeWidthSlider.Opacity = enableStrokeWidth ? 1.0 : 0.45;
        }
        if (DrawStrokeWidthValueText != null)
        {
            DrawStrokeWidthValueText.Opacity = enableStrokeWidth ? 1.0 : 0.45;
        }

        var enableOpacity = drawActive || hasSelectedStrokeTarget;
        if (DrawOpacitySlider != null)
        {
            DrawOpacitySlider.IsEnabled = enableOpacity;
            DrawOpacitySlider.Opacity = enableOpacity ? 1.0 : 0.45;
        }
        if (DrawOpacityValueText != null)
        {
            DrawOpacityValueText.Opacity = enableOpacity ? 1.0 : 0.45;
        }

        if (DrawColorButton != null)
        {
            DrawColorButton.IsEnabled = drawActive || hasSelectedStrokeTarget;
        }

        UpdateShapeNavigationControls();
        UpdatePenStabilizationAvailability();
    }

    private static bool IsEditableDrawShape(Shape shape)
    {
        var tag = shape.Tag?.ToString() ?? string.Empty;
        // A Polyline counts as editable whatever its tag; other shapes need one of the listed
        // tags.
        return shape is Polyline || tag is "Pen" or "SquarePen" or "Rectangle" or "Airbrush" or "Line" or "RoundedRectangle" or "Ellipse" or "FilledRectangle" or "FilledRoundedRectangle" or "FilledEllipse";
    }

    private bool IsFixedCropMode => isFixedCropMode;

    /// <summary>
    /// Builds a crop frame from a requested size, centers it and shows its handles and numeric
    /// fields.
    /// </summary>
    private void CreateCropSelectionFromSize(int width, int height)
    {
        if (currentBitmap == null) return;

        var imageWidth = currentBitmap.PixelWidth;
        var imageHeight = currentBitmap.PixelHeight;

        // Sizes are clamped to between 1 and the image size, so 0 becomes 1 and an oversized
        // request becomes the full image.
        width = Math.Clamp(width, 1, imageWidth);
        height = Math.Clamp(height, 1, imageHeight);

        // Centers on the canvas and floors to whole units: on an 800×600 canvas a 300×200 frame
        // starts at (250, 200).
        var left = Math.Floor((InteractionCanvas.Width - width) / 2.0);
        var top = Math.Floor((InteractionCanvas.Height - height) / 2.0);

        cropSelection = new Rect(left, top, width, height);
        if (IsFixedCropMode)
        {
            // Height is at least 1 after clamping, so the ratio never divides by zero.
            fixedCropAspectRatio = (double)width / height;
        }
        hasCropSelection = true;
        CropSelectionRectangle.Visibility = Visibility.Visible;
        CropInlineExecuteButton.IsEnabled = true;

        // The rectangle is applied first so the handles and numeric fields are built from the
        // updated frame.
        ApplyCropRect();
        ShowCropHandles();
        UpdateCropFields();
        StatusText.Text = "トリミング枠を作成しました。数値や枠で調整してから「実行」を押してください。";
    }

    private static TextBlock CreateDialogLabel(string text, Thickness? margin = null)
    {
        // Builds a semi-bold grey label; with no margin given it gets 10 above and 6 below.
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(70, 75, 82)),
            Margin = margin ?? new Thickness(0, 10, 0, 6)
        };
    }
}
