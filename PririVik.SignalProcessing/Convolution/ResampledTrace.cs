/*
 * Resamples a melting curve onto an evenly spaced temperature grid, filling in fluorescence by
 * piecewise-linear interpolation over the non-NaN points. The grid step is the mean gap between
 * consecutive input temperatures. All work happens in the constructor, and ToTfPoints pairs the
 * results back into points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics.Curves;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;
using Math = System.Math;

namespace PririVik.SignalProcessing.Convolution {
	public class ResampledTrace {
		public double AverageDeltaT { get; private set; }
		public IList<double> TemperatureResampled { get; private set; }
		public IList<double> FluorescenceResampled { get; private set; }

		public ResampledTrace(
			IEnumerable<TfPoint<float, float>> meltingCurveTrace,
			bool roundSampleRateToOneSignificantDigit = false) {

			if (meltingCurveTrace == null) {
				throw new ArgumentNullException("meltingCurveTrace");
			}

			var trace = meltingCurveTrace.ToList();

			// With fewer than five points the properties stay unset: AverageDeltaT is 0, the lists
			// are null, and ToTfPoints returns an empty list.
			if (trace.Count < 5) {
				return;
			}

			// The step is averaged over all points, before the points with NaN fluorescence are
			// dropped.
			AverageDeltaT = Differences(trace, p => p.T).Average();

			if (roundSampleRateToOneSignificantDigit) {
				AverageDeltaT = AverageDeltaT.RoundToSignificantDigits(1);
			}

			trace = trace.Where(point => !Double.IsNaN(point.F)).ToList();

			if (!trace.Any()) {
				return;
			}

			var tMin = trace.Min(point => point.T);
			// Grid count is the span divided by the step, rounded up; a span of 10 with a step of
			// 0.3 gives 34 points, from tMin up to tMin + 9.9.
			var numberOfResampledPoints =
				Convert.ToInt32(Math.Ceiling((trace.Max(point => point.T) - tMin) / AverageDeltaT));
			TemperatureResampled = Enumerable.Range(0, numberOfResampledPoints).Select(i => tMin + AverageDeltaT * i).ToList();

			// Interpolation runs under the shared library lock.
			lock (ExtremeMathematics.Lock) {
				var t = trace.Select(point => (double)point.T).ToArray();
				var f = trace.Select(point => (double)point.F).ToArray();
				var spline = new PiecewiseLinearCurve( t, f );
				FluorescenceResampled = TemperatureResampled.Select(spline.ValueAt).ToList();
			}
		}

		public IEnumerable<TfPoint<float, float>> ToTfPoints() {
			if (FluorescenceResampled != null && TemperatureResampled != null) {
				// Zip stops at the shorter list; each pair becomes a point with temperature first.
				return FluorescenceResampled.Zip(
					TemperatureResampled,
						(double f, double t) => new TfPoint<float, float>((float)t, (float)f));
			}
			return new List<TfPoint<float, float>>();
		}

		/// <summary>
		/// Lazily yields each value minus its predecessor, so n items give n - 1 differences, and
		/// zero or one item gives none.
		/// </summary>
		private IEnumerable<float> Differences<T>(IEnumerable<T> values, Func<T, float> selector) {
			var enumerator = values.GetEnumerator();
			if (!enumerator.MoveNext()) {
				yield break;
			}
			bool hadNext;
			do {
				var previous = selector(enumerator.Current);
				hadNext = enumerator.MoveNext();
				if (hadNext) {
					yield return selector(enumerator.Current) - previous;
				}

			} while (hadNext);
		}
	}
}
