/*
 * Lets a DataGrid toggle the sort of one marked column by command. Assigning the command to a grid
 * through the attached ToggleSortingOnColumnCommand property sets its DataGrid. The command then
 * watches the grid's columns and records a column marked with ColumnToToggleSorting in the grid's
 * ColumnForSortingCommand property. Execute clears the sort state on every unmarked column, then
 * sorts the first marked column through the grid's item view, flipping ascending to descending and
 * anything else to ascending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrinoZo;

namespace LanbeLix.Grid
{
   public class ToggleColumnSortingCommand: ICommand
   {
      #region Dependecy properties
      /// <summary>
      /// Set on the DataGrid by OnNewColumn to a column marked with ColumnToToggleSorting, and
      /// cleared when the command leaves that grid.
      /// </summary>
      public static readonly DependencyProperty ColumnForSortingCommandProperty =
         DependencyProperty.RegisterAttached("ColumnForSortingCommand", typeof(DataGridColumn), typeof(ToggleColumnSortingCommand), new PropertyMetadata(null)
         );

      /// <summary>
      /// Set to true on a column to mark it as the one this command sorts.
      /// </summary>
      public static readonly DependencyProperty ColumnToToggleSortingProperty =
         DependencyProperty.RegisterAttached("ColumnToToggleSorting", typeof(bool), typeof(ToggleColumnSortingCommand), new PropertyMetadata(false));

      public static readonly DependencyProperty ToggleSortingOnColumnCommandProperty =
         DependencyProperty.RegisterAttached("ToggleSortingOnColumnCommand", typeof(ToggleColumnSortingCommand), typeof(ToggleColumnSortingCommand), new PropertyMetadata(null, ToggleSortingOnColumnCommandChanged));

      public static void SetColumnForSortingCommand(DependencyObject element, DataGridColumn value)
      {
         element.SetValue(ColumnForSortingCommandProperty, value);
      }

      public static DataGridColumn GetColumnForSortingCommand(DependencyObject element)
      {
         return (DataGridColumn)element.GetValue(ColumnForSortingCommandProperty);
      }

      public static void SetColumnToToggleSorting(DataGridColumn element, bool value)
      {
         element.SetValue(ColumnToToggleSortingProperty, value);
      }

      public static bool GetColumnToToggleSorting(DataGridColumn element)
      {
         return (bool)element.GetValue(ColumnToToggleSortingProperty);
      }

      public static void SetToggleSortingOnColumnCommand(DataGrid element, ToggleColumnSortingCommand value)
      {
         element.SetValue(ToggleSortingOnColumnCommandProperty, value);
      }

      public static ToggleColumnSortingCommand GetToggleSortingOnColumnCommand(DataGrid element)
      {
         return (ToggleColumnSortingCommand)element.GetValue(ToggleSortingOnColumnCommandProperty);
      }

      /// <summary>
      /// The command previously on the grid is detached before the new one is attached; any element
      /// that is not a DataGrid is ignored.
      /// </summary>
      private static void ToggleSortingOnColumnCommandChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
      {
         var dataGrid = dependencyObject as DataGrid;
         if (dataGrid == null) return;
         var oldValue = dependencyPropertyChangedEventArgs.OldValue as ToggleColumnSortingCommand;
         if (oldValue!=null) oldValue.DataGrid = null;
         var newValue = dependencyPropertyChangedEventArgs.NewValue as ToggleColumnSortingCommand;
         if (newValue != null) newValue.DataGrid = dataGrid;
      }

      #endregion

      #region Implementation of ICommand

      /// <summary>
      /// Always enabled; whether a sort happens is decided in Execute.
      /// </summary>
      public bool CanExecute(object parameter)
      {
         return true;
      }

      /// <summary>
      /// Needs DataGrid to be set through the attached property first.
      /// </summary>
      public void Execute(object parameter)
      {
         var trSchemacheckInformation = LanbeLixModule.Resolve<TraceSource>();
         trSchemacheckInformation.TraceData(TraceEventType.Information, 2000,
            "Executing command ToggleColumnSortingCommand");

         // With several marked columns, only the first is sorted.
         var columnToSort = DataGrid.Columns.FirstOrDefault(GetColumnToToggleSorting);

         foreach (var column in DataGrid.Columns)
         {
            // Marked columns keep their SortDirection, which PerformSort reads to decide the next
            // direction.
            if(!GetColumnToToggleSorting(column))
               column.SortDirection = null;
         }

         // With no marked column, Execute only clears the other columns' sort state.
         if (columnToSort != null)
            PerformSort(DataGrid, columnToSort);
      }
      public event EventHandler CanExecuteChanged;
      protected virtual void OnCanExecuteChanged()
      {
         var handler = CanExecuteChanged;
         if (handler != null) handler(this, EventArgs.Empty);
      }
      #endregion


      private NotifyCollectionChangedHelper<DataGridColumn> _columnsCollectionChangedHelper;
      private DataGrid _dataGrid;

      public event EventHandler DataGridChanged;

      public DataGrid DataGrid
      {
         get { return _dataGrid; }
         set
         {
            // Only a different grid triggers resubscription and DataGridChanged.
            if (_dataGrid != value)
            {
               if (DataGrid != null)
               {
                  // The old grid's column watcher is disposed and its recorded column cleared
                  // before switching.
                  _columnsCollectionChangedHelper.Dispose();
                  SetColumnForSortingCommand(DataGrid, null);
               }
               _dataGrid = value;
               if (DataGrid != null)
               {
                  _columnsCollectionChangedHelper = NotifyCollectionChangedHelper<DataGridColumn>.Create(DataGrid.Columns,
                     OnNewColumn);
                  // Existing columns are checked as well as the ones the helper reports, so a
                  // marked column present at attach time is recorded.
                  DataGrid.Columns.ForEach(OnNewColumn);
               }
               OnDataGridChanged();
            }
         }
      }

      /// <summary>
      /// When several marked columns are seen, the last one processed is the value that stays
      /// recorded.
      /// </summary>
      private void OnNewColumn(DataGridColumn newColumn)
      {
         if (GetColumnToToggleSorting(newColumn))
         {
            SetColumnForSortingCommand(DataGrid, newColumn);
         }
      }

      protected virtual void OnDataGridChanged()
      {
         var handler = DataGridChanged;
         if (handler != null) handler(this, EventArgs.Empty);
      }

      #region Helper functions

      /// <summary>
      /// Flips the column's direction: Ascending becomes Descending, and null or Descending becomes
      /// Ascending. Repeated calls therefore go null, then Ascending, then Descending, then
      /// Ascending again.
      /// </summary>
      private static void PerformSort(DataGrid dataGrid, DataGridColumn column)
      {
         // default sort direction ascending
         ListSortDirection sortDirection = ListSortDirection.Ascending;

         // if sort direction ascending, set it to descending
         if (column.SortDirection == ListSortDirection.Ascending)
            sortDirection = ListSortDirection.Descending;

         // get the sort property name
         var sortPropertyName = column.SortMemberPath;

         // exit if invalid sort property name
         if (string.IsNullOrEmpty(sortPropertyName)) return;

         // commit any edit
         CommitEdit(dataGrid);

         // DeferRefresh holds the view refresh until the block ends, so clearing and adding the
         // sort description cause one re-sort rather than two.
         using (dataGrid.Items.DeferRefresh())
         {
            // clear current sort descriptions
            dataGrid.Items.SortDescriptions.Clear();

            // add the new sort description
            var sortDescription = new SortDescription(sortPropertyName, sortDirection);
            dataGrid.Items.SortDescriptions.Add(sortDescription);
            // The exact type is compared, so a class derived from CustomDataGrid is not passed the
            // sort through ExternSorted.
            if (dataGrid.GetType() == typeof (CustomDataGrid))
            {
               var cdataGrid = (CustomDataGrid) dataGrid;
               // ExternSorted gets a list holding only the new description, matching the single
               // sort just applied.
               var sortingList = new List<SortDescription>() {sortDescription};
               cdataGrid.ExternSorted(sortingList);
            }
         }
         // apply to sort descriptions to column
         column.SortDirection = sortDirection;
      }

      /// <summary>
      /// Commits any pending edit on any common interface
      /// </summary>
      /// <param name="dataGrid"></param>
      private static void CommitEdit(DataGrid dataGrid)
      {
         // The grid's own cell or row edit is committed first, then anything still open in the
         // item collection view.
         dataGrid.CommitEdit();

         // ItemCollection implements IEditableCollectionView, so the grid's items serve directly
         // as that view.
         IEditableCollectionView editableCollectionView = dataGrid.Items;
         if (editableCollectionView != null)
         {
            // A pending edit of an existing item and a pending new row each have their own flag
            // and are committed separately.
            if (editableCollectionView.IsEditingItem)
            {
               editableCollectionView.CommitEdit();
            }

            if (editableCollectionView.IsAddingNew)
            {
               editableCollectionView.CommitNew();
            }
         }
      }

      #endregion
   }
}
