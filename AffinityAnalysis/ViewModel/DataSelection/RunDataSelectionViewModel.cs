/*
 * Presents one run as a cell in the data-selection list: captions built from the RunModel, a
 * thumbnail chart and undoable commands that add the run to a merge set or remove it. Setting
 * RunContext subscribes to the coordinator's events and pushes its evaluator settings into the
 * model. Reading ThumbnailChartSeries then loads series for every ThumbnailDisplayType. The
 * current type goes into the visible collection and the others fill per-type caches only, while a
 * counter tracks the loaders still running. On a display-type change the code waits for that
 * counter to reach zero, then swaps in the cached series and the matching x-axis. The
 * dose-response series follows its computation node's ValueChanged, and Dispose detaches the
 * context and that node.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.SciChartHelpers;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using BrinoZo.UndoRedo;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using SciChart.Core.Framework;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class RunDataSelectionViewModel : ObservableObject, IRunDataSelectionViewModel, IDisposable
    {
        #region Fields

        /// <summary>
        /// Supplies the experiment name and optional number used to caption merge sets created from
        /// this run.
        /// </summary>
        private readonly RunSourceDescription _runSourceDescription;
        /// <summary>
        /// The one dose-response computation node whose ValueChanged is subscribed, paired with the
        /// series it refills; it is replaced on each dose-response load.
        /// </summary>
        private Tuple<ComputationNode<List<DoseResponsePointValue>>, XyDataSeries<double, double>> _doseResponseNodeToDataSeries;
        /// <summary>
        /// Each loader holds a suspender from this requester while it builds its series; the same
        /// object is exposed to the view as SuspenderRequester.
        /// </summary>
        private readonly AwaitableSciChartSurfaceSuspenderRequester _suspenderRequester;
        /// <summary>
        /// Number of loaders currently running: each Load* method increments it on entry and
        /// decrements it when done, and HasCompletedAllLoading is true only at zero.
        /// </summary>
        private int _hasCompletedAllLoadingCounter;
        private bool _isLoading;
        private bool _annotationVisibility;
        private MergeSetModel _parentMergeSet;
        private RunContextCoordinator _runContext;
        /// <summary>
        /// Enabled only while a RunContext with a current analysis is set; its availability is
        /// re-announced when the context or its current analysis changes.
        /// </summary>
        public DelegateCommand IncludeToMergeSetCommand { get; private set; }
        public DelegateCommand RemoveFromMergeSetCommand { get; private set; }
        public DelegateCommand<RawDataInspectionViewModel> ShowRawInspectionViewCommand { get; private set; }

        /// <summary>
        /// Per-display-type caches. Each Load* method fills its own list whether or not its type is
        /// displayed, so switching type copies from here without reloading.
        /// </summary>
        private readonly List<INTRenderableSeriesViewModel> _mstTraceCharts = new List<INTRenderableSeriesViewModel>();
        private readonly List<INTRenderableSeriesViewModel> _doseResponseTraceCharts = new List<INTRenderableSeriesViewModel>();
        private readonly List<INTRenderableSeriesViewModel> _capShapeCharts = new List<INTRenderableSeriesViewModel>();
        private readonly List<INTRenderableSeriesViewModel> _initialFluorescenceCharts = new List<INTRenderableSeriesViewModel>();
        /// <summary>
        /// The collection bound to the thumbnail; it holds only the series of the current display
        /// type.
        /// </summary>
        private readonly RangeObservableCollection<INTRenderableSeriesViewModel> _thumbnailChartSeries = new RangeObservableCollection<INTRenderableSeriesViewModel>();

        #endregion

        #region Constructor

        public RunDataSelectionViewModel(RunModel model, RunSourceDescription runSourceDescription)
        {
            XAxes = new NoResetObservableCollection<IAxisViewModel>();

            _runSourceDescription = runSourceDescription;
            Model = model;
            // Replaces the model's evaluator source with a fixed one built from an unfrozen
            // HotColdRegionModel; RunContext later pushes the context's settings into
            // Model.ResponseEvaluatorModel.
            Model.ResponseEvaluatorSource = ConstReadOnlyProperty.Create(HotColdRegionModel.CreateUnfrozen());

            // UtcStarted is converted to the machine's local time once, at construction.
            TimeStamp = model.UtcStarted.ToLocalTime();

            // One selection view model per MST model, in Model.MSTModels order; LoadMSTTraces adds
            // one trace per entry in this order.
            MSTTraces = new List<IMSTDataSelectionViewModel>(Model.MSTModels.Select(mstModel => (IMSTDataSelectionViewModel)new MSTDataSelectionViewModel(mstModel)));

            // The command passes no analysis and no target merge set, so
            // IncludeToMergeSetWithCommand falls back to the current analysis and, with
            // appendToCompatibleMergeSet false, creates a new merge set.
            IncludeToMergeSetCommand = new DelegateCommand(() => IncludeToMergeSetWithCommand(null, null, false), CanIncludeToMergeSet);
            RemoveFromMergeSetCommand = new DelegateCommand(RemoveFromMergeSetWithCommand);
            ShowRawInspectionViewCommand = new DelegateCommand<RawDataInspectionViewModel>(ShowRawInspectionView);

            _suspenderRequester = new AwaitableSciChartSurfaceSuspenderRequester();
        }

        #endregion

        #region Public properties

        public RunModel Model { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public List<IMSTDataSelectionViewModel> MSTTraces { get; private set; }
        public AffinityAnalysis.Views.Helpers.ISciChartSurfaceSuspenderRequester SuspenderRequester { get { return _suspenderRequester; } }

        /// <summary>
        /// Indicates if the underlying run model current thumbnail were entirely loaded
        /// </summary>
        private bool HasCompletedAllLoading
        {
            // Zero means no Load* method is between its increment and its decrement.
            get { return _hasCompletedAllLoadingCounter == 0; }
        }

        /// <summary>
        /// Indicates if the thumbnail is currently loading
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    RaisePropertyChanged(() => IsLoading);
                }
            }
        }

        /// <summary>
        /// Indicates if shows the annotation for mean and std or no
        /// </summary>
        public bool AnnotationVisibility
        {
            get { return _annotationVisibility; }
            private set
            {
                if (value != _annotationVisibility)
                {
                    _annotationVisibility = value;
                    RaisePropertyChanged(() => AnnotationVisibility);
                }
            }
        }

        /// <summary>
        /// Mean value of the initial fluorescence
        /// </summary>
        public double Mean { get; private set; }

        public double TopBorder { get; private set; }

        public double BottomBorder { get; private set; }

        public ObservableCollection<INTRenderableSeriesViewModel> ThumbnailChartSeries
        {
            get
            {
                // Each read while IsLoading is false clears all caches and starts a full reload
                // through LoadChartData; reads during the main load return the collection as it
                // fills.
                if (!IsLoading) LoadChartData();
                return _thumbnailChartSeries;
            }
        }

        #endregion

        #region Derived public propeties

        public string Name
        {
            get { return Model.Caption; }
        }

        /// <summary>
        /// One of the displayed fields in the cells.
        /// </summary>
        public string SubHeader
        {
            get
            {
                // With ExcitationPower 40 the excitation part reads "Exc: 40%"; the MST power text
                // comes from MSTPowerConverter with format F0, and invariant culture keeps number
                // formatting independent of the user's locale.
                var subHeader = string.Format(CultureInfo.InvariantCulture, "MST: {0}  Exc: {1:F0}%", MSTPowerConverter.FormattedMSTPower(Model.MstPower, "F0"), Model.ExcitationPower);
                // A NaN setpoint omits the temperature; otherwise a setpoint of 25.4 appends "
                // T=25°C".
                if (!double.IsNaN(Model.TemperatureSetpoint))
                    subHeader += string.Format(CultureInfo.InvariantCulture, " T={0:F0}°C", Model.TemperatureSetpoint);
                return subHeader;
            }
        }

        public string TargetAndLigand
        {
            get
            {
                var targetCaption = string.Empty;
                var targetValueCaption = string.Empty;
                // Target text appears only when the concentration is valid. A blank caption
                // becomes "Target" and any other caption is prefixed, so caption Kin with
                // concentration text C yields "Target:Kin=C".
                if (Model.TargetConcentration.IsValid)
                {
                    targetValueCaption = "=" + Model.TargetConcentration.PrettyValueAndUnit;
                    targetCaption = Model.TargetCaption;
                    if (string.IsNullOrWhiteSpace(targetCaption))
                    {
                        targetCaption = "Target";
                    }
                    if (!targetCaption.Equals("Target"))
                    {
                        targetCaption = "Target:" + targetCaption;
                    }
                }
                // Distinct ligand captions across all MST models are joined with ";", so captions
                // A, A, B give "A;B".
                var ligandCaption = string.Join(";", Model.MSTModels.Select(mstM => mstM.LigandCaption).Distinct().ToArray());

                if (string.IsNullOrWhiteSpace(ligandCaption))
                {
                    ligandCaption = "Ligand";
                }

                // Only the exact text "Ligand", which a blank caption also becomes, is dropped;
                // "A;B" becomes "Ligand:A;B".
                if (ligandCaption.Equals("Ligand"))
                {
                    ligandCaption = string.Empty;
                }
                else
                {
                    ligandCaption = "Ligand:" + ligandCaption;
                }

                // With an invalid target concentration the first two parts are empty, so the
                // result starts with a space, e.g. " Ligand:A;B".
                return string.Format(CultureInfo.InvariantCulture, "{0}{1} {2}", targetCaption, targetValueCaption, ligandCaption);
            }
        }

        public double ExcitationPower
        {
            get { return Model.ExcitationPower; }
        }

        public double MSTPower
        {
            get { return Model.MstPower; }
        }

        public double TemperatureMeasured
        {
            get { return Model.TemperatureMeasured; }
        }

        public double TemperatureSetpoint
        {
            get { return Model.TemperatureSetpoint; }
        }

        public bool IsIncluded
        {
            get { return ParentMergeSet != null; }
        }

        public MergeSetModel ParentMergeSet
        {
            get { return _parentMergeSet; }
            private set
            {
                // Reference comparison suppresses notification when the same merge set is assigned
                // again; on a real change only IsIncluded is announced.
                if (ReferenceEquals(_parentMergeSet, value))
                {
                    return;
                }
                _parentMergeSet = value;
                RaisePropertyChanged(() => IsIncluded);
            }
        }

        /// <summary>
        /// Without a context the run is treated as not included.
        /// </summary>
        private void UpdateParentMergeSet()
        {
            if (_runContext != null)
            {
                ParentMergeSet = _runContext.FindMergeSetContainingRun(Model);
            }
            else
            {
                ParentMergeSet = null;
            }
        }
        #endregion

        #region RunContext

        public RunContextCoordinator RunContext
        {
            get { return _runContext; }
            set
            {
                if (ReferenceEquals(_runContext, value))
                {
                    return;
                }

                // Series from the old context are dropped before switching, so none stay visible
                // under the new one.
                _thumbnailChartSeries.Clear();

                // Handlers are detached while _runContext still refers to the old coordinator,
                // because RunContext reads that field; assigning first would detach them from the
                // new one instead.
                if (_runContext != null)
                {
                    RunContext.Context.CurrentAnalysisChanged -= RunContextOnCurrentAnalysisChanged;
                    RunContext.RunAddedToAnalysis -= RunContextOnRunAddedToAnalysis;
                    RunContext.RunRemovedFromAnalysis -= RunContextOnRunRemovedFromAnalysis;
                    RunContext.ThumbnailDisplayTypeChanged -= RunContextOnThumbnailDisplayTypeChanged;
                    RunContext.DataSelectionHotColdRegionTypeChanged -= RunContextOnDataSelectionHotColdRegionTypeChanged;
                    RunContext.DataSelectionIniFluoEvaluationStrategyChanged -= RunContextOnDataSelectionIniFluoEvaluationStrategyChanged;
                }

                _runContext = value;

                if (_runContext != null)
                {
                    RunContext.Context.CurrentAnalysisChanged += RunContextOnCurrentAnalysisChanged;
                    RunContext.RunAddedToAnalysis += RunContextOnRunAddedToAnalysis;
                    RunContext.RunRemovedFromAnalysis += RunContextOnRunRemovedFromAnalysis;
                    RunContext.ThumbnailDisplayTypeChanged += RunContextOnThumbnailDisplayTypeChanged;
                    RunContext.DataSelectionHotColdRegionTypeChanged += RunContextOnDataSelectionHotColdRegionTypeChanged;
                    RunContext.DataSelectionIniFluoEvaluationStrategyChanged += RunContextOnDataSelectionIniFluoEvaluationStrategyChanged;

                    // Pushes the context's current setting into whichever evaluator type the model
                    // has, and sets nothing for other types; the matching change handlers below
                    // keep it in step afterwards.
                    var hotColdResponseEvaluator = Model.ResponseEvaluatorModel as HotColdRegionModel;
                    if (hotColdResponseEvaluator != null)
                    {
                        hotColdResponseEvaluator.HotColdRegionMode = RunContext.DataSelectionHotColdRegionType;
                    }
                    else
                    {
                        var invisibleResponseEvaluator = Model.ResponseEvaluatorModel as InitialFluorescenceResponseEvaluatorModel;
                        if (invisibleResponseEvaluator != null)
                        {
                            invisibleResponseEvaluator.EvaluationStrategy = RunContext.DataSelectionIniFluoEvaluationStrategy;
                        }
                    }
                }

                // Announcing ThumbnailChartSeries makes a bound view read it again, and the getter
                // then reloads all series for the new context.
                RaisePropertyChanged(() => ThumbnailChartSeries);
                UpdateParentMergeSet();
                // Command availability depends on RunContext.CurrentAnalysis, so it is
                // re-evaluated for the new context.
                IncludeToMergeSetCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A different current analysis can hold a different merge set for this run, or none.
        /// </summary>
        private void RunContextOnCurrentAnalysisChanged(object sender, EventArgs eventArgs)
        {
            UpdateParentMergeSet();
            IncludeToMergeSetCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region Public collection properties

        public NoResetObservableCollection<IAxisViewModel> XAxes { get; private set; }

        #endregion

        #region Operative public methods
        /// <summary>
        /// Combines the analysis check with the merge-set check by bitwise OR, so anything either
        /// check reports is kept. A null merge set means only the analysis is checked, and a null
        /// analysis throws.
        /// </summary>
        public RunCompatibility CanDropRunOnMergeSet(AnalysisModel analysisModel, MergeSetModel mergeSetModel)
        {
            if (analysisModel == null)
            {
                throw new ArgumentNullException("analysisModel");
            }

            RunCompatibility compatibility = analysisModel.CheckRunCompatibility(Model);
            if (mergeSetModel != null)
            {
                compatibility = compatibility | mergeSetModel.CheckRunCompatibility(Model);
            }

            return compatibility;
        }

        public void IncludeToMergeSetWithCommand(AnalysisModel analysis, MergeSetModel includeRunInMergeSet, bool appendToCompatibleMergeSet)
        {
            // A null analysis falls back to the context's current analysis; if that is also null,
            // the method throws before opening the undo group.
            if (analysis == null)
            {
                analysis = RunContext.CurrentAnalysis;
            }

            if (analysis == null)
            {
                throw new InvalidOperationException("Analysis cannot be null");
            }

            // Both scopes close in reverse order at the end of the block, so every undoable step
            // below is grouped as one "Add Run to Merge-Set" entry while the zoom-extent postponer
            // context is open.
            using (RunContext.ZoomExtentPostponerContext.StartTaskContext())
            using (UndoManager.Instance.StartGroupCommand("Add Run to Merge-Set"))
            {
                // Stays null when no target merge set is given, which differs from a target that
                // refuses the run (false).
                bool? canAppendRun = null;
                if (includeRunInMergeSet != null)
                {
                    canAppendRun = includeRunInMergeSet.CanAppendRun(Model);
                }

                MergeSetModel mergeSet;
                // A compatible set is searched for when asked explicitly or when the given target
                // refuses the run. The context's current merge set is preferred if it accepts the
                // run, otherwise FindCompatibleMergeSet picks one. In all other cases the given
                // target is used as is, including null.
                if (appendToCompatibleMergeSet || (canAppendRun.HasValue && canAppendRun.Value == false))
                {
                    mergeSet = RunContext.CurrentMergeSet;
                    if (mergeSet == null || !mergeSet.CanAppendRun(Model))
                        mergeSet = RunContext.FindCompatibleMergeSet(analysis, Model);
                }
                else
                    mergeSet = includeRunInMergeSet;

                // No usable merge set was found, so a new one is created through
                // CreateMergeSetAndAppendWithCommand for this analysis and then captioned.
                if (mergeSet == null)
                {
                    mergeSet = RunContextCoordinator.CreateMergeSetAndAppendWithCommand(analysis);

                    if (_runSourceDescription.ExperimentNumber.HasValue)
                    {
                        // With experiment name "Exp" and number 7 the caption is "Exp (#07)"; the
                        // ligand caption is ignored in this case.
                        mergeSet.Caption = string.Format("{0} (#{1:D2})", _runSourceDescription.ExperimentName, _runSourceDescription.ExperimentNumber);
                    }
                    else if (string.IsNullOrWhiteSpace(Model.LigandCaption) || Model.LigandCaption.Equals("ligand", StringComparison.OrdinalIgnoreCase))
                    {
                        // A blank ligand caption, or "ligand" in any letter case, gives only the
                        // experiment name; ligand "A" with experiment "Exp" gives "A Exp".
                        mergeSet.Caption = _runSourceDescription.ExperimentName;
                    }
                    else
                    {
                        mergeSet.Caption = Model.LigandCaption + " " + _runSourceDescription.ExperimentName;
                    }
                }

                // A copy of the run, not Model itself, goes into the merge set, colored to match
                // the set.
                RunModel newRunModel = Model.CloneUnderlyingRenletiaObject();
                newRunModel.Color = mergeSet.Color;
                // AddExecutedCommand records an append that has already happened, so undo can
                // remove it; nothing is recorded if TryToAppendRun refuses the copy.
                if (mergeSet.TryToAppendRun(newRunModel))
                {
                    UndoManager.Instance.AddExecutedCommand(new AppendOrRemoveRunToMergeSetUndoableCommand(mergeSet, newRunModel, append: true));
                }

                // The selection moves to the copy whether or not the append succeeded, and this
                // selection change belongs to the same undo group.
                UndoManager.Instance.AddCommandAndExecute(new ChangeApplicationSelectionCommand(RunContext.Context, newRunModel));
            }
        }

        /// <summary>
        /// Uses the same caption and copy steps as IncludeToMergeSetWithCommand. The set comes from
        /// CreateMergeSet with the given colors, the experiment number never enters the caption,
        /// and the selection is left unchanged. RunContext must be set for the postponer scope.
        /// </summary>
        public MergeSetModel AppendToNewMergetSet(IEnumerable<Color> existingColors)
        {
            using (RunContext.ZoomExtentPostponerContext.StartTaskContext())
            using (UndoManager.Instance.StartGroupCommand("Add Run to Merge-Set"))
            {
                MergeSetModel mergeSet = RunContextCoordinator.CreateMergeSet(null, existingColors);

                if (string.IsNullOrWhiteSpace(Model.LigandCaption) || Model.LigandCaption.Equals("ligand", StringComparison.OrdinalIgnoreCase))
                {
                    mergeSet.Caption = _runSourceDescription.ExperimentName;
                }
                else
                {
                    mergeSet.Caption = Model.LigandCaption + " " + _runSourceDescription.ExperimentName;
                }


                RunModel newRunModel = Model.CloneUnderlyingRenletiaObject();
                newRunModel.Color = mergeSet.Color;
                if (mergeSet.TryToAppendRun(newRunModel))
                {
                    UndoManager.Instance.AddExecutedCommand(new AppendOrRemoveRunToMergeSetUndoableCommand(mergeSet, newRunModel, append: true));
                }

                return mergeSet;
            }
        }

        #endregion

        #region Chart Thumbnail Magic

        /// <summary>
        /// Load the chart data of this run
        /// </summary>
        private void LoadChartData()
        {
            // Without a context there is no display type to load, and the collections keep their
            // current contents.
            if (RunContext == null)
            {
                return;
            }
            // Every loader appends to its list, so all caches are emptied first; without this,
            // each reload would duplicate series.
            _thumbnailChartSeries.Clear();
            _mstTraceCharts.Clear();
            _doseResponseTraceCharts.Clear();
            _initialFluorescenceCharts.Clear();
            _capShapeCharts.Clear();
            // The axis is set for the current type before loading. Each loader is async void, so
            // each call below returns at its loader's first pending await. The current type loads
            // with isMainLoadingOperation true, filling the visible collection and driving
            // IsLoading, while the remaining enum values fill only their caches.
            UpdateAxis();

            // Initial thumbnail display type needs to be load within the main loadingOperation
            LoadChartData(RunContext.ThumbnailDisplayType, true);

            // Other thumbnail display types could be loaded silently , while main thumbnail is displayed already
            EnumerableExtensions.ForEach(Enum.GetValues(typeof(ThumbnailDisplayType)).Cast<ThumbnailDisplayType>().Where(thumbnailDisplayType => thumbnailDisplayType != RunContext.ThumbnailDisplayType),
                                         thumbnailDisplayType => LoadChartData(thumbnailDisplayType, false));
        }

        /// <summary>
        /// Load chart data regarding the initial thumbnail display type 
        /// </summary>
        /// <param name="initialThumbnailDisplayType">initial thumbnail display type</param>
        /// <param name="isMainLoadingOperation">true if is the main loadingoperation (initial DisplayElementType) / False if the other could be loading silently</param>
        private void LoadChartData(ThumbnailDisplayType initialThumbnailDisplayType, bool isMainLoadingOperation)
        {
            // Dispatches one display type to its loader; a value outside the four handled types
            // throws.
            switch (initialThumbnailDisplayType)
            {
                case ThumbnailDisplayType.MSTTrace:
                    LoadMSTTraces(isMainLoadingOperation);
                    break;
                case ThumbnailDisplayType.DoseResponse:
                    LoadDoseResponses(isMainLoadingOperation);
                    break;
                case ThumbnailDisplayType.CapillaryShape:
                    LoadCapShape(isMainLoadingOperation);
                    break;
                case ThumbnailDisplayType.InitialFluorescence:
                    LoadInitialFluorescence(isMainLoadingOperation);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("initialThumbnailDisplayType");
            }
        }

        /// <summary>
        /// Update the current thumbnail display type 
        /// </summary>
        private async void UpdateChartSeriesWithThumbnailDisplayType()
        {
            // Switching must not copy from caches that loaders are still filling. The counter is
            // polled on a thread-pool thread, leaving the caller's thread free, until all loaders
            // have finished.
            if (!HasCompletedAllLoading)
            {
                await Task.Run(() =>
                    {
                        while (!HasCompletedAllLoading)
                        {
                            System.Threading.Thread.Sleep(1); // lowers cpu usage
                        }
                    });
            }
            // The collection is cleared even when the context is gone, so no series remain.
            _thumbnailChartSeries.Clear();
            if (RunContext == null)
            {
                return;
            }
            UpdateAxis();
            // Only the initial fluorescence view shows the mean annotation; each case copies its
            // cache in load order.
            switch (RunContext.ThumbnailDisplayType)
            {
                case ThumbnailDisplayType.MSTTrace:
                    AnnotationVisibility = false;
                    _mstTraceCharts.ForEach(_thumbnailChartSeries.Add);
                    break;
                case ThumbnailDisplayType.DoseResponse:
                    AnnotationVisibility = false;
                    _doseResponseTraceCharts.ForEach(_thumbnailChartSeries.Add);
                    break;
                case ThumbnailDisplayType.CapillaryShape:
                    AnnotationVisibility = false;
                    _capShapeCharts.ForEach(_thumbnailChartSeries.Add);
                    break;
                case ThumbnailDisplayType.InitialFluorescence:
                    AnnotationVisibility = true;
                    _initialFluorescenceCharts.ForEach(_thumbnailChartSeries.Add);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Updates the x-axis to be correct with the current ThumbnailDisplayType
        /// </summary>
        private void UpdateAxis()
        {
            XAxes.Clear();
            // MST traces and capillary shapes use a time-span axis, while dose response and
            // initial fluorescence use a logarithmic one. RunContext must be set; both callers
            // check it.
            switch (RunContext.ThumbnailDisplayType)
            {
                case ThumbnailDisplayType.MSTTrace:
                    XAxes.Add(new XAxisViewModel(AxisType.TimeSpan));
                    break;
                case ThumbnailDisplayType.DoseResponse:
                    XAxes.Add(new XAxisViewModel(AxisType.Logarithmic));
                    break;
                case ThumbnailDisplayType.CapillaryShape:
                    XAxes.Add(new XAxisViewModel(AxisType.TimeSpan));
                    break;
                case ThumbnailDisplayType.InitialFluorescence:
                    XAxes.Add(new XAxisViewModel(AxisType.Logarithmic));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #region Loading Chart Data
        private async void LoadMSTTraces(bool isMainLoadingOperation)
        {
            // The counter is raised before the first await, so a display-type switch started
            // meanwhile waits for this load.
            _hasCompletedAllLoadingCounter++;
            if (isMainLoadingOperation)
            {
                IsLoading = true;
            }
            // The suspender is held until all series are built, and the counter is decremented
            // inside that scope.
            using (await _suspenderRequester.GetSuspenderAsync())
            {
                foreach (var mstDataSelection in MSTTraces)
                {
                    // Traces are fetched one after another, so the visible collection gains them
                    // in MSTTraces order as each arrives.
                    var mstTrace = await mstDataSelection.GetNormalizedMstDataSeriesAsync();
                    var mstTraceChart = new DataSelectionMSTTraceViewModel(mstTrace);
                    _mstTraceCharts.Add(mstTraceChart);
                    if (isMainLoadingOperation)
                    {
                        _thumbnailChartSeries.Add(mstTraceChart);
                    }
                }

                if (isMainLoadingOperation)
                {
                    IsLoading = false;
                }
                _hasCompletedAllLoadingCounter--;
            }


        }

        private async void LoadDoseResponses(bool isMainLoadingOperation)
        {
            _hasCompletedAllLoadingCounter++;
            if (isMainLoadingOperation)
            {
                IsLoading = true;
            }
            using (await _suspenderRequester.GetSuspenderAsync())
            {
                // A fresh empty series per load; registering it replaces any previous node
                // subscription, so only the latest series follows later changes to the curve.
                var dataSerie = new XyDataSeries<double, double>(0);
                var doseReponseNode = Model.DoseReponseSeries.DoseResponseCurveComputationNode;
                RegisterComputationNodeOnDataSerie(doseReponseNode, dataSerie);
                // Filled before the chart view model is created, so the chart starts with the
                // current curve.
                await UpdateDataSerieFromDoseResponseComputationNodeAsync(dataSerie, doseReponseNode);

                var doseResponseCurveChart = new DataSelectionDoseResponseViewModel(dataSerie);
                _doseResponseTraceCharts.Add(doseResponseCurveChart);
                if (isMainLoadingOperation)
                {
                    _thumbnailChartSeries.Add(doseResponseCurveChart);
                    IsLoading = false;
                }
                _hasCompletedAllLoadingCounter--;
            }
        }

        private async void LoadInitialFluorescence(bool isMainLoadingOperation)
        {
            _hasCompletedAllLoadingCounter++;
            if (isMainLoadingOperation)
            {
                IsLoading = true;
            }
            using (await _suspenderRequester.GetSuspenderAsync())
            {
                //Insert points into an XDataSerie
                var iniFluDataSeie = new XyDataSeries<double, double>(0);
                // Only measured points count: NaN initial fluorescence is dropped before averaging
                // and plotting, and points are sorted by ligand concentration so the series is
                // appended in ascending X order. If every value is NaN or there are no MST models,
                // the list is empty and Mean is NaN.
                List<MSTModel> sortedMstList = Model.MSTModels.Where(m => !double.IsNaN(m.InitialFluorescence)).OrderBy(mstModel => mstModel.LigandConcentration.BaseValue).ToList();
                // For example, fluorescences 100, NaN and 120 give two points and a Mean of 110.
                Mean = sortedMstList.Count > 0 ? sortedMstList.Average(m => m.InitialFluorescence) : double.NaN;

                foreach (MSTModel m in sortedMstList)
                {
                    // A zero concentration is plotted at 1e-20 so the point keeps a positive X on
                    // the logarithmic axis used for this display type.
                    double concValue = m.LigandConcentration.BaseValue == 0d ? 1e-20 : m.LigandConcentration.BaseValue;
                    iniFluDataSeie.Append(concValue, m.InitialFluorescence);
                }
                var iniFluChart = new DataSelectionIniFluoViewModel(iniFluDataSeie);
                _initialFluorescenceCharts.Add(iniFluChart);
                //Compute values for the "std" rectangle
                TopBorder = Mean + Mean * 0.1;
                // Borders lie 10% of Mean on each side: Mean 110 gives TopBorder 121 and
                // BottomBorder 99, and a NaN Mean makes both NaN.
                BottomBorder = Mean - Mean * 0.1;
                //Insert points into an XDataSerie to draw the rectangle
                var rectangleIniFlu = new XyDataSeries<double, double>(0);
                // The rectangle series runs from the first MST model's concentration c (zero
                // becomes 1e-20) to c+1, with Y from TopBorder plus 10% of Mean down to 0, e.g.
                // 132 for Mean 110. That model is taken in original order and may be one whose
                // fluorescence was NaN.
                if (Model.MSTModels.Count > 0)
                {
                    double concValue = Model.MSTModels.First().LigandConcentration.BaseValue;
                    if (concValue == 0)
                        concValue = 1e-20;
                    rectangleIniFlu.Append(concValue, TopBorder + Mean * 0.1);
                    rectangleIniFlu.Append(concValue + 1, 0);
                }
                var rectangleIniFluChart = new DataSelectionInvisIniFluoViewModel(rectangleIniFlu);
                _initialFluorescenceCharts.Add(rectangleIniFluChart);
                // Add stuff into the chart
                if (isMainLoadingOperation)
                {
                    // The measured points and the rectangle become visible only in the main load;
                    // otherwise they wait in the cache.
                    _thumbnailChartSeries.Add(iniFluChart);
                    _thumbnailChartSeries.Add(rectangleIniFluChart);


                }

                if (isMainLoadingOperation)
                {
                    IsLoading = false;
                }
                _hasCompletedAllLoadingCounter--;
            }
        }

        private async void LoadCapShape(bool isMainLoadingOperation)
        {
            _hasCompletedAllLoadingCounter++;
            if (isMainLoadingOperation)
            {
                IsLoading = true;
            }
            using (await _suspenderRequester.GetSuspenderAsync())
            {
                // Models without a capillary scan, or whose scan returns no shape, add no series,
                // so this cache can hold fewer entries than there are MST models.
                foreach (MSTModel mstModel in Model.MSTModels)
                {
                    if (mstModel.CapScan != null)
                    {
                        ListOfXyzfSingles capShape = await mstModel.CapScan.GetCapShapeTraceAsync();
                        if (capShape != null)
                        {
                            // The shape is converted with TraceConverter on Axis.X and shown with
                            // the same view model type as MST traces.
                            var capShapeTrace = new DataSelectionMSTTraceViewModel(TraceConverter.ConvertTraceToXyDataSeries(capShape, TraceConverter.Axis.X));
                            _capShapeCharts.Add(capShapeTrace);
                            if (isMainLoadingOperation)
                            {
                                _thumbnailChartSeries.Add(capShapeTrace);
                            }
                        }
                    }
                }
                if (isMainLoadingOperation)
                {
                    IsLoading = false;
                }
                _hasCompletedAllLoadingCounter--;
            }
        }
        #endregion

        #endregion

        #region Handling

        private bool CanIncludeToMergeSet()
        {
            // Mirrors the fallback in IncludeToMergeSetWithCommand, which throws when no analysis
            // is available.
            return RunContext != null && RunContext.CurrentAnalysis != null;
        }

        private void RemoveFromMergeSetWithCommand()
        {
            using (UndoManager.Instance.StartGroupCommand("Remove Run from Merge-Set"))
            {
                // Expects ParentMergeSet to be set, that is, the run is included.
                MergeSetModel includedMergeSet = ParentMergeSet;
                // The include methods append a copy made by CloneUnderlyingRenletiaObject rather
                // than Model, so the run is matched by GetUniqueContentId; no match leaves the
                // undo group empty.
                RunModel removedRun = includedMergeSet.Runs.FirstOrDefault(runInAnalysis => runInAnalysis.GetUniqueContentId() == Model.GetUniqueContentId());

                if (removedRun != null)
                {
                    ApplicationContext appContext = RunContext.Context;
                    // True whenever this run is the set's only entry, whether or not the set is
                    // current; the current-set check below affects only the selection.
                    bool removingLastRunFromActiveMergeSet = includedMergeSet.Runs.Count == 1 && ReferenceEquals(includedMergeSet.Runs[0], removedRun);
                    AnalysisModel analysisModel = appContext.CurrentAnalysis;
                    // Selection moves off the run or set before they are removed: to the analysis
                    // when the current set is about to become empty, otherwise to the merge set if
                    // the removed run was selected.
                    if (removingLastRunFromActiveMergeSet && ReferenceEquals(appContext.CurrentMergeSet, includedMergeSet))
                    {
                        UndoManager.Instance.AddCommandAndExecute(new ChangeApplicationSelectionCommand(appContext, analysisModel));
                    }
                    else if (ReferenceEquals(appContext.CurrentRun, removedRun))
                    {
                        UndoManager.Instance.AddCommandAndExecute(new ChangeApplicationSelectionCommand(appContext, includedMergeSet));
                    }

                    UndoManager.Instance.AddCommandAndExecute(new AppendOrRemoveRunToMergeSetUndoableCommand(includedMergeSet, removedRun, append: false));

                    if (removingLastRunFromActiveMergeSet)
                    {
                        // A set left empty is removed from the analysis through an undoable
                        // collection command, inside the same undo group as the run removal.
                        CollectionChangeUndoableCommand<MergeSetModel>.ExecuteRemoveFromCollectionCommand(analysisModel.MergeSets, includedMergeSet, true);
                    }
                }
            }
        }

        private void RunContextOnRunRemovedFromAnalysis(object sender, MergeSetRunsChangedEventArgs eventArgs)
        {
            // Reacts only when this run is marked included and the removed run has the same
            // content id; other runs leave the state alone.
            if (IsIncluded && eventArgs.Run.GetUniqueContentId() == Model.GetUniqueContentId())
            {
                ParentMergeSet = null;
            }
        }

        private void RunContextOnRunAddedToAnalysis(object sender, MergeSetRunsChangedEventArgs eventArgs)
        {
            // The merge set is looked up from the added run object, whose content id matches
            // Model's.
            if (!IsIncluded && eventArgs.Run.GetUniqueContentId() == Model.GetUniqueContentId())
            {
                ParentMergeSet = RunContext.FindMergeSetContainingRun(eventArgs.Run);
            }
        }

        private void RunContextOnThumbnailDisplayTypeChanged(object sender, EventArgs eventArgs)
        {
            // The async method runs on its own, so this handler returns at once while the swap
            // waits for loading to finish.
            UpdateChartSeriesWithThumbnailDisplayType();
        }

        private void RunContextOnDataSelectionHotColdRegionTypeChanged(object sender, EventArgs eventArgs)
        {
            // Keeps a hot/cold evaluator in step with the context; evaluators of other types are
            // untouched.
            var hotColdResponseEvaluator = Model.ResponseEvaluatorModel as HotColdRegionModel;
            if (hotColdResponseEvaluator != null)
            {
                hotColdResponseEvaluator.HotColdRegionMode = RunContext.DataSelectionHotColdRegionType;
            }
        }

        private void RunContextOnDataSelectionIniFluoEvaluationStrategyChanged(object sender, EventArgs eventArgs)
        {
            // Keeps an initial fluorescence evaluator in step with the context; evaluators of
            // other types are untouched.
            var refIniFluoEvaluator = Model.ResponseEvaluatorModel as InitialFluorescenceResponseEvaluatorModel;
            if (refIniFluoEvaluator != null)
            {
                refIniFluoEvaluator.EvaluationStrategy = RunContext.DataSelectionIniFluoEvaluationStrategy;
            }
        }
        #endregion

        #region DoseReponseSeries

        private void RegisterComputationNodeOnDataSerie(ComputationNode<List<DoseResponsePointValue>> computationNode, XyDataSeries<double, double> dataSeries)
        {
            // Only one node is tracked at a time; the previous one is detached first so it no
            // longer refreshes an older series.
            UnRegisterComputationNodeOnDataSerie();
            _doseResponseNodeToDataSeries = new Tuple<ComputationNode<List<DoseResponsePointValue>>, XyDataSeries<double, double>>(computationNode, dataSeries);
            computationNode.ValueChanged += ComputationNodeOnValueChanged;
        }

        private void UnRegisterComputationNodeOnDataSerie()
        {
            // Detaching leaves the stored pair in place; the next registration overwrites it.
            if (_doseResponseNodeToDataSeries != null)
            {
                _doseResponseNodeToDataSeries.Item1.ValueChanged -= ComputationNodeOnValueChanged;
            }
        }

        private static async Task UpdateDataSerieFromDoseResponseComputationNodeAsync(XyDataSeries<double, double> dataSeries, ComputationNode<List<DoseResponsePointValue>> computationNode)
        {
            // The series is emptied and rebuilt from the node's current value. Each point uses
            // NonZeroDose as X and Response as Y and is placed through
            // DataSeriesHelper.InsertValueInSortedSeries.
            dataSeries.Clear();
            foreach (var doseResponsePointValue in await computationNode.GetOrComputeValueAsync())
            {
                DataSeriesHelper.InsertValueInSortedSeries(dataSeries, doseResponsePointValue.NonZeroDose, doseResponsePointValue.Response);
            }
        }

        private async void ComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            // Refreshes the series currently paired with the node; a series from an earlier load
            // is no longer updated.
            var computationNode = _doseResponseNodeToDataSeries.Item1;
            await UpdateDataSerieFromDoseResponseComputationNodeAsync(_doseResponseNodeToDataSeries.Item2, computationNode);
        }

        #endregion

        #region RawData inspection

        private void ShowRawInspectionView(RawDataInspectionViewModel rawDataInspectionViewModel)
        {
            // The run is selected in the application context before the inspection view is shown;
            // both RunContext and the argument must be non-null.
            RunContext.Context.SelectedItem = Model;
            rawDataInspectionViewModel.IsVisible = true;
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            // Setting RunContext to null detaches every context handler, clears the thumbnail
            // series and marks the run as not included. The dose-response node is detached
            // separately because that subscription sits on the model's computation node, not on
            // the context.
            RunContext = null;
            UnRegisterComputationNodeOnDataSerie();
        }

        #endregion
    }
}
