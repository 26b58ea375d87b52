/*
 * Handles the crop rectangle on InteractionCanvas and then applies it to the image. A user can
 * draw the rectangle, move it as a whole, resize it with eight Thumb handles, or type its pixel
 * size. Every geometry change writes `cropSelection` and then calls ApplyCropRect, which redraws
 * the rectangle, the dimming mask and the handles. The `hasCropSelection`, `isMovingCrop` and
 * `isCropHandleDragging` flags gate the mouse handlers, and `suppressCropFieldSync` stops the size
 * text boxes' TextChanged from rebuilding the selection while code writes them. ApplyCrop_Click
 * cuts the rendered bitmap to the selection and resets the crop state. The last handlers add text
 * items and push text-style edits to the selected item.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rectalog;

public partial class MainWindow {
    /// <summary>
    /// Normalizes the drag from `dragStart` so the rectangle always has non-negative size,
    /// whichever way the mouse went. For example, start (100,50) and current (40,80) give x=40,
    /// y=50, width 60, height 30. No canvas clamping happens here.
    /// </summary>
    void UpdateCrop(Point current) {
        var x = Math.Min(dragStart.X, current.X);
        var y = Math.Min(dragStart.Y, current.Y);
        var width = Math.Abs(current.X - dragStart.X);
        var height = Math.Abs(current.Y - dragStart.Y);
        cropSelection = new Rect(x, y, width, height);
        ApplyCropRect();
    }

    /// <summary>
    /// Records the mouse point and the rectangle at press time, so MouseMove offsets from this
    /// snapshot instead of adding up small deltas. Capturing the mouse keeps Move and Up events
    /// arriving after the pointer leaves the rectangle.
    /// </summary>
    void CropSelectionRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (!hasCropSelection)
            return;
        e.Handled = true;
        isMovingCrop = true;
        cropMoveStartMouse = e.GetPosition(InteractionCanvas);
        cropMoveStartRect = cropSelection;
        CropSelectionRectangle.CaptureMouse();
    }

    void CropSelectionRectangle_MouseMove(object sender, MouseEventArgs e) {
        if (!isMovingCrop)
            return;
        var current = e.GetPosition(InteractionCanvas);
        var delta = current - cropMoveStartMouse;
        // Keeps the moved rectangle inside the canvas. The Math.Max(0, …) stops the upper bound
        // from going below zero when the rectangle is wider than the canvas. For example, with
        // canvas width 800, rectangle width 200, start left 550 and delta +100, left is 650 and is
        // clamped to 600.
        var left = Math.Clamp(cropMoveStartRect.Left + delta.X, 0, Math.Max(0, InteractionCanvas.Width - cropMoveStartRect.Width));
        var top = Math.Clamp(cropMoveStartRect.Top + delta.Y, 0, Math.Max(0, InteractionCanvas.Height - cropMoveStartRect.Height));
        cropSelection = new Rect(left, top, cropMoveStartRect.Width, cropMoveStartRect.Height);
        ApplyCropRect();
    }

    /// <summary>
    /// Ends a move only when one was started here, then releases the capture taken on press.
    /// </summary>
    void CropSelectionRectangle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        if (!isMovingCrop)
            return;
        e.Handled = true;
        isMovingCrop = false;
        CropSelectionRectangle.ReleaseMouseCapture();
    }

    /// <summary>
    /// Snapshots the rectangle and the canvas-relative mouse point. DragDelta measures all resizing
    /// from this snapshot.
    /// </summary>
    void CropHandle_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
        if (!hasCropSelection) {
            return;
        }
        isCropHandleDragging = true;
        cropHandleStartRect = cropSelection;
        cropHandleStartMouse = Mouse.GetPosition(InteractionCanvas);
        e.Handled = true;
    }

    void CropHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
        if (!hasCropSelection || sender is not System.Windows.Controls.Primitives.Thumb handle) {
            return;
        }
        // Takes the snapshot lazily when the drag's start wasn't recorded. DragCompleted clears
        // the flag, so each drag starts from a fresh baseline.
        if (!isCropHandleDragging) {
            isCropHandleDragging = true;
            cropHandleStartRect = cropSelection;
            cropHandleStartMouse = Mouse.GetPosition(InteractionCanvas);
        }

        var current = Mouse.GetPosition(InteractionCanvas);
        var delta = current - cropHandleStartMouse;
        var rect = cropHandleStartRect;
        // The handle's Tag decides which edges move by substring. A corner tag such as "TopLeft"
        // sets two flags. A null Tag sets none, so the rectangle stays as it was.
        var tag = handle.Tag?.ToString() ?? "";
        var left = tag.Contains("Left", StringComparison.Ordinal);
        var right = tag.Contains("Right", StringComparison.Ordinal);
        var top = tag.Contains("Top", StringComparison.Ordinal);
        var bottom = tag.Contains("Bottom", StringComparison.Ordinal);

        // In free mode each flagged edge moves on its own. Its clamp keeps it inside the canvas
        // and at least 12 units from the opposite edge. For example, Left 100 and Right 300 with
        // the left handle at delta +250 give 350, which is clamped to 288.
        if (!IsFixedCropMode) {
            double nextLeft = rect.Left;
            double nextTop = rect.Top;
            double nextRight = rect.Right;
            double nextBottom = rect.Bottom;

            if (left)
                nextLeft = Math.Clamp(rect.Left + delta.X, 0, rect.Right - 12);
            if (right)
                nextRight = Math.Clamp(rect.Right + delta.X, rect.Left + 12, InteractionCanvas.Width);
            if (top)
                nextTop = Math.Clamp(rect.Top + delta.Y, 0, rect.Bottom - 12);
            if (bottom)
                nextBottom = Math.Clamp(rect.Bottom + delta.Y, rect.Top + 12, InteractionCanvas.Height);

            cropSelection = new Rect(nextLeft, nextTop, nextRight - nextLeft, nextBottom - nextTop);
        } else {
            // Uses the fixed ratio when it is set (above 0.0001). Otherwise it uses the current
            // rectangle's ratio, with the height floored at 1 so the division can't be by zero.
            var aspectRatio = fixedCropAspectRatio > 0.0001
                ? fixedCropAspectRatio
                : Math.Max(0.0001, rect.Width / Math.Max(1, rect.Height));
            // A pure edge handle sets exactly one axis. A corner sets both, and so does an empty
            // tag, which takes the corner branch.
            var isHorizontalHandle = (left || right) && !(top || bottom);
            var isVerticalHandle = (top || bottom) && !(left || right);

            double desiredWidth;
            // Works out a target width only. An edge handle converts its own axis to width through
            // the ratio. A corner uses whichever axis changed more in relative terms. For example,
            // 200×100 with a bottom-right delta of (20,30) gives scaleX 1.1 and scaleY 1.3, so the
            // width is 200×1.3=260.
            if (isHorizontalHandle) {
                desiredWidth = left ? rect.Width - delta.X : rect.Width + delta.X;
            } else if (isVerticalHandle) {
                desiredWidth = (top ? rect.Height - delta.Y : rect.Height + delta.Y) * aspectRatio;
            } else {
                var scaleX = (left ? rect.Width - delta.X : rect.Width + delta.X) / Math.Max(1, rect.Width);
                var scaleY = (top ? rect.Height - delta.Y : rect.Height + delta.Y) / Math.Max(1, rect.Height);
                var dominantScale = Math.Abs(scaleX - 1) >= Math.Abs(scaleY - 1) ? scaleX : scaleY;
                desiredWidth = rect.Width * dominantScale;
            }

            // Keeps both sides at least 12. With ratio 0.5 the minimum width is 12, so the height
            // is 24. With ratio 2 the minimum width is 24, so the height is 12.
            var minimumWidth = Math.Max(12, 12 * aspectRatio);
            desiredWidth = Math.Max(minimumWidth, desiredWidth);
            var desiredHeight = desiredWidth / aspectRatio;
            var centerX = rect.Left + rect.Width / 2;
            var centerY = rect.Top + rect.Height / 2;

            // トリミング枠は作業キャンバスの外側へはみ出してはならない。
            // 中央を基準点とすると、左右の最大幅は「中心から左端の2倍」または
            // 「中心から右端の2倍」のうち狭い方になる。上下も同じ考え方を適用する。
            double maxWidth;
            // The left handle anchors the right edge, so the width can grow until the left edge
            // reaches 0. The right handle anchors the left edge. Without horizontal flags the
            // rectangle stays centered on X.
            if (left) {
                maxWidth = rect.Right;
            } else if (right) {
                maxWidth = InteractionCanvas.Width - rect.Left;
            } else {
                maxWidth = 2 * Math.Min(centerX, InteractionCanvas.Width - centerX);
            }

            double maxHeight;
            if (top) {
                maxHeight = rect.Bottom;
            } else if (bottom) {
                maxHeight = InteractionCanvas.Height - rect.Top;
            } else {
                maxHeight = 2 * Math.Min(centerY, InteractionCanvas.Height - centerY);
            }

            // Turns the height limit into a width and takes the tighter limit. For example, ratio
            // 2, maxWidth 400 and maxHeight 150 give a limit of min(400, 300)=300. When even the
            // minimum doesn't fit, the clamp is skipped and the minimum size is kept.
            var maxWidthFromHeight = maxHeight * aspectRatio;
            var maximumWidth = Math.Min(maxWidth, maxWidthFromHeight);
            if (maximumWidth >= minimumWidth) {
                desiredWidth = Math.Clamp(desiredWidth, minimumWidth, maximumWidth);
                desiredHeight = desiredWidth / aspectRatio;
            }

            // Places the new size against the anchored opposite edge, or around the old center
            // when that axis had no flag.
            double nextLeft;
            if (left) {
                nextLeft = rect.Right - desiredWidth;
            } else if (right) {
                nextLeft = rect.Left;
            } else {
                nextLeft = centerX - desiredWidth / 2;
            }

            double nextTop;
            if (top) {
                nextTop = rect.Bottom - desiredHeight;
            } else if (bottom) {
                nextTop = rect.Top;
            } else {
                nextTop = centerY - desiredHeight / 2;
            }

            cropSelection = new Rect(nextLeft, nextTop, desiredWidth, desiredHeight);
        }
        // Refreshes the visuals, then shows the rounded size in the text boxes. UpdateCropFields
        // suppresses sync, so this write doesn't re-center the selection.
        ApplyCropRect();
        UpdateCropFields();
        e.Handled = true;
    }

    void CropHandle_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
        // Clearing the flag makes the next DragDelta take a new snapshot if DragStarted doesn't
        // run.
        isCropHandleDragging = false;
        e.Handled = true;
    }

    void ApplyCropRect() {
        // Pushes `cropSelection` to the rectangle first, because the mask and the handles are then
        // derived from the same value.
        Canvas.SetLeft(CropSelectionRectangle, cropSelection.Left);
        Canvas.SetTop(CropSelectionRectangle, cropSelection.Top);

        CropSelectionRectangle.Width = cropSelection.Width;
        CropSelectionRectangle.Height = cropSelection.Height;

        UpdateCropMask();
        UpdateCropHandles();
    }

    /// <summary>
    /// Fills the space between the outer bounds and the cutout with an even-odd geometry, so
    /// everything but the selection is covered. The outer bounds extend one unit past each canvas
    /// edge.
    /// </summary>
    void UpdateCropMask() {
        if (CropSelectionRectangle.Visibility != Visibility.Visible) {
            HideCropMask();
            return;
        }

        var canvasWidth = Math.Max(0, InteractionCanvas.Width);
        var canvasHeight = Math.Max(0, InteractionCanvas.Height);
        var outerBounds = new Rect(-1, -1, canvasWidth + 2, canvasHeight + 2);
        // Clamps the hole to the canvas. For example, on an 800-wide canvas a selection with left
        // 700 and width 200 gets a cutout width of 100.
        var cutout = new Rect(
            Math.Clamp(cropSelection.Left, 0, canvasWidth),
            Math.Clamp(cropSelection.Top, 0, canvasHeight),
            Math.Clamp(cropSelection.Width, 0, Math.Max(0, canvasWidth - cropSelection.Left)),
            Math.Clamp(cropSelection.Height, 0, Math.Max(0, canvasHeight - cropSelection.Top)));
        var maskGeometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
        maskGeometry.Children.Add(new RectangleGeometry(outerBounds));
        maskGeometry.Children.Add(new RectangleGeometry(cutout));

        CropMask.Data = maskGeometry;
        CropMask.Visibility = Visibility.Visible;
    }

    void HideCropMask() {
        // Collapses the mask and drops its geometry, so no old cutout stays attached.
        CropMask.Visibility = Visibility.Collapsed;
        CropMask.Data = null;
    }

    void ShowCropHandles() {
        CropHandleTopLeft.Visibility = Visibility.Visible;
        CropHandleTop.Visibility = Visibility.Visible;
        CropHandleTopRight.Visibility = Visibility.Visible;
        CropHandleLeft.Visibility = Visibility.Visible;
        CropHandleRight.Visibility = Visibility.Visible;
        CropHandleBottomLeft.Visibility = Visibility.Visible;
        CropHandleBottom.Visibility = Visibility.Visible;
        CropHandleBottomRight.Visibility = Visibility.Visible;
        // Once the handles are visible, they are sized and placed for the current selection and
        // zoom.
        UpdateCropHandles();
    }

    void HideCropHandles() {
        CropHandleTopLeft.Visibility = Visibility.Collapsed;
        CropHandleTop.Visibility = Visibility.Collapsed;
        CropHandleTopRight.Visibility = Visibility.Collapsed;
        CropHandleLeft.Visibility = Visibility.Collapsed;
        CropHandleRight.Visibility = Visibility.Collapsed;
        CropHandleBottomLeft.Visibility = Visibility.Collapsed;
        CropHandleBottom.Visibility = Visibility.Collapsed;
        CropHandleBottomRight.Visibility = Visibility.Collapsed;
    }

    void UpdateCropHandles() {
        // Returns only when there is no selection and the rectangle is hidden. Either condition
        // alone is enough to continue.
        if (!hasCropSelection && CropSelectionRectangle.Visibility != Visibility.Visible) {
            return;
        }
        // Divides by the zoom so the handles keep a steady on-screen size. The zoom floor of 0.05
        // caps the growth before the clamps apply. For example, zoom 0.5 gives a thickness of
        // 10/0.5=20, which is within 3–30.
        var effectiveZoom = Math.Max(0.05, currentZoom);
        var visualHandleSize = Math.Clamp(BaseRotateHandleSize / effectiveZoom, 8, 96);
        var visualHandleThickness = Math.Clamp(10 / effectiveZoom, 3, 30);
        foreach (var handle in new[] { CropHandleTopLeft, CropHandleTop, CropHandleTopRight, CropHandleLeft, CropHandleRight, CropHandleBottomLeft, CropHandleBottom, CropHandleBottomRight }) {
            handle.Width = visualHandleSize;
            handle.Height = visualHandleSize;
            // Applies the template so FindName can locate the template part. When there is no such
            // Border, only the thumb's size changes.
            handle.ApplyTemplate();
            if (handle.Template.FindName("CropHandleVisual", handle) is Border visualBorder) {
                visualBorder.Width = visualHandleThickness;
                visualBorder.Height = visualHandleThickness;
            }
        }
        // Subtracts half the handle size so each Thumb is centered on its corner or edge midpoint.
        var halfHandleSize = visualHandleSize / 2;
        var centerX = cropSelection.Left + cropSelection.Width / 2;
        var centerY = cropSelection.Top + cropSelection.Height / 2;
        SetThumbPosition(CropHandleTopLeft, cropSelection.Left - halfHandleSize, cropSelection.Top - halfHandleSize);
        SetThumbPosition(CropHandleTop, centerX - halfHandleSize, cropSelection.Top - halfHandleSize);
        SetThumbPosition(CropHandleTopRight, cropSelection.Right - halfHandleSize, cropSelection.Top - halfHandleSize);
        SetThumbPosition(CropHandleLeft, cropSelection.Left - halfHandleSize, centerY - halfHandleSize);
        SetThumbPosition(CropHandleRight, cropSelection.Right - halfHandleSize, centerY - halfHandleSize);
        SetThumbPosition(CropHandleBottomLeft, cropSelection.Left - halfHandleSize, cropSelection.Bottom - halfHandleSize);
        SetThumbPosition(CropHandleBottom, centerX - halfHandleSize, cropSelection.Bottom - halfHandleSize);
        SetThumbPosition(CropHandleBottomRight, cropSelection.Right - halfHandleSize, cropSelection.Bottom - halfHandleSize);
    }

    static void SetThumbPosition(System.Windows.Controls.Primitives.Thumb thumb, double x, double y) {
        Canvas.SetLeft(thumb, x);
        Canvas.SetTop(thumb, y);
    }

    /// <summary>
    /// The fixed options panel is enabled only while crop mode is active and fixed. When a reset is
    /// asked for and no selection exists, the size fields show the full bitmap size and the ratio
    /// becomes the bitmap's. A height of 0 falls back to ratio 1.
    /// </summary>
    void UpdateCropInlineControls(bool resetSizeFields = false) {
        if (CropFixedOptionsPanel is not null) {
            CropFixedOptionsPanel.IsEnabled = hasActiveCropMode && IsFixedCropMode;
        }
        UpdateCropModeButtons();
        if (currentBitmap is null)
            return;
        if (resetSizeFields && !hasCropSelection) {
            suppressCropFieldSync = true;
            CropWidthTextBox.Text = currentBitmap.PixelWidth.ToString(CultureInfo.InvariantCulture);
            CropHeightTextBox.Text = currentBitmap.PixelHeight.ToString(CultureInfo.InvariantCulture);
            suppressCropFieldSync = false;
            fixedCropAspectRatio = currentBitmap.PixelHeight > 0
                ? (double)currentBitmap.PixelWidth / currentBitmap.PixelHeight
                : 1;
        }
    }

    void UpdateCropFields() {
        suppressCropFieldSync = true;
        // Rounds to whole pixels with a floor of 1, inside suppression so TextChanged ignores
        // these writes.
        CropWidthTextBox.Text = Math.Max(1, (int)Math.Round(cropSelection.Width)).ToString(CultureInfo.InvariantCulture);
        CropHeightTextBox.Text = Math.Max(1, (int)Math.Round(cropSelection.Height)).ToString(CultureInfo.InvariantCulture);
        suppressCropFieldSync = false;
    }

    void CropSizeTextBox_TextChanged(object sender, TextChangedEventArgs e) {
        // Live resizing happens only in fixed mode and only for text that parses as an integer.
        // Blank or partial input leaves the selection alone.
        if (suppressCropFieldSync || currentBitmap is null || !IsFixedCropMode)
            return;
        if (sender is not TextBox changedTextBox)
            return;
        if (string.IsNullOrWhiteSpace(changedTextBox.Text))
            return;
        if (!int.TryParse(changedTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var typedPixels))
            return;

        // Canvas units are treated as bitmap pixels here, so each box is limited to its bitmap
        // dimension. An out-of-range value is rewritten and the caret moved to the end so typing
        // can continue.
        var maximumPixels = changedTextBox == CropWidthTextBox
            ? currentBitmap.PixelWidth
            : currentBitmap.PixelHeight;
        var clampedPixels = Math.Clamp(typedPixels, 1, maximumPixels);
        if (clampedPixels != typedPixels) {
            suppressCropFieldSync = true;
            changedTextBox.Text = clampedPixels.ToString(CultureInfo.InvariantCulture);
            changedTextBox.CaretIndex = changedTextBox.Text.Length;
            suppressCropFieldSync = false;
        }

        // Builds a new selection centered on the canvas with the typed size and updates the ratio.
        // For example, on a 1000×800 canvas a size of 400×300 gives x=300 and y=250.
        if (int.TryParse(CropWidthTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var widthPixels)
            && int.TryParse(CropHeightTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var heightPixels)
            && widthPixels >= 1 && heightPixels >= 1) {
            widthPixels = Math.Clamp(widthPixels, 1, currentBitmap.PixelWidth);
            heightPixels = Math.Clamp(heightPixels, 1, currentBitmap.PixelHeight);
            fixedCropAspectRatio = (double)widthPixels / heightPixels;
            var x = Math.Floor((InteractionCanvas.Width - widthPixels) / 2);
            var y = Math.Floor((InteractionCanvas.Height - heightPixels) / 2);
            cropSelection = new Rect(x, y, widthPixels, heightPixels);
            hasCropSelection = true;
            CropSelectionRectangle.Visibility = Visibility.Visible;
            CropInlineExecuteButton.IsEnabled = true;
            ApplyCropRect();
            ShowCropHandles();
        }
    }

    void CropSizeTextBox_LostFocus(object sender, RoutedEventArgs e) {
        // Deferred through the dispatcher so Keyboard.FocusedElement already holds the new focus.
        // Moving between the two size boxes doesn't commit.
        Dispatcher.BeginInvoke(new Action(() => {
            if (Keyboard.FocusedElement == CropWidthTextBox || Keyboard.FocusedElement == CropHeightTextBox) {
                return;
            }
            CommitCropSizeFields();
        }));
    }

    void CropSizeTextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Enter)
            return;
        // Enter commits and then drops focus. Marking the event handled keeps the key from acting
        // elsewhere.
        CommitCropSizeFields();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    void CommitCropSizeFields() {
        // Clamps both fields, writes them back without feedback, and fixes the ratio. If either
        // field doesn't parse, nothing changes.
        if (suppressCropFieldSync || currentBitmap is null || !IsFixedCropMode)
            return;
        if (!int.TryParse(CropWidthTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var widthPixels) || !int.TryParse(CropHeightTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var heightPixels))
            return;
        widthPixels = Math.Clamp(widthPixels, 1, currentBitmap.PixelWidth);
        heightPixels = Math.Clamp(heightPixels, 1, currentBitmap.PixelHeight);
        suppressCropFieldSync = true;
        CropWidthTextBox.Text = widthPixels.ToString(CultureInfo.InvariantCulture);
        CropHeightTextBox.Text = heightPixels.ToString(CultureInfo.InvariantCulture);
        suppressCropFieldSync = false;
        fixedCropAspectRatio = (double)widthPixels / heightPixels;
        // If the current selection already matches the typed size within half a pixel, it keeps
        // its position instead of snapping back to the center.
        if (hasCropSelection && Math.Abs(cropSelection.Width - widthPixels) < 0.5 && Math.Abs(cropSelection.Height - heightPixels) < 0.5)
            return;
        var x = Math.Floor((InteractionCanvas.Width - widthPixels) / 2);
        var y = Math.Floor((InteractionCanvas.Height - heightPixels) / 2);
        cropSelection = new Rect(x, y, widthPixels, heightPixels);
        hasCropSelection = true;
        CropSelectionRectangle.Visibility = Visibility.Visible;
        CropInlineExecuteButton.IsEnabled = true;
        ApplyCropRect();
        ShowCropHandles();
    }

    void ApplyCrop_Click(object sender, RoutedEventArgs e) {
        if (currentBitmap is null || !hasCropSelection)
            return;

        var source = RenderEditorBitmap();

        // Rounds and clamps the selection into the rendered source. For example, on a 1000-wide
        // source, x 980.4 becomes 980 and a width of 50 is cut to 20, so the Int32Rect never
        // leaves the bitmap.
        var x = Math.Clamp((int)Math.Round(cropSelection.X), 0, source.PixelWidth - 1);
        var y = Math.Clamp((int)Math.Round(cropSelection.Y), 0, source.PixelHeight - 1);
        var width = Math.Clamp((int)Math.Round(cropSelection.Width), 1, source.PixelWidth - x);
        var height = Math.Clamp((int)Math.Round(cropSelection.Height), 1, source.PixelHeight - y);

        var cropped = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
        // Freezes the cropped bitmap and clears the drawing layer before the new bitmap becomes
        // the base.
        cropped.Freeze();
        DrawingCanvas.Children.Clear();
        SetBaseBitmap(cropped);

        ResetCropSelection();
        ClearSelection();
        fitToWindow = true;
        // The fit zoom is queued on the dispatcher. The history snapshot is taken after the new
        // base and the reset, so it holds the cropped state.
        Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
        MarkModified();
        PushHistorySnapshot();
        SelectTool(EditorTool.Crop);
        StatusText.Text = IsFixedCropMode ? "トリミングしました。続けてサイズ割り当てを使用できます。" : "トリミングしました。続けて自由トリミングできます。";
    }

    void ResetCropSelection() {
        // Clears every drag flag and hides the rectangle, mask and handles, leaving the selection
        // as Rect.Empty.
        isDrawing = false;
        isMovingCrop = false;
        isCropHandleDragging = false;
        hasCropSelection = false;
        cropSelection = Rect.Empty;
        CropSelectionRectangle.Visibility = Visibility.Collapsed;
        CropSelectionRectangle.Width = 0;
        CropSelectionRectangle.Height = 0;
        CropInlineExecuteButton.IsEnabled = false;
        HideCropMask();
        HideCropHandles();
        suppressCropFieldSync = true;
        // With `hasCropSelection` now false, fixed mode refills the size fields with the bitmap
        // size. Suppression keeps these writes from creating a new selection.
        UpdateCropInlineControls(IsFixedCropMode);
        suppressCropFieldSync = false;
    }

    void AddTextButton_Click(object sender, RoutedEventArgs e) {
        if (currentBitmap is null)
            return;

        // Blank input falls back to a default label. The style is cloned so the new item doesn't
        // share its style object with later edits.
        currentTextStyle.SourceText = string.IsNullOrWhiteSpace(TextInputBox.Text) ? "テキスト" : TextInputBox.Text;
        var container = CreateTextItem(currentTextStyle.SourceText, GetCurrentDialogFontFamily(), GetCurrentDialogFontSize(), textColorHex, 0, currentTextStyle.Clone());
        DrawingCanvas.Children.Add(container);
        PositionTextItemByAnchor(container, currentTextStyle.Anchor);
        // Selects the new item and loads its settings back into the controls, then records history
        // after the item exists.
        selectedElement = container;
        LoadTextSettingsFromItem(container);
        UpdateSelectionVisuals();
        UpdateToolHeader();
        MarkModified();
        PushHistorySnapshot();
        StatusText.Text = "文字を追加しました。設定変更は選択中の文字へ自動反映されます。";
        SyncTextDialogFromHiddenControls();
    }

    void TextDoneButton_Click(object sender, RoutedEventArgs e) {
        // Acts only when a Grid is selected. The snapshot is taken before deselecting.
        if (selectedElement is not Grid)
            return;

        PushHistorySnapshot();
        selectedElement = null;
        UpdateSelectionVisuals();
        UpdateToolHeader();
        StatusText.Text = "文字の選択を解除しました。";

        // 非表示の文字設定コントロールを右端のペイン/ダイアログへ戻す。
        SyncTextDialogFromHiddenControls();
    }

    void TextInputBox_TextChanged(object sender, TextChangedEventArgs e) {
        AutoApplyTextSettings();
    }

    void TextStyleControl_Changed(object sender, SelectionChangedEventArgs e) {
        AutoApplyTextSettings();
    }

    void TextStyleControl_LostFocus(object sender, RoutedEventArgs e) {
        AutoApplyTextSettings();
    }

    void AutoApplyTextSettings() {
        // `suppressTextApply` lets code load controls without writing them back into the item.
        if (suppressTextApply)
            return;

        // Exclusive editing counts only when the selected Grid is the item being edited, so
        // settings aren't applied to a different selection.
        var isExclusiveTextEdit = IsTextExclusiveEditActive && selectedElement is Grid editingGrid && editingGrid == textEditingItem;

        if (currentTool != EditorTool.Text && !isExclusiveTextEdit)
            return;

        // Applies settings only to a Grid tagged "TextItem". The document is marked modified here
        // only when `textSettingsWindow` is null.
        if (selectedElement is Grid selected && selected.Tag?.ToString() == "TextItem") {
            ApplyTextSettingsToItem(selected);
            UpdateSelectionVisuals();
            UpdateToolHeader();
            if (textSettingsWindow is null)
                MarkModified();
        }
    }
}
