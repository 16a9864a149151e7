/*
 * IDataStorageWrapper with no storage behind it. DataStorage is never set and stays null, syncing
 * succeeds at once, and the syncing flag is always false. Neither event is raised by the code
 * here. It does not derive from AsyncFinishable, so it implements FinishAsync itself, which only
 * yields.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using BrinoZo;
using BrinoZo.IO;

namespace PririVik.DataAccess
{
    public class FakeDataStorageWrapper : IDataStorageWrapper
    {
        public RenletiaBase.DataStorage DataStorage { get; private set; }

        /// <summary>
        /// Calls TempUtils.GetTempFileName(true) on every read, so two reads need not return the
        /// same path.
        /// </summary>
        public string PathToDbFile => TempUtils.GetTempFileName(true);

        public Task<bool> EnsureOriginalDbFileIsUpToDateAsync()
        {
            return Task.FromResult(true);
        }

        public event EventHandler<DataStorageWrapper.EnsureOriginalDbFileIsUpToDateFailedEventArgs> EnsureOriginalDbFileIsUpToDateFailed;

        protected virtual void OnEnsureOriginalDbFileIsUpToDateFailed(IOException e)
        {
            EnsureOriginalDbFileIsUpToDateFailed?.Invoke(this, new DataStorageWrapper.EnsureOriginalDbFileIsUpToDateFailedEventArgs(e));
        }

        public bool EnsuringOriginalDbFileIsUpToDate => false;

        public event EventHandler EnsuringOriginalDbFileIsUpToDateChanged;

        protected virtual void OnEnsuringOriginalDbFileIsUpToDateChanged()
        {
            EnsuringOriginalDbFileIsUpToDateChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task FinishAsync()
        {
            await Task.Yield();
        }
    }
}
