/*
 * Attached behaviour that scrolls a ListBox to items added to its items source. Turning
 * ScrollToNewItem on hooks Loaded, Unloaded and changes of ItemsSource. Each of these replaces the
 * list box's ItemsMonitoring, which listens to CollectionChanged when the source supports it. A
 * static dictionary keyed by ListBox keeps one active monitor per list box. That lets the monitor
 * be disposed before a replacement is made, or when the list box unloads or the behaviour is
 * turned off.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace LanbeLix.Behaviors
{
    // http://stackoverflow.com/questions/1469405/wpf-listbox-scroll-automatically-to-the-end
    public static class ListBoxBehavior
    {
        /// <summary>
        /// Listens for its lifetime to the ItemsSource captured at construction; a source without
        /// collection-change notification is left unmonitored, and Dispose then does nothing.
        /// </summary>
        private class ItemsMonitoring: IDisposable
        {
            private readonly ListBox _listBox;
            private readonly INotifyCollectionChanged _itemsChanged;

            public ItemsMonitoring(ListBox listBox)
            {
                _listBox = listBox;
                _itemsChanged = listBox.ItemsSource as INotifyCollectionChanged;
                if (_itemsChanged != null)
                {
                    _itemsChanged.CollectionChanged += ItemsChangedCollectionChanged;
                }
            }

            private void ItemsChangedCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // Only the first new item is scrolled to; when several are added in one
                    // notification, just that one is brought into view, and other actions are
                    // ignored.
                    _listBox.ScrollIntoView(e.NewItems[0]);
                }
            }

            public void Dispose()
            {
                if (_itemsChanged != null)
                {
                    _itemsChanged.CollectionChanged -= ItemsChangedCollectionChanged;
                }
            }
        }

        /// <summary>
        /// Keeps each registered list box referenced until it unloads or the behaviour is turned
        /// off.
        /// </summary>
        private static readonly Dictionary<ListBox, ItemsMonitoring> ListBoxMonitoringHelpersDictionary 
            = new Dictionary<ListBox, ItemsMonitoring>();

        public static readonly DependencyProperty ScrollToNewItemProperty =
            DependencyProperty.RegisterAttached("ScrollToNewItem",
                                                typeof(bool),
                                                typeof(ListBoxBehavior),
                                               new UIPropertyMetadata(false, OnScrollToNewItemChanged));
        public static bool GetScrollToNewItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(ScrollToNewItemProperty);
        }

        public static void SetScrollToNewItem(DependencyObject obj, bool value)
        {
            obj.SetValue(ScrollToNewItemProperty, value);
        }

        /// <summary>
        /// Throws for any element other than a ListBox, before the value is even looked at.
        /// </summary>
        public static void OnScrollToNewItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ListBox listBox = d as ListBox;
            if (listBox == null)
            {
                throw new ArgumentException("ScrollToNewItem attached property can only be attached on a ListBox");
            }

            if (e.NewValue == e.OldValue)
            {
                return;
            }

            if ((bool) e.NewValue)
            {
                RegisterListBox(listBox);
            }
            else
            {
                UnregisterListBox(listBox);
            }
        }

        private static void ListBox_ItemsSourceChanged(object sender, EventArgs e)
        {
            UpdateListBoxItemsMonitoring((ListBox) sender);
        }

        private static void ListBox_Unloaded(object sender, RoutedEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            StopListBoxItemsMonitoring(listBox);
            // Loaded and Unloaded stay attached, so a list box that is loaded again resumes
            // monitoring through ListBox_Loaded.
            TypeDescriptor.GetProperties(listBox)["ItemsSource"].RemoveValueChanged(listBox, ListBox_ItemsSourceChanged);
        }

        private static void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            ListBox listBox = (ListBox) sender;
            PropertyDescriptor itemsSourceProperty = TypeDescriptor.GetProperties(listBox)["ItemsSource"];
            // Removing before adding keeps the hook single, since registration has already added
            // it and every reload would add it again.
            itemsSourceProperty.RemoveValueChanged(listBox, ListBox_ItemsSourceChanged);
            itemsSourceProperty.AddValueChanged(listBox, ListBox_ItemsSourceChanged);
            UpdateListBoxItemsMonitoring(listBox);
        }

        private static void RegisterListBox(ListBox listBox)
        {
            listBox.Loaded += ListBox_Loaded;
            listBox.Unloaded += ListBox_Unloaded;
            // ItemsSource changes are observed from outside the control through its property
            // descriptor.
            TypeDescriptor.GetProperties(listBox)["ItemsSource"].AddValueChanged(listBox, ListBox_ItemsSourceChanged);

            UpdateListBoxItemsMonitoring(listBox);
        }

        private static void UnregisterListBox(ListBox listBox)
        {
            listBox.Loaded -= ListBox_Loaded;
            listBox.Unloaded -= ListBox_Unloaded;
            StopListBoxItemsMonitoring(listBox);
            TypeDescriptor.GetProperties(listBox)["ItemsSource"].RemoveValueChanged(listBox, ListBox_ItemsSourceChanged);
        }

        private static void UpdateListBoxItemsMonitoring(ListBox listBox)
        {
            StopListBoxItemsMonitoring(listBox);
            // The monitor reads ItemsSource when constructed, so replacing it here picks up a new
            // source.
            ListBoxMonitoringHelpersDictionary[listBox] = new ItemsMonitoring(listBox);
        }

        private static void StopListBoxItemsMonitoring(ListBox listBox)
        {
            // Does nothing for a list box without a monitor, so calling it twice has no further
            // effect.
            if (ListBoxMonitoringHelpersDictionary.ContainsKey(listBox))
            {
                ListBoxMonitoringHelpersDictionary[listBox].Dispose();
                ListBoxMonitoringHelpersDictionary.Remove(listBox);
            }
        }
    }
}
