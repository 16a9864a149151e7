/*
 * Keeps a tree view's selection and a bindable SelectedItem property in step in both directions.
 * When the tree's selection changes, the handler writes the new item into SelectedItem while a
 * flag is set, so the change callback ignores that echo. When a binding sets SelectedItem, the
 * callback finds the item's TreeViewItem container and selects it. Finding a container walks down
 * the tree, expanding each level, forcing template and layout generation and scrolling children
 * into view so that virtualized containers exist. The base class probes every child in turn, while
 * the hierarchy subclass descends only into the child chosen by the abstract FindChildIndex, which
 * the project-tree and data-storage subclasses answer from their hierarchy objects.
 */
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.ProjectTree;
using Custom.HeaderTreeView;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;
using BrinoZo;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// Class BindableSelectedItemBehavior to allow 2-way binding of the selected item in a TreeView.
    /// </summary>
    public class BindableSelectedItemBehavior : Behavior<TreeView>
    {
        #region Dependency Properties
        /// <summary>
        /// Bindable selected data item. OnSelectedItemChanged runs on every change of value,
        /// including the writes made by OnTreeViewSelectedItemChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
                                                   DependencyProperty.Register(
                                                   "SelectedItem",
                                                   typeof(object),
                                                   typeof(BindableSelectedItemBehavior),
                                                   new UIPropertyMetadata(OnSelectedItemChanged));
        #endregion

        #region Fields
        /// <summary>
        /// Container last selected through SelectTreeViewItem. It is passed there by ref so that it
        /// can be updated, and it is used to deselect when the current container cannot be found
        /// while clearing the selection.
        /// </summary>
        private TreeViewItem _lastSelectedTreeViewItem;
        /// <summary>
        /// True only while OnTreeViewSelectedItemChanged copies the tree's selection into
        /// SelectedItem, so the change callback does not search for and reselect a container the
        /// tree has already selected.
        /// </summary>
        private bool _isSelectingFromTreeView;
        #endregion

        #region Properties
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        #endregion

        #region Event Handlers
        private static void OnSelectedItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var behavior = (BindableSelectedItemBehavior)sender;
            var treeView = behavior.AssociatedObject;
            // Before attachment or before the tree has loaded there are no containers to search,
            // so the new value is stored but the tree's selection is left unchanged.
            if (treeView == null || !treeView.IsLoaded)
            {
                return;
            }

            if (behavior._isSelectingFromTreeView)
            {
                return;
            }

            // The field is passed by ref so a successful selection records its container for a
            // later clear.
            behavior.SelectTreeViewItem(treeView, e.NewValue, ref behavior._lastSelectedTreeViewItem);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            // Tree-to-property direction: every selection made in the tree is pushed into
            // SelectedItem.
            AssociatedObject.SelectedItemChanged += OnTreeViewSelectedItemChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // AssociatedObject is checked before unhooking because it may already be null when
            // detaching.
            if (AssociatedObject != null)
            {
                AssociatedObject.SelectedItemChanged -= OnTreeViewSelectedItemChanged;
            }
        }

        private void OnTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The flag brackets the assignment so that the property callback triggered by it
            // returns early.
            _isSelectingFromTreeView = true;
            SelectedItem = e.NewValue;
            _isSelectingFromTreeView = false;
        }
        #endregion

        #region Tree Utilities
        /// <summary>
        /// Selects the container of newSelection. Null clears the currently selected container. If no
        /// container is found, the selection is left as it was.
        /// </summary>
        protected virtual void SelectTreeViewItem(TreeView treeView, object newSelection, ref TreeViewItem previousSelection)
        {
            // Property-to-tree direction. Items are compared by reference, so an item that is
            // already selected returns at once without searching.
            if (treeView == null)
            {
                return;
            }

            if (treeView.SelectedItem == newSelection)
            {
                return;
            }

            if (newSelection == null)
            {
                // To clear the selection, the container of the tree's current item is searched for
                // first; if none is found, the remembered container is deselected instead.
                var selectedContainer = GetTreeViewItem(treeView, treeView.SelectedItem) ?? previousSelection;
                if (selectedContainer != null)
                {
                    selectedContainer.SetValue(TreeViewItem.IsSelectedProperty, false);
                }
            }

            // This search also runs when newSelection is null, after the deselect above.
            var treeViewItem = GetTreeViewItem(treeView, newSelection);
            if (treeViewItem != null)
            {
                // Setting IsSelected makes the tree raise SelectedItemChanged, which writes the
                // same item back into SelectedItem through the flagged handler.
                previousSelection = treeViewItem;
                treeViewItem.SetValue(TreeViewItem.IsSelectedProperty, true);
            }
        }

        /// <summary>
        /// Depth-first search for the container whose DataContext is the given item, compared by
        /// reference. A match on the TreeView itself yields null, because the TreeView is not a
        /// TreeViewItem. Each searched level is expanded so its children get containers, and child
        /// subtrees that did not contain the item are collapsed again if they were collapsed
        /// before. Returns null when nothing matches.
        /// </summary>
        protected virtual TreeViewItem GetTreeViewItem(ItemsControl container, object item)
        {
            if (container != null)
            {
                if (container.DataContext == item)
                {
                    return container as TreeViewItem;
                }

                // Expand the current container
                if (container is TreeViewItem && !((TreeViewItem)container).IsExpanded)
                {
                    // Child containers are generated only for expanded items, so the container is
                    // expanded before its children are searched.
                    container.SetValue(TreeViewItem.IsExpandedProperty, true);
                }

                // Try to generate the ItemsPresenter and the ItemsPanel
                // by calling ApplyTemplate.
                container.ApplyTemplate();

                // The items presenter is looked up by the template part name first. If that fails,
                // the visual tree is searched, and if that also fails a layout pass is forced and
                // the search is repeated.
                ItemsPresenter itemsPresenter =
                    (ItemsPresenter)container.Template.FindName("ItemsHost", container);

                if (itemsPresenter != null)
                {
                    itemsPresenter.ApplyTemplate();
                }
                else
                {
                    // The Tree template has not named the ItemsPresenter, 
                    // so walk the descendents and find the child.
                    itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                    if (itemsPresenter == null)
                    {
                        container.UpdateLayout();

                        itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                    }
                }

                // The first visual child of the items presenter is the panel that hosts the child
                // containers.
                Panel itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);

                // Only a VirtualizingStackPanel is asked to realize an index. For any other panel
                // the containers are read straight from the generator.
                var virtualizingPanel =
                    itemsHostPanel as VirtualizingStackPanel;

                // The item count is read once, before the loop starts.
                for (int i = 0, count = container.Items.Count; i < count; i++)
                {
                    TreeViewItem subContainer;
                    if (virtualizingPanel != null)
                    {
                        // Bring the item into view so 
                        // that the container will be generated.
                        BringIntoView(virtualizingPanel, i);

                        // ContainerFromIndex returns null for a child that has no generated
                        // container, and such a child is skipped.
                        subContainer =
                          (TreeViewItem)container.ItemContainerGenerator.
                          ContainerFromIndex(i);
                    }
                    else
                    {
                        subContainer =
                         (TreeViewItem)container.ItemContainerGenerator.
                         ContainerFromIndex(i);

                        // Bring the item into view to maintain the 
                        // same behavior as with a virtualizing panel.
                        if (subContainer != null)
                        {
                            subContainer.BringIntoView();
                        }
                    }

                    // The expanded state is read before the recursive call, because that call
                    // expands subContainer. If the item is not found beneath it, the saved state
                    // decides whether to collapse it again. For example, a child that was
                    // collapsed and searched in vain is collapsed again, while a child that was
                    // already open stays open.
                    if (subContainer != null)
                    {
                        // Search the next level for the object.
                        bool expanded = subContainer.IsExpanded;
                        TreeViewItem resultContainer = GetTreeViewItem(subContainer, item);
                        if (resultContainer != null)
                        {
                            return resultContainer;
                        }

                        // The object is not under this TreeViewItem
                        // so collapse it.
                        if (!expanded)
                        {
                            // The subtree holding the match never reaches this point, because the
                            // method returns first, so every container on the path to the found
                            // item stays expanded.
                            subContainer.SetValue(TreeViewItem.IsExpandedProperty, false);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree. Each child is tested before its
        /// descendants, then the next sibling, and the first child of type T is returned. The
        /// visual passed in is never tested itself, and null is returned when there is no match.
        /// </summary>
        public static T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                var child = (Visual)VisualTreeHelper.GetChild(visual, i);
                if (child != null)
                {
                    var correctlyTyped = child as T;
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }

                    var descendent = FindVisualChild<T>(child);
                    if (descendent != null)
                    {
                        return descendent;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the panel's non-public instance method BringIndexIntoView(int), looked up by
        /// reflection on the panel's runtime type, so that the container at index is realized
        /// before ContainerFromIndex is called.
        /// </summary>
        public static void BringIntoView(VirtualizingPanel panel, int index)
        {
            panel.GetType()
                .GetMethod("BringIndexIntoView", BindingFlags.Instance | BindingFlags.NonPublic, Type.DefaultBinder, new[] { typeof(int) }, null)
                .Invoke(panel, new object[] { index });
        }
        #endregion
    }

    /// <summary>
    /// Class HierarchyBindableSelectedItemBehavior to allow 2-way binding of the selected item in a tree view whose child containers are located through a hierarchy lookup.
    /// </summary>
    public abstract class HierarchyBindableSelectedItemBehavior : BindableSelectedItemBehavior
    {
        #region Abstract Methods
        /// <summary>
        /// Returns the index, within container.Items, of the item itself or of the child whose
        /// subtree holds it, or -1 if there is none.
        /// </summary>
        public abstract int FindChildIndex(ItemsControl container, object item);
        #endregion

        #region Hierarchy Utilities
        /// <summary>
        /// Same container search as the base class, except that at each level it descends only into
        /// the single child picked by FindChildIndex, and it never collapses anything. Every
        /// container expanded along the way therefore stays expanded, even when the search fails.
        /// </summary>
        protected override TreeViewItem GetTreeViewItem(ItemsControl container, object item)
        {
            if (container != null)
            {
                if (container.DataContext == item)
                {
                    return container as TreeViewItem;
                }

                // Expand the current container
                if (container is TreeViewItem && !((TreeViewItem)container).IsExpanded)
                {
                    container.SetValue(TreeViewItem.IsExpandedProperty, true);
                }

                // Try to generate the ItemsPresenter and the ItemsPanel.
                // by calling ApplyTemplate.  Note that in the 
                // virtualizing case even if the item is marked 
                // expanded we still need to do this step in order to 
                // regenerate the visuals because they may have been virtualized away.
                container.ApplyTemplate();

                ItemsPresenter itemsPresenter =
                    (ItemsPresenter)container.Template.FindName("ItemsHost", container);

                if (itemsPresenter != null)
                {
                    itemsPresenter.ApplyTemplate();
                }
                else
                {
                    // The Tree template has not named the ItemsPresenter, 
                    // so walk the descendents and find the child.
                    itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                    if (itemsPresenter == null)
                    {
                        container.UpdateLayout();

                        itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                    }
                }

                Panel itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);

                var virtualizingPanel =
                    itemsHostPanel as VirtualizingStackPanel;

                // A negative index ends the search at this level and the method returns null.
                var childIndex = FindChildIndex(container, item);
                if (childIndex >= 0)
                {
                    TreeViewItem subContainer;
                    if (virtualizingPanel != null)
                    {
                        // Bring the item into view so 
                        // that the container will be generated.
                        BringIntoView(virtualizingPanel, childIndex);

                        subContainer =
                          (TreeViewItem)container.ItemContainerGenerator.
                          ContainerFromIndex(childIndex);
                    }
                    else
                    {
                        subContainer =
                         (TreeViewItem)container.ItemContainerGenerator.
                         ContainerFromIndex(childIndex);

                        // Bring the item into view to maintain the 
                        // same behavior as with a virtualizing panel.
                        if (subContainer != null)
                        {
                            subContainer.BringIntoView();
                        }
                    }

                    if (subContainer != null)
                    {
                        // Search the next level for the object.
                        TreeViewItem resultContainer = GetTreeViewItem(subContainer, item);
                        if (resultContainer != null)
                        {
                            return resultContainer;
                        }
                    }
                }
            }

            return null;
        }
        #endregion
    }

    /// <summary>
    /// Class ProjectTreeBindableSelectedItemBehavior to allow 2-way binding of the selected item in the project tree.
    /// </summary>
    public class ProjectTreeBindableSelectedItemBehavior : HierarchyBindableSelectedItemBehavior
    {
        #region Dependency Properties
        /// <summary>
        /// Hierarchy used to work out which child of a container holds a given item.
        /// </summary>
        public static readonly DependencyProperty HierarchyProperty =
                                                   DependencyProperty.Register(
                                                   "Hierarchy",
                                                   typeof(AnalysisHierarchy),
                                                   typeof(ProjectTreeBindableSelectedItemBehavior));
        #endregion

        #region Properties
        public AnalysisHierarchy Hierarchy
        {
            get { return GetValue(HierarchyProperty) as AnalysisHierarchy; }
            set { SetValue(HierarchyProperty, value); }
        }
        #endregion

        #region Overrides of HierarchyBindableSelectedItemBehavior
        /// <summary>
        /// Finds the index of the child item for the given parent item container
        /// </summary>
        /// <param name="container">The items control</param>
        /// <param name="item">The item to find</param>
        /// <returns>Index of the item, or -1 if no item found</returns>
        public override int FindChildIndex(ItemsControl container, object item)
        {
            // The instance override simply passes the bound Hierarchy to the static lookup.
            return FindChildIndex(Hierarchy, container, item);
        }

        /// <summary>
        /// A direct child wins: IndexOf finds the item itself. Otherwise the first child that the
        /// hierarchy reports as an ancestor of the item is used. For example, with Items [analysis
        /// A, analysis B] and a run whose parent analysis is B's Model, the result is 1.
        /// </summary>
        public static int FindChildIndex(AnalysisHierarchy hierarchy, ItemsControl container, object item)
        {
            var items = container.Items.Cast<object>().ToList();
            var childIndex = items.IndexOf(item);
            if (childIndex >= 0)
            {
                return childIndex;
            }
            for (var i = 0; i < items.Count; i++)
            {
                if (IsItemInProjectTreeVM(hierarchy, items[i], item))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Containment rules: an analysis holds merge sets, runs and MSTs, found through
        /// GetParentAnalysis; a merge set holds runs and MSTs, found through GetParentMergeSet; a
        /// run holds MSTs, found through GetParentRun. Any other parent type gives false. The
        /// parent that the hierarchy returns is compared with the candidate's Model.
        /// </summary>
        public static bool IsItemInProjectTreeVM(AnalysisHierarchy hierarchy, object parentProjectItem, object item)
        {
            var analysisTreeVM = parentProjectItem as IAnalysisTreeViewModel;
            if (analysisTreeVM != null)
            {
                var msTreeVM = item as IMergeSetTreeViewModel;
                if (msTreeVM != null)
                {
                    // An item that implements several of these interfaces is tested against each
                    // one in turn, and the first match wins.
                    if (hierarchy.GetParentAnalysis(msTreeVM.Model) == analysisTreeVM.Model)
                    {
                        return true;
                    }
                }

                var runTreeVM = item as IRunTreeViewModel;
                if (runTreeVM != null)
                {
                    if (hierarchy.GetParentAnalysis(runTreeVM.Model) == analysisTreeVM.Model)
                    {
                        return true;
                    }
                }

                var mstTreeVM = item as IMSTTreeViewModel;
                if (mstTreeVM != null)
                {
                    if (hierarchy.GetParentAnalysis(mstTreeVM.Model) == analysisTreeVM.Model)
                    {
                        return true;
                    }
                }

                return false;
            }
            else
            {
                var mergeSetTreeVM = parentProjectItem as IMergeSetTreeViewModel;
                if (mergeSetTreeVM != null)
                {
                    var runTreeVM = item as IRunTreeViewModel;
                    if (runTreeVM != null)
                    {
                        if (hierarchy.GetParentMergeSet(runTreeVM.Model) == mergeSetTreeVM.Model)
                        {
                            return true;
                        }
                    }

                    var mstTreeVM = item as IMSTTreeViewModel;
                    if (mstTreeVM != null)
                    {
                        if (hierarchy.GetParentMergeSet(mstTreeVM.Model) == mergeSetTreeVM.Model)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    var runTreeVM = parentProjectItem as IRunTreeViewModel;
                    if (runTreeVM != null)
                    {
                        // Under a run only MST items are expected. Any other item type does not
                        // match.
                        var mstTreeVM = item as IMSTTreeViewModel;
                        // Only MST items can match under a run.
                        if (mstTreeVM != null && hierarchy.GetParentRun(mstTreeVM.Model) == runTreeVM.Model)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion
    }

    /// <summary>
    /// Selection behavior for the data storage tree: a data storage holds experiments and runs, and
    /// an experiment holds runs. Here the hierarchy is queried with view models and compared with
    /// view models directly, with no Model property involved.
    /// </summary>
    public class DataStorageTreeBindableSelectedItemBehavior : HierarchyBindableSelectedItemBehavior
    {
        #region Dependency Properties
        public static readonly DependencyProperty HierarchyProperty =
                                                   DependencyProperty.Register(
                                                   "Hierarchy",
                                                   typeof(DataStorageHierachy),
                                                   typeof(DataStorageTreeBindableSelectedItemBehavior));
        #endregion

        #region Properties
        public DataStorageHierachy Hierarchy
        {
            get { return GetValue(HierarchyProperty) as DataStorageHierachy; }
            set { SetValue(HierarchyProperty, value); }
        }
        #endregion

        #region Overrides of HierarchyBindableSelectedItemBehavior
        /// <summary>
        /// Finds the index of the child item for the given parent item container
        /// </summary>
        /// <param name="container">The items control</param>
        /// <param name="item">The item to find</param>
        /// <returns>Index of the item, or -1 if no item found</returns>
        public override int FindChildIndex(ItemsControl container, object item)
        {
            return FindChildIndex(Hierarchy, container, item);
        }

        /// <summary>
        /// Same lookup order as the project tree: a direct child first, then the first child that
        /// the hierarchy reports as the item's ancestor, otherwise -1.
        /// </summary>
        public static int FindChildIndex(DataStorageHierachy hierarchy, ItemsControl container, object item)
        {
            var items = container.Items.Cast<object>().ToList();
            var childIndex = items.IndexOf(item);
            if (childIndex >= 0)
            {
                return childIndex;
            }
            for (var i = 0; i < items.Count; i++)
            {
                if (IsItemInProjectTreeVM(hierarchy, items[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A data storage matches an experiment or run it contains, and an experiment matches a run
        /// it contains. Every other combination returns false.
        /// </summary>
        public static bool IsItemInProjectTreeVM(DataStorageHierachy hierarchy, object parentProjectItem, object item)
        {
            var datastorageTreeVM = parentProjectItem as IDataStorageViewModel;
            if (datastorageTreeVM != null)
            {
                var experimentTreeVM = item as IExperimentViewModel;
                if (experimentTreeVM != null)
                {
                    if (hierarchy.GetDataStorageFromExperiment(experimentTreeVM) == datastorageTreeVM)
                    {
                        return true;
                    }
                }

                var runTreeVM = item as IRunDataSelectionViewModel;
                if (runTreeVM != null)
                {
                    if (hierarchy.GetDataStorageFromRun(runTreeVM) == datastorageTreeVM)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                var mergeSetTreeVM = parentProjectItem as IExperimentViewModel;
                if (mergeSetTreeVM != null)
                {
                    var runTreeVM = item as IRunDataSelectionViewModel;
                    if (runTreeVM != null)
                    {
                        if (hierarchy.GetExperimentFromRun(runTreeVM) == mergeSetTreeVM)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
