/*
 * Implements IDataAccess without touching any storage. Queries return new empty collections, saves
 * and deletes do nothing, SaveCopy hands back the instance it was given, and IsWithoutDataStorage
 * always reports false. Transactions and wrappers are new FakeTransactionScope and
 * FakeDataStorageWrapper objects whatever the argument, null included.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;

namespace PririVik.DataAccess
{
    public class FakeDataAccess : IDataAccess
    {
        /// <summary>
        /// Unlike DataAccess, these overloads declare no default for query. C# takes defaults from
        /// the type a call is made through, so the empty-string default applies here only when
        /// calling via IDataAccess.
        /// </summary>
        public IList<T> GetInstances<T>(RenletiaBase.DataStorage storage, string query) where T : RenletiaBase
        {
            return new List<T>();
        }

        public IList<T> GetInstances<T>(IDataStorageWrapper dataStorage, string query) where T : RenletiaBase
        {
            return new List<T>();
        }

        public IList<T> GetChildActions<T>(aBase action) where T : aBase
        {
            return new List<T>();
        }

        /// <summary>
        /// Collection&lt;T&gt; implements IReadOnlyCollection&lt;T&gt;, and each call returns a new
        /// empty one, so no state is shared between calls.
        /// </summary>
        public IReadOnlyCollection<T> GetBottommostChildActions<T>(aBase action) where T : aBase
        {
            return new Collection<T>();
        }

        public void Save(RenletiaBase entity)
        {
        }

        public void Save(RenletiaBase entity, ITransactionScope transactionScope)
        {
        }

        public void Save(RenletiaBase entity, IDataStorageWrapper dataStorage)
        {
        }

        public void Save(RenletiaBase entity, RenletiaBase.DataStorage dataStorage)
        {
        }

        /// <summary>
        /// Returns the argument itself, so callers get the same reference instead of a distinct
        /// reloaded object as DataAccess gives.
        /// </summary>
        public T SaveCopy<T>(T entity, ITransactionScope transactionScope) where T : RenletiaBase
        {
            return entity;
        }

        public void Delete(RenletiaBase entity)
        {
        }

        public void Delete(RenletiaBase entity, ITransactionScope transaction)
        {
        }

        public bool IsWithoutDataStorage(RenletiaBase entity)
        {
            return false;
        }

        public ITransactionScope BeginTransaction(IDataStorageWrapper dataStorage)
        {
            return new FakeTransactionScope();
        }

        public ITransactionScope BeginTransaction(RenletiaBase.DataStorage dataStorage)
        {
            return new FakeTransactionScope();
        }

        public IDataStorageWrapper OpenWithLocker(string path)
        {
            return new FakeDataStorageWrapper();
        }

        public IDataStorageWrapper OpenWithoutLocker(string path)
        {
            return new FakeDataStorageWrapper();
        }

        public IDataStorageWrapper CreateWithLocker(string path)
        {
            return new FakeDataStorageWrapper();
        }

        public IDataStorageWrapper CreateWithoutLocker(string path)
        {
            return new FakeDataStorageWrapper();
        }
    }
}
