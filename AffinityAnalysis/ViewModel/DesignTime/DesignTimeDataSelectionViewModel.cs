/*
 * Design-time data selection view model whose constructor creates a named design-time project
 * manager, a project tree and a run dragging coordinator, then passes all of them to the base
 * class. Two switches fill the view with samples: UseWithDefaultDataStorages adds two generated
 * data storages, and UseWithDefaultAnalyses adds two empty MST analyses to the current project.
 * Turning either switch off clears its whole collection. FinishAsync closes the project and
 * releases the shared factory request.
 */
using System;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.ProjectTree;
using AffinityAnalysis.ViewModel.DataSelection;
using ApplicationFramework.DesignTime;
using LanveRo.Model;
using NTPropertyWrapper = BrinoZo.PropertyWrapper;
using System.Threading.Tasks;

namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class DesignTimeDataSelectionViewModel : DataSelectionViewModel, IFinishableDesignTimeViewModel
    {
        private static DesignTimeProjectManager _LastDesignTimeProjectManager;
        /// <summary>
        /// Both statics carry objects from the static factory methods to the later base constructor
        /// arguments. They hold only the most recent instance.
        /// </summary>
        private static RunDraggingCoordinator _LastDesignTimeDraggingCoordinator;

        /// <summary>
        /// Arguments are evaluated left to right. The manager is created first, the tree then reads
        /// it and creates the coordinator, and the context and coordinator arguments read both
        /// statics. Reordering them would pass objects left by an earlier instance, or null.
        /// </summary>
        public DesignTimeDataSelectionViewModel()
            : base(CreateDesignTimeProjectManager(), CreateDesignTimeProjectTree(), new ApplicationContext(_LastDesignTimeProjectManager), _LastDesignTimeDraggingCoordinator, new TaskPostponerContext(TaskScheduler.Default).CreateChild())
        {
            new ProjectTreeAndContextMediator(ProjectTree, Context);
        }

        public static DesignTimeProjectManager CreateDesignTimeProjectManager()
        {
            DesignTimeProjectManager projectManager = new DesignTimeProjectManager();
            projectManager.CurrentProject.Name = "Super projet magique";
            projectManager.CurrentProject.Comments = "Rien à dire";
            _LastDesignTimeProjectManager = projectManager;
            return projectManager;
        }

        public bool FinishedByDesigner { get; set; }

        public static ProjectTreeViewModel CreateDesignTimeProjectTree()
        {
            _LastDesignTimeDraggingCoordinator = new RunDraggingCoordinator();
            ProjectTreeViewModel tree = new ProjectTreeViewModel(_LastDesignTimeProjectManager, _LastDesignTimeDraggingCoordinator);
            return tree;
        }


        public event EventHandler UseWithDefaultDataStoragesChanged;

        /// <summary>
        /// As an instance field initializer, this runs before the base constructor, so the factory
        /// is initialized before the base class is built.
        /// </summary>
        private readonly bool _factoryInitializationFlag = AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryInitialization();

        private bool _UseWithDefaultDataStorages = false;
        public bool UseWithDefaultDataStorages
        {
            get
            {
                return _UseWithDefaultDataStorages;
            }
            set
            {
                if (_UseWithDefaultDataStorages != value)
                {
                    _UseWithDefaultDataStorages = value;
                    // Turning the switch on adds two generated storages. Turning it off clears
                    // every storage, including any that were not added here.
                    if (UseWithDefaultDataStorages)
                    {
                        DataStorages.Add(DesignerDataStorage.GenerateFakeDataStorage());
                        DataStorages.Add(DesignerDataStorage.GenerateFakeDataStorage());
                    }
                    else
                        DataStorages.Clear();
                    OnUseWithDefaultDataStoragesChanged();
                }
            }
        }
        protected virtual void OnUseWithDefaultDataStoragesChanged()
        {
            var handler = UseWithDefaultDataStoragesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }





        public event EventHandler UseWithDefaultAnalysesChanged;

        private bool _UseWithDefaultAnalyses = false;
        public bool UseWithDefaultAnalyses
        {
            get
            {
                return _UseWithDefaultAnalyses;
            }
            set
            {
                if (_UseWithDefaultAnalyses != value)
                {
                    _UseWithDefaultAnalyses = value;
                    // Adds two new empty MST analyses. Turning the switch off clears all analyses
                    // of the current project, not only these two.
                    if (UseWithDefaultAnalyses)
                    {
                        ProjectManager.CurrentProject.Analyses.Add(new AnalysisModel(AnalysisSetMode.MST));
                        ProjectManager.CurrentProject.Analyses.Add(new AnalysisModel(AnalysisSetMode.MST));
                    }
                    else
                    {
                        ProjectManager.CurrentProject.Analyses.Clear();
                    }
                    OnUseWithDefaultAnalysesChanged();
                }
            }
        }
        protected virtual void OnUseWithDefaultAnalysesChanged()
        {
            var handler = UseWithDefaultAnalysesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public async Task FinishAsync()
        {
            // Closes the project of the most recently created static manager, then releases this
            // instance's factory request.
            await _LastDesignTimeProjectManager.CloseCurrentProjectAsync();

            AffinityAnalysisDesignTimeHelper.RequestForGlobalFactoryShutdown();
        }
    }
}
