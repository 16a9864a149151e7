/*
 * Keeps the header of the group at the top of a grouped list box's viewport pinned in place while
 * scrolling. A class-level ScrollChanged handler passes changes from the scroll viewer named
 * PART_GroupItemScrollViewer to UpdateGroupItems. That method hit-tests the viewport's top-left
 * corner and lets OnFilter record the GroupItem found there in nextGroupItem. It then writes
 * HeaderOffset and IsStaying on that group and resets them on the group it replaces.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace Custom.GroupedHeaderListBox
{
  /// <summary>
  /// The class GroupedHeaderListBox represents a listbox that keeps showing the current group header
  /// </summary>
	[Description("The class GroupedHeaderListBox represents a listbox that keeps showing the current group header")]
	[StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(GroupedHeaderListBoxItem))]
	[TemplatePart(Name = "PART_GroupItemScrollViewer", Type = typeof(ScrollViewer))]
	public class GroupedHeaderListBox : ListBox
	{
    /// <summary>
    /// Group whose header is currently pinned; kept between scroll events so its attached values
    /// can be reset once another group reaches the top.
    /// </summary>
    private GroupItem currentGroupItem;
    /// <summary>
    /// Written by OnFilter during the hit test and read by UpdateGroupItems right after the test
    /// returns.
    /// </summary>
    private GroupItem nextGroupItem;
    private const string PROPERTY_CATEGORY = "Customer GroupedHeaderListBox Properties";

    [Description("Gets the HeaderOffset.")]
    [Category(PROPERTY_CATEGORY)]
    public static double GetHeaderOffset(UIElement element)
    {
      return (double)element.GetValue(HeaderOffsetProperty);
    }

    [Description("Sets the HeaderOffset.")]
    [Category(PROPERTY_CATEGORY)]
    public static void SetHeaderOffset(UIElement element, double value)
    {
      element.SetValue(HeaderOffsetProperty, value);
    }

    [Description("Gets the HeaderHeight.")]
    [Category(PROPERTY_CATEGORY)]
    public static double GetHeaderHeight(UIElement element)
    {
      return (double)element.GetValue(HeaderHeightProperty);
    }

    [Description("Sets the HeaderHeight.")]
    [Category(PROPERTY_CATEGORY)]
    public static void SetHeaderHeight(UIElement element, double value)
    {
      element.SetValue(HeaderHeightProperty, value);
    }

    [Description("Gets the IsStaying.")]
    [Category(PROPERTY_CATEGORY)]
    public static bool GetIsStaying(UIElement element)
    {
      return (bool)element.GetValue(IsStayingProperty);
    }

    [Description("Sets the IsStaying.")]
    [Category(PROPERTY_CATEGORY)]
    public static void SetIsStaying(UIElement element, bool value)
    {
      element.SetValue(IsStayingProperty, value);
    }

    /// <summary>
    /// Attached to a GroupItem: how far its header is shifted down, in pixels, to stay at the
    /// viewport top; 0 when not pinned.
    /// </summary>
    public static readonly DependencyProperty HeaderOffsetProperty =
      DependencyProperty.RegisterAttached("HeaderOffset", typeof(double), typeof(GroupedHeaderListBox), new FrameworkPropertyMetadata(0.0));

    public static readonly DependencyProperty HeaderHeightProperty =
      DependencyProperty.RegisterAttached("HeaderHeight", typeof(double), typeof(GroupedHeaderListBox), new FrameworkPropertyMetadata(20.0));

    public static readonly DependencyProperty IsStayingProperty =
      DependencyProperty.RegisterAttached("IsStaying", typeof(bool), typeof(GroupedHeaderListBox), new FrameworkPropertyMetadata(false));

    /// <summary>
    /// The name check ignores ScrollChanged events from any scroll viewer other than the group
    /// scroll part.
    /// </summary>
    private static void ScrollViewerScrollChanged(Object sender, RoutedEventArgs e)
    {
      var groupedHeaderListBox = e.Source as GroupedHeaderListBox;
      var sv = e.OriginalSource as ScrollViewer;
      if (string.Equals(sv.Name, "PART_GroupItemScrollViewer"))
      {
        groupedHeaderListBox.UpdateGroupItems(sv);
      }
    }

    static GroupedHeaderListBox()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupedHeaderListBox), new FrameworkPropertyMetadata(typeof(GroupedHeaderListBox)));
      // Registered once for the type, so every instance receives ScrollChanged without subscribing
      // itself.
      EventManager.RegisterClassHandler(typeof(GroupedHeaderListBox), ScrollViewer.ScrollChangedEvent, new RoutedEventHandler(ScrollViewerScrollChanged));
    }

    /// <summary>
    /// Items that already are GroupedHeaderListBoxItem serve as their own containers; any other
    /// item gets one from GetContainerForItemOverride.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(Object item)
    {
      return (item is GroupedHeaderListBoxItem);
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
      return new GroupedHeaderListBoxItem();
    }

    private void UpdateGroupItems(ScrollViewer scrollViewer)
    {
      var offset = scrollViewer.VerticalOffset;

      // OnFilter stops at the first GroupItem met while walking down the visual tree from the
      // scroll viewer and leaves it in nextGroupItem.
      VisualTreeHelper.HitTest(scrollViewer, OnFilter, OnResult, new PointHitTestParameters(new Point(0.0, 0.0)));
      // When a different group now sits at the top, the old one is unpinned so that two headers
      // are not shifted at once.
      if ((currentGroupItem != null) && (!Equals(nextGroupItem, currentGroupItem)))
      {
        SetHeaderOffset(currentGroupItem, 0.0);
        SetIsStaying(currentGroupItem, false);
      }
      currentGroupItem = nextGroupItem;
      if (currentGroupItem == null)
      {
        return;
      }

      // point.Y is the group's top relative to the viewport and becomes negative once the group
      // has scrolled above it.
      Point point = currentGroupItem.TranslatePoint(new Point(), scrollViewer);
      // Example: with group height 200, header height 20 and top at -50, the offset is min(180,
      // 50) = 50; at -190 it is min(180, 190) = 180, so the header stops at the group's bottom
      // edge.
      SetHeaderOffset(currentGroupItem, Math.Min(currentGroupItem.ActualHeight - GetHeaderHeight(currentGroupItem), -point.Y));
      SetIsStaying(currentGroupItem, true);
    }

    private HitTestResultBehavior OnResult(HitTestResult result)
    {
      return HitTestResultBehavior.Stop;
    }

    private HitTestFilterBehavior OnFilter(DependencyObject potentialHitTestTarget)
    {
      // Each call overwrites nextGroupItem, so visiting an element that is not a GroupItem sets it
      // to null.
      nextGroupItem = potentialHitTestTarget as GroupItem;
      if (nextGroupItem != null)
      {
        return HitTestFilterBehavior.Stop;
      }
      // Skips this element but keeps descending into its children to look for a GroupItem.
      return HitTestFilterBehavior.ContinueSkipSelf;
    }
	}
}
