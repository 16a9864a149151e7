/*
 * Base model of an open project: it keeps the data access, the locked storage and the Project
 * entity, plus name, comments, path and temporary-state properties that raise change events.
 * Saving runs the subclass's SaveAs inside a committed transaction and then asks the storage to
 * bring its original database file up to date. Save-as writes into a new storage and, only on
 * success, switches the model over to it. Finishing the model finishes its storage.
 */
using System;
using System.Threading.Tasks;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;
using BrinoZo;

namespace ApplicationFramework.Models
{
    public interface IProjectInformation
    {
        string Name { get; set; }
        event EventHandler NameChanged;

        string Comments { get; set; }
        event EventHandler CommentsChanged;

        string Path { get; }
        event EventHandler PathChanged;
    }

    public abstract class ProjectModelBase : AsyncFinishable, IProjectInformation
    {
        private readonly IDataAccess _dataAccess;

        protected IDataAccess DataAccess
        {
            get
            {
                return _dataAccess;
            }
        }

        /// <summary>
        /// Replaced by SaveAsAsync with the entity written into the new storage.
        /// </summary>
        protected Project Entity { get; private set; }
        protected IDataStorageWrapper DataStorage { get; private set; }

        private bool _isTemporaryProject;

        protected ProjectModelBase(IDataAccess dataAccess, IDataStorageWrapper dataStorage, Project entity, bool isTemporaryProject)
        {
            if (dataAccess == null)
            {
                throw new ArgumentNullException("dataAccess");
            }
            if (dataStorage == null)
            {
                throw new ArgumentNullException("dataStorage");
            }
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            _dataAccess = dataAccess;
            DataStorage = dataStorage;
            Entity = entity;
            IsTemporaryProject = isTemporaryProject;
            // A temporary project keeps an empty Path, which is what ProjectManager compares
            // against when checking whether a path is already open.
            if (!IsTemporaryProject)
            {
                Path = dataStorage.PathToDbFile;
            }
        }

        private string _name = String.Empty;
        public string Name
        {
            get { return _name; }
            set
            {
                // Each property below raises its event only when the value really changes.
                if (_name != value)
                {
                    _name = value;
                    OnNameChanged();
                }
            }
        }
        public event EventHandler NameChanged;
        protected virtual void OnNameChanged()
        {
            EventHandler handler = NameChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private string _comments = String.Empty;
        public string Comments
        {
            get { return _comments; }
            set
            {
                if (_comments != value)
                {
                    _comments = value;
                    OnCommentsChanged();
                }
            }
        }
        public event EventHandler CommentsChanged;
        protected virtual void OnCommentsChanged()
        {
            EventHandler handler = CommentsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private string _path = String.Empty;
        public string Path
        {
            get
            {
                return _path;
            }
            // Private, so Path changes only through construction and a successful SaveAsAsync.
            private set
            {
                if (_path != value)
                {
                    _path = value;
                    OnPathChanged();
                }
            }
        }
        public event EventHandler PathChanged;
        protected virtual void OnPathChanged()
        {
            EventHandler handler = PathChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsTemporaryProjectChanged;

        public bool IsTemporaryProject
        {
            get
            {
                return _isTemporaryProject;
            }
            protected set
            {
                if (_isTemporaryProject != value)
                {
                    _isTemporaryProject = value;
                    OnIsTemporaryProjectChanged();
                }
            }
        }

        protected virtual void OnIsTemporaryProjectChanged()
        {
            EventHandler handler = IsTemporaryProjectChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public async Task<bool> SaveAsync()
        {
            // The subclass writes into the current storage, and the transaction is committed only
            // if SaveAs returns without throwing.
            using (var transaction = _dataAccess.BeginTransaction(DataStorage))
            {
                SaveAs(transaction, DataStorage);
                transaction.CommitTransaction();
            }
            // The result reports whether the original database file was brought up to date, not
            // just the commit.
            return await DataStorage.EnsureOriginalDbFileIsUpToDateAsync().ConfigureAwait(false);
        }

        public async Task<bool> SaveAsAsync(IDataStorageWrapper newDataStorage)
        {
            Project newEntity;
            using (var transaction = _dataAccess.BeginTransaction(newDataStorage))
            {
                newEntity = SaveAs(transaction, newDataStorage);
                transaction.CommitTransaction();
            }
            // On failure the model keeps its old entity, storage and path.
            var result = await newDataStorage.EnsureOriginalDbFileIsUpToDateAsync();
            if (result)
            {
                // The old storage is finished before the swap, releasing it once the new one holds
                // the data.
                await DataStorage.FinishAsync();
                Entity = newEntity;
                DataStorage = newDataStorage;
                Path = newDataStorage.PathToDbFile;
                // After a successful save-as the project is no longer temporary, so later saves go
                // to the new file.
                IsTemporaryProject = false;
            }
            return result;
        }

        protected override async Task FinishingAsync()
        {
            // Finishing the project finishes its current storage, which ProjectManager relies on
            // before replacing the project.
            await DataStorage.FinishAsync();
        }

        /// <summary>
        /// Implementations write the project into the given storage within the transaction and
        /// return the Project entity stored there.
        /// </summary>
        protected abstract Project SaveAs(ITransactionScope transaction, IDataStorageWrapper newDataStorage); 
    }
}
