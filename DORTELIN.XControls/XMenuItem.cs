/*
 * Derives from the WPF MenuItem without adding or changing any members.
 */
using System.Windows.Controls;

namespace DORTELIN.XControls
{
    public class XMenuItem : MenuItem
    {
    }
}
