/*
 * Two-way binds a DataGrid's SelectedItems to any IList through the attached ListToSync property.
 * One synchronizer per grid is kept in a static list. It copies the list into the grid selection
 * on attach, mirrors list change notifications into the grid, and writes the additions and
 * removals from grid SelectionChanged back into the list. Grids are tracked only while loaded:
 * Unloaded disposes and drops their synchronizer, and Loaded creates a new one from the current
 * property value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrinoZo;

namespace LanbeLix.Grid
{
   public class DataGridSelectedItemsBinder : DependencyObject
   {
      /// <summary>
      /// Static and shared by all grids; an entry stays until its grid raises Unloaded.
      /// </summary>
      private static readonly List<DataGridSelectedItemsAndListSynchronizer> _synchronizers = new List<DataGridSelectedItemsAndListSynchronizer>();
      /// <summary>
      /// Binds two-way by default, so a plain binding to a view model list both supplies the list
      /// and receives a replaced one. The default list is one instance shared by every grid that
      /// has no value set.
      /// </summary>
      public static readonly DependencyProperty ListToSyncProperty = DependencyProperty.RegisterAttached("ListToSync", typeof(IList), typeof(DataGridSelectedItemsBinder), new FrameworkPropertyMetadata(new List<object>(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnListToSyncChanged));

      private static void OnListToSyncChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var listBox = d as DataGrid;
         // Throws for any element other than a DataGrid.
         if (!(d is DataGrid)) throw new ArgumentException("ListBoxSelectedItemsSyncher is only applyable to Listbox");
         // When the grid already has a synchronizer, only its list is swapped. Otherwise one is
         // created and the Loaded and Unloaded handlers are attached, each removed first so
         // repeated calls never attach them twice.
         var synchronizer = _synchronizers.FirstOrDefault(syncher => syncher.DataGrid == listBox);
         if (synchronizer != null)
         {
            synchronizer.ListToSync = e.NewValue as IList;
         }
         else
         {
            synchronizer = new DataGridSelectedItemsAndListSynchronizer(listBox, e.NewValue as IList);
            _synchronizers.Add(synchronizer);
            listBox.Unloaded -= DataGridOnUnloaded;
            listBox.Unloaded += DataGridOnUnloaded;
            listBox.Loaded -= DataGridOnLoaded;
            listBox.Loaded += DataGridOnLoaded;
         }
      }

      private static void DataGridOnLoaded(object sender, RoutedEventArgs e)
      {
         var dataGrid = sender as DataGrid;
         // Recreates a synchronizer after an unload, reading the current ListToSync value. It
         // returns if the grid is already tracked, as on the first load right after the property
         // was set.
         if (dataGrid == null || _synchronizers.Any(syncher => syncher.DataGrid == dataGrid)) return;
         _synchronizers.Add(new DataGridSelectedItemsAndListSynchronizer(dataGrid, GetListToSync(dataGrid)));
      }

      private static void DataGridOnUnloaded(object sender, RoutedEventArgs e)
      {
         var dataGrid = sender as DataGrid;
         var synchronizer = _synchronizers.FirstOrDefault(syncher => syncher.DataGrid == dataGrid);
         // Disposing unsubscribes from both the grid and the list, so neither keeps updating the
         // other.
         if (synchronizer != null)
         {
            _synchronizers.Remove(synchronizer);
            synchronizer.Dispose();
         }
      }

      public static IList GetListToSync(DependencyObject d)
      {
         return (IList)d.GetValue(ListToSyncProperty);
      }

      public static void SetListToSync(DependencyObject d, IList value)
      {
         d.SetValue(ListToSyncProperty, value);
      }

      #region Helper classes

      /// <summary>
      /// Holds the two subscriptions for one grid; ListToSync can be swapped while the grid stays
      /// attached.
      /// </summary>
      private class DataGridSelectedItemsAndListSynchronizer : IDisposable
      {
         private DataGrid _dataGrid;
         private IList _listToSync;

         public DataGridSelectedItemsAndListSynchronizer(DataGrid dataGrid, IList listToSync)
         {
            _dataGrid = dataGrid;
            _listToSync = listToSync;
            AttachTheListToSync();
         }

         public DataGrid DataGrid { get { return _dataGrid; } }

         public IList ListToSync
         {
            get { return _listToSync; }
            set
            {
               // Detaches from the old list before attaching, so a replaced list stops driving the
               // grid.
               DetachTheListToSync();
               _listToSync = value;
               AttachTheListToSync();
            }
         }

         /// <summary>
         /// Changing the grid selection here raises SelectionChanged and comes back through
         /// DataGridOnSelectionChanged, which skips items the list already contains.
         /// </summary>
         private void ListToSyncOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
         {
            if (e.NewItems != null)
            {
               foreach (var item in e.NewItems)
                  _dataGrid.SelectedItems.Add(item);
            }

            if (e.OldItems != null)
            {
               foreach (var item in e.OldItems)
                  _dataGrid.SelectedItems.Remove(item);
            }

            // A Reset carries no item lists, so the whole grid selection is cleared.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
               _dataGrid.SelectedItems.Clear();
            }
         }

         private void DataGridOnSelectionChanged(object sender, SelectionChangedEventArgs e)
         {
            if (_listToSync != null)
            {
               // Distinct and the Contains filter keep the list free of duplicates when the grid
               // reports items it already holds, such as echoes of ListToSyncOnCollectionChanged.
               // The filter is evaluated lazily, while the items are added.
               var itemsToAdd = e.AddedItems.Cast<object>().Distinct().Where(item => !_listToSync.Contains(item));
               var rangeList = _listToSync as IRangeList;
               if (rangeList != null)
               {
                  // An IRangeList receives the additions and the removals each as one call, rather
                  // than one call per item.
                  rangeList.Add(itemsToAdd);
                  rangeList.Remove(e.RemovedItems);
               }
               else
               {
                  foreach (var item in itemsToAdd)
                     _listToSync.Add(item);
                  foreach (var item in e.RemovedItems)
                     _listToSync.Remove(item);
               }
            }
         }

         public void Dispose()
         {
            // After the first call the grid reference is null, so later calls return at once.
            if (_dataGrid == null) return;
            _dataGrid.SelectionChanged  -=DataGridOnSelectionChanged;
            DetachTheListToSync();
            _dataGrid = null;
         }

         private void AttachTheListToSync()
         {
            // SelectionChanged is detached while the grid selection is replaced with the list
            // contents, so clearing and refilling the selection does not write back into the list.
            _dataGrid.SelectionChanged -= DataGridOnSelectionChanged;
            if (_listToSync != null)
            {
               var syncWithNotification = _listToSync as INotifyCollectionChanged;
               if (syncWithNotification != null)
                  syncWithNotification.CollectionChanged += ListToSyncOnCollectionChanged;

               _dataGrid.SelectedItems.Clear();
               foreach (var item in _listToSync)
               {
                  _dataGrid.SelectedItems.Add(item);
               }
               // Reattached only when a list is present; with a null list the grid selection is
               // left as it is and mirrored nowhere.
               _dataGrid.SelectionChanged += DataGridOnSelectionChanged;
            }
         }

         private void DetachTheListToSync()
         {
            var syncWithNotification = _listToSync as INotifyCollectionChanged;
            if (syncWithNotification != null)
               syncWithNotification.CollectionChanged -= ListToSyncOnCollectionChanged;
         }
      }
      #endregion
   }
}
