/*
 * Provides a dose response fit view model for designer previews, set up with its own project
 * manager, project tree and context plus two fake analyses, one MST and one initial fluorescence.
 * Each instance's project manager is registered in a shared static bucket under a design-time
 * GUID. A lock held from the base constructor's arguments into the constructor body keeps that
 * GUID fixed while it is read. Designer-facing properties add or clear the fake analyses, choose
 * which analysis or MST model becomes the context's selected item, and forward expert mode and
 * evaluation strategies to the fake analysis models.
 */
using System;
using ApplicationFramework.DesignTime;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.ProjectTree;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.SciChartHelpers;
using AffinityAnalysis.Views.Helpers;
using LanveRo.Model;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Fakes;
using BrinoZo.PropertyWrapper;
using SciChart.Charting.Model.ChartSeries;
using System.Threading.Tasks;

namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class DesignTimeDoseResponseViewModel : DoseResponseFitViewModel, IDisposableDesignTimeViewModel
    {
        private readonly AnalysisModel _mstAnalysis;
        private readonly AnalysisModel _initialFluorescenceAnalysis;
        private bool _appendFakeAnalyses;

        /// <summary>
        /// Field initializers run before the base constructor, so the global factory is requested
        /// before any base setup.
        /// </summary>
        private readonly bool _globalFactoryInitializer = AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryInitialization();
        private static readonly DesignTimeObjectBucket _DesignTimeObjectBucket = new DesignTimeObjectBucket();
        /// <summary>
        /// Captured before the base arguments run. Dispose later uses it to find this instance's
        /// project manager in the bucket.
        /// </summary>
        private readonly Guid _designTimeInstanceID = _NextDesignTimeID;
        /// <summary>
        /// Key under which the next instance registers its project manager. The constructor
        /// replaces it after setup, so the following instance registers under a fresh GUID.
        /// </summary>
        private static Guid _NextDesignTimeID = Guid.NewGuid();
        private static readonly object _designTimeSetupLock = new object();

        /// <summary>
        /// The base arguments run in order: CreateDesignTimeProjectTree takes the setup lock and
        /// registers a new manager under the current _NextDesignTimeID, and the two
        /// GetDesignTimeProjectManager calls then return that same manager.
        /// </summary>
        public DesignTimeDoseResponseViewModel()
            : base(
            CreateDesignTimeProjectTree(),
            new ApplicationContext(GetDesignTimeProjectManager()),
            GetDesignTimeProjectManager(),
            new TaskPostponerContext(TaskScheduler.Default).CreateChild(),
            null)
        {
            // Advanced while the lock is still held, so the next instance cannot register under
            // this GUID; the bucket throws on a second ProjectManager for one ID.
            _NextDesignTimeID = Guid.NewGuid();

            // unlock in CreateDesignTimeProjectTree called from base() constructor
            System.Threading.Monitor.Exit(_designTimeSetupLock);

            // Every suspender request from either requester is answered with an EmptySuspender.
            DoseResponseSuspenderRequester.SuspenderRequested += (sender, args) =>
            {
                args.UpdateSuspender = new EmptySuspender();
            };
            MSTSuspenderRequester.SuspenderRequested += (sender, args) =>
            {
                args.UpdateSuspender = new EmptySuspender();
            };

            new ProjectTreeAndContextMediator(ProjectTree, Context);

            // create fake analysis
            _mstAnalysis = new AnalysisModel(AnalysisSetMode.MST) { Caption = "Design Time MST Analysis" };
            // AddFakeMST runs before the second merge set is added, so MergeSets[0] is the one
            // holding a run, which UpdateSelectedAnalysis reads.
            AddFakeMST(_mstAnalysis);
            _mstAnalysis.MergeSets.Add(new MergeSetModel(ConstReadOnlyProperty.Create(_mstAnalysis.HotColdRegionModel)));

            _initialFluorescenceAnalysis = new AnalysisModel(AnalysisSetMode.InitialFluorescence) { Caption = "Design Time IF Analysis" };
            AddFakeMST(_initialFluorescenceAnalysis);
            _initialFluorescenceAnalysis.MergeSets.Add(new MergeSetModel(ConstReadOnlyProperty.Create(_initialFluorescenceAnalysis.HotColdRegionModel)));
            // Re-raises strategy changes from the fake initial fluorescence model as this view
            // model's own event.
            _initialFluorescenceAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged += (sender, args) =>
            {
                OnDesignTimeInitialFluorescenceEvaluationStrategyChanged();
            };

            // The flag is still false here, so this call clears the context and the project's
            // analyses.
            UpdateAppendFakeAnalyses();
        }

        #region IDisposableDesignTimeViewModel Members

        public bool DisposedByDesigner { get; set; }

        #endregion

        #region public static methods

        /// <summary>
        /// Registers under the current _NextDesignTimeID. A second call with the same ID throws,
        /// because the bucket keeps one ProjectManager per ID.
        /// </summary>
        public static ProjectManager CreateDesignTimeProjectManager()
        {
            var result = new ProjectManager();
            _DesignTimeObjectBucket.Register(_NextDesignTimeID, result);
            return result;
        }

        static ProjectManager GetDesignTimeProjectManager()
        {
            return _DesignTimeObjectBucket.Get<ProjectManager>(_NextDesignTimeID);
        }

        /// <summary>
        /// Enters the lock without leaving it; the constructor's Monitor.Exit releases it, and
        /// Monitor requires both calls to run on the same thread.
        /// </summary>
        public static ProjectTreeViewModel CreateDesignTimeProjectTree()
        {
            // this is our only chance to have threadsafe access to currently selected static design time id so we will use lock and unlock later in constructor
            System.Threading.Monitor.Enter(_designTimeSetupLock);
            CreateDesignTimeProjectManager();
            return new ProjectTreeViewModel(GetDesignTimeProjectManager(), new RunDraggingCoordinator());
        }
        #endregion

        #region public properties

        public bool AppendFakeAnalyses
        {
            get
            {
                return _appendFakeAnalyses;
            }
            set
            {
                if (_appendFakeAnalyses != value)
                {
                    _appendFakeAnalyses = value;
                    UpdateAppendFakeAnalyses();
                }
            }
        }

        public event EventHandler SelectedAnalysisIndexChanged;
        private int _SelectedAnalysisIndex;
        /// <summary>
        /// Example: with fake analyses appended, index 0 is the MST analysis and index 1 is the
        /// initial fluorescence one.
        /// </summary>
        public int SelectedAnalysisIndex
        {
            get
            {
                return _SelectedAnalysisIndex;
            }
            set
            {
                if (_SelectedAnalysisIndex != value)
                {
                    _SelectedAnalysisIndex = value;
                    UpdateSelectedAnalysis();
                    OnSelectedAnalysisIndexChanged();
                }
            }
        }

        protected virtual void OnSelectedAnalysisIndexChanged()
        {
            var handler = SelectedAnalysisIndexChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private bool _isMSTSelected;
        /// <summary>
        /// True selects the first MST model of the chosen analysis instead of the analysis itself.
        /// </summary>
        public bool IsMSTSelected
        {
            get
            {
                return _isMSTSelected;
            }
            set
            {
                if (_isMSTSelected != value)
                {
                    _isMSTSelected = value;
                    UpdateSelectedAnalysis();
                    OnIsMSTSelectedChanged();
                }
            }
        }

        public event EventHandler IsMSTSelectedChanged;

        protected virtual void OnIsMSTSelectedChanged()
        {
            var handler = IsMSTSelectedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private bool _isAnalysisInExpertMode;
        /// <summary>
        /// Pushed into both fake analyses, and the event is raised after both are updated.
        /// </summary>
        public bool IsAnalysisInExpertMode
        {
            get
            {
                return _isAnalysisInExpertMode;
            }
            set
            {
                if (_isAnalysisInExpertMode != value)
                {
                    _isAnalysisInExpertMode = value;
                    _mstAnalysis.IsInExpertMode = value;
                    _initialFluorescenceAnalysis.IsInExpertMode = value;
                    OnIsAnalysisInExpertModeChanged();
                }
            }
        }

        public event EventHandler IsAnalysisInExpertModeChanged;

        protected virtual void OnIsAnalysisInExpertModeChanged()
        {
            var handler = IsAnalysisInExpertModeChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Converts by casting between the nested enum and the model's strategy type in each
        /// direction.
        /// </summary>
        public IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes DesignTimeInitialFluorescenceEvaluationStrategy
        {
            get
            {
                return (IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes)_initialFluorescenceAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy;
            }
            set
            {
                _initialFluorescenceAnalysis.InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy = (IniFluoEvaluationStrategyType)value;
            }
        }

        public event EventHandler DesignTimeInitialFluorescenceEvaluationStrategyChanged;

        protected virtual void OnDesignTimeInitialFluorescenceEvaluationStrategyChanged()
        {
            var handler = DesignTimeInitialFluorescenceEvaluationStrategyChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }


        public HotColdRegionState DesignTimeMSTTraceEvaluationStrategy
        {
            get
            {
                return _mstAnalysis.HotColdRegionModel.HotColdRegionMode;
            }
            set
            {
                _mstAnalysis.HotColdRegionModel.HotColdRegionMode = value;
            }
        }

        #endregion


        /// <summary>
        /// Requires the chosen analysis to hold a merge set whose first run has an MST model, which
        /// AddFakeMST provides. When the index is not below the analysis count, as after clearing,
        /// the selection is left unchanged.
        /// </summary>
        private void UpdateSelectedAnalysis()
        {
            if (SelectedAnalysisIndex < ProjectManager.CurrentProject.Analyses.Count)
            {
                var selectedAnalysis = ProjectManager.CurrentProject.Analyses[SelectedAnalysisIndex];
                var selectedMST = selectedAnalysis.MergeSets[0].Runs[0].MSTModels[0];
                Context.SelectedItem = IsMSTSelected ? selectedMST : (IProjectItemModel) selectedAnalysis;
            }
        }

        /// <summary>
        /// Builds one merge set holding one run made from a generated raw MST and appends it to the
        /// analysis.
        /// </summary>
        public static void AddFakeMST(AnalysisModel analysis)
        {
            var mergeSet = new MergeSetModel(ConstReadOnlyProperty.Create(analysis.ResponseEvaluatorModel));
            var mst = MSTModel.CreateFromRawMst(FakeMSTGenerator.GenerateRawMST());
            var run = RunModel.CreateFromMSTModel(mst, "origin", "Run Caption");
            mergeSet.TryToAppendRun(run);
            analysis.MergeSets.Add(mergeSet);
        }

        /// <summary>
        /// Adding puts the MST analysis at index 0 and the initial fluorescence analysis at index
        /// 1. Clearing resets the selection and context first, and the following
        /// UpdateSelectedAnalysis then finds no analysis and changes nothing.
        /// </summary>
        private void UpdateAppendFakeAnalyses()
        {
            if (AppendFakeAnalyses)
            {
                ProjectManager.CurrentProject.Analyses.Add(_mstAnalysis);
                ProjectManager.CurrentProject.Analyses.Add(_initialFluorescenceAnalysis);
            }
            else
            {
                Context.SelectedItem = null;
                Context.ClearCurrentContext();

                ProjectManager.CurrentProject.Analyses.Clear();
            }
            UpdateSelectedAnalysis();
        }

        /// <summary>
        /// async void, so the designer cannot await it. The shutdown request is made only after the
        /// project has closed.
        /// </summary>
        public async void Dispose()
        {
            // close current project
            await _DesignTimeObjectBucket.Get<ProjectManager>(_designTimeInstanceID).CloseCurrentProjectAsync();

            AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryShutdown();
        }
    }
}
