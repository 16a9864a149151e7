/*
 * Contract for a drag adorner that can be moved and removed.
 */
namespace LanbeLix.DragDrop
{
    public interface IDraggedAdorner
    {
        void SetPosition(double left, double top);
        void Detach();
    }
}
