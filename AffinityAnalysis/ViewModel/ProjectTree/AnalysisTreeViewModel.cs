using System.Collections.Generic;
using MO.AffinityAnalysis.Framework.KDA;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AffinityAnalysis.Framework;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using BrinoZo.Collections;
using BrinoZo.UndoRedo;
using LanbeLix.Alerts;
using LanbeLix.DragDrop;
using AffinityAnalysis.ViewModel.DataSelection;

namespace AffinityAnalysis.ViewModel.ProjectTree {
    /// <summary>
    /// Represents an AffinityAnalysis that is displayed in the Project Tree.
    /// </summary>
    public class AnalysisTreeViewModel : IAnalysisTreeViewModel, IDisposable {
        #region public attributes
        /// <summary>
        /// Raised when the name property changes;
        /// pseudo property used by IViewModel
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// A (possibly user defined) name used in the Project Tree.
        /// </summary>
        public string Name {
            get {
                return Model.Caption;
            }
            set {
                // Goes through the undo manager so renames can be undone; the view learns of the
                // change through the model's CaptionChanged, not from this setter.
                UndoManager.SetProperty(Model, () => Model.Caption, value, "Change Analysis Name");
            }
        }

        /// <summary>
        /// Re-raises with this view model as sender, so listeners never see the model as the
        /// source.
        /// </summary>
        protected void OnNameChanged(object sender, EventArgs eventArgs) {
            var handler = NameChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The analysis creation date-time.
        /// </summary>
        public DateTime TimeStamp {
            get;
            private set;
        }

        public event EventHandler AdditionalHeaderChanged;
        private string _AdditionalHeader;
        /// <summary>
        /// The header can be extended at one point during dragging a run.
        /// So that user knows what will happen of he drop it.
        /// </summary>
        public string AdditionalHeader {
            get {
                return _AdditionalHeader;
            }
            set {
                // Events fire only on a real change, so setting the same value again raises
                // nothing.
                if(_AdditionalHeader != value) {
                    _AdditionalHeader = value;
                    OnAdditionalHeaderChanged();
                }
            }
        }

        protected virtual void OnAdditionalHeaderChanged() {
            var handler = AdditionalHeaderChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Merge sets within this analysis
        /// </summary>
        public ReadOnlyObservableCollection<IMergeSetTreeViewModel> MergeSets {
            get; private set;
        }

        public event EventHandler IsExpandedChanged;
        private bool _IsExpanded;
        /// <summary>
        /// true if the tree node is expanded
        /// </summary>
        public bool IsExpanded {
            get {
                return _IsExpanded;
            }
            set {
                if(_IsExpanded!=value) {
                    _IsExpanded = value;
                    OnIsExpandedChanged();
                }
            }
        }

        protected virtual void OnIsExpandedChanged() {
            var handler = IsExpandedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true if the user is currently dragging a run that can be added to the Analysis.
        /// </summary>
        public event EventHandler IsDraggingCompatibleRunChanged;
        private bool _IsDraggingCompatibleRun;
        public bool IsDraggingCompatibleRun {
            get {
                return _IsDraggingCompatibleRun;
            }
            set {
                if (_IsDraggingCompatibleRun != value) {
                    _IsDraggingCompatibleRun = value;
                    OnIsDraggingCompatibleRunChanged();
                }
            }
        }
        protected virtual void OnIsDraggingCompatibleRunChanged() {
            var handler = IsDraggingCompatibleRunChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true if the user is currently dragging a run that cannot be added to the Analysis
        /// </summary>
        public event EventHandler IsDraggingIncompatibleRunChanged;
        private bool _IsDraggingIncompatibleRun;
        public bool IsDraggingIncompatibleRun {
            get {
                return _IsDraggingIncompatibleRun;
            }
            set {
                if (_IsDraggingIncompatibleRun != value) {
                    _IsDraggingIncompatibleRun = value;
                    OnIsDraggingIncompatibleRunChanged();
                }
            }
        }

        protected virtual void OnIsDraggingIncompatibleRunChanged() {
            var handler = IsDraggingIncompatibleRunChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// true if this analysis is in 'Expert' mode.
        /// </summary>
        public event EventHandler IsInExpertModeChanged;
        public bool IsInExpertMode {
            get {
                return Model.IsInExpertMode;
            }
        }

        /// <summary>
        /// The tooltip text depends on IsInExpertMode, so its change notice is raised together with
        /// the mode change.
        /// </summary>
        protected virtual void OnIsInExpertModeChanged() {
            OnExpertModeTooltipChanged();
            var handler = IsInExpertModeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Allow the user to switch this analysis from 'Standard' mode to 'Expert' mode and vise-versa.
        /// </summary>
        public DelegateCommand<bool> SetExpertModeCommand {
            get; private set;
        }

        /// <summary>
        /// Adapt the text of the tooltip
        /// </summary>
        public event EventHandler ExpertModeTooltipChanged;
        public string ExpertModeTooltip {
            get {
                if(IsInExpertMode) {
                    return "Switch this Analysis-Set to Standard Mode";
                }
                return "Switch this Analysis-Set to Expert Mode";
            }
        }

        protected virtual void OnExpertModeTooltipChanged() {
            var handler = ExpertModeTooltipChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Tracks state of the in-place name editor.
        /// Stepping down doesn't achieve it because the when the editor looses
        /// focus the textbox change the content again.
        /// Therefore this property lets the control change the state properly.
        /// </summary>
        public DelegateCommand<EditingNameWorkflowStep> NameEditingRequestCommand {
            get;
            private set;
        }

        /// <summary>
        /// flag identifying the current node is in name-editing mode
        /// </summary>
        public event EventHandler IsEditingNameInViewChanged;
        private EditingNameWorkflowStep _IsEditingNameInView;
        public EditingNameWorkflowStep IsEditingNameInView {
            get {
                return _IsEditingNameInView;
            }
            set {
                if (_IsEditingNameInView != value) {
                    _IsEditingNameInView = value;
                    OnIsEditingNameInViewChanged();
                }
            }
        }

        protected virtual void OnIsEditingNameInViewChanged() {
            var handler = IsEditingNameInViewChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The command called when dragging a Merge-Set
        /// </summary>
        public IDragDropCommand DragDropMergeSetCommand {
            get;
            private set;
        }

        public TargetKdValueDefinition CurrentTargetValueDefinition {
            get;
            set;
        }

        public IList<TargetKdValueDefinition> AvailableTargetValueDefinitions {
            get;
        } = new List<TargetKdValueDefinition>();

        /// <summary>
        /// Changes the underlying model analysis mode to MST.
        /// </summary>
        public DelegateCommand ChangeAnalysisModeToMSTCommand {
            get;
        }

        /// <summary>
        /// Changes the underlying model analysis mode to InitialFluorescence.
        /// </summary>
        public DelegateCommand ChangeAnalysisModeToIniFluoCommand {
            get;
        }

        #endregion

        #region private attribute(s)
        private readonly IDraggingContext _draggingContext;
        private readonly CollectionSynchronizer<MergeSetModel, IMergeSetTreeViewModel> _mergeSetsSynchronizer;
        private readonly CollectionItemDisposer _mergeSetDisposer;
        private readonly RangeObservableCollection<IMergeSetTreeViewModel> _mergeSets;
        private readonly ITaskPosponerUser _zoomExtentPostponerContext;
        #endregion

        #region construction and initialization
        /// <summary>
        /// Constructs UI representation of an analysis design
        /// </summary>
        /// <param name="model">The analysis, the view should display.</param>
        /// <param name="draggingContext">The dragging context.</param>
        public AnalysisTreeViewModel(AnalysisModel model, IDraggingContext draggingContext) {
            // The dragging context must be stored before subscribing to DraggingChanged, since the
            // handler reads it.
            _draggingContext = draggingContext;
            Model = model; 
            _mergeSets = new RangeObservableCollection<IMergeSetTreeViewModel>();
            // Consumers get a read-only view; the writable collection is filled only by the
            // synchronizer.
            MergeSets = _mergeSets.ToReadOnly();
            // The disposer is built over MergeSets, so it tracks the child view models the
            // synchronizer adds and removes.
            _mergeSetDisposer = new CollectionItemDisposer(MergeSets);
            var viewModel = GlobalFactory.Instance.Resolve<MainWindowViewModel>();
            // A child postponer context lets mode changes here defer the zoom without affecting
            // other postponer users.
            _zoomExtentPostponerContext = viewModel.TaskPostponerContext.CreateChild();
            // One MergeSetTreeViewModel is created for each merge set model, and the collection
            // follows the model's list.
            _mergeSetsSynchronizer = new CollectionSynchronizer<MergeSetModel, IMergeSetTreeViewModel> (model.MergeSets, _mergeSets, mergeSetModel => new MergeSetTreeViewModel(mergeSetModel, model, draggingContext));
            TimeStamp = Model.UtcTimestamp.ToLocalTime();
            Model.CaptionChanged += OnNameChanged;
            Model.IsInExpertModeChanged += ModelOnIsInExpertModeChanged;
            Model.AnalysisSetModeChanged += ModelOnAnalysisSetModeChanged;

            _draggingContext.DraggingChanged += DraggingContextOnDraggingChanged;

            // New nodes start expanded and not in name-editing mode.
            IsExpanded = true;
            IsEditingNameInView = EditingNameWorkflowStep.NotEditing;
            SetExpertModeCommand = new DelegateCommand<bool>(SetExpertModeWithCommand);
            NameEditingRequestCommand = new DelegateCommand<EditingNameWorkflowStep>(editingContext => IsEditingNameInView = editingContext);
            // The command works directly on the model's merge set list, so a reorder is applied to
            // the model and the synchronizer mirrors it into MergeSets.
            DragDropMergeSetCommand = new DragDropCommand<MergeSetModel>(model.MergeSets);
            // Each mode command can run only when the analysis is not already in that mode;
            // ModelOnAnalysisSetModeChanged re-queries this.
            ChangeAnalysisModeToMSTCommand = new DelegateCommand(ChangeAnalysisModeToMST, () => Model.AnalysisSetMode != AnalysisSetMode.MST);
            ChangeAnalysisModeToIniFluoCommand = new DelegateCommand(ChangeAnalysisModeToIniFluo, () => Model.AnalysisSetMode != AnalysisSetMode.InitialFluorescence);
        }
        #endregion

        public AnalysisModel Model { get; set; }

        private void DraggingContextOnDraggingChanged(object sender, EventArgs eventArgs) {
            // Once a drag ends, all drag hints are cleared, whatever was being dragged.
            if(!_draggingContext.IsDragging) {
                IsDraggingCompatibleRun = false;
                IsDraggingIncompatibleRun = false;
                AdditionalHeader = null;
            } else {
                // Only dragged runs change the hints; other dragged items leave the previous state
                // as it is.
                var draggedProjectItemModel = _draggingContext.DraggedProjectItemModel as RunModel;
                if(draggedProjectItemModel != null) {
                    if(Model.CanAppendRun(draggedProjectItemModel)) {
                        IsDraggingCompatibleRun = true;
                        IsDraggingIncompatibleRun = false;
                        // When an existing merge set can also take the run, the header says that
                        // dropping on the analysis makes a new merge set instead.
                        if(Model.MergeSets.Any(mergeSet => mergeSet.CanAppendRun(draggedProjectItemModel))) {
                            AdditionalHeader = "Drag Run here to create a new Merge-Set for this Run";
                        } else {
                            AdditionalHeader = "Drag Run here to add it to the Analysis-Set";
                        }
                    } else {
                        IsDraggingCompatibleRun = false;
                        IsDraggingIncompatibleRun = true;
                        AdditionalHeader = null;
                    }
                }
            }
        }
        /// <summary>
        /// Reason shown when a dragged run cannot be added to the Analysis
        /// </summary>
        public string RunDraggingIncompatibilityReason {
            get { return "Run is already in this Analysis"; }
        }
        #region cleanup

        /// <summary>
        /// Unsubscribing from the model and the dragging context is needed so that a long-lived
        /// model or context does not keep this view model alive.
        /// </summary>
        public void Dispose() {
            // Child view models are disposed before the synchronizer stops feeding the collection.
            MergeSets.ForEach(mergeSet => mergeSet.Dispose()); 
            _mergeSetsSynchronizer.Dispose();
            _mergeSetDisposer.Dispose();
            Model.CaptionChanged -= OnNameChanged;
            Model.IsInExpertModeChanged -= ModelOnIsInExpertModeChanged;
            Model.AnalysisSetModeChanged -= ModelOnAnalysisSetModeChanged;
            _draggingContext.DraggingChanged -= DraggingContextOnDraggingChanged;
        }
        #endregion

        private void ModelOnIsInExpertModeChanged(object sender, EventArgs eventArgs) {
            OnIsInExpertModeChanged();
        }

        private void SetExpertModeWithCommand(bool newExpertMode) {
            // Returns early when the mode is unchanged, so no empty undo group and no alert are
            // created.
            if (IsInExpertMode == newExpertMode) {
                return;
            }

            // Everything below is grouped, so a single undo restores both the strategy and the
            // expert flag.
            using (UndoManager.Instance.StartGroupCommand("Toggle Expert Mode")) {
                // Strategies are reset only when leaving expert mode; entering it keeps the
                // current settings.
                if (IsInExpertMode) {
                    // The MST and Initial Fluorescence checks exclude each other because each
                    // depends on the current AnalysisSetMode, so at most one strategy is reset.
                    bool doReEvaluationOfMSTRegions = Model.AnalysisSetMode == AnalysisSetMode.MST && (Model.HotColdRegionModel.HotColdRegionMode != HotColdRegionState.DefaultOnTime);
                    bool doInitialFluoStrategyReEvaluation = Model.AnalysisSetMode == AnalysisSetMode.InitialFluorescence && ((IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes)Model.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy != IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1);
                    if (doReEvaluationOfMSTRegions || doInitialFluoStrategyReEvaluation) {
                        var alertManager = GlobalFactory.Instance.Resolve<ErrorManager>();
                        var alert = new AlertElement {AlertType = AlertType.Information};
                        if (doReEvaluationOfMSTRegions) {
                            string standardModeMSTEvaluationStrategy = HotColdRegionModel.DoseResponseRegionTypeToString(HotColdRegionState.DefaultOnTime);
                            alert.Name = "MST Strategy";
                            alert.Description = "Switching from Expert mode to \"Standard\" mode will change the MST Evaluation strategy to \"" +
                                                standardModeMSTEvaluationStrategy + "\". This will have an impact on the analysis results";
                            UndoManager.SetProperty(Model.HotColdRegionModel, () => Model.HotColdRegionModel.HotColdRegionMode, HotColdRegionState.DefaultOnTime,
                                "MST Evaluation Strategy re-initialization");
                        }else {
                            string standardModeInitialFluorescenceStrategy = InitialFluorescenceResponseEvaluatorModel.DoseResponseStrategyToString(IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1);
                            alert.Name = "Initial Fluorescence Strategy";
                            alert.Description =
                                "Switching from Expert mode to \"Standard\" mode will change the Initial Fluorescence Evaluation strategy to \"" +
                                standardModeInitialFluorescenceStrategy +
                                "\". This will have an impact on the analysis results";
                            UndoManager.SetProperty(Model.InitialFluorescenceResponseEvaluatorModel, () => Model.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy,
                                (IniFluoEvaluationStrategyType)IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1,
                                "Initial Fluorescence Evaluation Strategy re-initialization");
                        }
                        // An info alert tells the user that results will change; it is raised only
                        // when a strategy was actually reset.
                        alertManager.Alerts.Add(alert);
                    }
                }
                // The mode flag is set last, so any strategy reset is already applied when
                // listeners react to IsInExpertModeChanged.
                UndoManager.SetProperty(Model, () => Model.IsInExpertMode,
                    newExpertMode, "Switch expert mode on analysis");
            }
        }
        /// <summary>
        /// Changes the mode to MST
        /// </summary>
        private void ChangeAnalysisModeToMST() {
            ChangeAnalysisMode(AnalysisSetMode.MST);
        }

        /// <summary>
        /// Changes the mode to InitialFluorescence
        /// </summary>
        private void ChangeAnalysisModeToIniFluo() {
            ChangeAnalysisMode(AnalysisSetMode.InitialFluorescence);
        }

        /// <summary>
        /// Changes the mode of the analysis set with the undo manager.
        /// Postpones the zoom to all for the Undo/Redo operation.
        /// This operation is required to satisfy the users need to see if this analysis is likely to succueed.
        /// </summary>
        /// <param name="analysisSetMode">The analysis mode.</param>
        private void ChangeAnalysisMode(AnalysisSetMode analysisSetMode) {
            // The wrapper opens a postponer task context around execution, undo and redo, so the
            // zoom-to-extent is deferred for each of them.
            var changeCommand = new UsingClauseUndoableCommand(PropertyUndoableCommand.CreatePropertyUndoableCommand(Model, () => Model.AnalysisSetMode, analysisSetMode,
                $"Change analysis set mode to {analysisSetMode}"),
                () => _zoomExtentPostponerContext.StartTaskContext());
            UndoManager.Instance.AddCommandAndExecute(changeCommand);
        }
        private void ModelOnAnalysisSetModeChanged(object sender, EventArgs eventArgs) {
            // Both commands' CanExecute depend on the mode, so both must be re-queried, including
            // after undo or redo.
            ChangeAnalysisModeToMSTCommand.RaiseCanExecuteChanged();
            ChangeAnalysisModeToIniFluoCommand.RaiseCanExecuteChanged();
        }
    }
}
