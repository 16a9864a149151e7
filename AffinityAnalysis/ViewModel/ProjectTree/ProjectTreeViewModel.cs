/*
 * Mirrors the current project's analyses as a tree of view models (analysis, merge set, run, MST)
 * and tracks which node is selected. When the project manager switches projects, the old project's
 * hierarchy and collection synchronizer are disposed and new ones are built for the new project.
 * The selection is held as an untyped object. Typed getters cast it back to the model of the
 * matching level, and SelectModel goes the other way, from a model to its node. The same Analyses
 * collection stays in place across projects; only its contents are re-synchronized.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AffinityAnalysis.Framework;
using ApplicationFramework.Models;
using AffinityAnalysis.ViewModel.DataSelection;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.Collections;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class ProjectTreeViewModel
    {
        /// <summary>
        /// Handed to every AnalysisTreeViewModel that the synchronizer creates, so each analysis
        /// node shares one dragging context.
        /// </summary>
        private readonly IDraggingContext _draggingContext;

        #region Collapse all functionality

        public DelegateCommand CollapseAllCommand { get; private set; }

        /// <summary>
        /// Walks three levels and sets each run before its merge set and each merge set before its
        /// analysis. MST nodes are not touched, because they are never expanded here.
        /// </summary>
        private void CollapseAll()
        {
            foreach (IAnalysisTreeViewModel analysis in this.Analyses)
            {
                foreach (IMergeSetTreeViewModel mergeSet in analysis.MergeSets)
                {
                    foreach (IRunTreeViewModel run in mergeSet.Runs)
                    {
                        run.IsExpanded = false;
                    }
                    mergeSet.IsExpanded = false;
                }
                analysis.IsExpanded = false;
            }
        }
        #endregion Collapse all functionality


        /// <summary>
        /// Replaced each time a project is registered and disposed when that project is
        /// unregistered, so at most one live synchronizer feeds Analyses.
        /// </summary>
        private CollectionSynchronizer<AnalysisModel, IAnalysisTreeViewModel> _analysisSynchronizer;

        public ProjectTreeViewModel(ProjectManager<ProjectModel> projectProjectManager, IDraggingContext draggingContext)
        {
            this.ProjectManager = projectProjectManager;
            this._draggingContext = draggingContext;
            this.Analyses = new RangeObservableCollection<IAnalysisTreeViewModel>();
            CollapseAllCommand = new DelegateCommand(CollapseAll);
            DragDropAnalysisSetCommand = new DragDropCommand<AnalysisModel>();

            // Registered before the first RegisterProject call below, so it sees the initial
            // analyses being added.
            CollectionItemDisposer.MonitorCollectionToDisposeRemovedItems(this.Analyses);
            // The Changing handler passes register=false and the Changed handler passes true, so
            // the project read in Changing is torn down and the one read in Changed is built up.
            projectProjectManager.CurrentProjectChanging += (sender, args) => RegisterProject(this.ProjectManager.CurrentProject, false);
            projectProjectManager.CurrentProjectChanged += (sender, args) => RegisterProject(this.ProjectManager.CurrentProject, true);
            // Covers a project that is already current at construction; a null project is ignored
            // by RegisterProject.
            RegisterProject(projectProjectManager.CurrentProject, true);
        }

        public ProjectManager<ProjectModel> ProjectManager { get; private set; }
        public event EventHandler HierarchyChanged;

        private AnalysisHierarchy _Hierarchy;
        /// <summary>
        /// Raises HierarchyChanged only when a different instance is assigned; assigning the same
        /// reference again is silent.
        /// </summary>
        public AnalysisHierarchy Hierarchy
        {
            get
            {
                return _Hierarchy;
            }
            set
            {
                if (_Hierarchy != value)
                {
                    _Hierarchy = value;
                    OnHierarchyChanged();
                }
            }
        }

        protected virtual void OnHierarchyChanged()
        {
            var handler = HierarchyChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedItemChanged;

        private object _SelectedItem;
        /// <summary>
        /// we are casting the selection notified by a WPF object / callback to our view models
        /// </summary>
        public object SelectedItem
        {
            get { return _SelectedItem; }
            // The != on object is a reference comparison, so SelectedItemChanged fires only for a
            // different node instance or a change to or from null.
            set
            {
                if (_SelectedItem != value)
                {
                    _SelectedItem = value;
                    OnSelectedItemChanged();
                }
            }
        }

        protected virtual void OnSelectedItemChanged()
        {
            var handler = SelectedItemChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Yields null when nothing is selected or the selection is a node of another level. The
        /// cast targets the concrete class, so other IAnalysisTreeViewModel implementations also
        /// give null; the three getters below follow the same rule.
        /// </summary>
        public AnalysisModel SelectedAnalysis
        {
            get
            {
                var item = SelectedItem as AnalysisTreeViewModel;

                return item == null ? null : item.Model;
            }
        }

        public MergeSetModel SelectedMergeSet
        {
            get
            {
                var item = SelectedItem as MergeSetTreeViewModel;

                return item == null ? null : item.Model;
            }
        }

        public RunModel SelectedRun
        {
            get
            {
                var item = SelectedItem as RunTreeViewModel;

                return item == null ? null : item.Model;
            }
        }

        public MSTModel SelectedMST
        {
            get
            {
                var item = SelectedItem as MSTTreeViewModel;

                return item == null ? null : item.Model;
            }
        }

        /// <summary>
        /// needs to be public for the project selection
        /// </summary>
        public RangeObservableCollection<IAnalysisTreeViewModel> Analyses { get; private set; }

        public DragDropCommand<AnalysisModel> DragDropAnalysisSetCommand { get; }


        #region Utilities

        /// <summary>
        /// Maps a model to its tree node by reference equality, searching only the level matching
        /// the model's type. Null clears the selection. A model with no node, or of an unhandled
        /// type, leaves the current selection unchanged. For example, a RunModel absent from every
        /// merge set keeps whatever was selected before.
        /// </summary>
        public void SelectModel(object affinityModel)
        {
            if (affinityModel == null)
            {
                this.SelectedItem = null;
                return;
            }

            var analysisToSelect = affinityModel as AnalysisModel;
            if (analysisToSelect != null)
            {
                var analysis = this.Analyses.FirstOrDefault(analysisVm => analysisVm.Model == analysisToSelect);
                if (analysis != null) this.SelectedItem = analysis;
                return;
            }

            var mergeSetToSelect = affinityModel as MergeSetModel;
            if (mergeSetToSelect != null)
            {
                // The nested SelectMany calls flatten the tree in order, and FirstOrDefault takes
                // the first node that holds the model.
                var mergeSet = this.Analyses.SelectMany(analysis => analysis.MergeSets)
                                            .FirstOrDefault(mergeSetVm => mergeSetVm.Model == mergeSetToSelect);
                if (mergeSet != null) this.SelectedItem = mergeSet;
                return;
            }

            var runToSelect = affinityModel as RunModel;
            if (runToSelect != null)
            {
                var run = this.Analyses.SelectMany(analysis => analysis.MergeSets)
                                       .SelectMany(mergeSet => mergeSet.Runs)
                                       .FirstOrDefault(runVm => runVm.Model == runToSelect);
                if (run != null) this.SelectedItem = run;
                return;
            }

            var mstToSelect = affinityModel as MSTModel;
            if (mstToSelect != null)
            {
                var mst = this.Analyses.SelectMany(analysis => analysis.MergeSets)
                                       .SelectMany(mergeSet => mergeSet.Runs)
                                       .SelectMany(run => run.MSTs)
                                       .FirstOrDefault(mstVm => mstVm.Model == mstToSelect);
                if (mst != null) this.SelectedItem = mst;
                return;
            }
        }

        #endregion

        /// <summary>
        /// Builds (register=true) or disposes (false) the hierarchy and synchronizer for one
        /// project. Teardown relies on an earlier registration having set both fields.
        /// </summary>
        private void RegisterProject(ProjectModel project, bool register)
        {
            if (project == null) return;
            if (register)
            {
                this.Hierarchy = new AnalysisHierarchy(project);
                // The factory wraps each AnalysisModel in a new AnalysisTreeViewModel, and the
                // selector maps a view model back to its model so the two collections can be
                // matched.
                this._analysisSynchronizer = new CollectionSynchronizer<AnalysisModel, IAnalysisTreeViewModel>(project.Analyses, this.Analyses, analysisModel => new AnalysisTreeViewModel(analysisModel, _draggingContext), analysisVM => analysisVM.Model);

                // Points analysis drag and drop at the new project's collection, so reordering
                // acts on the model list that the synchronizer mirrors.
                DragDropAnalysisSetCommand.Collection = project.Analyses;
            }
            else
            {
                // Disposes the two objects that registration created for the outgoing project.
                this.Hierarchy.Dispose();
                this._analysisSynchronizer.Dispose();
            }
        }
    }
}
