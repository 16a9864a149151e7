/*
 * Drives the home step of the workflow for the main project, leaving project handling to its base
 * class and adding the flags a workflow step exposes. Its main extra job is to keep
 * IsOnEmptyAnalysisAndNoLoadedDataStorages current. It re-raises that property when the
 * loaded-storages flag changes, when the current project's analysis list changes, and when the
 * current project is swapped. A swap is handled in two steps: it unsubscribes from the old
 * project's Analyses on the changing event and subscribes to the new one on the changed event.
 */
namespace AffinityAnalysis.ViewModel
{
    #region U S I N G S

    using ApplicationFramework.ViewModels;
    using LanveRo.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LanbeLix.Alerts;
    using LanbeLix.Helpers;
    using ApplicationFramework.Models;
    using BrinoZo;
    using LanbeLix;
    using BrinoZo.PropertyWrapper;
    using System.Threading.Tasks;
    using AffinityAnalysis.Framework;
    using System.Diagnostics;
    using System.Collections.Specialized;

    #endregion

    /// <summary>
    /// The <see cref="ProjectManagerViewModel{T}"/> for the main project.
    /// </summary>
    public class MainProjectViewModel : ProjectManagerViewModel<ProjectModel>, IWorkflowViewModel
    {
        #region F I E L D S

        /// <summary>
        /// Backing fields for the workflow step properties; each setter raises a change
        /// notification only when the value actually differs.
        /// </summary>
        private int _index;

        private bool _isDone;

        private bool _enabled = true;
        private bool _visible = true;

        /// <summary>
        /// Supplied by the caller; its ValueChanged event lets this view model react when data
        /// storages are loaded or unloaded.
        /// </summary>
        private readonly IReadOnlyPropertyWrapper<bool> _hasDataStoragesLoadedProperty;

        #endregion

        #region C O N S T R U C T O R

        public MainProjectViewModel(ProjectManager<ProjectModel> projectManager, IProjectDataSelectionMediator projectDataSelectionMediator, DelegateCommand openDataFilesCommand, IReadOnlyPropertyWrapper<bool> hasDataStoragesLoadedProperty) : 
            base(
                "MO.Affinity Analysis", 
                projectManager, 
                GlobalFactory.Instance.Resolve<TraceSource>(), 
                GlobalFactory.Instance.Resolve<ErrorManager>(), 
                GlobalFactory.Instance.Resolve<IIOService>(), 
                GlobalFactory.Instance.Resolve<IFocusManagerService>(), 
                ApplicationOptions.Instance.MRUProjects)
        {
            _hasDataStoragesLoadedProperty = hasDataStoragesLoadedProperty;
            IsDone = true;
            ProjectDataSelectionMediator = projectDataSelectionMediator;
            // The caller's open-data-files command is wrapped in a ChainedCommand together with a
            // call that switches the mediator to the data selection view.
            OpenDataFilesCommand = new ChainedCommand(() => ProjectDataSelectionMediator.SwitchToDataSelectionView(), openDataFilesCommand);

            _hasDataStoragesLoadedProperty.ValueChanged += delegate
            {
                RaisePropertyChanged(() => IsOnEmptyAnalysisAndNoLoadedDataStorages);
            };

            // Attaches to whichever project is current at construction; if none is current, only
            // the change notification is raised.
            RegisterCurrentProject(true);
        }

        #endregion

        #region P U B L I C   P R O P E R T I E S

        public string Name
        {
            get
            {
                return "Home";
            }
        }

        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                if (_index != value)
                {
                    _index = value;
                    RaisePropertyChanged(() => Index);
                }
            }
        }

        public bool IsDone
        {
            get
            {
                return _isDone;
            }
            set
            {
                if (value != _isDone)
                {
                    _isDone = value;
                    RaisePropertyChanged(() => IsDone);
                }
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    RaisePropertyChanged(() => Enabled);
                }
            }
        }

        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    RaisePropertyChanged(() => Visible);
                }
            }
        }

        public bool IsOnEmptyAnalysisAndNoLoadedDataStorages
        {
            // True only when no data storage is loaded and there is either no current project or
            // one with zero analyses; for example, no storages plus a project holding two analyses
            // gives false.
            get { return ! _hasDataStoragesLoadedProperty.Value && (CurrentProject == null || CurrentProject.Analyses.Count == 0); }
        }

        public IProjectDataSelectionMediator ProjectDataSelectionMediator { get; private set; }
        public DelegateCommand OpenDataFilesCommand { get; private set; }

        #endregion

        #region P R O T E C T E D   M E T H O D S

        protected override bool NewProjectCommandUsesTemporaryPath
        {
            get { return true; }
        }

        protected override string SaveAsProjectSuggestedName
        {
            get
            {
                // Collects the raw data origin of every run in every merge set of every analysis,
                // with duplicates dropped. Exactly one distinct origin becomes the suggested name:
                // if all runs come from origin X, X is suggested, while two origins or no runs at
                // all give null.
                IEnumerable<string> origins =
                    CurrentProject.Analyses.
                            SelectMany(a => a.MergeSets).
                            SelectMany(m => m.Runs).
                            Select(r => r.RawDataOrigin).
                            Distinct();

                List<string> uniqueOrigins = origins.ToList();
                return uniqueOrigins.Count == 1 ? uniqueOrigins[0] : null;
            }
        }

        protected override async Task<bool> CreateNewProjectAsync()
        {
            bool okPressed = await base.CreateNewProjectAsync();
            // Switches to this workflow step whatever okPressed is, so the view returns to the
            // home step even after a cancel.
            ProjectDataSelectionMediator.SwitchToWorkflowStep(this);

            return okPressed;
        }

        protected override void ProjectManagerOnCurrentProjectChanging(object sender, EventArgs eventArgs)
        {
            base.ProjectManagerOnCurrentProjectChanging(sender, eventArgs);
            // Detaching here, before the project is replaced, keeps the handler off the outgoing
            // project's Analyses collection.
            RegisterCurrentProject(false);
        }

        protected override void ProjectManagerOnCurrentProjectChanged(object sender, EventArgs eventArgs)
        {
            base.ProjectManagerOnCurrentProjectChanged(sender, eventArgs);
            RegisterCurrentProject(true);
        }

        #endregion

        #region H E L P E R S

        /// <summary>
        /// True subscribes and false unsubscribes. A null CurrentProject skips both, but the
        /// property notification is raised in every case so the bound view rereads the flag.
        /// </summary>
        private void RegisterCurrentProject(bool register)
        {
            if (CurrentProject != null)
            {
                if (register)
                {
                    CurrentProject.Analyses.CollectionChanged += AnalysesOnCollectionChanged;
                }
                else
                {
                    CurrentProject.Analyses.CollectionChanged -= AnalysesOnCollectionChanged;
                }
            }
            RaisePropertyChanged(() => IsOnEmptyAnalysisAndNoLoadedDataStorages);
        }

        private void AnalysesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            RaisePropertyChanged(() => IsOnEmptyAnalysisAndNoLoadedDataStorages);
        }

        #endregion
    }
}
