/*
 * List box item whose default style key makes it take its look from a theme style keyed to this
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Custom.GroupedHeaderListBox
{
	public class GroupedHeaderListBoxItem : ListBoxItem
	{
    static GroupedHeaderListBoxItem()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupedHeaderListBoxItem), new FrameworkPropertyMetadata(typeof(GroupedHeaderListBoxItem)));
    }
	}
}
