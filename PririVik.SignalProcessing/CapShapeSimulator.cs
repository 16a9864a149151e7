/*
 * Builds a synthetic scan: evenly spaced positions across [PosRangeMin, PosRangeMax], each with
 * the value of a Gaussian peak on a baseline plus optional uniform noise. The constructor computes
 * the trace once, and CapShapeTrace hands out copies in the point form that CapShapeAnalysis
 * takes.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PririVik.SignalProcessing
{
	public class CapShapeSimulator
	{
		private List<Point> _capShapeTrace = new List<Point>();

		public readonly ushort NumDataPoints;
		public readonly double FluoNoise;
		public readonly double PeakWidth;
		public readonly double PeakHeight;
		public readonly double PeakCenter;
		public readonly double PeakBaseline;
		public readonly double PosRangeMin;
		public readonly double PosRangeMax;

		/// <summary>
		/// The static counter is shared by all instances, and each trace takes the next seed. The
		/// noise of the n-th trace built in a process is therefore the same from run to run.
		/// </summary>
		private static ushort _randomSeed = 0;

		public CapShapeSimulator(ushort numDataPoints = 50,
			double fluoNoise = 0.0,
			double posRangeMin = -2.25,
			double posRangeMax = 2.25,
			double peakWidth = 1.0,
			double peakHeight = 1000.0,
			double peakCenter = 0.0,
			double peakBaseline = 0.0)
		{
			NumDataPoints = numDataPoints;
			FluoNoise = fluoNoise;
			PeakWidth = peakWidth;
			PeakHeight = peakHeight;
			PeakCenter = peakCenter;
			PeakBaseline = peakBaseline;
			PosRangeMin = posRangeMin;
			PosRangeMax = posRangeMax;
			ComputeCapShapeTrace();
		}

		private void ComputeCapShapeTrace()
		{
			// Dividing by NumDataPoints - 1 puts the first point at PosRangeMin and the last at
			// PosRangeMax; the defaults, 50 points over -2.25..2.25, give a step of 4.5/49 ≈
			// 0.0918.
			double posStep = (PosRangeMax - PosRangeMin)/Convert.ToDouble(NumDataPoints - 1);
			double dampingFactor = Math.Pow(PeakWidth, 2.0);

			ushort randomSeed = _randomSeed++;
			Random random = new Random(randomSeed);

			for (ushort numSteps = 0; numSteps < NumDataPoints; ++numSteps)
			{
				double posValue = PosRangeMin + posStep*Convert.ToDouble(numSteps);
				// Uses exp(-pi * d^2 / w^2), a Gaussian whose area is height times width, on top of
				// PeakBaseline.
				double fluoValue = PeakBaseline + PeakHeight*Math.Exp(-Math.PI*Math.Pow(posValue - PeakCenter, 2.0)/dampingFactor);
				if (FluoNoise > 0.0)
				{
					// NextDouble lies in [0, 1), so the noise added is uniform within
					// ±FluoNoise/2.
					fluoValue += (random.NextDouble() - 0.5)*FluoNoise;
				}
				Point pt = new Point(posValue, fluoValue);
				_capShapeTrace.Add(pt);
			}
		}

		public List<Point> CapShapeTrace
		{
			// Returns a copy, so callers cannot change the stored trace.
			get { return new List<Point>(_capShapeTrace); }
		}
	}
}
