/*
 * Owns the single current project of type TProjectModel and drives its create, open, save, save-as
 * and close cycle. Each operation opens or creates a locked data storage through IDataAccess,
 * forwards that storage's up-to-date events, and has the subclass build the model through
 * CreateProject or LoadProject. The previous project is finished before it is replaced. The shared
 * UndoManager is cleared whenever the project changes and marked clean after a successful save.
 * Opening a path that the current project already uses first swaps in a temporary project.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PririVik.DataAccess;
using static PririVik.DataAccess.DataStorageWrapper;
using PririVik.Renletia.DataModel;
using BrinoZo;
using BrinoZo.IO;
using BrinoZo.UndoRedo;

namespace ApplicationFramework.Models
{
    public abstract class ProjectManager<TProjectModel> where TProjectModel : ProjectModelBase
    {
        private readonly UndoManager _undoManager;
        private readonly IDataAccess _dataAccess;
        /// <summary>
        /// Replaced only through the CurrentProject setter, so the changing and changed events
        /// always bracket a swap.
        /// </summary>
        private TProjectModel _currentProject;
        /// <summary>
        /// Mirrors the EnsuringOriginalDbFileIsUpToDate flag of the storages wired up below.
        /// </summary>
        private bool _ensuringOriginalDbFileIsUpToDate;

        public abstract string ReadWriteFileExtension { get; }

        public event EventHandler<EnsureOriginalDbFileIsUpToDateFailedEventArgs> EnsureOriginalDbFileIsUpToDateFailed;

        /// <summary>
        /// Null means only ReadWriteFileExtension is accepted. Subclasses override it to also allow
        /// opening a read-only format.
        /// </summary>
        public virtual string ReadFileExtension
        {
            get { return null; }
        }

        public event EventHandler CurrentProjectChanging;
        public event EventHandler CurrentProjectChanged;

        public TProjectModel CurrentProject
        {
            get { return _currentProject; }
            private set
            {
                if (_currentProject != value)
                {
                    // Changing fires while the old project is still current. Changed fires after
                    // the new one is in place. Neither fires when the same instance is assigned
                    // again.
                    OnCurrentProjectChanging();
                    _currentProject = value;
                    OnCurrentProjectChanged();
                }
            }
        }

        protected virtual void OnCurrentProjectChanging()
        {
            EventHandler handler = CurrentProjectChanging;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected virtual void OnCurrentProjectChanged()
        {
            EventHandler handler = CurrentProjectChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool EnsuringOriginalDbFileIsUpToDate
        {
            get { return _ensuringOriginalDbFileIsUpToDate; }
            private set
            {
                if (_ensuringOriginalDbFileIsUpToDate != value)
                {
                    _ensuringOriginalDbFileIsUpToDate = value;
                    OnEnsuringOriginalDbFileIsUpToDateChanged();
                }
            }
        }
        public event EventHandler EnsuringOriginalDbFileIsUpToDateChanged;
        protected virtual void OnEnsuringOriginalDbFileIsUpToDateChanged()
        {
            EventHandler handler = EnsuringOriginalDbFileIsUpToDateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs once for each closed generic type and changes the process-wide current directory to
        /// the temp path.
        /// </summary>
        static ProjectManager()
        {
            Directory.SetCurrentDirectory(TempUtils.GetTempPath());
        }

        protected ProjectManager(IDataAccess dataAccess, UndoManager undoManager)
        {
            if (dataAccess == null)
            {
                throw new ArgumentNullException("dataAccess");
            }
            if (undoManager == null)
            {
                throw new ArgumentNullException("undoManager");
            }
            _dataAccess = dataAccess;
            _undoManager = undoManager;
        }

        protected IDataAccess DataAccess
        {
            get
            {
                return _dataAccess;
            }
        }

        public async Task NewCurrentProjectAsync(string filePath, bool isTemporaryPath = false)
        {
            // Done first so the existing project, which holds this path, is replaced by a
            // temporary one before the path is locked again.
            await NewTemporaryCurrentProjectIfAlreadyOpenAsync(filePath);

            var dataStorage = _dataAccess.CreateWithLocker(filePath);

            // A null storage ends the call silently, and the current project stays open.
            if (dataStorage == null)
            {
                return;
            }

            // These lambdas forward the storage's failure and progress state through this
            // manager's own events and property.
            dataStorage.EnsureOriginalDbFileIsUpToDateFailed += (sender, args) => OnEnsureOriginalDbFileIsUpToDateFailed(args.Exception);
            dataStorage.EnsuringOriginalDbFileIsUpToDateChanged += (sender, args) => EnsuringOriginalDbFileIsUpToDate = dataStorage.EnsuringOriginalDbFileIsUpToDate;

            var projectModel = CreateProject(dataStorage, isTemporaryPath);

            if (CurrentProject != null)
            {
                // The old project is finished only after the new model was built, so a failing
                // CreateProject leaves the old project intact.
                await CurrentProject.FinishAsync();
            }
            _undoManager.ClearAllCommands();
            CurrentProject = projectModel;

            // A temporary project is never saved here. A real path gets its initial save right
            // away.
            if (!isTemporaryPath)
            {
                await projectModel.SaveAsync().ConfigureAwait(false);
            }
        }

        public bool CanOpenProject(string path)
        {
            // Path.GetExtension keeps the dot and the comparison ignores case. For example,
            // "C:\data\run.ABC" matches an extension of ".abc" and is then accepted only if the
            // file exists. A path with no extension is always refused.
            var fileExtension = Path.GetExtension(path);
            if (!String.IsNullOrEmpty(fileExtension))
            {
                if (fileExtension.Equals(ReadWriteFileExtension, StringComparison.InvariantCultureIgnoreCase)
                    || (ReadFileExtension != null && fileExtension.Equals(ReadFileExtension, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return File.Exists(path);
                }
            }
            return false;
        }

        public async Task<bool> LoadCurrentProjectAsync(string filePath)
        {
            if (!CanOpenProject(filePath))
            {
                return false;
            }

            await NewTemporaryCurrentProjectIfAlreadyOpenAsync(filePath);

            var dataStorage = _dataAccess.OpenWithLocker(filePath);

            if (dataStorage == null)
            {
                return false;
            }

            // The undo history is cleared before loading, so it is empty even when the load below
            // fails.
            _undoManager.ClearAllCommands();

            dataStorage.EnsureOriginalDbFileIsUpToDateFailed += (sender, args) => OnEnsureOriginalDbFileIsUpToDateFailed(args.Exception);
            dataStorage.EnsuringOriginalDbFileIsUpToDateChanged += (sender, args) => EnsuringOriginalDbFileIsUpToDate = dataStorage.EnsuringOriginalDbFileIsUpToDate;

            var projectModel = await LoadProject(dataStorage);
            // A null model means the storage did not hold exactly one Project. The current project
            // then stays unchanged.
            var success = projectModel != null;

            if (success)
            {
                if (CurrentProject != null)
                {
                    await CurrentProject.FinishAsync();
                }
                CurrentProject = projectModel;
            }
            return success;
        }

        public async Task<bool> SaveCurrentProjectAsync()
        {
            // CurrentProject must not be null here. Undo history is marked clean only when the
            // save and the file update both succeed.
            var result = await CurrentProject.SaveAsync();
            if (result)
            {
                _undoManager.SetClean();
            }
            return result;
        }

        public async Task<bool> SaveAsCurrentProjectAsync(string filePath)
        {
            // The target file is locked before saving into it. When it cannot be created or
            // locked, the result is false and nothing changes.
            var newDataStorage = _dataAccess.CreateWithLocker(filePath);
            if (newDataStorage == null)
            {
                return false;
            }

            newDataStorage.EnsureOriginalDbFileIsUpToDateFailed += (sender, args) => OnEnsureOriginalDbFileIsUpToDateFailed(args.Exception);
            newDataStorage.EnsuringOriginalDbFileIsUpToDateChanged += (sender, args) => EnsuringOriginalDbFileIsUpToDate = newDataStorage.EnsuringOriginalDbFileIsUpToDate;
            // On success the project adopts the new storage and path, as done in
            // ProjectModelBase.SaveAsAsync.
            var result = await CurrentProject.SaveAsAsync(newDataStorage);
            if (result)
            {
                _undoManager.SetClean();
            }
            return result;
        }

        public async Task CloseCurrentProjectAsync()
        {
            if (CurrentProject != null)
            {
                await CurrentProject.FinishAsync();

                CurrentProject = null;
            }
            // The undo history is cleared even when no project was open.
            _undoManager.ClearAllCommands();
        }

        protected async Task NewTemporaryCurrentProjectAsync()
        {
            // Passes a fresh temp file name with isTemporaryPath true, so the new project is
            // neither saved nor given a path.
            await NewCurrentProjectAsync(TempUtils.GetTempFileName(true), true);
        }

        protected virtual void OnEnsureOriginalDbFileIsUpToDateFailed(IOException e)
        {
            EventHandler<EnsureOriginalDbFileIsUpToDateFailedEventArgs> handler = EnsureOriginalDbFileIsUpToDateFailed;
            if (handler != null) handler(this, new EnsureOriginalDbFileIsUpToDateFailedEventArgs(e));
        }

        protected abstract TProjectModel CreateProject(IDataStorageWrapper dataStorageWrapper, bool isTemporaryProject);
        protected abstract Task<TProjectModel> LoadProject(IDataStorageWrapper dataStorageWrapper, Project projectEntity);

        private async Task NewTemporaryCurrentProjectIfAlreadyOpenAsync(string filePath)
        {
            if (CurrentProject != null && PathUtils.AreEqualPaths(CurrentProject.Path, filePath))
            {
                await NewTemporaryCurrentProjectAsync();
            }
        }

        /// <summary>
        /// Accepts a storage holding exactly one Project. Both zero and several yield null, which
        /// callers treat as a failed open.
        /// </summary>
        private async Task<TProjectModel> LoadProject(IDataStorageWrapper dataStorage)
        {
            var projects = _dataAccess.GetInstances<Project>(dataStorage, "");

            if (!projects.Any())
            {
                return null;
            }
            if (projects.Count > 1)
            {
                return null;
            }

            return await LoadProject(dataStorage, projects[0]);
        }
    }
}
