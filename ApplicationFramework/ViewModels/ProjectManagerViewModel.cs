/*
 * Drives the project lifecycle commands for a generic project type: new, open (via dialog or by
 * path), save, save as and close. Each command releases UI focus, asks about unsaved changes
 * through the undo manager, then delegates to ProjectManager while IsBusy is raised. Failures are
 * reported as alerts on the ErrorManager, and successful paths go to the most-recently-used list.
 * Handlers on the current project are detached before the manager swaps projects and reattached
 * afterwards, and the bound properties are re-raised by hand. Save commands stay disabled while
 * the manager is bringing the original database file up to date.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using ApplicationFramework.Models;
using PririVik.DataAccess;
using BrinoZo;
using BrinoZo.Async;
using BrinoZo.IO;
using LanbeLix;
using BrinoZo.UndoRedo;
using LanbeLix;
using LanbeLix.Alerts;
using LanbeLix.Helpers;

namespace ApplicationFramework.ViewModels
{
	/// <summary>
	/// Derived view models adjust behaviour through the virtual members
	/// NewProjectCommandUsesTemporaryPath, SaveAsProjectSuggestedName and the project-change
	/// handlers.
	/// </summary>
	public class ProjectManagerViewModel<TProjectModel> : ObservableObject 
		where TProjectModel: ProjectModelBase
	{
		/// <summary>
		/// Accepts the read-write extension, plus the read-only extension when the manager has one;
		/// both filters are built in the constructor.
		/// </summary>
		private readonly string _openFileFilter;
		private readonly string _saveFileFilter;
		private readonly TraceSource _logger;
		private readonly ErrorManager _errorManager;
		private readonly IIOService _ioService;
		private readonly IFocusManagerService _fmService;
		private bool _isBusy;

		public string ApplicationName { get; private set; }

		public MostRecentlyUsedListViewModel MostRecentlyUsedListViewModel { get; private set; }

		public ProjectManager<TProjectModel> ProjectManager { get; private set; }

		public TProjectModel CurrentProject
		{
			get { return ProjectManager.CurrentProject; }
		}

		/// <summary>
		/// Attaches or detaches the handlers on whatever CurrentProject is at call time, and does
		/// nothing without a project. IsTemporaryProjectChanged goes to the path handler because
		/// ProjectPath depends on IsTemporaryProject.
		/// </summary>
		void RegisterProject(bool register)
		{
			if (CurrentProject == null) return;
			if (register)
			{
				CurrentProject.NameChanged += CurrentProjectOnNameChanged;
				CurrentProject.CommentsChanged += CurrentProjectOnCommentsChanged;
				CurrentProject.PathChanged += CurrentProjectOnPathChanged;
				CurrentProject.IsTemporaryProjectChanged += CurrentProjectOnPathChanged;
			}
			else
			{
				CurrentProject.NameChanged -= CurrentProjectOnNameChanged;
				CurrentProject.CommentsChanged -= CurrentProjectOnCommentsChanged;
				CurrentProject.PathChanged -= CurrentProjectOnPathChanged;
				CurrentProject.IsTemporaryProjectChanged -= CurrentProjectOnPathChanged;
			}
		}

		/// <summary>
		/// Runs before the manager swaps projects, so the handlers are removed from the outgoing
		/// project; otherwise the old project would keep updating this view model.
		/// </summary>
		protected virtual void ProjectManagerOnCurrentProjectChanging(object sender, EventArgs eventArgs)
		{
			RegisterProject(false);
		}

		/// <summary>
		/// Runs after the swap: hooks the new project and refreshes command availability and every
		/// project-bound property.
		/// </summary>
		protected virtual void ProjectManagerOnCurrentProjectChanged(object sender, EventArgs eventArgs)
		{
			RegisterProject(true);
			NewProjectCommand.RaiseCanExecuteChanged();
			SaveProjectCommand.RaiseCanExecuteChanged();
			SaveProjectAsCommand.RaiseCanExecuteChanged();

			// In this method, we are raising property changed for property which do not really changed.
			// We are doing this, because properties like ProjectName are proly _not_ be bound to the
			// current project directly (because this choice of naming would have been very unclever and
			// the databinding also woudln't have work very well (or at least we would require a complex converter).
			// Thus, internal internal funnction like "CurrentProjectOnNameChanged" are updateing the bounded
			// properties manually...

			RaisePropertyChanged(() => CurrentProject);
			RaisePropertyChanged(() => ProjectName);
			RaisePropertyChanged(() => ProjectComments);
			RaisePropertyChanged(() => ProjectPath);
		}

		public string ProjectName
		{
			get { return CurrentProject == null ? "" : CurrentProject.Name; }
			// Routes the edit through UndoManager with a description so it can be undone; the
			// binding refreshes when the project raises NameChanged.
			set { UndoManager.SetProperty(CurrentProject, () => CurrentProject.Name, value, "Change Project Title"); }
		}

		private void CurrentProjectOnNameChanged(object sender, EventArgs eventArgs)
		{
			NewProjectCommand.RaiseCanExecuteChanged();
			RaisePropertyChanged(() => ProjectName);
		}

		public string ProjectComments
		{
			get { return CurrentProject == null ? "" : CurrentProject.Comments; }
			set { UndoManager.SetProperty(CurrentProject, () => CurrentProject.Comments, value, "Change Project Comments"); }
		}

		private void CurrentProjectOnCommentsChanged(object sender, EventArgs eventArgs)
		{
			NewProjectCommand.RaiseCanExecuteChanged();
			RaisePropertyChanged(() => ProjectComments);
		}

		public string ProjectPath
		{
			// Temporary projects report an empty path, so the UI never shows the temporary file
			// location.
			get { return CurrentProject != null && !CurrentProject.IsTemporaryProject ? CurrentProject.Path : string.Empty; }
		}

		private void CurrentProjectOnPathChanged(object sender, EventArgs eventArgs)
		{
			NewProjectCommand.RaiseCanExecuteChanged();
			RaisePropertyChanged(() => ProjectPath);
		}

		/// <summary>
		/// A plain flag, raised and notified only when the value actually changes.
		/// </summary>
		public bool IsBusy
		{
			get
			{
				return _isBusy;
			}
			private set
			{
				if (_isBusy == value) return;
				_isBusy = value;
				OnIsBusyChanged();
			}
		}

		public event EventHandler IsBusyChanged;

		protected virtual void OnIsBusyChanged()
		{
			RaisePropertyChanged(() => IsBusy);
			if (IsBusyChanged != null)
				IsBusyChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Overridden to true to create new projects at a temporary file instead of asking for a
		/// location; such projects are not added to the MRU list.
		/// </summary>
		protected virtual bool NewProjectCommandUsesTemporaryPath
		{
			get { return false; }
		}

		public AsyncCommand NewProjectCommand { get; private set; }
		public AsyncCommand OpenProjectWithDialogCommand { get; private set; }
		public AsyncCommand<string> OpenProjectCommand { get; private set; }
		public AsyncCommand SaveProjectAsCommand { get; private set; }
		public AsyncCommand SaveProjectCommand { get; private set; }
		public AsyncCommand CloseProjectCommand { get; private set; }

		/// <summary>
		/// Passed to the save dialog as the proposed file name; null proposes nothing.
		/// </summary>
		protected virtual string SaveAsProjectSuggestedName
		{
			get { return null; }
		}

		/// <summary>
		/// Returns false when there is no project or the dialog is cancelled (null or empty path),
		/// and true only when the save succeeded.
		/// </summary>
		private async Task<bool> SaveAsProjectAsync()
		{
			if (ProjectManager.CurrentProject == null)
				return false;

			var path = _ioService.SaveFileDialog(SaveAsProjectSuggestedName, _saveFileFilter);
			if (String.IsNullOrEmpty(path))
				return false;

			// Choosing the current file again becomes a plain save. For a temporary project that
			// save re-enters this method, so the dialog is shown again.
			if (PathUtils.AreEqualPaths(path, CurrentProject.Path)) return await SaveProjectAsync();

			FlushFocusedUIElementBinding();
			var result = await ProjectManager.SaveAsCurrentProjectAsync(path);
			if (result)
				MostRecentlyUsedListViewModel.AddToMru(path);
			return result;
		}

		private async Task<bool> SaveProjectAsync()
		{
			IsBusy = true;
			FlushFocusedUIElementBinding();
			try
			{
				// A temporary project has no real destination yet, so saving it turns into Save
				// As.
				if (ProjectManager.CurrentProject.IsTemporaryProject)
				{
					return await SaveAsProjectAsync();
				}
				return await ProjectManager.SaveCurrentProjectAsync();
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Returns true when the caller may go on: nothing is dirty, the user chose No and discards
		/// the changes, or chose Yes and the save succeeded. Cancel or a failed save returns false
		/// and leaves the current project untouched.
		/// </summary>
		private async Task<bool> HandleDirtyProjectAsync()
		{
			if (UndoManager.Instance.IsDirty)
			{
				var answer = _ioService.ShowMessageBoxYesNoCancel("Save changes to project?", "Save Project", MessageBoxImage.Warning);
				if (answer == MessageBoxResult.Cancel)
				{
					return false;
				}
				if (answer == MessageBoxResult.Yes)
				{
					return await SaveProjectAsync();
				}
			}
			return true;
		}

		public ProjectManagerViewModel(
			string applicationName,
			ProjectManager<TProjectModel> projectManager,
			TraceSource logger,
			ErrorManager errorManager,
			IIOService ioService,
			IFocusManagerService fmService,
			MRUManager mru)
		{
			if (projectManager == null) throw new ArgumentNullException("projectManager");
			if (applicationName == null) throw new ArgumentNullException("applicationName");
			if (logger == null) throw new ArgumentNullException("logger");
			if (ioService == null) throw new ArgumentNullException("ioService");
			if (fmService == null) throw new ArgumentNullException("fmService");
			if (errorManager == null) throw new ArgumentNullException("errorManager");
			if (mru == null) throw new ArgumentNullException("mru");

			ApplicationName = applicationName;
			ProjectManager = projectManager;
			_logger = logger;
			_errorManager = errorManager;
			_ioService = ioService;
			_fmService = fmService;

			MostRecentlyUsedListViewModel = new MostRecentlyUsedListViewModel(5, mru);

			// For an application named "App" with read-write extension ".abc" and read extension
			// ".old", this gives "App Project|*.abc"; the open filter becomes "App
			// Project|*.abc;*.old".
			_saveFileFilter = String.Format("{0} Project|*{1}", applicationName, ProjectManager.ReadWriteFileExtension);
			var readFileExtension = String.IsNullOrEmpty(ProjectManager.ReadFileExtension) ? String.Empty : String.Format(";*{0}", projectManager.ReadFileExtension);
			_openFileFilter = String.Format("{0} Project|*{1}{2}", applicationName, ProjectManager.ReadWriteFileExtension, readFileExtension);

			ProjectManager.CurrentProjectChanging += ProjectManagerOnCurrentProjectChanging;
			ProjectManager.CurrentProjectChanged += ProjectManagerOnCurrentProjectChanged;
			ProjectManager.EnsureOriginalDbFileIsUpToDateFailed += ProjectManagerOnEnsureOriginalDbFileIsUpToDateFailed;
			// The save commands' CanExecute reads EnsuringOriginalDbFileIsUpToDate, so they are
			// re-queried whenever it changes.
			ProjectManager.EnsuringOriginalDbFileIsUpToDateChanged += (sender, args)=>
			                                                          	{
			                                                          		SaveProjectCommand.RaiseCanExecuteChanged();
			                                                          		SaveProjectAsCommand.RaiseCanExecuteChanged();
			                                                          	};
			// Hooks a project that may already be current when the view model is created.
			RegisterProject(true);

			NewProjectCommand = new AsyncCommand(CreateNewProjectAsync);
			OpenProjectWithDialogCommand = new AsyncCommand(OpenProjectAsync);
			OpenProjectCommand = new AsyncCommand<string>(OpenProjectAsync, CanOpenProject);

			// Both save commands require a current project and no database update in progress.
			SaveProjectAsCommand = new AsyncCommand(
				SaveAsProjectAsync,
				() => ProjectManager.EnsuringOriginalDbFileIsUpToDate == false && ProjectManager.CurrentProject != null);
			SaveProjectCommand = new AsyncCommand(
				SaveProjectAsync,
				() => ProjectManager.EnsuringOriginalDbFileIsUpToDate == false && ProjectManager.CurrentProject != null);

			CloseProjectCommand = new AsyncCommand(CloseCurrentProjectAsync);
		}

		/// <summary>
		/// Formats the error with the current path, shows it on the UI dispatcher, then runs Save
		/// As. Handled is set to the Save As result, so it is true only if the user picked a new
		/// destination and that save succeeded.
		/// </summary>
		private async void ProjectManagerOnEnsureOriginalDbFileIsUpToDateFailed(object sender, DataStorageWrapper.EnsureOriginalDbFileIsUpToDateFailedEventArgs errorEventArgs)
		{
			var message = String.Format("An error occured while saving the project to {0}. Please pick a destination and try again.\n\nDetails: {1}",
										CurrentProject.Path,
										errorEventArgs.Exception.Message);
            await Application.Current.Dispatcher.Invoke(async () =>
			                                   	{
			                                   		MessageBox.Show(Application.Current.MainWindow, message, "Save Project", MessageBoxButton.OK, MessageBoxImage.Error);
			                                   		var ea = errorEventArgs;
			                                   		ea.Handled = await SaveAsProjectAsync();
			                                   	});
		}

		private void CleanAlertSideBar()
		{
			// Works on a ToList snapshot, because removing items while enumerating the live
			// collection would throw.
			foreach (var v in _errorManager.Alerts.ToList())
			{
				_errorManager.Alerts.Remove(v);
			}
		}
		
		/// <summary>
		/// Dialog variant. Cancelling the dirty prompt or the file dialog keeps the current project
		/// and its alerts; alerts are cleared only once a path is chosen.
		/// </summary>
		private async Task OpenProjectAsync()
		{
			FlushFocusedUIElementBinding();

			bool doOrDont = await HandleDirtyProjectAsync();

			if (!doOrDont)
			{
				return;
			}

			var path = _ioService.OpenFileDialog(null, _openFileFilter);
			if (String.IsNullOrEmpty(path))
				return;

			CleanAlertSideBar();

			await OpenAsync(path);
		}

		private async Task OpenProjectAsync(string path)
		{
			// Path variant behind OpenProjectCommand. Empty or non-existent paths are ignored
			// silently, before the user is asked about unsaved changes.
			if (String.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
				return;

			FlushFocusedUIElementBinding();

			bool doOrDont = await HandleDirtyProjectAsync();

			if (!doOrDont)
			{
				return;
			}

			CleanAlertSideBar();

			await OpenAsync(path);
		}

		/// <summary>
		/// Does the actual load and asks nothing about unsaved changes. A false result means the
		/// file is not a valid project; an exception is logged in full but shown only by its
		/// message. Only successful loads reach the MRU list.
		/// </summary>
		private async Task OpenAsync(string path)
		{
			IsBusy = true;
			try
			{
				if (await ProjectManager.LoadCurrentProjectAsync(path))
				{
					MostRecentlyUsedListViewModel.AddToMru(path);
				}
				else
				{
					_errorManager.Alerts.Add(new AlertElement
					{
						AlertType = AlertType.Error,
						Name = "Failed to load project",
						Description = String.Format("The project file '{0}' does not contain a valid {1} project.\nPlease contact support.", path, ApplicationName)
					});
				}
			}
			catch (Exception ex)
			{
				_logger.TraceEvent(TraceEventType.Error, 0, "Failed to load project file at '{0}'.\n{1}", path, ex);
				_errorManager.Alerts.Add(new AlertElement
				{
					AlertType = AlertType.Error,
					Name = "Failed to load project",
					Description = String.Format("Failed to load project file at '{0}'.\n{1}", path, ex.Message)
				});
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Returns true only when a project was actually created, so overrides can chain extra
		/// setup on the result.
		/// </summary>
		protected virtual async Task<bool> CreateNewProjectAsync()
		{
			FlushFocusedUIElementBinding();

			bool doOrDont = await HandleDirtyProjectAsync();

			if (!doOrDont)
			{
				return false;
			}

			var path = NewProjectCommandUsesTemporaryPath ? TempUtils.GetTempFileName(true) : _ioService.SaveFileDialog(null, _saveFileFilter);

			// An empty path means the dialog was cancelled; the information alert explains why a
			// file is required before measuring.
			if (string.IsNullOrEmpty(path))
			{
				_errorManager.Alerts.Add(new AlertElement
				                         	{
				                         		AlertType = AlertType.Information,
				                         		Name = "No project created",
				                         		Description = "Please choose a file for saving the new project. You can only measure after saving the project, because data is automatically saved as it is being acquired."
				                         	});
				return false;
			}

			try
			{
				await ProjectManager.NewCurrentProjectAsync(path, NewProjectCommandUsesTemporaryPath);

				if (!NewProjectCommandUsesTemporaryPath)
				{
					MostRecentlyUsedListViewModel.AddToMru(path);
				}

				// Old alerts are cleared only after creation succeeded, so a failure leaves
				// earlier alerts visible together with the new one.
				CleanAlertSideBar();
				return true;
			}
			catch (Exception ex)
			{
				_logger.TraceEvent(TraceEventType.Error, 0, "Failed to create project file at '{0}'.\n{1}", path, ex);
				_errorManager.Alerts.Add(new AlertElement
				{
					AlertType = AlertType.Error,
					Name = "Failed to load project",
					Description = String.Format("Failed to create project file at '{0}'.\n{1}", path, ex.Message)
				});
				return false;
			}
		}
		
		/// <summary>
		/// Fire-and-forget startup entry that opens the first acceptable command-line argument. It
		/// goes straight to OpenAsync, with no dirty check and no alert clearing.
		/// </summary>
		public async void OpenProjectFromArgumentsIfPresentAsync()
		{
			var path = GetProjectFileFromArguments();
			if (CanOpenProject(path))
			{
				await OpenAsync(path);
			}
		}

		private string GetProjectFileFromArguments()
		{
			// The first element of GetCommandLineArgs is the executable, so it is skipped.
			var args = Environment.GetCommandLineArgs().Skip(1);
			return args.FirstOrDefault(arg => !string.IsNullOrEmpty(arg) && CanOpenProject(arg));
		}

		public bool CanOpenProject(string path)
		{
			return ProjectManager.CanOpenProject(path);
		}

		/// <summary>
		/// Lets the host await closing; false means the user cancelled at the save prompt.
		/// </summary>
		public Task<bool> Close()
		{	
			return CloseCurrentProjectAsync();
		}

		private async Task<bool> CloseCurrentProjectAsync()
		{
			// Set to true before the close call, so it reports true whenever the user did not
			// cancel; a failure or timeout during the close surfaces as an exception instead. The
			// close is bounded by TimeoutAfter at 90 seconds.
			var result = false;
			IsBusy = true;
			try
			{
				FlushFocusedUIElementBinding();

				bool doOrDont = await HandleDirtyProjectAsync();

				if (doOrDont)
				{
					result = true;
				    await ProjectManager.CloseCurrentProjectAsync().TimeoutAfter(TimeSpan.FromSeconds(90));
				}
			}
			finally
			{
				IsBusy = false;
			}
			return result;
		}

		/// <summary>
		/// Called at the start of the commands, so that an element still being edited gives up
		/// focus before the project is saved, checked for changes or replaced.
		/// </summary>
		private void FlushFocusedUIElementBinding()
		{
			_fmService.ReleaseFocusFromUIElement();
		}
	}
}
