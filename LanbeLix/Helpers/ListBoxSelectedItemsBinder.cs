/*
 * Keeps a ListBox's SelectedItems and a bound IList in step in both directions through the
 * attached ListToSync property. Setting that property creates or re-targets a private synchronizer
 * held in a static list, one per ListBox; Unloaded disposes and drops it, and Loaded rebuilds it
 * from the property's current value. The synchronizer copies the list into the selection, mirrors
 * later list notifications into the selection and mirrors user selection changes back into the
 * list. Both directions suspend an optional chart surface while they run, and the static
 * MegaNinjaCombinedSelectionHandlersHolder flag is true while selection is copied to the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BrinoZo;
using SciChart.Charting.Visuals;
using SciChart.Core.Framework;

namespace LanbeLix.Helpers
{
    /// <summary>
    ///   Hack to implement one way binding TOO list
    /// </summary>
    public class ListBoxSelectedItemsBinder : DependencyObject
    {
        /// <summary>
        /// Lookups match by ListBox reference, and the create and Loaded paths both check for an
        /// existing entry, so a ListBox has at most one synchronizer. Entries stay here, keeping
        /// their ListBox reachable, until Unloaded removes them.
        /// </summary>
        private static readonly List<ListBoxAndListSynchronizer> ListBoxAndListSynchronizers = new List<ListBoxAndListSynchronizer>();

        /// <summary>
        /// Binds two-way by default, so a XAML binding needs no Mode. The default empty list does
        /// not raise OnListToSyncChanged, so a ListBox only gets a synchronizer once a value is
        /// actually set.
        /// </summary>
        public static readonly DependencyProperty ListToSyncProperty = DependencyProperty.RegisterAttached(
            "ListToSync", typeof(IList), typeof(ListBoxSelectedItemsBinder),
            new FrameworkPropertyMetadata(new List<object>(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnListToSyncChanged));

        /// <summary>
        /// Optional chart surface whose updates are suspended for the length of each sync pass in
        /// either direction.
        /// </summary>
        public static readonly DependencyProperty SurfaceToSuspendOnSelectionChangeProperty = DependencyProperty.RegisterAttached(
            "SurfaceToSuspendOnSelectionChange", typeof(SciChartSurface), typeof(ListBoxSelectedItemsBinder),
            new PropertyMetadata());

        private static bool _MegaNinjaCombinedSelectionHandlersHolder;
        /// <summary>
        /// Raises the changed event only when the value really changes. It is set to true at the
        /// start of each selection-to-list pass and back to false in that pass's finally block.
        /// </summary>
        public static bool MegaNinjaCombinedSelectionHandlersHolder
        {
            get { return _MegaNinjaCombinedSelectionHandlersHolder; }
            set
            {
                if (_MegaNinjaCombinedSelectionHandlersHolder != value)
                {
                    _MegaNinjaCombinedSelectionHandlersHolder = value;
                    OnMegaNinjaCombinedSelectionHandlersHolderChanged();
                }
            }
        }

        public static event EventHandler MegaNinjaCombinedSelectionHandlersHolderChanged;

        private static void OnMegaNinjaCombinedSelectionHandlersHolderChanged()
        {
            // The delegate is copied to a local before the null check so an unsubscribe between
            // check and call cannot null it; the sender is null because the event is static.
            EventHandler handler = MegaNinjaCombinedSelectionHandlersHolderChanged;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        private static void OnListToSyncChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var listBox = d as ListBox;
            if ( !(d is ListBox ))
            {
                throw new ArgumentException("ListBoxSelectedItemsSyncher is only applyable to Listbox");
            }

            ListBoxAndListSynchronizer synchronizer = ListBoxAndListSynchronizers.FirstOrDefault(syncher => syncher.ListBox == listBox);
            // A ListBox that already has a synchronizer gets only its list swapped. A new
            // synchronizer is created only for a non-null list, and the Unloaded and Loaded
            // handlers are attached here.
            if (synchronizer != null)
            {
                // Re-targeting unhooks the old list and copies the new one into the selection. A
                // null value leaves the synchronizer registered but idle, with SelectionChanged
                // unhooked.
                synchronizer.ListToSync = e.NewValue as IList;
            }
            else
            {
                if (e.NewValue != null)
                {
                    synchronizer = new ListBoxAndListSynchronizer(listBox, e.NewValue as IList);
                    ListBoxAndListSynchronizers.Add(synchronizer);
                    listBox.Unloaded += listBox_Unloaded;
                    // Loaded is removed before being added so creating a synchronizer again for
                    // the same ListBox does not stack Loaded handlers.
                    listBox.Loaded -= listBox_Loaded;
                    listBox.Loaded += listBox_Loaded;
                }
            }
        }

        /// <summary>
        /// Rebuilds a synchronizer after Unloaded removed one, reading the ListBox's current
        /// ListToSync value. It does nothing when the value is null or a synchronizer already
        /// exists, as on the first load after the property was set.
        /// </summary>
        private static void listBox_Loaded( object sender, RoutedEventArgs e )
        {
            var listBox = sender as ListBox;
            if (listBox == null)
            {
                return;
            }
            IList list = GetListToSync(listBox);
            if (list != null && !ListBoxAndListSynchronizers.Any(syncher => syncher.ListBox == listBox))
            {
                ListBoxAndListSynchronizers.Add(new ListBoxAndListSynchronizer(listBox, list));
            }
        }

        /// <summary>
        /// Removing and disposing the entry unhooks both directions; the ListBox keeps its
        /// ListToSync value, which lets a later Loaded rebuild from it.
        /// </summary>
        private static void listBox_Unloaded( object sender, RoutedEventArgs e )
        {
            var listBox = sender as ListBox;
            if (listBox==null)
            {
                return;
            }
            ListBoxAndListSynchronizer synchronizer = ListBoxAndListSynchronizers.FirstOrDefault(syncher => syncher.ListBox == listBox);
            if (synchronizer != null)
            {
                ListBoxAndListSynchronizers.Remove(synchronizer);
                synchronizer.Dispose();
            }
        }

        public static IList GetListToSync( DependencyObject d )
        {
            return (IList)d.GetValue(ListToSyncProperty);
        }

        public static void SetListToSync( DependencyObject d, IList value )
        {
            d.SetValue(ListToSyncProperty, value);
        }

        public static void SetSurfaceToSuspendOnSelectionChange(ListBox element, SciChartSurface value)
        {
            element.SetValue(SurfaceToSuspendOnSelectionChangeProperty, value);
        }

        public static SciChartSurface GetSurfaceToSuspendOnSelectionChange(ListBox element)
        {
            return (SciChartSurface)element.GetValue(SurfaceToSuspendOnSelectionChangeProperty);
        }

        /// <summary>
        /// Owns the link for one ListBox. Selection-to-list runs only while the list is non-null,
        /// and list-to-selection only when the list implements INotifyCollectionChanged.
        /// </summary>
        internal class ListBoxAndListSynchronizer : IDisposable
        {
            private IList _listToSync;

            public ListBoxAndListSynchronizer(ListBox listbox, IList listToSync)
            {
                ListBox = listbox;
                _listToSync = listToSync;
                AttachTheListToSynch();
            }

            public ListBox ListBox { get; private set; }

            public IList ListToSync
            {
                get { return _listToSync; }
                set
                {
                    DetachTheListToSynch();
                    _listToSync = value;
                    AttachTheListToSynch();
                }
            }

            /// <summary>
            /// SelectionChanged is unhooked first so clearing and refilling SelectedItems here is
            /// not echoed back into the list, and so the handler is never attached twice. Example:
            /// list [A, B] while A and C are selected leaves selection A, B.
            /// </summary>
            private void AttachTheListToSynch()
            {
                ListBox.SelectionChanged -= ListBox_SelectionChanged;
                if (_listToSync == null)
                {
                    return;
                }

                var collectionChangedList = _listToSync as INotifyCollectionChanged;
                if (collectionChangedList != null)
                {
                    collectionChangedList.CollectionChanged += collectionChangedList_CollectionChanged;
                }
                ListBox.SelectedItems.Clear();
                foreach (object item in _listToSync)
                {
                    ListBox.SelectedItems.Add(item);
                }
                ListBox.SelectionChanged += ListBox_SelectionChanged;
            }

            private void DetachTheListToSynch()
            {
                var collectionChangedList = _listToSync as INotifyCollectionChanged;
                if (collectionChangedList != null)
                {
                    collectionChangedList.CollectionChanged -= collectionChangedList_CollectionChanged;
                }
            }

            /// <summary>
            /// Mirrors list changes into the selection: new items are selected unless already
            /// selected, old items are deselected, and Reset clears the selection. A Replace of B
            /// with D selects D, then deselects B.
            /// </summary>
            private void collectionChangedList_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
            {
                IUpdateSuspender suspender = null;
                try
                {
                    var chartSurface = GetSurfaceToSuspendOnSelectionChange(ListBox);
                    if (chartSurface != null)
                    {
                        suspender = chartSurface.SuspendUpdates();
                    }

                    if (e.NewItems != null)
                    {
                        foreach (object item in e.NewItems)
                        {
                            if (!ListBox.SelectedItems.Contains(item))
                            {
                                ListBox.SelectedItems.Add(item);
                            }
                        }
                    }
                    if (e.OldItems != null)
                    {
                        foreach (object item in e.OldItems)
                        {
                            ListBox.SelectedItems.Remove(item);
                        }
                    }
                    // Reset carries no item lists, so the selection is emptied rather than rebuilt
                    // from the list's current contents.
                    if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        ListBox.SelectedItems.Clear();
                    }
                }
                finally
                {
                    // Disposing in finally lets the surface resume updating even if changing the
                    // selection throws.
                    if (suspender != null)
                    {
                        suspender.Dispose();
                    }
                }
            }

            private void ListBox_SelectionChanged( object sender, SelectionChangedEventArgs e )
            {
                // Selection changes raised while the DataContext is the disconnected placeholder,
                // as for a removed item container, are not copied into the list.
                if (ListBox.DataContext == BindingOperations.DisconnectedSource)
                    return;

                IUpdateSuspender suspender = null;
                try
                {
                    var chartSurface = GetSurfaceToSuspendOnSelectionChange(ListBox);
                    if (chartSurface != null)
                    {
                        suspender = chartSurface.SuspendUpdates();
                    }

                    MegaNinjaCombinedSelectionHandlersHolder = true;
                    if (_listToSync != null)
                    {
                        // Added items are deduplicated and filtered against the list, so
                        // selections echoed from collectionChangedList_CollectionChanged are not
                        // added twice. Example: list [A] with AddedItems [A, B, B] adds only B.
                        var items = e.AddedItems.Cast<object>().Distinct().Where(item=>!_listToSync.Contains(item));
                        // An IRangeList receives the batch in one Add and one Remove call; any
                        // other IList is updated item by item.
                        var rangeList = _listToSync as IRangeList;
                        if (rangeList!=null)
                        {
                            rangeList.Add(items);
                            rangeList.Remove(e.RemovedItems);
                        }
                        else
                        {
                            foreach (object item in items)
                            {
                                _listToSync.Add(item);
                            }
                            foreach (object item in e.RemovedItems)
                            {
                                _listToSync.Remove(item);
                            }
                        }
                        
                    }
                }
                finally
                {
                    if (suspender != null)
                    {
                        suspender.Dispose();
                    }
                    // Cleared in finally so the flag cannot stay true after an exception.
                    MegaNinjaCombinedSelectionHandlersHolder = false;
                }
            }

            /// <summary>
            /// Nulling ListBox at the end makes a second Dispose call return early.
            /// </summary>
            public void Dispose()
            {
                if (ListBox == null)
                {
                    return;
                }
                ListBox.SelectionChanged -= ListBox_SelectionChanged;
                DetachTheListToSynch();
                ListBox = null;
            }
        }
    }
}
