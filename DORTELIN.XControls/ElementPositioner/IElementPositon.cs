using DORTELIN.XControls.Enum;

namespace DORTELIN.XControls.ElementPositioner
{
    /// <summary>
    /// An item container that takes its place among its siblings from an ElementPositioner.
    /// </summary>
    public interface IElementPositon
    {
        void _SetElementPosition(ElementPosition position);
    }
}
