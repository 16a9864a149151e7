using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.Migration;

namespace PririVik.Renletia.Helper.SQLManagement
{
    /// <summary>
    /// Helper class for handing database transactions. It handles opening the connection and starting and comitting
    /// the transaction, on dispose it will also close the connection.
    /// It checks in the MigrationManager if a Database Migration is neccesary and does this transaction as own transaction before
    /// beginning then the actual transaction.
    /// 
    /// </summary>
    public class TransactionScope : ITransactionScope, IDisposable
    {
        #region Set up and closing

        private readonly DataModel.RenletiaBase.DataStorage _renletiaDataStorage;
        private SQLiteTransaction _sqliteTransaction;
        private readonly SQLiteConnection _sqliteConnection;
        private readonly Logging.ActivityScope _traceLogActivityScope;

        /// <summary>
        /// Counts Save calls for each SqlId in the current transaction: 0 after the first call, 1
        /// after the second, and so on.
        /// </summary>
        private readonly ConcurrentDictionary<string, uint> 
            _renletiaObjectsAlreadySaved = new ConcurrentDictionary<string, uint>();
        private uint _numberOfCommits;


        /// <summary>
        /// This constructure will start immediately a new transaction in the supplyed RENLETIADataStorage, a process of Database Migration will check if it is neccassary
        /// and perform the migration within its own transaction.
        /// </summary>
        /// <param name="renletiaDataStorage">is the database in which to start the new transaction. </param>
        public TransactionScope(DataModel.RenletiaBase.DataStorage renletiaDataStorage)
        {
            _traceLogActivityScope = new Logging.ActivityScope("TRANSACTION on " + renletiaDataStorage.PathToDbFile);
            _numberOfCommits = 0;
            _renletiaDataStorage = renletiaDataStorage;
            _sqliteConnection = _renletiaDataStorage.GetConnection();
            // The first transaction holds only the schema migrations, so they are committed even
            // if the caller later rolls back.
            _sqliteTransaction = _sqliteConnection.BeginTransaction(IsolationLevel.Serializable);

            foreach (var type in RENLETIADataStorage.RenletiaTypesWithExistingTables)
                MigrationManager.MigrateSqlSchemaThroughAllMinor(type, this);

            // We definitely want the migration to work through, so we commit the migration,
            // before anything else is done inside this transaction.
            try
            {
                _sqliteTransaction.Commit();
            }
            catch (Exception ex)
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Error, (int)Logging.LogIDs.Transaction,
                    "TransactionScope failed to commit the SQL-schema migration. Rolling back! {0}: {1}", ex.GetType().Name, ex.Message);
                // If the migration commit fails, every resource acquired so far is released here,
                // because Dispose will not run when the constructor throws.
                _sqliteTransaction.Rollback();
                _sqliteTransaction.Dispose();
                RENLETIADataStorage.ReleaseConnection();
                _traceLogActivityScope.Dispose();
                throw;
            }
            _sqliteTransaction.Dispose();

            // A second transaction is opened on the same connection for the caller's work.
            _sqliteTransaction = _sqliteConnection.BeginTransaction(IsolationLevel.Serializable);
        }

        public void Dispose()
        {
            // Commit count is checked because the transaction is only disposed here, never
            // committed, so zero commits means a silent rollback.
            if (_numberOfCommits < 1)
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, (int)Logging.LogIDs.Transaction,
                    "Disposing a TransactionScope instance which has not been commited at all! "
                    + "It is a common pitfall to forget about the call to CommitTransaction(), "
                    + "so please inspect if this was a legit rollback!");
            if (_numberOfCommits > 1)
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, (int)Logging.LogIDs.Transaction,
                    "Disposing a TransactionScope instance which has not been commited more than once! "
                    + "We usually only commit once, so please inspect if something is wrong about this!");
            _sqliteTransaction.Dispose();
            _renletiaDataStorage.ReleaseConnection();
            _traceLogActivityScope.Dispose();
        }

        #endregion

        /// <summary>
        /// Gets the renletia data storage this transaction scope saves into.
        /// </summary>
        public RenletiaBase.DataStorage RENLETIADataStorage { get { return _renletiaDataStorage; } }

        #region Private methods
        /// <summary>
        /// Executes the command and returns the number of affected rows.
        /// </summary>
        /// <param name="myCommand">The MyCommand.</param>
        internal int ExecuteCommand(SQLiteCommand myCommand)
        {
            if (myCommand == null)
            {
                // A null command returns -1 instead of a row count.
                return -1;
            }
            myCommand.Connection = _sqliteConnection;
            return myCommand.ExecuteNonQuery();
        }
        #endregion

        #region RENLETIA Base object interface
        public void Save(RenletiaBase objToBeSaved)
        {
            // The first Save of an SqlId always writes; later Saves in the same transaction write
            // only if WasChanged is set.
            var numOfSaveCalls = _renletiaObjectsAlreadySaved.AddOrUpdate(objToBeSaved.SqlId, 0, (key, oldvalue) => oldvalue + 1);
            if (numOfSaveCalls == 0 || objToBeSaved.WasChanged)
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Verbose, (int)Logging.LogIDs.Transaction,
                "Saving for the {0} time in this transaction of {1}({2})", numOfSaveCalls + 1, objToBeSaved.GetType().Name,
                objToBeSaved.SqlId);
                _renletiaDataStorage.Save(objToBeSaved, this, true);
            }
            
        }

        public void SaveCopy(RenletiaBase objToBeSaved)
        {
            var numOfSaveCalls = _renletiaObjectsAlreadySaved.AddOrUpdate(objToBeSaved.SqlId, 0, (key, oldvalue) => oldvalue + 1);
            if (numOfSaveCalls == 0 || objToBeSaved.WasChanged)
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Verbose, (int)Logging.LogIDs.Transaction,
                    "Saving for the {0} time in this transaction of {1}({2})", numOfSaveCalls + 1,
                    objToBeSaved.GetType().Name,
                    objToBeSaved.SqlId);
                _renletiaDataStorage.Save(objToBeSaved, this, false);
            }
        }

        public void CommitTransaction()
        {
            Logging.TheTraceSource.TraceEvent(TraceEventType.Verbose, (int)Logging.LogIDs.Transaction,
                "Commiting transaction.");
            // The counts are cleared before the commit, so after a commit every object is written
            // again on its next Save.
            _renletiaObjectsAlreadySaved.Clear();
            try
            {
                _sqliteTransaction.Commit();
                ++_numberOfCommits;
            }
            catch (Exception ex)
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Error, (int)Logging.LogIDs.Transaction,
                    "TransactionScope threw an exception while trying to commit changes. Rolling back! {0}: {1}", ex.GetType().Name, ex.Message);
                _sqliteTransaction.Rollback();
                // After a failed commit and rollback the same transaction object is still in use,
                // and Dispose will later report zero commits.
                throw;
            }
            _sqliteTransaction.Dispose();
            _sqliteTransaction = _sqliteConnection.BeginTransaction(IsolationLevel.Serializable);
        }


        public void SetMetaData(string key, string value)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }
            DataModel.iDataStorageMetadata renletiaObject;
            // Single quotes are doubled to escape the key inside the SQL literal.
            if (RENLETIADataStorage.GetGuidAndTypeOfMatchingInstances<DataModel.iDataStorageMetadata>(String.Format("ID='{0}'", key.Replace("'", "''"))).Any())
            {
                renletiaObject = RENLETIADataStorage.Load<DataModel.iDataStorageMetadata>(key);
            }
            else
            {
                renletiaObject = new DataModel.iDataStorageMetadata {Key = key};
            }
            renletiaObject.Value = value;
            Save(renletiaObject);
        }

        #endregion
    }
}
