/*
 * Contract for loading, saving, copying and deleting model entities and for opening or creating
 * database files. Each storage operation is offered both for a raw RenletiaBase.DataStorage and
 * for an IDataStorageWrapper. DataAccess passes each call to the real storage; FakeDataAccess does
 * nothing and returns empty results.
 */
using System.Collections.Generic;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;

namespace PririVik.DataAccess
{
    public interface IDataAccess
    {
        IList<T> GetInstances<T>(RenletiaBase.DataStorage dataStorage, string query = "") where T : RenletiaBase;
        IList<T> GetInstances<T>(IDataStorageWrapper dataStorage, string query = "") where T : RenletiaBase;
        IList<T> GetChildActions<T>(aBase action) where T : aBase;
        IReadOnlyCollection<T> GetBottommostChildActions<T>(aBase action) where T : aBase;
        void Save(RenletiaBase entity);
        void Save(RenletiaBase entity, ITransactionScope transactionScope);
        void Save(RenletiaBase entity, IDataStorageWrapper dataStorage);
        void Save(RenletiaBase entity, RenletiaBase.DataStorage dataStorage);
        /// <summary>
        /// DataAccess returns the instance reloaded from storage, while FakeDataAccess returns its
        /// argument.
        /// </summary>
        T SaveCopy<T>(T entity, ITransactionScope transactionScope) where T : RenletiaBase;
        void Delete(RenletiaBase entity);
        void Delete(RenletiaBase entity, ITransactionScope transaction);
        bool IsWithoutDataStorage(RenletiaBase entity);
        ITransactionScope BeginTransaction(IDataStorageWrapper dataStorage);
        ITransactionScope BeginTransaction(RenletiaBase.DataStorage dataStorage);
        /// <summary>
        /// DataAccess returns null here when the file is missing or the storage cannot be opened or
        /// created.
        /// </summary>
        IDataStorageWrapper OpenWithLocker(string path);
        IDataStorageWrapper OpenWithoutLocker(string path);
        IDataStorageWrapper CreateWithLocker(string path);
        IDataStorageWrapper CreateWithoutLocker(string path);
    }
}
