/*
 * Handles mouse and keyboard input for the workspace. Dragging the navigator's viewport frame
 * scrolls the workspace, holding Space and dragging pans it, and a selected draw shape can be
 * dragged to move it. A shapes draw can start outside the canvas, and the help overlay fades in
 * and out. The WorkspaceHost preview handlers check three flags in a fixed order:
 * isCtrlMovingSelectedDrawShape, isExternalShapeDrawPending and isWorkspacePanning. Each flag is
 * set with mouse capture on button down, advanced on move, and cleared on button up or when the
 * button turns out to be released. Navigator drags use the same pattern on NavigatorCanvas, with
 * isNavigatorDragging and a grab offset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a top-left position of the navigator frame to workspace scroll offsets. Example:
        /// navW 200, frame width 50, X 180 clamps to 150, so the centre is 175; a 1000 px bitmap at
        /// zoom 2 gives screenWidth 2000, so the target is 1750 and the offset is padding + 1750 -
        /// ViewportWidth/2.
        /// </summary>
        private void ScrollWorkspaceFromNavigatorViewportTopLeft(Point topLeft)
        {
            // Returns without scrolling when no image is loaded or any navigator or scroll control
            // is null.
            if (currentBitmap == null || WorkspaceScrollViewer == null || NavigatorCanvas == null || NavigatorViewportRect == null)
                return;

            // Max(1) keeps the later divisions by navW and navH away from zero.
            var navW = Math.Max(1, NavigatorCanvas.Width);
            var navH = Math.Max(1, NavigatorCanvas.Height);
            var viewportW = Math.Max(1, NavigatorViewportRect.Width);
            var viewportH = Math.Max(1, NavigatorViewportRect.Height);

            // Math.Clamp throws when max < min, so Max(0) pins the frame at 0 when it is larger
            // than the navigator.
            var navLeft = Math.Clamp(topLeft.X, 0, Math.Max(0, navW - viewportW));
            var navTop = Math.Clamp(topLeft.Y, 0, Math.Max(0, navH - viewportH));

            // 黄枠の左上位置から中心位置を求め、その位置を作業画面の中心へ移動する。
            var targetCenterX = navLeft + viewportW / 2d;
            var targetCenterY = navTop + viewportH / 2d;

            // The mapping treats the full navigator width and height as the whole bitmap at the
            // current zoom, so positions convert by plain proportion.
            var bitmapWidth = Math.Max(1d, currentBitmap.PixelWidth);
            var bitmapHeight = Math.Max(1d, currentBitmap.PixelHeight);
            var screenWidth = Math.Max(1d, bitmapWidth * currentZoom);
            var screenHeight = Math.Max(1d, bitmapHeight * currentZoom);

            // Overscroll padding surrounds the image only outside fit-to-window mode, and the
            // offsets below must include it.
            var padding = fitToWindow ? 0d : WorkspaceOverscrollScreenPadding;
            var targetWorkspaceX = targetCenterX / navW * screenWidth;
            var targetWorkspaceY = targetCenterY / navH * screenHeight;

            // ScrollViewer の offset は、workspaceHost 左上の padding を含んだ座標系。
            // 画面中心を targetWorkspaceX/Y に合わせるための offset に変換する。
            var desiredHorizontal = padding + targetWorkspaceX - WorkspaceScrollViewer.ViewportWidth / 2d;
            var desiredVertical = padding + targetWorkspaceY - WorkspaceScrollViewer.ViewportHeight / 2d;

            // ExtentWidth - ViewportWidth is the largest valid offset, so a frame dragged to the
            // edge cannot scroll past the content.
            WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Clamp(desiredHorizontal, 0, Math.Max(0, WorkspaceScrollViewer.ExtentWidth - WorkspaceScrollViewer.ViewportWidth)));
            WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Clamp(desiredVertical, 0, Math.Max(0, WorkspaceScrollViewer.ExtentHeight - WorkspaceScrollViewer.ViewportHeight)));
            // Redraws the frame from the real, clamped scroll position, so the frame stays in line
            // with the workspace even where clamping cut the scroll short.
            UpdateNavigator();
        }

        /// <summary>
        /// Starts a navigator drag: a press inside the frame keeps its grab point, and a press
        /// outside first centres the frame on the pointer and then drags it.
        /// </summary>
        private void NavigatorCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (NavigatorCanvas == null || NavigatorViewportRect == null || NavigatorPanel.Visibility != Visibility.Visible)
                return;

            var p = e.GetPosition(NavigatorCanvas);
            var viewportW = Math.Max(1, NavigatorViewportRect.Width);
            var viewportH = Math.Max(1, NavigatorViewportRect.Height);
            // Canvas.GetLeft returns NaN while no position has been set, so NaN is read as 0
            // below.
            var viewportLeft = Canvas.GetLeft(NavigatorViewportRect);
            var viewportTop = Canvas.GetTop(NavigatorViewportRect);

            if (double.IsNaN(viewportLeft))
                viewportLeft = 0;
            if (double.IsNaN(viewportTop))
                viewportTop = 0;

            // ナビゲータ内の黄枠をドラッグした場合：クリックした位置を掴んだまま移動
            if (IsPointInsideNavigatorViewport(p))
            {
                // Stores the pointer's offset within the frame so the frame does not jump to put
                // its corner under the pointer while dragging.
                navigatorDragGrabOffset = new Point(p.X - viewportLeft, p.Y - viewportTop);
            }
            else
            {
                // ナビゲータの黄枠外をクリックした場合：
                // クリックした位置を黄枠の中心として移動し、そのまま掴んだ状態で追従する。
                navigatorDragGrabOffset = new Point(viewportW / 2d, viewportH / 2d);
                ScrollWorkspaceFromNavigatorViewportTopLeft(new Point(
                    p.X - navigatorDragGrabOffset.X,
                    p.Y - navigatorDragGrabOffset.Y));
            }

            isNavigatorDragging = true;
            // Capture keeps move and button-up events coming even when the pointer leaves the
            // small navigator canvas.
            NavigatorCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void NavigatorCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isNavigatorDragging || NavigatorCanvas == null)
                return;

            var p = e.GetPosition(NavigatorCanvas);
            // The new top-left is the pointer minus the grab offset; the scroll method clamps it,
            // so dragging past the navigator edge stops at the edge.
            ScrollWorkspaceFromNavigatorViewportTopLeft(new Point(
                p.X - navigatorDragGrabOffset.X,
                p.Y - navigatorDragGrabOffset.Y));
            e.Handled = true;
        }

        private void NavigatorCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isNavigatorDragging || NavigatorCanvas == null)
                return;

            isNavigatorDragging = false;
            // Capture is released only when held, since capture may already have been lost
            // elsewhere.
            if (NavigatorCanvas.IsMouseCaptured)
                NavigatorCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Compares against the declared Width and Height with inclusive edges; if Width is NaN
        /// every comparison is false, so the pointer counts as outside.
        /// </summary>
        private bool IsMouseInsideInteractionCanvas(MouseEventArgs e)
        {
            if (InteractionCanvas == null)
                return false;

            var p = e.GetPosition(InteractionCanvas);
            return p.X >= 0 && p.Y >= 0 && p.X <= InteractionCanvas.Width && p.Y <= InteractionCanvas.Height;
        }

        /// <summary>
        /// Returns the pick area for moving a shape, in DrawingCanvas coordinates. Transformed
        /// geometry bounds are grown by max(7, stroke/2 + 5): stroke 2 gives 7 and stroke 10 gives
        /// 10. If that fails, the box comes from canvas position and size, grown by 8.
        /// </summary>
        private Rect GetSelectedDrawShapeMoveBounds(Shape shape)
        {
            try
            {
                var geometryBounds = shape.RenderedGeometry?.Bounds ?? Rect.Empty;
                if (!geometryBounds.IsEmpty)
                {
                    // TransformToAncestor throws when the shape is not under DrawingCanvas; the
                    // empty catch then falls through to the position-based box.
                    var transform = shape.TransformToAncestor(DrawingCanvas);
                    var bounds = transform.TransformBounds(geometryBounds);
                    var pickPadding = Math.Max(7d, shape.StrokeThickness / 2d + 5d);
                    bounds.Inflate(pickPadding, pickPadding);
                    return bounds;
                }
            }
            catch
            {
            }

            var left = GetCanvasLeft(shape);
            var top = GetCanvasTop(shape);
            // ActualWidth is used once layout has run, else Width; Math.Max returns NaN when Width
            // is NaN, which the next checks turn into 1.
            var width = Math.Max(1d, shape.ActualWidth > 0 ? shape.ActualWidth : shape.Width);
            var height = Math.Max(1d, shape.ActualHeight > 0 ? shape.ActualHeight : shape.Height);
            if (double.IsNaN(width) || double.IsInfinity(width)) width = 1d;
            if (double.IsNaN(height) || double.IsInfinity(height)) height = 1d;

            var fallback = new Rect(left, top, width, height);
            fallback.Inflate(8, 8);
            return fallback;
        }

        /// <summary>
        /// With the Select tool and usePenStrokeMoveBounds on, pressing inside a selected pen
        /// stroke's pick area starts a move. It uses the same state as the Ctrl move, so the same
        /// move and finish code serves both.
        /// </summary>
        private bool TryBeginSelectedPenStrokeMove(MouseButtonEventArgs e)
        {
            if (currentTool != EditorTool.Select || !usePenStrokeMoveBounds)
                return false;

            if (selectedElement is not Shape shape || !IsPenTag(shape.Tag?.ToString()))
                return false;

            var point = e.GetPosition(DrawingCanvas);
            var moveBounds = GetSelectedDrawShapeMoveBounds(shape);
            if (!moveBounds.Contains(point))
                return false;

            // The start pointer and start canvas position are stored so each move computes an
            // absolute position from them and rounding does not add up.
            isCtrlMovingSelectedDrawShape = true;
            ctrlMovingDrawShape = shape;
            ctrlMoveMouseStart = point;
            ctrlMoveElementLeft = GetCanvasLeft(shape);
            ctrlMoveElementTop = GetCanvasTop(shape);
            ctrlMoveChanged = false;

            // Capture goes to WorkspaceHost so its preview handlers keep getting the drag when the
            // pointer leaves the shape or canvas.
            WorkspaceHost.CaptureMouse();
            WorkspaceHost.Cursor = Cursors.SizeAll;
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// With the Draw tool and Ctrl held, a press inside the selected shape's pick area starts a
        /// move, if the shape belongs to the active draw category.
        /// </summary>
        private bool TryBeginCtrlMoveSelectedDrawShape(MouseButtonEventArgs e)
        {
            if (currentTool != EditorTool.Draw || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return false;

            if (selectedElement is not Shape shape || !IsShapeInActiveDrawCategory(shape))
                return false;

            var point = e.GetPosition(DrawingCanvas);
            var moveBounds = GetSelectedDrawShapeMoveBounds(shape);
            if (!moveBounds.Contains(point))
                return false;

            isCtrlMovingSelectedDrawShape = true;
            ctrlMovingDrawShape = shape;
            ctrlMoveMouseStart = point;
            ctrlMoveElementLeft = GetCanvasLeft(shape);
            ctrlMoveElementTop = GetCanvasTop(shape);
            ctrlMoveChanged = false;

            WorkspaceHost.CaptureMouse();
            WorkspaceHost.Cursor = Cursors.SizeAll;
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Pen strokes refresh the pen selection frame, transformable shapes refresh the bubble
        /// transform adorner, and other shapes get no overlay update.
        /// </summary>
        private void UpdateCtrlMovedDrawShapeVisuals(Shape shape)
        {
            if (IsPenTag(shape.Tag?.ToString()))
            {
                UpdatePenSelectionFrame();
                return;
            }

            if (IsTransformableDrawShape(shape))
            {
                UpdateBubbleTransformAdorner();
            }
        }

        /// <summary>
        /// Ends a shape move and pushes one history snapshot only if the shape's position changed,
        /// so a click without a drag adds no undo step.
        /// </summary>
        private void FinishCtrlMoveSelectedDrawShape()
        {
            if (!isCtrlMovingSelectedDrawShape)
                return;

            // Kept in a local because the field is cleared before the visuals are refreshed.
            var movedShape = ctrlMovingDrawShape;
            isCtrlMovingSelectedDrawShape = false;
            ctrlMovingDrawShape = null;

            if (WorkspaceHost.IsMouseCaptured)
                WorkspaceHost.ReleaseMouseCapture();

            // Resets the SizeAll cursor set when the move began.
            UpdateWorkspacePanCursor();
            if (movedShape != null)
                UpdateCtrlMovedDrawShapeVisuals(movedShape);

            if (ctrlMoveChanged)
                PushHistorySnapshot();

            ctrlMoveChanged = false;
        }

        /// <summary>
        /// Checks in order: Space-pan, a shapes draw begun outside the canvas, pen-stroke move,
        /// Ctrl move, crop handle presses, then clearing a crop selection on an outside click. Each
        /// branch that applies returns, so later ones never see that press.
        /// </summary>
        private void WorkspaceHost_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var point = e.GetPosition(WorkspaceHost);

            if (IsSpacePanActive() && CanWorkspacePan() && WorkspaceScrollViewer != null)
            {
                isWorkspacePanning = true;
                Keyboard.ClearFocus();
                workspacePanStartMouse = point;
                workspacePanStartHorizontalOffset = WorkspaceScrollViewer.HorizontalOffset;
                workspacePanStartVerticalOffset = WorkspaceScrollViewer.VerticalOffset;
                WorkspaceHost.CaptureMouse();
                WorkspaceHost.Cursor = Cursors.Hand;
                e.Handled = true;
                return;
            }

            // Clears any stale pan flag so a press that is not a pan cannot be read as one on
            // later moves.
            isWorkspacePanning = false;

            // With the Shapes draw category, a press outside the interaction canvas arms a pending
            // draw that begins only once the pointer enters the canvas.
            if (currentBitmap != null && currentTool == EditorTool.Draw && activeDrawCategory == DrawCategory.Shapes && !IsMouseInsideInteractionCanvas(e))
            {
                isExternalShapeDrawPending = true;
                // Stored in InteractionCanvas coordinates, possibly negative, so the entry point
                // can be computed from the last outside position.
                externalShapeDrawLastPoint = e.GetPosition(InteractionCanvas);
                WorkspaceHost.CaptureMouse();
                e.Handled = true;
                return;
            }

            if (TryBeginSelectedPenStrokeMove(e))
                return;

            if (TryBeginCtrlMoveSelectedDrawShape(e))
                return;

            var originalSource = e.OriginalSource as DependencyObject;

            // クロップ操作中にキャンバスの外をクリックした場合、
            // 選択中のクロップマーカーだけを解除する。
            // WorkspaceHostはCaptureMouse() - > キャプチャ中でもPreviewは必ず発火するため、
            // ここで感知できる。MouseLeftButtonDownに任せるとキャプチャ中に発火しない。
            var pressedThumb = FindAncestor<Thumb>(originalSource);
            // Presses on a crop handle are left to that thumb's own drag handling.
            if (pressedThumb != null && IsCropHandleThumb(pressedThumb))
                return;

            // With the crop tool and a selection, a click outside the canvas clears only the
            // selection and keeps crop mode.
            if (currentTool == EditorTool.Crop && hasActiveCropMode && currentBitmap != null && hasCropSelection && !IsMouseInsideInteractionCanvas(e))
            {
                ResetCropSelection();
                StatusText.Text = IsFixedCropMode
                    ? "サイズ割り当ての範囲を解除しました。トリミングは選択中です。"
                    : "自由トリミングの範囲を解除しました。トリミングは選択中です。";
                e.Handled = true;
            }
        }

        private void WorkspaceHost_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Released button without a button-up event ends the move here, so the shape never
            // stays stuck to the pointer.
            if (isCtrlMovingSelectedDrawShape)
            {
                if (e.LeftButton != MouseButtonState.Pressed || ctrlMovingDrawShape == null)
                {
                    FinishCtrlMoveSelectedDrawShape();
                    return;
                }

                var currentPoint = e.GetPosition(DrawingCanvas);
                // Example: shape left 100, press at X 40, pointer now at 55 gives newLeft 115
                // before grid snapping.
                var newLeft = ctrlMoveElementLeft + (currentPoint.X - ctrlMoveMouseStart.X);
                var newTop = ctrlMoveElementTop + (currentPoint.Y - ctrlMoveMouseStart.Y);
                SnapObjectPositionToGrid(ctrlMovingDrawShape, ref newLeft, ref newTop);

                var oldLeft = GetCanvasLeft(ctrlMovingDrawShape);
                var oldTop = GetCanvasTop(ctrlMovingDrawShape);
                // The 0.001 tolerance skips redraws, modified marking and the change flag when
                // snapping leaves the position as it was.
                if (Math.Abs(newLeft - oldLeft) > 0.001 || Math.Abs(newTop - oldTop) > 0.001)
                {
                    Canvas.SetLeft(ctrlMovingDrawShape, newLeft);
                    Canvas.SetTop(ctrlMovingDrawShape, newTop);
                    UpdateCtrlMovedDrawShapeVisuals(ctrlMovingDrawShape);
                    MarkModified();
                    RequestSkiaBridgeRedraw();
                    ctrlMoveChanged = true;
                }

                e.Handled = true;
                return;
            }

            if (isExternalShapeDrawPending)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    isExternalShapeDrawPending = false;
                    if (WorkspaceHost.IsMouseCaptured)
                        WorkspaceHost.ReleaseMouseCapture();
                    UpdateWorkspacePanCursor();
                    return;
                }

                var currentPoint = e.GetPosition(InteractionCanvas);

                // Same inclusive bounds test as IsMouseInsideInteractionCanvas.
                var isInside = currentPoint.X >= 0 && currentPoint.Y >= 0 && currentPoint.X <= InteractionCanvas.Width && currentPoint.Y <= InteractionCanvas.Height;
                if (!isInside)
                {
                    // While still outside, the latest outside point is kept so the entry point is
                    // worked out from the last step before crossing in.
                    externalShapeDrawLastPoint = currentPoint;
                    e.Handled = true;
                    return;
                }

                // The entry point on the canvas edge comes from the last outside point and the
                // first inside point; the pending state and capture are cleared before
                // BeginDrawing takes over.
                var entryPoint = GetCanvasEntryPoint(externalShapeDrawLastPoint, currentPoint);
                isExternalShapeDrawPending = false;
                if (WorkspaceHost.IsMouseCaptured)
                    WorkspaceHost.ReleaseMouseCapture();

                dragStart = entryPoint;
                BeginDrawing(entryPoint);
                e.Handled = true;
                return;
            }

            // With no pan running, a move only refreshes the cursor for the current Space or Ctrl
            // state.
            if (!isWorkspacePanning)
            {
                UpdateWorkspacePanCursor();
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed || WorkspaceScrollViewer == null)
                return;

            // Releasing Space mid-drag ends the pan at once, even while the button is still held.
            if (!IsSpacePanActive())
            {
                isWorkspacePanning = false;
                if (WorkspaceHost.IsMouseCaptured)
                    WorkspaceHost.ReleaseMouseCapture();
                UpdateWorkspacePanCursor();
                return;
            }

            var current = e.GetPosition(WorkspaceHost);
            // Deltas are measured from the press point. Dragging right by 30 px sets the offset to
            // its start value minus 30, so the content follows the pointer.
            var deltaX = current.X - workspacePanStartMouse.X;
            var deltaY = current.Y - workspacePanStartMouse.Y;

            WorkspaceScrollViewer.ScrollToHorizontalOffset(workspacePanStartHorizontalOffset - deltaX);
            WorkspaceScrollViewer.ScrollToVerticalOffset(workspacePanStartVerticalOffset - deltaY);
            e.Handled = true;
        }

        private void WorkspaceHost_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Button-up ends whichever drag state is active, in the same order as the move
            // handler.
            if (isCtrlMovingSelectedDrawShape)
            {
                FinishCtrlMoveSelectedDrawShape();
                e.Handled = true;
                return;
            }

            if (isExternalShapeDrawPending)
            {
                isExternalShapeDrawPending = false;
                if (WorkspaceHost.IsMouseCaptured)
                    WorkspaceHost.ReleaseMouseCapture();
                UpdateWorkspacePanCursor();
                e.Handled = true;
                return;
            }

            if (!isWorkspacePanning)
                return;

            isWorkspacePanning = false;
            if (WorkspaceHost.IsMouseCaptured)
                WorkspaceHost.ReleaseMouseCapture();

            UpdateWorkspacePanCursor();
            e.Handled = true;
        }

        /// <summary>
        /// Acts only when the press hits the DrawingCanvas background itself, not a child element
        /// on it.
        /// </summary>
        private void DrawingCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource != DrawingCanvas)
                return;

            // During exclusive text editing, clicks bring the text settings window to the front
            // and change nothing.
            if (IsTextExclusiveEditActive)
            {
                textSettingsWindow?.Activate();
                StatusText.Text = "文字編集中です。この文字だけを編集できます。OK またはキャンセルで終了してください。";
                e.Handled = true;
                return;
            }

            if (currentTool == EditorTool.Text || currentTool == EditorTool.Select || currentTool == EditorTool.Icon)
            {
                ClearSelection();
                StatusText.Text = currentTool == EditorTool.Text ? "文字の選択を解除しました。" :
                                  currentTool == EditorTool.Icon ? "アイコンの選択を解除しました。" :
                                  "選択を解除しました。";
            }
        }

        private void HelpTextButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Content string becomes the overlay text; non-string or blank content
            // shows nothing.
            if (sender is not Button button || button.Content is not string helpText || string.IsNullOrWhiteSpace(helpText))
                return;

            HelpOverlayText.Text = helpText;
            HelpOverlay.Visibility = Visibility.Visible;
            HelpOverlay.IsHitTestVisible = true;

            // Passing null removes any running animation so the local start values of opacity 0
            // and offset 8 take effect before the new animations.
            HelpOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            HelpOverlayTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            HelpOverlay.Opacity = 0;
            HelpOverlayTranslate.Y = 8;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var slideIn = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(190))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            HelpOverlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            HelpOverlayTranslate.BeginAnimation(TranslateTransform.YProperty, slideIn);
            // Keyboard focus goes to the window so Escape key presses reach the window's key
            // handler to close the overlay.
            Keyboard.Focus(this);
        }

        private void CloseHelpOverlay_Click(object sender, RoutedEventArgs e)
        {
            CloseHelpOverlay();
            e.Handled = true;
        }

        private void HelpOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the overlay's background close it; clicks on its content have another
            // OriginalSource.
            if (ReferenceEquals(e.OriginalSource, HelpOverlay))
            {
                CloseHelpOverlay();
                e.Handled = true;
            }
        }

        private void CloseHelpOverlay()
        {
            // The overlay stays Visible during the fade-out, so a second close restarts from the
            // current values.
            if (HelpOverlay.Visibility != Visibility.Visible)
                return;

            // Animated values are read before the animations are removed, so closing during the
            // fade-in starts the fade-out from where it had reached, with no jump.
            var currentOpacity = HelpOverlay.Opacity;
            var currentY = HelpOverlayTranslate.Y;

            HelpOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            HelpOverlayTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            HelpOverlay.Opacity = currentOpacity;
            HelpOverlayTranslate.Y = currentY;

            var fadeOut = new DoubleAnimation(currentOpacity, 0, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            var slideOut = new DoubleAnimation(currentY, 6, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // When done, the overlay is collapsed and reset to its start state, and its animations
            // are removed so held end values cannot override later local settings.
            fadeOut.Completed += (_, _) =>
            {
                HelpOverlay.Visibility = Visibility.Collapsed;
                HelpOverlay.IsHitTestVisible = false;
                HelpOverlay.Opacity = 0;
                HelpOverlayTranslate.Y = 8;
                HelpOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                HelpOverlayTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            };

            HelpOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            HelpOverlayTranslate.BeginAnimation(TranslateTransform.YProperty, slideOut);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Key handling order: help overlay Escape, paint exclusive edit, Ctrl+V, Ctrl and
            // Space cursor updates, arrow nudges, deletion, then the Escape cases.
            if (HelpOverlay.Visibility == Visibility.Visible && e.Key == Key.Escape)
            {
                CloseHelpOverlay();
                e.Handled = true;
                return;
            }

            // During exclusive paint editing every key is consumed: Escape closes the settings
            // window or cancels the armed one-shot bucket, and other keys bring the window
            // forward.
            if (IsPaintExclusiveEditActive)
            {
                if (e.Key == Key.Escape)
                {
                    if (paintSettingsWindow != null)
                        paintSettingsWindow.Close();
                    else if (paintBucketArmed)
                        CancelPaintBucketOneShot();
                }
                else
                {
                    paintSettingsWindow?.Activate();
                    StatusText.Text = paintBucketArmed
                        ? "バケツ：塗り替えたい場所を一度クリックしてください。"
                        : "バケツの色を設定中です。OKまたはキャンセルで終了してください。";
                }

                e.Handled = true;
                return;
            }

            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PasteClipboardImage(true);
                e.Handled = true;
                return;
            }

            // Ctrl only refreshes the cursor and is not handled, so it still reaches the later
            // checks and other handlers.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
                UpdateWorkspacePanCursor();

            // Space is marked handled after the cursor update, so it goes no further along the
            // event route.
            if (e.Key == Key.Space)
            {
                UpdateWorkspacePanCursor();
                e.Handled = true;
                return;
            }

            // Arrow keys are consumed only when a nudge succeeds, else they keep their normal
            // behaviour.
            if (IsNudgeArrowKey(e.Key) && TryNudgeSelectedObject(e.Key))
            {
                e.Handled = true;
                return;
            }

            // Keys typed into a text box edit its text and never delete the selected object.
            if ((e.Key == Key.Delete || e.Key == Key.Back) && Keyboard.FocusedElement is not TextBoxBase)
            {
                if (IsTextExclusiveEditActive)
                {
                    textSettingsWindow?.Activate();
                    StatusText.Text = "文字編集中です。削除はOKまたはキャンセルで編集を終了してから行ってください。";
                    e.Handled = true;
                    return;
                }

                // Marked handled only when something was deleted, so Delete and Backspace
                // otherwise keep their default handling.
                if (DeleteSelectedObject())
                    e.Handled = true;
                return;
            }

            // Escape cancels an open text editing session before the bubble and selection cases.
            if (e.Key == Key.Escape && textSettingsWindow != null)
            {
                CancelTextEditSession();
                textSettingsWindow.Close();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && currentTool == EditorTool.Bubble)
            {
                // Captured before the pending SVG bitmap is cleared, to choose the status message.
                var wasSvgBubble = pendingSvgBubbleBitmap != null;

                if (previewElement != null && DrawingCanvas.Children.Contains(previewElement))
                {
                    DrawingCanvas.Children.Remove(previewElement);
                    previewElement = null;
                }

                // Ends an in-progress bubble drag, releasing the capture held on
                // InteractionCanvas.
                if (isDrawing)
                {
                    isDrawing = false;
                    InteractionCanvas.ReleaseMouseCapture();
                }

                pendingSvgBubbleBitmap = null;
                pendingSvgBubbleSourcePath = null;
                SelectTool(EditorTool.Select);
                StatusText.Text = wasSvgBubble
                    ? "SVG素材の作成をキャンセルしました。"
                    : "吹き出しの作成をキャンセルしました。";
                e.Handled = true;
                return;
            }

            // Escape with only a selection clears it.
            if (e.Key == Key.Escape && selectedElement != null)
            {
                ClearSelection();
                StatusText.Text = "選択を解除しました。";
                e.Handled = true;
            }
        }

        private static bool IsNudgeArrowKey(Key key)
        {
            return key == Key.Left || key == Key.Right || key == Key.Up || key == Key.Down;
        }
    }
}
