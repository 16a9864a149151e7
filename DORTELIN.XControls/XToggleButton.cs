using System.Windows.Controls.Primitives;

namespace DORTELIN.XControls
{
    /// <summary>
    /// Exists so that a style can target this type instead of the standard ToggleButton.
    /// </summary>
    public class XToggleButton : ToggleButton
    {
    }
}
