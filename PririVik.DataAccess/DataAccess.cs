/*
 * Implements IDataAccess by passing each call to the object that does the work: the data storage
 * (directly or through a wrapper's DataStorage), the entity itself, a transaction scope, or the
 * static factories of DataStorageWrapper. Only three methods add logic of their own. SaveCopy
 * reloads what it saved. Delete without a scope runs the deletion in its own transaction.
 * GetBottommostChildActions filters by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;

namespace PririVik.DataAccess
{
    public class DataAccess : IDataAccess
    {
        public IList<T> GetInstances<T>(RenletiaBase.DataStorage dataStorage, string query = "")
            where T : RenletiaBase
        {
            return dataStorage.GetInstances<T>(query);
        }

        public IList<T> GetInstances<T>(IDataStorageWrapper dataStorage, string query = "")
            where T : RenletiaBase
        {
            return dataStorage.DataStorage.GetInstances<T>(query);
        }

        public IList<T> GetChildActions<T>(aBase action) where T : aBase
        {
            return action.GetChildActions<T>();
        }

        public IReadOnlyCollection<T> GetBottommostChildActions<T>(aBase action) where T : aBase
        {
            // Keeps only the child actions of type T and copies them into a new list wrapped
            // read-only, so later additions or removals among the action's children do not show in
            // the result.
            return (action.GetBottommostChildActions()).OfType<T>().ToList().AsReadOnly();
        }

        public void Save(RenletiaBase entity)
        {
			entity.Save();
        }

        public void Save(RenletiaBase entity, ITransactionScope transactionScope)
        {
            transactionScope.Save(entity);
        }

        public void Save(RenletiaBase entity, RenletiaBase.DataStorage dataStorage)
        {
            dataStorage.Save(entity);
        }

        public void Save(RenletiaBase entity, IDataStorageWrapper dataStorage)
        {
            dataStorage.DataStorage.Save(entity);
        }

        public T SaveCopy<T>(T entity, ITransactionScope transactionScope)
            where T : RenletiaBase
        {
            // The copy is saved through the scope and then read back from the scope's storage by
            // the entity's SqlId and runtime type, so the caller gets the loaded instance rather
            // than the one passed in. A load that yields nothing ends in NullReferenceException.
            transactionScope.SaveCopy(entity);

            var entityCopy = transactionScope.RENLETIADataStorage.Load<T>(entity.SqlId, entity.GetType());

            if (entityCopy is not { })
            {
                throw new NullReferenceException();
            }

            return entityCopy;
        }

        public void Delete(RenletiaBase entity)
        {
            // Opens a transaction on the storage the entity came from. The commit is reached only
            // if Delete returns without throwing, and the using block disposes the scope either
            // way. IsWithoutDataStorage tells whether an entity has such a storage.
            using (var transactionScope = entity.OriginDataStorage.BeginTransaction())
            {
                entity.Delete(transactionScope);
            
                transactionScope.CommitTransaction();
            }
        }

        public void Delete(RenletiaBase entity, ITransactionScope transaction)
        {  
            // The storage's Delete takes the concrete TransactionScope, so the cast requires that
            // type. Any other ITransactionScope, such as FakeTransactionScope, makes it throw
            // InvalidCastException.
            transaction.RENLETIADataStorage.Delete(entity, (TransactionScope) transaction);
        }

        public bool IsWithoutDataStorage(RenletiaBase entity)
        {
            return entity.OriginDataStorage is null;
        }

        public ITransactionScope BeginTransaction(IDataStorageWrapper dataStorage)
        {
            return dataStorage.DataStorage.BeginTransaction();
        }

        public ITransactionScope BeginTransaction(RenletiaBase.DataStorage dataStorage)
        {
            return dataStorage.BeginTransaction();
        }

        public IDataStorageWrapper OpenWithLocker(string path)
        {
            return DataStorageWrapper.OpenWithLocker(path);
        }

        public IDataStorageWrapper OpenWithoutLocker(string path)
        {
            return DataStorageWrapper.OpenWithoutLocker(path);
        }

        public IDataStorageWrapper CreateWithLocker(string path)
        {
            return DataStorageWrapper.CreateWithLocker(path);
        }

        public IDataStorageWrapper CreateWithoutLocker(string path)
        {
            return DataStorageWrapper.CreateWithoutLocker(path);
        }
    }
}
