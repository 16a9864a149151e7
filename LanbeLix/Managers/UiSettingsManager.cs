/*
 * Attached properties that mirror a grid's sort order and an element's scroll offsets into
 * bindable values, and restore them onto the control when a value is assigned. Assigning a sort
 * list to an ItemsControl copies it into Items.SortDescriptions. Later sorts by the user on a
 * DataGrid, or ExternSortingChanged on a CustomDataGrid, push the new order back into that same
 * collection through UpdateSortDescriptionsList. Assigning a scroll position hooks the routed
 * ScrollChanged event on the element and scrolls its own or first nested ScrollViewer to the
 * value. Each later scroll writes the new offset back into the property, so a bound value keeps
 * the current position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BrinoZo.Collections;
using LanbeLix.Grid;

namespace LanbeLix.Managers
{
  public static class UiSettingsManager
  {
    /// <summary>
    /// Holds the caller's collection instance. User sorting changes its contents rather than
    /// assigning a new instance, so a binding keeps the same collection object.
    /// </summary>
    public static readonly DependencyProperty SortDescriptionsListProperty = DependencyProperty.RegisterAttached("SortDescriptionsList", typeof(ICollection<SortDescription>), typeof(UiSettingsManager), new UIPropertyMetadata(null, SortDescriptionsListChanged));

    public static void SetSortDescriptionsList(DependencyObject element, ICollection<SortDescription> value)
    {
      element.SetValue(SortDescriptionsListProperty, value);
    }

    public static ICollection<SortDescription> GetSortDescriptionsList(DependencyObject element)
    {
      return (ICollection<SortDescription>)element.GetValue(SortDescriptionsListProperty);
    }

    /// <summary>
    /// Changes the contents of the collection already attached to the element through
    /// CollectionsHelper.SynchronizeCollection. No SetValue happens, so SortDescriptionsListChanged
    /// does not run again.
    /// </summary>
    public static void UpdateSortDescriptionsList(DependencyObject element, ICollection<SortDescription> value)
    {
      CollectionsHelper.SynchronizeCollection((ICollection<SortDescription>)element.GetValue(SortDescriptionsListProperty), value);
    }

    /// <summary>
    /// Runs when a different collection instance is assigned. It removes the old handler before
    /// adding the new one so a grid never holds two subscriptions, then seeds the control's sort
    /// from the new list. A null new value only unsubscribes.
    /// </summary>
    private static void SortDescriptionsListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var dataGrid = d as DataGrid;

      if (dataGrid != null)
      {
        if (e.OldValue != null)
        {
          dataGrid.Sorting -= dataGrid_Sorting;
        }

        if (e.NewValue != null)
        {
          dataGrid.Sorting += dataGrid_Sorting;
        }
      }

      var customDataGrid = d as CustomDataGrid;
      if(customDataGrid != null)
      {
        if (e.OldValue != null)
        {
          customDataGrid.ExternSortingChanged -= customDataGrid_ExternSortingChanged;
        }

        if (e.NewValue != null)
        {
          customDataGrid.ExternSortingChanged += customDataGrid_ExternSortingChanged;
        }
      }

      var itemsControl = d as ItemsControl;

      // The guard expects a fresh view: if the items already carry any sort description, assigning
      // a list throws instead of merging.
      if (e.NewValue != null && itemsControl != null)
      {
        if (itemsControl.Items.SortDescriptions.Count > 0)
        {
          throw new Exception("View was not destroyed!");
        }

        foreach (var collection in (ICollection<SortDescription>)e.NewValue)
        {
          itemsControl.Items.SortDescriptions.Add(collection);
        }
      }
    }

    private static void customDataGrid_ExternSortingChanged(object sender, EventArgs e)
    {
      // Reports the control's current sort descriptions after an external change, so the stored
      // list also follows sorts that did not come from a column header.
      UpdateSortDescriptionsList(sender as DependencyObject, new Collection<SortDescription>(((ItemsControl)sender).Items.SortDescriptions));
    }

    /// <summary>
    /// Sorting fires before the grid applies the new sort, so the direction here is derived from
    /// the column's current state.
    /// </summary>
    private static void dataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
      // Example: an unsorted column gives Ascending, an Ascending column gives Descending, and a
      // Descending one gives Ascending again.
      ListSortDirection sortDirection = !e.Column.SortDirection.HasValue ? ListSortDirection.Ascending : InvertSortDirection(e.Column.SortDirection);

      // Only the clicked column is stored, so the list holds one entry even when other columns
      // were sorted before.
      ICollection<SortDescription> sortDescriptions = new Collection<SortDescription>() {new SortDescription(e.Column.SortMemberPath, sortDirection)};

      UpdateSortDescriptionsList(sender as DependencyObject, sortDescriptions);
    }

    public static readonly DependencyProperty ElementVerticalScrollbarPositionProperty = DependencyProperty.RegisterAttached("ElementVerticalScrollbarPosition", typeof(double?), typeof(UiSettingsManager), new UIPropertyMetadata(null, ElementVerticalScrollbarPositionChanged));

	  public static void SetElementVerticalScrollbarPosition(DependencyObject element, double? value)
    {
      element.SetValue(ElementVerticalScrollbarPositionProperty, value);
    }

    public static double? GetElementVerticalScrollbarPosition(DependencyObject element)
    {
      return (double?)element.GetValue(ElementVerticalScrollbarPositionProperty);
    }

    /// <summary>
    /// Swaps the ScrollChanged subscription for the new value, then applies the offset. The target
    /// is the element itself when it is a ScrollViewer, otherwise the first ScrollViewer in its
    /// visual tree. A null value only unsubscribes, and the cast throws if the property sits on a
    /// non-FrameworkElement.
    /// </summary>
    private static void ElementVerticalScrollbarPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var frameworkElement = (FrameworkElement)d;

      UpdateScrollingEventHandler(frameworkElement, e);

      if (e.NewValue != null)
      {
        var scrollViewer = (frameworkElement as ScrollViewer) ?? GetChild<ScrollViewer>(frameworkElement);

        if (scrollViewer != null)
        {
          // Invoke at ContextIdle priority waits while higher-priority dispatcher work such as
          // layout runs first, so the viewer has its extent before the offset is applied.
          Dispatcher.CurrentDispatcher.Invoke(() => scrollViewer.ScrollToVerticalOffset((double) e.NewValue), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
      }
    }

    public static readonly DependencyProperty ElementHorizontalScrollBarPositionProperty = DependencyProperty.RegisterAttached("ElementHorizontalScrollBarPosition", typeof(double?), typeof(UiSettingsManager), new PropertyMetadata(null, ElementHorizontalScrollBarPositionChanged));

	  public static void SetElementHorizontalScrollBarPosition(DependencyObject element, double? value)
    {
      element.SetValue(ElementHorizontalScrollBarPositionProperty, value);
    }

    public static double? GetElementHorizontalScrollBarPosition(DependencyObject element)
    {
      return (double?)element.GetValue(ElementHorizontalScrollBarPositionProperty);
    }

    /// <summary>
    /// Same flow as the vertical callback, applied to the horizontal offset.
    /// </summary>
    private static void ElementHorizontalScrollBarPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var frameworkElement = (FrameworkElement)d;

      UpdateScrollingEventHandler(frameworkElement, e);

      if (e.NewValue != null)
      {
        var scrollViewer = (frameworkElement as ScrollViewer) ?? GetChild<ScrollViewer>(frameworkElement);

        if (scrollViewer != null)
        {
          Dispatcher.CurrentDispatcher.Invoke(() => scrollViewer.ScrollToHorizontalOffset((double)e.NewValue), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
      }
    }

    /// <summary>
    /// Both scroll properties share this unregister-then-register path on the same element.
    /// </summary>
    private static void UpdateScrollingEventHandler(FrameworkElement frameworkElement, DependencyPropertyChangedEventArgs e)
    {

      if (frameworkElement != null)
      {
        if (e.OldValue != null)
        {
          UnregisterScrollEvent(frameworkElement);
        }

        if (e.NewValue != null)
        {
          RegisterScrollEvent(frameworkElement);
        }
      }
    }

    /// <summary>
    /// ScrollChanged is routed, so this runs on the element holding the attached property for
    /// scrolling in any nested ScrollViewer, and only the axis that moved is written back. Writing
    /// the property re-enters its changed callback, which re-registers this handler and schedules a
    /// scroll to the offset just read.
    /// </summary>
    private static void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      var frameworkElement = (FrameworkElement)sender;

      var scrollViewer = (frameworkElement as ScrollViewer) ?? GetChild<ScrollViewer>(frameworkElement);

      if (e.HorizontalChange != 0)
      {
        SetElementHorizontalScrollBarPosition(frameworkElement, scrollViewer.HorizontalOffset);
      }

      if (e.VerticalChange != 0)
      {
        SetElementVerticalScrollbarPosition(frameworkElement, scrollViewer.VerticalOffset);
      }
    }

    private static void RegisterScrollEvent(IInputElement frameworkElement)
    {
      frameworkElement.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ScrollViewer_ScrollChanged));
    }

    private static void UnregisterScrollEvent(IInputElement frameworkElement)
    {
      // RemoveHandler compares delegates by method and target, so this new delegate instance still
      // removes the one added in RegisterScrollEvent.
      frameworkElement.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ScrollViewer_ScrollChanged));
    }

    /// <summary>
    /// Null and Descending both map to Ascending.
    /// </summary>
    private static ListSortDirection InvertSortDirection(ListSortDirection? oldSortDirection)
    {
      return oldSortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
    }

    /// <summary>
    /// Depth-first search: each child is tested, then its subtree, before the next sibling. The
    /// first match is returned, or null when none exists.
    /// </summary>
    private static T GetChild<T>(DependencyObject parent) where T : Visual
    {
      T child = null;

      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
      {
        var v = (Visual)VisualTreeHelper.GetChild(parent, i);

        child = v as T;

        if (child == null)
        {
          child = GetChild<T>(v);
        }

        if (child != null)
        {
          break;
        }
      }

      return child;
    }
  }
}
