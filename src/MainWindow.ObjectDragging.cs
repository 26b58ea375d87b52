/*
 * Lets the user select, drag and resize objects on the drawing canvas, and turns canvas elements
 * into editor state records. CaptureObjectState reads an element into an EditorObjectState chosen
 * by its WPF type and Tag, and CreateOffsetObjectState copies such a record at a shifted position.
 * A left press on an element selects it, switches tool and panels to match, and records the start
 * pointer and element position in shared fields. Mouse moves then reposition the element from
 * those fields until the release, which ends the drag and pushes one history snapshot. Resize
 * thumbs work in two steps: DragStarted stores the fixed anchor and initial size in
 * bubbleResizeState or shapeResizeState, and DragDelta reads whichever one is set.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfImage = System.Windows.Controls.Image;
using WpfLine = System.Windows.Shapes.Line;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfVector = System.Windows.Vector;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a new record equal to the source except that Left and Top are shifted; for
        /// example Left 10 with offsetX 20 gives 30. Line endpoints and Points are not shifted,
        /// because they are relative to Left/Top (DragDelta below sets X1 as mouse X minus the
        /// canvas left), so moving Left/Top moves the whole shape. Points gets a new list so the
        /// copy's list can be edited without touching the source's, while reference members such as
        /// ObjectBitmap are shared with the source.
        /// </summary>
        private EditorObjectState CreateOffsetObjectState(EditorObjectState source, double offsetX, double offsetY)
        {
            return new EditorObjectState
            {
                Kind = source.Kind,
                Left = source.Left + offsetX,
                Top = source.Top + offsetY,
                Width = source.Width,
                Height = source.Height,
                Angle = source.Angle,
                Text = source.Text,
                FontFamily = source.FontFamily,
                FontSize = source.FontSize,
                Foreground = source.Foreground,
                TextBold = source.TextBold,
                TextItalic = source.TextItalic,
                TextUnderline = source.TextUnderline,
                TextVertical = source.TextVertical,
                TextAntiAlias = source.TextAntiAlias,
                TextOpacity = source.TextOpacity,
                TextOutlineEnabled = source.TextOutlineEnabled,
                TextOutlineColor = source.TextOutlineColor,
                TextOutlineThickness = source.TextOutlineThickness,
                TextShadowEnabled = source.TextShadowEnabled,
                TextShadowColor = source.TextShadowColor,
                TextShadowBlur = source.TextShadowBlur,
                TextShadowOpacity = source.TextShadowOpacity,
                TextShadowX = source.TextShadowX,
                TextShadowY = source.TextShadowY,
                TextAnchor = source.TextAnchor,
                TextAlignment = source.TextAlignment,
                TextFillMode = source.TextFillMode,
                TextRainbowDirection = source.TextRainbowDirection,
                TextGradientColor1 = source.TextGradientColor1,
                TextGradientColor2 = source.TextGradientColor2,
                TextGradientColor3 = source.TextGradientColor3,
                TextSmoothColorBoundaries = source.TextSmoothColorBoundaries,
                Stroke = source.Stroke,
                Fill = source.Fill,
                StrokeWidth = source.StrokeWidth,
                X1 = source.X1,
                Y1 = source.Y1,
                X2 = source.X2,
                Y2 = source.Y2,
                Points = source.Points?.Select(point => new Point(point.X, point.Y)).ToList(),
                ObjectBitmap = source.ObjectBitmap,
                ObjectUid = source.ObjectUid,
                ObjectSourcePath = source.ObjectSourcePath,
                ObjectColor = source.ObjectColor,
                ObjectSecondaryColor = source.ObjectSecondaryColor,
                ObjectTertiaryColor = source.ObjectTertiaryColor,
                ObjectShadowEnabled = source.ObjectShadowEnabled,
                ObjectFlipX = source.ObjectFlipX,
                ObjectFlipY = source.ObjectFlipY,
                GeometryData = source.GeometryData,
                BubbleType = source.BubbleType,
                BubbleTail = source.BubbleTail,
                Opacity = source.Opacity
            };
        }

        /// <summary>
        /// Checks cases from top to bottom: tagged Grids first, then bubble Paths, then plain
        /// shapes. A Path that is not a bubble matches no case and ends at the final null, as does
        /// any other element type. A null result means the element is not captured.
        /// </summary>
        private EditorObjectState? CaptureObjectState(FrameworkElement element)
        {
            switch (element)
            {
                case Grid itemGrid when itemGrid.Tag?.ToString() == "TextItem":
                    {
                        // A text item without its "TextContent" block cannot be described, so it
                        // yields null instead of a partial record.
                        WpfTextBlock? textBlock = FindDescendant<WpfTextBlock>(itemGrid, "TextContent");
                        if (textBlock == null)
                        {
                            return null;
                        }

                        TextItemStyle style = GetTextItemStyle(itemGrid);
                        // Text comes from the stored style's SourceText, not from the TextBlock's
                        // displayed text. Foreground is read only from a solid brush, and any
                        // other brush falls back to "#111111".
                        return new EditorObjectState
                        {
                            Kind = "Text",
                            Left = GetCanvasLeft(itemGrid),
                            Top = GetCanvasTop(itemGrid),
                            Width = itemGrid.Width,
                            Height = itemGrid.Height,
                            Angle = GetElementAngle(itemGrid),
                            Text = style.SourceText,
                            FontFamily = textBlock.FontFamily.Source,
                            FontSize = textBlock.FontSize,
                            Foreground = textBlock.Foreground is SolidColorBrush foregroundBrush
                                ? foregroundBrush.Color.ToString()
                                : "#111111",
                            TextBold = style.Bold,
                            TextItalic = style.Italic,
                            TextUnderline = style.Underline,
                            TextVertical = style.Vertical,
                            TextAntiAlias = style.AntiAlias,
                            TextOpacity = style.Opacity,
                            TextOutlineEnabled = style.OutlineEnabled,
                            TextOutlineColor = style.OutlineColor,
                            TextOutlineThickness = style.OutlineThickness,
                            TextShadowEnabled = style.ShadowEnabled,
                            TextShadowColor = style.ShadowColor,
                            TextShadowBlur = style.ShadowBlur,
                            TextShadowOpacity = style.ShadowOpacity,
                            TextShadowX = style.ShadowX,
                            TextShadowY = style.ShadowY,
                            TextAnchor = style.Anchor,
                            TextAlignment = style.Alignment,
                            TextFillMode = style.FillMode,
                            TextRainbowDirection = style.RainbowDirection,
                            TextGradientColor1 = style.GradientColor1,
                            TextGradientColor2 = style.GradientColor2,
                            TextGradientColor3 = style.GradientColor3,
                            TextSmoothColorBoundaries = style.SmoothColorBoundaries,
                            ObjectFlipX = GetGenericObjectFlipX(itemGrid),
                            ObjectFlipY = GetGenericObjectFlipY(itemGrid)
                        };
                    }

                case Grid imageContainer when imageContainer.Tag?.ToString() == "ImageItem":
                    {
                        // Only a BitmapSource in the "ImportedImage" child counts; an item with no
                        // image child, or with another kind of ImageSource, yields null.
                        BitmapSource? bitmap = FindDescendant<WpfImage>(imageContainer, "ImportedImage")?.Source as BitmapSource;
                        if (bitmap == null)
                        {
                            return null;
                        }

                        // Source path and colors depend on the sub-kind: icon items give a path
                        // and one color, SVG material items give a path and fill, stroke and
                        // shadow colors, and plain images give empty strings. ObjectShadowEnabled
                        // is true for every non-SVG image and follows the item's setting for SVG
                        // items.
                        return new EditorObjectState
                        {
                            Kind = "Image",
                            Left = GetCanvasLeft(imageContainer),
                            Top = GetCanvasTop(imageContainer),
                            Width = imageContainer.Width,
                            Height = imageContainer.Height,
                            Angle = GetElementAngle(imageContainer),
                            ObjectBitmap = bitmap,
                            ObjectUid = imageContainer.Uid ?? "",
                            ObjectSourcePath = IsBootstrapIconItem(imageContainer) ? GetBootstrapIconPath(imageContainer) ?? "" : (IsSvgMaterialItem(imageContainer) ? GetSvgMaterialSourcePath(imageContainer) ?? "" : ""),
                            ObjectColor = IsBootstrapIconItem(imageContainer) ? GetBootstrapIconColor(imageContainer) : (IsSvgMaterialItem(imageContainer) ? GetSvgMaterialFillColor(imageContainer) : ""),
                            ObjectSecondaryColor = IsSvgMaterialItem(imageContainer) ? GetSvgMaterialStrokeColor(imageContainer) : "",
                            ObjectTertiaryColor = IsSvgMaterialItem(imageContainer) ? GetSvgMaterialShadowColor(imageContainer) : "",
                            ObjectShadowEnabled = !IsSvgMaterialItem(imageContainer) || GetSvgMaterialShadowEnabled(imageContainer),
                            ObjectFlipX = GetImageItemFlipX(imageContainer),
                            ObjectFlipY = GetImageItemFlipY(imageContainer),
                            Opacity = imageContainer.Opacity
                        };
                    }

                case Path { Tag: string objectTag } bubblePath when objectTag.StartsWith("Bubble:", StringComparison.Ordinal):
                    {
                        // The tag has the form "Bubble:<type>:<tail>". A missing type becomes
                        // "Oval" and a missing tail "Left", so "Bubble:Cloud" gives type Cloud and
                        // tail Left.
                        string[] parts = objectTag.Split(':');
                        return new EditorObjectState
                        {
                            Kind = "Bubble",
                            Left = GetCanvasLeft(bubblePath),
                            Top = GetCanvasTop(bubblePath),
                            Width = bubblePath.Width,
                            Height = bubblePath.Height,
                            Stroke = GetShapeStrokeHex(bubblePath),
                            Fill = GetShapeFillHex(bubblePath),
                            StrokeWidth = bubblePath.StrokeThickness,
                            GeometryData = bubblePath.Data?.ToString(CultureInfo.InvariantCulture) ?? "",
                            BubbleType = parts.Length > 1 ? parts[1] : "Oval",
                            BubbleTail = parts.Length > 2 ? parts[2] : "Left",
                            Angle = GetElementAngle(bubblePath),
                            ObjectFlipX = GetBubbleFlipX(bubblePath),
                            ObjectFlipY = GetBubbleFlipY(bubblePath),
                            Opacity = bubblePath.Opacity
                        };
                    }

                case WpfRectangle rectangle:
                    // Kind is the shape's Tag when it has one, so a tagged rectangle keeps its
                    // shape-type name, and "Rectangle" otherwise.
                    return new EditorObjectState
                    {
                        Kind = rectangle.Tag?.ToString() ?? "Rectangle",
                        Left = GetCanvasLeft(rectangle),
                        Top = GetCanvasTop(rectangle),
                        Width = rectangle.Width,
                        Height = rectangle.Height,
                        Stroke = GetShapeStrokeHex(rectangle),
                        Fill = GetShapeFillHex(rectangle),
                        StrokeWidth = rectangle.StrokeThickness,
                        Angle = GetElementAngle(rectangle),
                        Opacity = rectangle.Opacity
                    };

                case Ellipse ellipse:
                    return new EditorObjectState
                    {
                        Kind = ellipse.Tag?.ToString() ?? "Ellipse",
                        Left = GetCanvasLeft(ellipse),
                        Top = GetCanvasTop(ellipse),
                        Width = ellipse.Width,
                        Height = ellipse.Height,
                        Stroke = GetShapeStrokeHex(ellipse),
                        Fill = GetShapeFillHex(ellipse),
                        StrokeWidth = ellipse.StrokeThickness,
                        Angle = GetElementAngle(ellipse),
                        Opacity = ellipse.Opacity
                    };

                case WpfLine line:
                    // A line stores no Width/Height; its extent is the endpoints, kept relative to
                    // the canvas position.
                    return new EditorObjectState
                    {
                        Kind = "Line",
                        Left = GetCanvasLeft(line),
                        Top = GetCanvasTop(line),
                        X1 = line.X1,
                        Y1 = line.Y1,
                        X2 = line.X2,
                        Y2 = line.Y2,
                        Stroke = GetShapeStrokeHex(line),
                        StrokeWidth = line.StrokeThickness,
                        Angle = GetElementAngle(line),
                        Opacity = line.Opacity
                    };

                case Polyline polyline:
                    // Untagged polylines are recorded as "Pen". The points are copied into a new
                    // list, not linked to the live PointCollection.
                    return new EditorObjectState
                    {
                        Kind = polyline.Tag?.ToString() ?? "Pen",
                        Left = GetCanvasLeft(polyline),
                        Top = GetCanvasTop(polyline),
                        Stroke = GetShapeStrokeHex(polyline),
                        StrokeWidth = polyline.StrokeThickness,
                        Angle = GetElementAngle(polyline),
                        Points = polyline.Points.Select(point => new Point(point.X, point.Y)).ToList(),
                        Opacity = polyline.Opacity
                    };
            }

            return null;
        }

        /// <summary>
        /// Starts a selection and possible drag. It returns early without handling for
        /// non-elements, thumb presses (the resize handles have their own drag events) and the crop
        /// tool. Otherwise it marks the event handled so the press stops bubbling to ancestors such
        /// as the canvas.
        /// </summary>
        private void EditableElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }

            if (e.OriginalSource is Thumb)
            {
                return;
            }

            if (currentTool == EditorTool.Crop)
            {
                return;
            }

            // While one text item is in exclusive edit, a press on any other element brings the
            // settings window forward, shows a status message and is swallowed, so nothing else
            // can be selected until that edit ends.
            if (IsTextExclusiveEditActive && !ReferenceEquals(element, textEditingItem))
            {
                textSettingsWindow?.Activate();
                StatusText.Text = "文字編集中です。この文字だけを編集できます。OK またはキャンセルで終了してください。";
                e.Handled = true;
                return;
            }

            e.Handled = true;
            // Remembered for the whole drag: true only when the pressed element is a Shape whose
            // Tag is a pen tag.
            usePenStrokeMoveBounds = element is Shape drawShape && IsPenTag(drawShape.Tag?.ToString());
            selectedElement = element;
            FocusWorkspaceForObjectShortcuts();

            switch (element)
            {
                case Grid textGroup when textGroup.Tag?.ToString() == "TextItem":
                    // A double-click on text opens its settings. It returns before the move fields
                    // are set and before the mouse is captured, so a double-click never starts a
                    // drag.
                    if (e.ClickCount >= 2)
                    {
                        if (currentTool != EditorTool.Text)
                        {
                            SelectTool(EditorTool.Text);
                            // Re-sets the selection right after SelectTool so the clicked item is
                            // selected no matter what SelectTool left in the field. The same
                            // pattern follows each tool switch below.
                            selectedElement = textGroup;
                        }

                        LoadTextSettingsFromItem(textGroup);
                        UpdateSelectionVisuals();
                        UpdateToolHeader();
                        ShowTextSettingsWindow();
                        return;
                    }

                    // A single click on text switches to the Select tool, except during exclusive
                    // text edit, where the current tool is kept.
                    if (!IsTextExclusiveEditActive && currentTool != EditorTool.Select)
                    {
                        SelectTool(EditorTool.Select);
                        selectedElement = textGroup;
                    }

                    break;

                case Grid imageContainer when imageContainer.Tag?.ToString() == "ImageItem":
                    bool isIconImageItem = IsBootstrapIconItem(imageContainer);

                    // Icon items keep the Icon tool active so they can be restyled in place; every
                    // other image, and icons clicked under another tool, switch to Select.
                    if (!isIconImageItem || currentTool != EditorTool.Icon)
                    {
                        if (currentTool != EditorTool.Select)
                        {
                            SelectTool(EditorTool.Select);
                            selectedElement = imageContainer;
                        }
                    }

                    if (isIconImageItem)
                    {
                        // Loads the icon's settings into the icon tool, then uses linear scaling
                        // on the icon image for the drag; the mouse-up handler calls
                        // UpdateImportedImageScalingMode to set the final mode.
                        SyncIconToolFromSelectedItem(imageContainer);

                        WpfImage? iconImage = FindDescendant<WpfImage>(imageContainer, "ImportedImage");

                        if (iconImage != null)
                        {
                            RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.Linear);
                        }
                    }

                    break;

                case Path { Tag: string bubbleTag } bubblePath when bubbleTag.StartsWith("Bubble:", StringComparison.Ordinal):
                    if (currentTool != EditorTool.Select)
                    {
                        SelectTool(EditorTool.Select);
                        selectedElement = bubblePath;
                    }

                    break;

                case Shape shapeElement:
                {
                    // Only transformable draw shapes force the Select tool. Other shapes, such as
                    // pen strokes, keep the current tool but still load their settings into the
                    // draw panel.
                    if (IsTransformableDrawShape(shapeElement) && currentTool != EditorTool.Select)
                    {
                        SelectTool(EditorTool.Select);
                        selectedElement = shapeElement;
                    }

                    if (shapeElement.Stroke is SolidColorBrush strokeBrush)
                    {
                        // Only a solid stroke brush can be shown in the palette; with any other
                        // brush the previous stroke color stays.
                        strokeColorHex = strokeBrush.Color.ToString();
                        UpdatePaletteSelection(StrokeColorPalette, strokeColorHex);
                    }

                    // Opacity is clamped to 0.01–1, so a fully transparent shape (0) loads as
                    // 0.01.
                    drawOpacity = Math.Clamp(shapeElement.Opacity, 0.01, 1d);

                    // The slider value is clamped into the slider's own range so a shape thicker
                    // or thinner than the slider allows can still be selected. The flag keeps the
                    // slider's handler from writing that value back onto the shape.
                    suppressDrawInlineSync = true;
                    StrokeWidthSlider.Value = Math.Clamp(shapeElement.StrokeThickness, StrokeWidthSlider.Minimum, StrokeWidthSlider.Maximum);
                    suppressDrawInlineSync = false;
                    // Picks the combo item whose Tag matches the shape's Tag exactly. When no item
                    // matches, or the shape has no Tag, the combo keeps its current selection.
                    if (shapeElement.Tag?.ToString() is string shapeTag && !string.IsNullOrWhiteSpace(shapeTag))
                    {
                        foreach (WpfComboBoxItem item in ShapeTypeComboBox.Items.OfType<WpfComboBoxItem>())
                        {
                            if (string.Equals(item.Tag?.ToString(), shapeTag, StringComparison.Ordinal))
                            {
                                ShapeTypeComboBox.SelectedItem = item;
                                break;
                            }
                        }
                    }

                    UpdateDrawInlineControls();
                    break;
                }
            }

            UpdateSelectionVisuals();
            UpdateToolHeader();

            // The drag starts from the element's position at press time and from the pointer in
            // canvas coordinates. Capturing the mouse keeps move and up events on this element
            // even when the pointer leaves it.
            isMovingElement = true;
            moveMouseStart = e.GetPosition(DrawingCanvas);
            moveElementLeft = GetCanvasLeft(element);
            moveElementTop = GetCanvasTop(element);
            element.CaptureMouse();
        }

        /// <summary>
        /// Runs only while a drag started by the press handler is active and the left button is
        /// still down; a release that this element never saw then stops the drag without moving it.
        /// </summary>
        private void EditableElement_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isMovingElement || sender is not FrameworkElement element || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Point currentMousePos = e.GetPosition(DrawingCanvas);

            // Each move uses the total offset from the press point, not the step since the last
            // event, so snapping does not build up error. Example: element at (100, 60), press at
            // (50, 50), pointer now at (63, 40): new position (113, 50) before snapping.
            double deltaX = currentMousePos.X - moveMouseStart.X;
            double deltaY = currentMousePos.Y - moveMouseStart.Y;

            double newLeft = moveElementLeft + deltaX;
            double newTop = moveElementTop + deltaY;

            // Grid snapping runs first. Image items then get pixel-grid snapping, which works on
            // the already grid-snapped values.
            SnapObjectPositionToGrid(element, ref newLeft, ref newTop);

            if (element is Grid imageLikeElement &&
                imageLikeElement.Tag?.ToString() == "ImageItem")
            {
                SnapImportedImagePositionToPixelGrid(imageLikeElement, ref newLeft, ref newTop);
            }

            // The element moves, the modified flag is set and a redraw is requested on every move
            // event; the history snapshot waits for the release.
            Canvas.SetLeft(element, newLeft);
            Canvas.SetTop(element, newTop);

            UpdateMovedElementFollowUps(element);

            MarkModified();
            RequestSkiaBridgeRedraw();
        }

        /// <summary>
        /// After an element moves, the text dialog's position boxes and the selection frames
        /// follow it.
        /// </summary>
        private void UpdateMovedElementFollowUps(FrameworkElement element)
        {
            if (element is Grid movedGrid &&
                movedGrid.Tag?.ToString() == "TextItem" &&
                textDialogXTextBox != null &&
                textDialogYTextBox != null)
            {
                // The flag keeps the dialog's own text-changed handlers from treating these
                // updates as user input and moving the item again. Values are rounded with
                // Math.Round, which rounds halves to even: 12.6 shows as 13, 12.5 as 12.
                suppressTextDialogEvents = true;
                textDialogXTextBox.Text = Math.Round(GetCanvasLeft(movedGrid)).ToString(CultureInfo.InvariantCulture);
                textDialogYTextBox.Text = Math.Round(GetCanvasTop(movedGrid)).ToString(CultureInfo.InvariantCulture);
                suppressTextDialogEvents = false;
            }

            // Only the selected element has selection visuals. Pen strokes use the pen frame,
            // while bubbles and transformable shapes share the bubble transform adorner.
            if (ReferenceEquals(element, selectedElement))
            {
                if (element is Shape movedDrawShape && IsPenTag(movedDrawShape.Tag?.ToString()))
                {
                    UpdatePenSelectionFrame();
                }
                else if (element is Path bubblePath &&
                         bubblePath.Tag is string bubblePathTag &&
                         bubblePathTag.StartsWith("Bubble:", StringComparison.Ordinal))
                {
                    UpdateBubbleTransformAdorner();
                }
                else if (element is Shape movedTransformableShape &&
                         IsTransformableDrawShape(movedTransformableShape))
                {
                    UpdateBubbleTransformAdorner();
                }
            }
        }

        /// <summary>
        /// Ends the drag started by the press handler; a release with no active drag is ignored.
        /// </summary>
        private void EditableElement_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isMovingElement || sender is not FrameworkElement element)
            {
                return;
            }

            e.Handled = true;
            isMovingElement = false;
            element.ReleaseMouseCapture();

            // Icons were switched to linear scaling at press time; this sets their scaling mode
            // again now that the drag is over.
            if (element is Grid iconItem && IsBootstrapIconItem(iconItem))
            {
                UpdateImportedImageScalingMode(iconItem);
            }

            if (ReferenceEquals(element, selectedElement))
            {
                if (element is Shape pathElement && IsPenTag(pathElement.Tag?.ToString()))
                {
                    UpdatePenSelectionFrame();
                }
            }

            // ★ドラッグ終了時に最終確定して履歴保存
            PushHistorySnapshot();
        }

        /// <summary>
        /// Prepares a resize by storing the fixed point and starting size, because DragDelta
        /// recomputes size from these values. A handle with no Tag counts as "BottomRight".
        /// </summary>
        private void BubbleResizeHandle_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender is not Thumb handle || selectedElement == null)
            {
                return;
            }

            string direction = handle.Tag?.ToString() ?? "BottomRight";

            // 選択中の吹き出し（Path）の場合
            if (selectedElement is Path bubblePath &&
                bubblePath.Tag is string bubblePathTag &&
                bubblePathTag.StartsWith("Bubble:", StringComparison.Ordinal))
            {
                // ux and uy are the element's local x and y axes after rotation; at 90° ux is (0,
                // 1) and uy is (-1, 0). The center is taken as canvas position plus half the size.
                double angle = GetElementAngle(bubblePath);
                double radians = angle * Math.PI / 180d;
                WpfVector ux = new(Math.Cos(radians), Math.Sin(radians));
                WpfVector uy = new(-Math.Sin(radians), Math.Cos(radians));

                WpfPoint center = new(
                    GetCanvasLeft(bubblePath) + bubblePath.Width / 2d,
                    GetCanvasTop(bubblePath) + bubblePath.Height / 2d);

                WpfPoint fixedAnchor = GetResizeFixedAnchor(direction, center, ux, uy, bubblePath.Width, bubblePath.Height);

                GetBubbleTransformState(
                    bubblePath,
                    out _,
                    out double currentScaleX,
                    out double currentScaleY);

                // The starting size is raised to at least BaseRotateHandleSize. The current scale
                // is stored as well because ResizeBubbleAllowFlip lets the bubble flip during the
                // drag.
                bubbleResizeState = new BubbleResizeState
                {
                    Item = bubblePath,
                    Direction = direction,
                    Angle = angle,
                    FixedAnchor = fixedAnchor,
                    InitialWidth = Math.Max(BaseRotateHandleSize, bubblePath.Width),
                    InitialHeight = Math.Max(BaseRotateHandleSize, bubblePath.Height),
                    InitialScaleX = currentScaleX,
                    InitialScaleY = currentScaleY
                };
                // Only one resize state is set at a time, so DragDelta cannot apply a stale shape
                // resize to a bubble.
                shapeResizeState = null;
                e.Handled = true;
                return;
            }

            // 直線（Line）は - / | だけを使う方針。上下の斜め寄せハンドルはドラッグ開始しない。
            if (selectedElement is Line)
            {
                // Lines store no drag state; DragDelta moves their endpoints straight from the
                // pointer. Marking the event handled still stops it here for the diagonal handles.
                shapeResizeState = null;
                bubbleResizeState = null;
                e.Handled = true;
                return;
            }

            // 選択中の矩形・楕円等の指標オブジェクトの場合
            if (selectedElement is Shape currentShape &&
                IsTransformableBoxShape(currentShape))
            {
                // Box shapes are given a minimum of 8×8 for the anchor math; DragDelta passes the
                // same 8 as ResizeRotatedBox's minimum.
                double regionWidth = Math.Max(8d, currentShape.Width);
                double regionHeight = Math.Max(8d, currentShape.Height);
                double angle = GetElementAngle(currentShape);
                double radians = angle * Math.PI / 180d;
                WpfVector ux = new(Math.Cos(radians), Math.Sin(radians));
                WpfVector uy = new(-Math.Sin(radians), Math.Cos(radians));

                WpfPoint center = new(
                    GetCanvasLeft(currentShape) + regionWidth / 2d,
                    GetCanvasTop(currentShape) + regionHeight / 2d);

                WpfPoint fixedAnchor = GetResizeFixedAnchor(direction, center, ux, uy, regionWidth, regionHeight);

                shapeResizeState = new ShapeResizeState
                {
                    Item = currentShape,
                    Direction = direction,
                    Angle = angle,
                    FixedAnchor = fixedAnchor,
                    InitialWidth = regionWidth,
                    InitialHeight = regionHeight
                };
                bubbleResizeState = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns the point on the opposite side of the grabbed handle, which must stay still
        /// while resizing. Example with no rotation (ux (1,0), uy (0,1)), center (50,30), size
        /// 100×60: "Left" gives (100,30), the right edge middle; "BottomRight" gives (0,0);
        /// "TopLeft" gives (100,60).
        /// </summary>
        private static WpfPoint GetResizeFixedAnchor(
            string direction,
            WpfPoint center,
            WpfVector ux,
            WpfVector uy,
            double width,
            double height)
        {
            WpfPoint anchor;

            switch (direction)
            {
                case "Left":
                    anchor = center + ux * (width / 2d);
                    break;

                case "Right":
                    anchor = center - ux * (width / 2d);
                    break;

                case "Top":
                    anchor = center + uy * (height / 2d);
                    break;

                case "Bottom":
                    anchor = center - uy * (height / 2d);
                    break;

                default:
                {
                    // Corner names are read by substring. A handle name with neither "Right" nor
                    // "Bottom" falls into this branch as a top-left corner.
                    int horizontalSign = direction.Contains("Right", StringComparison.Ordinal) ? 1 : -1;
                    int verticalSign = direction.Contains("Bottom", StringComparison.Ordinal) ? 1 : -1;
                    anchor = center -
                             ux * (horizontalSign * width / 2d) -
                             uy * (verticalSign * height / 2d);
                    break;
                }
            }

            return anchor;
        }

        /// <summary>
        /// Applies one drag step of a resize thumb. A selected Line is checked first, then a stored
        /// bubble resize, then a stored box resize.
        /// </summary>
        private void BubbleResizeHandle_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is not Thumb handle)
            {
                return;
            }

            string direction = handle.Tag?.ToString() ?? "BottomRight";

            if (selectedElement is Line line)
            {
                // A line has only end handles: "Left" moves the first endpoint and "Right" the
                // second, and every other handle does nothing.
                if (direction != "Left" && direction != "Right")
                {
                    return;
                }

                // Uses the live pointer position instead of the drag's change values, so the
                // endpoint lands exactly under the pointer. Subtracting the line's canvas position
                // turns it into the line's relative X/Y.
                WpfPoint mousePos = Mouse.GetPosition(DrawingCanvas);
                double x0 = GetCanvasLeft(line), y0 = GetCanvasTop(line);

                if (direction == "Left")
                {
                    line.X1 = mousePos.X - x0;
                    line.Y1 = mousePos.Y - y0;
                }
                else
                {
                    line.X2 = mousePos.X - x0;
                    line.Y2 = mousePos.Y - y0;
                }

                UpdateBubbleTransformAdorner();
                MarkModified();
                RequestSkiaBridgeRedraw();
                e.Handled = true;
                return;
            }

            if (bubbleResizeState != null)
            {
                Path bubblePath = bubbleResizeState.Item;
                // Resizes against the stored anchor with BaseRotateHandleSize as the minimum size.
                // The geometry is then rebuilt from the tag's type and tail at the new size, since
                // only the Path's Width/Height change otherwise.
                ResizeBubbleAllowFlip(bubbleResizeState, BaseRotateHandleSize, 7d);
                string[] tagParts = (bubblePath.Tag?.ToString() ?? "").Split(':');
                string bubbleType = tagParts.Length > 1 ? tagParts[1] : "Oval";
                // Here a tag missing its tail defaults to "BottomRight" and a missing type to
                // "Oval".
                string tail = tagParts.Length > 2 ? tagParts[2] : "BottomRight";
                bubblePath.Data = CreateBubbleGeometry(bubbleType, tail, bubblePath.Width, bubblePath.Height);
                UpdateBubbleTransformAdorner();
                MarkModified();
                RequestSkiaBridgeRedraw();

                e.Handled = true;
                return;
            }

            if (shapeResizeState != null)
            {
                // Resizes the rotated box against the anchor stored at drag start, with the same
                // minimum of 8 used there. Each step then refreshes the adorner, marks the
                // document modified and requests a redraw.
                ResizeRotatedBox(
                    shapeResizeState.Item,
                    shapeResizeState.Direction,
                    shapeResizeState.Angle,
                    shapeResizeState.FixedAnchor,
                    shapeResizeState.InitialWidth,
                    shapeResizeState.InitialHeight,
                    8d,
                    7d,
                    true);
                UpdateBubbleTransformAdorner();
                MarkModified();
                RequestSkiaBridgeRedraw();
                e.Handled = true;
            }
        }
    }
}
