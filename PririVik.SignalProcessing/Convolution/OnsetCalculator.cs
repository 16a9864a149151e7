/*
 * Estimates the onset temperature of a melting curve. It fits a two-state model, a sloped baseline
 * line blended into a plateau by a logistic weight, and takes the first temperature where the fit
 * departs from its own baseline by a relative threshold. CalculateOnset picks the path by
 * acquisition mode. For scattering, a window slides along the smoothed trace until a quadratic fit
 * shows enough upward curvature, and that window is fitted. For ratio, the first inflection
 * point's tangent and a low-temperature baseline regression give a first guess, which sets the
 * fitting window's start and width and the plateau bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics;
using Extreme.Mathematics.Curves;
using Extreme.Mathematics.LinearAlgebra;
using Extreme.Mathematics.Optimization;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.SignalProcessing.Convolution {

	public class OnsetCalculator : ICalculateOnset {

		/// <summary>
		/// Bandwidth handed to every Smoother.SmoothTrace call here.
		/// </summary>
		private const double MaximumBandwidth = 0.01;

		//Bigger numbers make the onset computation faster, but give less exact results, 
		// if neighbours of the position belong to the curve the onset has to be rounded
		private const double StepSize = 1.1;

		/// <summary>
		/// Width, in temperature units, of the scattering search window and the default width of
		/// the fitting window; half of it is kept clear at the trace end by the search loop.
		/// </summary>
		private const double WindowsSize = 17;

		//The minimal curvature we accept without asking for futher calculations
		private const double MinimumCurvature = 0.008;

		//The minimimum deviation between fit and real curve in the linear part left of the onset
		private const double MimimumDeviationFromLinearPartForRatio = 0.005;

		/// <summary>
		/// Relative gap between fit and baseline that marks the onset in scattering mode.
		/// </summary>
		private const double MimimumDeviationFromLinearPartForScattering = 0.005;

		//The initial guess for the optimization in the sigmoidal onset fitting
		private const double InitialGuessForG = 0.75;

		public double CalculateOnset(
			IEnumerable<TfPoint<float, float>> meltingCurveTrace,
			sAcquisitionMode.AcquisitionModes acquisitionMode) {
			// Only ratio and scattering modes are handled; any other mode throws.
			switch (acquisitionMode) {
				case sAcquisitionMode.AcquisitionModes.MODE_FL_RATIO:
					return CalculateOnsetForRatio(meltingCurveTrace);
				case sAcquisitionMode.AcquisitionModes.MODE_OP_SCATTERING:
					return CalculateOnsetForScattering(meltingCurveTrace);
				default:
					throw new ArgumentException("acquisitionMode");
			}
		}

		private double CalculateOnsetForScattering(IEnumerable<TfPoint<float, float>> meltingCurveTrace) {
			// Bounds follow the model parameter order alphaN, betaN, alphaD, g, x0: the baseline
			// slope is free and the rest must be non-negative.
			var lowerBounds = Vector.Create(0, double.NegativeInfinity, 0, 0, 0);
			var upperBounds = Vector.CreateConstant(lowerBounds.Length, double.PositiveInfinity);
			var smoothTrace = Smoother.SmoothTrace(meltingCurveTrace.ToListOfTfSingles(), MaximumBandwidth, false, true,
				sAcquisitionMode.AcquisitionModes.MODE_OP_SCATTERING).ToList();

			if (smoothTrace.Count == 0) {
				return double.NaN;
			}

			var lastSlope = 0.0;

			// Slides a 17-wide window in steps of 1.1; the loop stops half a window before the
			// last temperature so the final window still holds data.
			for (double t = (smoothTrace.First().T); t < (smoothTrace.Last().T - WindowsSize / 2); t += StepSize) {
				var windowTrace =
					smoothTrace.Where(a => a.T > t && a.T < t + WindowsSize).ToList();

				var temperature = windowTrace.Select(a => (double)a.T).ToArray();
				var fluorescence = windowTrace.Select(a => (double)a.F).ToArray();

				var linearFitter = new LinearCurveFitter() {
					Curve = new Polynomial(1),
					XValues = temperature,
					YValues = fluorescence,
					InitialGuess = Vector.Create(new double[2])
				};
				linearFitter.Fit();

				// Seeded with the line's coefficients so the quadratic term starts at zero; its
				// fitted coefficient measures the curvature across the window.
				var quadraticFitter = new LinearCurveFitter() {
					Curve = new Polynomial(2),
					XValues = temperature,
					YValues = fluorescence,
					InitialGuess =
						Vector.Create(linearFitter.BestFitParameters[0], linearFitter.BestFitParameters[1], 0)
				};
				quadraticFitter.Fit();

				// The first window bending upward beyond the threshold is fitted, with the
				// previous window's slope as the baseline slope guess; if the very first window
				// qualifies, that guess is 0.
				if (quadraticFitter.BestFitParameters[2] > MinimumCurvature) {
					return calculateOnsetFromWindow(smoothTrace, t, lastSlope, MimimumDeviationFromLinearPartForScattering,
						lowerBounds, upperBounds);
				}
				lastSlope = linearFitter.BestFitParameters[1];
			}
			// No window curved enough.
			return double.NaN;
		}

		private double CalculateOnsetForRatio(
			IEnumerable<TfPoint<float, float>> meltingCurveTrace) {

			double start;

			var meltingCurve = meltingCurveTrace as IList<TfPoint<float, float>> ?? meltingCurveTrace.ToList();

			var calculator = new InflectionPointCalculator();
			var infPts = calculator.CalculateInflectionPoints(meltingCurve,
				sAcquisitionMode.AcquisitionModes.MODE_FL_RATIO);
			if (infPts == null || !infPts.Any()) {
				return double.NaN;
			}

			var firstInflectionPoint = infPts.OrderBy(pt => pt.Temperature).First();

			// Takes the first raw point above the inflection temperature, so the height and
			// temperature used are measured values rather than interpolated ones.
			var nextFIPIndex = meltingCurve.First(tfp => tfp.T > firstInflectionPoint.Temperature);
			var heightOfFirstInflectionPoint = nextFIPIndex.F;
			var temperatureOfFirstInflectionPoint = nextFIPIndex.T;
			var tempSlope =
				Smoother.SmoothTrace(meltingCurve.ToListOfTfSingles(), MaximumBandwidth, true, true,
					sAcquisitionMode.AcquisitionModes.MODE_FL_RATIO).First(
						tfp => tfp.T > temperatureOfFirstInflectionPoint).F;
			// Intercept of the tangent through that point.
			var b1 = heightOfFirstInflectionPoint - tempSlope*temperatureOfFirstInflectionPoint;

			// Baseline regression over the points below 75% of the inflection temperature, reusing
			// the g guess constant as that fraction.
			var linReg = new LinearRegression();
			linReg.AddRawData(
				meltingCurve.Where(tfp => tfp.T < InitialGuessForG*temperatureOfFirstInflectionPoint)
					.Select(tfp => new System.Windows.Point(tfp.T, tfp.F)));

			var m1 = linReg.Slope;
			var b2 = linReg.Intercept;
			var crossX = (double) (b1 - b2)/(m1 - tempSlope);
			// Mirrors the inflection point across the crossing of tangent and baseline, i.e.
			// 2*crossX - Tip; with Tip 60 and crossX 55 the guess is 50.
			var tOn = temperatureOfFirstInflectionPoint - 2*(temperatureOfFirstInflectionPoint - crossX);

			var smoothTrace = Smoother.SmoothTrace(meltingCurve.ToListOfTfSingles(), MaximumBandwidth, false, true,
				sAcquisitionMode.AcquisitionModes.MODE_FL_RATIO).ToList();
			// Example: a guess of 50 with Tip 60 gives start 50 - max(10, 8.5) = 40; a guess at or
			// above Tip starts a full window width below Tip instead. Both are clamped to the
			// first smoothed temperature.
			if (tOn < temperatureOfFirstInflectionPoint) {
				start =
					Math.Max(smoothTrace.First().T,
						tOn - Math.Max(Math.Abs(temperatureOfFirstInflectionPoint - tOn), WindowsSize/2));
			}
			else {
				start = Math.Max(smoothTrace.First().T, (temperatureOfFirstInflectionPoint - WindowsSize));
			}

			// Only alphaD (index 2) depends on the inflection height: if the curve at start lies
			// at or below it, the curve rises, so the plateau must reach at least that height;
			// otherwise the plateau stays between 0 and that height. g is kept non-negative and x0
			// is kept above -273.15.
			var upperBoundForOnsetOptimization = Vector.Create(
				double.PositiveInfinity,
				double.PositiveInfinity,
				meltingCurve.First(tfp => tfp.T > start).F <= heightOfFirstInflectionPoint ? double.PositiveInfinity : heightOfFirstInflectionPoint,
				double.PositiveInfinity,
				double.PositiveInfinity);
			var lowerBoundForOnsetOptimization = Vector.Create(
				double.NegativeInfinity,
				double.NegativeInfinity,
				meltingCurve.First(tfp => tfp.T > start).F <= heightOfFirstInflectionPoint ? heightOfFirstInflectionPoint : 0,
				0,
				-273.15);

			// The fitting window runs from start up to the inflection temperature, with a baseline
			// slope guess of 0.
			tOn = calculateOnsetFromWindow(
				smoothTrace,
				start,
				0,
				MimimumDeviationFromLinearPartForRatio,
				lowerBoundForOnsetOptimization,
				upperBoundForOnsetOptimization,
				temperatureOfFirstInflectionPoint - start);

			// Onsets at or past the inflection point, or before the first measured temperature,
			// are rejected.
			return (tOn >= temperatureOfFirstInflectionPoint || tOn < meltingCurve.First().T) ? double.NaN : tOn;
		}

		private double calculateOnsetFromWindow(
			List<TfPoint<float, float>> smoothTrace,
			double startT,
			double lastGoodSlope,
			double mimimumDeviationFromLinearPart,
			Vector lowerBound,
			Vector upperBound,
			double windowSize = WindowsSize) {

			// A tenth of a step below startT is included so that a point right at startT survives
			// the strict comparison.
			var windowTrace =
				smoothTrace.Where(a => a.T > startT - (StepSize/10) && a.T < startT + windowSize).ToList();
			var fluorescenceWindow = windowTrace.Select(a => (double)a.F).ToArray();
			var temperatureWindow = windowTrace.Select(a => (double)a.T).ToArray();

			// The baseline starts at the first value with the given slope, the plateau guess lies
			// twice the window's overall change beyond the first value, the steepness is 0.75 and
			// the midpoint is the window's last temperature.
			var initialGuesses = Vector.Create(
				fluorescenceWindow.First(),
				lastGoodSlope,
				(fluorescenceWindow.First() + 2 * (fluorescenceWindow.Last() - fluorescenceWindow.First())),
				InitialGuessForG,
				temperatureWindow.Last());

			double tOn;

			// Model f(x) = (alphaN + betaN*x + alphaD*e)/(1 + e) with e = exp(g*(x - x0)): it
			// follows the baseline line at low x and tends to alphaD at high x.
			var twoStateFitter = new NonlinearCurveFitter() {
				Curve = NonlinearCurve.FromExpression(
					(x, alphaN, betaN, alphaD, g, x0) =>
						(alphaN + betaN * x + alphaD * Math.Exp(g * (x - x0))) / (1 + Math.Exp(g * (x - x0)))),
				XValues = temperatureWindow,
				YValues = fluorescenceWindow,
				InitialGuess = initialGuesses,
				LowerBounds = lowerBound,
				UpperBounds = upperBound,
				Optimizer = {
					MaxIterations = 200
				}
			};
			twoStateFitter.Fit();

			// Fit minus baseline equals (alphaD - baseline)*e/(1 + e); divided by the baseline
			// this is a relative gap, and the first window temperature where it exceeds the
			// threshold is the onset. For example, baseline 1.0, alphaD 2.0 and e/(1 + e) = 0.006
			// give a gap of 0.006, above 0.005.
			tOn =
				temperatureWindow.FirstOrDefault(
					x =>
						Math.Abs(
							((twoStateFitter.BestFitParameters[0] +
							  twoStateFitter.BestFitParameters[1]*x +
							  twoStateFitter.BestFitParameters[2]*
							  Math.Exp(twoStateFitter.BestFitParameters[3]*
									   (x - twoStateFitter.BestFitParameters[4])))/
							 (1 +
							  Math.Exp(twoStateFitter.BestFitParameters[3]*
									   (x - twoStateFitter.BestFitParameters[4]))) -
							 (twoStateFitter.BestFitParameters[0] +
							  twoStateFitter.BestFitParameters[1]*x))/
							(twoStateFitter.BestFitParameters[0] + twoStateFitter.BestFitParameters[1]*x)) >
						mimimumDeviationFromLinearPart);
			// FirstOrDefault yields 0 when no temperature passes, and 0 is mapped to NaN.
			return tOn != 0 ? tOn : double.NaN;
		}
	}
}
