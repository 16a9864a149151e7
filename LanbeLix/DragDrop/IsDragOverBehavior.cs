using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Threading;

namespace LanbeLix.DragDrop
{
    /// <summary>
    /// Attached behavior exposing a read-only IsDragOver flag that is true while a drag is over the
    /// element, for styles and triggers to bind to.
    /// </summary>
    public class IsDragOverBehavior : Behavior<UIElement>
    {
        /// <summary>
        /// Registered read-only, so only this class can change the value, through the key.
        /// </summary>
        private static readonly DependencyPropertyKey IsDragOverKey =
            DependencyProperty.RegisterAttachedReadOnly("IsDragOver", typeof(bool),
                                            typeof(IsDragOverBehavior),
                                            new PropertyMetadata(false));

        public static readonly DependencyProperty IsDragOverProperty = IsDragOverKey.DependencyProperty;

        /// <summary>
        /// Set by every enter or over event so the deferred check in the leave handler can tell
        /// whether the drag re-entered meanwhile.
        /// </summary>
        private bool _dragInProgress;

        public static bool GetIsDragOver(UIElement element)
        {
            return (bool)element.GetValue(IsDragOverProperty);
        }

        private static void SetIsDragOver(UIElement element, bool isDragOver)
        {
            element.SetValue(IsDragOverKey, isDragOver);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            // Passing true also delivers events that child elements have already marked handled,
            // so the flag still updates over children.
            AssociatedObject.AddHandler(UIElement.PreviewDragEnterEvent, new DragEventHandler(AssociatedObjectOnDrag), true);
            AssociatedObject.AddHandler(UIElement.PreviewDragOverEvent, new DragEventHandler(AssociatedObjectOnDrag), true);
            AssociatedObject.AddHandler(UIElement.PreviewDragLeaveEvent, new DragEventHandler(AssociatedObjectOnDragLeave), true);
            // Drop is listened to as the bubbling event, not the preview, and clears the flag at
            // once.
            AssociatedObject.AddHandler(UIElement.DropEvent, new DragEventHandler(AssociatedObjectOnDrop), true);
            // Starts from a known false state.
            SetIsDragOver(AssociatedObject, false);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject == null)
            {
                return;
            }

            // Clears the flag so a detached element is not left highlighted.
            SetIsDragOver(AssociatedObject, false);

            AssociatedObject.RemoveHandler(UIElement.PreviewDragEnterEvent, new DragEventHandler(AssociatedObjectOnDrag));
            AssociatedObject.RemoveHandler(UIElement.PreviewDragOverEvent, new DragEventHandler(AssociatedObjectOnDrag));
            AssociatedObject.RemoveHandler(UIElement.PreviewDragLeaveEvent, new DragEventHandler(AssociatedObjectOnDragLeave));
            AssociatedObject.RemoveHandler(UIElement.DropEvent, new DragEventHandler(AssociatedObjectOnDrop));
        }

        private void AssociatedObjectOnDrag(object sender, DragEventArgs dragEventArgs)
        {
            _dragInProgress = true;
            SetIsDragOver(AssociatedObject, true);
        }

        private void AssociatedObjectOnDragLeave(object sender, DragEventArgs dragEventArgs)
        {
            _dragInProgress = false;

            // On DragLeave triggered, Drag-Drop Manager shows "deny" drag screen instead of "move" one.
            // DragLeave is raised when the mouse moves from over the element to another element 
            // which means that it's time to change the drag visual to show that specific element 
            // does not support drop operation.
            // https://msdn.microsoft.com/en-us/library/ms744074(v=vs.90).aspx
            // But we need to know if mouse moved from the circle element to another circle element.
            // If it's true, we don't need to change IsDragOver state.
            // Let's wait for a few ms.  
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Runs after the drag events already queued, so an enter or over that follows the
                // leave keeps the flag set.
                if (!_dragInProgress)
                    SetIsDragOver(AssociatedObject, false);
            }));
        }

        private void AssociatedObjectOnDrop(object sender, DragEventArgs dragEventArgs)
        {
            _dragInProgress = false;
            SetIsDragOver(AssociatedObject, false);
        }
    }
}
