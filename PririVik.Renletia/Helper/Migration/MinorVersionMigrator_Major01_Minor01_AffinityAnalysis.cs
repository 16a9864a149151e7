using System;
using System.Collections.Generic;
using PririVik.Renletia.DataModel;
using Types = PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper.Migration
{
    /// <summary>
    ///   In this minor-update 'FluorescenceEvaluation'="Np_p" was replaced with  'IniFluoEvaluationStrategy'="IniFluoOfPhase1" &
    ///   'Thermophoretic-' & 'Tjump-strategies'. To fresh NTDBs this can be migrated by assigning these values to the
    ///   until now missing RENLETIA-properties. 'IniFluoOfPhase1'-strategy is used here in accordance to analyis code of
    ///   MO.Control (ACWP_AffinityHelper.cs).
    /// </summary>
    public class MinorVersionMigrator_Major01_Minor01_AffinityAnalysis : MinorVersionMigratorBase {
        /// <summary>
        /// Only AffinityAnalysis records at minor version 0 are migrated.
        /// </summary>
        readonly IReadOnlyDictionary<Type, Int32> _affectedRenletiaTypesWithExpectedMinorVersion = new Dictionary<Type, Int32> { { typeof ( AffinityAnalysis ), 0 } };

        public override Int32 MajorVersion {
            get { return 1; }
        }

        public override Int32 MigratesToMinorVersion {
            get { return 1; }
        }

        public override IReadOnlyDictionary<Type, Int32> AffectedRenletiaTypesWithExpectedMinorVersion {
            get { return _affectedRenletiaTypesWithExpectedMinorVersion; }
        }

        protected override void MigrateInstanceInternal ( RenletiaBase renletiaInstanceToBeMigrated ) {
            var castedInstanceToBeMigrated = renletiaInstanceToBeMigrated as AffinityAnalysis;
            if ( !( renletiaInstanceToBeMigrated is AffinityAnalysis ) ) {
                throw new ArgumentOutOfRangeException ( "renletiaInstanceToBeMigrated", "Object is not of the expected type!" );
            }


            // Existing records get fixed defaults: MST analysis, initial fluorescence from phase
            // 1, and a region from -5.0 to 0.0.
            castedInstanceToBeMigrated.AffinityAnalysisType = Types.AffinityAnalysisType.AffinityAnalysisTypes.mst;
            castedInstanceToBeMigrated.IniFluoEvaluationStrategy = Types.IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1;
            castedInstanceToBeMigrated.IniFluoRegionStart = -5.0;
            castedInstanceToBeMigrated.IniFluoRegionEnd = 0.0;
        }
    }
}
