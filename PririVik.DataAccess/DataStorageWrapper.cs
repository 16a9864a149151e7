/*
 * Pairs an open data storage with the database file path it represents, optionally working on a
 * private temporary copy. With a locker, FileLocker holds the original file open while letting
 * other processes only read it, and copies it to a GUID-named temp file that the storage opens.
 * EnsureOriginalDbFileIsUpToDateAsync later writes the storage back over the original. Without a
 * locker the storage opens the path itself, and syncing does nothing and reports success. One
 * AsyncLock serializes syncing and FinishingAsync, so the storage and locker are not disposed
 * while a copy-back runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using BrinoZo;
using BrinoZo.Async;
using BrinoZo.IO;

namespace PririVik.DataAccess
{
    public class DataStorageWrapper : AsyncFinishable, IDataStorageWrapper
    {
        private readonly FileLocker _locker;

        private bool _ensuringOriginalDbFileIsUpToDate;

        private readonly AsyncLock _lock = new AsyncLock();

        private DataStorageWrapper(FileLocker locker, RenletiaBase.DataStorage dataStorage)
        {
            if (dataStorage is null)
            {
                throw new ArgumentNullException(nameof(dataStorage));
            }

            _locker = locker;

            // PathToDbFile reports the file the caller named: the storage's own path when
            // unlocked, or the original rather than the temp working copy when locked. The
            // locker's failure callback is wired here, so IOExceptions during syncing reach this
            // wrapper's event.
            if (_locker is null)
            {
                PathToDbFile = dataStorage.PathToDbFile;
            }
            else
            {
                _locker.OnEnsureOriginalDbFileIsUpToDateFailed = OnEnsureOriginalDbFileIsUpToDateFailed;
                PathToDbFile = _locker.OriginalPath;
            }

            DataStorage = dataStorage;
        }

        /// <summary>
        /// Returns null rather than throwing when the file is missing or the storage cannot open
        /// the working copy. Errors while opening or copying the file propagate from FileLocker.
        /// </summary>
        public static IDataStorageWrapper OpenWithLocker(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var locker = new FileLocker(path, FileMode.Open);

            var dataStorage = RenletiaBase.DataStorage.Open(locker.WorkingPath);

            if (dataStorage is null)
            {
                return null;
            }

            return new DataStorageWrapper(locker, dataStorage);
        }

        public static IDataStorageWrapper OpenWithoutLocker(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }


            var dataStorage = RenletiaBase.DataStorage.Open(path);

            if (dataStorage is null)
            {
                return null;
            }

            return new DataStorageWrapper(null, dataStorage);
        }

        /// <summary>
        /// There is no existence check because FileLocker opens the path with FileMode.Create,
        /// which creates the file or empties an existing one.
        /// </summary>
        public static IDataStorageWrapper CreateWithLocker(string path)
        {
            var locker = new FileLocker(path, FileMode.Create);

            var dataStorage = RenletiaBase.DataStorage.Create(locker.WorkingPath);

            if (dataStorage is null)
            {
                return null;
            }

            return new DataStorageWrapper(locker, dataStorage);
        }

        public static IDataStorageWrapper CreateWithoutLocker(string path)
        {
            var dataStorage = RenletiaBase.DataStorage.Create(path);

            if (dataStorage is null)
            {
                return null;
            }

            return new DataStorageWrapper(null, dataStorage);
        }

        public RenletiaBase.DataStorage DataStorage { get; private set; }

        public string PathToDbFile { get; private set; }

        /// <summary>
        /// Returns true at once when there is no locker, leaving the flag untouched. Otherwise the
        /// flag is true only while the locker's call runs, and is reset even if that call throws.
        /// The result is the locker's: true when no copy was needed or it succeeded, or the failure
        /// handler's verdict after an IOException.
        /// </summary>
        public async Task<bool> EnsureOriginalDbFileIsUpToDateAsync()
        {
            using (await _lock.LockAsync())
            {
                if (_locker is not null)
                {
                    try
                    {
                        EnsuringOriginalDbFileIsUpToDate = true;
                        return await _locker.EnsureOriginalDbFileIsUpToDateAsync(DataStorage);
                    }
                    finally
                    {
                        EnsuringOriginalDbFileIsUpToDate = false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Disposes the storage before the locker, whose disposal closes the original file handle
        /// and deletes the working copy.
        /// </summary>
        protected override async Task FinishingAsync()
        {
            using (await _lock.LockAsync())
            {
                DataStorage.Dispose();
                _locker?.Dispose();
            }
        }

        public bool EnsuringOriginalDbFileIsUpToDate
        {
            get => _ensuringOriginalDbFileIsUpToDate;

            private set
            {
                // The event is raised only on real changes, so each locked sync produces one true
                // and one false notification.
                if (_ensuringOriginalDbFileIsUpToDate == value)
                {
                    return;
                }

                _ensuringOriginalDbFileIsUpToDate = value;
                OnEnsuringOriginalDbFileIsUpToDateChanged();
            }
        }

        public event EventHandler EnsuringOriginalDbFileIsUpToDateChanged;

        protected virtual void OnEnsuringOriginalDbFileIsUpToDateChanged()
        {
            EnsuringOriginalDbFileIsUpToDateChanged?.Invoke(this, EventArgs.Empty);
        }

        public class EnsureOriginalDbFileIsUpToDateFailedEventArgs
        {
            public EnsureOriginalDbFileIsUpToDateFailedEventArgs(IOException exception)
            {
                Exception = exception;
            }

            public IOException Exception { get; private set; }

            /// <summary>
            /// Starts false, so a handler must set it to true for the failed sync to be reported as
            /// success.
            /// </summary>
            public bool Handled { get; set; }
        }

        public event EventHandler<EnsureOriginalDbFileIsUpToDateFailedEventArgs> EnsureOriginalDbFileIsUpToDateFailed;

        private bool OnEnsureOriginalDbFileIsUpToDateFailed(IOException e)
        {
            // With no subscriber the failure counts as handled and the sync reports true. With
            // subscribers, the result is the value Handled holds after all of them have run on the
            // shared args.
            if (EnsureOriginalDbFileIsUpToDateFailed is not { } handler)
            {
                return true;
            }

            var eventArgs = new EnsureOriginalDbFileIsUpToDateFailedEventArgs(e);
            handler.Invoke(this, eventArgs);
            return eventArgs.Handled;
        }

        private class FileLocker : Disposable
        {
            /// <summary>
            /// Resolved from DataAccessModule's static container, so DataAccessModule.Initialize
            /// must have run before any locker is created.
            /// </summary>
            private readonly TraceSource _logger = DataAccessModule.Resolve<TraceSource>();

            private FileStream _originalFile;

            public FileLocker(string path, FileMode fileMode)
            {
                if (path is null)
                {
                    throw new ArgumentNullException(nameof(path));
                }

                OriginalPath = path;

                // OriginalPath keeps the path as given; the rebuilt path only supplies the
                // extension for the working file. That file gets a new GUID name in the temp
                // directory, so data.db gives <guid>.db.
                if (!Path.IsPathRooted(path))
                {
                    path = Environment.CurrentDirectory + Path.PathSeparator + path;
                }

                WorkingPath = Path.Combine(TempUtils.GetTempPath(), Guid.NewGuid() + Path.GetExtension(path));

                // The original stays open with FileShare.Read for the locker's lifetime. If
                // opening fails, Dispose runs before rethrowing: no handle is open yet, so it only
                // tries to delete the not-yet-created working file.
                try
                {
                    _originalFile = File.Open(OriginalPath, fileMode, FileAccess.ReadWrite, FileShare.Read);
                }
                catch (Exception)
                {
                    Dispose();
                    throw;
                }

                // Copies from the start of the freshly opened original. With FileMode.Create the
                // original is empty, so the working copy is too.
                using (var workingFile = File.Open(WorkingPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    _originalFile.CopyTo(workingFile);
                }
            }

            public Func<IOException, bool> OnEnsureOriginalDbFileIsUpToDateFailed { get; set; }

            public string WorkingPath { get; private set; }

            public string OriginalPath { get; private set; }

            public async Task<bool> EnsureOriginalDbFileIsUpToDateAsync(RenletiaBase.DataStorage dataStorage)
            {
                try
                {
                    var workingFileInfo = new FileInfo(OriginalPath);

                    // Compares last-write times in UTC; the copy-back is skipped only when the
                    // original is at least as recent as the working file.
                    if (workingFileInfo.LastWriteTimeUtc >= new FileInfo(WorkingPath).LastWriteTimeUtc)
                    {
                        return true;
                    }

                    // Runs on the thread pool, in this order. The storage is copied to a fresh
                    // temp file, which is moved beside the original under a NEW name. Only then is
                    // the handle closed and the original moved aside under an OLD name. The NEW
                    // file is then moved into place and reopened with the same sharing, and the
                    // OLD file deleted.
                    await Task.Run(async () =>
                    {
                        var newOriginalDbFile = TempUtils.GetTempFileName(true);
                        dataStorage.CopyDbFileTo(newOriginalDbFile);

                        string renamedNewOriginalDbFile = await MoveFileToTemporaryNameAndWaitForCompletion(newOriginalDbFile, OriginalPath, "NEW").ConfigureAwait(false);

                        _originalFile.Close();

                        string renamedOldOriginalDbFile = await MoveFileToTemporaryNameAndWaitForCompletion(OriginalPath, OriginalPath, "OLD").ConfigureAwait(false);

                        await SafeFileMoveOperation.MoveFileAndWaitForCompletion(renamedNewOriginalDbFile, OriginalPath).ConfigureAwait(false);

                        _originalFile = File.Open(OriginalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

                        File.Delete(renamedOldOriginalDbFile);
                    }).ConfigureAwait(false);
                }
                catch (IOException e)
                {
                    // Only IOException is caught: it is logged as a warning and the callback
                    // decides the result. Other exceptions reach the caller.
                    _logger.TraceEvent(TraceEventType.Warning, 0, "FileLocker.EnsureOriginalDbFileIsUpToDate({0}): {1}", OriginalPath, e);
                    return OnEnsureOriginalDbFileIsUpToDateFailed(e);
                }

                return true;
            }

            /// <summary>
            /// Does the same cleanup whatever disposing is. An IOException while deleting the
            /// working copy is swallowed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                _originalFile?.Close();

                try
                {
                    File.Delete(WorkingPath);
                }
                catch (IOException) { }
            }

            private async Task<string> MoveFileToTemporaryNameAndWaitForCompletion(string sourceFileName, string destFileNameTemplate, string suffix)
            {
                var renamedFileGuidRemoveLength = 4;

                // destFileNameTemplate can be of length MAX_PATH = 260 and needs "NEW" or "OLD" and a GUID appended. However MAX_PATH excludes a null terminating character.
                var destFileNameDirectory = Path.GetDirectoryName(destFileNameTemplate);
                var destFileNameWithoutExtension = Path.GetFileNameWithoutExtension(destFileNameTemplate);
                var destFileNameExtension = Path.GetExtension(destFileNameTemplate);
                var destFileNameGuidSeparator = string.Empty;

                // Counts how far the template plus suffix plus 4 exceeds 259 characters. A
                // 258-character template with suffix NEW gives 258 + 3 + 4 - 259 = 6, so 6
                // characters are cut from the end of the name without extension. If the excess is
                // longer than that name, the name is dropped. The first candidate then becomes
                // _.NEW in the same directory, and retries use 35 GUID characters instead of 32.
                var renamedFileCharactersToRemove = destFileNameTemplate.Length + suffix.Length + renamedFileGuidRemoveLength - 259;

                if (renamedFileCharactersToRemove > 0)
                {
                    if (renamedFileCharactersToRemove > destFileNameWithoutExtension.Length)
                    {
                        destFileNameExtension = $".{suffix}";
                        suffix = string.Empty;
                        renamedFileGuidRemoveLength = 1;
                        destFileNameWithoutExtension = string.Empty;
                        destFileNameGuidSeparator = "_";
                    }
                    else
                    {
                        destFileNameWithoutExtension = destFileNameWithoutExtension.Substring(0, destFileNameWithoutExtension.Length - renamedFileCharactersToRemove);
                    }
                }

                string destFileName;
                // The first try uses the initial separator (empty, or _ in the shortened case),
                // and each retry puts a new GUID tail there. So dir\data.db with NEW tries
                // dir\dataNEW.db, then dir\data<32 GUID characters>NEW.db, until the path does not
                // exist.
                do
                {
                    destFileName = Path.Combine(destFileNameDirectory, destFileNameWithoutExtension + destFileNameGuidSeparator + suffix + destFileNameExtension);
                    destFileNameGuidSeparator = Guid.NewGuid().ToString().Substring(renamedFileGuidRemoveLength);
                } while (File.Exists(destFileName));

                await SafeFileMoveOperation.MoveFileAndWaitForCompletion(sourceFileName, destFileName).ConfigureAwait(false);

                return destFileName;
            }
        }
    }
}
