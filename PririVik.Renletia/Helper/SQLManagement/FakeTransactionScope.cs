/*
 * Stands in for TransactionScope wherever an ITransactionScope is required but nothing should
 * reach a database. Every member returns at once without effect.
 */
using System;
using PririVik.Renletia.DataModel;

namespace PririVik.Renletia.Helper.SQLManagement
{
    /// <summary>
    /// No-op implementation: saves and commits do nothing, and RENLETIADataStorage is always null.
    /// </summary>
    public class FakeTransactionScope : ITransactionScope, IDisposable
    {
        #region ITransactionScope implementation

        public RenletiaBase.DataStorage RENLETIADataStorage
        {
            get
            {
                // Callers that read the storage from this scope receive null and must cope with
                // it.
                return null;
            }
        }

        public void Save(RenletiaBase objToBeSaved)
        {
        }

        public void SaveCopy(RenletiaBase objToBeSaved)
        {
        }

        public void CommitTransaction()
        {
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Nothing is held, so disposing does nothing and may be repeated.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
