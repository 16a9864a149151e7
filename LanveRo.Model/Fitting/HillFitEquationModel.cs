/*
 * Fits a four-parameter Hill dose-response curve. Starting values and search bounds for hill_u,
 * hill_b, hill_e and hill_s are derived from the raw data sorted by dose, and the nested
 * HillFitter then runs a bounded nonlinear least-squares fit over only the parameters that are not
 * fixed. HillCurve evaluates the curve and its partial derivatives, reading free parameters from
 * the optimizer's compacted vector and fixed ones from their initial guesses. The u, b, e, s order
 * given by SortFitParameters is the order that the curve's index layout and the fitter's output
 * lists both depend on. After fitting, the fixed values are inserted back so the results line up
 * with the full parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics;
using Extreme.Mathematics.Curves;
using Extreme.Mathematics.Curves.Nonlinear;
using Extreme.Mathematics.LinearAlgebra;
using Extreme.Statistics;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Types;
using BrinoZo;
using BrinoZo.PropertyWrapper;

// ReSharper disable ConvertIfStatementToReturnStatement
namespace LanveRo.Model.Fitting
{
    /// <summary>
    /// Hill specialization of the fit model: it supplies the parameter types, their initial guesses
    /// and bounds, the parameter order and the fitter.
    /// </summary>
    public class HillFitEquationModel : FitEquationBaseModel
    {
        #region abstract member implementation

        public sealed override FitEquationType FitEquationType
        {
            get { return (FitEquationType)FitEquationType.FitEquationTypes.hill; }
        }

        protected override FitParameterType FitParameterTypeUnbound
        {
            get { return (FitParameterType)FitParameterType.FitParameterTypes.hill_u; }
        }

        protected override FitParameterType FitParameterTypeBound
        {
            get { return (FitParameterType)FitParameterType.FitParameterTypes.hill_b; }
        }

        public override FitParameterType FitParameterTypeMainResult
        {
            // The hill_e parameter, the dose at which the curve is half-way between hill_u and
            // hill_b, is the reported main result.
            get { return (FitParameterType)FitParameterType.FitParameterTypes.hill_e; }
        }

        #endregion

        #region ctor

        public HillFitEquationModel(IDoseResponseSeries mergedDoseResponseSeriesModel, IReadOnlyPropertyWrapper<IResponseEvaluatorModel> evaluationStrategyDetailsSource, ICollection<FitParameter> renletiaFitParameters)
            : base(mergedDoseResponseSeriesModel, evaluationStrategyDetailsSource, renletiaFitParameters)
        {
        }

        #endregion

        #region abstract member overrides

        protected override IList<FitParameterInitializationValues> ComputeFitParameterInitializationValues(ICollection<FitParameterValues> fitParameters, ListOfXyDoubles rawData)
        {
            return ComputeFitParameterInitializationValuesInternal(fitParameters, rawData);
        }

        protected override Fitter GetFitter()
        {
            // A new fitter is created on each call, so fit results and the failure flag are not
            // carried over between fits.
            return new HillFitter();
        }

        #region private static methods

        /// <summary>
        /// Builds one initialization entry per parameter, in the order of fitParameters. Each entry
        /// holds an initial guess clamped to the parameter's constraints and a lower and upper
        /// search bound, which collapse onto the guess for fixed parameters.
        /// </summary>
        static IList<FitParameterInitializationValues> ComputeFitParameterInitializationValuesInternal(ICollection<FitParameterValues> fitParameters, ListOfXyDoubles rawData)
        {
            var fitEquationInitialParameterValues = new List<FitParameterInitializationValues>();

            // Sorting by dose makes First and Last the points with the lowest and highest dose,
            // which the hill_u and hill_b estimates rely on.
            var orderedRawData = rawData.OrderBy(p => p.X).ToListOfXyDoubles();

            foreach (FitParameterValues fitParameterValues in fitParameters)
            {
                double initialValue;
                // A user-entered or fixed value is taken as given, but it is still clamped to the
                // constraints further down.
                if (fitParameterValues.IsInputOverriden || fitParameterValues.IsFixed)
                {
                    initialValue = fitParameterValues.InputValue;
                }
                else if (orderedRawData.Count == 0)
                {
                    // With no data points there is nothing to estimate from, so 1 is used for
                    // every non-fixed, non-overridden parameter.
                    initialValue = 1;
                }
                else
                {
                    // Compute value for initialization from data or assign default (none found so far)
                    int numberOfSignificantDigits;
                    switch ((FitParameterType.FitParameterTypes)fitParameterValues.FitParameterType)
                    {
                        case FitParameterType.FitParameterTypes.hill_u:
                            // The response at the lowest dose is the guess for hill_u, because the
                            // curve equals hill_u at zero dose when the slope is positive.
                            initialValue = orderedRawData.First().Y;
                            numberOfSignificantDigits = 3;
                            break;
                        case FitParameterType.FitParameterTypes.hill_b:
                            // The response at the highest dose is the guess for hill_b, the value
                            // the curve approaches at large doses when the slope is positive.
                            initialValue = orderedRawData.Last().Y;
                            numberOfSignificantDigits = 3;
                            break;
                        case FitParameterType.FitParameterTypes.hill_e:
                            // This is the geometric mean of the smallest and largest dose. For
                            // doses 0.01 to 100, the logs -2 and 2 average to 0, giving 1. A
                            // smallest dose of 0 makes Log10 return negative infinity, so the
                            // guess becomes 0 before clamping.
                            initialValue = System.Math.Pow(10, (System.Math.Log10(orderedRawData.XValues.Max()) + System.Math.Log10(orderedRawData.XValues.Min())) / 2);
                            numberOfSignificantDigits = 2;
                            break;
                        case FitParameterType.FitParameterTypes.hill_s:
                            initialValue = 1.8;
                            numberOfSignificantDigits = 2;
                            break;
                        default:
                            initialValue = fitParameterValues.InputValue;
                            numberOfSignificantDigits = 5;
                            break;
                    }
                    // Rounding to 3 or 2 significant digits turns, for example, 0.316227 into 0.32
                    // for hill_e.
                    initialValue = initialValue.RoundToSignificantDigits(numberOfSignificantDigits);
                }

                // Clamping keeps lower bound <= guess <= upper bound, which the fitting process
                // assumes, as the comment below states.
                if (initialValue < fitParameterValues.LowerBoundConstraint)
                {
                    initialValue = fitParameterValues.LowerBoundConstraint;
                }
                if (initialValue > fitParameterValues.UpperBoundConstraint)
                {
                    initialValue = fitParameterValues.UpperBoundConstraint;
                }

                // Fitting process will takes the initial guesses and assumes that lower bound <= initial guess <= upper bound.
                // Fitting process will result in optimized parameter values in the same order by type.
                double lowerBound = fitParameterValues.IsFixed ? initialValue : fitParameterValues.LowerBoundConstraint;
                // For a free hill_e with data, the search range spans two decades beyond the
                // observed doses and replaces the configured constraints. For doses 0.1 to 50 this
                // gives 0.001 to 5000. The guess was clamped to the configured constraints, not to
                // this range.
                if ((FitParameterType.FitParameterTypes) fitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.hill_e
                     && fitParameterValues.IsFixed == false
                     && orderedRawData.XValues.Count() != 0)
                {
                    lowerBound = orderedRawData.XValues.Min()*1e-2;
                }

                double upperBound = fitParameterValues.IsFixed ? initialValue : fitParameterValues.UpperBoundConstraint;
                if ((FitParameterType.FitParameterTypes)fitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.hill_e
                     && fitParameterValues.IsFixed == false
                     && orderedRawData.XValues.Count() != 0)
                {
                    upperBound = orderedRawData.XValues.Max()*1e2;
                }

                // The entry keeps a reference to fitParameterValues, and the fitter uses it later
                // to check IsFixed.
                fitEquationInitialParameterValues.Add(
                    new FitParameterInitializationValues(fitParameterValues, initialValue, lowerBound, upperBound));
            }
            return fitEquationInitialParameterValues;
        }
        #endregion

        #endregion

        #region overriden properties

        protected override Curve CurveWithAllParameters
        {
            get
            {
                return new FourParameterLogisticCurve();
            }
        }

        #endregion

        #region virtual methods

        /// <summary>
        /// Yields the parameters in the fixed order u, b, e, s, which matches HillCurve's default
        /// indices 0 to 3. First throws if a type is missing, and only the first of any duplicates
        /// is used.
        /// </summary>
        protected override IEnumerable<IFitParameterModel> SortFitParameters(ICollection<IFitParameterModel> unsortedFitParameters)
        {
            yield return unsortedFitParameters.First(fp => ((FitParameterType.FitParameterTypes)fp.FitParameterType) == FitParameterType.FitParameterTypes.hill_u);
            yield return unsortedFitParameters.First(fp => ((FitParameterType.FitParameterTypes)fp.FitParameterType) == FitParameterType.FitParameterTypes.hill_b);
            yield return unsortedFitParameters.First(fp => ((FitParameterType.FitParameterTypes)fp.FitParameterType) == FitParameterType.FitParameterTypes.hill_e);
            yield return unsortedFitParameters.First(fp => ((FitParameterType.FitParameterTypes)fp.FitParameterType) == FitParameterType.FitParameterTypes.hill_s);
        }

        #endregion

        #region fitter specialization
        #region nested types

        protected class HillFitter : Fitter
        {
            #region overriden methods

            /// <summary>
            /// Runs the fit. parametersToFit must hold the free parameters in the same u, b, e, s
            /// order as the compacted curve indices, while fitParameterInitializationValues holds
            /// all four. On return, OutputValues and Variances have one entry per parameter in the
            /// full list, with NaN where nothing was found.
            /// </summary>
            public override void ComputeFit(List<FitParameterInitializationValues> parametersToFit, IList<FitParameterInitializationValues> fitParameterInitializationValues, IList<MergedDoseResponsePointValue> mergedDoseResponseSeriesWithoutOutliers)
            {
                // set output values to NaN so that we see when a fit algorithm forgot to set a value
                OutputValues = Enumerable.Repeat(double.NaN, fitParameterInitializationValues.Count).ToList();
                // NaN variances also mark parameters for which the fit produced no value.
                Variances = Enumerable.Repeat(double.NaN, fitParameterInitializationValues.Count).ToList();

                var doseValues = mergedDoseResponseSeriesWithoutOutliers.Select(p => p.Dose).ToArray();
                var responseValues = mergedDoseResponseSeriesWithoutOutliers.Select(p => p.ResponseAverage).ToArray();

                var curveFitter = new NonlinearCurveFitter();
                // The curve is built from the full list so it can read fixed values directly,
                // while the optimizer only sees the free parameters set below.
                curveFitter.Curve = CurveWithoutFixedParameters(fitParameterInitializationValues);
                curveFitter.XValues = Vector.Create(doseValues);
                curveFitter.YValues = Vector.Create(responseValues);
                // Guesses and bounds come from parametersToFit, so the vector positions are the
                // compacted indices that HillCurve computes.
                curveFitter.InitialGuess = Vector.Create(parametersToFit.Select(fpiv => fpiv.InitialGuess).ToArray());
                curveFitter.LowerBounds = Vector.Create( parametersToFit.Select(fpiv => fpiv.LowerBound).ToArray());
                curveFitter.UpperBounds = Vector.Create( parametersToFit.Select(fpiv => fpiv.UpperBound).ToArray());

                //fit the curve.
                //if the fitter fails, he will throw an exeption.
                //there are three exeptions he can throw, which are catched here.
                try
                {
                    // Any of the three caught exception types only marks the fit as failed, and
                    // the method still goes on to check the optimizer status.
                    curveFitter.Fit();
                }
                catch (InsufficientDataException)
                {
                    FitFailed = true;
                }
                catch (DimensionMismatchException)
                {
                    FitFailed = true;
                }
                catch (InvalidOperationException)
                {
                     FitFailed = true;
                }

                // Even without an exception, an optimizer that has not reached the Converged
                // status counts as a failed fit.
                FitFailed |= !(curveFitter.Optimizer.Status == AlgorithmStatus.Converged);

                // This early return skips the insertion of fixed values, which is correct because
                // the NaN lists already have the full length.
                if (FitFailed)
                    return;
                
                //if everything worked, fetch the parameters which the fitter calculated and then the variance/covariance matrix.
                OutputValues = curveFitter.BestFitParameters.ToList();
                // Only the diagonal, the variance of each free parameter, is kept. The covariances
                // are discarded.
                Variances = curveFitter.GetVarianceCovarianceMatrix().GetDiagonal().ToList(); 
                //if a parameter output value equals the parameters lower or upper bound, we will assume,
                //that the don't converge to a single solution and hence the fit has failed.
                //the tolerance is limited to 1e-5 and you can change it as you wish.
                var parametersOutsideTheirBounds = OutputValues.Zip(parametersToFit, (outputValue, initialValue) =>
                    (initialValue.LowerBound != initialValue.UpperBound)
                    && (BrinoZo.Math.EqualsWithEpsilon((float)outputValue, (float)initialValue.LowerBound, 1e-5f) || BrinoZo.Math.EqualsWithEpsilon((float)outputValue, (float)initialValue.UpperBound, 1e-5f))
                );
                // This assignment replaces the earlier value of FitFailed, which is known to be
                // false at this point because of the early return above.
                FitFailed = parametersOutsideTheirBounds.Any(parameterOutOfBounds => parameterOutOfBounds == true);

                if (FitFailed)
                {
                    // Only the values are cleared. The variances from the covariance matrix are
                    // kept as they are.
                    OutputValues = OutputValues.Select(value => (double)Double.NaN).ToList();
                }

                // we need to treat fixed parameters seperately, since we did initially not include them in the fit, so we need to insert them afterwards
                for (int counter = 0; counter < fitParameterInitializationValues.Count; counter++)
                {
                    FitParameterInitializationValues initValue = fitParameterInitializationValues[counter];
                    if (initValue.FitParameterValues.IsFixed)
                    {
                        // Inserting in ascending index order restores the full layout. With hill_e
                        // fixed, [u, b, s] becomes [u, b, e, s] once the fixed guess is inserted
                        // at index 2. Fixed parameters get a NaN variance.
                        OutputValues.Insert(counter, initValue.InitialGuess);
                        Variances.Insert(counter, Double.NaN);
                    }
                }
            }

            /// <summary>
            /// The curve receives every parameter, fixed ones included, and works out its own
            /// compacted indices.
            /// </summary>
            protected Curve CurveWithoutFixedParameters(ICollection<FitParameterInitializationValues> orderedInitializationValues)
            {
                return new HillCurve(orderedInitializationValues);
            }
            #endregion
        }
        #endregion
        #region private classes
        /// <summary>
        /// Hill curve in which the optimizer's Parameters vector holds only the free parameters.
        /// Each parameter's index is its position among the free ones, or -1 when it is fixed.
        /// </summary>
        private class HillCurve : NonlinearCurve
        {
            /// <summary>
            /// Unassigned, so it starts at 0, the first position in the u, b, e, s order.
            /// </summary>
            private readonly int _unboundIndex;
            private readonly int _boundIndex = 1;
            private readonly int _EC50Index = 2;
            private readonly int _slopeIndex = 3;

            private FitParameterInitializationValues _pUnbound;
            private FitParameterInitializationValues _pBound;
            private FitParameterInitializationValues _pEC50;
            private FitParameterInitializationValues _pSlope;

            /// <summary>
            /// The base curve is sized to the number of free parameters. Single throws unless each
            /// of the four Hill types appears exactly once.
            /// </summary>
            public HillCurve(ICollection<FitParameterInitializationValues> orderedInitializationValues)
                : base((orderedInitializationValues.Count(initialValue => !initialValue.FitParameterValues.IsFixed)))
            {
                _pUnbound = orderedInitializationValues.Single(
                        initialValue => (FitParameterType.FitParameterTypes)initialValue.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.hill_u);
                _pBound = orderedInitializationValues. Single(
                        initialValue => (FitParameterType.FitParameterTypes)initialValue.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.hill_b);
                _pEC50 = orderedInitializationValues.Single(
                        initialValue => (FitParameterType.FitParameterTypes)initialValue.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.hill_e);
                _pSlope = orderedInitializationValues.Single(
                        initialValue => (FitParameterType.FitParameterTypes)initialValue.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.hill_s);

                // decrease index in case parameter is fixed, since the fitter has not registered this parameter in list of input parameters
                if (_pUnbound.FitParameterValues.IsFixed)
                {
                    // Each fixed parameter shifts the parameters after it down by one. For
                    // example, with hill_u and hill_s fixed the indices become u -1, b 0, e 1, s
                    // -1.
                    _unboundIndex = -1;
                    _boundIndex--;
                    _EC50Index--;
                    _slopeIndex--;
                }

                if (_pBound.FitParameterValues.IsFixed)
                {
                    _boundIndex = -1;
                    _EC50Index--;
                    _slopeIndex--;
                }

                if (_pEC50.FitParameterValues.IsFixed)
                {
                    _EC50Index = -1;
                    _slopeIndex--;
                }

                if (_pSlope.FitParameterValues.IsFixed)
                {
                    _slopeIndex = -1;
                }
            }

            private double GetUnbound()
            {
                // Fixed parameters never touch Parameters, so their -1 index is never used for
                // lookup.
                return IsUnboundFixed ? _pUnbound.InitialGuess : Parameters[_unboundIndex];
            }

            private double GetBound()
            {
                return IsBoundFixed ? _pBound.InitialGuess : Parameters[_boundIndex];
            }

            private double GetEC50()
            {
                return IsEC50Fixed ? _pEC50.InitialGuess : Parameters[_EC50Index];
            }

            private double GetSlope()
            {
                return IsSlopeFixed ? _pSlope.InitialGuess : Parameters[_slopeIndex];
            }

            private bool IsUnboundFixed
            {
                get { return _pUnbound.FitParameterValues.IsFixed; }
            }

            private bool IsBoundFixed
            {
                get { return _pBound.FitParameterValues.IsFixed; }
            }

            private bool IsEC50Fixed
            {
                get { return _pEC50.FitParameterValues.IsFixed; }
            }

            private bool IsSlopeFixed
            {
                get { return _pSlope.FitParameterValues.IsFixed; }
            }

            public override double ValueAt(double x)
            {
                // Negative or NaN doses are returned unchanged rather than evaluated.
                if (double.IsNaN(x) || x < 0)
                    return x;

                double unbound = GetUnbound();
                double bound = GetBound();
                double ec50 = GetEC50();
                double slope = GetSlope();
                // With a zero exponent, (x/ec50)^0 is 1, so the curve is the constant midpoint of
                // hill_u and hill_b.
                if (slope == 0d)
                {
                    return 0.5 * (unbound + bound);
                }
                // For example, with unbound 100, bound 0, ec50 10 and slope 1, x = 10 gives 0 +
                // 100 / 2 = 50. At x = 0 with a positive slope the power term is 0 and the result
                // is unbound.
                return bound + ((unbound - bound) / (1 + System.Math.Pow(x / ec50, slope)));
            }

            public override double SlopeAt(double x)
            {
                if (double.IsNaN(x))
                    return x;

                double unbound = GetUnbound();
                double bound = GetBound();
                double ec50 = GetEC50();
                double slope = GetSlope();

                // At zero dose the result is decided by the exponent alone: 0 when its magnitude
                // is at least 1, and otherwise an infinity whose sign comes from (unbound - bound)
                // * slope.
                if (x == 0d)
                {
                    if (System.Math.Abs(slope) >= 1d)
                    {
                        return 0d;
                    }
                    if (((unbound - bound) * slope) > 0)
                        return Double.NegativeInfinity;

                    return Double.PositiveInfinity;
                }

                if (slope == 0d)
                {
                    return 0d;
                }

                double u = System.Math.Pow(x / ec50, slope);
                // Only positive infinity can exceed MaxValue, so this catches a power that
                // overflowed and returns a flat slope.
                if (u > Double.MaxValue)
                {
                    // u might already overflow before we can check up there
                    return 0d;
                }
                double v = 1.0 / (1.0 + u);
                // This is d/dx of the curve: (bound - unbound) * slope * u / (x * (1 + u)^2),
                // written with v = 1/(1 + u).
                return (bound - unbound) * v * v * slope * u / x;
            }

            public override void FillPartialDerivatives(double x, DenseVector derivatives)
            {
                if (derivatives == null)
                    throw new ArgumentNullException("derivatives");

                // Parameters.Count is the number of free parameters, so a vector sized for the
                // compacted set passes this check.
                if (derivatives.Length < Parameters.Count)
                    throw new DimensionMismatchException(
                        DimensionType.MatrixOrVectorDimensions,
                        "derivatives",
                        "dimensionMismatchNotEnoughElements");

                double unbound = GetUnbound();
                double bound = GetBound();
                double ec50 = GetEC50();
                double slope = GetSlope();
                // xd and v are shared by all four derivative formulas below.
                double xd = System.Math.Pow(x / ec50, slope);
                double v = 1.0 / (1.0 + xd);
                if (!IsUnboundFixed)
                {
                    // Partial derivatives are written only at the compacted indices of free
                    // parameters, and fixed ones get no slot. The unbound derivative is v and the
                    // bound derivative is 1 - v, so the two always add up to 1.
                    derivatives[_unboundIndex] = v;
                }
                if (!IsBoundFixed)
                {
                    derivatives[_boundIndex] = 1.0 - v;
                }
                if (!IsEC50Fixed)
                {
                    // This is the derivative with respect to ec50: (unbound - bound) * slope * xd
                    // / ec50 * v^2, since raising ec50 lowers xd.
                    derivatives[_EC50Index] = ((unbound - bound) * slope * xd) / ec50 * v * v;
                }

                if (!IsSlopeFixed)
                {
                    // At x = 0 the log of x/ec50 is undefined, so the slope derivative is set to
                    // 0. Otherwise it is (bound - unbound) * xd * ln(x/ec50) * v^2.
                    derivatives[_slopeIndex] = x == 0 ? 0.0 : (bound - unbound) * xd * System.Math.Log(x / ec50) * v * v;
                }
            }
        }
        #endregion
        #endregion
    }
}
