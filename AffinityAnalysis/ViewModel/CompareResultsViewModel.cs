/*
 * Backs the results-comparison workflow step. It mirrors the current analysis's merge sets into
 * MergeSetCompareViewModel rows, feeds their chart series into one dose-response chart, and
 * defines the grid columns used both on screen and in exports. Context events on analysis change
 * tear down and rebuild all per-analysis subscriptions, while project events attach or detach
 * handlers on each analysis's merge-set collection. Additions to and removals from MergeSets flow
 * through OnNewMergeSets and OnRemovedMergeSets, which keep the chart series, a hash-to-model
 * lookup for chart hit tests and the fit-failure warning in step. Export commands write chart data
 * or the grid to Excel or CSV, with fitted curves rebuilt as worksheet formulas.
 */
namespace AffinityAnalysis.ViewModel
{
    using AffinityAnalysis.Framework;
    using AffinityAnalysis.ViewModel.CompareResults;
    using AffinityAnalysis.ViewModel.ProjectTree;
    using Exporting;
    using LanveRo.Model;
    using LanveRo.Model.Fitting;
    using LanveRo.Model.PipelineModel;
    using BrinoZo;
    using Math = System.Math;
    using BrinoZo.IO;
    using BrinoZo.UndoRedo;
    using LanbeLix.SciChart;
    using OfficeOpenXml;
    using OfficeOpenXml.Drawing;
    using OfficeOpenXml.Drawing.Chart;
    using OfficeOpenXml.Style;
    using SciChart.Charting.Model.DataSeries;
    using SciChart.Charting.Visuals.RenderableSeries;
    using SciChart.Core.Framework;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Threading;
    using AffinityAnalysis.ViewModel.SciChartHelpers;
    using PririVik.Renletia.DataModel;
    using PririVik.Renletia.DataModel.Types;
    using LanbeLix;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using Charts;
    using AffinityAnalysis.ViewModel.Export;

    /// <summary>
    /// View model for the comparison step; most of its state belongs to whichever analysis Context
    /// reports as current and is rebuilt by RegisterCurrentAnalysis when that changes.
    /// </summary>
    public class CompareResultsViewModel : BaseWorkflowStepViewModel
    {
        /// <summary>
        /// Recreated on each analysis registration and disposed on unregistration; it is given the
        /// analysis's merge-set models, the MergeSets collection, CreateNewMergeSetVM as factory
        /// and a selector from row view model back to its model.
        /// </summary>
        private CollectionSynchronizer<MergeSetModel, MergeSetCompareViewModel> _mergeSetsSynchronizer;
        /// <summary>
        /// Routes additions to and removals from MergeSets into OnNewMergeSets and
        /// OnRemovedMergeSets; created once in the constructor for the lifetime of this view model.
        /// </summary>
        private readonly NotifyCollectionChangedHelper<MergeSetCompareViewModel> _mergeSetsCollectionChangedHelper;
        /// <summary>
        /// Maps each merge-set model's GetHashCode value to the model, filled in OnNewMergeSets and
        /// emptied in OnRemovedMergeSets; HitTest uses it to turn a chart point's Z value back into
        /// a model. Models with equal hash codes share one key, so the later registration replaces
        /// the earlier entry.
        /// </summary>
        private readonly Dictionary<int, MergeSetModel> _mergeSetsHashes = new Dictionary<int, MergeSetModel>();
        private readonly IIOService _ioService;
        /// <summary>
        /// Shared with every MergeSetCompareViewModel created here; its IsLoadingChanged event
        /// drives chart suspension in LoadingFlagOnIsLoadingChanged.
        /// </summary>
        private readonly LoadingFlagCounter _loadingFlag;
        /// <summary>
        /// Non-null only between a loading start and the matching loading end.
        /// </summary>
        private IUpdateSuspender _currentSuspender;
        /// <summary>
        /// Column view models for the curve parameters of the comparison fit equation, built from
        /// the first merge set in UpdateFitParameters; an empty list is the signal that they must
        /// be rebuilt.
        /// </summary>
        private List<FitParameterViewModel> _fitParameters;
        /// <summary>
        /// Replaced each time a project is registered; it calls OnNewAnalysis and OnRemovedAnalysis
        /// as the project's analyses change.
        /// </summary>
        private NotifyCollectionChangedHelper<AnalysisModel> _analysisHelper;
        /// <summary>
        /// Postponer shared with the merge-set view models; OnZoomExtentRequested is registered on
        /// it, and code that may request zooms runs inside its StartTaskContext scopes.
        /// </summary>
        private readonly ITaskPosponerUser _zoomExtentTaskPostponerContext;
        /// <summary>
        /// Remembers the last normalization mode read from or written to an analysis, so
        /// NormalizationMode still has a value while no analysis is current.
        /// </summary>
        private NormalizationModes _lastNormalizationMode;
        /// <summary>
        /// Backing field of CurrentGridMergeSet, the row selected in the grid.
        /// </summary>
        private MergeSetCompareViewModel _CurrentGridMergeSet;

        // //////////////////////////////////////////////////////////////////////////

        public DelegateCommand ExportChartToClipboardCommand { get; private set; }
        /// <summary>
        /// Writes the chart data of the visible merge sets, with fit curves, to xlsx or csv through
        /// ExportCurrentRawData.
        /// </summary>
        public DelegateCommand ExportRawDataCommand { get; private set; }
        /// <summary>
        /// Writes the grid columns plus the export-only columns, together with one picture per
        /// merge set, through ExportGrid.
        /// </summary>
        public DelegateCommand ExportGridCommand { get; private set; }
        /// <summary>
        /// Supplied by the caller; this view model only exposes it.
        /// </summary>
        public DelegateCommand GenerateReportCommand { get; private set; }
        public DelegateCommand ExportChartOxyCommand { get; private set; }

        // //////////////////////////////////////////////////////////////////////////

        public CompareResultsViewModel(ProjectTreeViewModel projectTreeViewModel, ApplicationContext applicationContext, ProjectManager projectManager, ITaskPosponerUser zoomExtentTaskPostponerContext, DelegateCommand generateReportCommand)
        {
            ProjectTree = projectTreeViewModel;
            Context = applicationContext;
            ProjectManager = projectManager;
            DoseResponseChartSeries = new RangeObservableCollection<INTRenderableSeriesViewModel>();
            _fitParameters = new List<FitParameterViewModel>();
            MergeSets = new RangeObservableCollection<MergeSetCompareViewModel>();
            _loadingFlag = new LoadingFlagCounter();
            _zoomExtentTaskPostponerContext = zoomExtentTaskPostponerContext;
            // Registers OnZoomExtentRequested as the action the postponer runs, which raises
            // ZoomExtentRequested for the chart view.
            _zoomExtentTaskPostponerContext.RegisterAction(OnZoomExtentRequested);

            // Must be created after MergeSets exists, since it subscribes to that collection.
            _mergeSetsCollectionChangedHelper = NotifyCollectionChangedHelper<MergeSetCompareViewModel>.Create(MergeSets, OnNewMergeSets, OnRemovedMergeSets);

            // Resolved from the global factory; used for save dialogs and message boxes in the
            // exports.
            _ioService = GlobalFactory.Instance.Resolve<IIOService>();
            GenerateReportCommand = generateReportCommand;

            ExportRawDataCommand = new DelegateCommand(ExportCurrentRawData);
            ExportGridCommand = new DelegateCommand(ExportGrid);
            // Hands out the suspenders that LoadingFlagOnIsLoadingChanged holds while merge sets
            // load.
            SuspenderRequester = new AwaitableSciChartSurfaceSuspenderRequester();

            // Renders the normalized dose-response chart of all merge sets to a file the user
            // picks in a dialog.
            ExportChartOxyCommand = new DelegateCommand(() =>
            {
                OxyExport.ExportWithDialog(projectManager, CurrentAnalysis, "CompareResultsChart",
                    fileInfo =>
                    {
                        OxyExport.ExportNormalizedDoseResponseTrace(fileInfo, MergeSets, FitEquation, NormalizationMode,
                            applicationContext);
                    }

                );
            });

            // Same rendering as the file export but without a dialog; the trailing true is passed
            // to ExportNormalizedDoseResponseTrace only on this clipboard path.
            ExportChartToClipboardCommand = new DelegateCommand(() =>
            {
                OxyExport.ClipboardGraphWithoutDialog(fileInfo =>
                {
                    OxyExport.ExportNormalizedDoseResponseTrace(fileInfo, MergeSets, FitEquation,
                        NormalizationMode, applicationContext, true);
                });
            });

            // Hooked before the initial RegisterProject and RegisterCurrentAnalysis calls below,
            // so events raised while they run are already handled.
            _loadingFlag.IsLoadingChanged += LoadingFlagOnIsLoadingChanged;
            // Changing detaches from the outgoing analysis while Context still returns it; Changed
            // attaches to the incoming one.
            Context.CurrentAnalysisChanging += ProjectTreeOnCurrentAnalysisChanging;
            Context.CurrentAnalysisChanged += ProjectTreeOnCurrentAnalysisChanged;
            Context.SelectedItemChanged += ProjectTreeOnSelectedItemChanged;

            // Any change in MergeSets re-evaluates the fit-parameter columns, including clearing
            // them when the collection becomes empty.
            MergeSets.CollectionChanged += (sender, args) => UpdateFitParameters();
            // Both handlers read ProjectManager.CurrentProject at event time, so Changing
            // unregisters the project current at that moment and Changed registers the new one.
            projectManager.CurrentProjectChanging += (sender, args) => RegisterProject(ProjectManager.CurrentProject, false);
            projectManager.CurrentProjectChanged += (sender, args) => RegisterProject(ProjectManager.CurrentProject, true);

            // Registers the project and analysis that already exist when this view model is built,
            // since no change event will report them.
            RegisterProject(ProjectManager.CurrentProject, true);
            RegisterCurrentAnalysis(true);
        }

        /// <summary>
        /// Raises IsLoading and pairs chart suspension with the loading flag: a suspender is taken
        /// when loading starts and disposed when it ends, so chart rendering is held for the whole
        /// load. It relies on true and false notifications alternating, as only one suspender is
        /// held at a time.
        /// </summary>
        private void LoadingFlagOnIsLoadingChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => IsLoading);

            if (IsLoading)
                _currentSuspender = SuspenderRequester.GetSuspender();
            else
            {
                _currentSuspender.Dispose();
                _currentSuspender = null;
            }
        }

        // //////////////////////////////////////////////////////////////////////////

        public override string Name
        {
            get { return "Compare Results";}
        }
        
        public ProjectTreeViewModel ProjectTree { get; private set; }
        
        public ApplicationContext Context { get; private set; }

        /// <summary>
        /// The ProjectManager for native access on the current project e.g. undo and redo
        /// </summary>
        public ProjectManager ProjectManager { get; private set; }

        /// <summary>
        /// Chart series of every merge set, added and removed in batches by OnNewMergeSets and
        /// OnRemovedMergeSets.
        /// </summary>
        public RangeObservableCollection<INTRenderableSeriesViewModel> DoseResponseChartSeries { get; private set; }

        /// <summary>
        /// Row view models for the current analysis's merge sets, filled through the synchronizer
        /// and cleared on unregistration.
        /// </summary>
        public RangeObservableCollection<MergeSetCompareViewModel> MergeSets { get; private set; }

        public AwaitableSciChartSurfaceSuspenderRequester SuspenderRequester { get; private set; }

        /// <summary>
        /// Raised through OnZoomExtentRequested, either by the postponer or at application-idle
        /// priority after run or evaluation-strategy changes.
        /// </summary>
        public event EventHandler ZoomExtentRequested;

        protected void OnZoomExtentRequested()
        {
            var handler = ZoomExtentRequested;
            if(handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads through to the current analysis and caches the value; with no analysis current it
        /// returns the last mode seen.
        /// </summary>
        public NormalizationModes NormalizationMode
        {
            get
            {
                if (CurrentAnalysis != null)
                {
                    _lastNormalizationMode = CurrentAnalysis.NormalizationMode;
                    return CurrentAnalysis.NormalizationMode;
                }

                return _lastNormalizationMode;
            }

            // Assigning the mode the analysis already has, or assigning while no analysis is
            // current, does nothing; otherwise the change goes through the undo manager.
            set
            {
                if (CurrentAnalysis != null && CurrentAnalysis.NormalizationMode != value)
                {
                    _lastNormalizationMode = value;

                    // Wraps the undoable property change with the postponer's StartTaskContext, so
                    // executing it runs inside a task context.
                    var cmd =
                        new UsingClauseUndoableCommand(
                            PropertyUndoableCommand.CreatePropertyUndoableCommand(CurrentAnalysis,
                                () => CurrentAnalysis.NormalizationMode, value, "Change normalization mode", true),
                            _zoomExtentTaskPostponerContext.StartTaskContext);

                    UndoManager.Instance.AddCommandAndExecute(cmd);
                }
            }
        }

        // //////////////////////////////////////////////////////////////////////////

        private void RegisterProject(ProjectModel project, bool register)
        {
            // A null project is ignored in both directions.
            if (project == null) return;

            if (register)
            {
                // Existing analyses are attached first; the helper created next covers analyses
                // added or removed later.
                ProjectManager.CurrentProject.Analyses.ForEach(OnNewAnalysis);
                _analysisHelper = NotifyCollectionChangedHelper<AnalysisModel>.Create(ProjectManager.CurrentProject.Analyses, OnNewAnalysis, OnRemovedAnalysis);                
            }
            else
            {
                // Detaches from every analysis of ProjectManager.CurrentProject, the same object
                // passed in as project.
                ProjectManager.CurrentProject.Analyses.ForEach(OnRemovedAnalysis);
            }
        }

        /// <summary>
        /// Watches the analysis's merge-set collection so the tree-visibility flags update when
        /// merge sets come and go, and refreshes those flags now because the analysis count
        /// changed.
        /// </summary>
        private void OnNewAnalysis(AnalysisModel newAnalysis)
        {
            newAnalysis.MergeSets.CollectionChanged += MergeSetsOnCollectionChanged;

            RaisePropertyChanged(() => ShowAnalysisTree);
            RaisePropertyChanged(() => IsDefaultProject);
        }

        /// <summary>
        /// Mirror of OnNewAnalysis: the handler is removed so the analysis no longer notifies this
        /// view model.
        /// </summary>
        private void OnRemovedAnalysis(AnalysisModel removedAnalysis)
        {
            removedAnalysis.MergeSets.CollectionChanged -= MergeSetsOnCollectionChanged;

            RaisePropertyChanged(() => ShowAnalysisTree);
            RaisePropertyChanged(() => IsDefaultProject);
        }

        /// <summary>
        /// True when the project has any analysis and is not the default project; for example one
        /// analysis with two merge sets shows the tree, while one analysis with none hides it.
        /// </summary>
        public bool ShowAnalysisTree
        {
            get { return ProjectManager.CurrentProject.Analyses.Count > 0 && !IsDefaultProject; }
        }

        /// <summary>
        /// A project counts as default when it holds exactly one analysis and that analysis has no
        /// merge sets; both this and ShowAnalysisTree read ProjectManager.CurrentProject without a
        /// null check.
        /// </summary>
        public bool IsDefaultProject
        {
            get { return ProjectManager.CurrentProject.Analyses.Count == 1 && ProjectManager.CurrentProject.Analyses[0].MergeSets.Count == 0; }
        }

        /// <summary>
        /// True when at least one merge set of the current analysis has at least one run; false
        /// without an analysis.
        /// </summary>
        public bool CurrentAnalysisHasRuns
        {
            get
            {
                if (CurrentAnalysis != null)
                    return CurrentAnalysis.MergeSets.Any(mergeSet => mergeSet.Runs.Any());
                return false;
            }
        }

        /// <summary>
        /// Indicator, whether the current analysis has at least one fit equation enabled.
        /// </summary>
        public bool CurrentAnalysisHasFitEquationsEnabled
        {
            get { return CurrentAnalysis != null && CurrentAnalysis.EnabledFitEquationTypes.Any(); }
        }
 
        /// <summary>
        /// Every value of NormalizationModes, in the order Enum.GetValues returns them, for the
        /// mode picker.
        /// </summary>
        public IEnumerable<NormalizationModes> NormalizationModeList
        {
            get { return Enum.GetValues(typeof (NormalizationModes)).Cast<NormalizationModes>(); }
        }

        /// <summary>
        /// Reads through to the analysis's comparison fit equation, defaulting to kd when no
        /// analysis is current.
        /// </summary>
        public FitEquationType FitEquation
        {
            get
            {
                if (CurrentAnalysis != null)
                    return CurrentAnalysis.FitEquationForComparison;
                return FitEquationType.FitEquationTypes.kd;
            }
            // Writes go through the undo manager; they are dropped when no analysis is current,
            // when the value equals the current one, or when it is null.
            set
            {
                if (CurrentAnalysis != null && FitEquation != value)
                {
                    if (value != null)
                    {
                        UndoManager.SetProperty(CurrentAnalysis, () => CurrentAnalysis.FitEquationForComparison, value, "Change choosen Fit Model", true);
                    }
                }
            }
        }

        /// <summary>
        /// Points at the current analysis's EnabledFitEquationTypes while registered and is set to
        /// null on unregistration.
        /// </summary>
        public ReadOnlyObservableCollection<FitEquationType> AvailableFitEquations { get; private set; }        

        /// <summary>
        /// Const list of all columns concerning both the grid and the export
        /// </summary>
        public IEnumerable<ICompareGridColumnInfo> DataGridColumns
        {
            // Built lazily on every enumeration, so the columns reflect _fitParameters at the
            // moment the grid or an export reads them. Curve-parameter columns are picked by
            // FitParameterType and skipped when absent, so kd and hill fits yield different column
            // sets in the same fixed order.
            get
            {
                //Title
                yield return MergeSetCompareViewModelColumn.Create("Name", context => context.Name, "Name of the Merge-Set in the Analysis", false);

                //MergeSets
                yield return MergeSetCompareViewModelColumn.Create("Target Name", context => context.Model.TargetCaption, "");
                yield return MergeSetCompareViewModelColumn.Create("Ligand Name", context => context.Model.LigandCaption, "");

                //FitParameter
                string equationString = "";
                // The main result column is whichever of kd_kd or hill_s comes first in
                // _fitParameters; its name also prefixes the confidence column caption.
                var mainFitParameterViewModel = _fitParameters.FirstOrDefault(param => param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_kd || param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_s);
                if (mainFitParameterViewModel != null)
                {
                    yield return mainFitParameterViewModel;
                    equationString = mainFitParameterViewModel.Model.Name;
                }
                // When no main parameter was found, equationString stays empty and the caption
                // becomes the word Confidence with a leading space.
                string equationString2 = equationString + " Confidence";
                // The confidence interval is shown with a ± prefix and G5 formatting, so 0.0123456
                // appears as ±0.012346.
                yield return MergeSetCompareViewModelColumn.Create(equationString2, context => context.CurrentFitEquationModel.ConfidenceInterval, null, true, "±{0:G5}");
                
                yield return MergeSetCompareViewModelColumn.Create("Response Amplitude", context => context.CurrentFitEquationModel.ResponseAmplitude);
                // The remaining parameter columns follow in a fixed order: kd_b, kd_u, then hill_u
                // or hill_b, then kd_ct or hill_e, each taken from its first match only.
                var boundState = _fitParameters.FirstOrDefault(param => param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_b);
                if (boundState != null) yield return boundState;
                var responseBaseLine = _fitParameters.FirstOrDefault(param => param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_u);
                if (responseBaseLine != null) yield return responseBaseLine;
                var constBaseLine = _fitParameters.FirstOrDefault(param => param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_u || param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_b);
                if (constBaseLine != null) yield return constBaseLine;
                var ligandConcPar = _fitParameters.FirstOrDefault(param => param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_ct || param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_e);
                if (ligandConcPar != null) yield return ligandConcPar;

                //Others
                yield return MergeSetCompareViewModelColumn.Create("n", context => context.Model.MaximumNumberOfDoseResponsesWithCommonConcentrationValues);
                yield return MergeSetCompareViewModelColumn.Create("Std. Error of Regression", context => context.CurrentFitEquationModel.StandardErrorOfTheRegression);
                yield return MergeSetCompareViewModelColumn.Create("Reduced χ²", context => context.CurrentFitEquationModel.ReducedChiSquare);
                yield return MergeSetCompareViewModelColumn.Create("Signal to Noise", context => context.CurrentFitEquationModel.SignalToNoise);

                // Comments is created with isReadonly set to false.
                yield return MergeSetCompareViewModelColumn.Create("Comments", context => context.Comments, isReadonly: false);
                 
            }
        }

        /// <summary>
        /// Const list of all columns used only in the export
        /// </summary>
        public IEnumerable<ICompareGridColumnInfo> AdditionalDataGridColumnsForExport
        {
            // Appended after DataGridColumns by ExportGridCSV and ExportGridExcel.
            get
            {
                yield return MergeSetCompareViewModelColumn.Create("Target concentration", context => context.TargetConcentration);
                // Exported as the base value of the merge set's highest ligand concentration.
                yield return MergeSetCompareViewModelColumn.Create("Ligand concentration", context => context.Model.HighestLigandConcentration.BaseValue);
                yield return MergeSetCompareViewModelColumn.Create("Excitation Power", context => context.Model.ExcitationPower);
                yield return MergeSetCompareViewModelColumn.Create("MST Power", context => context.FormattedMSTPower);
                yield return MergeSetCompareViewModelColumn.Create("Temperature", context => context.Model.TemperatureMeasured);
            }
        }

        public AnalysisModel CurrentAnalysis
        {
            // Always delegates to Context, so it changes as soon as Context switches analyses;
            // work on the outgoing analysis therefore has to happen in the CurrentAnalysisChanging
            // handler.
            get { return Context.CurrentAnalysis; }
        }

        public MergeSetCompareViewModel CurrentGridMergeSet
        {
            get
            {
                return _CurrentGridMergeSet;
            }
            // Setting a different row notifies the view and pushes the selection to the project
            // tree; ProjectTreeOnSelectedItemChanged pushes tree changes back, and the equality
            // checks on both sides stop the round trip.
            set
            {
                if (_CurrentGridMergeSet != value)
                {
                    _CurrentGridMergeSet = value;
                    RaisePropertyChanged(() => CurrentGridMergeSet);

                    SetProjectTreeSelectionToCurrentGridMergeSet();
                }
            }
        }

        public bool IsLoading
        {
            get { return _loadingFlag.IsLoading; }
        }

        /// <summary>
        /// True when more than one fit equation is enabled; false while no analysis is registered.
        /// </summary>
        public bool HasManyFitEquationsEnabled
        {
            get
            {
                if (AvailableFitEquations == null) return false;
                return AvailableFitEquations.Count() > 1;
            }
        }

        /// <summary>
        /// Adds the unit to the title only when all merge sets share one base unit that is not
        /// Dimless; two merge sets with different base units, or no merge sets at all, give the
        /// plain title.
        /// </summary>
        public string DoseResponseXAxisTitle
        {
            get
            {
                if (CurrentAnalysis == null) return "Ligand Concentration";
                var baseUnits = CurrentAnalysis.MergeSets.Select(mergeSet => mergeSet.LigandConcentrationBaseUnit)
                    .Distinct()
                    .ToList();
                var unique = baseUnits.FirstOrDefault();
                if (baseUnits.Count != 1 || unique == BrinoZo.Concentration.BaseUnits.Dimless) return "Ligand Concentration";
                return string.Format("Ligand Concentration [{0}]", unique.GetDescription());
            }
        }

        /// <summary>
        /// The title depends on the normalization mode: MST analyses use the Fnorm captions, other
        /// analyses follow the initial-fluorescence evaluation strategy, and FractionBound ignores
        /// both. No analysis, or a mode not listed, gives an empty title.
        /// </summary>
        public string DoseResponseYAxisTitle
        {
            get
            {
                if (CurrentAnalysis == null) return string.Empty;
                switch (NormalizationMode)
                {
                    case NormalizationModes.Fnorm:
                        if (CurrentAnalysis.AnalysisSetMode == AnalysisSetMode.MST) return "Fnorm [‰]";
                        // The strategy value is cast to IniFluoEvaluationStrategyTypes; any
                        // strategy other than the two slope variants falls back to raw
                        // fluorescence.
                        switch ((IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes)CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy)
                        {
                            case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1:
                                return "Bleaching Rate [‰/s]";
                            case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion:
                                return "Slope [‰/s]";
                            default:
                                return "Raw Fluorescence [counts]";
                        }
                    case NormalizationModes.DeltaFNorm:
                        if (CurrentAnalysis.AnalysisSetMode == AnalysisSetMode.MST) return "Δ Fnorm [‰]";
                        switch ((IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes)CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy)
                        {
                            case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1:
                                return "Δ Bleaching Rate [‰/s]";
                            case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion:
                                return "Δ Slope [‰/s]";
                            default:
                                return "Δ Raw Fluorescence [counts]";
                        }
                    case NormalizationModes.FractionBound:
                        return "Fraction Bound [-]";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Recomputed on each read; raised again whenever merge sets are added or removed or one of
        /// them reports FitFailedChanged.
        /// </summary>
        public bool ShowFitFailedWarning
        {
            get
            {
                return MergeSets.Any(mergeSetVM => mergeSetVM.FitFailed);
            }
        }

        /// <summary>
        /// With one merge set the message is singular; otherwise it counts failures, so 2 failed
        /// out of 5 gives 2 / 5 fits failed.
        /// </summary>
        public string FitFailedWarningMessage
        {
            get
            {
                if (MergeSets.Count == 1)
                    return "The fit has failed";
                return string.Format("{0} / {1} fits failed", MergeSets.Count(mergeSetVM => mergeSetVM.FitFailed), MergeSets.Count);
            }
        }

        /// <summary>
        /// A merge-set collection change in any analysis can flip IsDefaultProject and
        /// ShowAnalysisTree, so both are re-raised.
        /// </summary>
        private void MergeSetsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            RaisePropertyChanged(() => ShowAnalysisTree);
            RaisePropertyChanged(() => IsDefaultProject);
        }

        /// <summary>
        /// Detaches from the outgoing analysis while Context still returns it as current.
        /// </summary>
        private void ProjectTreeOnCurrentAnalysisChanging(object sender, EventArgs eventArgs)
        {
            RegisterCurrentAnalysis(false);
        }

        private void ProjectTreeOnCurrentAnalysisChanged(object sender, EventArgs eventArgs)
        {
            RegisterCurrentAnalysis(true);
        }

        /// <summary>
        /// Attaches to or detaches from Context.CurrentAnalysis; both branches run inside one
        /// postponer task context, so zoom requests raised during the rebuild go through the
        /// postponer. With no current analysis nothing is attached, yet the notifications at the
        /// end still fire so bindings show the empty state.
        /// </summary>
        private void RegisterCurrentAnalysis(bool register)
        {
            if (CurrentAnalysis != null)
            {
                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                {
                    if (register)
                    {
                        ((INotifyCollectionChanged)CurrentAnalysis.EnabledFitEquationTypes).CollectionChanged += CurrentAnalysisFitEquationsChanged;
                        // Each handler attached here is removed in the else branch; the two lists
                        // must stay paired so an old analysis stops notifying this view model.
                        CurrentAnalysis.NormalizationModeChanged += CurrentAnalysisOnNormalizationModeChanged;
                        CurrentAnalysis.FitEquationForComparisonChanged += CurrentAnalysisOnFitEquationForComparisonChanged;
                        // Changes of hot/cold region mode and of the evaluation strategy share one
                        // handler, which also queues a zoom request.
                        CurrentAnalysis.HotColdRegionModel.HotColdRegionModeChanged += CurrentAnalysisMSTEvaluationStrategyChanged;
                        CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged += CurrentAnalysisMSTEvaluationStrategyChanged;
                        CurrentAnalysis.AnalysisSetModeChanged += CurrentAnalysisOnAnalysisSetModeChanged;

                        // The synchronizer links the analysis's merge-set models to MergeSets,
                        // creating row view models with CreateNewMergeSetVM and mapping each back
                        // to its Model.
                        _mergeSetsSynchronizer = new CollectionSynchronizer<MergeSetModel, MergeSetCompareViewModel>
                            (
                            CurrentAnalysis.MergeSets,
                            MergeSets,
                            CreateNewMergeSetVM,
                            newModelVM => newModelVM.Model
                            );
                        AvailableFitEquations = CurrentAnalysis.EnabledFitEquationTypes;
                        // Reading NormalizationMode also refreshes _lastNormalizationMode from the
                        // new analysis.
                        RaisePropertyChanged(() => NormalizationMode);
                        UpdateFitParameters(); //Order important UpdateFitParamters then Change Fit equation
                        RaisePropertyChanged(() => FitEquation);                        
                    }
                    else
                    {
                        ((INotifyCollectionChanged)CurrentAnalysis.EnabledFitEquationTypes).CollectionChanged -= CurrentAnalysisFitEquationsChanged;
                        CurrentAnalysis.NormalizationModeChanged -= CurrentAnalysisOnNormalizationModeChanged;
                        CurrentAnalysis.FitEquationForComparisonChanged -= CurrentAnalysisOnFitEquationForComparisonChanged;
                        CurrentAnalysis.HotColdRegionModel.HotColdRegionModeChanged -= CurrentAnalysisMSTEvaluationStrategyChanged;
                        CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged -= CurrentAnalysisMSTEvaluationStrategyChanged;
                        CurrentAnalysis.AnalysisSetModeChanged -= CurrentAnalysisOnAnalysisSetModeChanged;

                        // Order: dispose the row view models, dispose the synchronizer, then clear
                        // MergeSets; the clear also runs UpdateFitParameters through the
                        // CollectionChanged handler, which empties _fitParameters.
                        MergeSets.ForEach(mergeSetVM => mergeSetVM.Dispose());
                        _mergeSetsSynchronizer.Dispose();
                        MergeSets.Clear();
                        // Null makes HasManyFitEquationsEnabled report false until the next
                        // registration.
                        AvailableFitEquations = null;
                    }
                    
                }
            }
            // Raised in every case, including when no analysis is current, so dependent bindings
            // re-read their getters.
            RaisePropertyChanged(() => CurrentAnalysis);
            RaisePropertyChanged(() => AvailableFitEquations);
            RaisePropertyChanged(() => HasManyFitEquationsEnabled);
            RaisePropertyChanged(() => CurrentAnalysisHasRuns);
            RaisePropertyChanged(() => CurrentAnalysisHasFitEquationsEnabled);
            RaisePropertyChanged(() => DoseResponseYAxisTitle);
        }

        private void CurrentAnalysisOnAnalysisSetModeChanged(object sender, EventArgs eventArgs)
        {            
            RaisePropertyChanged(() => DoseResponseYAxisTitle);
        }

        /// <summary>
        /// Besides refreshing the title, queues a zoom request at ApplicationIdle priority on the
        /// current thread's dispatcher.
        /// </summary>
        private void CurrentAnalysisMSTEvaluationStrategyChanged(object sender, EventArgs eventArgs)
        {
            //has to be performed after the fit is rerun
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(OnZoomExtentRequested));
            RaisePropertyChanged(() => DoseResponseYAxisTitle);
        }

        /// <summary>
        /// AvailableFitEquations is the same collection object that changed, so only the
        /// count-based flags need new notifications.
        /// </summary>
        private void CurrentAnalysisFitEquationsChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => HasManyFitEquationsEnabled);
            RaisePropertyChanged(() => CurrentAnalysisHasFitEquationsEnabled);
        }

        private void CurrentAnalysisOnNormalizationModeChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => NormalizationMode);
            RaisePropertyChanged(() => DoseResponseYAxisTitle);
        }

        /// <summary>
        /// Propagates the new comparison equation to each row, then empties _fitParameters so
        /// UpdateFitParameters rebuilds the parameter columns; without the reset its Count == 0
        /// condition would keep the previous equation's columns.
        /// </summary>
        private void CurrentAnalysisOnFitEquationForComparisonChanged(object sender, EventArgs eventArgs)
        {
            MergeSets.ForEach(mergeSetVM =>
            {
                mergeSetVM.CurrentFitEquationType = FitEquation;
            });
            _fitParameters = new List<FitParameterViewModel>();
            RaisePropertyChanged(() => DataGridColumns);
            RaisePropertyChanged(() => FitEquation);
            UpdateFitParameters();
        }

        /// <summary>
        /// Registers newly added rows: records their model hash, applies the current fit equation
        /// and normalization mode, gathers their chart series into one batch and subscribes to run
        /// and fit-failure changes. The input is materialized once because it is both counted and
        /// walked.
        /// </summary>
        private void OnNewMergeSets(IEnumerable<MergeSetCompareViewModel> newMergeSetViewModels)
        {
            using (_zoomExtentTaskPostponerContext.StartTaskContext())
            {
                var enumerable = newMergeSetViewModels as MergeSetCompareViewModel[] ?? newMergeSetViewModels.ToArray();
                var createdSeries = new List<INTRenderableSeriesViewModel>(enumerable.Count());
                foreach (var mergeSetVM in enumerable)
                {
                    _mergeSetsHashes[mergeSetVM.Model.GetHashCode()] = mergeSetVM.Model;
                    // The fit equation is set before CurrentFitEquationModel is read; when that
                    // model is null the normalization mode is not applied to it.
                    mergeSetVM.CurrentFitEquationType = FitEquation;
                    if (mergeSetVM.CurrentFitEquationModel != null) {
                        mergeSetVM.CurrentFitEquationModel.CurrentNormalizationMode = NormalizationMode;
                    }
                    // Collected here and added to DoseResponseChartSeries in one call after the
                    // loop.
                    createdSeries.AddRange(mergeSetVM.MergeSetCharts);

                    ((INotifyCollectionChanged)mergeSetVM.Model.Runs).CollectionChanged += OnMergeSetRunsChanged;
                    mergeSetVM.FitFailedChanged += MergeSetVMOnFitFailedChanged;
                }
                DoseResponseChartSeries.Add(createdSeries);
                // The axis title, run flag and failure warning depend on the set of merge sets, so
                // they are re-raised once per batch.
                RaisePropertyChanged(() => DoseResponseXAxisTitle);
                RaisePropertyChanged(() => CurrentAnalysisHasRuns);

                RaisePropertyChanged(() => ShowFitFailedWarning);
                RaisePropertyChanged(() => FitFailedWarningMessage);
            }

        }

        /// <summary>
        /// Reverses OnNewMergeSets for removed rows: detaches handlers, drops the hash entry,
        /// collects the chart series whose Model is the removed merge set and disposes the row. The
        /// collected series are removed in one batch after the loop.
        /// </summary>
        private void OnRemovedMergeSets(IEnumerable<MergeSetCompareViewModel> removedMergeSetViewModels)
        {
            using (_zoomExtentTaskPostponerContext.StartTaskContext())
            {
                var removingSeries = new List<INTRenderableSeriesViewModel>();
                foreach (var mergeSetVM in removedMergeSetViewModels)
                {
                    mergeSetVM.FitFailedChanged -= MergeSetVMOnFitFailedChanged;
                    ((INotifyCollectionChanged)mergeSetVM.Model.Runs).CollectionChanged -= OnMergeSetRunsChanged;
                    _mergeSetsHashes.Remove(mergeSetVM.Model.GetHashCode());

                    // Series are matched by model reference among those of type
                    // AnalysisRenderableSeriesViewModel<MergeSetModel>; series of other types are
                    // left in place.
                    removingSeries.AddRange(
                        DoseResponseChartSeries.OfType<AnalysisRenderableSeriesViewModel<MergeSetModel>>()
                            .Where(chartSeriesVM => chartSeriesVM.Model == mergeSetVM.Model));

                    mergeSetVM.Dispose();
                }
                RaisePropertyChanged(() => CurrentAnalysisHasRuns);
                DoseResponseChartSeries.Remove(removingSeries);
                RaisePropertyChanged(() => DoseResponseXAxisTitle);

                RaisePropertyChanged(() => ShowFitFailedWarning);
                RaisePropertyChanged(() => FitFailedWarningMessage);
            }

        }

        /// <summary>
        /// A run added to or removed from any merge set can change CurrentAnalysisHasRuns, and a
        /// zoom request is queued at ApplicationIdle priority.
        /// </summary>
        private void OnMergeSetRunsChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            RaisePropertyChanged(() => CurrentAnalysisHasRuns);
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(OnZoomExtentRequested));
        }

        /// <summary>
        /// Rebuilds the parameter columns only when rows exist, none are built yet and the first
        /// row's model has a fit equation model of the current type; the first merge set's curve
        /// parameters serve as the template for all rows. An empty MergeSets clears the columns; in
        /// every other case the existing list is kept.
        /// </summary>
        private void UpdateFitParameters()
        {
            if (MergeSets.Count > 0 && _fitParameters.Count == 0 && MergeSets.First().Model.FitEquationModels.Any(fem => fem.FitEquationType.Equals(FitEquation)))
            {
                _fitParameters = new List<FitParameterViewModel>();
                List<IFitParameterModel> fitParamsModels =
                    MergeSets.First().Model.GetOrCreateFitEquationModel(FitEquation).CurveParameters;

                // Each view model receives its parameter index, so the third curve parameter gets
                // index 2.
                for(int i =0; i < fitParamsModels.Count; i++) {
                    _fitParameters.Add(new FitParameterViewModel(fitParamsModels[i], i));
                }
                
                // Raising DataGridColumns makes bound consumers re-enumerate the columns with the
                // new parameter view models.
                RaisePropertyChanged(() => DataGridColumns);
            }
            else if (MergeSets.Count == 0)
            {
                _fitParameters = new List<FitParameterViewModel>();
                RaisePropertyChanged(() => DataGridColumns);
            }
        }

        // //////////////////////////////////////////////////////////////////////////

        private MergeSetCompareViewModel CreateNewMergeSetVM(MergeSetModel model)
        {
            // Every row shares Context, the loading counter and the zoom postponer with this view
            // model.
            return new MergeSetCompareViewModel(Context, model, _loadingFlag, _zoomExtentTaskPostponerContext);
        }

        /// <summary>
        /// Selects the grid row's model in the project tree, returning early when nothing is
        /// selected or Context already has that merge set current, so no redundant selection change
        /// is raised.
        /// </summary>
        private void SetProjectTreeSelectionToCurrentGridMergeSet()
        {
            if (CurrentGridMergeSet == null)
                return;

            var treeMergeSetModel = CurrentGridMergeSet.Model;
            if (treeMergeSetModel == Context.CurrentMergeSet) return;
            Context.SelectedItem = treeMergeSetModel;
        }

        /// <summary>
        /// Follows tree selection into the grid: clearing the tree's merge set clears the grid
        /// selection, while a merge set not present in the grid leaves the grid selection
        /// unchanged.
        /// </summary>
        private void ProjectTreeOnSelectedItemChanged(object sender, EventArgs eventArgs)
        {
            if (Context.CurrentMergeSet == null)
                CurrentGridMergeSet = null;
            else
            {
                var selectedTreeMergeSetModel = Context.CurrentMergeSet;
                var selectedGridMergeSet = MergeSets.FirstOrDefault(gridMergeSet => gridMergeSet.Model == selectedTreeMergeSetModel);

                if(selectedGridMergeSet != null)
                    CurrentGridMergeSet = selectedGridMergeSet;
            }
        }

        private void MergeSetVMOnFitFailedChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => ShowFitFailedWarning);
            RaisePropertyChanged(() => FitFailedWarningMessage);
        }

        /// <summary>
        /// Asks for a target file, refuses locked files, deletes an existing file, then dispatches
        /// on the extension to the Excel or CSV writer and offers to open the result. The extension
        /// match is case-sensitive, so a name ending in .XLSX reaches the unsupported-extension
        /// message.
        /// </summary>
        private void ExportCurrentRawData()
        {
            if (ProjectManager.CurrentProject == null) return;

            string defaultName = ProjectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(CurrentAnalysis, "CompareResultsRawData");
            string filename = _ioService.SaveFileDialog(defaultName, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");

            if (string.IsNullOrEmpty(filename)) return;

            var newFile = new FileInfo(filename);

            // IsLocked is an extension on FileInfo; a locked file stops the export before anything
            // is deleted.
            if (newFile.IsLocked())
            {
                MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }

            // Deleting first makes ExcelPackage start from an empty workbook instead of opening
            // the existing file.
            if (newFile.Exists)
                newFile.Delete();

            bool success;

            switch (newFile.Extension)
            {
                case ".xlsx":
                    success = ExportCurrentRawDataExcel(newFile);
                    break;
                case ".csv":
                    success = ExportCurrentRawDataCSV(newFile);
                    break;
                default:
                    MessageBox.Show("Don't know how to export to " + newFile.Extension);
                    return;
            }

            if (success)
            {
                // Process.Start with the file path opens the file with its associated application.
                if (_ioService.ShowMessageBoxYesNo("The export was successful. Do you want to open the file?", "Success"))
                    Process.Start(filename);
            }
            else
            {
                MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// Writes an Export sheet with, per visible merge set that has merged dose-response data,
        /// its header blocks and dose-response tables in a four-column band, and a Fit-Values sheet
        /// with 150 simulated fit points per merge set whose values are worksheet formulas reading
        /// that band's fit results. Each band gets a small chart, and an overview chart collects
        /// all sets below the lowest band.
        /// </summary>
        private bool ExportCurrentRawDataExcel(FileInfo newFile)
        {
            using (var package = new ExcelPackage(newFile))
            {
                ExcelWorksheet excelWorksheetExport = package.Workbook.Worksheets.Add("Export");
                ExcelWorksheet excelWorksheetFitValues = package.Workbook.Worksheets.Add("Fit-Values");
                int row = 1;
                int col = 1;
                EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(excelWorksheetExport, ref row, ref col);
                EPPlusAffinityHelper.AddExportHeaderToWorksheet(excelWorksheetExport, ref row, ref col,
                    "Compare Results (Chart)", Context);
                int lastRowBeforeIncludance = 0;
                int postfix = 1;
                ExcelChart chart = null;
                ExcelChart chartOverview = null;
                // The overview charts exist only when some visible merge set has normalized data;
                // chart holds the fit lines and chartOverview, a scatter type added to its plot
                // area, holds the measured points.
                bool overview = MergeSets.Where(x => x.IsVisible)
                    .Any(x => x.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue().Count > 0);
                if (overview)
                {
                    chart = excelWorksheetExport.Drawings.AddChart("CompareResultChart", eChartType.XYScatterLinesNoMarkers);
                    chart.XAxis.Title.Text = DoseResponseXAxisTitle;
                    chart.YAxis.Title.Text = DoseResponseYAxisTitle;
                    chartOverview = chart.PlotArea.ChartTypes.Add(eChartType.XYScatter);
                    chart.SetSize(800, 600);
                    // Log-scaled dose axis, matching the geometrically spaced simulated doses
                    // written below.
                    chart.XAxis.LogBase = 10;
                    chart.Title.Text = "Overview";
                    chart.Legend.Add();
                }
                // Response range shared by all charts; it accumulates across merge sets and is not
                // reset inside the loop, so each per-set chart is scaled to the sets written up to
                // and including it.
                double minReponse = double.NaN;
                double maxReponse = double.NaN;
                // Merge sets are filtered by the raw merged series, while the values written below
                // come from the normalized series of the current fit equation.
                foreach (var mergeSetCVm in MergeSets.Where(x =>
                    x.IsVisible
                    && x.Model.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue().Any()))
                {
                    // row does not change inside the loop, so every band starts on the same top
                    // row; the header helpers advance originalRow within the band, and bands sit
                    // side by side.
                    int originalRow = row;
                    EPPlusAffinityHelper.AddSampleInfoHeaderFromMergeSetToWorksheet(excelWorksheetExport, ref originalRow, ref col, mergeSetCVm.Model);
                    EPPlusAffinityHelper.AddMeasurementSettingsHeaderToWorksheet(excelWorksheetExport, ref originalRow, ref col, mergeSetCVm.Model);
                    EPPlusAffinityHelper.AddAnalysisSettingsHeaderToWorksheet(excelWorksheetExport, ref originalRow, ref col, Context.CurrentAnalysis.ResponseEvaluatorModel);
                    // rowBeginDose is captured before the results header is written; the fit
                    // formulas below read four consecutive cells in column col + 1 starting here,
                    // so they depend on the row layout AddAnalysisResultsHeaderToWorksheet
                    // produces.
                    int rowBeginDose = originalRow + 2;
                    EPPlusAffinityHelper.AddAnalysisResultsHeaderToWorksheet(excelWorksheetExport, ref originalRow, ref col, mergeSetCVm.CurrentFitEquationType,mergeSetCVm.CurrentFitEquationModel);
                    int currentOffset = 0;
                    // currentOffset counts rows below originalRow within this band: offset 0 is
                    // the title, 1 the column labels, and values start at 2.
                    using (var goodbadHeading = excelWorksheetExport.Cells[originalRow + currentOffset, col, originalRow + currentOffset, col + 2])
                    {
                        goodbadHeading.Merge = true;
                        goodbadHeading.Value = "Dose Response Curve";
                        goodbadHeading.Style.Font.Size = 14;
                        goodbadHeading.Style.Font.Bold = true;
                        goodbadHeading.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        excelWorksheetExport.SetBackground(originalRow + currentOffset, originalRow + currentOffset, col, col + 1,
                            EPPlusAffinityHelper.HeaderBackgroundColor);
                    }
                    currentOffset++;
                    excelWorksheetExport.Cells[originalRow + currentOffset, col].Value = "Dose";
                    excelWorksheetExport.Cells[originalRow + currentOffset, col + 1].Value = "Response";
                    excelWorksheetExport.Cells[originalRow + currentOffset, col + 2].Value = "Err-Values";
                    using (var excelRange = excelWorksheetExport.Cells[originalRow + currentOffset, col, originalRow + currentOffset, col + 2])
                    {
                        excelRange.Style.Font.Bold = true;
                    }
                    excelWorksheetExport.SetSolidBackgroundWithBorderAndAlign(originalRow + currentOffset, originalRow + currentOffset, col, col + 2, EPPlusAffinityHelper.BodyBackgroundColor);

                    var values = mergeSetCVm.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue();

                    if (values.Count > 0)
                    {

                        // Every value advances currentOffset, but outlier and hidden-outlier rows
                        // are left blank, so the kept points keep their positions; only kept
                        // responses update the min and max.
                        foreach (var value in values)
                        {
                            currentOffset++;
                            if (value.Includance != ItemIncludanceInAnalysisState.InvisibleOutlier && value.Includance != ItemIncludanceInAnalysisState.Outlier)
                            {
                                excelWorksheetExport.Cells[originalRow + currentOffset, col].Value = value.Dose;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col + 1].Value = value.ResponseAverage;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col + 2].Value = value.ResponseStdDev;
                                if (double.IsNaN(maxReponse))
                                    maxReponse = value.ResponseAverage;
                                else if (maxReponse < value.ResponseAverage)
                                    maxReponse = value.ResponseAverage;

                                if (double.IsNaN(minReponse))
                                    minReponse = value.ResponseAverage;
                                else if (minReponse > value.ResponseAverage)
                                    minReponse = value.ResponseAverage;
                            }

                        }
                        // Offset of the last value row; with 5 values the table covers offsets 2
                        // to 6, and the chart ranges below use offsets 2 to lastRowGood.
                        int lastRowGood = currentOffset;

                        excelWorksheetExport.SetSolidBackgroundWithBorderAndAlign(originalRow + 1, originalRow + lastRowGood, col, col + 2, EPPlusAffinityHelper.BodyBackgroundColor);
                        
                        // Leaves one blank row; the next heading lands at lastRowGood + 2.
                        currentOffset++;
                        currentOffset++;
                        int firstRowOutlier = 0;
                        int lastRowOutlier = 0;
                        bool outliers = false;

                        if (values.Any(x => x.Includance == ItemIncludanceInAnalysisState.Outlier))
                        {
                            using (var goodbadHeading = excelWorksheetExport.Cells[originalRow + currentOffset, col, originalRow + currentOffset, col + 2])
                            {
                                goodbadHeading.Merge = true;
                                goodbadHeading.Value = "Dose Response Curve (Outliers)";
                                goodbadHeading.Style.Font.Size = 14;
                                goodbadHeading.Style.Font.Bold = true;
                                goodbadHeading.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                excelWorksheetExport.SetBackground(originalRow + currentOffset, originalRow + currentOffset, col, col + 1,
                                    EPPlusAffinityHelper.HeaderBackgroundColor);
                            }
                            currentOffset++;
                            excelWorksheetExport.Cells[originalRow + currentOffset, col].Value = "Dose";
                            excelWorksheetExport.Cells[originalRow + currentOffset, col + 1].Value = "Response";
                            excelWorksheetExport.Cells[originalRow + currentOffset, col + 2].Value = "Err-Values";
                            using (var excelRange = excelWorksheetExport.Cells[originalRow + currentOffset, col, originalRow + currentOffset, col + 2])
                            {
                                excelRange.Style.Font.Bold = true;
                            }

                            // Offset of the first outlier value row, just below its labels.
                            firstRowOutlier = currentOffset + 1;

                            foreach (var value in values.Where(x => x.Includance == ItemIncludanceInAnalysisState.Outlier))
                            {
                                outliers = true;
                                currentOffset++;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col].Value = value.Dose;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col + 1].Value = value.ResponseAverage;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col + 2].Value = value.ResponseStdDev;
                            }
                            lastRowOutlier = currentOffset;
                            // The styled range starts at the outlier label row, lastRowGood + 3.
                            excelWorksheetExport.SetSolidBackgroundWithBorderAndAlign(originalRow + lastRowGood + 3, originalRow + currentOffset, col, col + 2, EPPlusAffinityHelper.BodyBackgroundColor);
                            currentOffset++;
                            currentOffset++;
                        }
                        // Hidden outliers get a third table with the same layout; its styling
                        // starts at lastRowOutlier + 3, which is its label row when the outlier
                        // table exists.
                        if (values.Any(x => x.Includance == ItemIncludanceInAnalysisState.InvisibleOutlier))
                        {
                            using (var goodbadHeading = excelWorksheetExport.Cells[originalRow + currentOffset, col, originalRow + currentOffset, col + 2])
                            {
                                goodbadHeading.Merge = true;
                                goodbadHeading.Value = "Dose Response Curve (Outlier and Hidden)";
                                goodbadHeading.Style.Font.Size = 14;
                                goodbadHeading.Style.Font.Bold = true;
                                goodbadHeading.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                excelWorksheetExport.SetBackground(originalRow + currentOffset, originalRow + currentOffset, col, col + 1,
                                    EPPlusAffinityHelper.HeaderBackgroundColor);
                            }
                            currentOffset++;
                            excelWorksheetExport.Cells[originalRow + currentOffset, col].Value = "Dose";
                            excelWorksheetExport.Cells[originalRow + currentOffset, col + 1].Value = "Response";
                            excelWorksheetExport.Cells[originalRow + currentOffset, col + 2].Value = "Err-Values";
                            using (var excelRange = excelWorksheetExport.Cells[originalRow + currentOffset, col, originalRow + currentOffset, col + 2])
                            {
                                excelRange.Style.Font.Bold = true;
                            }
                            foreach (var value in values.Where(x => x.Includance == ItemIncludanceInAnalysisState.InvisibleOutlier))
                            {
                                currentOffset++;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col].Value = value.Dose;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col + 1].Value = value.ResponseAverage;
                                excelWorksheetExport.Cells[originalRow + currentOffset, col + 2].Value = value.ResponseStdDev;

                            }
                            excelWorksheetExport.SetSolidBackgroundWithBorderAndAlign(originalRow + lastRowOutlier + 3, originalRow + currentOffset, col, col + 2, EPPlusAffinityHelper.BodyBackgroundColor);
                        }


                        // Simulates the fitted curve on the Fit-Values sheet: dose in col, the fit
                        // formula in col + 1 and the normalized value in col + 2, one row per step
                        // below the caption row.
                        if (values.Count > 0)
                        {
                            //min,max dose
                            double maxDose = values.Select(x=> x.Dose).Max();
                            double minDose2 = values.Select(x=> x.Dose).Min();

                            // The sweep has 150 points; row 1 holds captions, so the points occupy
                            // rows 2 to 151.
                            int stepsOfExportSimulation = 150;
                            // stepSize is the factor between neighbouring doses, (maxDose /
                            // minDose)^(1/150). For doses from 1 to 1000 it is about 1.047, and
                            // dose i is maxDose / stepSize^i: about 955 at i = 1 and minDose, up
                            // to rounding, at i = 150; maxDose itself is not simulated.
                            double stepSize = 1 / Math.Pow((minDose2 / maxDose), (1d / stepsOfExportSimulation));
                            excelWorksheetFitValues.Cells[1, col].Value = "Dose";
                            excelWorksheetFitValues.Cells[1, col + 1].Value = mergeSetCVm.Name;
                            //Actual values
                            for (int i = 1; i < stepsOfExportSimulation + 1; i++)
                            {
                                double dose = maxDose * Math.Pow((1.0 / stepSize), i);
                                excelWorksheetFitValues.Cells[i + 1, col].Value = dose;
                                // doseCell addresses the fit value in col + 1 of the same row,
                                // which the normalization formulas below refer to.
                                string doseCell = ExcelCellBase.GetAddress(i + 1, col + 1);

                                // For kd, the four result cells read as Max, Min, affinity K and
                                // reactant concentration c feed Min + (Max − Min)·(c + d + K −
                                // √((c + d + K)² − 4·c·d)) / (2·c), where d is the simulated dose.
                                if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.kd)
                                {
                                    string Max = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose, col + 1));
                                    string Min = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose + 1, col + 1));
                                    string LigandBindingAfinitity = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose + 2, col + 1));
                                    string ReactantConcentration = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose + 3, col + 1));
                                    string doseCellKD = ExcelCellBase.GetAddress(i + 1, col);
                                    
                                    excelWorksheetFitValues.Cells[i + 1, col + 1].Formula =
                                        string.Format(
                                            "(({0}-{1})*({3}+{4}+{2}-SQRT(POWER({3}+{4}+{2},2)-(4*{3}*{4})))/(2*{3}))+{1}",
                                            Max, Min, LigandBindingAfinitity, ReactantConcentration, doseCellKD);
                                }
                                else if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.hill)
                                {
                                    // For hill the formula is Min + (Max − Min) / (1 + (ConKD /
                                    // dose)^Hill), reading the same four result cells in order;
                                    // for any other equation type the fit and normalized cells
                                    // stay empty.
                                    string Max = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose, col + 1));
                                    string Min = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose + 1, col + 1));
                                    string Hill = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose + 2, col + 1));
                                    string ConKD = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose + 3, col + 1));
                                    string doseCellHill = ExcelCellBase.GetAddress(i + 1, col);

                                    excelWorksheetFitValues.Cells[i + 1, col + 1].Formula =
                                        string.Format("{1} + (({0} - {1}) * (1 / (1 + (POWER({3} / {4}, {2})))))",
                                            Max, Min, Hill, ConKD, doseCellHill);
                                }

                                //norm cell depends if either Fnorm, deltaFnorm or FractionBound
                                if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.hill
                                    || mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.kd)
                                {
                                    // doseCellFitNorm is the Max cell and doseCellFitMin the Min
                                    // cell; the normalized column copies the fit for Fnorm,
                                    // subtracts Min for DeltaFNorm and computes (fit − Min) / (Max
                                    // − Min) for FractionBound. With Max 900 and Min 800, a fit of
                                    // 850 gives 50 for DeltaFNorm and 0.5 for FractionBound.
                                    string doseCellFitNorm = string.Format("Export!{0}",
                                            ExcelCellBase.GetAddress(rowBeginDose, col + 1));
                                    string doseCellFitMin = string.Format("Export!{0}",
                                           ExcelCellBase.GetAddress(rowBeginDose + 1, col + 1));
                                    if (mergeSetCVm.CurrentFitEquationModel.CurrentNormalizationMode ==
                                        NormalizationModes.Fnorm)
                                    {
                                        excelWorksheetFitValues.Cells[1, col + 2].Value = "FNorm";
                                        excelWorksheetFitValues.Cells[i + 1, col + 2].Formula =
                                            string.Format("{0}", doseCell);
                                    }
                                    else if (mergeSetCVm.CurrentFitEquationModel.CurrentNormalizationMode ==
                                             NormalizationModes.DeltaFNorm)
                                    {
                                        excelWorksheetFitValues.Cells[1, col + 2].Value = "DeltaFNorm";
                                        excelWorksheetFitValues.Cells[i + 1, col + 2].Formula =
                                            string.Format("{0}-{1}", doseCell, doseCellFitMin);
                                    }
                                    else if (mergeSetCVm.CurrentFitEquationModel.CurrentNormalizationMode ==
                                             NormalizationModes.FractionBound)
                                    {
                                        excelWorksheetFitValues.Cells[1, col + 2].Value = "FractionBound";
                                        excelWorksheetFitValues.Cells[i + 1, col + 2].Formula =
                                            string.Format("({0}-{1})/({2}-{1})", doseCell, doseCellFitMin, doseCellFitNorm);
                                    }
                                }
                            }
                            // Columns are fitted per merge set with widths between 10 and 35; the
                            // final pass after the loop sets only the minimum.
                            excelWorksheetExport.Cells.AutoFitColumns(10, 35);

                            // Created under a placeholder name and renamed by equation type below;
                            // postfix keeps the names distinct across merge sets.
                            ExcelChart chart2 = excelWorksheetExport.Drawings.AddChart("Dummy #" + postfix, eChartType.XYScatterLinesNoMarkers);
                            chart2.XAxis.Title.Text = DoseResponseXAxisTitle;
                            chart2.XAxis.Title.Font.Size = 12;
                            chart2.YAxis.Title.Text = DoseResponseYAxisTitle;
                            chart2.YAxis.Title.Font.Size = 12;
                            if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.kd)
                            {
                                chart2.Name = "KD-Fit #" + postfix;
                            }
                            else if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.hill)
                            {
                                chart2.Name = "Hill-Fit #" + postfix;
                            }
                            postfix++;
                            // chart1 is a scatter type inside chart2's plot area: chart2 carries
                            // the fit line, chart1 the measured points.
                            ExcelChart chart1 = chart2.PlotArea.ChartTypes.Add(eChartType.XYScatter);
                            // SetPosition takes zero-based indexes, hence col - 1; the chart
                            // starts just below the band's last written offset.
                            chart2.SetPosition(originalRow + currentOffset, 10, col - 1, 10);
                            chart2.SetSize(400, 300);
                            chart2.XAxis.LogBase = 10;
                            chart2.YAxis.CrossesAt = minDose2 / 2; // if axis value is 0 it makes no sense
                            chart2.Title.Text = mergeSetCVm.Name;
                            if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.kd)
                            {
                                chart2.Title.Text = chart2.Title.Text + " KD-Fit";
                            }
                            else if (mergeSetCVm.CurrentFitEquationType == FitEquationType.FitEquationTypes.hill)
                            {
                                chart2.Title.Text = chart2.Title.Text + " Hill-Fit";
                            }

                            // Measured points span offsets 2 to lastRowGood, including the blank
                            // rows left for outliers.
                            ExcelAddress excelAddressGoodX = new ExcelAddress(originalRow + 2, col, originalRow + lastRowGood, col);
                            ExcelAddress excelAddressGoodY = new ExcelAddress(originalRow + 2, col + 1, originalRow + lastRowGood, col + 1);

                            if (outliers)
                            {
                                ExcelAddress excelAddressOutliersX = new ExcelAddress(originalRow + firstRowOutlier, col, originalRow + lastRowOutlier, col);
                                ExcelAddress excelAddressOutliersY = new ExcelAddress(originalRow + firstRowOutlier, col + 1, originalRow + lastRowOutlier, col + 1);
                                chart1.Series.Add(excelAddressOutliersY.Address, excelAddressOutliersX.Address);
                                chart1.Series[chart1.Series.Count - 1].Header = "DoseResponse Outlier";
                                // WPF Color.ToString gives #AARRGGBB; removing the first three
                                // characters leaves RRGGBB for the series line color.
                                chart1.Series[chart1.Series.Count - 1].LineColor = Color.FromRgb(169, 169, 169).ToString().Remove(0, 3);
                                ((ExcelScatterChartSerie)chart1.Series[chart1.Series.Count - 1]).RemoveBorderAroundMarker = true;
                                ((ExcelScatterChartSerie)chart1.Series[chart1.Series.Count - 1]).Marker = eMarkerStyle.None;

                                // Outliers also go into the overview, named after the merge set so
                                // the legend tells the sets apart.
                                chartOverview.Series.Add(excelAddressOutliersY.Address, excelAddressOutliersX.Address);
                                chartOverview.Series[chartOverview.Series.Count - 1].Header = mergeSetCVm.Name + " Dose Response Outlier";
                                chartOverview.Series[chartOverview.Series.Count - 1].LineColor = Color.FromRgb(169, 169, 169).ToString().Remove(0, 3);
                                ((ExcelScatterChartSerie)chartOverview.Series[chartOverview.Series.Count - 1]).RemoveBorderAroundMarker = true;
                                ((ExcelScatterChartSerie)chartOverview.Series[chartOverview.Series.Count - 1]).Marker = eMarkerStyle.None;
                            }

                            chart1.Series.Add(excelAddressGoodY.Address, excelAddressGoodX.Address);
                            chart1.Series[chart1.Series.Count - 1].Header = "DoseResponse";
                            chart1.Series[chart1.Series.Count - 1].LineColor = mergeSetCVm.Model.Color.ToString().Remove(0, 3);
                            ((ExcelScatterChartSerie)chart1.Series[chart1.Series.Count - 1]).RemoveBorderAroundMarker = true;
                            ((ExcelScatterChartSerie)chart1.Series[chart1.Series.Count - 1]).Marker = eMarkerStyle.None;

                            // The fit line plots the normalized column col + 2 against the dose
                            // column, rows 2 to 151 of Fit-Values.
                            chart2.Series.Add(excelWorksheetFitValues.Cells[2, col + 2, stepsOfExportSimulation + 1, col + 2], excelWorksheetFitValues.Cells[2, col, stepsOfExportSimulation + 1, col]);
                            chart2.Series[0].Header = "Fit";
                            chart2.Series[0].LineColor = mergeSetCVm.Model.Color.ToString().Remove(0, 3);

                            chartOverview.Series.Add(excelAddressGoodY.Address, excelAddressGoodX.Address);
                            chartOverview.Series[chartOverview.Series.Count - 1].Header = mergeSetCVm.Name + " Dose Response";
                            chartOverview.Series[chartOverview.Series.Count - 1].LineColor = mergeSetCVm.Model.Color.ToString().Remove(0, 3);
                            ((ExcelScatterChartSerie)chartOverview.Series[chartOverview.Series.Count - 1]).RemoveBorderAroundMarker = true;
                            ((ExcelScatterChartSerie)chartOverview.Series[chartOverview.Series.Count - 1]).Marker = eMarkerStyle.None;

                            chart.Series.Add(excelWorksheetFitValues.Cells[2, col + 2, stepsOfExportSimulation + 1, col + 2], excelWorksheetFitValues.Cells[2, col, stepsOfExportSimulation + 1, col]);
                            chart.Series[chart.Series.Count - 1].Header = mergeSetCVm.Name + " Fit";
                            chart.Series[chart.Series.Count - 1].LineColor = mergeSetCVm.Model.Color.ToString().Remove(0, 3);

                            // The Y range pads the accumulated response range by 10% on each side:
                            // responses from 800 to 900 give an axis from 790 to 910; the X axis
                            // crossing follows the padded minimum.
                            chart2.YAxis.MaxValue = maxReponse + ((maxReponse - minReponse) * 0.1);
                            chart2.YAxis.MinValue = minReponse - ((maxReponse - minReponse) * 0.1);
                            chart2.YAxis.CrossesAt = -10000000;
                            chart2.XAxis.CrossesAt = chart2.YAxis.MinValue;
                            chart2.YAxis.Format = "#.##0,00";

                            chart1.YAxis.MaxValue = maxReponse + ((maxReponse - minReponse) * 0.1);
                            chart1.YAxis.MinValue = minReponse - ((maxReponse - minReponse) * 0.1);
                            chart1.YAxis.CrossesAt = -10000000;
                            chart1.XAxis.CrossesAt = chart1.YAxis.MinValue;
                            chart1.YAxis.Format = "#.##0,00";
                        }
                        // Tracks the lowest row used by any band, so the overview chart can be
                        // placed beneath all of them.
                        if (lastRowBeforeIncludance < originalRow + currentOffset)
                            lastRowBeforeIncludance = originalRow + currentOffset;
                    }
                    // Each band is four columns wide: dose, response, error and one spacer; the
                    // Fit-Values sheet uses the same col, so its dose, fit and normalized columns
                    // line up with the band.
                    col = col + 4;
                }
                // The overview axes use the response range over all written merge sets, and the
                // chart is placed 18 rows below the lowest band.
                if (overview)
                {
                    chart.YAxis.MaxValue = maxReponse + ((maxReponse - minReponse) * 0.1);
                    chart.YAxis.MinValue = minReponse - ((maxReponse - minReponse) * 0.1);
                    chart.YAxis.CrossesAt = -10000000;
                    chart.XAxis.CrossesAt = chart.YAxis.MinValue;
                    chart.YAxis.Format = "#.##0,00";
                    chartOverview.YAxis.MaxValue = maxReponse + ((maxReponse - minReponse) * 0.1);
                    chartOverview.YAxis.MinValue = minReponse - ((maxReponse - minReponse) * 0.1);
                    chartOverview.YAxis.CrossesAt = -10000000;
                    chartOverview.XAxis.CrossesAt = chartOverview.YAxis.MinValue;
                    chartOverview.YAxis.Format = "#.##0,00";
                    chart.SetPosition(lastRowBeforeIncludance + 18, 0, 0, 0);
                }

                excelWorksheetExport.Cells.AutoFitColumns(10);
                package.Save();
            }
            return true;
        }

        /// <summary>
        /// Writes a column-oriented CSV: two header columns with the analysis caption, export time
        /// and hot/cold regions, then per visible merge set three columns (labels, values, error
        /// bars) and an empty spacer column. The three columns grow in step, so each label lines up
        /// with its value and the dose, response and error values start on the same row.
        /// </summary>
        private bool ExportCurrentRawDataCSV(FileInfo newFile)
        {
            var csvExporter = new CsvExporter();

            var col1 = new List<string>() { this.CurrentAnalysis.Caption, "HotRegion", "ColdRegion", "" };
            // The time comes from DateTime.UtcNow and is marked (UTC); region bounds are written
            // as start --> end.
            var col2 = new List<string>() { "Exported on: " + DateTime.UtcNow.ToUniversalTime() + "(UTC)", this.CurrentAnalysis.HotColdRegionModel.HotStart + " --> " + this.CurrentAnalysis.HotColdRegionModel.HotEnd, this.CurrentAnalysis.HotColdRegionModel.ColdStart + " --> " + this.CurrentAnalysis.HotColdRegionModel.ColdEnd, "" };
            csvExporter.AddHeaderColumn(col1);
            csvExporter.AddHeaderColumn(col2);

            foreach (var mergeSetCVm in MergeSets.Where(x => x.IsVisible).ToList())
            {
                var col3 = new List<string>() { mergeSetCVm.Model.Caption, "Mst-Power:", "Excitation-Power:", "Target:", "TargetConcentration:", "Ligand:" };
                // Numbers use the invariant culture so the decimal separator is a dot whatever the
                // locale, except TargetConcentration, which uses its own ToString.
                var col4 = new List<string>() { "", mergeSetCVm.Model.MstPower.ToString(CultureInfo.InvariantCulture), mergeSetCVm.Model.ExcitationPower.ToString(CultureInfo.InvariantCulture), mergeSetCVm.Model.TargetCaption, mergeSetCVm.Model.TargetConcentration.ToString(), mergeSetCVm.Model.LigandCaption };
                var col5 = new List<string>() { "", "", "", "", "", "" };
                var dataset2 = new List<string>();
                // One label/value row per curve parameter of the merge set's current fit equation,
                // so merge sets with different equations produce different row counts.
                foreach (var fitParameter in mergeSetCVm.CurrentFitEquationModel.CurveParameters)
                {
                    col3.Add(fitParameter.Name);
                    col4.Add(fitParameter.OutputValue.ToString(CultureInfo.InvariantCulture));
                    col5.Add("");
                }
                col3.Add("Standard Deviation:");
                col4.Add(mergeSetCVm.CurrentFitEquationModel.StandardErrorOfTheRegression.ToString(CultureInfo.InvariantCulture));
                col5.Add("");
                // The main-result parameter's name prefixes the confidence label; with no matching
                // parameter the name part is empty.
                string equationString = mergeSetCVm.CurrentFitEquationModel.CurveParameters.FirstOrDefault(parameter => parameter.FitParameterType == mergeSetCVm.CurrentFitEquationModel.FitParameterTypeMainResult)?.Name ?? "";
                string equationString2 = equationString + " Confidence:";
                col3.Add(equationString2);
                col4.Add(mergeSetCVm.CurrentFitEquationModel.ConfidenceInterval.ToString(CultureInfo.InvariantCulture));
                col5.Add("");

                col3.Add("Dose");
                col4.Add("Response");
                col5.Add("ErrorBar");
                // The normalized series is requested once per column; all three read the points in
                // the same order, outliers included.
                col3.AddRange(mergeSetCVm.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue().Select(x => x.Dose.ToString(CultureInfo.InvariantCulture)));
                col4.AddRange(mergeSetCVm.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue().Select(x => x.ResponseAverage.ToString(CultureInfo.InvariantCulture)));
                col5.AddRange(mergeSetCVm.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue().Select(x => x.ResponseStdDev.ToString(CultureInfo.InvariantCulture)));

                csvExporter.AddColumn(col3);
                csvExporter.AddColumn(col4);
                csvExporter.AddColumn(col5);
                // dataset2 stays empty and serves as the spacer column between merge sets.
                csvExporter.AddColumn(dataset2);
            }
            CsvExporter.ExportToCsv(newFile.FullName, csvExporter.GetDataArrayFromColumns());
            return true;
        }

        /// <summary>
        /// Same dialog flow as ExportCurrentRawData, but messages go through the IO service and a
        /// missing fit equation throws before any dialog. FitEquation is null only when an analysis
        /// is current and its comparison equation is null, because the getter otherwise defaults to
        /// kd.
        /// </summary>
        private void ExportGrid()
        {
            if (FitEquation == null)
                throw new InvalidOperationException("Cannot Export if no Fit Equation selected");

            if (ProjectManager.CurrentProject == null) return;

            string defaultName = ProjectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(CurrentAnalysis, "CompareResultsGridAndCharts");
            string filename = _ioService.SaveFileDialog(defaultName, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");

            if (string.IsNullOrEmpty(filename)) return;

            var newFile = new FileInfo(filename);

            if (newFile.IsLocked())
            {
                _ioService.ShowMessageBox("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }

            if (newFile.Exists)
                newFile.Delete();

            bool success;

            switch (newFile.Extension)
            {
                case ".xlsx":
                    success = ExportGridExcel(newFile);
                    break;
                case ".csv":
                    success = ExportGridCSV(newFile);
                    break;
                default:
                    _ioService.ShowMessageBox("Don't know how to export to " + newFile.Extension);
                    return;
            }

            if (success)
            {
                if (_ioService.ShowMessageBoxYesNo("The export was successful. Do you want to open the file?", "Success"))
                    Process.Start(filename);
            }
            else
            {
                _ioService.ShowMessageBox("The export failed!");
            }
        }

        /// <summary>
        /// Builds one column per field, with its caption in the first cell and one row per merge
        /// set in MergeSets order, rows that are not visible included.
        /// </summary>
        private bool ExportGridCSV(FileInfo newFile)
        {
            var csvExporter = new CsvExporter();

            // 1
            var set = new List<string> { "AnalysisSet" };
            // The analysis caption is repeated once per merge set so every data row carries it.
            set.AddRange(Enumerable.Repeat(CurrentAnalysis.Caption, MergeSets.Count));
            csvExporter.AddColumn(set);

            // 2
            var col2 = new List<string> { "Exported" };
            // One timestamp in yyyy-MM-dd HH:mm:ss form from DateTimeProvider.UtcNow, taken once
            // and repeated per row.
            col2.AddRange(Enumerable.Repeat(DateTimeProvider.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), MergeSets.Count));

            csvExporter.AddColumn(col2);

            // 3
            var images = MergeSets.Select(mergeSet => string.Format("{0}_{1}.png", Path.GetFileNameWithoutExtension(newFile.FullName), Guid.NewGuid())).ToList();
            // ToList forces the lazy picture export to run now; each name is the CSV's base name
            // plus a new GUID with .png, written next to the CSV, or N/A when that picture failed.
            images = ExportGridPictures(newFile.DirectoryName, images).ToList();
            var col3 = new List<string> { "Image" };
            col3.AddRange(images);
            csvExporter.AddColumn(col3);

            // + Values from measurement series
            foreach (var column in DataGridColumns.Concat(AdditionalDataGridColumnsForExport))
            {
                // Values are read from each row by the column's BindingPath through
                // GetValueWithoutNaN; doubles are formatted with the invariant culture and other
                // values with their ToString.
                var columnValue = new List<string> { column.Caption };


                foreach (var mergeSet in MergeSets)
                {
                    var rawValue = PropertyPathHelper.GetValueWithoutNaN(mergeSet, column.BindingPath);
                    var formattedValue = rawValue is double ? ((double)rawValue).ToString(CultureInfo.InvariantCulture) : rawValue.ToString();
                    columnValue.Add(formattedValue);
                }

                csvExporter.AddColumn(columnValue);
            }

            CsvExporter.ExportToCsv(newFile.FullName, csvExporter.GetDataArrayFromColumns());

            return true;
        }

        /// <summary>
        /// Writes the header blocks, then a grid with one column per field and one row per merge
        /// set, followed by an Image column naming the exported picture files.
        /// </summary>
        private bool ExportGridExcel(FileInfo newFile)
        {
            using (var package = new ExcelPackage(newFile))
            {
                ExcelWorksheet excelWorksheet = package.Workbook.Worksheets.Add("Export");

                int row = 1;
                int col = 1;
                EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(excelWorksheet, ref row, ref col);

                EPPlusAffinityHelper.AddExportHeaderToWorksheet(excelWorksheet, ref row, ref col, "Compare Results (Grid)", Context);

                EPPlusAffinityHelper.AddAnalysisSettingsHeaderToWorksheet(excelWorksheet, ref row, ref col, CurrentAnalysis.ResponseEvaluatorModel);
                // Advances two rows past the analysis settings; row then stays fixed as the
                // caption row for every column.
                row++; row++;


                // + Values from measurement series
                foreach (var column in DataGridColumns.Concat(AdditionalDataGridColumnsForExport))
                {
                    // Offset 0 is the caption; merge set k lands at row + k + 1, the same row as
                    // its picture name in the Image column.
                    int currentOffset = 0;
                    // TitleCell
                    var titleCell = excelWorksheet.Cells[row, col];
                    FormatHeaderCell(titleCell, column.Caption);
                    currentOffset++;

                    foreach (var mergeSet in MergeSets)
                    {
                        object rawValue = PropertyPathHelper.GetValueWithoutNaN(mergeSet, column.BindingPath);
                        // Raw values are stored as they are, so Excel keeps numbers numeric.
                        excelWorksheet.Cells[row + currentOffset, col].Value = rawValue;
                        currentOffset++;
                    }

                    col++;
                }

                // Image
                {
                    var titleCell = excelWorksheet.Cells[row, col];
                    FormatHeaderCell(titleCell, "Image");

                    // Picture names follow the same scheme as ExportGridCSV: the workbook's base
                    // name plus a GUID, saved beside it; ToList runs the export immediately.
                    var images = MergeSets.Select(mergeSet => string.Format("{0}_{1}.png", Path.GetFileNameWithoutExtension(newFile.FullName), Guid.NewGuid())).ToList();
                    images = ExportGridPictures(newFile.DirectoryName, images).ToList();

                    foreach (var value in images.Select((imageFileName, index) => new { imageFileName, index }))
                    {
                        var currentOffset = value.index;
                        int rowIndex = currentOffset + row + 1;
                        var imageFileName = value.imageFileName;
                        excelWorksheet.Cells[rowIndex, col].Value = imageFileName;
                    }
                }

                // The body background spans from the caption row to the last used row and column
                // of the sheet.
                excelWorksheet.SetBackground(row, excelWorksheet.Dimension.End.Row, 1, excelWorksheet.Dimension.End.Column, EPPlusAffinityHelper.BodyBackgroundColor);
                excelWorksheet.Cells.AutoFitColumns(1);
                package.Save();
            }
            return true;
        }

        /// <summary>
        /// Styles a caption cell as bold with a medium black bottom border.
        /// </summary>
        private void FormatHeaderCell(ExcelRange cell, string value)
        {
            cell.Value = value;
            cell.Style.Font.Bold = true;
            cell.Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
            cell.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
        }

        /// <summary>
        /// Exports the picture of each mergeset to a file 
        /// </summary>
        /// <returns>The file names of the exported pictures</returns>
        private IEnumerable<string> ExportGridPictures(string directory, IEnumerable<string> imageFileNames)
        {
            // Zip pairs names with MergeSets by position and stops at the shorter sequence; both
            // callers build the names from MergeSets, so each row gets one name.
            var imageFileNamesAndMergeSets = imageFileNames.Zip(MergeSets, (fileName, mergeSet) => new { fileName, mergeSet });
            // An iterator: nothing is exported until the caller enumerates, and each picture is
            // written as its name is requested.
            foreach (var imageFileNameAndMergeSet in imageFileNamesAndMergeSets)
            {
                string imageFileName = imageFileNameAndMergeSet.fileName;
                string resultName =  Path.Combine(directory, imageFileName);
                var currentMergeSet = imageFileNameAndMergeSet.mergeSet;
                List<MergeSetCompareViewModel> mergeSets = new List<MergeSetCompareViewModel>();
                try
                {
                    mergeSets.Add(currentMergeSet);
                    // Each picture shows one merge set alone, with the view's current fit equation
                    // and normalization mode; a null result from the exporter counts as failure.
                    if (OxyExport.ExportNormalizedDoseResponseTrace(new FileInfo(resultName), mergeSets,
                            FitEquation, NormalizationMode, Context) == null)
                    {
                        imageFileName = "N/A";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged through the globally resolved TraceSource and turned
                    // into N/A, so one failed picture does not stop the remaining rows.
                    GlobalFactory.Instance.Resolve<TraceSource>()
                        .TraceData(TraceEventType.Error, 0, ex);
                    imageFileName = "N/A";
                }

                yield return imageFileName;
            }
        }

        /// <summary>
        /// Gets the merge set registered for the given hash
        /// </summary>
        /// <param name="dataSeries">The dataseries</param>
        /// <param name="hash">The hash code of the merge set</param>
        public MergeSetModel GetModelFromHash(IDataSeries dataSeries, int hash)
        {
            // TryGetValue leaves retVal null for an unknown hash, which HitTest treats as no merge
            // set.
            MergeSetModel retVal;
            _mergeSetsHashes.TryGetValue(hash, out retVal);
            return retVal;
        }

        /// <summary>
        /// Maps a chart click to a tree selection: a miss selects the whole analysis, while a hit
        /// reads the point's Z value as a merge-set hash and selects that merge set if it is
        /// registered.
        /// </summary>
        public void HitTest(Point hitTestPoint, IEnumerable<IRenderableSeries> renderableSeries)
        {
            var testResult = SciChartHelper.HitTestWithRange(hitTestPoint, renderableSeries.ToList());

            var hitInfo = testResult.Item1;
            var hitRenderableSeries = testResult.Item2;

            if (!hitInfo.IsHit)
            {
                Context.SelectedItem = Context.CurrentAnalysis;
                return;
            }

            // ZValue is converted to double and then truncated to int, the type of the keys stored
            // from GetHashCode.
            var hit = GetModelFromHash(hitRenderableSeries.DataSeries, (int)(double)hitInfo.ZValue);

            if (hit != null)
                Context.SelectedItem = hit;
        }

        /// <summary>
        /// Exports the current view to a file using the OxyPlot library
        /// </summary>
        /// <param name="fileInfo">The temporary file</param>
        public string ExportCurrentViewToTempOxyFile(FileInfo fileInfo)
        {
            // Renders every merge set with the current fit equation and normalization mode and
            // returns the exporter's result, which ExportGridPictures treats as failure when null.
            return OxyExport.ExportNormalizedDoseResponseTrace(fileInfo, MergeSets, FitEquation, NormalizationMode, Context);
        }
    }
}
