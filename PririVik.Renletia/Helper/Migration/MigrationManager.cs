/*
 * Finds every migrator class by reflection when the type is first used, creates one instance of
 * each and then runs four consistency checks. Any mismatch between class versions, property
 * versions and migrators therefore stops the type from initializing. GetMigratorSequence picks,
 * for one exact type, the migrators above a starting minor version, in ascending target order.
 * MigrateInstanceThroughAllMinor applies them to a loaded object, and
 * MigrateSqlSchemaThroughAllMinor applies them to a table within the caller's transaction. Both
 * pass major version 1, read the resulting version back and only log an error when it differs from
 * the class declaration.
 */
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Exceptions;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

using TransactionScope = PririVik.Renletia.Helper.SQLManagement.TransactionScope;

namespace PririVik.Renletia.Helper.Migration
{
    /// <summary>
    /// Static class that upgrades stored RENLETIA objects and their SQL tables one minor version at a
    /// time, and checks at startup that class declarations and migrators agree.
    /// </summary>
    public static class MigrationManager
    {
        /// <summary>
        /// An exception from any check escapes the static constructor, so the runtime wraps it in
        /// TypeInitializationException, and every later use of MigrationManager fails the same way.
        /// </summary>
        static MigrationManager()
        {
            // Must be assigned before the checks run, because the two migrator checks read this
            // list; each type deriving from MinorVersionMigratorBase is created through its
            // parameterless constructor.
            AllMinorVersionMigrators = Reflection.TypesOfAppDomain
                .Where(type => type.IsSubclassOf(typeof(MinorVersionMigratorBase)))
                .Select(t => (MinorVersionMigratorBase)Activator.CreateInstance(t))
                .ToList();
            //
            // Check RENLETIA class declarations for consistency with the migrators implemented within this assembly:
            //
            SanityCheck_Renletia_NoPropertyVersionIsNewerThanItsClassVersion();
            SanityCheck_Renletia_NoSubClassVersionIsSmallerThanAnyOfItsBaseClasses();
            SanityCheck_Migrators_MatchingVersionOfMigratorOutputsAndClassDeclarations();
            SanityCheck_Migrators_AllSubClassesAreMigratedToo();
        }
        /// <summary>
        /// Filled once by the static constructor and shared by all later calls.
        /// </summary>
        public static readonly IReadOnlyList<MinorVersionMigratorBase> AllMinorVersionMigrators;



        /// <summary>
        /// Matches the type exactly, so a migrator that lists only a base class is not picked for
        /// its subclasses; SanityCheck_Migrators_AllSubClassesAreMigratedToo enforces the listing.
        /// With migrators targeting 1, 2 and 3 and an initial version of 1, the sequence yields the
        /// migrators for 2 and then 3. The query is lazy and is evaluated again on each
        /// enumeration.
        /// </summary>
        public static IEnumerable<MinorVersionMigratorBase> GetMigratorSequence(int majorVersion, Type renletiaType, int initialMinorVersion)
        {
            return
                AllMinorVersionMigrators
                .Where(m =>
                   m.MajorVersion == majorVersion
                    && m.MigratesToMinorVersion > initialMinorVersion
                    && m.AffectedRenletiaTypes.Contains(renletiaType)
                )
                .OrderBy(m => m.MigratesToMinorVersion);
        }

        /// <summary>
        /// Upgrades one loaded object in place; a null argument is only logged as a warning and
        /// then skipped.
        /// </summary>
        public static void MigrateInstanceThroughAllMinor(RenletiaBase renletiaInstanceToBeMigrated)
        {
            if (renletiaInstanceToBeMigrated == null)
            {
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 30000,
                    $"{nameof(MigrationManager)}.{nameof(MigrateInstanceThroughAllMinor)}(): Cannot migrate null reference! Skipping it...");
                return;
            }
            // The class's declared minor version is the target; an object already at or above it
            // is returned unchanged.
            var minorVersionOfClassDeclaration = DataModel.RenletiaBase.DataStorage.LookupMinorVersionByType[renletiaInstanceToBeMigrated.GetType()];
            //
            //  Check whether there are migrations for this type:
            //
            if (renletiaInstanceToBeMigrated.MinorVersion >= minorVersionOfClassDeclaration)
                return;
            //
            //  There are migrations!
            //
            var minorVersionBeforeMigration = renletiaInstanceToBeMigrated.MinorVersion;
            //
            foreach (var relevantMigrator
                in GetMigratorSequence(
                    majorVersion: 1,
                    renletiaType: renletiaInstanceToBeMigrated.GetType(),
                    initialMinorVersion: minorVersionBeforeMigration)
            )
                relevantMigrator.MigrateInstance(renletiaInstanceToBeMigrated);
            //
            var minorVersionAfterMigration = renletiaInstanceToBeMigrated.MinorVersion;
            // The version is read back from the object rather than taken from the last migrator,
            // so the log and the check below show what the migrators actually set. For an object
            // at v0 of a class at v2 with migrators to 1 and 2, both run and the log reports 0 up
            // to 2.
            Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Verbose, 30000,
                $"{nameof(MigrateInstanceThroughAllMinor)}(): Object has been processed by all relevant minor-version-migrators from minor-version {minorVersionBeforeMigration} up to {minorVersionAfterMigration}.");
            //
            if (minorVersionAfterMigration != minorVersionOfClassDeclaration)
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Error, 30000,
                    $"{nameof(MigrateInstanceThroughAllMinor)}(): Object has been processed by all relevant minor-version-migrators, but its minor-version ({renletiaInstanceToBeMigrated.MinorVersion}) doesn't match the one implemented in this RENLETIA-assembly ({minorVersionOfClassDeclaration})!");

        }

        /// <summary>
        /// Follows the same flow as MigrateInstanceThroughAllMinor, but the starting version is the
        /// table's recorded minor version in the transaction's storage, and each migrator changes
        /// the schema inside that transaction.
        /// </summary>
        public static void MigrateSqlSchemaThroughAllMinor(Type renletiaType, TransactionScope transactionScope)
        {
            var minorVersionOfClassDeclaration = DataModel.RenletiaBase.DataStorage.LookupMinorVersionByType[renletiaType];
            //
            // Check whether there are migrations for this type:
            //
            var minorVersionOfSqlTable = transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable(renletiaType);
            if (minorVersionOfSqlTable >= minorVersionOfClassDeclaration)
                return;
            //
            // There are migrations!
            //
            //
            foreach (var relevantMigrator
                in GetMigratorSequence(
                    majorVersion: 1,
                    renletiaType: renletiaType,
                    initialMinorVersion: minorVersionOfSqlTable)
            )
                relevantMigrator.MigrateSqlSchema(renletiaType, transactionScope);
            //
            var minorVersionOfSqlTableAfterMigration = transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable(renletiaType);
            // Reading the table version again after the loop shows whether the migrators recorded
            // their new versions; a mismatch is logged as an error, and the method returns
            // normally either way.
            Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Verbose, 30000,
                    $"{nameof(MigrateSqlSchemaThroughAllMinor)}(): SQL-table-schema has been processed by all relevant minor-version-migrators from minor-version {minorVersionOfSqlTable} up to {minorVersionOfSqlTableAfterMigration}.");
            //
            if (minorVersionOfSqlTableAfterMigration != minorVersionOfClassDeclaration)
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Error, 30000,
                    $"{nameof(MigrateSqlSchemaThroughAllMinor)}(): SQL-table-schema has been processed by all relevant minor-version-migrators, but its minor-version ({minorVersionOfSqlTableAfterMigration}) doesn't match the one implemented in this RENLETIA-assembly ({minorVersionOfClassDeclaration})!");
        }


        /// <summary>
        /// Throws on the first mapped property whose ExistsSinceMinorVersion exceeds its class's
        /// version; a class at v1 may map properties since v1, but a property since v2 would throw.
        /// </summary>
        public static void SanityCheck_Renletia_NoPropertyVersionIsNewerThanItsClassVersion()
        {
            foreach (var renletiaClass in Reflection.GetAllNonAbstractSubTypes(typeof(DataModel.RenletiaBase)))
            {
                var minorVersionOfClassDeclaration = DataModel.RenletiaBase.DataStorage.LookupMinorVersionByType[renletiaClass];
                foreach (var newerProperty in RenletiaBase.DataStorage.GetPropertyInfosAndMappings(renletiaClass)
                                                                    .Values
                                                                    .Where(propMapping => propMapping.ExistsSinceMinorVersion > minorVersionOfClassDeclaration)
                )
                {
                    throw new RenletiaException(
                        $"RENLETIA-class {renletiaClass.Name} features a smaller minor-version number (v{minorVersionOfClassDeclaration}) " +
                        $"than its property {newerProperty.ColumnName} ExistsSinceMinorVersion-attribute (v{newerProperty.ExistsSinceMinorVersion}) !");
                }
            }
        }
        /// <summary>
        /// Compares each non-abstract class with every ancestor up to and including RenletiaBase, not
        /// just the direct parent. A base at v2 with a subclass at v1 throws.
        /// </summary>
        public static void SanityCheck_Renletia_NoSubClassVersionIsSmallerThanAnyOfItsBaseClasses()
        {
            // The loop stops at the first type that is neither RenletiaBase nor derived from it,
            // so RenletiaBase is the last class compared, and abstract intermediate bases are
            // compared as well.
            foreach (var renletiaClass in Reflection.GetAllNonAbstractSubTypes(typeof(DataModel.RenletiaBase)))
            {
                var minorVersionOfClassDeclaration = DataModel.RenletiaBase.DataStorage.LookupMinorVersionByType[renletiaClass];
                //
                //  Craw through class hierarchy from bottom to top...
                //
                for (var baseType = renletiaClass.BaseType;
                    baseType != null
                    && (baseType.IsSubclassOf(typeof(RenletiaBase))
                        || baseType == typeof(RenletiaBase));
                    baseType = baseType.BaseType)
                {
                    //
                    //  ...comparing every lower-hierarchy class with *any* class above:
                    //
                    var minorVersionOfBaseClassDeclaration = RenletiaBase.DataStorage.LookupMinorVersionByType[baseType];
                    //
                    //  Throw exception upon hierachy violation, indicating an error in the assembly (not a version mismatch between RENLETIA file and this RENLETIA assembly):
                    //
                    if (minorVersionOfBaseClassDeclaration > minorVersionOfClassDeclaration)
                        throw new RenletiaException(
                            $"RENLETIA-class {renletiaClass.Name} features a smaller minor-version number (v{minorVersionOfClassDeclaration}) " +
                            $"than its base-class {baseType.Name} (v{minorVersionOfBaseClassDeclaration}) !");
                }
            }
        }

        /// <summary>
        /// Among the migrators listing a class, taken from version 0 upward, the last must target
        /// exactly the declared version, and a class that no major-1 migrator lists must be at
        /// version 0. For a class declared at v2, the migrators listing it must end with one that
        /// targets 2.
        /// </summary>
        public static void SanityCheck_Migrators_MatchingVersionOfMigratorOutputsAndClassDeclarations()
        {
            foreach (var renletiaClass in Reflection.GetAllNonAbstractSubTypes(typeof(DataModel.RenletiaBase)))
            {
                var declaredMinorVersions =
                    GetMigratorSequence(1, renletiaClass, 0)
                    .ToList();

                var outputMinorVersionOfLastMigratorForThisClass =
                    declaredMinorVersions.Any() ? declaredMinorVersions.Last().MigratesToMinorVersion : 0;

                var minorVersionOfClassDeclaration = DataModel.RenletiaBase.DataStorage.LookupMinorVersionByType[renletiaClass];
                if (minorVersionOfClassDeclaration != outputMinorVersionOfLastMigratorForThisClass)
                    throw new RenletiaException(
                        $"Minor-version mismatch between migrators and class declaration of {renletiaClass}: " +
                        $"Expected class to be v.{outputMinorVersionOfLastMigratorForThisClass}, but it is v.{minorVersionOfClassDeclaration} instead!");

            }
        }

        /// <summary>
        /// Because GetMigratorSequence matches exact types, every non-abstract subtype of a type a
        /// migrator lists must be listed too. All missing subtypes of one migrator are named in a
        /// single exception, and the first migrator that fails stops the check.
        /// </summary>
        public static void SanityCheck_Migrators_AllSubClassesAreMigratedToo()
        {
            foreach (var migratorToBeChecked in
                AllMinorVersionMigrators.Where(m => m.MajorVersion == 1)
            )
            {
                var typesThatShouldBeMigratedByCheckedMigrator =
                    migratorToBeChecked
                    .AffectedRenletiaTypes
                    .SelectMany(migratedType =>
                        Reflection.GetAllNonAbstractSubTypes(migratedType)
                        .Where(subType => !migratorToBeChecked.AffectedRenletiaTypes.Contains(subType))
                    )
                    .ToList();

                if (typesThatShouldBeMigratedByCheckedMigrator.Any())
                    throw new RenletiaException(
                             $"{migratorToBeChecked.GetType().Name} should also process the following RENLETIA-classes, " +
                             $"because it processes any of their base-classes: {string.Join(", ", typesThatShouldBeMigratedByCheckedMigrator.Select(t => t.Name).ToArray())}");
            }
        }
    }
}
