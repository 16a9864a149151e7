/*
 * Builds and runs a dose-response curve fit and derives fit-quality statistics and normalized plot
 * data from it. The static factories choose a concrete equation model (kd or hill); its
 * constructor loads or creates the curve parameters and wires a chain of ComputationNodes.
 * RawFitComputationNode re-fits whenever the merged dose-response series or a parameter's input,
 * fixed, override or initial-guess state changes. The fit-quality, fitted-curve and normalization
 * nodes all read the raw fit result. Subclasses supply the curve, the parameter order, the initial
 * guesses and bounds, and the Fitter that does the numerical work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Extreme.Mathematics;
using Extreme.Mathematics.Curves;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using PririVik.SignalProcessing;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Types;
using BrinoZo;
using Math = System.Math;
using BrinoZo.PropertyWrapper;

namespace LanveRo.Model.Fitting
{
	public abstract class FitEquationBaseModel
	{
		#region Subflavors

		/// <summary>
		/// Immutable result of one raw fit. OutputValues and Variances are copied into read-only
		/// lists in CurveParameters order, while the dose-response point list is kept by reference.
		/// </summary>
		public class RawFitResultValue
		{
			public readonly bool FitFailed;

			public readonly int NumberOfFittedParameters;

			public readonly IReadOnlyList<double> OutputValues;

			public readonly List<MergedDoseResponsePointValue> ListOfFittedDoseResponsePointValues;

			public readonly IReadOnlyList<double> Variances;

			public RawFitResultValue(bool fitFailed, int numberOfFittedParameters,
				IEnumerable<double> outputValues, List<MergedDoseResponsePointValue> listOfFittedDoseResponsePointValues,
				IEnumerable<double> variances)
			{
				// Only the two value sequences are null-checked; a null point list is accepted
				// here.
				if (outputValues == null)
					throw new ArgumentNullException("outputValues");
				if (variances == null)
					throw new ArgumentNullException("variances");

				FitFailed = fitFailed;
				NumberOfFittedParameters = numberOfFittedParameters;
				OutputValues = new List<double>(outputValues).AsReadOnly();
				ListOfFittedDoseResponsePointValues = listOfFittedDoseResponsePointValues;
				Variances = variances.ToList().AsReadOnly();
			}
		}

		/// <summary>
		/// Statistics derived from a raw fit. The parameterless constructor gives the "no result"
		/// value (zero counts, all doubles NaN) used when the fit failed or there were no included
		/// points.
		/// </summary>
		public class FitQualityValue
		{
			public readonly int NumberOfFittedParameters;

			public readonly int ResidualDegreesOfFreedom;

			public readonly double SumSquaresDueToError;

			public readonly double StandardErrorOfTheRegression;

			public readonly double ConfidenceInterval;

			public readonly double ReducedChiSquare;

			public readonly double StandardDeviationOfResiduals;

			public readonly double ResponseAmplitude;

			public readonly double SignalToNoise;

			public FitQualityValue()
			{
				NumberOfFittedParameters = 0;
				ResidualDegreesOfFreedom = 0;
				SumSquaresDueToError = double.NaN;
				StandardErrorOfTheRegression = double.NaN;
				ConfidenceInterval = double.NaN;
				ReducedChiSquare = double.NaN;
				StandardDeviationOfResiduals = double.NaN;
				ResponseAmplitude = double.NaN;
				SignalToNoise = double.NaN;
			}

			public FitQualityValue(int numberOfFittedParameters, int residualDegreesOfFreedom, double sumSquaresDueToError,
				double standardErrorOfTheRegression, double confidenceInterval, double reducedChiSquare,
				double standardDeviationOfResiduals, double responseAmplitude, double signalToNoise)
			{
				NumberOfFittedParameters = numberOfFittedParameters;
				ResidualDegreesOfFreedom = residualDegreesOfFreedom;
				SumSquaresDueToError = sumSquaresDueToError;
				StandardErrorOfTheRegression = standardErrorOfTheRegression;
				ConfidenceInterval = confidenceInterval;
				ReducedChiSquare = reducedChiSquare;
				StandardDeviationOfResiduals = standardDeviationOfResiduals;
				ResponseAmplitude = responseAmplitude;
				SignalToNoise = signalToNoise;
			}
		}

		/// <summary>
		/// Snapshot of one parameter model's fit-relevant state, taken at the start of
		/// ComputeRawFit, so that the fit works on stable values and IsDirty can later tell whether
		/// the live model moved on meanwhile.
		/// </summary>
		protected struct FitParameterValues
		{
			private readonly IFitParameterModel _model;

			public FitParameterType FitParameterType { get; private set; }
			public bool IsInputOverriden { get; private set; }
			public bool IsFixed { get; private set; }
			public double? OverriddenInitialGuess { get; private set; }
			public double InputValue { get; private set; }
			public double LowerBoundConstraint { get; private set; }
			public double UpperBoundConstraint { get; private set; }

			public FitParameterValues(IFitParameterModel model)
				: this()
			{
				_model = model;

				FitParameterType = model.FitParameterType;
				IsInputOverriden = model.IsInputOverriden;
				IsFixed = model.IsFixed;
				OverriddenInitialGuess = model.OverriddenInitialGuess;
				InputValue = model.InputValue;
				LowerBoundConstraint = model.LowerBoundConstraint;
				UpperBoundConstraint = model.UpperBoundConstraint;
			}

			/// <summary>
			/// Compares the snapshot with the live model on input value, fixed flag, override flag
			/// and overridden guess; bounds and type are not compared. double.Equals treats NaN as
			/// equal to NaN, so a NaN input that stays NaN does not count as dirty.
			/// </summary>
			public bool IsDirty()
			{
				if (!_model.InputValue.Equals(InputValue))
					return true;

				if (!_model.IsFixed.Equals(IsFixed) || (_model.IsInputOverriden != IsInputOverriden))
					return true;

				var modelOverriddenInitialGuess = _model.OverriddenInitialGuess;
				var overriddenInitialGuess = OverriddenInitialGuess;

				// Lifted nullable comparison: two nulls are equal, and null against any value
				// differs.
				if (modelOverriddenInitialGuess != overriddenInitialGuess)
					return true;

				return false;
			}
		}

		/// <summary>
		/// A parameter's snapshot paired with the constrained initial guess and bounds computed for
		/// it by the subclass. A parameter whose LowerBound equals its UpperBound is not counted as
		/// needing a fit in ComputeRawFit.
		/// </summary>
		protected struct FitParameterInitializationValues
		{
			public readonly FitParameterValues FitParameterValues;

			public readonly double InitialGuess;

			public readonly double LowerBound;

			public readonly double UpperBound;

			public FitParameterInitializationValues(FitParameterValues fitParameterValues, double initialGuess,
				double lowerBound, double upperBound)
			{
				FitParameterValues = fitParameterValues;
				InitialGuess = initialGuess;
				LowerBound = lowerBound;
				UpperBound = upperBound;
			}
		}

		#endregion Subflavors

		/// <summary>
		/// Subtracted from the number of included points to get the most parameters a fit may vary;
		/// with 5 included points at most 2 parameters can be fitted, otherwise the fit is marked
		/// failed.
		/// </summary>
		protected const int NumberOfAdditionalDataPointsRequired = 3;

		private readonly IDoseResponseSeries _mergedDoseResponseSeriesModel;

		/// <summary>
		/// Kept in the order returned by SortFitParameters; that order is the index order of every
		/// OutputValues and Variances list, of the curve's Parameters, and of the two cached
		/// bound/unbound indices.
		/// </summary>
		public List<IFitParameterModel> CurveParameters { get; private set; }

		public event EventHandler StandardErrorOfTheRegressionChanged;

		private double _standardErrorOfTheRegression;

		/// <summary>
		/// Like the other statistic properties, raises its event only when the value differs.
		/// Because NaN != NaN is true, assigning NaN over NaN raises the event again.
		/// </summary>
		public double StandardErrorOfTheRegression
		{
			get { return _standardErrorOfTheRegression; }
			set
			{
				if (_standardErrorOfTheRegression != value)
				{
					_standardErrorOfTheRegression = value;
					OnStandardErrorOfTheRegressionChanged();
				}
			}
		}

		protected virtual void OnStandardErrorOfTheRegressionChanged()
		{
			EventHandler handler = StandardErrorOfTheRegressionChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		private double _responseAmplitude;

		public double ResponseAmplitude
		{
			get { return _responseAmplitude; }
			private set
			{
				if (_responseAmplitude != value)
				{
					_responseAmplitude = value;
					OnResponseAmplitudeChanged();
				}
			}
		}

		public event EventHandler ResponseAmplitudeChanged;

		protected virtual void OnResponseAmplitudeChanged()
		{
			EventHandler handler = ResponseAmplitudeChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		private double _confidenceInterval;

		public double ConfidenceInterval
		{
			get { return _confidenceInterval; }
			private set
			{
				if (_confidenceInterval != value)
				{
					_confidenceInterval = value;
					OnConfidenceIntervalChanged();
				}
			}
		}

		public event EventHandler ConfidenceIntervalChanged;

		protected virtual void OnConfidenceIntervalChanged()
		{
			EventHandler handler = ConfidenceIntervalChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		private double _reducedChiSquare;

		public double ReducedChiSquare
		{
			get { return _reducedChiSquare; }
			private set
			{
				if (_reducedChiSquare != value)
				{
					_reducedChiSquare = value;
					OnReducedChiSquareChanged();
				}
			}
		}

		public event EventHandler ReducedChiSquareChanged;

		protected virtual void OnReducedChiSquareChanged()
		{
			EventHandler handler = ReducedChiSquareChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		private double _signalToNoise;

		public double SignalToNoise
		{
			get { return _signalToNoise; }
			private set
			{
				if (_signalToNoise != value)
				{
					_signalToNoise = value;
					OnSignalToNoiseChanged();
				}
			}
		}

		public event EventHandler SignalToNoiseChanged;

		protected virtual void OnSignalToNoiseChanged()
		{
			EventHandler handler = SignalToNoiseChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Positions in the sorted CurveParameters of the unbound and bound parameter types; used
		/// both to read the fitted baseline and plateau from OutputValues and in normalization.
		/// </summary>
		private readonly int _indexOfFitParameterUnbound;

		private readonly int _indexOfFitParameterBound;

		/// <summary>
		/// One InputValue change wrapper per curve parameter; each is also among the raw fit's
		/// triggers.
		/// </summary>
		readonly List<PropertyChangedEventWrapper> _listOfInputValueDependencies;
		public readonly ComputationNode<RawFitResultValue> RawFitComputationNode;
		public readonly ComputationNode<FitQualityValue> FitQualityComputationNode;
		public readonly ComputationNode<ListOfXyDoubles> RawFittedCurveComputationNode;
		public readonly ComputationNode<ListOfXyDoubles> NormalizedFittedCurveComputationNode;
		public readonly ComputationNode<List<MergedDoseResponsePointValue>> NormalizedMergedDoseResponseSeriesComputationNode;


		#region static section

		/// <summary>
		/// Numerical back end supplied by each subclass. After ComputeFit, OutputValues and
		/// Variances must have one entry per curve parameter, because StoreFitResultsOnModel
		/// rejects any other count.
		/// </summary>
		protected abstract class Fitter
		{
			public bool FitFailed { get; protected set; }

			public List<double> OutputValues { get; protected set; }

			public List<double> Variances { get; protected set; }

			public abstract void ComputeFit(List<FitParameterInitializationValues> parametersToFit,
				IList<FitParameterInitializationValues> fitParameterInitializationValues,
				IList<MergedDoseResponsePointValue> mergedDoseResponseSeriesWithoutOutliers);
		}

		public abstract FitEquationType FitEquationType { get; }

		protected abstract FitParameterType FitParameterTypeUnbound { get; }

		protected abstract FitParameterType FitParameterTypeBound { get; }

		public abstract FitParameterType FitParameterTypeMainResult { get; }

		protected abstract Curve CurveWithAllParameters { get; }

		/// <summary>
		/// Fits a quadratic polynomial to equal-length fixed x/y vectors and discards the result;
		/// it runs from the static constructor before any model is created.
		/// </summary>
		private static void DummyFitting()
		{
			var y = Vector.Create(
				0.11019, 0.21956, 0.32949, 0.43899, 0.54803, 0.65694, 0.76562,
				0.87487, 0.98292, 1.09146, 1.20001, 1.30822, 1.41599, 1.52399,
				1.63194, 1.73947, 1.84646, 1.95392, 2.06128, 2.16844, 0.11052,
				0.22018, 0.32939, 0.43886, 0.54798, 0.65739, 0.76596, 0.87474,
				0.983, 1.0915, 1.20004, 1.30818, 1.41613, 1.52408, 1.63159,
				1.73965, 1.84696, 1.95445, 2.06177, 2.16829);
			var x = Vector.Create(
				150d, 300d, 450d, 600d, 750d, 900d, 1050d, 1200d, 1350d,
				1500d, 1650d, 1800d, 1950d, 2100d, 2250d, 2400d, 2550d,
				2700d, 2850d, 3000d, 150d, 300d, 450d, 600d, 750d, 900d,
				1050d, 1200d, 1350d, 1500d, 1650d, 1800d, 1950d, 2100d,
				2250d, 2400d, 2550d, 2700d, 2850d, 3000d);
			var fitter = new LinearCurveFitter
			{
				Curve = new Polynomial(2),
				XValues = x,
				YValues = y
			};
			fitter.Fit();
		}

		static FitEquationBaseModel()
		{
			//just in order to have fitting called once and then fast
			DummyFitting();
		}

		/// <summary>
		/// Rebuilds a model from stored parameters. The collection must be non-empty and all its
		/// parameters must share one equation type, which picks the concrete model.
		/// </summary>
		public static FitEquationBaseModel LoadFitEquationModel(ICollection<FitParameter> renletiaFitParameters,
			IReadOnlyPropertyWrapper<IResponseEvaluatorModel> evaluationStrategyDetailsSource,
			IDoseResponseSeries mergedDoseResponseSeriesModel)
		{
			if (renletiaFitParameters == null)
				throw new ArgumentNullException("renletiaFitParameters");

			if (!renletiaFitParameters.Any())
				throw new ArgumentException("Collection of FitParameter is empty");

			// Distinct equation types across the parameters; any count other than one is rejected
			// before the factory runs.
			var fitEquationTypes = renletiaFitParameters.Select(fp => fp.FitParameterType.FitEquationType).Distinct().ToList();

			if (fitEquationTypes.Count() != 1)
				throw new ArgumentException("Collection of FitParameter is heterogeneous: multiple FitEquationTypes");

			var fitEquationType = fitEquationTypes.First();

			return FitEquationModelFactory(fitEquationType, evaluationStrategyDetailsSource, mergedDoseResponseSeriesModel,
				renletiaFitParameters);
		}

		/// <summary>
		/// Creates a model with fresh default parameters; passing null for renletiaFitParameters
		/// makes the constructor build one parameter for each type of this equation.
		/// </summary>
		public static FitEquationBaseModel CreateNewFitEquationModel(FitEquationType fitEquationType,
			IReadOnlyPropertyWrapper<IResponseEvaluatorModel> evaluationStrategyDetailsSource,
			IDoseResponseSeries mergedDoseResponseSeriesModel)
		{
			return fitEquationType == null
				? null
				: FitEquationModelFactory(fitEquationType, evaluationStrategyDetailsSource, mergedDoseResponseSeriesModel, null);
		}

		private static FitEquationBaseModel FitEquationModelFactory(FitEquationType fitEquationType,
			IReadOnlyPropertyWrapper<IResponseEvaluatorModel> evaluationStrategyDetailsSource,
			IDoseResponseSeries mergedDoseResponseSeriesModel,
			ICollection<FitParameter> renletiaFitParameters)
		{
			// Only kd and hill have concrete models; unknown and any other value give null, so
			// callers of both factories must handle a null model.
			switch ((FitEquationType.FitEquationTypes)fitEquationType)
			{
				case FitEquationType.FitEquationTypes.kd:
					return new KdFitEquationModel(mergedDoseResponseSeriesModel, evaluationStrategyDetailsSource,
						renletiaFitParameters);

				case FitEquationType.FitEquationTypes.hill:
					return new HillFitEquationModel(mergedDoseResponseSeriesModel, evaluationStrategyDetailsSource,
						renletiaFitParameters);

				case FitEquationType.FitEquationTypes.unknown:
					return null;

				default:
					return null;
			}
		}

		#endregion static section

		/// <summary>
		/// Order matters here. Parameters are created and sorted first, then the bound/unbound
		/// indices are looked up, and only then are the nodes built, each after the nodes it
		/// depends on. The abstract members called here (FitEquationType, SortFitParameters and the
		/// two bound types) run in the subclass before its own constructor body, so they must not
		/// rely on state set there.
		/// </summary>
		protected FitEquationBaseModel(IDoseResponseSeries mergedDoseResponseSeriesModel,
			IReadOnlyPropertyWrapper<IResponseEvaluatorModel> evaluationStrategyDetailsSource,
			ICollection<FitParameter> renletiaFitParameters)
		{
			var initializeFromDb = renletiaFitParameters != null;

			if (initializeFromDb)
			{
				// Same homogeneity rule as LoadFitEquationModel, enforced again because subclasses
				// can be constructed directly.
				if (renletiaFitParameters.Select(fp => fp.FitParameterType.FitEquationType).Distinct().Count() != 1)
				{
					throw new ArgumentException("FitEquationBaseModel constructor was given a list of RENLETIA.FitParameter objects " +
																			"with heterogeneous fit-equation-types!", "renletiaFitParameters");
				}

				//initialize with renletia data
				CurveParameters = renletiaFitParameters.Select(fitParameter =>
					new FitParameterModel(fitParameter, evaluationStrategyDetailsSource)).Cast<IFitParameterModel>().ToList();
			}
			else
			{
				//initialize new curve parameters
				CurveParameters = new List<IFitParameterModel>();
				// Walks every parameter type and keeps those whose equation type equals this
				// model's, e.g. a kd model gets only the kd parameter types, each wrapped in a new
				// empty FitParameter.
				foreach (var fitParameterType in Enum.GetValues(typeof(FitParameterType.FitParameterTypes)).Cast<FitParameterType.FitParameterTypes>())
				{
					var fitParameterTypeModel = (FitParameterType)fitParameterType;
					if (fitParameterTypeModel.FitEquationType.Equals(FitEquationType))
					{
						var renletiaFitParameter = new FitParameter { FitParameterType = fitParameterTypeModel };
						CurveParameters.Add(new FitParameterModel(renletiaFitParameter, evaluationStrategyDetailsSource));
					}
				}
			}

			CurveParameters = SortFitParameters(CurveParameters).ToList();

			// First throws if the sorted parameters lack the unbound or bound type, so every
			// equation's parameter set must contain both.
			_indexOfFitParameterUnbound =
				CurveParameters.IndexOf(CurveParameters.First(x => x.FitParameterType == FitParameterTypeUnbound));
			_indexOfFitParameterBound =
				CurveParameters.IndexOf(CurveParameters.First(x => x.FitParameterType == FitParameterTypeBound));

			_mergedDoseResponseSeriesModel = mergedDoseResponseSeriesModel;

			List<IValueChangedTrigger> rawFitComputationDependencies = new List<IValueChangedTrigger>();
			Task<RawFitResultValue> prelimTaskToPerformAndModelInitialization = null;

			#region initialize model with data from renletia

			// When loading, the stored outputs stand in as the first raw fit result instead of
			// re-fitting at once. The fit counts as failed if any stored output is NaN, and the
			// fitted-parameter count is the number of non-fixed parameters.
			if (initializeFromDb)
			{
				//after loading the curveparameters from the renletia ...
				bool fitFailed = CurveParameters.Any(fpm => double.IsNaN(fpm.OutputValue));
				// The merged-series computation is started before Task.Run so the preliminary task
				// only awaits its result.
				var mergedDoseResponseComputationTask = _mergedDoseResponseSeriesModel.MergedDoseResponseSeriesComputationNode.GetOrComputeValueAsync();
				prelimTaskToPerformAndModelInitialization = Task.Run(async () =>
				{
					var mergedDoseResponseSeries = await mergedDoseResponseComputationTask.ConfigureAwait(false);
					return new RawFitResultValue(
						fitFailed,
						CurveParameters.Count(fpm => !fpm.IsFixed),
						CurveParameters.Select(fpm => fpm.OutputValue),
						mergedDoseResponseSeries,
						CurveParameters.Select(fpm => fpm.Variance));
				});
			}

			#endregion initialize model with data from renletia

			// The raw fit depends on the merged series plus four properties of every curve
			// parameter; a change in any of them triggers a new fit.
			rawFitComputationDependencies.Add(mergedDoseResponseSeriesModel.MergedDoseResponseSeriesComputationNode);

			_listOfInputValueDependencies = new List<PropertyChangedEventWrapper>();

			foreach (var fitParameterModel in CurveParameters)
			{
				var inputValueDependency = PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(fitParameterModel,
					() => fitParameterModel.InputValue);
				_listOfInputValueDependencies.Add(inputValueDependency);
				rawFitComputationDependencies.Add(inputValueDependency);

				rawFitComputationDependencies.Add(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(fitParameterModel,
					() => fitParameterModel.IsFixed));

				rawFitComputationDependencies.Add(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(fitParameterModel,
					() => fitParameterModel.IsInputOverriden));

				rawFitComputationDependencies.Add(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(fitParameterModel,
					() => fitParameterModel.OverriddenInitialGuess));
			}
			// Only the loaded model gets the preliminary task, so a new model computes its first
			// result with ComputeRawFit.
			if (initializeFromDb)
			{
				RawFitComputationNode = new ComputationNode<RawFitResultValue>(ComputeRawFit, rawFitComputationDependencies,
					prelimTaskToPerformAndModelInitialization);
			}
			else
			{
				RawFitComputationNode = new ComputationNode<RawFitResultValue>(ComputeRawFit, rawFitComputationDependencies);
			}

			FitQualityComputationNode = new ComputationNode<FitQualityValue>(ComputeFitQuality,
				new List<IValueChangedTrigger> { RawFitComputationNode });

			// Pulls the first quality result into the statistic properties, then repeats this on
			// every change of the quality node.
			UpdateFitQualityStatistics();
			FitQualityComputationNode.ValueChanged +=
				(sender, args) => UpdateFitQualityStatistics();

			#region create computation nodes for additional plot data

			// The normalized series and normalized curve also depend on CurrentNormalizationMode,
			// so switching mode recomputes them without re-fitting.
			NormalizedMergedDoseResponseSeriesComputationNode = new ComputationNode<List<MergedDoseResponsePointValue>>(ComputeNormalizationOfMergedDoseResponseSeries,
				new List<IValueChangedTrigger> 
				{ 
					RawFitComputationNode,
					PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(this, () => CurrentNormalizationMode),
				});

			RawFittedCurveComputationNode = new ComputationNode<ListOfXyDoubles>(ComputeRawFittedCurve,
				new List<IValueChangedTrigger> { RawFitComputationNode});

			NormalizedFittedCurveComputationNode = new ComputationNode<ListOfXyDoubles>(ComputeNormalizationOfFittedCurve,
				new List<IValueChangedTrigger> 
				{ 
					RawFittedCurveComputationNode,
					PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(this, () => CurrentNormalizationMode),
				});
			#endregion create computation nodes for additional plot data
		}

		/// <summary>
		/// Forces the raw fit to be current before each parameter writes itself, so outputs stored
		/// by StoreFitResultsOnModel (when the inputs did not change during the fit) are included.
		/// </summary>
		public void Save(TransactionScope transactionScope, RenletiaBase fittedEntity)
		{
			RawFitComputationNode.GetOrComputeValue();
			foreach (var fitParameterModel in CurveParameters)
			{
				fitParameterModel.Save(transactionScope, fittedEntity);
			}
		}

		/// <summary>
		/// Here we store the results from the raw fit on the fit model's fit equation parameters.
		/// </summary>
		/// <param name="fitFailed">If true, the raw fit failed. This method then assigns NaN to all output values of the fit equation parameters</param>
		/// <param name="fitParameterInitializationValues">Initialization values of the fit equation parameters, in the order of the curve parameters</param>
		/// <param name="fitOutputValues">If fitFailed is false, this parameter contains the raw fit's output values which then get assigned to the parameters</param>
		/// <param name="variances">Variances of the fitted parameters</param>
		private void StoreFitResultsOnModel(bool fitFailed,
			IList<FitParameterInitializationValues> fitParameterInitializationValues, IList<double> fitOutputValues,
			IList<double> variances)
		{
			// All three lists must line up one-to-one with CurveParameters by index; a length
			// mismatch throws before any parameter is changed.
			if (CurveParameters.Count != fitParameterInitializationValues.Count)
				throw new ArgumentOutOfRangeException("fitParameterInitializationValues");

			if (CurveParameters.Count != fitOutputValues.Count)
				throw new ArgumentOutOfRangeException("fitOutputValues");

			if (CurveParameters.Count != variances.Count)
				throw new ArgumentOutOfRangeException("variances");

			// InputValue is one of RawFitComputationNode's triggers, so all writes happen inside
			// the node's freeze scope, which is disposed only after every parameter is written.
			using (RawFitComputationNode.FreezeComputationAndHACKLikeANinja())
			{
				for (int i = 0; i < fitParameterInitializationValues.Count; i++)
				{
					FitParameterInitializationValues fpiv = fitParameterInitializationValues[i];
					// A parameter without an override gets the computed initial guess as its new
					// input; an overridden input is left untouched.
					if (!fpiv.FitParameterValues.IsInputOverriden)
						CurveParameters[i].InputValue = fpiv.InitialGuess;

					// Fixed parameters take their initial guess as output and keep their previous
					// Variance; only non-fixed parameters get fitted outputs, or NaN for both
					// output and variance when the fit failed.
					if (fpiv.FitParameterValues.IsFixed)
					{
						CurveParameters[i].OutputValue = fpiv.InitialGuess;
					}
					else
					{
						CurveParameters[i].OutputValue = fitFailed ? double.NaN : fitOutputValues[i];
						CurveParameters[i].Variance = fitFailed ? double.NaN : variances[i];
					}
				}
			}
		}

		#region my stuff

		/// <summary>
		/// Snapshots the parameters, keeps only Included points, asks the subclass for constrained
		/// guesses and bounds, then chooses one of three paths: no free parameters, too few points,
		/// or a real fit on a worker thread. Results go back to the parameter models only if no
		/// snapshot is dirty, but are always returned.
		/// </summary>
		private async Task<RawFitResultValue> ComputeRawFit()
		{
			var fitParameters = CurveParameters.Select(parameter => new FitParameterValues(parameter)).ToList();
			var mergedDoseResponseSeries =
				await _mergedDoseResponseSeriesModel.MergedDoseResponseSeriesComputationNode.GetOrComputeValueAsync();
			var mergedDoseResponseSeriesWithoutOutliers = mergedDoseResponseSeries
				.Where(mdrpv => mdrpv.Includance == ItemIncludanceInAnalysisState.Included).ToList();
			var doseValues = mergedDoseResponseSeriesWithoutOutliers.Select(p => p.Dose).ToArray();
			var responseValues = mergedDoseResponseSeriesWithoutOutliers.Select(p => p.ResponseAverage).ToArray();

			//save the constrained initial guess for each parameter
			IList<FitParameterInitializationValues> fitParameterInitializationValues =
				ComputeFitParameterInitializationValues(fitParameters, new ListOfXyDoubles(doseValues, responseValues));
			bool fitFailed = false;
			// NaN defaults stay in place when the fit is rejected for too many parameters.
			IList<double> outputValues = Enumerable.Repeat(double.NaN, fitParameterInitializationValues.Count).ToList();
			IList<double> variances = Enumerable.Repeat(double.NaN, fitParameterInitializationValues.Count).ToList();

			int maximumResidualDegrees = mergedDoseResponseSeriesWithoutOutliers.Count() - NumberOfAdditionalDataPointsRequired;
			// Counts parameters whose bounds differ. For example, 3 such parameters with 8
			// included points (limit 5) are fitted, while 3 with 5 points (limit 2) fail.
			int numberOfParametersThatNeedToBeFitted =
				fitParameterInitializationValues.Count(fpiv => !fpiv.LowerBound.Equals(fpiv.UpperBound));
			if (numberOfParametersThatNeedToBeFitted == 0)
			{
				//we can't call fitter.ComputeFit, for numberOfParametersThatNeedToBeFitted == 0 leads to strange numerical results
				outputValues = fitParameterInitializationValues.Select(fpiv => fpiv.InitialGuess).ToList();
			}
			else if (numberOfParametersThatNeedToBeFitted > maximumResidualDegrees)
			{
				//too many parameters
				fitFailed = true;
			}
			else
			{
				//the actual fitting
				await Task.Run(() =>
				{
					//constrained parameters that are not fixed go into the fitter
					var parametersToFit = fitParameterInitializationValues.Where(fpiv => !fpiv.FitParameterValues.IsFixed).ToList();
					var fitter = GetFitter();
					fitter.ComputeFit(parametersToFit, fitParameterInitializationValues, mergedDoseResponseSeriesWithoutOutliers);
					fitFailed = fitter.FitFailed;
					outputValues = fitter.OutputValues;
					variances = fitter.Variances;
				});
			}

			// Awaiting the merged series and the fit lets the live parameters change; storing
			// stale results would overwrite newer inputs, while the next recomputation picks up
			// those changes anyway.
			if (!fitParameters.Any(fitParameter => fitParameter.IsDirty()))
			{
				//store only if fitting was based on unchanged fitparameters
				StoreFitResultsOnModel(fitFailed, fitParameterInitializationValues, outputValues, variances);
			}

			return new RawFitResultValue(fitFailed, numberOfParametersThatNeedToBeFitted, outputValues,
				mergedDoseResponseSeries, variances);
		}

		private async Task<ListOfXyDoubles> ComputeRawFittedCurve()
		{
			var rawFitResult = await RawFitComputationNode.GetOrComputeValueAsync().ConfigureAwait(false);
			return
				GenerateRawFittedCurve(rawFitResult);
		}

		/// <summary>
		/// Returns an empty curve when the fit failed, any output is NaN or there are no points.
		/// Otherwise it evaluates a clone of the full curve with the fitted parameters at
		/// geometrically spaced doses from a fifth of the smallest non-zero dose to ten times the
		/// largest.
		/// </summary>
		private ListOfXyDoubles GenerateRawFittedCurve(RawFitResultValue rawFitResult)
		{
			var fittedCurveReturn = new ListOfXyDoubles();
			if (rawFitResult.FitFailed || rawFitResult.OutputValues.Any(double.IsNaN))
			{
				return fittedCurveReturn;
			}

			var doseValues = rawFitResult.ListOfFittedDoseResponsePointValues.Select(mdrpv => mdrpv.NonZeroDose).ToList();
			if (!doseValues.Any())
			{
				return fittedCurveReturn;
			}

			var curveWithAllParameters = CurveWithAllParameters.Clone() as Curve;
			if (curveWithAllParameters == null)
				return fittedCurveReturn;

			// Writes outputs into the clone by index, relying on the curve's parameter order
			// matching CurveParameters.
			for (int i = 0; i < curveWithAllParameters.Parameters.Count; i++)
				curveWithAllParameters.Parameters[i] = rawFitResult.OutputValues[i];

			var minValue = doseValues.Min() / 5;
			var maxValue = doseValues.Max() * 10;
			// Step factor 1.1 per point; e.g. doses 1 to 100 give the range 0.2 to 1000, log base
			// 1.1 of 5000 is about 89.4, so capacity 90.
			fittedCurveReturn.Capacity = (int)Math.Ceiling(Math.Log(maxValue / minValue, 1.1));
			for (var i = minValue; i < maxValue; i = i * 1.1)
			{
				fittedCurveReturn.Add(new XyPoint<double, double>(i, curveWithAllParameters.ValueAt(i)));
			}

			return fittedCurveReturn;
		}

		/// <summary>
		/// Evaluates the fitted curve at each included point to get residuals, then derives the
		/// error sum, the residual standard deviation, the regression standard error, the
		/// confidence interval, the amplitude, signal-to-noise and the reduced chi-square.
		/// </summary>
		private async Task<FitQualityValue> ComputeFitQuality()
		{
			var rawFitResult = await RawFitComputationNode.GetOrComputeValueAsync().ConfigureAwait(false);
			var fittedMergedDoseResponseSeriesWithoutOutliers = rawFitResult.ListOfFittedDoseResponsePointValues
				.Where(mdrpv => mdrpv.Includance == ItemIncludanceInAnalysisState.Included).ToList();

			if (rawFitResult.FitFailed || rawFitResult.OutputValues.Any(double.IsNaN) ||
				!fittedMergedDoseResponseSeriesWithoutOutliers.Any())
				return new FitQualityValue();

			//count of dose/response/stDev - number of fitting parameters
			var residualDegreesOfFreedom = fittedMergedDoseResponseSeriesWithoutOutliers.Count -
											rawFitResult.NumberOfFittedParameters;

			var curveWithAllParameters = CurveWithAllParameters.Clone() as Curve;
			if (curveWithAllParameters == null)
				return new FitQualityValue();
			for (int i = 0; i < curveWithAllParameters.Parameters.Count; i++)
				curveWithAllParameters.Parameters[i] = rawFitResult.OutputValues[i];

			//residual = y - f(a,x)
			var residuals =
				fittedMergedDoseResponseSeriesWithoutOutliers.Select(
					mdrpv => mdrpv.ResponseAverage - curveWithAllParameters.ValueAt(mdrpv.Dose)).ToList();
			//sumSquares = Sum((y - f(a,x))^2)
			var sumSquaresDueToError = residuals.Sum(residual => Math.Pow(residual, 2));
			// The residuals' own standard deviation, used as the noise term for signal-to-noise.
			var standardDeviationOfResiduals = new BasicStats(residuals).StdDev;

			//sqrt(sumSquares(y - f(a,x))^2)/degreesOfFreedom)
			var standardErrorOfTheRegression =
				Math.Sqrt(sumSquaresDueToError / residualDegreesOfFreedom);

			var confidenceInterval = CalculateConfidenceInterval(rawFitResult);

			double responseAmplitude;
			double signalToNoise;
			if (rawFitResult.FitFailed)
			{
				responseAmplitude = double.NaN;
				signalToNoise = double.NaN;
			}
			else
			{
				// Amplitude is the absolute gap between the fitted bound and unbound values; e.g.
				// unbound 100 and bound 160 give 60, and a residual standard deviation of 4 gives
				// signal-to-noise 15.
				var high = rawFitResult.OutputValues[_indexOfFitParameterBound];
				var low = rawFitResult.OutputValues[_indexOfFitParameterUnbound];
				responseAmplitude = Math.Abs(low - high);
				signalToNoise = responseAmplitude / standardDeviationOfResiduals;
			}

			var reducedChiSquare = CalculateReducedChiSquare(fittedMergedDoseResponseSeriesWithoutOutliers, curveWithAllParameters,
				residualDegreesOfFreedom);

			return new FitQualityValue(
				rawFitResult.NumberOfFittedParameters,
				residualDegreesOfFreedom,
				sumSquaresDueToError,
				standardErrorOfTheRegression,
				confidenceInterval,
				reducedChiSquare,
				standardDeviationOfResiduals,
				responseAmplitude,
				signalToNoise
			);
		}

		/// <summary>
		/// Rebuilds the raw curve from the fit result instead of reading
		/// RawFittedCurveComputationNode, then rescales only the Y values. DeltaFNorm subtracts the
		/// unbound value; FractionBound maps unbound to 0 and bound to 1.
		/// </summary>
		private async Task<ListOfXyDoubles> ComputeNormalizationOfFittedCurve()
		{
			var rawFitResult = await RawFitComputationNode.GetOrComputeValueAsync().ConfigureAwait(false);

			var rawFittedCurve = GenerateRawFittedCurve(rawFitResult);

			// An empty raw curve (failed fit) stays empty in every mode.
			switch (CurrentNormalizationMode)
			{
				case NormalizationModes.Fnorm:
					return rawFittedCurve;

				case NormalizationModes.DeltaFNorm:
					var unbound = rawFitResult.OutputValues[_indexOfFitParameterUnbound];
					return new ListOfXyDoubles(rawFittedCurve.XValues,
						rawFittedCurve.Select(p => p.Y - unbound));

				case NormalizationModes.FractionBound:
					var unboundForFractionBound = rawFitResult.OutputValues[_indexOfFitParameterUnbound];
					var boundForFractionBound = rawFitResult.OutputValues[_indexOfFitParameterBound];
					return new ListOfXyDoubles(rawFittedCurve.XValues,
						rawFittedCurve.Select(p => (p.Y - unboundForFractionBound) / (boundForFractionBound - unboundForFractionBound)));


				default:
					throw new ArgumentException("Normalization should never be null");
			}
		}

		/// <summary>
		/// Applies the same mode transforms to the measured points. In FractionBound mode the
		/// standard deviation is divided by the absolute bound-unbound span; e.g. unbound 100,
		/// bound 160, response 130 with deviation 6 become 0.5 and 0.1. Fnorm returns the raw-fit
		/// list itself, not a copy.
		/// </summary>
		private async Task<List<MergedDoseResponsePointValue>> ComputeNormalizationOfMergedDoseResponseSeries()
		{
			var rawFitResult = await RawFitComputationNode.GetOrComputeValueAsync().ConfigureAwait(false);

			switch (CurrentNormalizationMode)
			{
				case NormalizationModes.Fnorm:
					return rawFitResult.ListOfFittedDoseResponsePointValues;

				case NormalizationModes.DeltaFNorm:
					var unbound = rawFitResult.OutputValues[_indexOfFitParameterUnbound];
					return rawFitResult.ListOfFittedDoseResponsePointValues.Select(mdrpv =>
						new MergedDoseResponsePointValue(mdrpv.Dose,
							mdrpv.ResponseAverage - unbound,
							mdrpv.ResponseStdDev,
							mdrpv.Includance,
							mdrpv.NumberOfMergedDoseResponsePoints)).ToList();

				case NormalizationModes.FractionBound:
					var unboundForFractionBound = rawFitResult.OutputValues[_indexOfFitParameterUnbound];
					var boundForFractionBound = rawFitResult.OutputValues[_indexOfFitParameterBound];
					return rawFitResult.ListOfFittedDoseResponsePointValues.Select(mdrpv =>
						new MergedDoseResponsePointValue(mdrpv.Dose,
							(mdrpv.ResponseAverage - unboundForFractionBound) / (boundForFractionBound - unboundForFractionBound),
							mdrpv.ResponseStdDev / Math.Abs(boundForFractionBound - unboundForFractionBound),
							mdrpv.Includance,
							mdrpv.NumberOfMergedDoseResponsePoints)).ToList();

				default:
					throw new ArgumentException("Normalization should never be null");
			}
		}

		/// <summary>
		/// Looks up the main-result parameter's position and turns its variance into sqrt(factor *
		/// variance) using the first significance factor; e.g. variance 0.04 gives 0.2. Returns NaN
		/// if that type is absent or nothing was fitted.
		/// </summary>
		private double CalculateConfidenceInterval(RawFitResultValue rawFitResult)
		{
			var confidenceInterval = double.NaN;

			var foundElm = CurveParameters.FindIndex(p => p.FitParameterType == FitParameterTypeMainResult);

			if (foundElm > -1 && rawFitResult.NumberOfFittedParameters > 0)
			{
				var variance = rawFitResult.Variances[foundElm];
				var significanceFactors = new[] { 1d, 2.71, 4.61, 6.25, 7.78 };
				confidenceInterval = Math.Sqrt(significanceFactors[0] * variance);
			}
			return confidenceInterval;
		}

		/// <summary>
		/// Divides each point's residual by its response standard deviation, squares it, sums over
		/// the included points and divides by the degrees of freedom; e.g. residuals 1 and -2 with
		/// deviations 1 and 2 give 1 + 1 = 2, over 1 degree of freedom 2.
		/// </summary>
		private double CalculateReducedChiSquare(IEnumerable<MergedDoseResponsePointValue> nonOutlierMergedDoseResponsePoints,
			Curve curve, int residualDegreesOfFreedom)
		{
			var chiSums =
				nonOutlierMergedDoseResponsePoints.Select(
					mdrvp =>
					{
						var response = (mdrvp.ResponseAverage - curve.ValueAt(mdrvp.Dose));
						var stdDev = mdrvp.ResponseStdDev;
						var quotient = response / stdDev;
						return quotient * quotient;
					});

			return chiSums.Sum() / residualDegreesOfFreedom;
		}

		#endregion my stuff

		protected abstract Fitter GetFitter();

		/// <summary>
		/// Its order becomes the index order of CurveParameters, the curve's Parameters and all
		/// result lists, so it must match the order of CurveWithAllParameters.
		/// </summary>
		protected abstract IEnumerable<IFitParameterModel> SortFitParameters(ICollection<IFitParameterModel> unsortedFitParameters);

		/// <summary>
		/// Must return one entry per parameter, in CurveParameters order, with the constrained
		/// initial guess and bounds; equal bounds mark a parameter as not to be fitted.
		/// </summary>
		protected abstract IList<FitParameterInitializationValues> ComputeFitParameterInitializationValues(
			ICollection<FitParameterValues> fitParameters,
			ListOfXyDoubles rawData);

		#region update-fit-quality

		/// <summary>
		/// async void, so it runs without the caller waiting; the properties change once the
		/// quality node's value is available, and each setter raises its own change event.
		/// </summary>
		private async void UpdateFitQualityStatistics()
		{
			FitQualityValue fitQuality = await FitQualityComputationNode.GetOrComputeValueAsync();

			StandardErrorOfTheRegression = fitQuality.StandardErrorOfTheRegression;
			ConfidenceInterval = fitQuality.ConfidenceInterval;
			ReducedChiSquare = fitQuality.ReducedChiSquare;
			ResponseAmplitude = fitQuality.ResponseAmplitude;
			SignalToNoise = fitQuality.SignalToNoise;
		}

		#endregion update-fit-quality

		#region Normalization

		public event EventHandler CurrentNormalizationModeChanged;
		private NormalizationModes _currentNormalizationMode;

		/// <summary>
		/// Changing the mode triggers the normalized series and normalized curve nodes through
		/// their property wrappers.
		/// </summary>
		public NormalizationModes CurrentNormalizationMode
		{
			get { return _currentNormalizationMode; }
			set
			{
				if (_currentNormalizationMode != value)
				{
					_currentNormalizationMode = value;
					OnCurrentNormalizationModeChanged();
				}
			}
		}

		public void OnCurrentNormalizationModeChanged()
		{
			var handler = CurrentNormalizationModeChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		#endregion Normalization
	}
}
