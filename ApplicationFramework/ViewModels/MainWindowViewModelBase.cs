/*
 * Base view model for a main window over a project manager. It builds the window Title, keeps it
 * current and runs the closing flow. Title is raised again on undo dirty changes and, through
 * RegisterCurrentProject, on the current project's name, path and temporary-flag changes. Those
 * handlers move from the outgoing project to the incoming one on every switch.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using BrinoZo.UndoRedo;
using LanbeLix;
using LanbeLix.SciChart;
using ApplicationFramework.Models;

namespace ApplicationFramework.ViewModels
{
    public abstract class MainWindowViewModelBase<TProjectModel> : ObservableObject, IMainWindowViewModel
        where TProjectModel : ProjectModelBase
    {
        #region fields

        private readonly string _applicationName;
        /// <summary>
        /// 0 while no close is running, 1 once OnClosing has started; it is set atomically so
        /// overlapping close requests start only one close.
        /// </summary>
        private int _closing;
        private bool _hasCurrentProjectBeenRegisteredOnce;
        /// <summary>
        /// Resolved in a field initializer, so constructing a view model before
        /// ApplicationFrameworkModule.Initialize throws InvalidOperationException.
        /// </summary>
        private readonly IBaseApplicationOptions _applicationOptions = ApplicationFrameworkModule.Resolve<IBaseApplicationOptions>();

        #endregion

        #region ctor

        protected MainWindowViewModelBase(ProjectManagerViewModel<TProjectModel> projectManagerViewModel)
        {
            this._applicationName = projectManagerViewModel.ApplicationName;
            // Handlers come off the outgoing project here and go onto the new one in
            // CurrentProjectChanged; the guard makes the first switch throw unless the derived
            // class has called RegisterCurrentProject before it.
            projectManagerViewModel.ProjectManager.CurrentProjectChanging += delegate
                {
                    if (!_hasCurrentProjectBeenRegisteredOnce)
                    {
                        throw new InvalidOperationException(
                            "You need to call \"RegisterCurrentProject\" in any derived class of MainWindowViewModelBase");
                    }
                    this.RegisterCurrentProject(false);
                };
            projectManagerViewModel.ProjectManager.CurrentProjectChanged += delegate
                {
                    this.RegisterCurrentProject(true);
                };

            UndoManager.Instance.IsDirtyChanged += delegate { RaisePropertyChanged(() => Title); };
            this.ClosingCommand = new AsyncCommand<CancelEventArgs>(OnClosing);
            
            this.ToggleUseDirectXCommand = new DelegateCommand(
                () =>
                    {
                        _applicationOptions.TryToUseDirectX = !_applicationOptions.TryToUseDirectX;
                    },
                () => DirectXCompatibilityHelper.IsDirectXCompatible);

            this.ProjectManagerViewModel = projectManagerViewModel;
        }

        #endregion

        #region Properties

        public string Title
        {
            // Example: a non-temporary project with an empty Name and Path runs/exp1.prj gives
            // "exp1 - " and then the app name and version, plus " *" while UndoManager is dirty. A
            // temporary project with no name shows only the app part.
            get
            {
                TProjectModel project = this.ProjectManagerViewModel.CurrentProject;
                string projName = "";
                if (project != null)
                {
                    projName = project.Name;
                    if(string.IsNullOrEmpty(projName) && !project.IsTemporaryProject)
                    {
                        projName = Path.GetFileNameWithoutExtension(project.Path) ?? string.Empty;
                    }
                }
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(projName)) sb.Append(projName + " - ");
                sb.Append(PrettyVersion.GetPrettyAppNameAndVersion(_applicationName));
                if (UndoManager.Instance.IsDirty)
                    sb.Append(" *");
                return sb.ToString();
            }
        }

        public AsyncCommand<CancelEventArgs> ClosingCommand { get; private set; }

        public DelegateCommand ToggleUseDirectXCommand { get; private set; }

        public ProjectManagerViewModel<TProjectModel> ProjectManagerViewModel { get; private set; }

        #endregion

        /// <summary>
        /// True attaches the Title handlers to the current project and false removes them; either
        /// way the derived hook runs and Title is raised, and a null project skips only the handler
        /// step.
        /// </summary>
        protected void RegisterCurrentProject(bool register)
        {
            _hasCurrentProjectBeenRegisteredOnce = true;
            if (ProjectManagerViewModel.CurrentProject != null)
            {
                if (register)
                {
                    ProjectManagerViewModel.CurrentProject.NameChanged += TitleDependencyChanged;
                    ProjectManagerViewModel.CurrentProject.PathChanged += TitleDependencyChanged;
                    ProjectManagerViewModel.CurrentProject.IsTemporaryProjectChanged += TitleDependencyChanged;
                }
                else
                {
                    ProjectManagerViewModel.CurrentProject.NameChanged -= TitleDependencyChanged;
                    ProjectManagerViewModel.CurrentProject.PathChanged -= TitleDependencyChanged;
                    ProjectManagerViewModel.CurrentProject.IsTemporaryProjectChanged -= TitleDependencyChanged;
                }
            }
            OnRegisterCurrentProject(register);
            RaisePropertyChanged(() => Title);
        }

        protected virtual void OnRegisterCurrentProject(bool register)
        {
        }

        private void TitleDependencyChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => Title);
        }

        protected virtual async Task OnClosing(CancelEventArgs args)
        {
            // Cancel is set before the first await, so a caller reading the args when this method
            // first yields sees the close cancelled; the actual exit comes later through
            // Application.Shutdown.
            args.Cancel = true;
            // Exchange returns the previous value, so a request arriving while a close is pending
            // returns at once with Cancel still true.
            if (Interlocked.Exchange(ref _closing, 1) == 1) return;

            bool ok = await ProjectManagerViewModel.Close();
            if (!ok)
            {
                // Resetting lets a later close attempt start again after the project manager
                // refused to close.
                _closing = 0;
                return;
            }

            if (Application.Current != null) Application.Current.Shutdown();
            args.Cancel = false;
        }
    }
}
