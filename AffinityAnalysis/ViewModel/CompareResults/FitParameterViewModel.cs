using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Windows.Data;
using LanveRo.Model.Fitting;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    /// <summary>
    /// Expose fit parameter model interface as a view model.
    /// </summary>
    public class FitParameterViewModel : ICompareGridColumnInfo
    {
        const string CurrentFitEquationModelString = "CurrentFitEquationModel";
        const string ParametersCollectionString = "CurveParameters";
        const string ValueOfParameterString = "OutputValue";
        const string PrettyValueOfParameterString = "PrettyOutputValue";

        /// <summary>
        /// Static Constructor: Check Method-Strings
        /// </summary>
        static FitParameterViewModel()
        {
            // The path strings are checked once per type in Debug builds; the Conditional
            // attribute removes this call from Release builds.
            ValidateMethodNames();
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="FitParameterViewModel" /> class.
        /// </summary>
        /// <param name="fitParameterModel">The fit parameter model.</param>
        /// <param name="indexOfParameterInFitEquationModel">The <see cref="IndexOfParameterInFitEquationModel"/></param>
        public FitParameterViewModel(IFitParameterModel fitParameterModel, int indexOfParameterInFitEquationModel)
        {
            Model = fitParameterModel;

            IndexOfParameterInFitEquationModel = indexOfParameterInFitEquationModel;
            // The index has to match the parameter's position in CurveParameters. For example,
            // index 2 gives "CurrentFitEquationModel.CurveParameters[2].PrettyOutputValue".
            PrettyBindingPath = CurrentFitEquationModelString + ".CurveParameters[" + indexOfParameterInFitEquationModel + "].PrettyOutputValue";
            BindingPath = CurrentFitEquationModelString + ".CurveParameters[" + indexOfParameterInFitEquationModel + "].OutputValue";
            // Sorting uses the raw output value, so the column is ordered by number rather than by
            // its formatted text.
            SortMemberPath = CurrentFitEquationModelString + ".CurveParameters[" + indexOfParameterInFitEquationModel + "].OutputValue";
        }

        /// <summary>
        /// gets a reference to the fit curve parameter.
        /// </summary>
        public IFitParameterModel Model
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the index of <see cref="Model"/> in <see cref="LanveRo.Model.Fitting.FitEquationBaseModel.CurveParameters"/> 
        /// of the <see cref="LanveRo.Model.Fitting.FitEquationBaseModel"/> this fit parameter belongs to.
        /// </summary>
        public int IndexOfParameterInFitEquationModel { get; set; }

        /// <summary>
        /// Property path to data within <see cref="MergeSetCompareViewModel"/> instances.
        /// </summary>
        public string PrettyBindingPath
        {
            get; private set;
        }

        /// <summary>
        /// Property path to data within <see cref="MergeSetCompareViewModel"/> instances.
        /// </summary>
        public string BindingPath
        {
            get; private set;
        }

        /// <summary>
        /// The binding string format for the cell. "" = not specified
        /// </summary>
        public string BindingStringFormat { get { return ""; } }

        /// <summary>
        /// The tooltip to display at the column header
        /// </summary>
        public string HeaderTooltip
        {
            // This throws if Model or its FitParameterType is null.
            get { return this.Model.FitParameterType.FullDescription; }
        }

        /// <summary>
        /// Gets the sort index of the column;
        /// -1 = column is sorted in a custom order by default
        /// </summary>
        public int ColumnIndex
        {
            get { return -1; }
        }

        /// <summary>
        /// always OneWay
        /// </summary>
        public BindingMode Mode
        {
            get { return BindingMode.OneWay; }
        }

        /// <summary>
        /// Name of the parameter
        /// </summary>
        public string Caption
        {
            get { return Model.Name; }
        }

        /// <summary>
        /// Property Path for Column sorting
        /// </summary>
        public string SortMemberPath {get; set; }

        /// <summary>
        /// All AffinityColumns are readonly;
        /// </summary>
        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Validates the method names.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        private static void ValidateMethodNames()
        {
            // Validate MergeSetCompareViewModel
            GridColumnInfoHelper.VerifyPropertyName(typeof(MergeSetCompareViewModel), CurrentFitEquationModelString);

            // Validate FitEquationBaseModel
            Type colletionType = GridColumnInfoHelper.VerifyPropertyName(typeof(FitEquationBaseModel), ParametersCollectionString).PropertyType.GetGenericArguments()[0];
            // The item type is taken from the first generic argument of CurveParameters, so that
            // property has to be a generic collection.
            GridColumnInfoHelper.VerifyPropertyName(colletionType, ValueOfParameterString);
            GridColumnInfoHelper.VerifyPropertyName(colletionType, PrettyValueOfParameterString);
        }
    }
}
