/*
 * Lets the user edit objects on the drawing canvas. It rotates and resizes imported image items
 * through thumbs, hooks mouse and context-menu handlers onto editable elements, and copies,
 * pastes, duplicates, deletes and reorders the selected object. The resize handlers share
 * imageResizeState: DragStarted fills it with the item's initial size, canvas position,
 * window-space mouse position and flip flags, each DragDelta recomputes the geometry from those
 * initial values, and DragCompleted clears it before pushing one history snapshot. Paste and
 * duplicate turn an EditorObjectState into a new canvas child through RestoreObject. They then
 * find that child by comparing against the list of children taken beforehand. Rotation and resize
 * moves, paste and duplicate mark the document modified and request a Skia bridge redraw;
 * snapshots are pushed only when a drag ends or a paste or duplicate succeeds.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace Rectalog;

public partial class MainWindow : Window
{
    private void ImageRotateThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Only thumbs whose nearest Grid ancestor is tagged "ImageItem" rotate anything; any other
        // sender leaves the event unhandled.
        if (sender is not System.Windows.Controls.Primitives.Thumb thumb
            || FindAncestor<Grid>(thumb) is not Grid item
            || item.Tag?.ToString() != "ImageItem")
        {
            return;
        }

        // Dragging a rotate handle also makes its image the selected element, so the rotation
        // controls updated below reflect this item.
        selectedElement = item;

        var mousePosition = Mouse.GetPosition(DrawingCanvas);
        // The pivot comes from the canvas position plus half the layout Width/Height, which
        // matches the 0.5,0.5 RenderTransformOrigin set below, so the angle is measured around the
        // point the item actually turns about.
        double centerX = GetCanvasLeft(item) + item.Width / 2.0;
        double centerY = GetCanvasTop(item) + item.Height / 2.0;

        double dx = mousePosition.X - centerX;
        double dy = mousePosition.Y - centerY;

        // Atan2 measures from the +X axis, and adding 90 makes "straight above the centre" read as
        // 0. Example: mouse 50 above the centre gives dx=0, dy=-50, Atan2 = -90°, +90 = 0°; mouse
        // 50 to the right gives 0° + 90 = 90°.
        double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI + 90.0;
        angle = NormalizeAngle(angle);

        item.RenderTransformOrigin = new Point(0.5, 0.5);
        // A new RotateTransform replaces whatever RenderTransform the item had; the resize handler
        // reads the angle back only when RenderTransform is a RotateTransform.
        item.RenderTransform = new RotateTransform(angle);
        UpdateImportedImageScalingMode(item);

        UpdateObjectRotationControls();
        MarkModified();
        RequestSkiaBridgeRedraw();

        e.Handled = true;
    }

    private void ImageRotateThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // One snapshot per rotate gesture, not one per DragDelta, so undo reverts the whole
        // rotation at once.
        PushHistorySnapshot();
        e.Handled = true;
    }

    /// <summary>
    /// Adds one 10×10 resize handle to an image item's Grid. The -5 margin centres it over the edge
    /// or corner chosen by the alignments, and the direction name is stored after "ImageResize:" in
    /// Tag for DragStarted to read back. The handle starts collapsed.
    /// </summary>
    private void AddImageResizeThumb(
        Grid item,
        string direction,
        HorizontalAlignment horizontal,
        VerticalAlignment vertical,
        Cursor cursor)
    {
        var thumb = new System.Windows.Controls.Primitives.Thumb
        {
            Width = 10,
            Height = 10,
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            Margin = new Thickness(-5),
            Cursor = cursor,
            Tag = "ImageResize:" + direction,
            Visibility = Visibility.Collapsed
        };

        thumb.DragStarted += ImageResizeThumb_DragStarted;
        thumb.DragDelta += ImageResizeThumb_DragDelta;
        thumb.DragCompleted += ImageResizeThumb_DragCompleted;

        item.Children.Add(thumb);
    }

    private void ImageResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.Thumb thumb)
        {
            return;
        }

        var item = FindAncestor<Grid>(thumb);

        if (item == null || item.Tag?.ToString() != "ImageItem")
        {
            return;
        }

        string tag = thumb.Tag?.ToString() ?? "";
        // A thumb without the "ImageResize:" prefix is treated as the bottom-right corner.
        string direction = tag.StartsWith("ImageResize:", StringComparison.Ordinal)
            ? tag.Substring("ImageResize:".Length)
            : "BottomRight";

        selectedElement = item;
        UpdateSelectionVisuals();

        // Every later DragDelta computes from these values, not from the current size, so each
        // move is absolute relative to the drag start and snapping on one move does not carry into
        // the next.
        imageResizeState = new ImageResizeState
        {
            Item = item,
            Direction = direction,
            InitialWidth = Math.Max(20, item.ActualWidth > 0 ? item.ActualWidth : item.Width),
            InitialHeight = Math.Max(20, item.ActualHeight > 0 ? item.ActualHeight : item.Height),
            InitialLeft = GetCanvasLeft(item),
            InitialTop = GetCanvasTop(item),
            InitialMouse = Mouse.GetPosition(this),
            InitialFlipX = GetImageItemFlipX(item),
            InitialFlipY = GetImageItemFlipY(item)
        };

        e.Handled = true;
    }

    private void ImageResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Deltas arriving without a started resize (state null) are ignored.
        if (imageResizeState == null)
        {
            return;
        }

        var state = imageResizeState;

        Point mouse = Mouse.GetPosition(this);

        // Zoom is floored at 0.02 to keep the division finite. Example: a 100 px window move at
        // zoom 2 becomes 50 canvas units.
        double zoom = Math.Max(0.02, currentZoom);

        double dragDx = (mouse.X - state.InitialMouse.X) / zoom;
        double dragDy = (mouse.Y - state.InitialMouse.Y) / zoom;

        double angle = state.Item.RenderTransform is RotateTransform rotate
            ? rotate.Angle
            : 0;

        // Rotates the drag vector by the negative item angle into the item's unrotated frame.
        // Example: item at 90°, drag right by 10 (10, 0): cos = 0 and sin = -1, so localDx = 0 and
        // localDy = -10. Moving right on screen moves toward the item's own top edge.
        double radians = -angle * Math.PI / 180.0;

        double localDx =
            dragDx * Math.Cos(radians)
            - dragDy * Math.Sin(radians);

        double localDy =
            dragDx * Math.Sin(radians)
            + dragDy * Math.Cos(radians);

        // Bubble and SVG materials let an edge handle stretch one axis freely. Corner handles on
        // them, and every handle on other images, fall through to the uniform scaling below.
        bool isSvgLike =
            (state.Item.Uid?.StartsWith("BubbleMaterial:", StringComparison.Ordinal) ?? false)
            || string.Equals(state.Item.Uid, "SvgMaterial", StringComparison.Ordinal);

        string direction = state.Direction;
        if (isSvgLike
            && (direction == "Left" || direction == "Right" || direction == "Top" || direction == "Bottom"))
        {
            double horizontalScaleSizeBase = state.InitialWidth;
            double verticalScaleSizeBase = state.InitialHeight;
            double horizontalScaleLeftBase = state.InitialLeft;
            double verticalScaleTopBase = state.InitialTop;
            bool horizontalFlip = state.InitialFlipX;
            bool verticalFlip = state.InitialFlipY;
            string anchorDirection = direction;

            // Dragging the right edge past the left edge mirrors the item. Example: left 100,
            // width 80, localDx -120 gives rawWidth -40, so the width is 40, left = 60, FlipX is
            // toggled, and the moving side is now Left.
            if (direction == "Right")
            {
                double rawWidth = state.InitialWidth + localDx;
                bool flip = rawWidth < 0;
                horizontalScaleSizeBase = Math.Max(20, Math.Abs(rawWidth));
                horizontalScaleLeftBase = flip ? state.InitialLeft - horizontalScaleSizeBase : state.InitialLeft;
                horizontalFlip = state.InitialFlipX ^ flip;
                anchorDirection = flip ? "Left" : "Right";
            }
            else if (direction == "Left")
            {
                // The right edge stays fixed. Example: left 100, width 80 gives fixedRight 180;
                // localDx +100 gives rawWidth -20, so the size is 20, left = 180 and the item is
                // flipped.
                double fixedRight = state.InitialLeft + state.InitialWidth;
                double rawWidth = state.InitialWidth - localDx;
                bool flip = rawWidth < 0;
                horizontalScaleSizeBase = Math.Max(20, Math.Abs(rawWidth));
                horizontalScaleLeftBase = flip ? fixedRight : fixedRight - horizontalScaleSizeBase;
                horizontalFlip = state.InitialFlipX ^ flip;
                anchorDirection = flip ? "Right" : "Left";
            }
            else if (direction == "Bottom")
            {
                // Same as the Right case on the vertical axis, with InitialTop as the fixed edge.
                double rawHeight = state.InitialHeight + localDy;
                bool flip = rawHeight < 0;
                verticalScaleSizeBase = Math.Max(20, Math.Abs(rawHeight));
                verticalScaleTopBase = flip ? state.InitialTop - verticalScaleSizeBase : state.InitialTop;
                verticalFlip = state.InitialFlipY ^ flip;
                anchorDirection = flip ? "Top" : "Bottom";
            }
            else
            {
                // Same as the Left case on the vertical axis, with the bottom edge (top + height)
                // held fixed.
                double fixedBottom = state.InitialTop + state.InitialHeight;
                double rawHeight = state.InitialHeight - localDy;
                bool flip = rawHeight < 0;
                verticalScaleSizeBase = Math.Max(20, Math.Abs(rawHeight));
                verticalScaleTopBase = flip ? fixedBottom : fixedBottom - verticalScaleSizeBase;
                verticalFlip = state.InitialFlipY ^ flip;
                anchorDirection = flip ? "Bottom" : "Top";
            }

            double newWidthSvg = horizontalScaleSizeBase;
            double newHeightSvg = verticalScaleSizeBase;
            double newLeftSvg = horizontalScaleLeftBase;
            double newTopSvg = verticalScaleTopBase;
            // anchorDirection is passed rather than the original direction, because after a flip
            // the edge being moved lies on the opposite side.
            SnapAxisAlignedResizeToGrid(
                state.Item,
                anchorDirection,
                ref newLeftSvg,
                ref newTopSvg,
                ref newWidthSvg,
                ref newHeightSvg,
                minSize: 20.0);

            state.Item.Width = newWidthSvg;
            state.Item.Height = newHeightSvg;
            SetImageItemFlipState(state.Item, horizontalFlip, verticalFlip);

            double finalLeftSvg = newLeftSvg;
            double finalTopSvg = newTopSvg;
            // Snapping the position to the pixel grid is applied only when the item is essentially
            // unrotated (within 0.01°).
            if (Math.Abs(GetElementAngle(state.Item)) <= 0.01)
            {
                SnapImportedImagePositionToPixelGrid(state.Item, ref finalLeftSvg, ref finalTopSvg);
            }

            Canvas.SetLeft(state.Item, finalLeftSvg);
            Canvas.SetTop(state.Item, finalTopSvg);
            UpdateImportedImageScalingMode(state.Item);
            RequestSkiaBridgeRedraw();
            MarkModified();

            e.Handled = true;
            return;
        }

        // For corners and for edge handles on ordinary images, a name containing Left or Top means
        // that side moves and the opposite side stays fixed. A "Right" handle, for example, has
        // useTop false and so projects onto the bottom-right diagonal.
        bool useLeft = direction.Contains("Left", StringComparison.Ordinal);
        bool useTop = direction.Contains("Top", StringComparison.Ordinal);

        double signX = useLeft ? -1.0 : 1.0;
        double signY = useTop ? -1.0 : 1.0;

        double widthVectorX = signX * state.InitialWidth;
        double heightVectorY = signY * state.InitialHeight;

        // Squared length of the signed diagonal vector; below 0.0001 the scale change is treated
        // as zero.
        double denominator = widthVectorX * widthVectorX + heightVectorY * heightVectorY;

        // 縦横比を保つ比率変更。
        // 回転済み画像でも、マウス移動ベクトルを拡大方向へ射影して比率を決めます。
        double scaleDelta =
            denominator > 0.0001
                ? (
                    localDx * widthVectorX
                    + localDy * heightVectorY
                ) / denominator
                : 0;

        // Example: a 100×50 item dragged from BottomRight by local (20, 10) gives numerator 20·100
        // + 10·50 = 2500 over denominator 10000 + 2500 = 12500. So scaleDelta = 0.2, newScale =
        // 1.2, and the item becomes 120×60.
        double newScale = 1.0 + scaleDelta;

        // The larger of the two ratios keeps both sides at least 20. Example: for 200×40 the
        // ratios are 0.1 and 0.5, so the smallest allowed size is 100×20.
        double minimumScale = Math.Max(
            20.0 / Math.Max(1, state.InitialWidth),
            20.0 / Math.Max(1, state.InitialHeight));

        newScale = Math.Max(minimumScale, newScale);

        double resizedWidth = state.InitialWidth * newScale;
        double resizedHeight = state.InitialHeight * newScale;

        // 右・下を拡縮中心にする場合は、左上を固定しながら外側へ広げます。
        // 左・上を拡縮中心にする場合は、右下を固定しながら外側へ広げます。
        double newLeft = useLeft
            ? state.InitialLeft + state.InitialWidth - resizedWidth
            : state.InitialLeft;

        double newTop = useTop
            ? state.InitialTop + state.InitialHeight - resizedHeight
            : state.InitialTop;

        double newWidth = resizedWidth;
        double newHeight = resizedHeight;

        // With grid snap on and no rotation, the dragged edge is snapped and the other side is
        // derived from the initial aspect ratio. Horizontal snapping takes precedence. Example:
        // left 0, 100×50 (ratio 2), dragged right edge at 123 snapping to 120, gives width 120 and
        // height 60.
        if (gridSnapEnabled && Math.Abs(GetElementAngle(state.Item)) <= 0.01)
        {
            double aspectRatio = state.InitialWidth / Math.Max(1.0, state.InitialHeight);
            double draggedRightOrLeft = useLeft ? newLeft : newLeft + newWidth;
            double draggedBottomOrTop = useTop ? newTop : newTop + newHeight;

            bool snappedHorizontal = TrySnapValueToGrid(draggedRightOrLeft, out double snappedHorizontalValue);
            bool snappedVertical = TrySnapValueToGrid(draggedBottomOrTop, out double snappedVerticalValue);

            if (snappedHorizontal)
            {
                double fixedAnchor = useLeft ? state.InitialLeft + state.InitialWidth : state.InitialLeft;
                newWidth = Math.Max(20.0, Math.Abs(snappedHorizontalValue - fixedAnchor));
                // The ratio is floored at 0.0001 so the division cannot blow up for extremely flat
                // items.
                newHeight = newWidth / Math.Max(0.0001, aspectRatio);
                newLeft = useLeft ? fixedAnchor - newWidth : fixedAnchor;

                double fixedVerticalAnchor = useTop ? state.InitialTop + state.InitialHeight : state.InitialTop;
                newTop = useTop ? fixedVerticalAnchor - newHeight : fixedVerticalAnchor;
            }
            else if (snappedVertical)
            {
                double fixedVerticalAnchor = useTop ? state.InitialTop + state.InitialHeight : state.InitialTop;
                newHeight = Math.Max(20.0, Math.Abs(snappedVerticalValue - fixedVerticalAnchor));
                // Width is derived from the snapped height, keeping the ratio taken at drag start.
                newWidth = newHeight * aspectRatio;
                newTop = useTop ? fixedVerticalAnchor - newHeight : fixedVerticalAnchor;

                double fixedAnchor = useLeft ? state.InitialLeft + state.InitialWidth : state.InitialLeft;
                newLeft = useLeft ? fixedAnchor - newWidth : fixedAnchor;
            }
        }

        state.Item.Width = newWidth;
        state.Item.Height = newHeight;

        double finalLeft = newLeft;
        double finalTop = newTop;
        // Like the SVG branch, the pixel-grid position snap runs only when the item is unrotated.
        if (Math.Abs(GetElementAngle(state.Item)) <= 0.01)
        {
            SnapImportedImagePositionToPixelGrid(state.Item, ref finalLeft, ref finalTop);
        }

        Canvas.SetLeft(state.Item, finalLeft);
        Canvas.SetTop(state.Item, finalTop);
        UpdateImportedImageScalingMode(state.Item);
        RequestSkiaBridgeRedraw();
        MarkModified();

        e.Handled = true;
    }

    private void ImageResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (imageResizeState == null)
        {
            return;
        }

        // State is cleared first so stray deltas after release are ignored. A drag that never set
        // a state pushes no snapshot.
        imageResizeState = null;

        PushHistorySnapshot();

        e.Handled = true;
    }

    /// <summary>
    /// Removing each handler before adding it keeps repeated calls on the same element from
    /// attaching duplicates. Each call also assigns a freshly built context menu.
    /// </summary>
    private void MakeElementEditable(FrameworkElement element)
    {
        element.MouseLeftButtonDown -= EditableElement_MouseLeftButtonDown;
        element.MouseMove -= EditableElement_MouseMove;
        element.MouseLeftButtonUp -= EditableElement_MouseLeftButtonUp;
        element.PreviewMouseRightButtonDown -= EditableElement_PreviewMouseRightButtonDown;

        element.MouseLeftButtonDown += EditableElement_MouseLeftButtonDown;
        element.MouseMove += EditableElement_MouseMove;
        element.MouseLeftButtonUp += EditableElement_MouseLeftButtonUp;
        element.PreviewMouseRightButtonDown += EditableElement_PreviewMouseRightButtonDown;
        element.ContextMenu = CreateObjectContextMenu();
    }

    /// <summary>
    /// Each item's Tag is what ObjectContextMenu_Opened uses to tell Paste apart from the
    /// object-dependent commands.
    /// </summary>
    private ContextMenu CreateObjectContextMenu()
    {
        ContextMenu menu = new ContextMenu();
        menu.Opened += ObjectContextMenu_Opened;
        menu.Closed += ObjectContextMenu_Closed;
        menu.PreviewKeyDown += ObjectContextMenu_PreviewKeyDown;

        MenuItem copy = new MenuItem { Header = "オブジェクトをコピー", Tag = "Copy" };
        copy.Click += ObjectContextMenu_Copy_Click;
        menu.Items.Add(copy);

        MenuItem paste = new MenuItem { Header = "オブジェクトを貼り付け", Tag = "Paste" };
        paste.Click += ObjectContextMenu_Paste_Click;
        menu.Items.Add(paste);

        MenuItem duplicate = new MenuItem { Header = "複製", Tag = "Duplicate" };
        duplicate.Click += ObjectContextMenu_Duplicate_Click;
        menu.Items.Add(duplicate);

        MenuItem delete = new MenuItem { Header = "削除", Tag = "Delete" };
        delete.Click += ObjectContextMenu_Delete_Click;
        menu.Items.Add(delete);

        menu.Items.Add(new Separator());

        MenuItem bringToFront = new MenuItem { Header = "最前面へ", Tag = "ToFront" };
        bringToFront.Click += ObjectContextMenu_BringToFront_Click;
        menu.Items.Add(bringToFront);

        MenuItem bringForward = new MenuItem { Header = "前へ", Tag = "Forward" };
        bringForward.Click += ObjectContextMenu_BringForward_Click;
        menu.Items.Add(bringForward);

        MenuItem sendBackward = new MenuItem { Header = "後ろへ", Tag = "Backward" };
        sendBackward.Click += ObjectContextMenu_SendBackward_Click;
        menu.Items.Add(sendBackward);

        MenuItem sendToBack = new MenuItem { Header = "最背面へ", Tag = "ToBack" };
        sendToBack.Click += ObjectContextMenu_SendToBack_Click;
        menu.Items.Add(sendToBack);

        return menu;
    }

    private void EditableElement_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // In crop mode, right-click does not change the selection or the tool.
        if (currentTool == EditorTool.Crop)
        {
            return;
        }

        // While exclusive text editing is active, right-clicking any other object is swallowed and
        // focus is sent back to the text settings window.
        if (IsTextExclusiveEditActive && !ReferenceEquals(element, textEditingItem))
        {
            textSettingsWindow?.Activate();
            StatusText.Text = "文字編集中です。この文字だけを編集できます。OK またはキャンセルで終了してください。";
            e.Handled = true;
            return;
        }

        // Stored in canvas coordinates so a later paste from this menu is centred where the user
        // right-clicked.
        objectPastePoint = e.GetPosition(DrawingCanvas);

        // 右クリックは対象オブジェクトを選択してコンテキストメニューを開くための操作です。
        // DrawMenu状態のままコンテキストメニューの「削除」を実行すると、直前の左クリック描画と
        // 選択削除が競合して実行ボタンが反応しないように見えるため、Selectへ戻してから開く。
        if (currentTool != EditorTool.Select)
        {
            SelectTool(EditorTool.Select);
        }

        // Shapes with a pen tag are flagged so moving uses the pen-stroke bounds.
        usePenStrokeMoveBounds = element is Shape shape && IsPenTag(shape.Tag?.ToString());
        selectedElement = element;
        // Keyboard focus moves to the workspace so object shortcuts apply to the object just
        // selected.
        FocusWorkspaceForObjectShortcuts();
        UpdateSelectionVisuals();
        UpdateToolHeader();
        UpdateObjectActionButtons();
    }

    private void FocusWorkspaceForObjectShortcuts()
    {
        if (WorkspaceHost == null)
        {
            return;
        }

        WorkspaceHost.Focus();
        // Sets both logical focus and keyboard focus on the host.
        Keyboard.Focus(WorkspaceHost);
    }

    private void ObjectContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        // Deferred through the Dispatcher so it runs after the menu has finished closing.
        Dispatcher.BeginInvoke(new Action(FocusWorkspaceForObjectShortcuts));
    }

    /// <summary>
    /// Delete or Backspace pressed while the menu is open deletes the selection; the menu closes
    /// and the key is consumed only if DeleteSelectedObject reports success.
    /// </summary>
    private void ObjectContextMenu_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete && e.Key != Key.Back)
        {
            return;
        }

        if (DeleteSelectedObject())
        {
            if (sender is ContextMenu menu)
            {
                menu.IsOpen = false;
            }

            e.Handled = true;
        }
    }

    private void ObjectContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        // The selection must still be a child of the canvas; a stale selected element counts as
        // nothing to edit.
        bool canEditObject = selectedElement != null
            && DrawingCanvas != null
            && DrawingCanvas.Children.Contains(selectedElement);

        foreach (var item in menu.Items)
        {
            if (item is not MenuItem menuItem)
            {
                continue;
            }

            string tag = menuItem.Tag?.ToString() ?? "";
            if (string.Equals(tag, "Paste", StringComparison.Ordinal))
            {
                // Paste depends only on having a base bitmap and something copied, not on the
                // selection.
                menuItem.IsEnabled = currentBitmap != null && copiedObjectState != null;
            }
            else
            {
                menuItem.IsEnabled = canEditObject;
            }
        }

        // With no editable selection the menu closes immediately, so paste cannot be reached
        // through this menu either.
        if (!canEditObject)
        {
            menu.IsOpen = false;
        }
    }

    private void ObjectContextMenu_Copy_Click(object sender, RoutedEventArgs e)
    {
        if (selectedElement == null)
        {
            return;
        }

        EditorObjectState? state = CaptureObjectState(selectedElement);
        // A null state means the element kind cannot be captured; in that case the previous copy
        // is left untouched.
        if (state == null)
        {
            StatusText.Text = "コピーできないオブジェクトです。";
            return;
        }

        copiedObjectState = state;
        StatusText.Text = GetObjectDisplayName(selectedElement) + "をコピーしました。";
    }

    private void ObjectContextMenu_Paste_Click(object sender, RoutedEventArgs e)
    {
        PasteCopiedObject();
    }

    private void ObjectContextMenu_Duplicate_Click(object sender, RoutedEventArgs e)
    {
        DuplicateSelectedObject();
    }

    private void ObjectContextMenu_Delete_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelectedObject();
    }

    private void ObjectContextMenu_BringToFront_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedLayer(LayerMove.ToFront);
    }

    private void ObjectContextMenu_BringForward_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedLayer(LayerMove.Forward);
    }

    private void ObjectContextMenu_SendBackward_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedLayer(LayerMove.Backward);
    }

    private void ObjectContextMenu_SendToBack_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedLayer(LayerMove.ToBack);
    }

    private void PasteCopiedObject()
    {
        if (currentBitmap == null)
        {
            StatusText.Text = "先に土台画像を作成または読み込んでください。";
            return;
        }

        if (copiedObjectState == null)
        {
            StatusText.Text = "コピーされたオブジェクトがありません。";
            return;
        }

        // Uses the last right-click point on the canvas, or the bitmap centre if there is none.
        // The point is not cleared here, so later pastes reuse it.
        Point pastePoint = objectPastePoint ?? new Point(currentBitmap.PixelWidth / 2.0, currentBitmap.PixelHeight / 2.0);
        EditorObjectState pastedState = CreateObjectStateCenteredAtPoint(copiedObjectState, pastePoint);
        FrameworkElement? newElement = AddObjectFromStateAndReturnElement(pastedState);
        if (newElement == null)
        {
            StatusText.Text = "オブジェクトの貼り付けに失敗しました。";
            return;
        }

        selectedElement = newElement;
        usePenStrokeMoveBounds = newElement is Shape shape && IsPenTag(shape.Tag?.ToString());
        UpdateSelectionVisuals();
        UpdateToolHeader();
        UpdateObjectActionButtons();
        MarkModified();
        RequestSkiaBridgeRedraw();
        // Selection, redraw and modified flag are updated before the snapshot is pushed, so the
        // new object is in it.
        PushHistorySnapshot();
        StatusText.Text = GetObjectDisplayName(newElement) + "を貼り付けました。";
    }


    private void DuplicateSelectedObject()
    {
        // The selection must still be on the canvas, the same test the context menu uses for
        // canEditObject.
        if (selectedElement == null || DrawingCanvas == null || !DrawingCanvas.Children.Contains(selectedElement))
        {
            StatusText.Text = "複製するオブジェクトを選択してください。";
            return;
        }

        EditorObjectState? state = CaptureObjectState(selectedElement);
        if (state == null)
        {
            StatusText.Text = "複製できないオブジェクトです。";
            return;
        }

        // Offsetting the copy by 16 units in each direction keeps it from sitting exactly on top
        // of the original.
        EditorObjectState duplicated = CreateOffsetObjectState(state, 16, 16);
        FrameworkElement? newElement = AddObjectFromStateAndReturnElement(duplicated);
        if (newElement == null)
        {
            StatusText.Text = "オブジェクトの複製に失敗しました。";
            return;
        }

        selectedElement = newElement;
        usePenStrokeMoveBounds = newElement is Shape shape && IsPenTag(shape.Tag?.ToString());
        UpdateSelectionVisuals();
        UpdateToolHeader();
        UpdateObjectActionButtons();
        MarkModified();
        RequestSkiaBridgeRedraw();
        PushHistorySnapshot();
        StatusText.Text = GetObjectDisplayName(newElement) + "を複製しました。";
    }

    /// <summary>
    /// Restores a state onto the canvas and returns the first child, in canvas order, that was not
    /// present before, as long as it is a FrameworkElement. It returns null when there is no canvas
    /// or nothing new was added.
    /// </summary>
    private FrameworkElement? AddObjectFromStateAndReturnElement(EditorObjectState state)
    {
        if (DrawingCanvas == null)
        {
            return null;
        }

        List<UIElement> before = DrawingCanvas.Children.Cast<UIElement>().ToList();
        RestoreObject(state);
        EnsureSkiaBridgeMasks();

        foreach (UIElement child in DrawingCanvas.Children)
        {
            if (!before.Contains(child) && child is FrameworkElement element)
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// Moves a copied state so its visual bounds are centred on the point, then clamps it inside
    /// the bitmap. Example: bitmap 800×600, bounds 200×100 at (50, 50), point (790, 10): the target
    /// (690, -40) is clamped to (600, 0), giving an offset of (550, -50).
    /// </summary>
    private EditorObjectState CreateObjectStateCenteredAtPoint(EditorObjectState source, Point pastePoint)
    {
        Rect bounds = GetObjectStateVisualBounds(source);
        double targetLeft = pastePoint.X - bounds.Width / 2.0;
        double targetTop = pastePoint.Y - bounds.Height / 2.0;

        // 作成中の土台画像を超える貼り付け先にはしない。
        // ただし、オブジェクト自身が土台画像より大きい場合は0px未満へ置かず、原点側にクランプする。
        if (currentBitmap != null)
        {
            // If the object is larger than the bitmap, the maximum is 0, so it is placed at the
            // origin instead of a negative position.
            double maxLeft = Math.Max(0.0, currentBitmap.PixelWidth - bounds.Width);
            double maxTop = Math.Max(0.0, currentBitmap.PixelHeight - bounds.Height);
            targetLeft = Math.Clamp(targetLeft, 0.0, maxLeft);
            targetTop = Math.Clamp(targetTop, 0.0, maxTop);
        }

        double deltaX = targetLeft - bounds.Left;
        double deltaY = targetTop - bounds.Top;
        return CreateOffsetObjectState(source, deltaX, deltaY);
    }

    /// <summary>
    /// Returns the visual box of a state in canvas coordinates. Line and pen kinds take it from
    /// their points offset by Left/Top and padded by half the stroke (at least 1). Example: a line
    /// from (10, 20) to (50, 20) with stroke 4 gives Rect(8, 18, 44, 4).
    /// </summary>
    private static Rect GetObjectStateVisualBounds(EditorObjectState state)
    {
        if (state.Kind == "Line")
        {
            double left = Math.Min(state.X1, state.X2) + state.Left;
            double top = Math.Min(state.Y1, state.Y2) + state.Top;
            double right = Math.Max(state.X1, state.X2) + state.Left;
            double bottom = Math.Max(state.Y1, state.Y2) + state.Top;
            double padding = Math.Max(1, state.StrokeWidth / 2.0);
            return new Rect(left - padding, top - padding, Math.Max(1, right - left + padding * 2), Math.Max(1, bottom - top + padding * 2));
        }

        // A pen-type state without points falls through to the Width/Height box below.
        if (state.Kind == "Pen" || state.Kind == "SquarePen" || state.Kind == "Airbrush")
        {
            if (state.Points != null && state.Points.Count > 0)
            {
                double left = state.Points.Min(point => point.X) + state.Left;
                double top = state.Points.Min(point => point.Y) + state.Top;
                double right = state.Points.Max(point => point.X) + state.Left;
                double bottom = state.Points.Max(point => point.Y) + state.Top;
                double padding = Math.Max(1, state.StrokeWidth / 2.0);
                return new Rect(left - padding, top - padding, Math.Max(1, right - left + padding * 2), Math.Max(1, bottom - top + padding * 2));
            }
        }

        // A NaN, infinite or non-positive size is replaced with 1, so centring and clamping always
        // work on a finite, non-empty box.
        double width = state.Width;
        double height = state.Height;
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
        {
            width = 1;
        }

        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0)
        {
            height = 1;
        }

        return new Rect(state.Left, state.Top, width, height);
    }
}
