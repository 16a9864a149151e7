/*
 * Decides whether a measured trace shows signs of aggregation by looking at the shape of its first
 * and second derivatives. The constructor does all the work: it keeps the points strictly inside
 * phase 2 and scales them by the initial fluorescence when that value is valid. It then convolves
 * them with derivative kernels from Kernels, finds sign changes in each derivative and drops the
 * weak or flat ones. The result is exposed through the read-only properties, so an instance holds
 * one finished calculation.
 */
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.SignalProcessing.Convolution;

namespace PririVik.SignalProcessing.Aggregation
{
	public class AggregationCalculator
	{
		public double[] RawValues { get; private set; }
		public double[] SmoothedCurve { get; private set; }
		public double[] FirstDerivative { get; private set; }
		public double[] SecondDerivative { get; private set; }
		/// <summary>
		/// True when either derivative keeps more than one zero crossing after both filters; stays
		/// false if the calculation failed.
		/// </summary>
		public bool HasAggregation { get; private set; }
		/// <summary>
		/// Set when the trace is shorter than a kernel, which makes ApplyKernel return null; the
		/// constructor then stops early and the derivative properties set after that point stay
		/// null.
		/// </summary>
		public bool AggregationCalculationFailed { get; private set; }

	    public AggregationCalculator(mMst mstTrace)
            : this(mstTrace, new InitialFluorescenceAndBleachingRateAnalysis(mstTrace.MstTrace))
	    {
	    }


	    public AggregationCalculator(mMst mstTrace, InitialFluorescenceAndBleachingRateAnalysis iniFluoBleachRateCalc)
		{
            if (mstTrace == null)
            {
                throw new ArgumentNullException("mstTrace");
            }
            // The phase-2 duration is the upper time bound of the analysed window, so NaN is
            // rejected before filtering.
            if (double.IsNaN(mstTrace.TrueDurationOfPhase2))
            {
                throw new ArgumentException("MST Trace needs to have the 'TrueDurationOfPhase2' initialized", "mstTrace");
            }

            var endTimeOfPhase2 = mstTrace.TrueDurationOfPhase2;

            // Only points with 0 < T < phase-2 duration are kept, so the start and end points of
            // the window are excluded.
            var mstTraceList = mstTrace.MstTrace.Where(trace => trace.T > 0 && trace.T < endTimeOfPhase2).ToList();

			var normalizedFluorescences = mstTraceList.Select(tfp => (double)tfp.F).ToArray();

			for (int i = 0; i < normalizedFluorescences.Length; i++)
			{
				// If the initial fluorescence is not valid, the raw values are used without
				// scaling.
				if (iniFluoBleachRateCalc.IsInitialFluorescenceValid)
				{
					normalizedFluorescences[i] /= iniFluoBleachRateCalc.InitialFluorescence;
				}
			}
			// The mean spacing of the times is the kernel step, so the kernels assume roughly even
			// spacing.
			var deltaTemp = Diff(mstTraceList.Select(tfp => (double)tfp.T).ToArray()).Average();

			var firstDerivative = Convolution.Kernels.ApplyKernel(Convolution.Kernels.CreateKernelForFirstDerivative(deltaTemp, sigma1: 1.0), normalizedFluorescences); 
			if (firstDerivative == null)
			{
				AggregationCalculationFailed = true;
				return;
			}

			FirstDerivative = firstDerivative.ToArray();
			
			var secondDerivative = Convolution.Kernels.ApplyKernel(Convolution.Kernels.CreateKernelForSecondDerivative(deltaTemp, kernelSizeFactor: 6), normalizedFluorescences);
			if (secondDerivative == null)
			{
				AggregationCalculationFailed = true;
				return;
			}
			
			SecondDerivative = secondDerivative.ToArray();
			// An index i marks a sign change between samples i and i+1.
			var epIndexes = GetZeroCrossingIndexes(FirstDerivative).ToList();
			var ipIndexes = GetZeroCrossingIndexes(SecondDerivative).ToList();

			// The weak-lobe filters run before the flatness filters, and each works on the list
			// the previous call returned.
			epIndexes = TooWeakEp(epIndexes, 0.00005);
			epIndexes = TooMuchDotsEp(epIndexes, 0.00005);
			ipIndexes = TooWeakIp(ipIndexes, 2e-6);
			ipIndexes = TooMuchDots(ipIndexes, 0.00000015);

			HasAggregation = ipIndexes.Count > 1 || epIndexes.Count > 1;
		}

		private IEnumerable<double> Diff(double[] ary)
		{
			var diff = new double[ary.Length - 1];
			for (int i = 0; i < diff.Length; i++)
			{
				diff[i] = ary[i + 1] - ary[i];
			}
			return diff;
		}

		private IEnumerable<int> GetZeroCrossingIndexes(IList<double> values)
		{
		    return Enumerable.Range(0, values.Count-1).Where(index => SignChanges(values[index], values[index + 1])).ToList();
		}

		/// <summary>
		/// NaN never counts as a change, and zero is treated as negative. For example, in [-1, 0,
		/// 2] only the step from 0 to 2 counts.
		/// </summary>
		private bool SignChanges(double first, double second)
		{

			if (double.IsNaN(first) || double.IsNaN(second))
			{
				return false;
			}
			int sign1 = Math.Sign(first);
			int sign2 = Math.Sign(second);

			if (sign1 == 0)
			{
				sign1 = -1;
			}
			if (sign2 == 0)
			{
				sign2 = -1;
			}
			return sign1 != sign2;
		}
		
		/// <summary>
		/// Keeps a crossing only if it lies more than 10 samples from either end and fewer than 10
		/// of the 20 samples from index-10 onward are within ±delta, so crossings inside flat
		/// stretches are dropped.
		/// </summary>
		private List<int> TooMuchDots(List<int> ipIndexes, double delta)
		{
			var result = new List<int>();
			for (int i = 0; i < ipIndexes.Count; i++)
			{
				if (ipIndexes[i] > 10 && ipIndexes[i] < SecondDerivative.Length-10)
				{
					if (SecondDerivative.Skip(ipIndexes[i] - 10).Take(20).Count(j => j <= delta && j >= -delta) < 10)
					{
						result.Add(ipIndexes[i]);
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Same as TooMuchDots, applied to FirstDerivative.
		/// </summary>
		private List<int> TooMuchDotsEp(List<int> ipIndexes, double delta)
		{
			var result = new List<int>();
			for (int i = 0; i < ipIndexes.Count; i++)
			{
				if (ipIndexes[i] > 10 && ipIndexes[i] < FirstDerivative.Length - 10)
				{
					if (FirstDerivative.Skip(ipIndexes[i] - 10).Take(20).Count(j => j <= delta && j >= -delta) < 10)
					{
						result.Add(ipIndexes[i]);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// For each pair of neighbouring crossings, looks at the lobe between them, using the sign
		/// of its sum. If the lobe's peak does not exceed delta, that crossing and the next one are
		/// both skipped. Example: for [5, 20, 40], with max 1e-5 in samples 5..19, i jumps past 20,
		/// and the result is [40].
		/// </summary>
		private List<int> TooWeakEp(List<int> epIndexes, double delta)
		{
			if (epIndexes.Count == 0)
			{
				return epIndexes;
			}

			var simplifiedEpIndexes = new List<int>();

			for (int i = 0; i < epIndexes.Count - 1; i++)
			{
				var derivativeParts = FirstDerivative.Skip(epIndexes[i]).Take(epIndexes[i + 1] - epIndexes[i]).ToList();
				if (derivativeParts.Sum() > 0)
				{
					if (derivativeParts.Max() <= delta)
					{
						//do not add zero crossing because the path is too small
						i++;
					}
					else
					{
						simplifiedEpIndexes.Add(epIndexes[i]);
					}
				}
				else
				{
					if (derivativeParts.Min() >= -delta)
					{
						//do not add zero crossing because the path is too small
						i++;
					}
					else
					{
						simplifiedEpIndexes.Add(epIndexes[i]);
					}
				}
			}

			// The last crossing is always kept.
			simplifiedEpIndexes.Add(epIndexes.Last());
			return simplifiedEpIndexes;
		}

		/// <summary>
		/// Same lobe test as TooWeakEp, run on SecondDerivative.
		/// </summary>
		private List<int> TooWeakIp(List<int> epIndexes, double delta)
		{
			if (epIndexes.Count == 0)
			{
				return epIndexes;
			}

			var simplifiedEpIndexes = new List<int>();

			for (int i = 0; i < epIndexes.Count - 1; i++)
			{
				var derivativeParts = SecondDerivative.Skip(epIndexes[i]).Take(epIndexes[i + 1] - epIndexes[i]).ToList();
				if (derivativeParts.Sum() > 0)
				{
					if (derivativeParts.Max() <= delta)
					{
						//do not add zero crossing because the path is too small
						i++;
					}
					else
					{
						simplifiedEpIndexes.Add(epIndexes[i]);
					}
				}
				else
				{
					if (derivativeParts.Min() >= -delta)
					{
						//do not add zero crossing because the path is too small
						i++;
					}
					else
					{
						simplifiedEpIndexes.Add(epIndexes[i]);
					}
				}
			}
	
			simplifiedEpIndexes.Add(epIndexes.Last());
			return simplifiedEpIndexes;
		}
	}
}
