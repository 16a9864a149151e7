/*
 * Builds the dose-response step of an affinity analysis. It keeps two chart series collections in
 * step with the current analysis: one for MST traces, and one for dose-response points with their
 * fitted curves. It also exports the shown data to workbooks, CSV files or chart images. Changes
 * to projects, analyses, runs, MST models and merge sets arrive through context events and
 * collection helpers. Each added model gets an entry in _affinityModelHashes, and its chart data
 * carries that hash as the z value, so a chart hit test can map back to a model and select it.
 * Curve data comes from computation nodes that are filled asynchronously under loading counters
 * and chart suspenders, and each fill task is handed to a postponer whose registered action raises
 * ZoomExtentRequested. Registration must stay paired with unregistration: the Changing events tear
 * down the old analysis or project while it is still current, and the Changed events build up the
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoZo;
using Math = System.Math;
using BrinoZo.IO;
using OfficeOpenXml;

namespace AffinityAnalysis.ViewModel
{
    /// <summary>
    /// RaisePropertyChanged is used throughout but defined above this class in
    /// BaseWorkflowStepViewModel. Name reports the step caption.
    /// </summary>
    public class DoseResponseFitViewModel : BaseWorkflowStepViewModel
    {
        #region Fields

        /// <summary>
        /// Binds each merge set's merged dose-response computation node to a pair of
        /// HlczDataSeries, one for included points and one for outliers.
        /// UpdateMergedDoseResponseSeriesAndRegisterTask, passed in the constructor, is the
        /// callback that refills such a pair.
        /// </summary>
        private readonly DoseResponseFit.ComputationNodesAndOutputDataManager<BrinoZo.ComputationNode<System.Collections.Generic.List<LanveRo.Model.PipelineModel.MergedDoseResponsePointValue>>, DoseResponseFit.ComputationNodeOutputDataWithOutliers<Framework.HlczDataSeries, LanveRo.Model.MergeSetModel>> _mergedDoseResponseManager;

        /// <summary>
        /// Does the same for the shifted node, whose value is a list of per-run point lists. It
        /// fills two XyzDataSeries through UpdateDoseResponseSeriesAndRegisterTask.
        /// </summary>
        private readonly DoseResponseFit.ComputationNodesAndOutputDataManager<BrinoZo.ComputationNode<System.Collections.Generic.List<System.Collections.Generic.List<LanveRo.Model.PipelineModel.DoseResponsePointValue>>>, DoseResponseFit.ComputationNodeOutputDataWithOutliers<SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>, LanveRo.Model.MergeSetModel>> _doseResponseManager;

        /// <summary>
        /// Hands out one ticket per MST model queued for loading. OnNewMSTModelsAsync checks after
        /// its awaits whether the ticket still exists. OnRemovedMSTModels invalidates tickets and
        /// gets back the models that were already processed.
        /// </summary>
        private readonly Framework.ProjectItemTicketManager<LanveRo.Model.MSTModel> _mstModelsTickets = new Framework.ProjectItemTicketManager<LanveRo.Model.MSTModel>();

        /// <summary>
        /// Maps the GetHashCode value of each registered merge set, run and MST model to the model
        /// itself. Chart data series store that hash as their z value, and GetModelFromHash turns a
        /// hit point's z value back into the model.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, object> _affinityModelHashes = new System.Collections.Generic.Dictionary<int, object>();

        /// <summary>
        /// Holds the trace view model shown for each MST model. OnRemovedMSTModels disposes entries
        /// from it, and both trace exports read only the entries whose view model is visible.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<LanveRo.Model.MSTModel, Charts.DoseResponseMSTTraceViewModel> _mstModelToViewModel = new System.Collections.Generic.Dictionary<LanveRo.Model.MSTModel, Charts.DoseResponseMSTTraceViewModel>();

        /// <summary>
        /// Holds, per merge set, the fit-equation collection helper and the fit-curve objects
        /// registered by OnNewFitEquationModel. An entry must exist before any fit equation of that
        /// merge set is added or removed, because both handlers index it directly. The exports
        /// iterate this dictionary to decide which merge sets to write.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<LanveRo.Model.MergeSetModel, MergeSetAssociatedDataToDispose> _mergeSetAssociatedDataToDispose = new System.Collections.Generic.Dictionary<LanveRo.Model.MergeSetModel, MergeSetAssociatedDataToDispose>();

        /// <summary>
        /// Counts overlapping MST trace loads: each StartLoading scope adds one while it is open.
        /// Its IsLoadingChanged event raises both IsLoadingMSTCurves and IsDisplayLoadingMSTCurves.
        /// </summary>
        private readonly BrinoZo.LoadingFlagCounter _isLoadingMSTCurves;

        /// <summary>
        /// Counts the merged and shifted dose-response refills running at the same time. It drives
        /// IsLoadingDoseResponseCurves and IsDisplayLoadingDoseResponseCurves.
        /// </summary>
        private readonly BrinoZo.LoadingFlagCounter _isLoadingDoseResponseCurves;

        /// <summary>
        /// These three helpers watch the current analysis's MST, run and merge-set collections and
        /// call the matching OnNew and OnRemoved handlers on later changes. RegisterAnalysis
        /// replaces them on each register and disposes them on unregister.
        /// </summary>
        private BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.MSTModel> _mstCollectionChangedHelper;

        private BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.RunModel> _runCollectionChangedHelper;

        private BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.MergeSetModel> _mergeSetCollectionChangedHelper;

        /// <summary>
        /// Follows the current project's Analyses collection, so that an analysis added later also
        /// gets its MergeSets hooked to OnMergeSetsChanged.
        /// </summary>
        private BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.AnalysisModel> _analysisHelper = null;

        /// <summary>
        /// Receives each chart update task started here through OnNewTask. StartTaskContext scopes
        /// are opened around batches of changes. OnZoomExtentRequested is the action registered
        /// with it.
        /// </summary>
        private readonly Framework.ITaskPosponerUser _zoomExtentTaskPostponerContext;

        /// <summary>
        /// Supplies the save-file dialog for the raw-data exports. It is resolved from
        /// GlobalFactory rather than passed to the constructor.
        /// </summary>
        private readonly LanbeLix.IIOService _ioService;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Wires the step in an order that matters. First come the series collections, fit view
        /// models and postponer action, then the loading counters and series managers that the
        /// callbacks use, then commands and context handlers, and finally the project and the
        /// analysis. RegisterAnalysis must follow the creation of the suspender requesters, because
        /// OnNewMSTModelsAsync, which it starts, asks MSTSuspenderRequester for a suspender before
        /// its first await completes.
        /// </summary>
        public DoseResponseFitViewModel(ProjectTree.ProjectTreeViewModel projectTreeViewModel, ApplicationContext applicationContext, Framework.ProjectManager projectManager, Framework.ITaskPosponerUser zoomExtentTaskPostponerContext, BrinoZo.DelegateCommand generateReportCommand)
        {
            ProjectTree = projectTreeViewModel;
            Context = applicationContext;
            ProjectManager = projectManager;
            GenerateReportCommand = generateReportCommand;

            MSTChartSeries = new BrinoZo.RangeObservableCollection<LanbeLix.SciChart.INTRenderableSeriesViewModel>();
            DoseResponseChartSeries = new BrinoZo.RangeObservableCollection<LanbeLix.SciChart.INTRenderableSeriesViewModel>();
            // Each fit view model is built for one fit equation type. RegisterAnalysis copies the
            // current analysis's UseKdFit and UseHillFit flags into them.
            KdFitViewModel = new DoseResponseFit.FitEquationViewModel(PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes.kd, Context);
            HillFitViewModel = new DoseResponseFit.FitEquationViewModel(PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes.hill, Context);
            _ioService = GlobalFactory.Instance.Resolve<LanbeLix.IIOService>();
            _zoomExtentTaskPostponerContext = zoomExtentTaskPostponerContext;
            // The postponer keeps OnZoomExtentRequested as its action, which is how
            // ZoomExtentRequested gets raised from within this class.
            _zoomExtentTaskPostponerContext.RegisterAction(OnZoomExtentRequested);


        var chartSeriesSorter = new Charts.ChartSeriesWithOutliersSorter(MSTChartSeries);


            _isLoadingMSTCurves = new BrinoZo.LoadingFlagCounter();
            // Each counter gets two handlers. The first raises the plain loading flag. The second,
            // added below, raises the display flag, which also depends on IsAnalysesLoaded.
            _isLoadingMSTCurves.IsLoadingChanged += (sender, args) => RaisePropertyChanged(() => IsLoadingMSTCurves);

            _isLoadingDoseResponseCurves = new BrinoZo.LoadingFlagCounter();
            _isLoadingDoseResponseCurves.IsLoadingChanged += (sender, args) => RaisePropertyChanged(() => IsLoadingDoseResponseCurves);

            _isLoadingMSTCurves.IsLoadingChanged += (sender, args) => RaisePropertyChanged(() => IsDisplayLoadingMSTCurves);
            _isLoadingDoseResponseCurves.IsLoadingChanged += (sender, args) => RaisePropertyChanged(() => IsDisplayLoadingDoseResponseCurves);

            // The callbacks passed here are how computation node values reach the chart data
            // series. Each callback starts an async refill and registers its task with the
            // postponer.
            _mergedDoseResponseManager = new DoseResponseFit.ComputationNodesAndOutputDataManager<BrinoZo.ComputationNode<System.Collections.Generic.List<LanveRo.Model.PipelineModel.MergedDoseResponsePointValue>>, DoseResponseFit.ComputationNodeOutputDataWithOutliers<Framework.HlczDataSeries, LanveRo.Model.MergeSetModel>>(UpdateMergedDoseResponseSeriesAndRegisterTask);

            _doseResponseManager = new DoseResponseFit.ComputationNodesAndOutputDataManager<BrinoZo.ComputationNode<System.Collections.Generic.List<System.Collections.Generic.List<LanveRo.Model.PipelineModel.DoseResponsePointValue>>>, DoseResponseFit.ComputationNodeOutputDataWithOutliers<SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>, LanveRo.Model.MergeSetModel>>(UpdateDoseResponseSeriesAndRegisterTask);

            // Both strategy commands can execute only while an analysis is current.
            // RegisterAnalysis calls RaiseCanExecuteChanged after each switch so bound controls
            // query this again.
            ChangeMSTEvaluationStrategyCommand = new BrinoZo.DelegateCommand<LanveRo.Model.PipelineModel.HotColdRegionState>(ChangeMSTEvaluationStrategyWithCommand, state => CurrentAnalysis != null);
            ChangeInitialFluorescenceEvaluationStrategyCommand = new BrinoZo.DelegateCommand<PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes>(ChangeInitialFluorescenceEvaluationStrategyWithCommand, state => CurrentAnalysis != null);

            // The bool argument picks the normalized trace (true) or the raw trace (false) in
            // ExportCurrentTraceRawData and in the writers it calls.
            ExportTraceRawDataCommand = new BrinoZo.DelegateCommand<bool>(ExportCurrentTraceRawData);

            // The two MST chart exports share ExportProjectMSTTracesChart and differ in the last
            // flag and in going through a save dialog or the clipboard. IsAnalysisSetModeMST is
            // read when a command runs, not when the lambda is built.
            ExportMSTTracesChartOxyCommand = new BrinoZo.DelegateCommand(() => Export.OxyExport.ExportWithDialog(projectManager, CurrentAnalysis, "MSTTraceChart", fileInfo => Export.OxyExport.ExportProjectMSTTracesChart(fileInfo, _mstModelToViewModel, Context, IsAnalysisSetModeMST, true, false)));
            ExportMSTTracesChartToClipBoardCommand = new BrinoZo.DelegateCommand(() => Export.OxyExport.ClipboardGraphWithoutDialog(fileInfo => Export.OxyExport.ExportProjectMSTTracesChart(fileInfo, _mstModelToViewModel, Context, IsAnalysisSetModeMST, true, true)));

            ExportDoseResponseRawDataGroupedCommand = new BrinoZo.DelegateCommand(ExportCurrentDoseResponseRawDataGrouped);
            ExportDoseResponseRawDataFlatCommand = new BrinoZo.DelegateCommand(ExportCurrentDoseResponseRawDataFlat);

            // The dose-response chart exports pass _mergeSetAssociatedDataToDispose, so the
            // exported chart covers the merge sets and fit curves registered here, the same data
            // that ExportCurrentViewToTempOxyFile uses.
            ExportDRTracesChartOxyCommand = new BrinoZo.DelegateCommand(() => Export.OxyExport.ExportWithDialog(projectManager, CurrentAnalysis, "DoseResponseChart", fileInfo => Export.OxyExport.ExportCurrentDoseResponseTrace(fileInfo, _mergeSetAssociatedDataToDispose, Context, false)));
            GenerateReportCommand = generateReportCommand;
            ExportDoseResponseChartToClipboardCommand = new BrinoZo.DelegateCommand(() => Export.OxyExport.ClipboardGraphWithoutDialog(fileInfo => Export.OxyExport.ExportCurrentDoseResponseTrace(fileInfo, _mergeSetAssociatedDataToDispose, Context, true)));
            GenerateReportCommand = generateReportCommand;
            // A change made in a fit view model is written to the analysis through UseKdFit or
            // UseHillFit. The analysis then raises its own event, and that handler copies the flag
            // back and raises the property for the view.
            KdFitViewModel.UseFitEquationChanged += (sender, args) => UseKdFit = KdFitViewModel.UseFitEquation;
            HillFitViewModel.UseFitEquationChanged += (sender, args) => UseHillFit = HillFitViewModel.UseFitEquation;


            // Both Changing and Changed are needed. Changing unregisters while CurrentAnalysis
            // still refers to the old analysis and the aggregator still lists its items; Changed
            // registers the new analysis.
            Context.CurrentAnalysisChanging += OnCurrentAnalysisChanging;
            Context.CurrentAnalysisChanged += OnCurrentAnalysisChanged;
            Context.SelectedItemChanged += ContextOnSelectedItemChanged;
            Context.CurrentMergeSetChanged += OnCurrentMergeSetChanged;

            // The selected-point series is added once, before any merge set. Outlier series
            // inserted at index 0 later end up ahead of it, and all other merge-set series are
            // appended behind it.
            DoseResponseChartSeries.Add(new DoseResponseFit.SelectedDoseResponsePointViewModel(Context));
            // CurrentProjectChanging fires while ProjectManager.CurrentProject is still the old
            // project, so its hooks can be removed. CurrentProjectChanged then hooks the new one.
            projectManager.CurrentProjectChanging += (sender, args) => RegisterProject(ProjectManager.CurrentProject, false);
            projectManager.CurrentProjectChanged += (sender, args) => RegisterProject(ProjectManager.CurrentProject, true);
            // Hooks the project that is current at construction, if there is one; RegisterProject
            // returns at once on null.
            RegisterProject(ProjectManager.CurrentProject, true);

            // Charts bind to these requesters. The async loaders await GetSuspenderAsync and hold
            // the returned suspender while they refill data series.
            MSTSuspenderRequester = new SciChartHelpers.AwaitableSciChartSurfaceSuspenderRequester();
            DoseResponseSuspenderRequester = new SciChartHelpers.AwaitableSciChartSurfaceSuspenderRequester();

            // Registers the analysis that is current at construction. As on the event path,
            // nothing happens when no analysis is current.
            RegisterAnalysis(true);

        }

        #endregion

        #region Public Properties
        public override string Name => "Dose Response Fit";
        public ProjectTree.ProjectTreeViewModel ProjectTree { get; private set; }
        public ApplicationContext Context { get; private set; }
        public Framework.ProjectManager ProjectManager { get; private set; }
        public BrinoZo.RangeObservableCollection<LanbeLix.SciChart.INTRenderableSeriesViewModel> MSTChartSeries { get; private set; }
        public BrinoZo.RangeObservableCollection<LanbeLix.SciChart.INTRenderableSeriesViewModel> DoseResponseChartSeries { get; private set; }

        public BrinoZo.DelegateCommand<LanveRo.Model.PipelineModel.HotColdRegionState> ChangeMSTEvaluationStrategyCommand { get; private set; }
        public BrinoZo.DelegateCommand<PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes> ChangeInitialFluorescenceEvaluationStrategyCommand { get; private set; }
        public BrinoZo.DelegateCommand ExportMSTTracesChartToClipBoardCommand { get; private set; }
        public BrinoZo.DelegateCommand<bool> ExportTraceRawDataCommand { get; private set; }
        public BrinoZo.DelegateCommand ExportDoseResponseChartToClipboardCommand { get; private set; }
        public BrinoZo.DelegateCommand ExportDoseResponseRawDataGroupedCommand { get; private set; }
        public BrinoZo.DelegateCommand ExportDoseResponseRawDataFlatCommand { get; private set; }
        public BrinoZo.DelegateCommand ExportMSTTracesChartOxyCommand { get; private set; }
        public BrinoZo.DelegateCommand ExportDRTracesChartOxyCommand { get; private set; }
        public BrinoZo.DelegateCommand GenerateReportCommand { get; private set; }

        public SciChartHelpers.AwaitableSciChartSurfaceSuspenderRequester MSTSuspenderRequester { get; private set; }
        public SciChartHelpers.AwaitableSciChartSurfaceSuspenderRequester DoseResponseSuspenderRequester { get; private set; }

        #endregion

        #region AnalysisProperty
        /// <summary>
        /// Read from the context on every access, so it changes as soon as the context does.
        /// Anything that must still see the old analysis runs from CurrentAnalysisChanging.
        /// </summary>
        public LanveRo.Model.AnalysisModel CurrentAnalysis => Context.CurrentAnalysis;

        private void OnCurrentAnalysisChanging(object sender, EventArgs eventArgs)
        {
            RegisterAnalysis(false);
        }

        private void OnCurrentAnalysisChanged(object sender, EventArgs eventArgs)
        {
            RegisterAnalysis(true);
            // The axis title depends on the merge sets of the current analysis, so it is refreshed
            // after each switch.
            RaisePropertyChanged(() => DoseResponseXAxisTitle);
        }

        private void OnCurrentMergeSetChanged(object sender, EventArgs eventArgs)
        {
            // With no current merge set the title is built from the analysis's merge sets, so any
            // change of current merge set can change it.
            RaisePropertyChanged(() => DoseResponseXAxisTitle);
        }

        /// <summary>
        /// Attaches (true) or detaches (false) the handlers, collection helpers and sub view models
        /// bound to CurrentAnalysis. The two branches mirror each other and must be kept in step
        /// when a subscription is added. With no current analysis it returns at once, so a switch
        /// from or to no analysis does nothing here.
        /// </summary>
        private void RegisterAnalysis(bool register)
        {
            if (CurrentAnalysis == null)
            {
                return;
            }

            // The using scope covers the whole batch, so the many update tasks started by
            // OnNewMergeSets and OnNewMSTModels all fall within one postponer context.
            using (_zoomExtentTaskPostponerContext.StartTaskContext())
            {
                if (register)
                {
                    // Copies the fit flags into the fit view models before subscribing, so the
                    // initial state does not depend on the analysis events.
                    KdFitViewModel.UseFitEquation = UseKdFit;
                    HillFitViewModel.UseFitEquation = UseHillFit;

                    CurrentAnalysis.UseKdFitEquationChanged += CurrentAnalysisOnUseKdFitEquationChanged;
                    CurrentAnalysis.UseHillFitEquationChanged += CurrentAnalysisOnUseHillFitEquationChanged;
                    CurrentAnalysis.AnalysisSetModeChanged += CurrentAnalysisOnAnalysisSetModeChanged;
                    // HotColdRegionViewModel is rebuilt for each analysis around its
                    // HotColdRegionModel and is disposed in the unregister branch.
                    HotColdRegionViewModel = new DoseResponseFit.HotColdRegionViewModel(CurrentAnalysis.HotColdRegionModel, _zoomExtentTaskPostponerContext);
                    HotColdRegionViewModel.MSTEvaluationStrategyChanged += HotColdRegionViewModelOnMSTEvaluationStrategyChanged;
                    // The helpers are created first and the explicit OnNew calls below replay the
                    // items already present. The helpers then report only later additions and
                    // removals.
                    _mstCollectionChangedHelper = BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.MSTModel>.Create(Context.CurrentAnalysisElementsAggregator.MSTModels, OnNewMSTModels, OnRemovedMSTModels);
                    _runCollectionChangedHelper = BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.RunModel>.Create(Context.CurrentAnalysisElementsAggregator.Runs, OnNewRuns, OnRemovedRuns);
                    _mergeSetCollectionChangedHelper = BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.MergeSetModel>.Create(Context.CurrentAnalysisElementsAggregator.MergeSets, OnNewMergeSets, OnRemovedMergeSets);
                    InitialFluorescenceEvaluatorViewModel = new DoseResponseFit.InitialFluorescenceResponseEvaluatorViewModel(CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel, Context.CurrentAnalysisElementsAggregator,_zoomExtentTaskPostponerContext);
                    // Seeds the evaluator with the current MST selection;
                    // ContextOnSelectedItemChanged keeps it updated afterwards.
                    InitialFluorescenceEvaluatorViewModel.MSTModel = Context.SelectedMST;
                    CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged += InitialFluorescenceResponseEvaluatorModelOnEvaluationStrategyChanged;
                    CurrentAnalysis.IsInExpertModeChanged += CurrentAnalysisOnIsInExpertModeChanged;
                    // Merge sets go first, then runs, then MST models; the unregister branch
                    // removes them in the opposite order.
                    OnNewMergeSets(Context.CurrentAnalysisElementsAggregator.MergeSets);
                    OnNewRuns(Context.CurrentAnalysisElementsAggregator.Runs);
                    OnNewMSTModels(Context.CurrentAnalysisElementsAggregator.MSTModels);
                }
                else
                {
                    // Uses the same aggregator collections, which still hold the outgoing
                    // analysis's items because this branch runs from CurrentAnalysisChanging.
                    OnRemovedMSTModels(Context.CurrentAnalysisElementsAggregator.MSTModels);
                    OnRemovedRuns(Context.CurrentAnalysisElementsAggregator.Runs);
                    OnRemovedMergeSets(Context.CurrentAnalysisElementsAggregator.MergeSets);
                    // The helpers are disposed only after the explicit removals, and the remaining
                    // subscriptions are detached after that.
                    _mstCollectionChangedHelper.Dispose();
                    _runCollectionChangedHelper.Dispose();
                    _mergeSetCollectionChangedHelper.Dispose();

                    CurrentAnalysis.UseKdFitEquationChanged -= CurrentAnalysisOnUseKdFitEquationChanged;
                    CurrentAnalysis.UseHillFitEquationChanged -= CurrentAnalysisOnUseHillFitEquationChanged;
                    CurrentAnalysis.AnalysisSetModeChanged -= CurrentAnalysisOnAnalysisSetModeChanged;
                    HotColdRegionViewModel.MSTEvaluationStrategyChanged -= HotColdRegionViewModelOnMSTEvaluationStrategyChanged;
                    HotColdRegionViewModel.Dispose();
                    // Clearing both sub view models means ContextOnSelectedItemChanged skips the
                    // evaluator until the next registration creates a new one.
                    HotColdRegionViewModel = null;
                    CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged -= InitialFluorescenceResponseEvaluatorModelOnEvaluationStrategyChanged;
                    InitialFluorescenceEvaluatorViewModel = null;
                    CurrentAnalysis.IsInExpertModeChanged -= CurrentAnalysisOnIsInExpertModeChanged;
                }

                // Properties derived from CurrentAnalysis are raised again in both branches,
                // because each of them reads the analysis afresh.
                RaisePropertyChanged(() => CurrentAnalysis);
                RaisePropertyChanged(() => MSTEvaluationStrategy);
                RaisePropertyChanged(() => InitialFluorescenceEvaluationStrategy);
                RaisePropertyChanged(() => ShowHotColdRegionManualHandles);
                RaisePropertyChanged(() => IsAnalysisSetModeMST);
                RaisePropertyChanged(() => IsAnalysisSetModeInitialFluorescence);
                RaisePropertyChanged(() => IsInExpertMode);
                RaisePropertyChanged(() => ShowIrrelevantAreaForFluorescenceAnalysis);
                RaisePropertyChanged(() => ShowLinearRegressionOfInitialFluorescence);
                RaisePropertyChanged(() => UseKdFit);
                RaisePropertyChanged(() => UseHillFit);

                ChangeMSTEvaluationStrategyCommand.RaiseCanExecuteChanged();
                ChangeInitialFluorescenceEvaluationStrategyCommand.RaiseCanExecuteChanged();

                // OnMergeSetsChanged reads neither argument; it is called with nulls here only to
                // refresh the visibility flags.
                OnMergeSetsChanged(null, null);

            }
        }

        /// <summary>
        /// Hooks (true) or unhooks (false) the project's Analyses collection and each analysis's
        /// MergeSets collection to OnMergeSetsChanged. Adding or removing analyses or merge sets
        /// anywhere in the project then refreshes the visibility flags. It returns at once for a
        /// null project.
        /// </summary>
        private void RegisterProject(LanveRo.Model.ProjectModel project, bool register)
        {
            if (project == null)
            {
                return;
            }

            if (register)
            {
                project.Analyses.CollectionChanged += OnMergeSetsChanged;
                // Existing analyses are hooked directly, and _analysisHelper calls OnNewAnalysis
                // and OnRemovedAnalysis for later changes to Analyses.
                ProjectManager.CurrentProject.Analyses.ForEach(OnNewAnalysis);
                _analysisHelper = BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.AnalysisModel>.Create(ProjectManager.CurrentProject.Analyses, OnNewAnalysis, OnRemovedAnalysis);
            }
            else
            {
                project.Analyses.CollectionChanged -= OnMergeSetsChanged;
                // Unhooks each analysis still in the collection; CurrentProject is still the
                // outgoing project because this branch runs from CurrentProjectChanging.
                ProjectManager.CurrentProject.Analyses.ForEach(OnRemovedAnalysis);
            }

            OnMergeSetsChanged(null, null);
        }

        private void OnNewAnalysis(LanveRo.Model.AnalysisModel newAnalysis)
        {
            newAnalysis.MergeSets.CollectionChanged += OnMergeSetsChanged;
        }
        
        private void OnRemovedAnalysis(LanveRo.Model.AnalysisModel removedAnalysis)
        {
            removedAnalysis.MergeSets.CollectionChanged -= OnMergeSetsChanged;
        }

        /// <summary>
        /// Refreshes every flag that depends on project or analysis contents. Because sender and e
        /// are never read, other methods call it with nulls.
        /// </summary>
        private void OnMergeSetsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(() => IsAnalysesLoaded);
            RaisePropertyChanged(() => IsDisplayContent);
            RaisePropertyChanged(() => IsDisplayLoadingMSTCurves);
            RaisePropertyChanged(() => IsDisplayLoadingDoseResponseCurves);
            RaisePropertyChanged(() => IsInExpertMode);
        }

        public bool IsLoadingMSTCurves => _isLoadingMSTCurves.IsLoading;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads: IsAnalysesLoaded, or at least one
        /// analysis and (more than one analysis or some analysis holding a merge set). Example: one
        /// analysis with no merge sets gives false; two empty analyses give true.
        /// </summary>
        public bool IsDisplayContent => IsAnalysesLoaded || ProjectManager.CurrentProject.Analyses.Count > 0 &&
        (ProjectManager.CurrentProject.Analyses.Count != 1 || ProjectManager.CurrentProject.Analyses.Any(analysis => analysis.MergeSets.Count != 0));

        /// <summary>
        /// The loading overlays show only while loading and while the current analysis holds merge
        /// sets.
        /// </summary>
        public bool IsDisplayLoadingMSTCurves => IsLoadingMSTCurves && IsAnalysesLoaded;

        public bool IsDisplayLoadingDoseResponseCurves => IsLoadingDoseResponseCurves && IsAnalysesLoaded;


        /// <summary>
        /// True exactly when an analysis is current and it holds at least one merge set. A null
        /// analysis and an empty merge-set collection both give false.
        /// </summary>
        public bool IsAnalysesLoaded
        {
            get
            {
                if (Context.CurrentAnalysis == null || Context.CurrentAnalysis.MergeSets.Count == 0)
                {
                    return false;
                }

                return Context.CurrentAnalysis.MergeSets.Count > 0;
            }
        }

        public bool IsLoadingDoseResponseCurves => _isLoadingDoseResponseCurves.IsLoading;

        #endregion

        #region HotColdRegionHelper

        /// <summary>
        /// Without an analysis this falls back to Manual; IsAnalysisSetModeMST is then false as
        /// well, so the manual handles stay hidden.
        /// </summary>
        public LanveRo.Model.PipelineModel.HotColdRegionState MSTEvaluationStrategy  => CurrentAnalysis == null ? LanveRo.Model.PipelineModel.HotColdRegionState.Manual :  CurrentAnalysis.HotColdRegionModel.HotColdRegionMode;

        /// <summary>
        /// Changes the MST evaluation strategy through the undo manager so the user can undo it. It
        /// returns quietly when no analysis is current, even though CanExecute already blocks that
        /// case.
        /// </summary>
        private void ChangeMSTEvaluationStrategyWithCommand(LanveRo.Model.PipelineModel.HotColdRegionState strategy)
        {
            if (CurrentAnalysis == null)
            {
                return;
            }

            // The property command sets HotColdRegionMode to the strategy. StartTaskContext is
            // passed as a method group, not called, so the wrapper receives a way to open a
            // postponer context itself instead of a context that is already open.
            var cmd = new BrinoZo.UndoRedo.UsingClauseUndoableCommand(BrinoZo.UndoRedo.PropertyUndoableCommand.CreatePropertyUndoableCommand(CurrentAnalysis.HotColdRegionModel, () => CurrentAnalysis.HotColdRegionModel.HotColdRegionMode, strategy, "Change MST Evaluation Strategy Mode"), _zoomExtentTaskPostponerContext.StartTaskContext);
            // AddCommandAndExecute records the command on the undo stack and runs it in the same
            // call.
            BrinoZo.UndoRedo.UndoManager.Instance.AddCommandAndExecute(cmd);
        }

        /// <summary>
        /// The manual handles depend on the strategy, so both properties are raised when the
        /// hot/cold view model reports a strategy change.
        /// </summary>
        private void HotColdRegionViewModelOnMSTEvaluationStrategyChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => MSTEvaluationStrategy);
            RaisePropertyChanged(() => ShowHotColdRegionManualHandles);
        }

        /// <summary>
        /// Without an analysis this reports IniFluoOfManualRegion. Otherwise the model's
        /// IniFluoEvaluationStrategyType is cast to the enum, and the command below casts in the
        /// opposite direction.
        /// </summary>
        public PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes InitialFluorescenceEvaluationStrategy => CurrentAnalysis == null ? PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfManualRegion : (PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes) CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy;

        private void ChangeInitialFluorescenceEvaluationStrategyWithCommand(PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes strategy)
        {
            if (CurrentAnalysis == null)
            {
                return;
            }

            // Same undoable pattern as the MST strategy command, applied to the evaluator model's
            // EvaluationStrategy after converting the enum back to IniFluoEvaluationStrategyType.
            var cmd = new BrinoZo.UndoRedo.UsingClauseUndoableCommand(BrinoZo.UndoRedo.PropertyUndoableCommand.CreatePropertyUndoableCommand(CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel, () => CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy, (PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType)strategy, "Change Initial Fluorescence Evaluation Strategy Mode"), _zoomExtentTaskPostponerContext.StartTaskContext);
            BrinoZo.UndoRedo.UndoManager.Instance.AddCommandAndExecute(cmd);
        }
        #endregion

        #region FitEquationHelper

        public DoseResponseFit.FitEquationViewModel KdFitViewModel { get; private set; }

        public DoseResponseFit.FitEquationViewModel HillFitViewModel { get; private set; }

        /// <summary>
        /// Reads false without an analysis. The setter writes straight to CurrentAnalysis and
        /// therefore expects an analysis to be current. The view learns of the change through
        /// CurrentAnalysisOnUseKdFitEquationChanged, not through this setter.
        /// </summary>
        public bool UseKdFit
        {
            get { return CurrentAnalysis != null && CurrentAnalysis.UseKdFitEquation; }
            set { CurrentAnalysis.UseKdFitEquation = value; }
        }

        /// <summary>
        /// Copies the analysis flag into KdFitViewModel and raises UseKdFit, completing the round
        /// trip that starts in KdFitViewModel.UseFitEquationChanged.
        /// </summary>
        private void CurrentAnalysisOnUseKdFitEquationChanged(object sender, EventArgs eventArgs)
        {
            KdFitViewModel.UseFitEquation = UseKdFit;
            RaisePropertyChanged(() => UseKdFit);
        }

        public bool UseHillFit
        {
            get { return CurrentAnalysis != null && CurrentAnalysis.UseHillFitEquation; }
            set { CurrentAnalysis.UseHillFitEquation = value; }
        }

        /// <summary>
        /// Hill counterpart of the kd handler above: it syncs HillFitViewModel and raises
        /// UseHillFit.
        /// </summary>
        private void CurrentAnalysisOnUseHillFitEquationChanged(object sender, EventArgs eventArgs)
        {
            HillFitViewModel.UseFitEquation = UseHillFit;
            RaisePropertyChanged(() => UseHillFit);
        }

        #endregion FitEquationHelper

        #region Handles


        private DoseResponseFit.HotColdRegionViewModel _HotColdRegionViewModel;
        /// <summary>
        /// Replaced only by RegisterAnalysis, and null between analyses. The reference check avoids
        /// raising PropertyChanged when the same instance is assigned again.
        /// </summary>
        public DoseResponseFit.HotColdRegionViewModel HotColdRegionViewModel
        {
            get { return _HotColdRegionViewModel; }
            private set
            {
                if (_HotColdRegionViewModel != value)
                {
                    _HotColdRegionViewModel = value;
                    RaisePropertyChanged(() => HotColdRegionViewModel);
                }
            }
        }

        private DoseResponseFit.InitialFluorescenceResponseEvaluatorViewModel _InitialFluorescenceEvaluatorViewModel;
        /// <summary>
        /// The setter is public, but this class assigns it only in RegisterAnalysis; it is null
        /// while no analysis is registered.
        /// </summary>
        public DoseResponseFit.InitialFluorescenceResponseEvaluatorViewModel InitialFluorescenceEvaluatorViewModel
        {
            get { return _InitialFluorescenceEvaluatorViewModel; }
            set
            {
                if (_InitialFluorescenceEvaluatorViewModel != value)
                {
                    _InitialFluorescenceEvaluatorViewModel = value;
                    RaisePropertyChanged(() => InitialFluorescenceEvaluatorViewModel);
                }
            }
        }

        public event EventHandler ZoomExtentRequested;

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed between the
        /// check and the call cannot lead to invoking null.
        /// </summary>
        protected void OnZoomExtentRequested()
        {
            var handler = ZoomExtentRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        #endregion Handles

        #region Properties

        /// <summary>
        /// Both mode flags are false without an analysis, so neither the MST parts nor the
        /// initial-fluorescence parts are shown then.
        /// </summary>
        public bool IsAnalysisSetModeMST => CurrentAnalysis != null && CurrentAnalysis.AnalysisSetMode == LanveRo.Model.AnalysisSetMode.MST;

        public bool IsAnalysisSetModeInitialFluorescence => CurrentAnalysis != null && CurrentAnalysis.AnalysisSetMode == LanveRo.Model.AnalysisSetMode.InitialFluorescence;

        /// <summary>
        /// True only in initial-fluorescence mode when the strategy is one of the two phase-1
        /// strategies, IniFluoOfPhase1 or SlopeOfPhase1. It is raised again on mode changes and on
        /// strategy changes.
        /// </summary>
        public bool ShowIrrelevantAreaForFluorescenceAnalysis => CurrentAnalysis != null && CurrentAnalysis.AnalysisSetMode == LanveRo.Model.AnalysisSetMode.InitialFluorescence && (CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy == PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1 || CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy == PririVik.Renletia.DataModel.Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1);


        /// <summary>
        /// Needs a selected MST model that lies within the current selection context, which is why
        /// ContextOnSelectedItemChanged raises it on each selection change.
        /// </summary>
        public bool ShowLinearRegressionOfInitialFluorescence => CurrentAnalysis != null && CurrentAnalysis.AnalysisSetMode == LanveRo.Model.AnalysisSetMode.InitialFluorescence && Context.SelectedMST != null && Context.IsSelectionInContext;

        /// <summary>
        /// The manual handles show only in MST mode with the Manual strategy. The two parts change
        /// on different events, so both handlers raise this property.
        /// </summary>
        public bool ShowHotColdRegionManualHandles => IsAnalysisSetModeMST && MSTEvaluationStrategy == LanveRo.Model.PipelineModel.HotColdRegionState.Manual;

        /// <summary>
        /// With no current merge set, the unit comes from the analysis when all of its merge sets
        /// share one unit other than Dimless. Otherwise the current merge set decides, and a
        /// missing merge set or a Dimless unit gives the bare title. Example: merge sets in two
        /// different units give a Distinct count of 2, and with no current merge set the result is
        /// plain "Ligand Concentration".
        /// </summary>
        public string DoseResponseXAxisTitle
        {
            get
            {
                if (Context.CurrentMergeSet == null && Context.CurrentAnalysis != null)
                {
                    var unitsInSet  = Context.CurrentAnalysis.MergeSets.Select(mergeSet => mergeSet.LigandConcentrationBaseUnit).Distinct().ToList();
                    var unit = unitsInSet.FirstOrDefault();
                    // With zero merge sets the count check fails, so whatever FirstOrDefault
                    // returned is not used.
                    if (unitsInSet.Count == 1 && unit != BrinoZo.Concentration.BaseUnits.Dimless)
                    {
                        return $"Ligand Concentration [{unit.GetDescription()}]";
                    }
                }
                return (Context.CurrentMergeSet == null || Context.CurrentMergeSet.LigandConcentrationBaseUnit == BrinoZo.Concentration.BaseUnits.Dimless) ? "Ligand Concentration" : $"Ligand Concentration [{Context.CurrentMergeSet.LigandConcentrationBaseUnit.GetDescription()}]";
            }
        }

        /// <summary>
        /// Expert mode shows only while the analysis also holds merge sets, which is why
        /// OnMergeSetsChanged raises it too.
        /// </summary>
        public bool IsInExpertMode => CurrentAnalysis != null && CurrentAnalysis.IsInExpertMode && IsAnalysesLoaded;
        #endregion Properties

        #region Methods

        /// <summary>
        /// Looks the hash up in _affinityModelHashes and returns the registered model, or null when
        /// the hash is unknown; the data series argument is not consulted.
        /// </summary>
        public object GetModelFromHash(SciChart.Charting.Model.DataSeries.IDataSeries dataSeries, int hash)
        {
            object modelFromHash;
            _affinityModelHashes.TryGetValue(hash, out modelFromHash);
            return modelFromHash;
        }

        /// <summary>
        /// Runs up to two hit tests. A plain pass selects whatever model the hit point's z hash
        /// maps to. A second pass, with HitTestWithRange's extra flag set, selects the parent run
        /// of a hit MST model. With neither, and no selected analysis, the current merge set
        /// becomes the selection.
        /// </summary>
        public void HitTestDoseResponse(System.Windows.Point hitTestPoint, IEnumerable<SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries> renderableSeriesEnumerable)
        {
            // Materialises the enumerable once when it is not already a list, so both passes test
            // the same series.
            var renderableSeries = renderableSeriesEnumerable as IList<SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries> ?? renderableSeriesEnumerable.ToList();
            {
                var result = LanbeLix.SciChart.SciChartHelper.HitTestWithRange(hitTestPoint, renderableSeries.ToList());
                var hitTestInfo = result.Item1;
                var renderableSerie = result.Item2;
                if (hitTestInfo.IsHit)
                {
                    // The z value holds a hash stored as a double. Casting through double to int
                    // recovers it exactly, because every int is representable in a double.
                    // Example: a hash of -1234567 is stored as -1234567.0 and read back as
                    // -1234567.
                    var model = GetModelFromHash(renderableSerie.DataSeries, (int)(double)hitTestInfo.ZValue);
                    if (model != null)
                    {
                        ProjectTree.SelectModel(model);
                    }

                    // A hit ends the method even when the hash maps to no model, so the second
                    // pass and the fallback are skipped.
                    return;
                }
            }
            {
                var result = LanbeLix.SciChart.SciChartHelper.HitTestWithRange(hitTestPoint, renderableSeries.ToList(), true);
                var hitTestInfo = result.Item1;
                var renderableSerie = result.Item2;

                if (hitTestInfo.IsHit)
                {
                    // Only MST hits count in the second pass. The as-cast gives null for merge
                    // sets or runs, and the method then falls through to the fallback.
                    var mstModel = GetModelFromHash(renderableSerie.DataSeries, (int)(double)hitTestInfo.ZValue) as LanveRo.Model.MSTModel;
                    if (mstModel != null)
                    {
                        ProjectTree.SelectModel(ProjectTree.Hierarchy.GetParentRun(mstModel));
                        return;
                    }
                }
            }
            // A click on empty chart area selects the current merge set, unless
            // Context.SelectedAnalysis is set.
            if (Context.SelectedAnalysis == null)
            {
                Context.SelectedItem = Context.CurrentMergeSet;

            }
        }




        /// <summary>
        /// Tests only series whose data context is an MST-model view model, so the cast below
        /// cannot fail on a hit. A hit selects that MST model in the project tree; a miss falls
        /// back to the current merge set in the same way as HitTestDoseResponse.
        /// </summary>
        public void HitTestMST(System.Windows.Point hitTestPoint, IEnumerable<SciChart.Charting.Visuals.RenderableSeries.IRenderableSeries> renderableSeriesToTest)
        {
            var relevantRenderableSeries = renderableSeriesToTest.OfType<SciChart.Charting.Visuals.RenderableSeries.BaseRenderableSeries>().Where(renderableSeries => renderableSeries.DataContext is Charts.AnalysisRenderableSeriesViewModel<LanveRo.Model.MSTModel>).ToList();
            var result = LanbeLix.SciChart.SciChartHelper.HitTestWithRange(hitTestPoint, relevantRenderableSeries);
            var hitTestInfo = result.Item1;
            var renderableSerie = result.Item2;


            if (!hitTestInfo.IsHit)
            {
                if (Context.SelectedAnalysis == null)
                {
                    Context.SelectedItem = Context.CurrentMergeSet;

                }
                return;
            }
            var viewModel = (Charts.AnalysisRenderableSeriesViewModel<LanveRo.Model.MSTModel>)((SciChart.Charting.Visuals.RenderableSeries.BaseRenderableSeries)renderableSerie).DataContext;

            var mstModel = viewModel.Model;
            ProjectTree.SelectModel(mstModel);
        }


        /// <summary>
        /// Callback for _mergedDoseResponseManager. It starts the async refill without awaiting it
        /// and hands the task to the postponer, so the manager is not blocked.
        /// </summary>
        private void UpdateMergedDoseResponseSeriesAndRegisterTask(BrinoZo.ComputationNode<List<LanveRo.Model.PipelineModel.MergedDoseResponsePointValue>> computationNode, DoseResponseFit.IComputationNodeDataContainer<DoseResponseFit.ComputationNodeOutputDataWithOutliers<Framework.HlczDataSeries, LanveRo.Model.MergeSetModel>> computationNodeDataContainer)
        {
            var task = UpdateMergedDoseResponseSeriesAsync(computationNode, computationNodeDataContainer);
            _zoomExtentTaskPostponerContext.OnNewTask(task);
        }

        /// <summary>
        /// The loading counter starts before the wait for the suspender, so the loading flag is
        /// already up during that wait. Both scopes end after the two series are filled. The hash
        /// of the merge set, which is the output data's context object, becomes each point's z
        /// value and matches the entry OnNewMergeSets put in _affinityModelHashes.
        /// </summary>
        private async Task UpdateMergedDoseResponseSeriesAsync(BrinoZo.ComputationNode<List<LanveRo.Model.PipelineModel.MergedDoseResponsePointValue>> computationNode, DoseResponseFit.IComputationNodeDataContainer<DoseResponseFit.ComputationNodeOutputDataWithOutliers<Framework.HlczDataSeries, LanveRo.Model.MergeSetModel>> computationNodeDataContainer)
        {
            using (_isLoadingDoseResponseCurves.StartLoading())
            {
                using (await DoseResponseSuspenderRequester.GetSuspenderAsync())
                {
                   
                    var pointsValue = await computationNode.GetOrComputeValueAsync();
                    var hashCode = computationNodeDataContainer.OutputData.ContextObject.GetHashCode();

                    // Included points go to the main series and Outlier points to the outlier
                    // series. Points in any other state, such as InvisibleOutlier, go to neither.
                    var includedPoints = pointsValue.Where(point => point.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Included).ToList();
                    FillDataSeriesFromPointSeries(computationNodeDataContainer.OutputData.DataSeries, includedPoints, hashCode);

                    var excludedPoints = pointsValue.Where(point => point.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier).ToList();
                    FillDataSeriesFromPointSeries(computationNodeDataContainer.OutputData.OutlierDataSeries, excludedPoints, hashCode);
                }
            }
        }

        /// <summary>
        /// Callback for _doseResponseManager, the shifted counterpart of
        /// UpdateMergedDoseResponseSeriesAndRegisterTask.
        /// </summary>
        private void UpdateDoseResponseSeriesAndRegisterTask(BrinoZo.ComputationNode<List<List<LanveRo.Model.PipelineModel.DoseResponsePointValue>>> computationNode, DoseResponseFit.IComputationNodeDataContainer<DoseResponseFit.ComputationNodeOutputDataWithOutliers<SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>, LanveRo.Model.MergeSetModel>> computationNodeDataContainer)
        {
            var task = UpdateDoseResponseSeriesAsync(computationNode, computationNodeDataContainer);
            _zoomExtentTaskPostponerContext.OnNewTask(task);
        }

        /// <summary>
        /// Flattens the per-run lists into one sequence ordered by dose and then splits it by
        /// inclusion state, as in the merged case. Here the z values are MST hashes, so a plain hit
        /// selects the MST model and a range-pass hit selects its run.
        /// </summary>
        private async Task UpdateDoseResponseSeriesAsync(BrinoZo.ComputationNode<List<List<LanveRo.Model.PipelineModel.DoseResponsePointValue>>> computationNode, DoseResponseFit.IComputationNodeDataContainer<DoseResponseFit.ComputationNodeOutputDataWithOutliers<SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>, LanveRo.Model.MergeSetModel>> computationNodeDataContainer)
        {
            using (_isLoadingDoseResponseCurves.StartLoading())
            {
                using (await DoseResponseSuspenderRequester.GetSuspenderAsync())
                {

                    var pointsValue = await computationNode.GetOrComputeValueAsync();
                    var includedPoints = pointsValue.SelectMany(runShiftedDoseResponseValues => runShiftedDoseResponseValues).OrderBy(point => point.Dose).ToList();
                    FillDataSeriesFromPointSeries(computationNodeDataContainer.OutputData.DataSeries, includedPoints.Where(point => point.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Included).ToList());
                    FillDataSeriesFromPointSeries(computationNodeDataContainer.OutputData.OutlierDataSeries, includedPoints.Where(point => point.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier).ToList());

                }
            }
        }

        /// <summary>
        /// Clears the series, then inserts each point in order through InsertValueInSortedSeries,
        /// with the merge-set hash as z and average plus or minus the standard deviation as the
        /// error bounds. A NaN deviation collapses both bounds onto the average. Example: average
        /// 10 with deviation 2 gives bounds 12 and 8; a NaN deviation gives 10 and 10.
        /// </summary>
        private static void FillDataSeriesFromPointSeries(Framework.HlczDataSeries dataSeries, IEnumerable<LanveRo.Model.PipelineModel.MergedDoseResponsePointValue> mergedDoseResponsePoint, int mergeSetHash)
        {
            dataSeries.Clear();
            foreach (var point in mergedDoseResponsePoint)
            {
                if (Double.IsNaN(point.ResponseStdDev))
                {
                    Framework.DataSeriesHelper.InsertValueInSortedSeries(dataSeries, point.NonZeroDose, point.ResponseAverage, mergeSetHash, point.ResponseAverage + 0.0, point.ResponseAverage - 0.0);
                }
                else
                {
                    Framework.DataSeriesHelper.InsertValueInSortedSeries(dataSeries, point.NonZeroDose, point.ResponseAverage, mergeSetHash, point.ResponseAverage + point.ResponseStdDev, point.ResponseAverage - point.ResponseStdDev);
                }
            }
        }

        /// <summary>
        /// Clears the series and refills it with a single Append of three parallel arrays: dose,
        /// response, and each point's MST hash as a double. The caller has already ordered the
        /// points by dose.
        /// </summary>
        private static void FillDataSeriesFromPointSeries(SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double> dataSeries, List<LanveRo.Model.PipelineModel.DoseResponsePointValue> includedPoints)
        {
            dataSeries.Clear();
            var xPoints = includedPoints.Select(value => value.NonZeroDose).ToArray();
            var yValues = includedPoints.Select(value => value.Response).ToArray();
            var lengths = includedPoints.Select(doseResponsePointValue => (double)doseResponsePointValue.MstModel.GetHashCode()).ToArray();
            dataSeries.Append(xPoints, yValues, lengths);
        }


        #endregion

        #region Mst Helpers

        /// <summary>
        /// Starts the async load for the given models and registers the task with the postponer;
        /// callers do not wait for the traces to appear.
        /// </summary>
        private void OnNewMSTModels(IEnumerable<LanveRo.Model.MSTModel> newMSTModels)
        {
            var task = OnNewMSTModelsAsync(newMSTModels);
            _zoomExtentTaskPostponerContext.OnNewTask(task);
        }

        /// <summary>
        /// Loads each queued model's trace, normalized in MST mode and raw in any other mode,
        /// converts it to an XY series and adds a trace view model to MSTChartSeries. The mode is
        /// read per model inside the loop; a mode switch is handled by
        /// CurrentAnalysisOnAnalysisSetModeChanged, which removes and queues every MST model again.
        /// </summary>
        private async Task OnNewMSTModelsAsync(IEnumerable<LanveRo.Model.MSTModel> newMSTModels)
        {
            using (_isLoadingMSTCurves.StartLoading())
            {
                using (await MSTSuspenderRequester.GetSuspenderAsync())
                {
                    // Each ticket pairs a Key that identifies it with the MST model as Value. The
                    // Key is checked again after the awaits.
                    foreach (var mstModelTicket in _mstModelsTickets.AddItemsToProcessAndGetTicketsRemaining(newMSTModels))
                    {
                        var mstModel = mstModelTicket.Value;
                        PririVik.Renletia.DataModel.Types.ListOfTfSingles trace;
                        if (CurrentAnalysis.AnalysisSetMode == LanveRo.Model.AnalysisSetMode.MST)
                        {
                            trace = await mstModel.GetNormalizedMstTraceAsync();
                        }
                        else
                        {
                            trace = await mstModel.GetRawMstTraceAsync();
                        }
                        var dataSeries = await Framework.TraceConverter.ConvertTraceToXyDataSeriesAsync(trace);
                        // Skips models whose ticket was invalidated while the trace loaded, for
                        // example by OnRemovedMSTModels or a mode switch, so stale traces are not
                        // added to the chart.
                        if (_mstModelsTickets.ContainsKey(mstModelTicket.Key))
                        {
                            var xyzDataSeries = new SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>();
                            var hashCode = mstModel.GetHashCode();
                            // Registers the hash so that GetModelFromHash can resolve hits on this
                            // trace.
                            _affinityModelHashes[hashCode] = mstModel;
                            xyzDataSeries.Append(dataSeries.XValues, dataSeries.YValues, Enumerable.Repeat((double)hashCode, dataSeries.Count));
                            // The trace view model receives the plain XY series and draws it as a
                            // fast line.
                            var mstModelViewModel = new Charts.DoseResponseMSTTraceViewModel(Context, mstModel, dataSeries, LanbeLix.SciChart.RenderableSeriesType.FastLine, false);
                            _mstModelToViewModel[mstModel] = mstModelViewModel;
                            MSTChartSeries.Add(mstModelViewModel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invalidates the tickets of the given models, so loads still running discard their
        /// results, and tears down the models already processed. Their view models leave
        /// MSTChartSeries in one batch, are disposed and unmapped, and their hashes are removed.
        /// </summary>
        private void OnRemovedMSTModels(IEnumerable<LanveRo.Model.MSTModel> removedMSTModels)
        {
            var modelsToRemove = new List<LanbeLix.SciChart.INTRenderableSeriesViewModel>();

            foreach (var removedMstModel in _mstModelsTickets.InvalidateProjectItemsAndGetProcessedItems(removedMSTModels))
            {
                var modelCopy = removedMstModel;
                modelsToRemove.AddRange(MSTChartSeries.OfType<Charts.DoseResponseMSTTraceViewModel>().Where(viewModel => viewModel.Model == modelCopy));
                Charts.DoseResponseMSTTraceViewModel mstTraceViewModel;
                if (_mstModelToViewModel.TryGetValue(removedMstModel, out mstTraceViewModel))
                {
                    mstTraceViewModel.Dispose();
                    _mstModelToViewModel.Remove(removedMstModel);
                }
                _affinityModelHashes.Remove(removedMstModel.GetHashCode());
            }

            // Removes the whole collected batch in one call on the range collection.
            MSTChartSeries.Remove(modelsToRemove);
        }

        /// <summary>
        /// Runs get no chart series of their own, only a hash entry. The axis title is refreshed
        /// with each batch.
        /// </summary>
        private void OnNewRuns(IEnumerable<LanveRo.Model.RunModel> newRuns)
        {
            foreach (var runModel in newRuns)
            {
                var hashCode = runModel.GetHashCode();
                _affinityModelHashes[hashCode] = runModel;
            }

            RaisePropertyChanged(() => DoseResponseXAxisTitle);
        }

        private void OnRemovedRuns(IEnumerable<LanveRo.Model.RunModel> removedRuns)
        {
            foreach (var runModel in removedRuns)
            {
                var hashCode = runModel.GetHashCode();
                _affinityModelHashes.Remove(hashCode);
            }

            RaisePropertyChanged(() => DoseResponseXAxisTitle);
        }


        #endregion MstHelpers

        #region MergeSetHelpers

        /// <summary>
        /// Builds the chart side of each merge set. Two HlczDataSeries bound to the merged node
        /// hold included and outlier points, two XyzDataSeries bound to the shifted node hold
        /// per-run points, and a fit-curve hookup follows the merge set's fit equations. Outlier
        /// view models go to the front of DoseResponseChartSeries and the rest go to the end.
        /// </summary>
        private void OnNewMergeSets(IEnumerable<LanveRo.Model.MergeSetModel> newMergeSets)
        {
            using (_zoomExtentTaskPostponerContext.StartTaskContext())
            {
                foreach (var mergeSetModel in newMergeSets)
                {
                    var hashCode = mergeSetModel.GetHashCode();
                    _affinityModelHashes[hashCode] = mergeSetModel;

                    var doseResponseChartSeries = new List<LanbeLix.SciChart.INTRenderableSeriesViewModel>();
                    var shiftedDoseResponseChart = new List<LanbeLix.SciChart.INTRenderableSeriesViewModel>();
                    {
                        var mergeSetDoseResponsePointModels = new Framework.HlczDataSeries();
                        var mergeSetDoseResponsePointModelsOutliers = new Framework.HlczDataSeries();
                        var mergedDoseResponse = mergeSetModel.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode;

                        // Ties the merged node to the series pair, with the merge set as context
                        // object; that object's hash later becomes the z value of each merged
                        // point.
                        _mergedDoseResponseManager.SetupComputationNodeOnDataSerie(mergedDoseResponse, new DoseResponseFit.ComputationNodeOutputDataWithOutliers<Framework.HlczDataSeries, LanveRo.Model.MergeSetModel>(mergeSetDoseResponsePointModels, mergeSetDoseResponsePointModelsOutliers,mergeSetModel));
                        // The included series is shown twice, as scatter points and as error bars,
                        // and the outlier series likewise. The boolean argument marks the outlier
                        // pair.
                        doseResponseChartSeries.Add(new DoseResponseFit.MergedDoseResponseCurveViewModel(Context, mergeSetModel, false, mergeSetDoseResponsePointModels, LanbeLix.SciChart.RenderableSeriesType.XyScatter));
                        doseResponseChartSeries.Add(new DoseResponseFit.MergedDoseResponseCurveViewModel(Context, mergeSetModel, false, mergeSetDoseResponsePointModels, LanbeLix.SciChart.RenderableSeriesType.FastErrorsBars));
                        shiftedDoseResponseChart.Add(new DoseResponseFit.MergedDoseResponseCurveViewModel(Context, mergeSetModel, true, mergeSetDoseResponsePointModelsOutliers, LanbeLix.SciChart.RenderableSeriesType.XyScatter));
                        shiftedDoseResponseChart.Add(new DoseResponseFit.MergedDoseResponseCurveViewModel(Context, mergeSetModel, true, mergeSetDoseResponsePointModelsOutliers, LanbeLix.SciChart.RenderableSeriesType.FastErrorsBars));
                        // A copy of the loop variable for the two lambdas below.
                        var mergeSetClosure = mergeSetModel;
                        var fitEquationsNotifyCollectionChangedHelper =
                            BrinoZo.NotifyCollectionChangedHelper<LanveRo.Model.Fitting.FitEquationBaseModel>.Create(
                                mergeSetModel.FitEquationModels,
                                fitEquationModel => OnNewFitEquationModel(mergeSetClosure, fitEquationModel),
                                fitEquationModel => OnRemovedFitEquationModel(mergeSetClosure, fitEquationModel));

                        // The dictionary entry is created before the existing fit equations are
                        // replayed below, because OnNewFitEquationModel indexes it.
                        _mergeSetAssociatedDataToDispose[mergeSetModel] = new MergeSetAssociatedDataToDispose
                        {
                            FitEquationsNotifyCollectionChangedHelper = fitEquationsNotifyCollectionChangedHelper
                        };

                        // Replays the fit equations already present; the helper created above is
                        // left to report later changes, as in RegisterAnalysis.
                        mergeSetModel.FitEquationModels.ForEach(model => OnNewFitEquationModel(mergeSetClosure, model));

                        var mergeSetDoseResponsePointModelsShifted = new SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>();
                        var mergeSetDoseResponsePointModelsShiftedOutliers = new SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>();
                        var doseResponse = mergeSetModel.MergedDoseResponseSeries.ShiftedDoseResponseSeriesComputationNode;

                        // The shifted node gets its own series pair, with the same merge set as
                        // context object.
                        _doseResponseManager.SetupComputationNodeOnDataSerie(doseResponse, new DoseResponseFit.ComputationNodeOutputDataWithOutliers<SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>, LanveRo.Model.MergeSetModel>(mergeSetDoseResponsePointModelsShifted, mergeSetDoseResponsePointModelsShiftedOutliers, mergeSetModel));


                        doseResponseChartSeries.Add(new DoseResponseFit.ShiftedDoseResponsePointViewModel(Context, mergeSetModel, false, mergeSetDoseResponsePointModelsShifted));
                        shiftedDoseResponseChart.Add(new DoseResponseFit.ShiftedDoseResponsePointViewModel(Context, mergeSetModel, true, mergeSetDoseResponsePointModelsShiftedOutliers));

                        // Inserting the reversed list one item at a time at index 0 keeps its
                        // original order at the front. For [A, B, C], C goes in first, then B
                        // before it, then A, giving A, B, C ahead of everything already there.
                        Enumerable.Reverse(shiftedDoseResponseChart).ForEach(chartSeriesVM => DoseResponseChartSeries.Insert(0, chartSeriesVM));

                       

                    }

                 DoseResponseChartSeries.Add(doseResponseChartSeries); // All outliers have to be in front
                }
            }
        }

        /// <summary>
        /// Undoes OnNewMergeSets for each merge set. It unbinds both computation nodes, collects
        /// the merge set's series view models, removes the hash, and removes each fit curve while
        /// the dictionary entry still exists. Then it disposes the fit helper and drops the entry.
        /// The collected view models leave DoseResponseChartSeries in one batch at the end.
        /// </summary>
        private void OnRemovedMergeSets(IEnumerable<LanveRo.Model.MergeSetModel> removedMergeSets)
        {
            using (_zoomExtentTaskPostponerContext.StartTaskContext())
            {
                var modelsToRemove = new List<LanbeLix.SciChart.INTRenderableSeriesViewModel>();
                foreach (var removedMergeSetModel in removedMergeSets)
                {
                    var mergeSetDoseResponseSeriesComputationNode = removedMergeSetModel.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode;
                    _mergedDoseResponseManager.UnregisterComputationNode(mergeSetDoseResponseSeriesComputationNode);
                    var mergeSetShiftedDoseResponseSeriesComputationNode = removedMergeSetModel.MergedDoseResponseSeries.ShiftedDoseResponseSeriesComputationNode;
                    _doseResponseManager.UnregisterComputationNode(mergeSetShiftedDoseResponseSeriesComputationNode);
                    var mergeSetModelCopy = removedMergeSetModel;
                    // Collects each view model of that type whose Model is this merge set.
                    modelsToRemove.AddRange(DoseResponseChartSeries.OfType<Charts.AnalysisRenderableSeriesViewModel<LanveRo.Model.MergeSetModel>>().Where(chartVM => chartVM.Model == mergeSetModelCopy));
                    _affinityModelHashes.Remove(removedMergeSetModel.GetHashCode());
                    var mergeSetModelClosure = removedMergeSetModel;
                    removedMergeSetModel.FitEquationModels.ForEach(fitEquationModel => OnRemovedFitEquationModel(mergeSetModelClosure, fitEquationModel));
                    // The indexer throws KeyNotFoundException for a merge set that never went
                    // through OnNewMergeSets, so additions and removals must stay paired.
                    _mergeSetAssociatedDataToDispose[removedMergeSetModel].FitEquationsNotifyCollectionChangedHelper.Dispose();
                    _mergeSetAssociatedDataToDispose.Remove(removedMergeSetModel);
                }

                DoseResponseChartSeries.Remove(modelsToRemove);
            }
        }

        /// <summary>
        /// Creates an empty XyzDataSeries, a wrapper tying the fit equation to the parent
        /// analysis's enabled fit types, a builder that is given the fit's
        /// RawFittedCurveComputationNode with that series and the postponer, and a curve view model
        /// appended to DoseResponseChartSeries. All four are registered in the merge set's entry so
        /// OnRemovedFitEquationModel and the exports can find them.
        /// </summary>
        private void OnNewFitEquationModel(LanveRo.Model.MergeSetModel mergeSet, LanveRo.Model.Fitting.FitEquationBaseModel newFitEquationModel)
        {
            var newDataSerie = new SciChart.Charting.Model.DataSeries.XyzDataSeries<double, double, double>();
            var analysis = Context.Hierarchy.GetParentAnalysis(mergeSet);
            var wrapper = new DoseResponseFit.FitEquationEnabledStateWrapper(newFitEquationModel, analysis.EnabledFitEquationTypes);
            var builder = new Charts.FittingCurveDataSeriesBuilder(mergeSet, newFitEquationModel.RawFittedCurveComputationNode, newDataSerie, wrapper, _zoomExtentTaskPostponerContext);
            var fittingCurveViewModel = new DoseResponseFit.DoseResponseFitEquationCurveViewModel(Context, mergeSet, newDataSerie);
            DoseResponseChartSeries.Add(fittingCurveViewModel);
            _mergeSetAssociatedDataToDispose[mergeSet].RegisterFitEquationModel(newFitEquationModel, wrapper, builder, fittingCurveViewModel);
        }

        private void OnRemovedFitEquationModel(LanveRo.Model.MergeSetModel mergeSet, LanveRo.Model.Fitting.FitEquationBaseModel removedFitEquationModel)
        {
            // The curve view model must be looked up before UnregisterFitEquationModel drops the
            // fit equation from the entry.
            var chartViewModelToRemove = _mergeSetAssociatedDataToDispose[mergeSet].GetChartSeriesViewModelOfFitCurve(removedFitEquationModel);
            DoseResponseChartSeries.Remove(chartViewModelToRemove);
            _mergeSetAssociatedDataToDispose[mergeSet].UnregisterFitEquationModel(removedFitEquationModel);
        }

        private void CurrentAnalysisOnIsInExpertModeChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => IsInExpertMode);
        }

        #endregion MergeSetHelpers
        #region AnalysisModeHelpers

        /// <summary>
        /// Switching between MST and initial-fluorescence mode changes which trace
        /// OnNewMSTModelsAsync loads, so every MST model is removed and queued again. The removal
        /// invalidates any load still running in the old mode.
        /// </summary>
        private void CurrentAnalysisOnAnalysisSetModeChanged(object sender, EventArgs eventArgs)
        {
            OnRemovedMSTModels(Context.CurrentAnalysisElementsAggregator.MSTModels);
            OnNewMSTModels(Context.CurrentAnalysisElementsAggregator.MSTModels);
            RaisePropertyChanged(() => ShowIrrelevantAreaForFluorescenceAnalysis);
            RaisePropertyChanged(() => ShowLinearRegressionOfInitialFluorescence);
            RaisePropertyChanged(() => IsAnalysisSetModeMST);
            RaisePropertyChanged(() => IsAnalysisSetModeInitialFluorescence);
            RaisePropertyChanged(() => ShowHotColdRegionManualHandles);
        }
        private void InitialFluorescenceResponseEvaluatorModelOnEvaluationStrategyChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => InitialFluorescenceEvaluationStrategy);
            RaisePropertyChanged(() => ShowIrrelevantAreaForFluorescenceAnalysis);
        }

        /// <summary>
        /// Keeps the evaluator's MST in step with the selection; the evaluator is null between
        /// analyses, hence the check.
        /// </summary>
        private void ContextOnSelectedItemChanged(object sender, EventArgs eventArgs)
        {
            if (InitialFluorescenceEvaluatorViewModel != null)
            {
                InitialFluorescenceEvaluatorViewModel.MSTModel = Context.SelectedMST;
            }
            RaisePropertyChanged(() => ShowLinearRegressionOfInitialFluorescence);
        }

        #endregion AnalysisModeHelpers

        #region Export


        /// <summary>
        /// Asks for a target file, refuses a locked file, deletes an existing one, then dispatches
        /// on the chosen extension and offers to open the result. A cancelled dialog yields an
        /// empty or null path and ends silently. The extension match is case-sensitive, so a name
        /// ending in ".XLSX" reaches the default branch.
        /// </summary>
        private void ExportCurrentTraceRawData(bool isNormalized)
        {
            if (ProjectManager.CurrentProject == null)
            {
                return;
            }

            var defaultName = ProjectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(CurrentAnalysis, "MSTTraceRawData");
            var path = _ioService.SaveFileDialog(defaultName, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var newFile = new System.IO.FileInfo(path);
            if (newFile.IsLocked())
            {
                System.Windows.MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            if (newFile.Exists)
            {
                newFile.Delete();
            }

            bool success;

            switch (newFile.Extension)
            {
                case ".xlsx":
                    success = ExportCurrentTraceRawDataExcel(path, isNormalized);
                    break;
                case ".csv":
                    success = ExportCurrentTraceRawDataCsv(path, isNormalized);
                    break;
                default:
                    System.Windows.MessageBox.Show("Don't know how to export to " + newFile.Extension);
                    return;
            }

            if (success)
            {
                if (
                    System.Windows.MessageBox.Show("The export was successful. Do you want to open the file?", "Success",
                        System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(path);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// Writes the current dose-response chart to the given file through the same routine the
        /// dose-response chart commands use, with the clipboard flag false, and returns that
        /// routine's string result.
        /// </summary>
        public string ExportCurrentViewToTempOxyFile(System.IO.FileInfo fileInfo)
        {
            return Export.OxyExport.ExportCurrentDoseResponseTrace(fileInfo, _mergeSetAssociatedDataToDispose, Context, false);
        }

        /// <summary>
        /// Writes one column pair per visible MST trace into RawData, side by side, and adds one
        /// scatter-line series per trace to a chart on the Graph sheet. The y axis is scaled from
        /// the extreme fluorescence values across all traces. It returns false only when an
        /// existing file cannot be deleted.
        /// </summary>
        private bool ExportCurrentTraceRawDataExcel(string path, bool isNormalized)
        {
            var newFile = new System.IO.FileInfo(path);
            try
            {
                if (newFile.Exists)
                {
                    newFile.Delete();
                    // A new FileInfo is created after the delete so the package does not work from
                    // the old one's file state.
                    newFile = new System.IO.FileInfo(path);
                }
            }
            catch
            {
                System.Windows.MessageBox.Show("The file is used by another program. Close it and try again.");
                return false;
            }

            using (var excel = new OfficeOpenXml.ExcelPackage(newFile))
            {
                var worksheet = excel.Workbook.Worksheets.Add("RawData");
                var worksheetForChart = excel.Workbook.Worksheets.Add("Graph");
                var col = 1;
                var row = 1;
                var firstMST = false;
                Framework.EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(worksheet, ref row, ref col);
                Framework.EPPlusAffinityHelper.AddExportHeaderToWorksheet(worksheet, ref row, ref col, "MST Traces", Context);


                var chart = worksheetForChart.Drawings.AddChart("MST-Trace Charts", OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLinesNoMarkers);
                chart.SetSize(800, 600);
                chart.Title.Text = "MST-Trace Chart";
                chart.XAxis.Title.Text = "MST experiment time [s]";
                chart.YAxis.Title.Text = isNormalized ? "Relative Fluorescence [-]" : "Raw Fluorescence [counts]";
                chart.YAxis.CrossesAt = 0;

                var highestValue = double.NaN;
                var lowestValue = double.NaN;
                var lowestTime = double.NaN;
                // firstRow marks where each trace block starts, and the loop resets row to it so
                // the traces line up. The first trace moves it below the analysis settings header,
                // which is written only once.
                var firstRow = row;
                foreach (var mstModel in _mstModelToViewModel.Where(kvp => kvp.Value.IsVisible).Select(kvp => kvp.Key))
                {
                    row = firstRow;


                    if (!firstMST)
                    {
                        firstMST = true;
                        Framework.EPPlusAffinityHelper.AddAnalysisSettingsHeaderToWorksheet(worksheet, ref row, ref col, Context.CurrentAnalysis.ResponseEvaluatorModel);
                        firstRow = row;
                    }
                    Framework.EPPlusAffinityHelper.AddSampleInfoHeaderToWorksheet(worksheet, ref row, ref col, mstModel, Context);
                    Framework.EPPlusAffinityHelper.AddMeasurementSettingsHeaderToWorksheet(worksheet, ref row, ref col, mstModel);

                    string headline;
                    if (mstModel.ItemIncludanceInAnalysisState == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier)
                    {
                        headline = "Outlier";
                    }
                    else if (mstModel.ItemIncludanceInAnalysisState == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier)
                    {
                        headline = "Discarded/Hidden";
                    }
                    else
                    {
                        headline = "Included";
                    }
                    // The headline spans two columns and names the trace's inclusion state:
                    // Outlier, Discarded/Hidden, or Included.
                    Framework.EPPlusAffinityHelper.AddTitleWithStyleToWorksheet(headline, worksheet, ref row, ref col, 2);



                    worksheet.Cells[row, col].Value = "Time [s]";
                    worksheet.Cells[row, col + 1].Value = isNormalized ? "Normalized Fluorescence [-]" : "Raw Fluorescence [counts]";
                    using (var range = worksheet.Cells[row, col, row, col + 1])
                    {
                        range.Style.Font.Bold = true;
                        range.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Double;
                        range.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
                    }

                    // firstValueRow is the column-title row; values start on the next row, and row
                    // ends one past the last value.
                    var firstValueRow = row;
                    row++;
                    if (isNormalized)
                    {
                        foreach (var rawTracePoint in mstModel.GetNormalizedMstTrace())
                        {
                            worksheet.Cells[row, col].Value = rawTracePoint.T;
                            worksheet.Cells[row, col + 1].Value = rawTracePoint.F;
                            row++;

                            // NaN means no value seen yet: the first point seeds each extreme, and
                            // later points only widen it. The same pattern repeats in the raw
                            // branch and in the dose-response export.
                            if (Double.IsNaN(highestValue))
                            {
                                highestValue = rawTracePoint.F;
                            }
                            else if (highestValue < rawTracePoint.F)
                            {
                                highestValue = rawTracePoint.F;
                            }

                            if (Double.IsNaN(lowestValue))
                            {
                                lowestValue = rawTracePoint.F;
                            }
                            else if (lowestValue > rawTracePoint.F)
                            {
                                lowestValue = rawTracePoint.F;
                            }

                            if (Double.IsNaN(lowestTime))
                            {
                                lowestTime = rawTracePoint.T;
                            }
                            else if (lowestTime > rawTracePoint.T)
                            {
                                lowestTime = rawTracePoint.T;
                            }
                        }
                    }
                    else
                    {
                        foreach (var rawTracePoint in mstModel.GetRawMstTrace())
                        {
                            worksheet.Cells[row, col].Value = rawTracePoint.T;
                            worksheet.Cells[row, col + 1].Value = rawTracePoint.F;
                            row++;

                            if (Double.IsNaN(highestValue))
                            {
                                highestValue = rawTracePoint.F;
                            }
                            else if (highestValue < rawTracePoint.F)
                            {
                                highestValue = rawTracePoint.F;
                            }

                            if (Double.IsNaN(lowestValue))
                            {
                                lowestValue = rawTracePoint.F;
                            }
                            else if (lowestValue > rawTracePoint.F)
                            {
                                lowestValue = rawTracePoint.F;
                            }

                            if (Double.IsNaN(lowestTime))
                            {
                                lowestTime = rawTracePoint.T;
                            }
                            else if (lowestTime > rawTracePoint.T)
                            {
                                lowestTime = rawTracePoint.T;
                            }
                        }
                    }

                    // Styles the block from the title row down to the last value row.
                    OfficeOpenXml.EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet, firstValueRow, row - 1, col, col + 1, Framework.EPPlusAffinityHelper.BodyBackgroundColor);
                    // The y range starts at firstValueRow + 1, which is the first value row. The x
                    // range starts on the same row, so each time pairs with its own value.
                    chart.Series.Add(String.Format("RawData!{0}", new OfficeOpenXml.ExcelAddress(firstValueRow + 1, col + 1, row - 1, col + 1).Address), String.Format("RawData!{0}", new OfficeOpenXml.ExcelAddress(firstValueRow + 1, col, row - 1, col).Address));
                    // An MST model without a parent merge set uses the default series color.
                    var mergeSetModel = Context.Hierarchy.GetParentMergeSet(mstModel);
                    var color = mergeSetModel == null
                        ? Charts.RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor
                        : mergeSetModel.Color;
                    // Drops the first three characters of the color's string form, so a string
                    // such as "#FF336699" becomes "336699" for LineColor.
                    chart.Series[chart.Series.Count - 1].LineColor = color.ToString().Remove(0, 3);

                    // Moves three columns right for the next trace: two for time and fluorescence,
                    // and one left empty.
                    col += 3;
                }
                // Pads the y range by ten percent of its span at each end. Example: values from
                // 800 to 1000 give a span of 200, so the axis runs from 780 to 1020. With no
                // visible traces both extremes stay NaN, and so do the limits.
                chart.YAxis.MaxValue = highestValue + (highestValue - lowestValue) * 0.1;
                chart.YAxis.MinValue = lowestValue - (highestValue - lowestValue) * 0.1;
                chart.YAxis.CrossesAt = -10000000;
                chart.YAxis.Format = "#.##0,00";
                chart.XAxis.CrossesAt = chart.YAxis.MinValue;
                chart.Legend.Remove();

                // Sizes columns from their contents, with 10 as the minimum width.
                worksheet.Cells.AutoFitColumns(10);

                excel.Save();
            }

            return true;
        }

        /// <summary>
        /// Lays out the CSV as columns. Two header columns hold the export labels and values. Then
        /// each visible MST model, in order of start time, gets a label column, a data column and
        /// an empty spacer column. Its time values continue the label column and its fluorescence
        /// values continue the data column.
        /// </summary>
        private bool ExportCurrentTraceRawDataCsv(string path, bool isNormalized)
        {
            var csv = new Exporting.CsvExporter();

            var columnNamesExport = new System.Collections.Generic.List<string>();
            var columnExportData = new System.Collections.Generic.List<string>();
            columnNamesExport.Add("ExportedOn:");
            columnExportData.Add(DateTime.UtcNow.ToString("R"));
            columnNamesExport.Add("ProjectName:");
            columnExportData.Add(Context.ProjectManager.CurrentProject.Name);
            columnNamesExport.Add("Project-File Path:");
            columnExportData.Add(Context.ProjectManager.CurrentProject.Path);
            columnNamesExport.Add("AnalysisSet:");
            columnExportData.Add(Context.CurrentAnalysis.Caption);
            columnNamesExport.Add("");
            columnExportData.Add("");

            csv.AddHeaderColumn(columnNamesExport);
            csv.AddHeaderColumn(columnExportData);

            foreach (var mstModel in _mstModelToViewModel.Where(kvp => kvp.Value.IsVisible).Select(kvp => kvp.Key).OrderBy(mstModel => mstModel.UtcStarted))
            {
                var mergeSetModel = Context.Hierarchy.GetParentMergeSet(mstModel);
                var run = Context.Hierarchy.GetParentRun(mstModel);
                var columnNames = new System.Collections.Generic.List<string>
                {
                    "Merge-Set Name:",
                    "Run:",
                    "Raw-Data Origin:",
                    "Mst-Power:",
                    "Excitation-Power:",
                    "Date of Measurement:",
                    "Capillary Position:",
                    "Target:",
                    "TargetConcentration:",
                    "Ligand:",
                    "LigandConcentration:"
                };

                var columnData = new System.Collections.Generic.List<string>
                {
                    mergeSetModel.Caption,
                    run.Caption,
                    run.RawDataOrigin,
                    LanbeLix.MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F"),
                    mstModel.ExcitationPower.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    mstModel.UtcStarted.ToString("R"),
                    mstModel.CapillaryPositionIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    mstModel.TargetCaption,
                    mstModel.TargetConcentration.BaseValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    mstModel.LigandCaption,
                    mstModel.LigandConcentration.BaseValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                // columnDataRaw refers to the same list as columnData, so values added through
                // either name land in one column.
                var columnDataRaw = columnData;

                // Stays empty and is added as the spacer column after each trace pair.
                var emptyColumnData = new System.Collections.Generic.List<string>();
                if (mstModel.ItemIncludanceInAnalysisState == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier)
                {
                    columnNames.Add("Outlier");
                    columnDataRaw.Add("Outlier");
                }
                else if (mstModel.ItemIncludanceInAnalysisState == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier)
                {
                    columnNames.Add("Hidden");
                    columnDataRaw.Add("Hidden");
                }
                else
                {
                    columnNames.Add("");
                    columnDataRaw.Add("");
                }
                // The label column gets "Time [s]" while the data column gets the fluorescence
                // title. Both then hold 13 entries (11 fields, the state entry and the title)
                // before the values start, so each time sits beside its fluorescence value.
                columnNames.Add("Time [s]");
                if(isNormalized)
                {
                    columnDataRaw.Add("Normalized Fluorescence [-]");
                    var trace = mstModel.GetNormalizedMstTrace();
                    columnNames.AddRange(trace.TValues.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    columnDataRaw.AddRange(trace.FValues.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
                else
                {
                    columnDataRaw.Add("Raw Fluorescence [counts]");
                    var trace = mstModel.GetRawMstTrace();
                    columnNames.AddRange(trace.TValues.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    columnDataRaw.AddRange(trace.FValues.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }

                csv.AddColumn(columnNames);
                csv.AddColumn(columnDataRaw);
                csv.AddColumn(emptyColumnData);
            }

            // The write is not wrapped in a try, so a failed write escapes to the caller instead
            // of returning false.
            Exporting.CsvExporter.ExportToCsv(path, csv.GetDataArrayFromColumns());

            return true;
        }

        /// <summary>
        /// Writes one table row per MST model that is not an invisible outlier, for the merge sets
        /// in scope, into RawData, and writes the export and analysis settings into MetaData. Only
        /// .xlsx is offered, and the success prompt follows the save with no separate failure
        /// branch.
        /// </summary>
        private void ExportCurrentDoseResponseRawDataFlat()
        {
            if (ProjectManager.CurrentProject == null)
            {
                return;
            }

            var defaultName = ProjectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(CurrentAnalysis, "DoseResponseRawDataFlat");
            var path = _ioService.SaveFileDialog(defaultName, "Excel Spreadsheet (*.xlsx)|*.xlsx");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var newFile = new System.IO.FileInfo(path);
            if (newFile.IsLocked())
            {
                System.Windows.MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            if (newFile.Exists)
            {
                newFile.Delete();
            }


            using (var excel = new OfficeOpenXml.ExcelPackage(newFile))
            {
                var worksheet = excel.Workbook.Worksheets.Add("RawData");
                var worksheet2 = excel.Workbook.Worksheets.Add("MetaData");
                var col = 1;
                var row = 1;

                Framework.EPPlusAffinityHelper.AddExportHeaderToWorksheet(worksheet2, ref row, ref col, "Dose-Response (Flat)", Context);
                Framework.EPPlusAffinityHelper.AddAnalysisSettingsHeaderToWorksheet(worksheet2, ref row, ref col, Context.CurrentAnalysis.ResponseEvaluatorModel);
                // MetaData is complete at this point; row and col are not reset, but RawData is
                // later written from cell (1, 1) by the table itself.
                worksheet2.Cells.AutoFitColumns(10);

                // Each AddColumn returns a column that collects cells in row order. Every exported
                // MST model adds one cell to each column, so the columns stay the same length and
                // rows line up.
                var table = new OfficeOpenXml.EPPlusHelper.TabularDataBlock();
                var columnProject = table.AddColumn("Project-Name");
                var columnAnalysisSet = table.AddColumn("AnalysisSet");
                var columnAnalysisSetType = table.AddColumn("AnalysisSetType");
                var columnEvaluationStrategy = table.AddColumn("EvaluationStrategy");
                var columnMergeSet = table.AddColumn("MergeSet");
                var columnRun = table.AddColumn("Run");
                var columnRawDataOrigin = table.AddColumn("OriginOfData");
                var columnCapillaryPositionIndex = table.AddColumn("CapillaryIndex");
                // Timestamp columns get a number format, and their cells are written as OLE
                // automation values below.
                var columnDateOfMeasurement = table.AddColumn("DateOfMeasurement", "YYYY-MM-DD hh:mm:ss");
                var columnColdRegionStart = table.AddColumn("ColdRegionStart", "0.0\\s");
                var columnColdRegionEnd = table.AddColumn("ColdRegionEnd", "0.0\\s");
                var columnHotRegionStart = table.AddColumn("HotRegionStart", "0.0\\s");
                var columnHotRegionEnd = table.AddColumn("HotRegionEnd", "0.0\\s");
                var columnRegionStart = table.AddColumn("RegionStart", "0.0\\s");
                var columnRegionEnd = table.AddColumn("RegionEnd", "0.0\\s");
                var columnMstPower = table.AddColumn("MSTPower");
                var columnExcitationPower = table.AddColumn("ExcitationPower", @"General\%");
                var columnTemperatureMeasured = table.AddColumn("MeasuredTemperature", "0.0°C");
                var columnTarget = table.AddColumn("Target");
                var columnTargetConcentration = table.AddColumn("TargetConcentration");
                var columnLigand = table.AddColumn("Ligand");
                var columnLigandConcentration = table.AddColumn("LigandConcentration");
                var columnFnorm = table.AddColumn("Fnorm");
                var columnExportDate = table.AddColumn("ExportedOn", "YYYY-MM-DD hh:mm:ss");
                var columnBleachingRate = table.AddColumn("BleachingRate");
                var columnInitialFluorescence = table.AddColumn("InitialFluorescence(MST)");


                var date = DateTime.Now;
                var coldHotRegionModel = Context.CurrentAnalysis.HotColdRegionModel;
                var responseEvaluatorModel = Context.CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel;
                var numberOfMeasurements = 0;
                // A merge set is exported when its merged node has any point and either an
                // analysis is the selected item, which exports every merge set, or it is the
                // current merge set. The other exports use the same scope.
                foreach (var kvp in _mergeSetAssociatedDataToDispose)
                {
                    if (kvp.Key.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue().Any())
                    {
                        if ((Context.SelectedItem is LanveRo.Model.AnalysisModel) || kvp.Key == Context.CurrentMergeSet)
                        {
                            numberOfMeasurements++;
                            var mergeSetModel = kvp.Key;

                            foreach (var runModel in mergeSetModel.Runs)
                            {
                                // The run's dose-response points are searched for each MST model
                                // to find its response.
                                var listOfDoseResponsePoints = runModel.DoseReponseSeries.DoseResponseCurveComputationNode.GetOrComputeValue();
                                foreach (var mstModel in runModel.MSTModels)
                                {
                                    if (mstModel.ItemIncludanceInAnalysisState != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier)
                                    {
                                        var doseResponsePoint =
                                            listOfDoseResponsePoints.FirstOrDefault(p => mstModel == p.MstModel);
                                        // A matched point without an MST model gives NaN, which is
                                        // written below as an empty Fnorm cell.
                                        var response = doseResponsePoint.MstModel == null ? Double.NaN : doseResponsePoint.Response;
                                        columnProject.AddCell(ProjectManager.CurrentProject.Name);
                                        columnAnalysisSet.AddCell(Context.CurrentAnalysis.Caption);

                                        // The mode-specific columns: in MST mode the strategy
                                        // description comes from the hot/cold model, in
                                        // initial-fluorescence mode from the evaluator, and any
                                        // other mode gets "?".
                                        switch (Context.CurrentAnalysis.AnalysisSetMode)
                                        {
                                            case LanveRo.Model.AnalysisSetMode.MST:
                                                columnAnalysisSetType.AddCell("MST");
                                                columnEvaluationStrategy.AddCell(coldHotRegionModel.FullDescription());
                                                break;
                                            case LanveRo.Model.AnalysisSetMode.InitialFluorescence:
                                                columnAnalysisSetType.AddCell("Initial Fluorescence");
                                                columnEvaluationStrategy.AddCell(
                                                    responseEvaluatorModel.EvaluationStrategy.FullDescription);
                                                break;
                                            default:
                                                columnAnalysisSetType.AddCell("?");
                                                columnEvaluationStrategy.AddCell("?");
                                                break;
                                        }

                                        columnMergeSet.AddCell(mergeSetModel.Caption);
                                        columnRun.AddCell(runModel.Caption);
                                        columnCapillaryPositionIndex.AddCell(mstModel.CapillaryPositionIndex);
                                        // Stored as an OLE automation number so that the column's
                                        // timestamp format can display it.
                                        columnDateOfMeasurement.AddCell(mstModel.UtcStarted.ToOADate());
                                        columnColdRegionStart.AddCell(coldHotRegionModel.ColdStart);
                                        columnColdRegionEnd.AddCell(coldHotRegionModel.ColdEnd);
                                        columnHotRegionStart.AddCell(coldHotRegionModel.HotStart);
                                        columnHotRegionEnd.AddCell(coldHotRegionModel.HotEnd);
                                        columnRegionStart.AddCell(responseEvaluatorModel.RegionStart);
                                        columnRegionEnd.AddCell(responseEvaluatorModel.RegionEnd);
                                        columnMstPower.AddCell(LanbeLix.MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F"));
                                        columnExcitationPower.AddCell(mstModel.ExcitationPower);
                                        columnTarget.AddCell(mstModel.TargetCaption);
                                        columnTargetConcentration.AddCell(mstModel.TargetConcentration.PrettyValueAndUnit);
                                        columnLigand.AddCell(mstModel.LigandCaption);
                                        columnExportDate.AddCell(date.ToOADate());
                                        columnLigandConcentration.AddCell(mstModel.LigandConcentration.BaseValue);

                                        if (Double.IsNaN(response))
                                        {
                                            columnFnorm.AddCell("");
                                        }
                                        else
                                        {
                                            columnFnorm.AddCell(response);
                                        }
                                        columnTemperatureMeasured.AddCell(mstModel.TemperatureMeasured);
                                        columnRawDataOrigin.AddCell(runModel.RawDataOrigin);
                                        columnBleachingRate.AddCell(mstModel.BleachingRate);
                                        columnInitialFluorescence.AddCell(mstModel.InitialFluorescence);
                                    }
                                }
                            }
                        }
                    }
                }
                // Columns that do not apply to the mode are dropped after filling; whole columns
                // go, so the rows stay aligned. Example: in initial-fluorescence mode with a
                // strategy that needs no user region, all six region columns are removed.
                switch (Context.CurrentAnalysis.AnalysisSetMode)
                {
                    case LanveRo.Model.AnalysisSetMode.MST:
                        table.Columns.Remove(columnRegionStart);
                        table.Columns.Remove(columnRegionEnd);
                        break;
                    case LanveRo.Model.AnalysisSetMode.InitialFluorescence:
                        table.Columns.Remove(columnHotRegionStart);
                        table.Columns.Remove(columnHotRegionEnd);
                        table.Columns.Remove(columnColdRegionStart);
                        table.Columns.Remove(columnColdRegionEnd);
                        if (!responseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion)
                        {
                            table.Columns.Remove(columnRegionStart);
                            table.Columns.Remove(columnRegionEnd);
                        }
                        break;
                    default:
                        table.Columns.Remove(columnHotRegionStart);
                        table.Columns.Remove(columnHotRegionEnd);
                        table.Columns.Remove(columnColdRegionStart);
                        table.Columns.Remove(columnColdRegionEnd);
                        table.Columns.Remove(columnRegionStart);
                        table.Columns.Remove(columnRegionEnd);
                        break;
                }
                // numberOfMeasurements counts the merge sets that passed the filter. When it is
                // zero the table is not written, and RawData stays empty.
                if (numberOfMeasurements != 0)
                {
                    table.WriteToWorksheet(worksheet, 1, 1);
                }

                excel.Save();
            }

            if (
                System.Windows.MessageBox.Show("The export was successful. Do you want to open the file?", "Success",
                    System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(path);
            }
        }

        /// <summary>
        /// Same dialog, lock and extension handling as ExportCurrentTraceRawData, but it hands the
        /// FileInfo itself to the writer for the chosen format.
        /// </summary>
        private void ExportCurrentDoseResponseRawDataGrouped()
        {
            if (ProjectManager.CurrentProject == null)
            {
                return;
            }

            var defaultName = ProjectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(CurrentAnalysis, "DoseResponseRawDataGrouped");
            var path = _ioService.SaveFileDialog(defaultName, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var newFile = new System.IO.FileInfo(path);
            if (newFile.IsLocked())
            {
                System.Windows.MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            if (newFile.Exists)
            {
                newFile.Delete();
            }

            bool success;
            switch (newFile.Extension)
            {
                case ".xlsx":
                    success = ExportCurrentDoseResponseRawDataExcel(newFile);
                    break;
                case ".csv":
                    success = ExportCurrentDoseResponseRawDataCsv(newFile);
                    break;
                default:
                    System.Windows.MessageBox.Show("Don't know how to export to " + newFile.Extension);
                    return;
            }
            if (success)
            {
                if (System.Windows.MessageBox.Show("The export was successful. Do you want to open the file?", "Success", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(path);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// For each merge set in scope, RawData gets settings and results headers, the included
        /// merged points and an outlier block, plus per-run shifted points to the right when only
        /// one merge set is exported. Fit-Values holds a dose grid with spreadsheet formulas for
        /// each enabled fit, and Graph charts the fits, merged points and shifted points. It
        /// returns true unless an exception escapes.
        /// </summary>
        private bool ExportCurrentDoseResponseRawDataExcel(System.IO.FileInfo newFile)
        {
            using (var excel = new OfficeOpenXml.ExcelPackage(newFile))
            {
                var worksheet = excel.Workbook.Worksheets.Add("RawData");
                var worksheetForChart = excel.Workbook.Worksheets.Add("Graph");
                var worksheetForFits = excel.Workbook.Worksheets.Add("Fit-Values");
                var col = 1;
                var row = 1;

                var firstMergeSet = false;
                Framework.EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(worksheet, ref row, ref col);
                Framework.EPPlusAffinityHelper.AddExportHeaderToWorksheet(worksheet, ref row, ref col, "Dose-Response (Grouped)", Context);

                // These extremes are shared by every merge set and every block, so the chart's y
                // range covers all of them.
                var highestValue = double.NaN;
                var lowestValue = double.NaN;
                var lowestConc = double.NaN;

                // The chart exists only when some merge set in scope has merged points. This uses
                // the same scope and emptiness test as the loop below, so any merge set that
                // reaches the chart code has also made this flag true, and chart and
                // outlierChartSeries are not null there.
                bool mergeSetsWithConvergedFitsExists = (Context.SelectedItem is LanveRo.Model.AnalysisModel) ? _mergeSetAssociatedDataToDispose.Keys.Any(x => x.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue().Count > 0) : _mergeSetAssociatedDataToDispose.ContainsKey(Context.CurrentMergeSet) ? Context.CurrentMergeSet.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue().Count > 0 : false;
                OfficeOpenXml.Drawing.Chart.ExcelChart chart = null;
                OfficeOpenXml.Drawing.Chart.ExcelChart outlierChartSeries = null;
                if (mergeSetsWithConvergedFitsExists)
                {
                    chart = worksheetForChart.Drawings.AddChart("Dose Response Chart", OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLinesNoMarkers);
                    chart.XAxis.Title.Text = DoseResponseXAxisTitle;
                    chart.YAxis.Title.Text = $"Fnorm [‰]";
                    // Scatter points go into a second chart type on the same plot area, while the
                    // fit curves use the main scatter-lines chart. This second chart type holds
                    // included and outlier point series alike.
                    outlierChartSeries = chart.PlotArea.ChartTypes.Add(OfficeOpenXml.Drawing.Chart.eChartType.XYScatter);
                    chart.SetSize(800, 600);
                    // The logarithmic x axis matches the log-spaced dose grid written to
                    // Fit-Values.
                    chart.XAxis.LogBase = 10;
                    chart.Title.Text = "Dose Response Chart";
                    chart.Legend.Add();
                }

                var firstRow = row;
                foreach (var kvp in _mergeSetAssociatedDataToDispose)
                {
                    if ((Context.SelectedItem is LanveRo.Model.AnalysisModel) || kvp.Key == Context.CurrentMergeSet)
                    {


                        // Every merge set block starts on the same row, below the settings header.
                        row = firstRow;
                        var mergeSetAssociatedGuiElementsData = kvp.Value;
                        var mergeSetModel = kvp.Key;
                        if (
                            mergeSetModel.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode
                                .GetOrComputeValue()
                                .Any())
                        {
                            if (!firstMergeSet)
                            {
                                firstMergeSet = true;
                                Framework.EPPlusAffinityHelper.AddAnalysisSettingsHeaderToWorksheet(worksheet, ref row, ref col, Context.CurrentAnalysis.ResponseEvaluatorModel);
                                firstRow = row;
                            }
                            Framework.EPPlusAffinityHelper.AddSampleInfoHeaderFromMergeSetToWorksheet(worksheet, ref row, ref col, mergeSetModel);
                            Framework.EPPlusAffinityHelper.AddMeasurementSettingsHeaderToWorksheet(worksheet, ref row, ref col, mergeSetModel);

                            // These hold row numbers, not columns: for a kd or hill fit, the row
                            // two below the current row at the moment that fit's results header is
                            // written. The Fit-Values formulas read parameters from column col + 1
                            // starting at that row, so they rely on the layout
                            // AddAnalysisResultsHeaderToWorksheet produces.
                            var colOfFitsAbsCurveX = 0;
                            var colOfFitsEcCurveX = 0;

                            foreach (var fitEquationModel in mergeSetAssociatedGuiElementsData.FitEquationModelRelatedData)
                            {
                                if (fitEquationModel.Value.Item1.Value)
                                {
                                    var fitEquationModelValue = fitEquationModel.Key;
                                    var fitEquationType = fitEquationModel.Key.FitEquationType;
                                    switch ((PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes)fitEquationType)
                                    {
                                        case PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes.kd:
                                            colOfFitsAbsCurveX = row + 2;
                                            break;
                                        case PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes.hill:
                                            colOfFitsEcCurveX = row + 2;
                                            break;
                                    }
                                    Framework.EPPlusAffinityHelper.AddAnalysisResultsHeaderToWorksheet(worksheet, ref row, ref col, fitEquationType, fitEquationModelValue);
                                }
                            }
                            // headLineRow is the title row of the included block; the column
                            // titles sit one row below it and the values start two rows below.
                            var headLineRow = row;
                            {
                                var range = worksheet.Cells[row, col, row, col + 2];
                                range.Merge = true;
                                range.Value = "Dose Response Curve";
                                range.Style.Font.Size = 14;
                                range.Style.Font.Bold = true;
                                range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                                OfficeOpenXml.EPPlusHelper.SetBackground(worksheet, row, row, col, col + 2, Framework.EPPlusAffinityHelper.HeaderBackgroundColor);
                            }
                            row++;
                            worksheet.Cells[row, col].Value = DoseResponseXAxisTitle;
                            worksheet.Cells[row, col + 1].Value = $"Fnorm [‰]";
                            worksheet.Cells[row, col + 2].Value = "Error Value";

                            {
                                var range = worksheet.Cells[row, col, row, col + 2];
                                range.Style.Font.Bold = true;
                            }



                            OfficeOpenXml.EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet, row, row, col, col + 2, Framework.EPPlusAffinityHelper.BodyBackgroundColor);


                            // Points are sorted by dose, highest first, and only included points
                            // are written in this pass.
                            var doseResponsePoints = mergeSetModel.MergedDoseResponseSeries
                                .MergedDoseResponseSeriesComputationNode
                                .GetOrComputeValue()
                                .OrderByDescending(mdrp => mdrp.Dose)
                                .ToList();

                            if (doseResponsePoints.Count > 0)
                            {
                                foreach (var doseResponsePointValue in doseResponsePoints)
                                {
                                    if (doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier && doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier)
                                    {
                                        row++;
                                        worksheet.Cells[row, col].Value = doseResponsePointValue.Dose;
                                        worksheet.Cells[row, col + 1].Value = doseResponsePointValue.ResponseAverage;
                                        worksheet.Cells[row, col + 2].Value = doseResponsePointValue.ResponseStdDev;
                                        // Each point widens the extremes by its average and by
                                        // average plus or minus the deviation, so the error bars
                                        // fit inside the chart range. Example: average 50 with
                                        // deviation 5 can raise the top to 55 and lower the bottom
                                        // to 45. A NaN deviation changes nothing, because
                                        // comparisons with NaN are false.
                                        if (Double.IsNaN(highestValue))
                                        {
                                            highestValue = doseResponsePointValue.ResponseAverage;
                                        }
                                        else if (highestValue < doseResponsePointValue.ResponseAverage)
                                        {
                                            highestValue = doseResponsePointValue.ResponseAverage;
                                        }
                                        if (Double.IsNaN(lowestValue))
                                        {
                                            lowestValue = doseResponsePointValue.ResponseAverage;
                                        }
                                        else if (lowestValue > doseResponsePointValue.ResponseAverage)
                                        {
                                            lowestValue = doseResponsePointValue.ResponseAverage;
                                        }

                                        if (Double.IsNaN(highestValue))
                                        {
                                            highestValue = doseResponsePointValue.ResponseStdDev + doseResponsePointValue.ResponseAverage;
                                        }
                                        else if (highestValue < doseResponsePointValue.ResponseStdDev + doseResponsePointValue.ResponseAverage)
                                        {
                                            highestValue = doseResponsePointValue.ResponseStdDev + doseResponsePointValue.ResponseAverage;
                                        }
                                        if (Double.IsNaN(lowestValue))
                                        {
                                            lowestValue = doseResponsePointValue.ResponseAverage - doseResponsePointValue.ResponseStdDev;
                                        }
                                        else if (lowestValue > doseResponsePointValue.ResponseAverage - doseResponsePointValue.ResponseStdDev)
                                        {
                                            lowestValue = doseResponsePointValue.ResponseAverage - doseResponsePointValue.ResponseStdDev;
                                        }

                                        if (Double.IsNaN(lowestConc))
                                        {
                                            lowestConc = doseResponsePointValue.Dose;
                                        }
                                        else if (lowestConc > doseResponsePointValue.Dose)
                                        {
                                            lowestConc = doseResponsePointValue.Dose;
                                        }
                                    }
                                }

                                OfficeOpenXml.EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet, headLineRow + 1, row, col, col + 2, Framework.EPPlusAffinityHelper.BodyBackgroundColor);


                                // lastRow is the last included value row. row is advanced twice,
                                // leaving one empty row before the outlier block.
                                var lastRow = row;
                                row++;
                                row++;
                                var outliersAdded = false;

                                var outlierStartRow = row;

                                // The outlier block is written only when at least one merged point
                                // is an Outlier. Its rows take the points that are neither
                                // Included nor InvisibleOutlier.
                                if (doseResponsePoints.Any(x => x.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier))
                                {
                                    {
                                        var range = worksheet.Cells[row, col, row, col + 2];
                                        range.Merge = true;
                                        range.Value = "Dose Response Curve (Outlier)";
                                        range.Style.Font.Size = 14;
                                        range.Style.Font.Bold = true;
                                        range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                                        OfficeOpenXml.EPPlusHelper.SetBackground(worksheet, row, row, col, col + 2,
                                                    Framework.EPPlusAffinityHelper.HeaderBackgroundColor);
                                    }
                                    row++;
                                    worksheet.Cells[row, col].Value = DoseResponseXAxisTitle;
                                    worksheet.Cells[row, col + 1].Value = $"Fnorm [‰]";
                                    worksheet.Cells[row, col + 2].Value = "Error Value";

                                    {
                                        var range = worksheet.Cells[row, col, row, col + 2];
                                        range.Style.Font.Bold = true;
                                    }


                                    var outlierDoseResponsePoints = mergeSetModel.MergedDoseResponseSeries
                                        .MergedDoseResponseSeriesComputationNode
                                        .GetOrComputeValue()
                                        .OrderByDescending(mdrp => mdrp.Dose)
                                        .ToList();

                                    foreach (var doseResponsePointValue in outlierDoseResponsePoints)
                                    {
                                        if (doseResponsePointValue.Includance !=
                                            PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier &&
                                            doseResponsePointValue.Includance !=
                                            PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Included)
                                        {
                                            outliersAdded = true;
                                            row++;
                                            worksheet.Cells[row, col].Value = doseResponsePointValue.Dose;
                                            worksheet.Cells[row, col + 1].Value =
                                                doseResponsePointValue.ResponseAverage;
                                            worksheet.Cells[row, col + 2].Value =
                                                doseResponsePointValue.ResponseStdDev;
                                            if (Double.IsNaN(highestValue))
                                            {
                                                highestValue = doseResponsePointValue.ResponseAverage;
                                            }
                                            else if (highestValue < doseResponsePointValue.ResponseAverage)
                                            {
                                                highestValue = doseResponsePointValue.ResponseAverage;
                                            }
                                            if (Double.IsNaN(lowestValue))
                                            {
                                                lowestValue = doseResponsePointValue.ResponseAverage;
                                            }
                                            else if (lowestValue > doseResponsePointValue.ResponseAverage)
                                            {
                                                lowestValue = doseResponsePointValue.ResponseAverage;
                                            }

                                            if (Double.IsNaN(highestValue))
                                            {
                                                highestValue = doseResponsePointValue.ResponseStdDev +
                                                               doseResponsePointValue.ResponseAverage;
                                            }
                                            else if (highestValue < doseResponsePointValue.ResponseStdDev +
                                                     doseResponsePointValue.ResponseAverage)
                                            {
                                                highestValue = doseResponsePointValue.ResponseStdDev +
                                                               doseResponsePointValue.ResponseAverage;
                                            }
                                            if (Double.IsNaN(lowestValue))
                                            {
                                                lowestValue = doseResponsePointValue.ResponseAverage -
                                                              doseResponsePointValue.ResponseStdDev;
                                            }
                                            else if (lowestValue > doseResponsePointValue.ResponseAverage -
                                                     doseResponsePointValue.ResponseStdDev)
                                            {
                                                lowestValue = doseResponsePointValue.ResponseAverage -
                                                              doseResponsePointValue.ResponseStdDev;
                                            }

                                            if (Double.IsNaN(lowestConc))
                                            {
                                                lowestConc = doseResponsePointValue.Dose;
                                            }
                                            else if (lowestConc > doseResponsePointValue.Dose)
                                            {
                                                lowestConc = doseResponsePointValue.Dose;
                                            }
                                        }
                                    }

                                    OfficeOpenXml.EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet,
                                        outlierStartRow + 1, row, col, col + 2,
                                        Framework.EPPlusAffinityHelper.BodyBackgroundColor);
                                }
                                // Without outliers, outlierEndRow equals outlierStartRow and no
                                // outlier series is added.
                                var outlierEndRow = row;

                                // One fixed color is used for every outlier series and converted
                                // with DrawingColorToExcelHex.
                                var outlierDataColor = System.Drawing.Color.FromArgb(169, 169, 169);


                                if (doseResponsePoints.Count != 0)
                                {
                                    var dictOfNeededFittingCurveFits =
                                        new Dictionary
                                            <PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes, int>();

                                    // The fit grid spans from the highest dose down to the lowest
                                    // in log steps.
                                    var xMax = doseResponsePoints.Select(x => x.Dose).Max();
                                    var xMin = doseResponsePoints.Select(x => x.Dose).Min();
                                    const int numberOfValues = 150;
                                    // The grid runs in 150 equal log steps: scale is the
                                    // reciprocal of one step's ratio, so dose i equals xMax times
                                    // (xMin/xMax) to the power i/150. Example: xMax 1000 and xMin
                                    // 0.001 give 1 at i = 75 and 0.001 at i = 150. The grid starts
                                    // one step below xMax.
                                    var scale = 1d / Math.Pow(xMin / xMax, 1d / numberOfValues);

                                    worksheetForFits.Cells[1, col].Value = "Dose";
                                    for (int i = 1; i < numberOfValues + 1; i++)
                                    {
                                        int colInner;
                                        var doseValue = xMax * Math.Pow(1d / scale, i);
                                        worksheetForFits.Cells[i + 1, col].Value = doseValue;

                                        colInner = col;
                                        // For every grid row, each enabled fit takes the next
                                        // column to the right of the dose column. The "FNorm"
                                        // header is rewritten on each pass.
                                        foreach (var fitEquationModel in mergeSetAssociatedGuiElementsData.FitEquationModelRelatedData)
                                        {

                                            worksheetForFits.Cells[1, colInner + 1].Value = "FNorm";
                                            var enabled = fitEquationModel.Value.Item1.Value;
                                            if (enabled)
                                            {
                                                PririVik.Renletia.DataModel.Types.FitEquationType fitEquationType =
                                                    fitEquationModel.Key.FitEquationType;
                                                switch ((PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes)fitEquationType)
                                                {
                                                    case PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes
                                                        .kd:
                                                        var doseAdress =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsAbsCurveX, col + 1)}";
                                                        var addressOfKd =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsAbsCurveX + 1, col + 1)}";
                                                        var addressHill =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsAbsCurveX + 2, col + 1)}";
                                                        var addressOfFd =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsAbsCurveX + 3, col + 1)}";
                                                        var addressConc = OfficeOpenXml.ExcelCellBase.GetAddress(i + 1, col);

                                                        // Writes ((A − B) * (D + c + C − SQRT((D + c + C)^2
                                                        // − 4*D*c)) / (2*D)) + B. Here c is the grid dose in
                                                        // the same row, and A, B, C, D are the RawData cells
                                                        // at rows colOfFitsAbsCurveX through +3 of column
                                                        // col + 1, read in that order.
                                                        worksheetForFits.Cells[i + 1, colInner + 1].Formula =
                                                            $"(({doseAdress}-{addressOfKd})*({addressOfFd}+{addressConc}+{addressHill}-SQRT(POWER({addressOfFd}+{addressConc}+{addressHill},2)-(4*{addressOfFd}*{addressConc})))/(2*{addressOfFd}))+{addressOfKd}";
                                                        // Records each fit type's column once, so the chart
                                                        // below adds one curve per type.
                                                        if (!dictOfNeededFittingCurveFits.ContainsKey(
                                                            PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes
                                                                .kd))
                                                        {
                                                            dictOfNeededFittingCurveFits.Add(
                                                                PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes
                                                                    .kd, colInner + 1);
                                                        }

                                                        colInner++;
                                                        break;

                                                    case PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes
                                                        .hill:

                                                        var ecAddress =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsEcCurveX, col + 1)}";
                                                        var ecMinAddress =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsEcCurveX + 1, col + 1)}";
                                                        var ecMaxAddress =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsEcCurveX + 2, col + 1)}";
                                                        var hillAddress =
                                                            $"RawData!{OfficeOpenXml.ExcelCellBase.GetAddress(colOfFitsEcCurveX + 3, col + 1)}";
                                                        var concAddress = OfficeOpenXml.ExcelCellBase.GetAddress(i + 1, col);
                                                        // Writes B + (A − B) / (1 + (D / c)^C), with c the
                                                        // grid dose and A, B, C, D the RawData cells at rows
                                                        // colOfFitsEcCurveX through +3 of column col + 1, in
                                                        // that order.
                                                        worksheetForFits.Cells[i + 1, colInner + 1].Formula =
$"{ecMinAddress} + (({ecAddress} - {ecMinAddress}) * (1 / (1 + (POWER({hillAddress} / {concAddress}, {ecMaxAddress})))))";
                                                        if (
                                                            !dictOfNeededFittingCurveFits.ContainsKey(
                                                                PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes
                                                                    .hill))
                                                        {
                                                            dictOfNeededFittingCurveFits.Add(
                                                                PririVik.Renletia.DataModel.Types.FitEquationType.FitEquationTypes
                                                                    .hill, colInner + 1);
                                                        }

                                                        colInner++;
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                        }
                                    }

                                    foreach (var neededCurveFit in dictOfNeededFittingCurveFits)
                                    {
                                        // Series.Add takes the y range first and the x range
                                        // second: the fit column over rows 2 to 151, plotted
                                        // against the dose column.
                                        chart.Series.Add(worksheetForFits.Cells[2, neededCurveFit.Value, numberOfValues + 1, neededCurveFit.Value],
                                            worksheetForFits.Cells[2, col, numberOfValues + 1, col]);
                                        chart.Series[chart.Series.Count - 1].Header = neededCurveFit.Key + " Fit";
                                        chart.Series[chart.Series.Count - 1].LineColor = mergeSetModel.Color.ToString().Remove(0, 3);
                                    }
                                    {
                                        // The included points span from headLineRow + 2, below the
                                        // title and column headers, to lastRow; the outlier points
                                        // span from outlierStartRow + 2 to outlierEndRow.
                                        var adress = new OfficeOpenXml.ExcelAddress(headLineRow + 2, col, lastRow, col);
                                        var adress2 = new OfficeOpenXml.ExcelAddress(headLineRow + 2, col + 1, lastRow, col + 1);
                                        // The outlier series is added only when an outlier row was
                                        // written, so no series refers to an empty range.
                                        if (outliersAdded)
                                        {
                                            var adressOutlier = new OfficeOpenXml.ExcelAddress(outlierStartRow + 2, col,
                                                outlierEndRow, col);
                                            var adress2Outlier = new OfficeOpenXml.ExcelAddress(outlierStartRow + 2, col + 1,
                                                outlierEndRow, col + 1);
                                            outlierChartSeries.Series.Add(string.Format("RawData!{0}", adress2Outlier.Address),
                                            string.Format("RawData!{0}", adressOutlier.Address));
                                            outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].Header =
                                                mergeSetModel.Caption + " Dose Response Outlier";
                                            outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].LineColor =
                                                DrawingColorToExcelHex(outlierDataColor);
                                            (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).RemoveBorderAroundMarker = true;
                                            (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                                        }

                                        outlierChartSeries.Series.Add(string.Format("RawData!{0}", adress2.Address), string.Format("RawData!{0}", adress.Address));
                                        outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].Header = mergeSetModel.Caption + " Dose Response";
                                        outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].LineColor = mergeSetModel.Color.ToString().Remove(0, 3);
                                        (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).RemoveBorderAroundMarker = true;
                                        (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                                    }
                                }

                                // Shifted per-run data is written only when an analysis is not the
                                // selected item, that is, when a single merge set is exported.
                                if (!(Context.SelectedItem is LanveRo.Model.AnalysisModel))
                                {
                                    //Export Shifted Data-Points
                                    var mergedDoseResponsePoints =
                                        mergeSetModel.MergedDoseResponseSeries
                                            .ShiftedDoseResponseSeriesComputationNode.GetOrComputeValue();

                                    // List.Reverse flips the run lists in place, so the runs are
                                    // laid out from the last list to the first.
                                    mergedDoseResponsePoints.Reverse();

                                    // Run blocks are written only when there is more than one run
                                    // list.
                                    if (mergedDoseResponsePoints.Count > 1)
                                    {
                                        // col moves one column, then three per run. With col at 1
                                        // and the merged block in columns 1 to 3, the run blocks
                                        // start at columns 5, 8, 11 and so on.
                                        col++;

                                        foreach (
                                            var listOfDoseResponsePoints in mergedDoseResponsePoints)
                                        {
                                            var mst = 0;
                                            var startRowValues = 0;
                                            var startRow = 0;
                                            var startRowOutliers = 0;

                                            col += 3;
                                            // The run is the one whose MST models contain the MST
                                            // model of the list's first point.
                                            var runModel = mergeSetModel.Runs.Where(x => x.MSTModels.Contains(listOfDoseResponsePoints.FirstOrDefault().MstModel)).FirstOrDefault();
                                            // Run blocks start at headLineRow, so their titles
                                            // line up with the merged block's title.
                                            row = headLineRow;
                                            mst = headLineRow;
                                            {
                                                var range = worksheet.Cells[row, col, row, col + 1];
                                                range.Merge = true;
                                                range.Value =
                                                    $"Shifted Dose Response Curve of {runModel.Caption}";
                                                range.Style.Font.Size = 14;
                                                range.Style.Font.Bold = true;
                                                range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                                                OfficeOpenXml.EPPlusHelper.SetBackground(worksheet, row, row, col, col + 1,
                                                        Framework.EPPlusAffinityHelper.HeaderBackgroundColor);
                                            }
                                            row++;
                                            worksheet.Cells[row, col].Value = DoseResponseXAxisTitle;
                                            worksheet.Cells[row, col + 1].Value = $"Fnorm [‰]";

                                            using (var range = worksheet.Cells[row, col, row, col + 1])
                                            {
                                                range.Style.Font.Bold = true;
                                            }
                                            row++;

                                            // Sorted ascending and then reversed, so the rows run
                                            // from the highest dose down; outliers and invisible
                                            // outliers are skipped here.
                                            var excludedMovedDoseResponsePoints = listOfDoseResponsePoints
                                                .OrderBy(x => x.Dose).ToList();
                                            excludedMovedDoseResponsePoints.Reverse();
                                            foreach (var doseResponsePointValue in excludedMovedDoseResponsePoints)
                                            {
                                                if (doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier && doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier)
                                                {
                                                    worksheet.Cells[row, col].Value =
                                                        doseResponsePointValue.Dose;
                                                    worksheet.Cells[row, col + 1].Value =
                                                        doseResponsePointValue.Response;
                                                    row++;

                                                    if (Double.IsNaN(highestValue))
                                                    {
                                                        highestValue = doseResponsePointValue.Response;
                                                    }
                                                    else if (highestValue < doseResponsePointValue.Response)
                                                    {
                                                        highestValue = doseResponsePointValue.Response;
                                                    }
                                                    if (Double.IsNaN(lowestValue))
                                                    {
                                                        lowestValue = doseResponsePointValue.Response;
                                                    }
                                                    else if (lowestValue > doseResponsePointValue.Response)
                                                    {
                                                        lowestValue = doseResponsePointValue.Response;
                                                    }

                                                    if (Double.IsNaN(lowestConc))
                                                    {
                                                        lowestConc = doseResponsePointValue.Dose;
                                                    }
                                                    else if (lowestConc > doseResponsePointValue.Dose)
                                                    {
                                                        lowestConc = doseResponsePointValue.Dose;
                                                    }
                                                }
                                            }

                                            OfficeOpenXml.EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet, mst + 1, row - 1, col, col + 1, Framework.EPPlusAffinityHelper.BodyBackgroundColor);


                                            startRow = row;
                                            row++;
                                            var shiftedOutliersAdded = false;

                                            startRowValues = row;
                                            // The outlier section of a run opens when the merged
                                            // points contain an Outlier; its rows come from this
                                            // run's own list.
                                            if (doseResponsePoints.Any(x => x.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier))
                                            {
                                                {
                                                    var range =
                                                        worksheet.Cells[row, col, row, col + 1];
                                                    range.Merge = true;
                                                    range.Value =
                                                        "Shifted Dose Response Curve (Outlier)";
                                                    range.Style.Font.Size = 14;
                                                    range.Style.Font.Bold = true;
                                                    range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                                                    OfficeOpenXml.EPPlusHelper.SetBackground(worksheet, row, row, col, col + 1,
                                                            Framework.EPPlusAffinityHelper.HeaderBackgroundColor);
                                                }

                                                row++;
                                                worksheet.Cells[row, col].Value = DoseResponseXAxisTitle;
                                                worksheet.Cells[row, col + 1].Value = $"Fnorm [‰]";

                                                using (var range = worksheet.Cells[row, col, row, col + 1])
                                                {
                                                    range.Style.Font.Bold = true;
                                                }
                                                var excludedDoseResponsePoints = listOfDoseResponsePoints
                                                    .OrderBy(x => x.Dose).ToList();
                                                excludedDoseResponsePoints.Reverse();
                                                foreach (var doseResponsePointValue in excludedDoseResponsePoints)
                                                {
                                                    if (doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier && doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Included)
                                                    {
                                                        shiftedOutliersAdded = true;
                                                        row++;
                                                        worksheet.Cells[row, col].Value =
                                                            doseResponsePointValue.Dose;
                                                        worksheet.Cells[row, col + 1].Value =
                                                            doseResponsePointValue.Response;

                                                        if (Double.IsNaN(highestValue))
                                                        {
                                                            highestValue = doseResponsePointValue.Response;
                                                        }
                                                        else if (highestValue < doseResponsePointValue.Response)
                                                        {
                                                            highestValue = doseResponsePointValue.Response;
                                                        }
                                                        if (Double.IsNaN(lowestValue))
                                                        {
                                                            lowestValue = doseResponsePointValue.Response;
                                                        }
                                                        else if (lowestValue > doseResponsePointValue.Response)
                                                        {
                                                            lowestValue = doseResponsePointValue.Response;
                                                        }

                                                        if (Double.IsNaN(lowestConc))
                                                        {
                                                            lowestConc = doseResponsePointValue.Dose;
                                                        }
                                                        else if (lowestConc > doseResponsePointValue.Dose)
                                                        {
                                                            lowestConc = doseResponsePointValue.Dose;
                                                        }
                                                    }
                                                }

                                                OfficeOpenXml.EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet,
                                                    startRowValues + 1, row, col, col + 1,
                                                    Framework.EPPlusAffinityHelper.BodyBackgroundColor);
                                            }

                                            startRowOutliers = row;

                                            var adress = new OfficeOpenXml.ExcelAddress(mst + 2, col, startRow, col);
                                            var adress2 = new OfficeOpenXml.ExcelAddress(mst + 2, col + 1, startRow, col + 1);

                                            // As in the merged block, the outlier series is added
                                            // only when at least one outlier row was written.
                                            if (shiftedOutliersAdded)
                                            {
                                                var adressOutlier = new OfficeOpenXml.ExcelAddress(startRowValues + 2,
                                                    col, startRowOutliers, col);
                                                var adress2Outlier = new OfficeOpenXml.ExcelAddress(startRowValues + 2,
                                                    col + 1, startRowOutliers, col + 1);

                                                outlierChartSeries.Series.Add(string.Format("RawData!{0}", adress2Outlier.Address),
                                                string.Format("RawData!{0}", adressOutlier.Address));
                                                outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].Header =
                                                    mergeSetModel.Caption + " Shifted Dose Response Outlier";
                                                outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].LineColor =
                                                    DrawingColorToExcelHex(outlierDataColor);
                                                (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).RemoveBorderAroundMarker = true;
                                                (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                                            }

                                            outlierChartSeries.Series.Add(string.Format("RawData!{0}", adress2.Address),
                                                string.Format("RawData!{0}", adress.Address));
                                            outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].Header =
                                                runModel.Caption + " Shifted Dose Response";
                                            outlierChartSeries.Series[outlierChartSeries.Series.Count - 1].LineColor =
                                                mergeSetModel.Color.ToString().Remove(0, 3);
                                            (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).RemoveBorderAroundMarker = true;
                                            (outlierChartSeries.Series[outlierChartSeries.Series.Count - 1] as OfficeOpenXml.Drawing.Chart.ExcelScatterChartSerie).Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                                        }
                                    }
                                }
                            }
                            // The next merge set block starts four columns further right: three
                            // for its data and one empty.
                            col += 4;
                        }
                    }
                }
                if (mergeSetsWithConvergedFitsExists)
                {
                    // Same ten-percent padding as the trace export, applied to the extremes
                    // collected across every block.
                    chart.YAxis.MaxValue = highestValue + (highestValue - lowestValue) * 0.1;
                    chart.YAxis.MinValue = lowestValue - (highestValue - lowestValue) * 0.1;
                    chart.YAxis.CrossesAt = -10000000;
                    chart.YAxis.Format = "#.##0,00";
                    chart.XAxis.CrossesAt = chart.YAxis.MinValue;
                    chart.Legend.Remove();
                }
                worksheet.Cells.AutoFitColumns(10);
                excel.Save();
            }

            return true;
        }

        /// <summary>
        /// Formats each color channel as two uppercase hex digits. Example: red 255, green 0, blue
        /// 16 gives "FF0010".
        /// </summary>
        private static string DrawingColorToExcelHex(System.Drawing.Color outlierColor)
        {
            return outlierColor.R.ToString("X2") + outlierColor.G.ToString("X2") + outlierColor.B.ToString("X2");
        }

        /// <summary>
        /// Lays out the CSV as two export header columns, then for each merge set in scope a label
        /// column, a data column and a third column whose entries below the headers are error
        /// values. A single exported merge set also gets one name/value column pair per run for its
        /// shifted points. An unknown analysis mode throws before anything is written, and only the
        /// final write is guarded.
        /// </summary>
        private bool ExportCurrentDoseResponseRawDataCsv(System.IO.FileInfo newFile)
        {
            var csv = new Exporting.CsvExporter();

            var columnNamesExport = new System.Collections.Generic.List<string>();
            var columnExportData = new System.Collections.Generic.List<string>();
            columnNamesExport.Add("ExportedOn:");
            columnExportData.Add(DateTime.UtcNow.ToString("R"));
            columnNamesExport.Add("ProjectName:");
            columnExportData.Add(ProjectManager.CurrentProject.Name);
            columnNamesExport.Add("Project-File Path:");
            columnExportData.Add(ProjectManager.CurrentProject.Path);
            columnNamesExport.Add("AnalysisSet:");
            columnExportData.Add(CurrentAnalysis.Caption);

            // The mode-specific header rows. In initial-fluorescence mode the evaluator's region
            // bounds go under the cold-region labels.
            switch (CurrentAnalysis.AnalysisSetMode)
            {
                case LanveRo.Model.AnalysisSetMode.MST:
                    columnNamesExport.Add("AnalysisType:");
                    columnExportData.Add("MST");
                    columnNamesExport.Add("EvaluationStrategy:");
                    columnExportData.Add(CurrentAnalysis.HotColdRegionModel.HotColdRegionMode.ToString());
                    columnNamesExport.Add("ColdRegionStart [s]:");
                    columnExportData.Add($"{CurrentAnalysis.HotColdRegionModel.ColdStart:F1}");
                    columnNamesExport.Add("ColdRegionEnd [s]:");
                    columnExportData.Add($"{CurrentAnalysis.HotColdRegionModel.ColdEnd:F1}");
                    columnNamesExport.Add("HotRegionStart [s]:");
                    columnExportData.Add($"{CurrentAnalysis.HotColdRegionModel.HotStart:F1}");
                    columnNamesExport.Add("HotRegionEnd [s]:");
                    columnExportData.Add($"{CurrentAnalysis.HotColdRegionModel.HotEnd:F1}");
                    break;
                case LanveRo.Model.AnalysisSetMode.InitialFluorescence:
                    columnNamesExport.Add("AnalysisType:");
                    columnExportData.Add("InitialFluorescence");
                    columnNamesExport.Add("EvaluationStrategy:");
                    columnExportData.Add(CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy.FullDescription);
                    columnNamesExport.Add("ColdRegionStart [s]:");
                    columnExportData.Add($"{CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.RegionStart:F1}");
                    columnNamesExport.Add("ColdRegionEnd [s]:");
                    columnExportData.Add($"{CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.RegionEnd:F1}");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            columnNamesExport.Add("");
            columnExportData.Add("");

            csv.AddHeaderColumn(columnNamesExport);
            csv.AddHeaderColumn(columnExportData);



            foreach (var kvp in _mergeSetAssociatedDataToDispose)
            {
                // numberOfColumns counts the entries in the label column before "Dose"; the
                // per-run columns below use it to line up their rows.
                var numberOfColumns = 0;
                if ((Context.SelectedItem is LanveRo.Model.AnalysisModel) || kvp.Key == Context.CurrentMergeSet)
                {

                    var columnMergeSetName = new System.Collections.Generic.List<string>();
                    var columnMergeSetData = new System.Collections.Generic.List<string>();
                    columnMergeSetName.Add("Merge-Set Name:");
                    columnMergeSetData.Add(kvp.Key.Caption);
                    columnMergeSetName.Add("Mst-Power:");
                    columnMergeSetData.Add(kvp.Key.MstPower.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    columnMergeSetName.Add("Excitation-Power:");
                    columnMergeSetData.Add(kvp.Key.ExcitationPower.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    columnMergeSetName.Add("Target:");
                    columnMergeSetData.Add(kvp.Key.TargetCaption);
                    columnMergeSetName.Add("TargetConcentration:");
                    columnMergeSetData.Add(kvp.Key.TargetConcentration.BaseValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    columnMergeSetName.Add("Ligand:");
                    columnMergeSetData.Add(kvp.Key.LigandCaption);

                    // The third column starts with one blank per label, and each fit row added
                    // below adds one more, so its error values line up with the dose and response
                    // rows.
                    var columnMergeSetNameEmpty = new System.Collections.Generic.List<string>();
                    for (int j = 0; j < columnMergeSetName.Count; j++)
                    {
                        columnMergeSetNameEmpty.Add("");
                    }

                    var columnData = new System.Collections.Generic.List<string>();
                    numberOfColumns = numberOfColumns + columnMergeSetName.Count;
                    // Each enabled fit adds a blank row, a title row, one row per curve parameter,
                    // the regression error, the confidence, and a closing blank. That is five rows
                    // plus one per parameter, all counted in numberOfColumns.
                    foreach (var fitEquationModel in kvp.Value.FitEquationModelRelatedData)
                    {
                        if (fitEquationModel.Value.Item1.Value)
                        {
                            var fitEquationModelValue = fitEquationModel.Key;
                            PririVik.Renletia.DataModel.Types.FitEquationType fitEquationType = fitEquationModel.Key.FitEquationType;
                            columnMergeSetName.Add("");
                            columnMergeSetData.Add("");
                            columnMergeSetNameEmpty.Add("");
                            numberOfColumns++;
                            columnMergeSetName.Add(fitEquationType.Caption + "-Fit");
                            columnMergeSetData.Add("");
                            columnMergeSetNameEmpty.Add("");
                            numberOfColumns++;
                            // Holds the name of the parameter whose type equals
                            // FitParameterTypeMainResult, used to label the confidence row. If no
                            // parameter matches it stays empty and the label reads " Confidence:".
                            var mainResultIdentifier = "";
                            foreach (var fitParameterModel in fitEquationModelValue.CurveParameters)
                            {
                                columnMergeSetName.Add(fitParameterModel.Name);
                                columnMergeSetData.Add(fitParameterModel.OutputValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                columnMergeSetNameEmpty.Add("");
                                numberOfColumns++;
                                if (fitParameterModel.FitParameterType == fitEquationModelValue.FitParameterTypeMainResult)
                                {
                                    mainResultIdentifier = fitParameterModel.Name;
                                }

                            }
                            columnMergeSetName.Add("Standard Deviation:");
                            columnMergeSetData.Add(fitEquationModelValue.StandardErrorOfTheRegression.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            columnMergeSetNameEmpty.Add("");
                            numberOfColumns++;
                            columnMergeSetName.Add(mainResultIdentifier + " Confidence:");
                            columnMergeSetData.Add(fitEquationModelValue.ConfidenceInterval.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            columnMergeSetNameEmpty.Add("");
                            numberOfColumns++;
                            columnMergeSetName.Add("");
                            columnMergeSetData.Add("");
                            columnMergeSetNameEmpty.Add("");
                            numberOfColumns++;
                        }
                    }

                    columnMergeSetName.Add("Dose");
                    columnMergeSetData.Add("Response");
                    columnMergeSetNameEmpty.Add("ErrorBar");

                    // Invisible outliers are filtered out here; outliers are kept and marked
                    // "(outlier)" beside their response.
                    var includedDoseResponsePoints = kvp.Key.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue().Where(x => x.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier).OrderByDescending(mdrp => mdrp.Dose).ToList();
                    foreach (var doseResponsePointValue in includedDoseResponsePoints)
                    {
                        if (doseResponsePointValue.Includance != PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier)
                        {
                            var doseToExport = doseResponsePointValue.Dose.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            var repsonseToExport = doseResponsePointValue.ResponseAverage.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            var responseStdDevToExport = doseResponsePointValue.ResponseStdDev.ToString(System.Globalization.CultureInfo.InvariantCulture);

                            if (doseResponsePointValue.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier)
                            {
                                repsonseToExport = repsonseToExport + " (outlier)";
                            }

                            columnMergeSetName.Add(doseToExport);
                            columnMergeSetData.Add(repsonseToExport);
                            columnMergeSetNameEmpty.Add(responseStdDevToExport);
                        }
                    }


                    csv.AddColumn(columnMergeSetName);
                    csv.AddColumn(columnMergeSetData);
                    csv.AddColumn(columnMergeSetNameEmpty);

                    if (!((Context.SelectedItem is LanveRo.Model.AnalysisModel)))
                    {

                        // Same single-merge-set condition as the workbook export, and again only
                        // when there is more than one run list.
                        var mergedDoseResponsePoints = kvp.Key.MergedDoseResponseSeries.ShiftedDoseResponseSeriesComputationNode.GetOrComputeValue();
                        if (mergedDoseResponsePoints.Count > 1)
                        {
                            foreach (var listOfDoseResponsePoints in mergedDoseResponsePoints)
                            {

                                var columnMergeSetNameInner = new System.Collections.Generic.List<string>();
                                var columnMergeSetDataInner = new System.Collections.Generic.List<string>();


                                // The run name is searched in CurrentMergeSet. This matches
                                // kvp.Key here, because without an analysis selected the loop only
                                // admits the current merge set.
                                var name =
                                    Context.CurrentMergeSet.Runs.Where(
                                            x =>
                                                x.MSTModels.Contains(listOfDoseResponsePoints.FirstOrDefault().MstModel))
                                        .FirstOrDefault()
                                        .Caption;

                                // Pads with numberOfColumns − 1 blanks, so the run name sits in
                                // the row just above "Dose" and the inner "Dose" row lines up with
                                // the merged block's. Example: with no enabled fit,
                                // numberOfColumns is 6, so five blanks come first, the name goes
                                // beside "Ligand:", and "Dose" follows.
                                for (int j = 0; j < numberOfColumns - 1; j++)
                                {
                                    columnMergeSetNameInner.Add("");
                                    columnMergeSetDataInner.Add("");
                                }

                                columnMergeSetNameInner.Add(name);
                                columnMergeSetDataInner.Add("");
                                columnMergeSetNameInner.Add("Dose");
                                columnMergeSetDataInner.Add("Response");

                                var excludedMovedDoseResponsePoints = listOfDoseResponsePoints
                                    .OrderBy(x => x.Dose).ToList();
                                foreach (var doseResponsePointValue in excludedMovedDoseResponsePoints)
                                {
                                    // An invisible outlier keeps an empty row rather than being
                                    // dropped.
                                    if (doseResponsePointValue.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier)
                                    {
                                        columnMergeSetNameInner.Add("");
                                        columnMergeSetDataInner.Add("");
                                    }
                                    else
                                    {
                                        var doseToExport = doseResponsePointValue.Dose.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                        var repsonseToExport = doseResponsePointValue.Response.ToString(System.Globalization.CultureInfo.InvariantCulture);

                                        if (doseResponsePointValue.Includance == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.Outlier)
                                        {

                                            repsonseToExport = repsonseToExport + " (outlier)";

                                        }
                                        columnMergeSetNameInner.Add(doseToExport);
                                        columnMergeSetDataInner.Add(repsonseToExport);
                                    }
                                }
                                csv.AddColumn(columnMergeSetNameInner);
                                csv.AddColumn(columnMergeSetDataInner);

                            }
                        }

                    }
                    // columnData is still empty at this point, so it adds an empty spacer column
                    // after the merge set.
                    csv.AddColumn(columnData);



                }
            }
            // Only the write is inside the try. A failure there returns false, and the caller
            // shows "The export failed!".
            try
            {
                Exporting.CsvExporter.ExportToCsv(newFile.FullName, csv.GetDataArrayFromColumns());

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }

}
