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
    /// A migrator upgrades the records and table schemas of the listed types within one major
    /// version to one target minor version.
    /// </summary>
    public abstract class MinorVersionMigratorBase {
        public abstract Int32 MajorVersion {get;}
        public abstract Int32 MigratesToMinorVersion {get;}
        public abstract IReadOnlyDictionary<Type, Int32> AffectedRenletiaTypesWithExpectedMinorVersion {get;}
        protected abstract void MigrateInstanceInternal ( RenletiaBase renletiaInstanceToBeMigrated );

        public IReadOnlyCollection<Type> AffectedRenletiaTypes {
            // A new list is built on every call, so repeated use inside loops rebuilds it each
            // time.
            get { return AffectedRenletiaTypesWithExpectedMinorVersion.Keys.ToList(); }
        }

        public void MigrateInstance ( RenletiaBase renletiaInstanceToBeMigrated ) {
            // Only major version 1 is supported, whatever MajorVersion a subclass returns.
            if ( (int) 1 != MajorVersion ) {
                throw new Exception ( "This minor-version migrator is intended for a different RENLETIA major-version!" );
            }

            // Objects already migrated will NOT be migrated again
            if ( renletiaInstanceToBeMigrated.MinorVersion >= MigratesToMinorVersion ) {
                Logging.TheTraceSource.TraceEvent ( TraceEventType.Warning, 30000, "{0}.MigrateInstance(): Object to be migrated already features same or newer minor version number than this migrator outputs! Smells like a bug in the MigratorManager. Skipping it...", GetType ().Name );
                return;
            }
            // Throws for a type that is not listed as affected, before MigrateInstanceInternal is
            // reached.
            var expectedMinorVersion = AffectedRenletiaTypesWithExpectedMinorVersion[renletiaInstanceToBeMigrated.GetType ()];
            // Only instances at exactly the expected version are accepted, so migrators must be
            // applied one after another in version order rather than skipping a version.
            if ( renletiaInstanceToBeMigrated.MinorVersion != expectedMinorVersion ) {
                throw new ArgumentOutOfRangeException ( "renletiaInstanceToBeMigrated", "Object is not of the expected minor-version!" );
            }



            MigrateInstanceInternal ( renletiaInstanceToBeMigrated );

            // The version is raised only after MigrateInstanceInternal returns, so a failed
            // migration leaves the old version in place.
            renletiaInstanceToBeMigrated.MinorVersion = MigratesToMinorVersion;
        }

        /// <summary>
        ///  Different SQL-versions (I.E. Ntdbs created with different RENLETIA-implementations) may have different SQL-schemas.
        ///  Especially different SQLite-version (or compilation options) may result in different SQL-schemas between databases
        ///  created within different environements! So it may be necessary to update the SqlSchema according to this minor version number that was
        ///  set when the Table was created. This update is to be done when the transactionScope puts RENLETIA's schema into a new database.
        /// This method is typically overwritten by migrators which need to alter the SQL-schema (ie. typically when new columne are added, etc.)
        /// </summary>
        public virtual void MigrateSqlSchema ( Type renletiaType, TransactionScope transactionScope ) {
            if ( transactionScope.RENLETIADataStorage.MajorVersionOfDatastorage != MajorVersion )
                throw new RenletiaException ( String.Format( "MigrateSqlSchema: Can only migrate Major-version {0}. Can't deal with {1}", MajorVersion, transactionScope.RENLETIADataStorage.MajorVersionOfDatastorage ) );

            if ( !AffectedRenletiaTypes.Contains ( renletiaType ) )
                throw new RenletiaException ( "MigrateSqlSchema: Unsuported RENLETIA-type " + renletiaType.Name );

            if ( !transactionScope.RENLETIADataStorage.CheckIfTableExists ( renletiaType ) )
                throw new RenletiaException ( "MigrateSqlSchema: Can't alter an SQL-table which does not yet exist!" );

            if ( transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable ( renletiaType ) >= MigratesToMinorVersion ) {
                throw new RenletiaException ( String.Format ( "MigrateSqlSchema: Can't migrate an SQL-schema (v{0}) which is same or newer than the version this migrator outputs (v{1}) for {2}." , transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable(renletiaType), MigratesToMinorVersion, renletiaType.Name ) );
            }

            // Extract NEW columns from PropertyInfo for given 'RenletiaType'
            IEnumerable<RenletiaPropertyMapping> newColumns = RenletiaBase.DataStorage.SortPropertyMappingsByColumnName( RenletiaBase.DataStorage.GetPropertyInfosAndMappings( renletiaType ).Values.Where( propMap => ( propMap.ExistsSinceMinorVersion == MigratesToMinorVersion ) ).ToList() );

            var tableName = RenletiaBase.DataStorage.LookupTableByType[renletiaType];

            // Generate an ALTER TABLE command to add the new columns
            List<String> columnDefinitions, columnsRequiringIndex;
            RenletiaBase.DataStorage.GenerateDataDefinitionStatementsForColumns ( newColumns, out columnDefinitions, out columnsRequiringIndex );

            var alterCommandBuilder = new System.Text.StringBuilder();
            foreach ( string currColumnDef in columnDefinitions ) { 
                alterCommandBuilder.Append( "ALTER TABLE " + tableName + " ADD COLUMN " + currColumnDef + ";" );
            }
            foreach ( string currColumnRequiringAnIndex in columnsRequiringIndex ) {
                // IF NOT EXISTS allows the index step to run again without error on a table that
                // already has the index.
                alterCommandBuilder.Append ( "CREATE INDEX IF NOT EXISTS index_" + tableName + "_" + currColumnRequiringAnIndex + " ON " + tableName + " (" + currColumnRequiringAnIndex + ");" );
            }

            // Fire it
            using(var alterCommand = new SQLiteCommand( alterCommandBuilder.ToString() ) ) {
                // If no new columns are found the command text is empty.
                if ( transactionScope.ExecuteCommand ( alterCommand ) < 0 ) {
                    Logging.TheTraceSource.TraceEvent ( TraceEventType.Error, 30000, "MinorVersionMigratorBase.MigrateSqlSchema('{0}', '{1}'): Failed altering the SQL schema!",
                        renletiaType.Name,
                        transactionScope.RENLETIADataStorage.PathToDbFile
                    );

                    throw new RenletiaException ( String.Format ( "Failed to migrate schema of SQL-table of {0} to minor-version {1}", renletiaType.Name, MigratesToMinorVersion ) );
                }
            }


            RenletiaBase.DataStorage.UpdateTableVersionMetadata ( renletiaType, MigratesToMinorVersion, transactionScope );
        }
    }
}
