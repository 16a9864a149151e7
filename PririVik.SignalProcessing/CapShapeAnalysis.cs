/*
 * Locates the center of a single peak in a scan of (position, fluorescence) points. The
 * constructor sorts the points by X and runs the analysis at once. The analysis first checks that
 * the middle of the scan rises clearly above its edges. It then cuts the peak at evenly spaced
 * fluorescence levels and takes the midpoint of the left and right crossings at each level. The
 * mean of those midpoints becomes CapillaryCenter only when they agree closely; otherwise it stays
 * NaN, which AnalysisSucceeded reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing
{
	public class CapShapeAnalysis
	{
		private List<Point> _rawCapScan;

		public ushort NumSlices { get; private set; }

		public double CapillaryCenter { get; private set; }
		public double FluorescenceBaseline { get; private set; }
		public double FluorescenceMaximum { get; private set; }

		public List<Point> RawCapScan
		{
			get 
			{
				if (_rawCapScan == null)
					return null;
				// Returns a copy, so changes to the returned list do not reach the sorted internal
				// scan.
				return _rawCapScan.ToList();
			}
		}

		public CapShapeAnalysis(IEnumerable<Point> rawDataPoints, ushort numSlices)
		{
			CapillaryCenter = double.NaN;
			FluorescenceBaseline = double.NaN;
			FluorescenceMaximum = double.NaN;
			NumSlices = numSlices;
			// Sorting by X is required because the crossing search below treats neighbouring
			// indices as neighbouring positions.
			_rawCapScan = new List<Point>(rawDataPoints.OrderBy(pt => pt.X));
			ComputeCapShapeAnalysis();
		}

		public bool RawDataIsUsable
		{
	    get
			{
				if (_rawCapScan.Count < 20)
					return false;

				const int numberOfTestRanges = 5;
				double overallMinX = _rawCapScan.Min(point => point.X);
				// halfJumpRange is one fifth of the X span, the width of each of five test bands;
				// e.g. X from 0 to 10 gives bands ending at 2, 4, 6, 8 and 10.
				double halfJumpRange = (_rawCapScan.Max(point => point.X) - overallMinX) / numberOfTestRanges;

				double maxXLeftBorder = overallMinX + halfJumpRange;
				double maxXMiddle1 = overallMinX + 2.0*halfJumpRange;
				double maxXMiddle2 = overallMinX + 3.0*halfJumpRange;
				double maxXMiddle3 = overallMinX + 4.0*halfJumpRange;

				BasicStats leftBorder = new BasicStats(_rawCapScan.Where(pt => pt.X <= maxXLeftBorder).Select(pt => pt.Y));
				BasicStats middle1 = new BasicStats(_rawCapScan.Where(pt => pt.X > maxXLeftBorder && pt.X <= maxXMiddle1).Select(pt => pt.Y));
				BasicStats middle2 = new BasicStats(_rawCapScan.Where(pt => pt.X > maxXMiddle1 && pt.X <= maxXMiddle2).Select(pt => pt.Y));
				BasicStats middle3 = new BasicStats(_rawCapScan.Where(pt => pt.X > maxXMiddle2 && pt.X <= maxXMiddle3).Select(pt => pt.Y));
				BasicStats rightBorder = new BasicStats(_rawCapScan.Where(pt => pt.X > maxXMiddle3).Select(pt => pt.Y));

				double minErr = Math.Min(leftBorder.StdDev, rightBorder.StdDev);
				// A middle band counts as peak only if its mean exceeds the higher edge mean by
				// six times the smaller edge deviation; e.g. edges at 100±5 and 110±8 give a limit
				// of 110 + 30 = 140.
				double noisyLimit = Math.Max(leftBorder.Average, rightBorder.Average) + 6.0*minErr;
				// The scan is unusable when none of the three middle bands rises above that limit.
				if (middle1.Average < noisyLimit && middle2.Average < noisyLimit && middle3.Average < noisyLimit)
					return false;
				if(NumSlices < 3)
					return false;
				return true;
			}
		}

		public bool AnalysisSucceeded
		{
			get
			{
        return !double.IsNaN(CapillaryCenter);
			}
		}

		private void ComputeCapShapeAnalysis()
		{
			if (!RawDataIsUsable)
				return;

			// Taking the higher end point as the baseline keeps both end points at or below every
			// slice level, so the first and last points above a level are never at the list ends
			// and their outer neighbours exist.
			FluorescenceBaseline = Math.Max(_rawCapScan.First().Y, _rawCapScan.Last().Y);
			FluorescenceMaximum = _rawCapScan.Max(pt => pt.Y);
			if ((FluorescenceMaximum - FluorescenceBaseline) < 10)
				return;

			// E.g. baseline 0, maximum 1000 and NumSlices 5 give a jump of 200 and levels 0, 200,
			// 400, 600 and 800.
			double jump = (FluorescenceMaximum - FluorescenceBaseline)/Convert.ToDouble(NumSlices);

			List<double> slicesXPositions = new List<double>(NumSlices);
			for (double fluoThreshold = FluorescenceBaseline;
				fluoThreshold < FluorescenceMaximum;
				fluoThreshold += jump)
			{
				int firstIndexFluoIsAboveThreshold = _rawCapScan.FindIndex(pt => pt.Y > fluoThreshold);
				int lastIndexFluoIsAboveThreshold =  _rawCapScan.FindLastIndex(pt => pt.Y > fluoThreshold);

				Point ptJustBeforeThreshold = _rawCapScan[firstIndexFluoIsAboveThreshold];
				Point ptJustBeforeThresholdLeftSide = _rawCapScan[firstIndexFluoIsAboveThreshold-1];

				Point ptJustBeforeThresholdRightSide = _rawCapScan[lastIndexFluoIsAboveThreshold];
				Point ptJustBeforeThrehsholdRightSide = _rawCapScan[lastIndexFluoIsAboveThreshold + 1];

				// Each side interpolates linearly between the point outside the level and the
				// first point above it, giving the X where the scan crosses the level.
				double xLeft = InterpolateBetweenTwoPoints_Inverse(fluoThreshold, ptJustBeforeThresholdLeftSide, ptJustBeforeThreshold);
				double xRight = InterpolateBetweenTwoPoints_Inverse(fluoThreshold, ptJustBeforeThrehsholdRightSide, ptJustBeforeThresholdRightSide);

				double center = (xLeft + xRight) / 2.0;
				slicesXPositions.Add(center);
			}
			
			if(!slicesXPositions.Any())
				return;

			BasicStats stat = new BasicStats(slicesXPositions);

			// The slice centers must agree within a standard deviation of 0.5 in X; a skewed or
			// ragged peak leaves CapillaryCenter NaN.
			if (stat.StdDev <= 0.5)
				CapillaryCenter = stat.Average;
		}

		private static double InterpolateBetweenTwoPoints_Inverse(double yValue, Point pt1, Point pt2)
		{
			// A flat segment has no single crossing, so the midpoint of the two X values is used.
			if (pt2.Y - pt1.Y == 0.0)
				return (pt1.X + pt2.X) / 2.0;

			// E.g. pt1 (1, 100), pt2 (2, 300) and yValue 200 give X = 1 + 100 * 1 / 200 = 1.5.
			return ((pt1.X) + (yValue - pt1.Y) * (pt2.X - pt1.X) / (pt2.Y - pt1.Y));
		}
	}
}
