/*
 * Handles selection, rotation, stacking-button state, flattening and bubble creation for the
 * objects placed on DrawingCanvas. Only canvas children whose tag marks them as text, image,
 * bubble or drawn shapes are selectable, and the previous/next buttons cycle through them in child
 * order. The rotation slider applies each value change at once, but history snapshots wait for
 * mouse-up, lost capture or key-up and are gated by dirty flags. UpdateObjectRotationControls sets
 * the slider while suppressObjectRotationSync is true, so its own writes don't re-enter the
 * ValueChanged handler. Merging renders everything into one bitmap, clears the canvas and records
 * one history step.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Size = System.Windows.Size;

namespace Rectalog
{
    public partial class MainWindow : Window
    {
        private List<FrameworkElement> GetSelectableCanvasObjects()
        {
            // A missing canvas yields an empty list rather than null, so callers can test Count
            // directly.
            return DrawingCanvas?.Children.OfType<FrameworkElement>().Where(IsSelectableCanvasObject).ToList()
                ?? new List<FrameworkElement>();
        }

        private static bool IsSelectableCanvasObject(FrameworkElement element)
        {
            if (element == null) return false;

            // A Grid counts only when tagged "TextItem" or "ImageItem"; any other Grid is skipped.
            if (element is Grid item)
            {
                string tag = item.Tag?.ToString() ?? string.Empty;
                return tag == "TextItem" || tag == "ImageItem";
            }

            if (element is Shape shape)
            {
                string tag = shape.Tag?.ToString() ?? string.Empty;
                // Any tag starting with "Bubble:" matches whatever follows the prefix; the other
                // shape tags must match exactly.
                return tag.StartsWith("Bubble:", StringComparison.Ordinal)
                    || tag is "Line" or "Rectangle" or "SquarePen" or "RoundedRectangle" or "Ellipse"
                    || tag is "FilledRectangle" or "FilledRoundedRectangle" or "FilledEllipse"
                    || tag is "Pen" or "Airbrush" or "Mosaic";
            }

            // Elements that are neither Grid nor Shape are never selectable.
            return false;
        }

        private void SelectRelativeObject(int direction)
        {
            if (currentTool != EditorTool.Select)
            {
                SelectTool(EditorTool.Select);
            }

            List<FrameworkElement> objects = GetSelectableCanvasObjects();
            if (objects.Count == 0)
            {
                StatusText.Text = "選択できるオブジェクトがありません。";
                return;
            }

            // IndexOf returns -1 when the selected element is not in the selectable list, which is
            // then treated like no selection.
            int currentIndex = selectedElement == null ? -1 : objects.IndexOf(selectedElement);
            int nextIndex;

            if (currentIndex < 0)
            {
                // With no usable current selection, moving forward starts at the first object and
                // moving back starts at the last.
                nextIndex = direction >= 0 ? 0 : objects.Count - 1;
            }
            else
            {
                // Adding Count keeps the dividend non-negative, because C# % keeps the sign of the
                // left operand. With 3 objects, index 0 and direction -1: (0 - 1 + 3) % 3 = 2,
                // which wraps to the last object. Index 2 and direction +1: (2 + 1 + 3) % 3 = 0.
                nextIndex = (currentIndex + direction + objects.Count) % objects.Count;
            }

            selectedElement = objects[nextIndex];
            FocusWorkspaceForObjectShortcuts();
            // The flag is recomputed on every selection change. It is true only when the new
            // selection is a Shape whose tag IsPenTag accepts.
            usePenStrokeMoveBounds = selectedElement is Shape selectedShape
                && IsPenTag(selectedShape.Tag?.ToString());
            UpdateSelectionVisuals();
            UpdateToolHeader();
            UpdateObjectActionButtons();
            StatusText.Text = GetObjectDisplayName(selectedElement) + "を選択しました。";
        }

        private void PreviousObjectButton_Click(object sender, RoutedEventArgs e)
        {
            SelectRelativeObject(-1);
        }

        private void NextObjectButton_Click(object sender, RoutedEventArgs e)
        {
            SelectRelativeObject(1);
        }

        private void UpdateObjectRotationControls()
        {
            if (ObjectRotationSlider == null || ObjectRotationText == null || ResetObjectRotationButton == null)
            {
                return;
            }

            // A selected element that was removed from the canvas counts as no object, so the
            // controls are disabled and reset to 0°.
            bool hasObject = selectedElement != null && DrawingCanvas != null && DrawingCanvas.Children.Contains(selectedElement);
            // Without this flag, setting Value would fire ObjectRotationSlider_ValueChanged,
            // re-apply the angle and mark it dirty. The finally block clears the flag even if
            // reading the angle throws.
            suppressObjectRotationSync = true;
            try
            {
                ObjectRotationSlider.IsEnabled = hasObject;
                ResetObjectRotationButton.IsEnabled = hasObject;

                if (hasObject)
                {
                    double angle = NormalizeAngle(GetElementAngle(selectedElement!));
                    ObjectRotationSlider.Value = angle;
                    ObjectRotationText.Text = $"{angle:0}°";
                }
                else
                {
                    ObjectRotationSlider.Value = 0;
                    ObjectRotationText.Text = "0°";
                }
            }
            finally
            {
                suppressObjectRotationSync = false;
            }

            // Previous and Next depend only on whether any selectable object exists, not on the
            // current selection.
            if (PreviousObjectButton != null)
            {
                PreviousObjectButton.IsEnabled = GetSelectableCanvasObjects().Count > 0;
            }

            if (NextObjectButton != null)
            {
                NextObjectButton.IsEnabled = GetSelectableCanvasObjects().Count > 0;
            }
        }

        private void ApplySelectedObjectAngle(double angle)
        {
            if (selectedElement == null || DrawingCanvas == null || !DrawingCanvas.Children.Contains(selectedElement))
            {
                return;
            }

            // Every branch below receives the normalized angle, and so do the text-angle label and
            // the slider refresh.
            angle = NormalizeAngle(angle);

            // For bubbles, the current scale is read back and passed in again so that rotating
            // keeps the existing scale. The bubble fields are then synced with the applied values.
            if (selectedElement is System.Windows.Shapes.Path bubble && (bubble.Tag?.ToString() ?? string.Empty).StartsWith("Bubble:", StringComparison.Ordinal))
            {
                GetBubbleTransformState(bubble, out _, out double currentScaleX, out double currentScaleY);
                ApplyBubbleTransform(bubble, angle, currentScaleX, currentScaleY);
                bubbleRotationAngle = angle;
                bubbleScaleX = currentScaleX;
                bubbleScaleY = currentScaleY;
            }
            else if (selectedElement is Line selectedLine)
            {
                // Lines and polylines go to their own helpers instead of getting a
                // RenderTransform.
                RotateLineGeometryToAngle(selectedLine, angle);
            }
            else if (selectedElement is Polyline selectedPolyline)
            {
                RotatePolylineGeometryToAngle(selectedPolyline, angle);
            }
            else
            {
                // A centred origin makes the rotation pivot on the element's middle.
                selectedElement.RenderTransformOrigin = new Point(0.5, 0.5);

                if (selectedElement is Grid selectedTextItem && selectedTextItem.Tag?.ToString() == "TextItem")
                {
                    // Text items keep their current flip state because it is read and passed along
                    // with the angle. Other elements get a plain RotateTransform that replaces any
                    // existing RenderTransform.
                    ApplyGenericObjectTransform(selectedTextItem, angle, GetGenericObjectFlipX(selectedTextItem), GetGenericObjectFlipY(selectedTextItem));
                }
                else
                {
                    selectedElement.RenderTransform = new RotateTransform(angle);
                }

                if (selectedElement is Grid importedImageItem && importedImageItem.Tag?.ToString() == "ImageItem")
                {
                    // Imported images have their scaling mode refreshed after the transform
                    // changes.
                    UpdateImportedImageScalingMode(importedImageItem);
                }
            }

            if (selectedElement is Grid textItem && textItem.Tag?.ToString() == "TextItem")
            {
                TextAngleText.Text = $"角度 {angle:0}°";
                // The dialog's label exists only while the text dialog is open, so it is updated
                // only when present.
                if (textDialogAngleText != null)
                {
                    textDialogAngleText.Text = TextAngleText.Text;
                }
            }

            // This method marks the document modified but pushes no history. Callers decide when
            // to snapshot.
            UpdateSelectionVisuals();
            UpdateObjectRotationControls();
            RequestSkiaBridgeRedraw();
            MarkModified();
        }

        private void CommitObjectRotationIfDirty()
        {
            // A snapshot is skipped during history restore and while the controls are being
            // synced. The flag is cleared only after the push.
            if (!objectRotationDirty || suppressObjectRotationSync || restoringHistory)
            {
                return;
            }

            PushHistorySnapshot();
            objectRotationDirty = false;
        }

        private void ObjectRotationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Programmatic slider updates from UpdateObjectRotationControls arrive here with the
            // flag set and are ignored.
            if (suppressObjectRotationSync)
            {
                return;
            }

            if (selectedElement == null || DrawingCanvas == null || !DrawingCanvas.Children.Contains(selectedElement))
            {
                return;
            }

            double angle = NormalizeAngle(ObjectRotationSlider.Value);
            ObjectRotationText.Text = $"{angle:0}°";
            ApplySelectedObjectAngle(angle);
            // Setting dirty after applying the angle defers the history snapshot until the drag or
            // key press ends.
            objectRotationDirty = true;
        }

        private void ObjectRotationSlider_MouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse-up, lost capture and key-up all try to commit. Whichever fires first pushes
            // the snapshot and clears the flag, so the later ones do nothing.
            CommitObjectRotationIfDirty();
        }

        private void ObjectRotationSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            CommitObjectRotationIfDirty();
        }

        private void ObjectRotationSlider_KeyUp(object sender, KeyEventArgs e)
        {
            CommitObjectRotationIfDirty();
        }

        private void ResetObjectRotationButton_Click(object sender, RoutedEventArgs e)
        {
            if (selectedElement == null || DrawingCanvas == null || !DrawingCanvas.Children.Contains(selectedElement))
            {
                return;
            }

            ApplySelectedObjectAngle(0);
            // The flag is cleared before the explicit snapshot so that a pending slider commit
            // cannot push a second, duplicate entry.
            objectRotationDirty = false;
            PushHistorySnapshot();
            StatusText.Text = GetObjectDisplayName(selectedElement) + "の回転をリセットしました。";
        }

        /// <summary>
        /// Follows the same deferred-snapshot pattern as rotation, keyed on objectOpacityDirty and
        /// suppressObjectOpacitySync.
        /// </summary>
        private void CommitObjectOpacityIfDirty()
        {
            if (!objectOpacityDirty || suppressObjectOpacitySync || restoringHistory)
            {
                return;
            }

            PushHistorySnapshot();
            objectOpacityDirty = false;
        }

        private void ObjectOpacitySlider_MouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            CommitObjectOpacityIfDirty();
        }

        private void ObjectOpacitySlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            CommitObjectOpacityIfDirty();
        }

        private void ObjectOpacitySlider_KeyUp(object sender, KeyEventArgs e)
        {
            CommitObjectOpacityIfDirty();
        }

        private void UpdateObjectActionButtons()
        {
            if (BringToFrontButton == null || BringForwardButton == null || SendBackwardButton == null || SendToBackButton == null)
            {
                return;
            }

            bool hasObject = selectedElement != null && DrawingCanvas != null && DrawingCanvas.Children.Contains(selectedElement);
            BringToFrontButton.IsEnabled = hasObject;
            BringForwardButton.IsEnabled = hasObject;
            SendBackwardButton.IsEnabled = hasObject;
            SendToBackButton.IsEnabled = hasObject;
            if (DeleteSelectedObjectButton != null)
            {
                DeleteSelectedObjectButton.IsEnabled = hasObject;
            }

            if (MergeObjectsButton != null)
            {
                // Merge is enabled whenever a base bitmap exists, even with an empty canvas. The
                // click handler then reports that there is nothing to merge.
                MergeObjectsButton.IsEnabled = currentBitmap != null;
            }

            // Every call also refreshes the opacity and rotation controls, so those stay in step
            // with the selection.
            UpdateObjectOpacityControls();
            UpdateObjectRotationControls();
        }

        private void MergeObjectsButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentBitmap == null)
            {
                return;
            }

            // An open text settings window blocks merging. It is brought to the front so the user
            // can finish or cancel the edit first.
            if (textSettingsWindow != null)
            {
                textSettingsWindow.Activate();
                StatusText.Text = "文字編集中です。OK またはキャンセルで編集を終了してから統合してください。";
                return;
            }

            if (DrawingCanvas.Children.Count == 0)
            {
                StatusText.Text = "統合するオブジェクトがありません。";
                return;
            }

            try
            {
                // Rendering happens before the children are cleared, so the objects end up in the
                // merged image. If rendering throws, the canvas is left untouched.
                BitmapSource merged = RenderEditorBitmap();
                DrawingCanvas.Children.Clear();
                SetBaseBitmap(merged);
                ResetCropSelection();
                ClearSelection();
                fitToWindow = true;
                // BeginInvoke queues the fit-zoom to run after this handler returns, once the new
                // base bitmap is in place.
                Dispatcher.BeginInvoke(new Action(ApplyFitZoom));
                SelectTool(EditorTool.Select);
                MarkModified();
                // The snapshot is taken after the merge, so the whole flatten is one undo step.
                PushHistorySnapshot();
                StatusText.Text = "画像とオブジェクトを1枚の画像に統合しました。";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "画像とオブジェクトを統合できませんでした。\n\n" + ex.Message,
                    "統合エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BubbleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any current selection is dropped before the bubble settings dialog opens.
                ClearSelection();
                ShowCombinedBubbleSettingsDialog(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "吹き出し設定を開けませんでした。\n\n" + ex.GetType().Name + "\n" + ex.Message,
                    "吹き出し設定エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
