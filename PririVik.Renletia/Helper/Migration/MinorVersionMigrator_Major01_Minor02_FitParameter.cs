/*
 * Migrates FitParameter objects from minor version 0 to minor version 2 by giving the new Variance
 * property a value. The base class MigrateInstance checks the versions, calls
 * MigrateInstanceInternal and then stamps the new minor version. The inherited MigrateSqlSchema
 * adds the columns whose mappings exist since version 2.
 */
using System;
using System.Collections.Generic;
using PririVik.Renletia.DataModel;

namespace PririVik.Renletia.Helper.Migration
{
    /// <summary>
    ///   In this minor-update 'Variance'-column was added to RENLETIA's FitParameter. To fresh NTDBs this can be
    ///   migrated by assigning Double.NaN to the 'Variance'-property.
    /// </summary>
    public class MinorVersionMigrator_Major01_Minor02_FitParameter : MinorVersionMigratorBase {

        /// <summary>
        /// Kept as a constant so other code can refer to the target version without an instance;
        /// MigratesToMinorVersion returns it.
        /// </summary>
        public const Int32 ToMinorVersion = 2;

        /// <summary>
        /// Only FitParameter at minor version 0 is accepted; the base class indexes this dictionary
        /// by runtime type, so an unlisted type throws KeyNotFoundException there.
        /// </summary>
        readonly IReadOnlyDictionary<Type, Int32> _affectedRenletiaTypesWithExpectedMinorVersion = new Dictionary<Type, Int32> { { typeof ( FitParameter ), 0 } };

        public override Int32 MajorVersion {
            get { return 1; }
        }

        public override Int32 MigratesToMinorVersion {
            get { return ToMinorVersion; }
        }

        public override IReadOnlyDictionary<Type, Int32> AffectedRenletiaTypesWithExpectedMinorVersion {
            get { return _affectedRenletiaTypesWithExpectedMinorVersion; }
        }

        protected override void MigrateInstanceInternal ( RenletiaBase renletiaInstanceToBeMigrated ) {
            var castedInstanceToBeMigrated = renletiaInstanceToBeMigrated as FitParameter;
            // Checked after the as-cast so a wrong type throws here instead of a
            // NullReferenceException on the next line.
            if ( !( renletiaInstanceToBeMigrated is FitParameter ) ) {
                throw new ArgumentOutOfRangeException ( "renletiaInstanceToBeMigrated", "Object is not of the expected type!" );
            }

            // Objects from minor version 0 carry no Variance, so NaN is assigned rather than a
            // number.
            castedInstanceToBeMigrated.Variance = Double.NaN;
        }


    }
}
