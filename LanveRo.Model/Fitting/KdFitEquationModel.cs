/*
 * Fits a single-site binding curve with four parameters (unbound response, bound response, Kd and
 * total concentration cT) to averaged dose-response points. The model builds initial guesses and
 * fitting bounds from the doses and hands a KdFitter to the base class. The fitter first runs a
 * bounded Nelder-Mead simplex on a transformed parameter space (log10 of Kd, and cT expressed as a
 * ratio to Kd). It then maps the results back to linear Kd and cT and refines them with a
 * nonlinear curve fitter, which supplies the variances. Several steps index parameters by position
 * and assume the order u, b, Kd, cT, the order SortFitParameters yields.
 */
using Extreme.Mathematics;
using Extreme.Mathematics.Curves;
using Extreme.Mathematics.Optimization;
using Extreme.Statistics;
using Microsoft.SolverFoundation.Services;
using Microsoft.SolverFoundation.Solvers;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Types;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Math = System.Math;

namespace LanveRo.Model.Fitting
{
    public class KdFitEquationModel : FitEquationBaseModel
    {
        /// <summary>
        /// Identifies this model as the kd equation; the four parameter properties below name which
        /// parameter types play the unbound, bound and main-result roles for the base class.
        /// </summary>
        public override sealed FitEquationType FitEquationType
        {
            get { return (FitEquationType)FitEquationType.FitEquationTypes.kd; }
        }

        protected override FitParameterType FitParameterTypeUnbound
        {
            get { return (FitParameterType)FitParameterType.FitParameterTypes.kd_u; }
        }

        protected override FitParameterType FitParameterTypeBound
        {
            get { return (FitParameterType)FitParameterType.FitParameterTypes.kd_b; }
        }

        public override FitParameterType FitParameterTypeMainResult
        {
            get { return (FitParameterType)FitParameterType.FitParameterTypes.kd_kd; }
        }

        /// <summary>
        /// Performs one fit per call and reports the results through OutputValues, Variances and
        /// FitFailed, each list holding one entry per parameter, fixed ones included.
        /// </summary>
        protected class KdFitter : Fitter
        {
            /// <summary>
            /// parametersToFit supplies the refinement bounds and is expected to hold exactly the
            /// free parameters, in the same order as the free entries of
            /// fitParameterInitializationValues.
            /// </summary>
            public override void ComputeFit(List<FitParameterInitializationValues> parametersToFit, IList<FitParameterInitializationValues> fitParameterInitializationValues, IList<MergedDoseResponsePointValue> mergedDoseResponseSeriesWithoutOutliers)
            {
                // Both lists start as NaN at full length, so the early return below leaves
                // well-formed NaN results.
                OutputValues = Enumerable.Repeat(Double.NaN, fitParameterInitializationValues.Count).ToList();
                Variances = Enumerable.Repeat(Double.NaN, fitParameterInitializationValues.Count).ToList();

                INonlinearSolution solution = null;
                try
                {
                    double[] lowerBound, upperBound;
                    // The returned array holds only the free parameters' starting points, in
                    // transformed space, and matches the lowerBound and upperBound arrays entry
                    // for entry.
                    var junk = TransformInitialParameters(fitParameterInitializationValues, out lowerBound, out upperBound);
                    // The simplex minimises the sum of squared residuals returned by
                    // FuncWithoutFixedParameters, so the objective and the start vector must drop
                    // the same fixed parameters in the same order.
                    solution = NelderMeadSolver.Solve(FuncWithoutFixedParameters(fitParameterInitializationValues, mergedDoseResponseSeriesWithoutOutliers), junk, lowerBound, upperBound);
                }
                catch (IndexOutOfRangeException)
                {
                    FitFailed = true;
                }
                catch (ArgumentOutOfRangeException)
                {
                    FitFailed = true;
                }
                // An Invalid simplex result counts as a failure just like an index or argument
                // exception from the setup.
                FitFailed = FitFailed || (solution.Result == NonlinearResult.Invalid);
                if (FitFailed)
                    return;

                // Converts the simplex results back to linear Kd and cT and puts the fixed values
                // back in place, giving one value per parameter.
                OutputValues = GetBacktransformedOutputValues(solution, fitParameterInitializationValues);
                // Keeps only the free parameters' values, in order, to use as the refinement's
                // starting guess and later as the reference for the factor-of-two check.
                var parameters = fitParameterInitializationValues.Zip(OutputValues, (values, d) => new { BestFitParameters = values, Output = d }).Where(iv => !iv.BestFitParameters.FitParameterValues.IsFixed).Select(iv => iv.Output).ToList();
                var xVals = mergedDoseResponseSeriesWithoutOutliers.Select(p => p.Dose).ToArray();
                var yVals = mergedDoseResponseSeriesWithoutOutliers.Select(p => p.ResponseAverage).ToArray();

                // The second fit works in linear Kd and cT space, unlike the simplex, and uses the
                // curve form whose parameter list leaves out the fixed parameters.
                var fitter = new NonlinearCurveFitter();
                fitter.Curve = CurveWithoutFixedParameters(fitParameterInitializationValues);
                fitter.XValues = Vector.Create(xVals);
                fitter.YValues = Vector.Create(yVals);
                fitter.InitialGuess = Vector.Create(parameters.ToArray());
                fitter.LowerBounds = Vector.Create(parametersToFit.Select(fpiv => fpiv.LowerBound).ToArray());
                fitter.UpperBounds = Vector.Create(parametersToFit.Select(fpiv => fpiv.UpperBound).ToArray());
                try
                {
                    fitter.Fit();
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

                // The variance-covariance matrix is read only when Fit succeeded; otherwise each
                // free parameter gets a NaN variance.
                Variances = FitFailed ? parameters.Select(value => Double.NaN).ToList() : fitter.GetVarianceCovarianceMatrix().GetDiagonal().ToList();
                // If any refined parameter lands at or below half, or at or above twice, the
                // simplex value, the two fits disagree and every variance is discarded. For
                // example, a simplex value of 10 with a refined 4.9 fails, because 4.9 <= 5.
                // OutputValues always stay the simplex values; the refinement only feeds the
                // variances.
                if (!FitFailed && fitter.BestFitParameters.ToList().Zip(parameters, (bestLm, output) => (bestLm <= (output * 0.5)) || (bestLm >= (output * 2))).Any(differentEstimate => differentEstimate))
                    Variances = Variances.Select(value => Double.NaN).ToList();

                // Flags each free parameter with a real range whose value sits on or beyond either
                // bound, compared as floats with a 1e-5 tolerance. A parameter whose lower and
                // upper bounds are equal is never flagged.
                var outputValuesOutOfBounds = OutputValues
                    .Zip(fitParameterInitializationValues, (outputValue, initialValue) =>
                    (!initialValue.FitParameterValues.IsFixed) && (initialValue.LowerBound != initialValue.UpperBound) &&
                    (BrinoZo.Math.IsSmallerOrEqualWithEpsilon((float)outputValue, (float)initialValue.LowerBound, 1e-5f) || BrinoZo.Math.IsGreaterOrEqualWithEpsilon((float)outputValue, (float)initialValue.UpperBound, 1e-5f)));
                // Combined with OR, so an earlier failure from the refinement step is kept
                // alongside the result of this bounds check.
                FitFailed = FitFailed || outputValuesOutOfBounds.Any(parameterOutOfBounds => parameterOutOfBounds);
                // On failure every output is set to NaN, fixed parameters included.
                if (FitFailed)
                    OutputValues = OutputValues.Select(value => Double.NaN).ToList();

                // Variances so far cover only free parameters. Inserting NaN at each fixed index
                // in ascending order restores full alignment. For example, [v0, v2, v3] with index
                // 1 fixed becomes [v0, NaN, v2, v3].
                for (int i = 0; i < fitParameterInitializationValues.Count; i++)
                    if (fitParameterInitializationValues[i].FitParameterValues.IsFixed)
                        Variances.Insert(i, Double.NaN);
            }


            /// <summary>
            /// Relies on positions 2 and 3 being Kd and cT. Kd and its bounds become log10 values;
            /// for example, bounds 0.001 to 100000 become -3 to 5. The cT slot becomes the ratio a
            /// = cT/Kd, which starts at 0.5 with fixed bounds of 1e-10 to 1e10. It then copies only
            /// the free entries into the outputs.
            /// </summary>
            private double[] TransformInitialParameters(IList<FitParameterInitializationValues> fitParameterInitializationValues, out double[] lowerBound, out double[] upperBound)
            {
                var initGuess = fitParameterInitializationValues.Select(value => value.InitialGuess).ToList();
                initGuess[2] = Math.Log10(initGuess[2]);
                initGuess[3] = 0.5;
                var lb = fitParameterInitializationValues.Select(value => value.LowerBound).ToList();
                lb[2] = Math.Log10(lb[2]);
                lb[3] = 1e-10;
                var ub = fitParameterInitializationValues.Select(value => value.UpperBound).ToList();
                ub[2] = Math.Log10(ub[2]);
                ub[3] = 1e10;
                var feasibleInitGuess = new List<double>();
                var feasibleLb = new List<double>();
                var feasibleUb = new List<double>();

                for (int i = 0; i < fitParameterInitializationValues.Count; i++)
                {
                    if (!fitParameterInitializationValues[i].FitParameterValues.IsFixed)
                    {
                        feasibleInitGuess.Add(initGuess[i]);
                        feasibleLb.Add(lb[i]);
                        feasibleUb.Add(ub[i]);
                    }
                }
                lowerBound = feasibleLb.ToArray();
                upperBound = feasibleUb.ToArray();
                return feasibleInitGuess.ToArray();
            }

            /// <summary>
            /// Solution values are read with an index starting at 1 and advancing only for free
            /// parameters, so the n-th free parameter is read at index n.
            /// </summary>
            private List<double> GetBacktransformedOutputValues(INonlinearSolution solution, ICollection<FitParameterInitializationValues> initializationValues)
            {
                var output = new List<double>();
                var counter = 1;
                foreach (var initVal in initializationValues)
                {
                    if (initVal.FitParameterValues.IsFixed)
                        output.Add(initVal.InitialGuess);
                    else
                        output.Add(solution.GetValue(counter++));
                }
                // These flags record whether the kd_kd and kd_ct parameters are fixed; the
                // branches below undo only the transforms the simplex actually used.
                bool aIsFixed = initializationValues.Count(value => value.FitParameterValues.IsFixed && (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_kd) != 0;
                bool kdExpIsFixed = initializationValues.Count(value => value.FitParameterValues.IsFixed && (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_ct) != 0;
                // If Kd is fixed, output[2] already holds the linear Kd, so only the ratio is
                // scaled up to cT. If both are free, with kdExp 1 and ratio 0.5, Kd becomes 10 and
                // cT becomes 5. If cT is fixed, only Kd needs converting. If both are fixed,
                // nothing changes.
                if (aIsFixed && !kdExpIsFixed)
                    output[3] = output[3] * output[2];
                else if (!aIsFixed && !kdExpIsFixed)
                {
                    output[2] = Math.Pow(10, output[2]);
                    output[3] = output[3] * output[2];
                }
                else if (!aIsFixed && kdExpIsFixed)
                    output[2] = Math.Pow(10, output[2]);

                return output;
            }

            /// <summary>
            /// Returns a sum-of-squared-residuals objective over the free parameters, packed into p
            /// in the order u, b, kdExp, then ratio, skipping the fixed ones.
            /// </summary>
            private Func<double[], double> FuncWithoutFixedParameters(ICollection<FitParameterInitializationValues> initializationValues, IList<MergedDoseResponsePointValue> rawData)
            {
                var xValues = rawData.Select(xy => xy.Dose).ToList();
                var yValues = rawData.Select(xy => xy.ResponseAverage).ToList();
                // Single requires exactly one parameter of each type and throws otherwise.
                var unbound = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_u);
                var bound = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_b);
                var kd = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_kd);
                var cT = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_ct);
                // A fixed Kd enters KdCurve as a log10 exponent, so its linear initial guess is
                // converted once here.
                var kdExpFixedValue = Math.Log10(kd.InitialGuess);

                // Builds a four-character key with '1' for each fixed parameter, in the order u,
                // b, Kd, cT. For example, "0101" means b and cT are fixed, so p[0] is u and p[1]
                // is kdExp. The 16 cases cover every combination of the four flags.
                switch (String.Join(String.Empty, new[] { unbound.FitParameterValues.IsFixed, bound.FitParameterValues.IsFixed, kd.FitParameterValues.IsFixed, cT.FitParameterValues.IsFixed }.Select(Convert.ToInt32)))
                {
                    case "0000":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], p[1], p[2], p[3]), 2)).Sum();
                    case "0001":
                        // With cT fixed but Kd free, the ratio is recomputed from the current
                        // exponent on each evaluation, so cT itself stays constant at its fixed
                        // value.
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], p[1], p[2], cT.InitialGuess / Math.Pow(10, p[2])), 2)).Sum();
                    case "0010":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], p[1], kdExpFixedValue, p[2]), 2)).Sum();
                    case "0011":
                        // With both fixed, the ratio is a constant cT/Kd computed from the linear
                        // initial guesses.
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], p[1], kdExpFixedValue, cT.InitialGuess / kd.InitialGuess), 2)).Sum();
                    case "0100":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], bound.InitialGuess, p[1], p[2]), 2)).Sum();
                    case "0101":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], bound.InitialGuess, p[1], cT.InitialGuess / Math.Pow(10, p[1])), 2)).Sum();
                    case "0110":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], bound.InitialGuess, kdExpFixedValue, p[1]), 2)).Sum();
                    case "0111":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, p[0], bound.InitialGuess, kdExpFixedValue, cT.InitialGuess / kd.InitialGuess), 2)).Sum();
                    case "1000":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, p[0], p[1], p[2]), 2)).Sum();
                    case "1001":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, p[0], p[1], cT.InitialGuess / Math.Pow(10, p[1])), 2)).Sum();
                    case "1010":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, p[0], kdExpFixedValue, p[1]), 2)).Sum();
                    case "1011":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, p[0], kdExpFixedValue, cT.InitialGuess / kd.InitialGuess), 2)).Sum();
                    case "1100":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, bound.InitialGuess, p[0], p[1]), 2)).Sum();
                    case "1101":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, bound.InitialGuess, p[0], cT.InitialGuess / Math.Pow(10, p[0])), 2)).Sum();
                    case "1110":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, bound.InitialGuess, kdExpFixedValue, p[0]), 2)).Sum();
                    case "1111":
                        return p => xValues.Select((x, i) => Math.Pow(yValues[i] - KdCurve(x, unbound.InitialGuess, bound.InitialGuess, kdExpFixedValue, cT.InitialGuess / kd.InitialGuess), 2)).Sum();
                    default:
                        throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Takes Kd as the exponent kdExp and cT as the ratio a, so (a + 1) * 10^kdExp equals
            /// cT + Kd and a * 10^kdExp equals cT. This makes it the same curve as the linear forms
            /// elsewhere in this class. At x = 0 it returns u, since the denominator is then 2(a +
            /// 1)Kd, which is above zero.
            /// </summary>
            private double KdCurve(double x, double u, double b, double kdExp, double a)
            {
                return u + (b - u) * (2 * x) / (x + (a + 1) * Math.Pow(10, kdExp) + Math.Sqrt(Math.Pow(x + (a + 1) * Math.Pow(10, kdExp), 2) - 4 * x * a * Math.Pow(10, kdExp)));
            }

            /// <summary>
            /// Builds the curve for the refinement step. Its first lambda argument is the dose cL,
            /// and the rest are the free parameters in the order u, b, Kd, cT, with Kd and cT in
            /// linear units. The switch key follows the same rule as FuncWithoutFixedParameters.
            /// </summary>
            private Curve CurveWithoutFixedParameters(ICollection<FitParameterInitializationValues> initializationValues)
            {
                var pU = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_u);
                var pB = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_b);
                var pKd = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_kd);
                var pcT = initializationValues.Single(value => (FitParameterType.FitParameterTypes)value.FitParameterValues.FitParameterType == FitParameterType.FitParameterTypes.kd_ct);

                switch (String.Join(String.Empty, new[] { pU.FitParameterValues.IsFixed, pB.FitParameterValues.IsFixed, pKd.FitParameterValues.IsFixed, pcT.FitParameterValues.IsFixed }.Select(Convert.ToInt32)))
                {
                    case "0000":
                        // This form, 2cL/(S + sqrt(S² − 4cL·cT)), is the other cases' (S − sqrt(S²
                        // − 4cL·cT))/(2cT) multiplied through by the conjugate. It gives the same
                        // value whenever cT is not zero and needs no division by cT.
                        return NonlinearCurve.FromExpression((double cL, double unbound, double bound, double Kd, double cT) => unbound + ((bound - unbound) * (2 * cL)) / (cL + cT + Kd + Math.Sqrt(Math.Pow(cL + cT + Kd, 2) - 4 * cL * cT)));
                    case "0001":
                        return NonlinearCurve.FromExpression((double cL, double unbound, double bound, double Kd) => unbound + (bound - unbound) * (cL + pcT.InitialGuess + Kd - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + Kd, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "0010":
                        return NonlinearCurve.FromExpression((double cL, double unbound, double bound, double cT) => unbound + (bound - unbound) * (cL + cT + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + cT + pKd.InitialGuess, 2) - 4 * cL * cT)) / (2 * cT));
                    case "0011":
                        return NonlinearCurve.FromExpression((double cL, double unbound, double bound) => unbound + (bound - unbound) * (cL + pcT.InitialGuess + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + pKd.InitialGuess, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "0100":
                        return NonlinearCurve.FromExpression((double cL, double unbound, double Kd, double cT) => unbound + (pB.InitialGuess - unbound) * (cL + cT + Kd - Math.Sqrt(Math.Pow(cL + cT + Kd, 2) - 4 * cL * cT)) / (2 * cT));
                    case "0101":
                        return NonlinearCurve.FromExpression((double cL, double unbound, double Kd) => unbound + (pB.InitialGuess - unbound) * (cL + pcT.InitialGuess + Kd - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + Kd, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "0110":
                        return NonlinearCurve.FromExpression((double cL, double unbound, double cT) => unbound + (pB.InitialGuess - unbound) * (cL + cT + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + cT + pKd.InitialGuess, 2) - 4 * cL * cT)) / (2 * cT));
                    case "0111":
                        return NonlinearCurve.FromExpression((double cL, double unbound) => unbound + (pB.InitialGuess - unbound) * (cL + pcT.InitialGuess + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + pKd.InitialGuess, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "1000":
                        return NonlinearCurve.FromExpression((double cL, double bound, double Kd, double cT) => pU.InitialGuess + (bound - pU.InitialGuess) * (cL + cT + Kd - Math.Sqrt(Math.Pow(cL + cT + Kd, 2) - 4 * cL * cT)) / (2 * cT));
                    case "1001":
                        return NonlinearCurve.FromExpression((double cL, double bound, double Kd) => pU.InitialGuess + (bound - pU.InitialGuess) * (cL + pcT.InitialGuess + Kd - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + Kd, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "1010":
                        return NonlinearCurve.FromExpression((double cL, double bound, double cT) => pU.InitialGuess + (bound - pU.InitialGuess) * (cL + cT + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + cT + pKd.InitialGuess, 2) - 4 * cL * cT)) / (2 * cT));
                    case "1011":
                        return NonlinearCurve.FromExpression((double cL, double bound) => pU.InitialGuess + (bound - pU.InitialGuess) * (cL + pcT.InitialGuess + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + pKd.InitialGuess, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "1100":
                        return NonlinearCurve.FromExpression((double cL, double Kd, double cT) => pU.InitialGuess + (pB.InitialGuess - pU.InitialGuess) * (cL + cT + Kd - Math.Sqrt(Math.Pow(cL + cT + Kd, 2) - 4 * cL * cT)) / (2 * cT));
                    case "1101":
                        return NonlinearCurve.FromExpression((double cL, double Kd) => pU.InitialGuess + (pB.InitialGuess - pU.InitialGuess) * (cL + pcT.InitialGuess + Kd - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + Kd, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    case "1110":
                        return NonlinearCurve.FromExpression((double cL, double cT) => pU.InitialGuess + (pB.InitialGuess - pU.InitialGuess) * (cL + cT + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + cT + pKd.InitialGuess, 2) - 4 * cL * cT)) / (2 * cT));
                    case "1111":
                        return NonlinearCurve.FromExpression((double cL) => pU.InitialGuess + (pB.InitialGuess - pU.InitialGuess) * (cL + pcT.InitialGuess + pKd.InitialGuess - Math.Sqrt(Math.Pow(cL + pcT.InitialGuess + pKd.InitialGuess, 2) - 4 * cL * pcT.InitialGuess)) / (2 * pcT.InitialGuess));
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Passes its arguments straight to the base model; the fitter is chosen through GetFitter.
        /// </summary>
        public KdFitEquationModel(IDoseResponseSeries mergedDoseResponseSeriesModel, IReadOnlyPropertyWrapper<IResponseEvaluatorModel> evaluationStrategyDetailsSource, ICollection<FitParameter> renletiaFitParameters)
            : base(mergedDoseResponseSeriesModel, evaluationStrategyDetailsSource, renletiaFitParameters)
        {
        }

        protected override IList<FitEquationBaseModel.FitParameterInitializationValues> ComputeFitParameterInitializationValues(ICollection<FitEquationBaseModel.FitParameterValues> fitParameters, ListOfXyDoubles rawData)
        {
            return ComputeFitParameterInitializationInternal(fitParameters, rawData);
        }

        /// <summary>
        /// Returns a new fitter on each call, so no fit state carries over between calls.
        /// </summary>
        protected override Fitter GetFitter()
        {
            return new KdFitter();
        }

        /// <summary>
        /// Produces one entry per parameter, in input order, with the initial guess clamped to the
        /// constraints and the bounds used by both fitting stages.
        /// </summary>
        private static IList<FitEquationBaseModel.FitParameterInitializationValues> ComputeFitParameterInitializationInternal(ICollection<FitEquationBaseModel.FitParameterValues> fitParameters, ListOfXyDoubles rawData)
        {
            var initializationValues = new List<FitParameterInitializationValues>();
            var sortedRawData = rawData.OrderBy(p => p.X).ToListOfXyDoubles();
            foreach (var fitParameter in fitParameters)
            {
                double en;
                // The initial guess is chosen in priority order: an overridden input, then an
                // overridden guess, then a fixed parameter's input value, then 1 when there is no
                // data, and only otherwise an estimate from the data.
                if (fitParameter.IsInputOverriden)
                {
                    en = fitParameter.InputValue;
                }
                else if (fitParameter.OverriddenInitialGuess.HasValue)
                {
                    en = fitParameter.OverriddenInitialGuess.Value;
                }
                else if (fitParameter.IsFixed) // no sensible initial values can be computed so just use the input value (it's constant anyway)
                {
                    en = fitParameter.InputValue;
                }
                else if (sortedRawData.Count == 0)
                {
                    en = 1;
                }
                else
                {
                    en = EstimateInitialGuess(fitParameter, sortedRawData);
                }

                // make sure the estimated values fit the constraints
                if (en < fitParameter.LowerBoundConstraint)
                    en = fitParameter.LowerBoundConstraint;
                if (en > fitParameter.UpperBoundConstraint)
                    en = fitParameter.UpperBoundConstraint;

                // the bounds used in fitting
                var lowerBoundFit = fitParameter.IsFixed ? en : fitParameter.LowerBoundConstraint;
                // For a free Kd, the constraint is replaced by two decades around the dose range.
                // For example, doses 0.1 to 1000 give bounds of 0.001 to 100000. These bounds are
                // not clamped to the user constraints. A zero-dose control is left out of the
                // lowest dose, as the simplex works on log10(Kd).
                if ((FitParameterType.FitParameterTypes)fitParameter.FitParameterType == FitParameterType.FitParameterTypes.kd_kd && !fitParameter.IsFixed && (rawData.XValues.Count() != 0))
                   lowerBoundFit = rawData.XValues.Where(dose => dose > 0).DefaultIfEmpty().Min() * 0.01;

                // When there are no doses, both Kd bounds keep the user constraints.
                var upperBoundFit = fitParameter.IsFixed ? en : fitParameter.UpperBoundConstraint;
                if ((FitParameterType.FitParameterTypes)fitParameter.FitParameterType == FitParameterType.FitParameterTypes.kd_kd && !fitParameter.IsFixed && (rawData.XValues.Count() != 0))
                    upperBoundFit = rawData.XValues.Max() * 100;

                initializationValues.Add(new FitParameterInitializationValues(fitParameter, en, lowerBoundFit, upperBoundFit));
            }
            return initializationValues;
        }

        /// <summary>
        /// Derives a starting value from the points sorted by dose, then rounds it to 3, 2 or 5
        /// significant digits depending on the parameter type.
        /// </summary>
        private static double EstimateInitialGuess(FitParameterValues fitParameter, ListOfXyDoubles sortedRawData)
        {
            double value;
            int significantDigits;
            switch ((FitParameterType.FitParameterTypes) fitParameter.FitParameterType)
            {
                // The unbound response starts at the response of the lowest dose, and the bound
                // response at that of the highest dose.
                case FitParameterType.FitParameterTypes.kd_u:
                    value = sortedRawData.First().Y;
                    significantDigits = 3;
                    break;
                case FitParameterType.FitParameterTypes.kd_b:
                    value = sortedRawData.Last().Y;
                    significantDigits = 3;
                    break;
                case FitParameterType.FitParameterTypes.kd_kd:
                    // Geometric mean of the lowest dose above zero and the highest dose. For
                    // example, 0.1 and 1000 give 10^((−1 + 3)/2) = 10. Without a dose above zero it
                    // gives NaN or zero.
                    value = Math.Pow(10, (Math.Log10(sortedRawData.XValues.Max()) + Math.Log10(sortedRawData.XValues.Where(dose => dose > 0).DefaultIfEmpty().Min())) / 2);
                    significantDigits = 2;
                    break;
                case FitParameterType.FitParameterTypes.kd_ct:
                    // cT starts at half the Kd estimate; doses 0.1 and 1000 give 5.
                    value = Math.Pow(10, (Math.Log10(sortedRawData.XValues.Max()) + Math.Log10(sortedRawData.XValues.Where(dose => dose > 0).DefaultIfEmpty().Min())) / 2) / 2;
                    significantDigits = 2;
                    break;
                // Any other parameter type keeps its input value.
                default:
                    value = fitParameter.InputValue;
                    significantDigits = 5;
                    break;
            }
            value = value.RoundToSignificantDigits(significantDigits);

            return value;
        }
        /// <summary>
        /// Gives the full curve with dose cL followed by u, b, Kd and cT, in the same form as the
        /// all-free refinement curve.
        /// </summary>
        protected override Extreme.Mathematics.Curves.Curve CurveWithAllParameters
        {
            get { return NonlinearCurve.FromExpression((Expression<Func<double, double, double, double, double, double>>)((cL, unbound, bound, Kd, cT) => unbound + ((bound - unbound) * (2 * cL)) / (cL + cT + Kd + Math.Sqrt(Math.Pow(cL + cT + Kd, 2) - 4 * cL * cT)))); }
        }
        /// <summary>
        /// Yields parameters in the order u, b, Kd, cT, which the fitter's switch keys and fixed
        /// positions 2 and 3 assume. First throws if any of the four types is missing.
        /// </summary>
        protected override IEnumerable<IFitParameterModel> SortFitParameters(ICollection<IFitParameterModel> unsortedFitParameters)
        {
            yield return unsortedFitParameters.First(fp => (FitParameterType.FitParameterTypes)fp.FitParameterType == FitParameterType.FitParameterTypes.kd_u);
            yield return unsortedFitParameters.First(fp => (FitParameterType.FitParameterTypes)fp.FitParameterType == FitParameterType.FitParameterTypes.kd_b);
            yield return unsortedFitParameters.First(fp => (FitParameterType.FitParameterTypes)fp.FitParameterType == FitParameterType.FitParameterTypes.kd_kd);
            yield return unsortedFitParameters.First(fp => (FitParameterType.FitParameterTypes)fp.FitParameterType == FitParameterType.FitParameterTypes.kd_ct);
        }
    }
}
