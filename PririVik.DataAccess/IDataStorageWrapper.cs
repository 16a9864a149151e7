/*
 * Wraps an open data storage, reports the path the caller named, and can write a working copy back
 * to that file. Raises events while syncing and when syncing fails, and is finished asynchronously
 * through IAsyncFinishable.
 */
using System;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using BrinoZo;

namespace PririVik.DataAccess
{
    public interface IDataStorageWrapper : IAsyncFinishable
    {
        RenletiaBase.DataStorage DataStorage { get; }

        string PathToDbFile { get; }

        Task<bool> EnsureOriginalDbFileIsUpToDateAsync();

        event EventHandler<DataStorageWrapper.EnsureOriginalDbFileIsUpToDateFailedEventArgs> EnsureOriginalDbFileIsUpToDateFailed;

        bool EnsuringOriginalDbFileIsUpToDate { get; }

        event EventHandler EnsuringOriginalDbFileIsUpToDateChanged;
    }
}
