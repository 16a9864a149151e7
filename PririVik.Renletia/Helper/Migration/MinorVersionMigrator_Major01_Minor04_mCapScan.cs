/*
 * Migrates mCapScan, mMst and mMeltingCurve from minor version 0 to 4 by relaxing NOT NULL
 * constraints in the stored table definitions. Instance migration only checks the type, because no
 * property values change. MigrateSqlSchema repeats the base class's precondition checks, then
 * rewrites the schema text in sqlite_master directly, because ALTER TABLE cannot drop a NOT NULL
 * constraint. Finally it records the new table version. One rewrite touches all three tables,
 * whichever type it is called for.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;

namespace PririVik.Renletia.Helper.Migration
{
    /// <summary>
    ///   In this minor-update 'mMst.ExcitationPower'&'mCapScan.ExcitationPower' (int->double) and 'mCapScan.ReverseDirection'&'mMst.ReverseDirection' (int->boolean) were changed from NOT NULL to NULL.
    ///   Since 'NOT NULL' can't be removed from SQL-columns using ALTER TABLE, the trick is to manually alter the SQL-table scheme while the database
    ///   is open using PRAGMA writable_schema:
    ///   https://bugzilla.mozilla.org/show_bug.cgi?id=508625
    ///   https://sqlite.org/lang_altertable.html
    /// </summary>
    public class MinorVersionMigrator_Major01_Minor04_mCapScan : MinorVersionMigratorBase {

        /// <summary>
        /// All three types are expected at minor version 0; the base MigrateInstance throws
        /// KeyNotFoundException for any type not listed here.
        /// </summary>
        readonly IReadOnlyDictionary<Type, Int32> _affectedRenletiaTypesWithExpectedMinorVersion = new Dictionary<Type, Int32>{ { typeof ( mCapScan ), 0 }, { typeof ( mMst ), 0 }, { typeof( mMeltingCurve ) , 0} };

        public override Int32 MajorVersion {
            get { return 1; }
        }

        public override Int32 MigratesToMinorVersion {
            get { return 4; }
        }

        public override IReadOnlyDictionary<Type, Int32> AffectedRenletiaTypesWithExpectedMinorVersion {
            get { return _affectedRenletiaTypesWithExpectedMinorVersion; }
        }


        protected override void MigrateInstanceInternal ( RenletiaBase renletiaInstanceToBeMigrated ) {
            // No data change is needed, so this only rejects types outside the affected set.
            if ( !AffectedRenletiaTypes.Contains ( renletiaInstanceToBeMigrated.GetType () ) ) {
                throw new ArgumentOutOfRangeException ( "renletiaInstanceToBeMigrated", "Object is not of the expected type!" );
            }
        }

        public override void MigrateSqlSchema ( Type renletiaType, TransactionScope transactionScope ) {
            if ( transactionScope.RENLETIADataStorage.MajorVersionOfDatastorage != MajorVersion )
                throw new RenletiaException ( String.Format( "MigrateSqlSchema: Can only migrate Major-version {0}. Can't deal with {1}", MajorVersion, transactionScope.RENLETIADataStorage.MajorVersionOfDatastorage ) );

            if ( !AffectedRenletiaTypes.Contains ( renletiaType ) )
                throw new RenletiaException ( "MigrateSqlSchema: Unsuported RENLETIA-type " + renletiaType.Name );

            if ( !transactionScope.RENLETIADataStorage.CheckIfTableExists ( renletiaType ) )
                throw new RenletiaException ( "MigrateSqlSchema: Can't alter an SQL-table which does not yet exist!" );

            // Rejects tables already recorded at version 4 or newer, so the rewrite runs only
            // against an older table.
            if ( transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable ( renletiaType ) >= MigratesToMinorVersion ) {
                throw new RenletiaException ( String.Format ( "MigrateSqlSchema: Can't migrate an SQL-schema (v{0}) which is same or newer than the version this migrator outputs (v{1}) for {2}." , transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable(renletiaType), MigratesToMinorVersion, renletiaType.Name ) );
            }


            // The leading COMMIT ends the scope's open transaction and the trailing BEGIN opens a
            // new one, so a transaction is open again afterwards. writable_schema lets the UPDATEs
            // edit sqlite_master. replace() changes only text matching the column definition
            // exactly, so an already relaxed definition is left unchanged. VACUUM cannot run
            // inside a transaction, which is why it follows the COMMIT.
            using(var migrationCommand = new SQLiteCommand( "COMMIT;BEGIN;PRAGMA writable_schema = 1;UPDATE SQLITE_MASTER SET SQL = replace(SQL, '\"ReverseDirection\" BOOLEAN NOT NULL', '\"ReverseDirection\" BOOLEAN NULL') WHERE NAME = 'mCapScan';UPDATE SQLITE_MASTER SET SQL = replace(SQL, '\"ExcitationPower\" DOUBLE NOT NULL', '\"ExcitationPower\" DOUBLE NULL') WHERE NAME = 'mCapScan' OR NAME = 'mMst' OR NAME = 'mMeltingCurve';PRAGMA writable_schema = 0;COMMIT;VACUUM;BEGIN;" ) ) {

                // A negative result from ExecuteCommand counts as failure; it is logged with the
                // database path before throwing.
                if ( transactionScope.ExecuteCommand ( migrationCommand ) < 0 ) {
                    Logging.TheTraceSource.TraceEvent ( TraceEventType.Error, 30000, "MinorVersionMigratorBase.MigrateSqlSchema('{0}', '{1}'): Failed altering the SQL schema!",
                        renletiaType.Name,
                        transactionScope.RENLETIADataStorage.PathToDbFile
                    );

                    throw new RenletiaException ( String.Format ( "Failed to migrate schema of SQL-table of {0} to minor-version {1}" , renletiaType.Name, MigratesToMinorVersion) );
                }
            }

            // Reached only after the rewrite succeeded, so the table is recorded at version 4 only
            // once its schema is relaxed.
            RenletiaBase.DataStorage.UpdateTableVersionMetadata ( renletiaType, MigratesToMinorVersion, transactionScope );
        }
    }
}
