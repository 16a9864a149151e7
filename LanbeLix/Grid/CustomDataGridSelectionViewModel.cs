/*
 * Keeps three views of one capillary selection in step: a list of zero-based indexes that can be
 * passed in from outside, the SelectedItems view models, and the selected grid cells, whose
 * capillaries count as selected too. Changes to the index list are pushed into SelectedItems and
 * the cells. Changes to SelectedItems and the cells are folded back into the index list by
 * UpdateSelectedCapilaries. Two flags stop these handlers from feeding each other, and each path
 * also sets the capillaries' IsSelected. An index is read both as a position in the capillary list
 * and as CapillaryPosition minus one, so list index i must hold position i + 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using BrinoZo;

namespace LanbeLix.Grid
{
   public class CustomDataGridSelectionViewModel: ObservableObject, IDisposable
   {
      private readonly IReadOnlyList<IDataGridCapillaryViewModel> _capillaries;
      private readonly NoResetObservableCollection<int> _selectedCapillaries;
      private readonly NotifyCollectionChangedHelper<NTDataGridCellInfo> _cellCollectionChangedHelper;
      /// <summary>
      /// True while UpdateSelectedCapilaries writes into the index list, so
      /// SynchronizeSelectedItems ignores the change notifications that this write raises.
      /// </summary>
      private bool _internAnnotationCapillariesSelection;
      /// <summary>
      /// True while a change to the index list is being applied, so UpdateSelectedCapilaries skips
      /// the recompute that the resulting SelectedItems and cell changes would otherwise start.
      /// </summary>
      private bool _externAnnotationCapillariesSelection;

      public CustomDataGridSelectionViewModel(IReadOnlyList<IDataGridCapillaryViewModel> capillaries) :
         this(capillaries, new NoResetObservableCollection<int>())
      {
      }

      /// <summary>
      /// The given index list is subscribed to here and its current contents become the initial
      /// SelectedItems; Dispose detaches from it again.
      /// </summary>
      public CustomDataGridSelectionViewModel(IReadOnlyList<IDataGridCapillaryViewModel> capillaries, NoResetObservableCollection<int> selectedCapillaries)
      {
         _capillaries = capillaries;
         _selectedCapillaries = selectedCapillaries;
         _selectedCapillaries.CollectionChanged += SelectedCapillariesCollectionChanged;

         SelectedDataGridCellInfos = new RangeObservableCollection<NTDataGridCellInfo>();
         _cellCollectionChangedHelper = NotifyCollectionChangedHelper<NTDataGridCellInfo>.Create(SelectedDataGridCellInfos, OnNewSelectedCells,
            OnRemovedSelectedCells);

         SelectedItems = new NoResetObservableCollection<IDataGridCapillaryViewModel>();
         SelectedItems.CollectionChanged += SelectedItemsCollectionChanged;

         // Runs after SelectedItems is subscribed, so each preselected capillary also gets
         // IsSelected set to true by SelectedItemsCollectionChanged.
         InitializeSelectedItems();
      }

      public RangeObservableCollection<NTDataGridCellInfo> SelectedDataGridCellInfos { get; private set; }
      public ObservableCollection<IDataGridCapillaryViewModel> SelectedItems { get; private set; }

      private void InitializeSelectedItems()
      {
         foreach (var capillaryIndex in _selectedCapillaries)
         {
            SelectedItems.Add(_capillaries.ElementAt(capillaryIndex));
         }
      }

      /// <summary>
      /// An addition only marks the capillary selected. A removal triggers a full recompute, which
      /// keeps the index while any of the capillary's cells are still selected and clears
      /// IsSelected for each index it drops.
      /// </summary>
      private void SelectedItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         if (e.NewItems != null)
         {
            foreach (IDataGridCapillaryViewModel newSelectedCapillary in e.NewItems)
            {
               SetCapillaryIsSelectedValue(newSelectedCapillary, true);
            }
         }

         if(e.OldItems != null)
         {
            UpdateSelectedCapilaries();
         }
      }

      private void SynchronizeSelectedItems(NotifyCollectionChangedEventArgs e)
      {
         // Returns when the change came from UpdateSelectedCapilaries, which has already brought
         // SelectedItems and IsSelected in line.
         if (_internAnnotationCapillariesSelection) return;

         if (e.NewItems != null)
         {
            // Notification items arrive as object, so each is converted back to an int index.
            var newSelectedCapillarieIndexes =
               e.NewItems.Cast<object>().Select(
                  capillaryObject => Convert.ToInt32(capillaryObject));
            foreach (var capillaryIndex in newSelectedCapillarieIndexes)
            {
               if (!SelectedItems.Contains(_capillaries.ElementAt(capillaryIndex)))
               {
                  SelectedItems.Add(_capillaries.ElementAt(capillaryIndex));
                  SetCapillaryIsSelectedValue(_capillaries.ElementAt(capillaryIndex), true);
               }
               else
               {
                  // An index added from outside must not already be in SelectedItems; this throws
                  // rather than add a duplicate.
                  throw new Exception("New Cappilaries should never be already selected in the annotation table!");
               }
            }
         }

         if (e.OldItems != null)
         {
            var removeIndexes = e.OldItems.Cast<object>().Select(
               capillaryObject => Convert.ToInt32(capillaryObject));
            foreach (var capillaryIndex in removeIndexes)
            {
               SetCapillaryIsSelectedValue(_capillaries.ElementAt(capillaryIndex), false);
               // Removing from SelectedItems raises SelectedItemsCollectionChanged, but its
               // recompute returns early because the extern flag is set during this call.
               if (SelectedItems.Contains(_capillaries.ElementAt(capillaryIndex)))
               {
                  SelectedItems.Remove(_capillaries.ElementAt(capillaryIndex));
               }
               // Selected cells of the removed capillary are matched by CapillaryPosition and
               // dropped too, so the cell selection cannot keep it selected.
               var infoForRemove =
                  SelectedDataGridCellInfos.Where(
                     ntDataGridCellInfo =>
                        ((IDataGridCapillaryViewModel)ntDataGridCellInfo._dataGridCellInfo.Item).CapillaryPosition ==
                           _capillaries.ElementAt(capillaryIndex).CapillaryPosition).ToList();
               SelectedDataGridCellInfos.Remove(infoForRemove);
            }
         }
      }

      private void SelectedCapillariesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         // The try/finally resets the flag even if SynchronizeSelectedItems throws, for example on
         // a duplicate index.
         _externAnnotationCapillariesSelection = true;
         try
         {
            SynchronizeSelectedItems(e);
         }
         finally
         {
            _externAnnotationCapillariesSelection = false;
         }
      }

      private void OnNewSelectedCells(IEnumerable<NTDataGridCellInfo> newSelectedCells)
      {
         // Recomputes only when a new cell belongs to a capillary whose index is not yet in the
         // list. For example, with indexes {0, 2}, a cell of the capillary at position 2 gives
         // index 1, which is missing, so the list is updated.
         if (newSelectedCells.Select(newItem=>(IDataGridCapillaryViewModel)newItem._dataGridCellInfo.Item).Any(capillary => _selectedCapillaries.All(selectedCapillaryIndex => selectedCapillaryIndex != capillary.CapillaryPosition - 1)))
         {
            UpdateSelectedCapilaries();
         }
      }

      private void OnRemovedSelectedCells(IEnumerable<NTDataGridCellInfo> removedSelectedCells)
      {
         // Any cell removal recomputes, since a capillary may have lost its last selected cell.
         UpdateSelectedCapilaries();
      }

      private void UpdateSelectedCapilaries()
      {
         if (_externAnnotationCapillariesSelection) return;

         // Gathers each capillary that has at least one selected cell, matched by
         // CapillaryPosition.
         var cellSelectedCapillaries = new List<IDataGridCapillaryViewModel>();
         foreach (var capillaryAnnotationViewModel in _capillaries)
         {
            if (SelectedDataGridCellInfos.Any(
               ntDataGridCellInfo =>
                  ((IDataGridCapillaryViewModel)ntDataGridCellInfo._dataGridCellInfo.Item).CapillaryPosition ==
                  capillaryAnnotationViewModel.CapillaryPosition))
               cellSelectedCapillaries.Add(capillaryAnnotationViewModel);
         }
         _internAnnotationCapillariesSelection = true;

         // The union keeps capillaries chosen either as items or through cells and lists each one
         // once. With SelectedItems {A} and cells only on B, the list becomes the indexes of A and
         // B, and removing B's cells later drops only B.
         var selectedCapillariesToSynchronize = new List<IDataGridCapillaryViewModel>(SelectedItems.Union(cellSelectedCapillaries));

         // Each add or remove on the index list raises SelectedCapillariesCollectionChanged, which
         // does nothing while the intern flag is set.
         SynchronizeSelectedCapilaries(_selectedCapillaries, selectedCapillariesToSynchronize);

         _internAnnotationCapillariesSelection = false;
      }

      /// <summary>
      /// Makes the index list equal to CapillaryPosition minus one of each capillary in
      /// originalList, setting IsSelected to true for added entries and to false for removed ones.
      /// </summary>
      private void SynchronizeSelectedCapilaries(ICollection<int> listToBeSynchronized, IEnumerable<IDataGridCapillaryViewModel> originalList)
      {
         // Indexes to drop are collected before the adds, so indexes added in this pass are never
         // removed in the same pass.
         var itemToRemoveIndexes = listToBeSynchronized.Where(index => originalList.All(originalItem => originalItem.CapillaryPosition-1 != index)).ToList();

         foreach (var originalItem in originalList.Where(originalItem => !listToBeSynchronized.Contains(originalItem.CapillaryPosition-1)))
         {
            listToBeSynchronized.Add(originalItem.CapillaryPosition-1);
            SetCapillaryIsSelectedValue(originalItem, true);
         }
         foreach (var indexToRemove in itemToRemoveIndexes)
         {
            listToBeSynchronized.Remove(indexToRemove);
            // First throws if no capillary has position index + 1.
            SetCapillaryIsSelectedValue(_capillaries.First(capilary => capilary.CapillaryPosition - 1 == indexToRemove), false);
         }
      }

      private void SetCapillaryIsSelectedValue(IDataGridCapillaryViewModel capillary, bool isSelected)
      {
         capillary.IsSelected = isSelected;
      }

      /// <summary>
      /// Detaches from the index list, which may outlive this object, and from SelectedItems, then
      /// empties the cell selection.
      /// </summary>
      public void Dispose()
      {
         _cellCollectionChangedHelper.Dispose();
         _selectedCapillaries.CollectionChanged -= SelectedCapillariesCollectionChanged;
         SelectedItems.CollectionChanged -= SelectedItemsCollectionChanged;
         SelectedDataGridCellInfos.Clear();
      }
   }
}
