/*
 * Declares a project child whose analysis settings are stored as one row of a mapped table:
 * analysis and evaluation strategies, start and end bounds of the cold, hot and IniFluo regions,
 * the enabled fit equations, comparison choices and an expert-mode flag. Every mapped setter goes
 * through the base class's SetFieldValue, so all changes take the same path. The enabled fit
 * equations are the one setting without a typed field. They live in a private ';'-joined string
 * column and are rebuilt into a list on every read.
 */
using PririVik.Renletia.DataModel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PririVik.Renletia.DataModel
{
    /// <summary>
    /// Declared at minor version 1, and four of its mapped properties carry existsSinceMinorVersion
    /// 1 together with a default literal.
    /// </summary>
    [RenletiaClassMapping("AffinityAnalysis", minorVersion: 1)]
 public class AffinityAnalysis : ProjectChildBase
    {
        #region Externally mapped properties

        /// <summary>
        /// The default literal here is quoted text, unlike the plain numeric defaults of the
        /// IniFluo region bounds below.
        /// </summary>
        [RenletiaPropertyMapping("AffinityAnalysisType", RenletiaDataTypes.Text,
            isNullable: false, existsSinceMinorVersion: 1, defaultValue: "'mst'")]
        public AffinityAnalysisType AffinityAnalysisType
        {
            get { return _affinityAnalysisType; }
            set { SetFieldValue(ref _affinityAnalysisType, value); }
        }
        AffinityAnalysisType _affinityAnalysisType;


        [RenletiaPropertyMapping("MstTraceEvaluationStrategy", RenletiaDataTypes.Text,
            isNullable: false)]
        public MstTraceEvaluationStrategyType MstTraceEvaluationStrategy
        {
            get { return _mstTraceEvaluationStrategy; }
            set { SetFieldValue(ref _mstTraceEvaluationStrategy, value); }
        }
        MstTraceEvaluationStrategyType _mstTraceEvaluationStrategy;

        //
        //  Regions:
        //
        [RenletiaPropertyMapping("ColdRegionStart", RenletiaDataTypes.Double,
            isNullable: false)]
        public double ColdRegionStart
        {
            get { return _coldRegionStart; }
            set { SetFieldValue(ref _coldRegionStart, value); }
        }
        /// <summary>
        /// Region bounds start as NaN rather than 0, so an unset bound compares unequal to every
        /// number, itself included, and turns any arithmetic on it into NaN.
        /// </summary>
        double _coldRegionStart = Double.NaN;

        [RenletiaPropertyMapping("ColdRegionEnd", RenletiaDataTypes.Double,
            isNullable: false)]
        public double ColdRegionEnd
        {
            get { return _coldRegionEnd; }
            set { SetFieldValue(ref _coldRegionEnd, value); }
        }
        double _coldRegionEnd = Double.NaN;

        [RenletiaPropertyMapping("HotRegionStart", RenletiaDataTypes.Double,
            isNullable: false)]
        public double HotRegionStart
        {
            get { return _hotRegionStart; }
            set { SetFieldValue(ref _hotRegionStart, value); }
        }
        double _hotRegionStart = Double.NaN;

        [RenletiaPropertyMapping("HotRegionEnd", RenletiaDataTypes.Double,
            isNullable: false)]
        public double HotRegionEnd
        {
            get { return _hotRegionEnd; }
            set { SetFieldValue(ref _hotRegionEnd, value); }
        }
        double _hotRegionEnd = Double.NaN;

        [RenletiaPropertyMapping("IniFluoEvaluationStrategy", RenletiaDataTypes.Text,
            isNullable: false, existsSinceMinorVersion: 1, defaultValue: "'IniFluoOfPhase1'")]
         public IniFluoEvaluationStrategyType IniFluoEvaluationStrategy
        {
            get { return _iniFluoEvaluationStrategyType; }
            set { SetFieldValue(ref _iniFluoEvaluationStrategyType, value); }
        }
        IniFluoEvaluationStrategyType _iniFluoEvaluationStrategyType;

        [RenletiaPropertyMapping("IniFluoRegionStart", RenletiaDataTypes.Double,
            isNullable: false, existsSinceMinorVersion: 1, defaultValue: "-5.0")]
        public double IniFluoRegionStart
        {
            get { return _iniFluoRegionStart; }
            set { SetFieldValue(ref _iniFluoRegionStart, value); }
        }
        /// <summary>
        /// The field still starts as NaN; the -5.0 in the mapping is a column default, and this
        /// code does not apply it to a new instance.
        /// </summary>
        double _iniFluoRegionStart = Double.NaN;

        [RenletiaPropertyMapping("IniFluoRegionEnd", RenletiaDataTypes.Double, 
            isNullable: false, existsSinceMinorVersion: 1, defaultValue: "0.0")]
        public double IniFluoRegionEnd
        {
            get { return _iniFluoRegionEnd; }
            set { SetFieldValue(ref _iniFluoRegionEnd, value); }
        }
        double _iniFluoRegionEnd = Double.NaN;

        

        //
        //  IMPORTANT: There is a dedicated migration-routine(!) which serializes this set as a ';'-separated string.
        //              In this way, RENLETIA tables become entirely readable with common SQL-tools.
        //
        [RenletiaPropertyMapping("EnabledFitEquations", RenletiaDataTypes.Text,
            isNullable: false)]
        private string EnabledFitEquationTypesRawSerializedString
        {
            get { return _enabledFitEquationTypesRawSerializedString; }
            set { SetFieldValue(ref _enabledFitEquationTypesRawSerializedString, value); }
        }
        /// <summary>
        /// Starts empty, which the getter turns into an empty list of fit equations.
        /// </summary>
        private string _enabledFitEquationTypesRawSerializedString = string.Empty;

        //
        //  IMPORTANT: using a 'public List<>' causes column name errors (RENLETIA-interal)
        //              by confusion with 'public List<SomeRandomRenletiaType>' (expecting a seperate SQL table for the List<> entries...)
        //
        public IReadOnlyList<FitEquationType> EnabledFitEquationTypes
        {
            // Builds a new list on every call by splitting on ';', dropping empty or whitespace
            // segments and mapping each remaining id through GetBySqlId. A raw value of "A;;B;"
            // therefore yields two entries, and the returned list is detached from the stored
            // string.
            get { return EnabledFitEquationTypesRawSerializedString
                        .Split(new char[] { ';' })
                        .Where(s => !String.IsNullOrWhiteSpace(s))
                        .Select(ExtendedEnumBase<FitEquationType.FitEquationTypes, FitEquationType>.GetBySqlId)
                        .ToList();
            }
            // Joins the string form of each element with ';' and replaces the whole set through
            // the raw property's SetFieldValue; a null value makes string.Join throw
            // ArgumentNullException.
            set { EnabledFitEquationTypesRawSerializedString = string.Join(";", value); }
        }

        //
        //  Comparison:
        //
        [RenletiaPropertyMapping("FitEquationForComparison", RenletiaDataTypes.Text,
            isNullable: true)]
        public FitEquationType FitEquationForComparison
        {
            get { return _fitEquationForComparison; }
            set { SetFieldValue(ref _fitEquationForComparison, value); }
        }
        /// <summary>
        /// The only setting here mapped as nullable; it has no initializer, so it stays null until
        /// assigned.
        /// </summary>
        FitEquationType _fitEquationForComparison;

        [RenletiaPropertyMapping("ChartTypeForComparison", RenletiaDataTypes.Text,
            isNullable: false)]
        public ChartType ChartTypeForComparison
        {
            get { return _chartTypeForComparison; }
            set { SetFieldValue(ref _chartTypeForComparison, value); }
        }
        /// <summary>
        /// Defaults to the DRraw member of ChartType.ChartTypes, converted to a ChartType when
        /// assigned to the field.
        /// </summary>
        ChartType _chartTypeForComparison = ChartType.ChartTypes.DRraw;


        //
        // System:
        //
        [RenletiaPropertyMapping("IsInExpertMode", RenletiaDataTypes.Boolean,
            false, false, 0, "")]
        public bool IsInExpertMode
        {
            get { return _isInExpertMode; }
            set { SetFieldValue(ref _isInExpertMode, value); }
        }
        bool _isInExpertMode;

        #endregion

        #region Constructor
        public AffinityAnalysis()
        {
        }

        #endregion

    }
}
