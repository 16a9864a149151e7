/*
 * Defines the item container SlideListBox generates, measures and tracks for its sliding selection
 * marker.
 */
using System.Windows.Controls;

namespace Custom.SlideListBox
{
    public class SlideListBoxItem : ListBoxItem
    {
        static SlideListBoxItem()
        {
        }
    }
}
