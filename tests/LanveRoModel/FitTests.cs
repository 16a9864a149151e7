using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Types;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using Xunit;
using T = PririVik.Renletia.DataModel.Types.FitParameterType.FitParameterTypes;

// The fit models themselves cannot be built under Mono (computation nodes read
// System.Windows.Application, FitParameterModel uses WeakEventManager<,>), so these tests drive the
// models' own nested fitters (KdFitter, HillFitter) directly, with the initial guesses and bounds
// from the models' own static initialisation (private, reached by reflection) and parameters in the
// order SortFitParameters gives.
namespace Tests.LanveRoModel
{
    public class FitTests
    {
        private static readonly double[] KdDoses = Enumerable.Range(0, 16).Select(i => 2000 / Math.Pow(2, i)).ToArray();
        private static readonly double[] HillDoses = Enumerable.Range(0, 16).Select(i => 1e-4 / Math.Pow(2, i)).ToArray();

        // Quadratic single-site binding, as KdFitEquationModel.CurveWithAllParameters writes it.
        private static double Binding(double x, double u, double b, double kd, double cT) =>
            u + (b - u) * 2 * x / (x + cT + kd + Math.Sqrt(Math.Pow(x + cT + kd, 2) - 4 * x * cT));

        // Four-parameter logistic, as HillFitEquationModel's HillCurve writes it.
        private static double Hill(double x, double u, double b, double ec50, double slope) =>
            b + (u - b) / (1 + Math.Pow(x / ec50, slope));

        private static List<MergedDoseResponsePointValue> Series(IEnumerable<double> doses, Func<double, double> response) =>
            doses.Select(d => new MergedDoseResponsePointValue(d, response(d), 1, ItemIncludanceInAnalysisState.Included, 1)).ToList();

        private static FitAccess.Run Kd(List<MergedDoseResponsePointValue> data, double? fixedCt = null) =>
            FitAccess.Fit(KdAccess.NewFitter(), typeof(KdFitEquationModel), data,
                P(T.kd_u), P(T.kd_b), P(T.kd_kd), P(T.kd_ct, fixedCt));

        private static FitAccess.Run HillFit(List<MergedDoseResponsePointValue> data, double? fixedSlope = null) =>
            FitAccess.Fit(HillAccess.NewFitter(), typeof(HillFitEquationModel), data,
                P(T.hill_u), P(T.hill_b), P(T.hill_e), P(T.hill_s, fixedSlope));

        private static FakeFitParameter P(T type, double? fixedValue = null) =>
            new FakeFitParameter(type) { IsFixed = fixedValue.HasValue, InputValue = fixedValue ?? 0 };

        private static void AssertWithinBounds(FitAccess.Run run)
        {
            for (var i = 0; i < run.Outputs.Count; i++)
                Assert.InRange(run.Outputs[i], run.Lower[i], run.Upper[i]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void KdFitRecoversKdOfBindingCurve_AlsoWithTargetConcentrationFixed(bool cTFixed)
        {
            var run = Kd(Series(KdDoses, x => Binding(x, 800, 850, 20, 5)), cTFixed ? 5 : (double?)null);

            Assert.False(run.Failed);
            Assert.Equal(800, run.Outputs[0], 1);
            Assert.Equal(850, run.Outputs[1], 1);
            Assert.Equal(20, run.Outputs[2], 1);
            Assert.Equal(5, run.Outputs[3], 1);
            AssertWithinBounds(run);
            Assert.Equal(cTFixed, double.IsNaN(run.Variances[3]));
            Assert.False(double.IsNaN(run.Variances[2]));
        }

        [Fact]
        public void KdFitWithAZeroDoseControlRecoversKd()
        {
            var run = Kd(Series(KdDoses.Concat(new[] { 0.0 }), x => Binding(x, 800, 850, 20, 5)));

            Assert.False(run.Failed);
            Assert.Equal(20, run.Outputs[2], 1);
            Assert.Equal(KdDoses.Min() * 0.01, run.Lower[2], 9);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HillFitRecoversEc50AndHillCoefficient_AlsoWithCoefficientFixed(bool slopeFixed)
        {
            var run = HillFit(Series(HillDoses, x => Hill(x, 10, 100, 3e-6, 1.5)), slopeFixed ? 1.5 : (double?)null);

            Assert.False(run.Failed);
            Assert.Equal(10, run.Outputs[0], 3);
            Assert.Equal(100, run.Outputs[1], 3);
            Assert.Equal(3e-6, run.Outputs[2], 10);
            Assert.Equal(1.5, run.Outputs[3], 4);
            AssertWithinBounds(run);
            Assert.Equal(slopeFixed, double.IsNaN(run.Variances[3]));
        }

        // A negative unbound plateau meets the response lower bound 0 (responses that cannot be
        // negative); a Kd 1e4 times, or an EC50 1e3 times, the highest dose meets the model's bound
        // of 100 times the highest dose. The estimate ends on the bound and the fit fails with NaN.
        [Theory]
        [InlineData("kd", -50, 20)]
        [InlineData("kd", 800, 2e7)]
        [InlineData("hill", -50, 3e-6)]
        [InlineData("hill", 10, 0.1)]
        public void EstimateDrivenOntoItsBoundFailsWithNaN(string equation, double unbound, double midpoint)
        {
            var run = equation == "kd"
                ? Kd(Series(KdDoses, x => Binding(x, unbound, 850, midpoint, 5)), 5)
                : HillFit(Series(HillDoses, x => Hill(x, unbound, 100, midpoint, 1.5)));

            Assert.True(run.Failed);
            Assert.All(run.Outputs, v => Assert.True(double.IsNaN(v)));
        }

        // The model's own guard (3 more included points than free parameters) sits in
        // ComputeRawFit, which needs a built model; the Hill fitter itself refuses fewer points
        // than free parameters.
        [Fact]
        public void TooFewPointsForTheFreeParametersFailWithNaN()
        {
            var run = HillFit(Series(HillDoses.Take(3), x => Hill(x, 10, 100, 3e-6, 1.5)));

            Assert.True(run.Failed);
            Assert.All(run.Outputs, v => Assert.True(double.IsNaN(v)));
        }
    }

    /// <summary>Test-only: never instantiated, only hands out the model's nested fitter.</summary>
    internal class KdAccess : KdFitEquationModel
    {
        private KdAccess() : base(null, null, null) { }

        public static object NewFitter() => new KdFitter();
    }

    /// <summary>Test-only: never instantiated, only hands out the model's nested fitter.</summary>
    internal class HillAccess : HillFitEquationModel
    {
        private HillAccess() : base(null, null, null) { }

        public static object NewFitter() => new HillFitter();
    }

    /// <summary>
    /// Test-only, never instantiated: reaches the base model's protected fitter and parameter structs
    /// and runs a fit as FitEquationBaseModel.ComputeRawFit does (free parameters go to the fitter).
    /// </summary>
    internal abstract class FitAccess : FitEquationBaseModel
    {
        private FitAccess() : base(null, null, null) { }

        public class Run
        {
            public bool Failed;
            public List<double> Outputs, Variances, Lower, Upper;
        }

        public static Run Fit(object fitter, Type model, List<MergedDoseResponsePointValue> data, params IFitParameterModel[] sortedParameters)
        {
            var initialize = model.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name.StartsWith("ComputeFitParameterInitialization"));
            var values = sortedParameters.Select(p => new FitParameterValues(p)).ToList();
            var init = (IList<FitParameterInitializationValues>)initialize.Invoke(null, new object[]
                { values, new ListOfXyDoubles(data.Select(p => p.Dose), data.Select(p => p.ResponseAverage)) });

            var f = (Fitter)fitter;
            f.ComputeFit(init.Where(v => !v.FitParameterValues.IsFixed).ToList(), init, data);
            return new Run
            {
                Failed = f.FitFailed, Outputs = f.OutputValues, Variances = f.Variances,
                Lower = init.Select(v => v.LowerBound).ToList(), Upper = init.Select(v => v.UpperBound).ToList()
            };
        }
    }

    /// <summary>Parameter with the constraints FitParameterModel gives when responses cannot be negative.</summary>
    internal class FakeFitParameter : IFitParameterModel
    {
        public FakeFitParameter(T type)
        {
            FitParameterType = (FitParameterType)type;
            var response = type == T.kd_u || type == T.kd_b || type == T.hill_u || type == T.hill_b;
            var positive = type == T.kd_kd || type == T.hill_s;
            LowerBoundConstraint = response ? 0 : positive ? 1e-15 : double.MinValue;
            UpperBoundConstraint = response || positive ? 1e+6 : double.MaxValue;
        }

        public FitParameterType FitParameterType { get; }
        public string Name => FitParameterType.ToString();
        public double LowerBoundConstraint { get; }
        public double UpperBoundConstraint { get; }
        public double InputValue { get; set; }
        public bool IsInputOverriden { get; set; }
        public double? OverriddenInitialGuess { get; set; }
        public bool IsFixed { get; set; }
        public string PrettyOutputValue => OutputValue.ToString();
        public double OutputValue { get; set; }
        public double Variance { get; set; }
        public string Unit { get; set; }
        public string SqlId => null;
#pragma warning disable CS0067
        public event EventHandler InputValueChanged, IsInputOverridenChanged, OverriddenInitialGuessChanged,
            IsFixedChanged, PrettyOutputValueChanged, OutputValueChanged;
#pragma warning restore CS0067
        public void Save(TransactionScope transactionScope, RenletiaBase fittedEntity) => throw new NotSupportedException();
    }
}
