/*
 * Builds a compare-results view model on a throwaway project manager so the designer can show it
 * with sample data. The constructor creates the manager and tree statically, prepares one MST
 * analysis holding a fake run, and keeps that analysis out of the project until AppendFakeAnalyses
 * is switched on. Toggling that flag adds or removes the analysis, then reselects the first
 * analysis and reapplies EnableKDFit to it. FinishAsync closes the project and releases the shared
 * factory request.
 */
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.ProjectTree;
using AffinityAnalysis.ViewModel.SciChartHelpers;
using ApplicationFramework.DesignTime;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Fakes;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using System;
using System.Threading.Tasks;

namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class DesignTimeCompareResultViewModel: CompareResultsViewModel, IFinishableDesignTimeViewModel
    {
        private readonly AnalysisModel _mstAnalysis;
        /// <summary>
        /// Set by CreateDesignTimeProjectManager. Base constructor arguments are evaluated left to
        /// right, so CreateDesignTimeProjectTree runs first, and the ApplicationContext and manager
        /// arguments then read the instance it just stored.
        /// </summary>
        private static ProjectManager _LastDesignTimeProjectManager;

        public DesignTimeCompareResultViewModel(): base(CreateDesignTimeProjectTree(), new ApplicationContext(_LastDesignTimeProjectManager), _LastDesignTimeProjectManager, new TaskPostponerContext(TaskScheduler.Default).CreateChild(), null)
        {
            // Each suspender request is answered with an EmptySuspender, so updates are not
            // actually held back at design time.
            SuspenderRequester.SuspenderRequested += (sender, args) =>
            {
                args.UpdateSuspender = new EmptySuspender();
            };
            new ProjectTreeAndContextMediator(ProjectTree, Context);

            _mstAnalysis = new AnalysisModel(AnalysisSetMode.MST);
            _mstAnalysis.Caption = "Design Time MST Analysis";
            AddFakeMST(_mstAnalysis);
            // Adds a second merge set, built on the analysis's hot/cold region model, after the
            // fake MST merge set, so the analysis holds two merge sets.
            _mstAnalysis.MergeSets.Add(new MergeSetModel(ConstReadOnlyProperty.Create<HotColdRegionModel>(_mstAnalysis.HotColdRegionModel)));

            // The analysis has not been added to the project yet, so the selection changes here
            // only if the project already contains analyses.
            UpdateSelectedAnalysis();
        }

        public static ProjectManager CreateDesignTimeProjectManager()
        {
            return _LastDesignTimeProjectManager = new ProjectManager();
        }

        public bool FinishedByDesigner { get; set; }

        public static ProjectTreeViewModel CreateDesignTimeProjectTree()
        {
            CreateDesignTimeProjectManager();
            return new ProjectTreeViewModel(_LastDesignTimeProjectManager, new AffinityAnalysis.ViewModel.DataSelection.RunDraggingCoordinator());
        }

        private void UpdateSelectedAnalysis()
        {
            if (ProjectManager.CurrentProject.Analyses.Count > 0)
            {
                var analysis = ProjectManager.CurrentProject.Analyses[0];
                Context.SelectedItem = analysis;
            }
        }

        private void UpdateFit()
        {
            if (ProjectManager.CurrentProject.Analyses.Count > 0)
            {
                var analysis = ProjectManager.CurrentProject.Analyses[0];
                analysis.UseKdFitEquation = EnableKDFit;
            }
        }

        public event EventHandler UseWithDefaultAnalysesChanged;

        private bool _appendFakeAnalyses;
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
                    if (AppendFakeAnalyses)
                    {
                        ProjectManager.CurrentProject.Analyses.Add(_mstAnalysis);
                    }
                    else
                    {
                        // Selection and context are cleared before the analyses are removed, so
                        // the context no longer refers to an analysis that has left the project.
                        Context.SelectedItem = null;
                        Context.ClearCurrentContext();
                        ProjectManager.CurrentProject.Analyses.Clear();
                    }
                    OnUseWithDefaultAnalysesChanged();
                    UpdateSelectedAnalysis();
                    // Reapplies the fit flag after a toggle, so an analysis added while
                    // EnableKDFit is already true picks it up.
                    UpdateFit();
                }
            }
        }
        protected virtual void OnUseWithDefaultAnalysesChanged()
        {
            var handler = UseWithDefaultAnalysesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private bool _enableKDFit;

        public bool EnableKDFit
        {
            get
            {
                return _enableKDFit;
            }
            set
            {
                if (_enableKDFit != value)
                {
                    _enableKDFit = value;
                    UpdateFit();
                    OnEnableKDFitChanged();
                }
            }
        }

        /// <summary>
        /// Instance field initializers run before the base constructor, so the global factory is
        /// set up before any base-class code runs. The stored flag is true only for the first
        /// requester.
        /// </summary>
        private readonly bool _globalFactoryInitializer = AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryInitialization();

        public event EventHandler EnableKDFitChanged;
        protected virtual void OnEnableKDFitChanged()
        {
            var handler = EnableKDFitChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public static void AddFakeMST(AnalysisModel analysis)
        {
            MergeSetModel mergeSet = new MergeSetModel(ConstReadOnlyProperty.Create<IResponseEvaluatorModel>(analysis.ResponseEvaluatorModel));
            RunModel run = RunModel.CreateFromMSTModel(MSTModel.CreateFromRawMst(FakeMSTGenerator.GenerateRawMST()), "origin", "Run Caption");
            // The result of TryToAppendRun is not checked, and the merge set is added to the
            // analysis either way.
            mergeSet.TryToAppendRun(run);
            analysis.MergeSets.Add(mergeSet);
        }

        public async Task FinishAsync()
        {
            // Closes the project of the most recently created manager, which is static and shared
            // by all instances, and then releases this instance's factory request.
            await _LastDesignTimeProjectManager.CloseCurrentProjectAsync();
            AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryShutdown();
        }
    }
}
