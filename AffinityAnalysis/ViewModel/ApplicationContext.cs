/*
 * Keeps a four-level context (analysis, merge set, run, MST) and the application's selected item
 * in step with each other and with the project manager's current project. Setting SelectedItem
 * resolves the selected item's ancestors through Hierarchy and makes it the deepest level of the
 * context, or marks the selection as out of context when no parent analysis is found. Every
 * context change goes through the four-argument SetContext. That method stores all four levels,
 * replaces the analysis aggregator, pushes the deepest item back into the selection, then raises
 * one event per level that changed. Project switches unhook and clear the old project, then
 * rebuild Hierarchy and restore the selection for the new one.
 */
using System;
using System.Linq;
using AffinityAnalysis.Framework;
using ApplicationFramework.Models;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel
{
    /// <summary>
    /// Handles changes in the current context (the object that represents the current position in the tree).
    /// </summary>
    public class ApplicationContext
    {
        #region Private members

        /// <summary>
        /// Supplies the current project; its changing and changed events unregister and register
        /// that project here.
        /// </summary>
        private readonly ProjectManager<ProjectModel> _projectManager;

        /// <summary>
        /// Owned by this class: the property setter disposes the previous instance whenever a
        /// different one is assigned.
        /// </summary>
        private AnalysisElementsAggregator _currentAnalysisElementsAggregator;

        #endregion

        #region Constructor and destructor

        /// <summary>
        /// Both project events are hooked before the first registration, so later project switches
        /// are also tracked.
        /// </summary>
        public ApplicationContext( ProjectManager<ProjectModel> projectManager )
        {
            _projectManager = projectManager;

            projectManager.CurrentProjectChanging += (sender, args) => RegisterProject(false);
            projectManager.CurrentProjectChanged  += (sender, args) => RegisterProject(true);

            // Handles a project that is already open at construction; RegisterProject returns at
            // once when there is none.
            RegisterProject(true);
        }

        #endregion
                
        #region Public Properties

        public ProjectManager<ProjectModel> ProjectManager
        {
            get { return _projectManager; }
        }

        /// <summary>
        /// Replaced on each project registration and disposed on unregistration; the SetContext
        /// overloads use it to find an item's parent analysis, merge set and run.
        /// </summary>
        public AnalysisHierarchy Hierarchy { get; private set; }

        public AnalysisElementsAggregator CurrentAnalysisElementsAggregator
        {
            get { return _currentAnalysisElementsAggregator; }
            private set
            {
                // Reassigning the same instance is ignored, so an aggregator still in use is never
                // disposed; any other value, null included, disposes the old one.
                if (_currentAnalysisElementsAggregator != value)
                {
                    if (_currentAnalysisElementsAggregator != null)
                        _currentAnalysisElementsAggregator.Dispose();

                    _currentAnalysisElementsAggregator = value;
                }
            }
        }

        #endregion

        #region Selected Item

        public event EventHandler SelectedItemChanged;

        private IProjectItemModel _selectedItem;

        /// <summary>
        /// The currently selected item in the application. Can be either part of the 
        /// current context or something else (as long as it's part of the current analysis).
        /// </summary>
        public IProjectItemModel SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    // The context is derived from the new selection first, then the selection is
                    // copied into the project, and listeners are told last. For an in-context
                    // item, SetContext pushes the deepest context item back into SelectedItem.
                    // That item is the one just selected, so the nested set hits the equality
                    // check and does nothing.
                    UpdateContextFromSelection();
                    UpdateDataModelSelection();
                    OnSelectedItemChanged();
                }
            }
        }

        protected virtual void OnSelectedItemChanged()
        {
            var handlers = SelectedItemChanged;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        #endregion

        #region Selection in Context

        /// <summary>
        /// Event that indicates whether the returned value of SelectedItem
        /// is part of the current context.
        /// </summary>
        public event EventHandler IsSelectionInContextChanged;

        /// <summary>
        /// True for a null selection and whenever the selection became the deepest context level;
        /// false when its parent analysis could not be resolved.
        /// </summary>
        private bool _isSelectionInContext;

        /// <summary>
        /// Gets whether the returned value of SelectedItem is part of the 
        /// current context.
        /// </summary>
        public bool IsSelectionInContext
        {
            get { return _isSelectionInContext; }
            set
            {
                if (_isSelectionInContext != value)
                {
                    _isSelectionInContext = value;
                    OnIsSelectionInContextChanged();
                }
            }
        }

        protected virtual void OnIsSelectionInContextChanged()
        {
            var handlers = IsSelectionInContextChanged;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        #endregion

        #region Selected and Current Items

        /// <summary>
        /// These four accessors are plain type tests on SelectedItem and return null when the
        /// selection has another type.
        /// </summary>
        public AnalysisModel SelectedAnalysis
        {
            get { return SelectedItem as AnalysisModel; }
        }

        public MergeSetModel SelectedMergeSet
        {
            get { return SelectedItem as MergeSetModel; }
        }

        public RunModel SelectedRun
        {
            get { return SelectedItem as RunModel; }
        }

        public MSTModel SelectedMST
        {
            get { return SelectedItem as MSTModel; }
        }

        public event EventHandler CurrentAnalysisChanging;
        public event EventHandler CurrentAnalysisChanged;

        /// <summary>
        /// Written only by the four-argument SetContext, together with the merge set, run and MST
        /// fields, so the four levels always change as one unit.
        /// </summary>
        private AnalysisModel _currentAnalysis;

        /// <summary>
        /// The current analysis. May be different than the currently selected one.
        /// </summary>
        public AnalysisModel CurrentAnalysis
        {
            get { return _currentAnalysis; }
        }

        protected virtual void OnCurrentAnalysisChanging()
        {
            var handlers = CurrentAnalysisChanging;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        protected virtual void OnCurrentAnalysisChanged()
        {
            var handlers = CurrentAnalysisChanged;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        public event EventHandler CurrentMergeSetChanged;

        private MergeSetModel _currentMergeSet;

        public MergeSetModel CurrentMergeSet
        {
            get { return _currentMergeSet; }
        }

        protected virtual void OnCurrentMergeSetChanged()
        {
            var handlers = CurrentMergeSetChanged;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        public event EventHandler CurrentRunChanged;

        private RunModel _currentRun;

        public RunModel CurrentRun
        {
            get { return _currentRun; }
        }

        protected virtual void OnCurrentRunChanged()
        {
            var handlers = CurrentRunChanged;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        public event EventHandler CurrentMSTChanged;

        private MSTModel _currentMST;

        public MSTModel CurrentMST
        {
            get { return _currentMST; }
        }

        protected virtual void OnCurrentMSTChanged()
        {
            var handlers = CurrentMSTChanged;
            if (handlers != null)
                handlers(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Sets all four levels to null. When the selection is in context, SetContext also sets
        /// SelectedItem to null, because GetDeepestContextItem then returns null.
        /// </summary>
        public void ClearCurrentContext()
        {
            SetContext(null, null, null, null);
        }

        /// <summary>
        /// Returns true when the context was cleared (null input) or the item became the deepest
        /// level. Returns false for a type other than the four handled ones, or when Hierarchy
        /// finds no parent analysis; in both cases the context is left as it was.
        /// </summary>
        public bool SetCurrentContext(IProjectItemModel newCurrentContext)
        {
            if (newCurrentContext == null)
            {
                ClearCurrentContext();
                return true;
            }

            if ( newCurrentContext is AnalysisModel ) return SetContext(newCurrentContext as AnalysisModel);
            if ( newCurrentContext is MergeSetModel ) return SetContext(newCurrentContext as MergeSetModel);
            if ( newCurrentContext is RunModel      ) return SetContext(newCurrentContext as RunModel);
            if ( newCurrentContext is MSTModel      ) return SetContext(newCurrentContext as MSTModel);

            return false;
        }

        /// <summary>
        /// Checks from the lowest level upward. Example: with analysis A, merge set M and run R set
        /// but no MST, this returns R.
        /// </summary>
        public IProjectItemModel GetDeepestContextItem()
        {
            if ( CurrentMST      != null ) return CurrentMST;
            if ( CurrentRun      != null ) return CurrentRun;
            if ( CurrentMergeSet != null ) return CurrentMergeSet;
            if ( CurrentAnalysis != null ) return CurrentAnalysis;

            return null;
        }

        #region Private Members

        /// <summary>
        /// Does nothing without a current project. On registration it builds the hierarchy,
        /// restores the project's stored selection and subscribes. On unregistration it
        /// unsubscribes, clears the context and disposes the hierarchy.
        /// </summary>
        private void RegisterProject(bool register)
        {
            if ( _projectManager.CurrentProject == null )
                return;

            if (register)
            {
                Hierarchy = new AnalysisHierarchy(_projectManager.CurrentProject);

                // A selection stored in the project wins; otherwise the first analysis becomes the
                // context. With no analyses that is SetContext(null), which clears all four
                // levels.
                if ( _projectManager.CurrentProject.SelectedModel != null )
                {
                    SelectedItem = _projectManager.CurrentProject.SelectedModel;
                }
                else
                {
                    SetContext( _projectManager.CurrentProject.Analyses.FirstOrDefault() );
                }
                
                // Subscribed only after the initial selection is set, so the write-back from
                // UpdateDataModelSelection during setup is not handled here.
                _projectManager.CurrentProject.SelectedModelChanged += CurrentProjectOnSelectedModelChanged;
            }
            else
            {
                // Unhooked before clearing, so a SelectedModelChanged raised while the old project
                // is being cleared is not handled here.
                _projectManager.CurrentProject.SelectedModelChanged -= CurrentProjectOnSelectedModelChanged;
                ClearCurrentContext();
                Hierarchy.Dispose();
            }
        }

        /// <summary>
        /// Takes in a selection changed on the project side. The loop back through
        /// UpdateDataModelSelection stops because SelectedItem ignores an unchanged value.
        /// </summary>
        private void CurrentProjectOnSelectedModelChanged( object sender, EventArgs eventArgs )
        {
            SelectedItem = _projectManager.CurrentProject.SelectedModel;
        }

        /// <summary>
        /// Mirrors the selection into the project model, which lets RegisterProject restore it the
        /// next time this project becomes current.
        /// </summary>
        private void UpdateDataModelSelection()
        {
            if ( _projectManager.CurrentProject != null )
                _projectManager.CurrentProject.SelectedModel = SelectedItem;
        }

        /// <summary>
        /// Tries each Selected* type in turn; the first whose SetContext succeeds makes the
        /// selection the deepest context level. A null selection leaves the context untouched but
        /// counts as in context.
        /// </summary>
        private void UpdateContextFromSelection()
        {
            if (SelectedItem == null)
            {
                IsSelectionInContext = true;
                return;
            }

            if (SelectedAnalysis != null && SetContext(SelectedAnalysis))
            {
                IsSelectionInContext = true;
                return;
            }
            
            if (SelectedMergeSet != null && SetContext(SelectedMergeSet))
            {
                IsSelectionInContext = true;
                return;
            }
            
            if (  SelectedRun != null && SetContext(SelectedRun))
            {
                IsSelectionInContext = true;
                return;
            }
            
            if (SelectedMST != null && SetContext(SelectedMST))
            {
                IsSelectionInContext = true;
                return;
            }
            
            // Reached when the selection has none of the four types or has no parent analysis; the
            // previous context stays current.
            IsSelectionInContext= false;
        }

        /// <summary>
        /// Only an in-context selection follows the context. An out-of-context selection is kept,
        /// so the selected item and the current analysis may then differ.
        /// </summary>
        private void UpdateSelectionFromContext()
        {
            if (IsSelectionInContext)
                SelectedItem = GetDeepestContextItem();
        }

        #region Set Context Methods

        /// <summary>
        /// Always succeeds. A null analysis clears every level, which RegisterProject relies on for
        /// a project without analyses.
        /// </summary>
        private bool SetContext( AnalysisModel analysis )
        {
            SetContext(analysis, null, null, null);
            return true;
        }

        private bool SetContext(MergeSetModel mergeSet)
        {
            AnalysisModel analysis = Hierarchy.GetParentAnalysis(mergeSet);
            if (analysis == null)
                return false;
            
            SetContext(analysis, mergeSet, null, null);
            return true;
        }

        private bool SetContext( RunModel runModel )
        {
            AnalysisModel  analysis = Hierarchy.GetParentAnalysis(runModel);
            if (analysis == null)
                return false;

            // Only the parent analysis is required; a null parent merge set is stored as is.
            MergeSetModel mergeSet = Hierarchy.GetParentMergeSet(runModel);

            SetContext( analysis, mergeSet, runModel, null );
            return true;
        }

        private bool SetContext(MSTModel mstModel)
        {
            AnalysisModel  analysis = Hierarchy.GetParentAnalysis( mstModel );
            if (analysis == null)
                return false;

            MergeSetModel mergeSet = Hierarchy.GetParentMergeSet(mstModel);
            RunModel      runModel = Hierarchy.GetParentRun(mstModel);

            SetContext( analysis, mergeSet, runModel, mstModel );
            return true;
        }

        /// <summary>
        /// Equality is taken before any field is written, so each changed-event below fires only
        /// for a level whose instance actually changed.
        /// </summary>
        private void SetContext( AnalysisModel newCurrentAnalysis, MergeSetModel newCurrentMergeSet,
                                 RunModel newCurrentRun,           MSTModel   newCurrentMST )
        {
            var analysisNotChanged = ( _currentAnalysis == newCurrentAnalysis );
            var mergeSetNotChanged = ( _currentMergeSet == newCurrentMergeSet );
            var runNotChanged      = ( _currentRun      == newCurrentRun );
            var mstNotChanged      = ( _currentMST      == newCurrentMST );

            // Raised before the fields change, so handlers still see the outgoing analysis and its
            // aggregator.
            if (!analysisNotChanged)
                OnCurrentAnalysisChanging();

            _currentAnalysis = newCurrentAnalysis;
            _currentMergeSet = newCurrentMergeSet;
            _currentRun      = newCurrentRun;
            _currentMST      = newCurrentMST;

            // The aggregator is rebuilt only when the analysis itself changes; moving between runs
            // of one analysis keeps the same one.
            if (!analysisNotChanged)
            {
                if (_currentAnalysis != null)
                    CurrentAnalysisElementsAggregator = new AnalysisElementsAggregator(_currentAnalysis);
                else
                    CurrentAnalysisElementsAggregator = null;
            }

            // The selection is synchronized before any changed-event, so handlers see the final
            // SelectedItem.
            UpdateSelectionFromContext();

            if (!analysisNotChanged)
                OnCurrentAnalysisChanged();

            if (!mergeSetNotChanged)
                OnCurrentMergeSetChanged();

            if (!runNotChanged)
                OnCurrentRunChanged();

            if (!mstNotChanged)
                OnCurrentMSTChanged();
        }

        #endregion

        #endregion
    }
}
