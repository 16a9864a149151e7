/*
 * Maps one row that ties an AffinityAnalysisRun to a raw mMst item, together with that item's
 * includance state in the analysis. Both references are loaded through
 * LoadReferencedInstanceIfNeeded on get and written through SetFieldValue.
 */
namespace PririVik.Renletia.DataModel
{
    /// <summary>
    /// Declared at minor version 0, and no property here names a later version.
    /// </summary>
    [RenletiaClassMapping("AffinityAnalysisMstTrace", minorVersion: 0)]
    public class AffinityAnalysisMstTrace : ProjectItemBase
    {
        #region Externally mapped properties

        [RenletiaPropertyMapping("ParentRun", RenletiaDataTypes.Reference,
            false, false, 0, "")]
        public AffinityAnalysisRun ParentRun
        {
            get { return LoadReferencedInstanceIfNeeded(ref _parentRun); }
            set { SetFieldValue(ref _parentRun, value); }
        }
        AffinityAnalysisRun _parentRun = null;


        [RenletiaPropertyMapping("RawMst", RenletiaDataTypes.Reference,
            false, false, 0, "")]
        public mMst RawMst
        {
            get { return LoadReferencedInstanceIfNeeded(ref _rawMst); }
            set { SetFieldValue(ref _rawMst, value); }
        }
        mMst _rawMst = null;

        [RenletiaPropertyMapping("MSTIncludance", RenletiaDataTypes.Text,
            false, false, 0, "")]
        public ItemIncludanceInAnalysisState MSTIncludance
        {
            get { return _mstIncludance; }
            set { SetFieldValue(ref _mstIncludance, value); }
        }
        ItemIncludanceInAnalysisState _mstIncludance;

        #endregion

    }
}
