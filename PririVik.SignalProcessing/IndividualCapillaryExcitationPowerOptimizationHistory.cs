/*
 * Tracks one capillary's measurements of brightness at each excitation power and proposes the next
 * power to try, aiming at BrightnessGoal within the min and max brightness limits. Callers
 * alternate RegisterNewMeasurement and NeedsToTestNextExcitationPower. Once no further test is
 * needed, the Get...WithinSpecs methods read a linear fit of the evidence to give the usable power
 * range and the optimum. Positive infinity marks a capillary that stays too dark at every allowed
 * power, and negative infinity one that stays too bright. ComputeOverallExcitationPowerOptimum
 * combines many histories into one shared power.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing
{
	public class IndividualCapillaryExcitationPowerOptimizationHistory
	{
		/// <summary>
		/// X is excitation power and Y is brightness; only reliable measurements, each power at
		/// most once.
		/// </summary>
		private readonly List<Point> _evidence = new List<Point>();
		private readonly string _capillaryID;
		private readonly double _brightnessMaxLimit;
		private readonly double _brightnessGoal;
		private readonly double _brightnessMinLimit;
		private readonly double _excitationPowerInitialBlindGuess;
		private readonly double _excitationPowerLowerLimit;
		private readonly double _excitationPowerUpperLimit;
		/// <summary>
		/// The single unreliable measurement: it counts in TooBrightEvidence and TooDarkEvidence
		/// but never in the in-range set, and it joins the fit only as a last fallback.
		/// </summary>
		private Point? _unreliableEvidence;

		public IndividualCapillaryExcitationPowerOptimizationHistory(double brightnessMaxLimit, double brightnessGoal,
		                                                             double brightnessMinLimit,
		                                                             double excitationPowerInitialBlindGuess,
		                                                             string capillaryID,
		                                                             double excitationPowerLowerLimit = 1.0,
		                                                             double excitationPowerUpperLimit = 100.0)
		{
			if (capillaryID == null)
				throw new ArgumentNullException("capillaryID");

			if (double.IsNaN(brightnessMaxLimit) || brightnessMaxLimit <= 0.0)
				throw new ArgumentOutOfRangeException("brightnessMaxLimit");

			if (double.IsNaN(brightnessMinLimit) || brightnessMinLimit <= 0.0 ||
			    brightnessMinLimit > brightnessMaxLimit)
				throw new ArgumentOutOfRangeException("brightnessMinLimit");

			if (double.IsNaN(brightnessGoal) ||
			    brightnessGoal < brightnessMinLimit ||
			    brightnessGoal > brightnessMaxLimit)
				throw new ArgumentOutOfRangeException("brightnessGoal");

			// Power limits are confined to 1..100, the same range RegisterNewMeasurement accepts.
			if (double.IsNaN(excitationPowerLowerLimit) ||
			    excitationPowerLowerLimit < 1 || excitationPowerLowerLimit > 100)
				throw new ArgumentOutOfRangeException("excitationPowerLowerLimit");

			if (double.IsNaN(excitationPowerUpperLimit) ||
			    excitationPowerUpperLimit < 1 || excitationPowerUpperLimit > 100 ||
			    excitationPowerUpperLimit < excitationPowerLowerLimit)
				throw new ArgumentOutOfRangeException("excitationPowerUpperLimit");

			if (double.IsNaN(excitationPowerInitialBlindGuess) ||
			    excitationPowerInitialBlindGuess < excitationPowerLowerLimit ||
			    excitationPowerInitialBlindGuess > excitationPowerUpperLimit)
				throw new ArgumentOutOfRangeException("excitationPowerInitialBlindGuess");

			_capillaryID = capillaryID;
			_brightnessMaxLimit = brightnessMaxLimit;
			_brightnessGoal = brightnessGoal;
			_brightnessMinLimit = brightnessMinLimit;
			_excitationPowerInitialBlindGuess = excitationPowerInitialBlindGuess;
			_excitationPowerLowerLimit = excitationPowerLowerLimit;
			_excitationPowerUpperLimit = excitationPowerUpperLimit;
		}

		public string CapillaryID
		{
			get { return _capillaryID; }
		}

		public double BrightnessMaxLimit
		{
			get { return _brightnessMaxLimit; }
		}

		public double BrightnessGoal
		{
			get { return _brightnessGoal; }
		}

		public double BrightnessMinLimit
		{
			get { return _brightnessMinLimit; }
		}

		/// <summary>
		/// Builds a new list on each read and includes the unreliable point when it lies above the
		/// max limit.
		/// </summary>
		private IEnumerable<Point> TooBrightEvidence
		{
			get
			{
				List<Point> tooBrightEvidence =
					_evidence.Where(pt => pt.Y > BrightnessMaxLimit).ToList();

				if (_unreliableEvidence != null)
				{
					if (_unreliableEvidence.Value.Y > BrightnessMaxLimit)
						tooBrightEvidence.Add(_unreliableEvidence.Value);
				}

				return tooBrightEvidence;
			}
		}

		/// <summary>
		/// Mirrors TooBrightEvidence for points below the min limit.
		/// </summary>
		private IEnumerable<Point> TooDarkEvidence
		{
			get
			{
				List<Point> tooDarkEvidence =
					_evidence.Where(pt => pt.Y < BrightnessMinLimit).ToList();

				if (_unreliableEvidence != null)
				{
					if (_unreliableEvidence.Value.Y < BrightnessMinLimit)
						tooDarkEvidence.Add(_unreliableEvidence.Value);
				}

				return tooDarkEvidence;
			}
		}

		public void RegisterNewMeasurement(double excitationPower, double brightness, bool isUnreliableEvidence)
		{
			if (double.IsNaN(excitationPower) ||
			    excitationPower < 1 || excitationPower > 100)
				throw new ArgumentOutOfRangeException("excitationPower");


			if (isUnreliableEvidence)
			{
				if (_unreliableEvidence != null)
					throw new InvalidOperationException("It's not allowed to register more than one 'unreliable evidence' !");
				_unreliableEvidence = new Point(excitationPower, brightness);
			}
			else
			{
				// Uses exact double equality, so 20.0 and 20.0000001 count as different powers.
				if (_evidence.Any(pt => pt.X.Equals(excitationPower)))
					throw new ArgumentException(
						string.Format(
							"Attempted to register duplicate evidence for the same excitation power value {0}",
							excitationPower));

				var evidence = new Point(excitationPower, brightness);
				_evidence.Add(evidence);
			}
		}

		private double GetNextGuessAndLinearRegression(out LinearRegression linearRegression)
		{
			linearRegression = null;

			// With no evidence at all, the blind guess is returned and no fit is made, leaving
			// linearRegression null.
			if (!_evidence.Any() && _unreliableEvidence == null)
				return _excitationPowerInitialBlindGuess;

			// In-range means between the limits inclusive, from reliable points only.
			var validEvidence =
				_evidence.Where(pt => pt.Y >= BrightnessMinLimit && pt.Y <= BrightnessMaxLimit).ToList();
			double? bisectionGuess = null;

			if (validEvidence.Count == 0)
			{
				// When nothing is in range but both sides are bracketed, the guess bisects between
				// the dimmest too-bright power and the brightest too-dark power. The fit below is
				// still made, from the bracketing points, for the Get...WithinSpecs methods.
				if (TooDarkEvidence.Any() && TooBrightEvidence.Any())
				{
					double xMinFromBright = TooBrightEvidence.Min(pt => pt.X);
					double xMaxFromDark = TooDarkEvidence.Max(pt => pt.X);
					// E.g. too bright at 40 and 60 and too dark at 10 and 20 give (40 + 20) / 2 =
					// 30.
					bisectionGuess = (xMinFromBright + xMaxFromDark)/2.0;
				}
				else if (TooBrightEvidence.Any()) return _excitationPowerLowerLimit;
				else if (TooDarkEvidence.Any()) return _excitationPowerUpperLimit;
			}

			var linearRegressionCandidateEvidence = validEvidence.ToList();

			// With fewer than two in-range points, the fit is padded first with the highest-power
			// too-dark point and then with the lowest-power too-bright point.
			if (linearRegressionCandidateEvidence.Count < 2 && _evidence.Any(pt => pt.Y < BrightnessMinLimit))
			{
				linearRegressionCandidateEvidence.Add(_evidence.Where(pt => pt.Y < BrightnessMinLimit).OrderByDescending(pt => pt.X).First());
			}
			if (linearRegressionCandidateEvidence.Count < 2 && _evidence.Any(pt => pt.Y > BrightnessMaxLimit))
			{
				linearRegressionCandidateEvidence.Add(_evidence.Where(pt => pt.Y > BrightnessMaxLimit).OrderBy(pt => pt.X).First());
			}
			if (linearRegressionCandidateEvidence.Count < 2)
			{
				// If still short, the origin (0, 0) is taken as a fit point; e.g. a single
				// in-range point (50, 800) yields a line through the origin.
				linearRegressionCandidateEvidence.Add(new Point(0.0, 0.0));
			}
			// After the origin step this is reached only when no reliable point was added, so the
			// unreliable point counts only if it lies in range.
			if (linearRegressionCandidateEvidence.Count < 2 && _unreliableEvidence != null)
			{
				if (_unreliableEvidence.Value.Y >= BrightnessMinLimit && _unreliableEvidence.Value.Y <= BrightnessMaxLimit)
				linearRegressionCandidateEvidence.Add(_unreliableEvidence.Value);
			}

			if (linearRegressionCandidateEvidence.Count < 2)
				throw new NotImplementedException(
					"This can only happen if the evidence collection contains failed scan results only (double.NaN). We still don't know how to deal with this...");


			linearRegression = new LinearRegression();
			linearRegression.AddRawData(linearRegressionCandidateEvidence);

			// The fit is asked for the power at BrightnessGoal, and that value is clamped to the
			// power limits. A bisection guess, when present, takes precedence over it.
			double linearRegressionEstimate = linearRegression.ComputeX(BrightnessGoal);

			System.Diagnostics.Trace.Assert(!double.IsNaN(linearRegressionEstimate));

			return bisectionGuess ?? TrimExcitationPowerValueToMeasurableRange(linearRegressionEstimate);
		}

		/// <summary>
		/// Clamps to [lower, upper]; e.g. with limits 1 and 100, 130 becomes 100 and 0.4 becomes 1.
		/// </summary>
		public double TrimExcitationPowerValueToMeasurableRange(double excitationPowerValue)
		{
			if (excitationPowerValue > _excitationPowerUpperLimit)
				return _excitationPowerUpperLimit;

			if (excitationPowerValue < _excitationPowerLowerLimit)
				return _excitationPowerLowerLimit;

			return excitationPowerValue;
		}

		/// <summary>
		/// Returns true while the proposal is worth measuring; the out value is the proposal on
		/// every path, even when false.
		/// </summary>
		public bool NeedsToTestNextExcitationPower(out double nextExcitationPowerGuess)
		{
			LinearRegression ignoredResult;
			double nextExcitationPowerCandidate = GetNextGuessAndLinearRegression(out ignoredResult);


			// Until a reliable point exists, even if an unreliable one does, the proposal is
			// always tested.
			if (!_evidence.Any())
			{
				nextExcitationPowerGuess = nextExcitationPowerCandidate;
				return true;
			}

			if (_evidence.Any(pt => pt.X.Equals(nextExcitationPowerCandidate)))
			{
				nextExcitationPowerGuess = nextExcitationPowerCandidate;
				return false;
			}

			double absDeltaToNearestMeasuredEvidencePoint =
				Math.Abs(_evidence.OrderBy(
					pt => Math.Abs(pt.X - nextExcitationPowerCandidate)).First().X - nextExcitationPowerCandidate);
			// A proposal closer than 1 to a measured power is not tested.
			if (absDeltaToNearestMeasuredEvidencePoint < 1)
			{
				nextExcitationPowerGuess = nextExcitationPowerCandidate;
				return false;
			}

			// The relative test scales with power: a gap of 3 passes at proposal 20 (0.15) but not
			// at 60 (0.05).
			if (!(absDeltaToNearestMeasuredEvidencePoint/nextExcitationPowerCandidate > 0.1))
			{
				nextExcitationPowerGuess = nextExcitationPowerCandidate;
				return false;
			}

			// Searching stops when the proposal is at or above a too-bright power, or at or below
			// a too-dark power, the unreliable point included.
			if (TooBrightEvidence.Any(pt => pt.X <= nextExcitationPowerCandidate))
			{
				nextExcitationPowerGuess = nextExcitationPowerCandidate;
				return false;
			}

			if (TooDarkEvidence.Any(pt => pt.X >= nextExcitationPowerCandidate))
			{
				nextExcitationPowerGuess = nextExcitationPowerCandidate;
				return false;
			}

			nextExcitationPowerGuess = nextExcitationPowerCandidate;
			return true;
		}

		public double GetHighestExcitationWithinSpecs()
		{
			double ignored0Result;

			if (NeedsToTestNextExcitationPower(out ignored0Result))
				throw new InvalidOperationException("Can't compute value without enough evidence!");

			LinearRegression linearRegression;
			var ignored1 = GetNextGuessAndLinearRegression(out linearRegression);

			// A null fit here means the proposal was pinned at a limit: the upper limit reports
			// always too dark and the lower limit always too bright.
			if (linearRegression == null)
			{
				if (ignored1 == _excitationPowerUpperLimit)
					return double.PositiveInfinity;
				if (ignored1 == _excitationPowerLowerLimit)
					return double.NegativeInfinity;
				throw new Exception(
					"How can it be that we do not need any further evidence, the sample is not at any limit and we still have no linear regression?");
			}

			double res = linearRegression.ComputeX(BrightnessMaxLimit);
			// E.g. for a fit of brightness 20 × power with max 1500, min 200 and limits 1..100,
			// ComputeX(1500) = 75, ComputeY(75) = 1500 ≥ 200, so 75 is returned.
			if (res < _excitationPowerLowerLimit)
				return double.NegativeInfinity;
			if (res > _excitationPowerUpperLimit)
				res = _excitationPowerUpperLimit;

			// If even the capped power stays below the min limit, no power is in spec and
			// PositiveInfinity reports it.
			if (linearRegression.ComputeY(res) < BrightnessMinLimit)
				return double.PositiveInfinity;

			return res;
		}

		public double GetLowestExcitationWithinSpecs()
		{
			double ignored0Result;
			if (NeedsToTestNextExcitationPower(out ignored0Result))
				throw new InvalidOperationException("Can't compute value without enough evidence!");

			LinearRegression linearRegression;
			var ignored1 = GetNextGuessAndLinearRegression(out linearRegression);

			if (linearRegression == null)
			{
				if (ignored1 == _excitationPowerUpperLimit)
					return double.PositiveInfinity;
				if (ignored1 == _excitationPowerLowerLimit)
					return double.NegativeInfinity;
				throw new Exception(
					"How can it be that we do not need any further evidence, the sample is not at any limit and we still have no linear regression?");
			}

			// Mirrors GetHighestExcitationWithinSpecs at the min limit; in the same example
			// ComputeX(200) = 10.
			double res = linearRegression.ComputeX(BrightnessMinLimit);
			if (res > _excitationPowerUpperLimit)
				return double.PositiveInfinity;
			if (res < _excitationPowerLowerLimit)
				res = _excitationPowerLowerLimit;

			// If even the floored power exceeds the max limit, no power is in spec and
			// NegativeInfinity reports it.
			if (linearRegression.ComputeY(res) > BrightnessMaxLimit)
				return double.NegativeInfinity;

			return res;
		}

		public double GetOptimalExcitationWithinSpecs()
		{
			double ignored0Result;
			if (NeedsToTestNextExcitationPower(out ignored0Result))
				throw new InvalidOperationException("Can't compute value without enough evidence!");

			LinearRegression linearRegression;
			var ignored1 = GetNextGuessAndLinearRegression(out linearRegression);

			if (linearRegression == null)
			{
				if (ignored1 == _excitationPowerUpperLimit)
					return double.PositiveInfinity;
				if (ignored1 == _excitationPowerLowerLimit)
					return double.NegativeInfinity;
				throw new Exception(
					"How can it be that we do not need any further evidence, the sample is not at any limit and we still have no linear regression?");
			}

			// The goal power is clamped into [lowest, highest]; e.g. goal 1000 in the example
			// gives 50, inside 10..75. An infinite bound passes through, since 50 <
			// PositiveInfinity returns PositiveInfinity.
			double res = linearRegression.ComputeX(BrightnessGoal);
			double minEpw = GetLowestExcitationWithinSpecs();
			double maxEpw = GetHighestExcitationWithinSpecs();

			if (res < minEpw)
				return minEpw;
			if (res > maxEpw)
				return maxEpw;

			return res;
		}

		public static double ComputeOverallExcitationPowerOptimum(
			IReadOnlyList<IndividualCapillaryExcitationPowerOptimizationHistory> allOptimizationHistories,
			out List<string> idsOfMeasurableCapillaries)
		{
			// Each history must already need no further test, or these calls throw; capillaries
			// whose optimum is infinite are set aside.
			var ohs = allOptimizationHistories.Where(oh => !double.IsInfinity(oh.GetOptimalExcitationWithinSpecs())).ToList();

			if (!ohs.Any())
			{
				idsOfMeasurableCapillaries = new List<string>();
				// With none measurable, the result is NegativeInfinity if any capillary is too
				// bright everywhere, else PositiveInfinity, and the id list is empty.
				if (allOptimizationHistories.Any(oh => double.IsNegativeInfinity(oh.GetOptimalExcitationWithinSpecs())))
					return double.NegativeInfinity;
				return double.PositiveInfinity;
			}

			// Eliminate all capillaries that cannot be measured with this excitation power
			// starting with the highest upper margin
			double lowestUpperLimit = ohs.Select(oh => oh.GetHighestExcitationWithinSpecs()).Min(); 
			ohs = ohs.Where(oh => oh.GetLowestExcitationWithinSpecs() <= lowestUpperLimit).ToList();

			// After the filter above, every remaining lowest power is at most lowestUpperLimit, so
			// maxLowerLimit ≤ lowestUpperLimit and the window is never empty.
			double maxLowerLimit = ohs.Select(oh => oh.GetLowestExcitationWithinSpecs()).Max();

			List<double> optimalExcitations = new List<double>();
			foreach (var oh in ohs)
			{
				double ohOpt = oh.GetOptimalExcitationWithinSpecs();
				// Each optimum is clamped into [maxLowerLimit, lowestUpperLimit] and the results
				// are averaged; e.g. window 20..40 with optima 15, 30 and 50 gives 20, 30 and 40,
				// averaging 30.
				if (ohOpt > lowestUpperLimit)
				{
					optimalExcitations.Add(lowestUpperLimit);
				}
				else if (ohOpt < maxLowerLimit)
				{
					optimalExcitations.Add(maxLowerLimit);
				}
				else
				{
					optimalExcitations.Add(ohOpt);
				}
			}
			double optimalExcitationPower = optimalExcitations.Average();

			// Identify all capillaries that can be measured with this excitation power
			ohs = ohs.Where(oh => 
				oh.GetLowestExcitationWithinSpecs() <= optimalExcitationPower && 
				oh.GetHighestExcitationWithinSpecs() >= optimalExcitationPower).ToList();
			// Only capillaries that passed both filters are reported as measurable at the returned
			// power.
			idsOfMeasurableCapillaries = ohs.Select(oh => oh.CapillaryID).ToList();

			return optimalExcitationPower;
		}
	}
}
