using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Linq;

namespace CaldaLio {
	/// <summary>
	/// Speichert einen kompletten Kapillarscan
	/// </summary>
	public class Capillaries {
		private List<Point> TheTrace = new List<Point>();
		private int _capillariesCount;
		private int TheFirst, TheLast;
		private int TheCapDistance;
		private int TheCapOffset;
		private int TheCapScanFactor;
		private int TheCapSlow;
		private int TheCapZero;
		private int TheCountOfSaturation;
		private int TheMaxFluorescence = -1, TheMinFluorescence = -1;
		private int _fluorescenceBaseline = -1;
		private int _fluorescenceBaselineStdDev = -1;
		private double TheLedOptimizeA;
		private double TheLedOptimizeS;
		private int TheLedOptimizeTarget;
		private int TheLedOptimizeLimitUp;
		private int TheLedOptimizeLimitDown;
		private double TheNormFactor;
		private bool TheUseCapOffset;
		private DateTime TheCreationDate;
		private TPProject TheParentTpProject;
		private readonly NumberFormatInfo _numberFormat = new NumberFormatInfo();

		/// <summary>
		/// Initializes a new instance of the <see cref="Capillaries"/> class.
		/// </summary>
		public Capillaries() {
			// A fixed '.' keeps the XML export independent of the user's regional settings.
			_numberFormat.NumberDecimalSeparator = ".";
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="Capillaries"/> class.
		/// </summary>
		/// <param name="first">The first.</param>
		/// <param name="last">The last.</param>
		public Capillaries(int first, int last) {
			this.TheFirst = first;
			this.TheLast = last;
		}

		/// <summary>
		/// Gets the trace.
		/// </summary>
		/// <value>The trace.</value>
		public List<Point> Trace {
			get { return this.TheTrace; }
		}
		/// <summary>
		/// Gets or sets the creation date.
		/// </summary>
		/// <value>The creation date.</value>
		public DateTime CreationDate {
			get { return this.TheCreationDate; }
			set { this.TheCreationDate = value; }
		}
		/// <summary>
		/// Gets the first.
		/// </summary>
		/// <value>The first.</value>
		public int First {
			get { return TheFirst; }
		}
		/// <summary>
		/// Gets the maximum fluorescence.
		/// </summary>
		/// <value>The max fluorescence.</value>
		public int MaxFluorescence {
			get { return TheMaxFluorescence; }
		}
		/// <summary>
		/// Gets the last.
		/// </summary>
		/// <value>The last.</value>
		public int Last {
			get { return TheLast; }
		}
		/// <summary>
		/// Gets or sets the cap distance.
		/// </summary>
		/// <value>The cap distance.</value>
		public int CapDistance {
			get { return TheCapDistance; }
			set { this.TheCapDistance = value; }
		}
		/// <summary>
		/// Gets or sets the cap scan factor.
		/// </summary>
		/// <value>The cap scan factor.</value>
		public int CapScanFactor {
			get { return TheCapScanFactor; }
			set { this.TheCapScanFactor = value; }
		}
		/// <summary>
		/// Gets or sets the cap slow.
		/// </summary>
		/// <value>The cap slow.</value>
		public int CapSlow {
			get { return TheCapSlow; }
			set { this.TheCapSlow = value; }
		}
		/// <summary>
		/// Gets the capillary scan's id as read from its file.
		/// </summary>
		public int CapillariesCount {
			get { return _capillariesCount; }
		}
		/// <summary>
		/// Gets the cap offset, which is added to the found positions when UseCapOffset is set.
		/// </summary>
		public int CapOffset {
			get { return TheCapOffset; }
		}
		/// <summary>
		/// Gets whether the cap offset is added to the found positions.
		/// </summary>
		public bool UseCapOffset {
			get { return TheUseCapOffset; }
		}
		/// <summary>
		/// Gets or sets the cap zero.
		/// </summary>
		/// <value>The cap zero.</value>
		public int CapZero {
			get { return TheCapZero; }
			set { this.TheCapZero = value; }
		}
		/// <summary>
		/// Gets or sets the count of saturation.
		/// </summary>
		/// <value>The count of saturation.</value>
		public int CountOfSaturation {
			get {
				// Projects whose file format is older than 0.1.5 report int.MaxValue instead of
				// the stored count.
				if (ParentProject != null &&
				    TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[] { 0x00, 0x01, 0x05 }) < 0)
				{
					return int.MaxValue;
				}

				return TheCountOfSaturation;
			}
			set { TheCountOfSaturation = value; }
		}
		/// <summary>
		/// Gets or sets the led optimize A for alorithm used by the hardware to optimize
		/// excitation power.
		/// </summary>
		/// <value>The led optimize A.</value>
		public double LedOptimizeA {
			get { return TheLedOptimizeA; }
			set { this.TheLedOptimizeA = value; }
		}
		/// <summary>
		/// Gets or sets the led optimize S for alorithm used by the hardware to optimize
		/// excitation power.
		/// </summary>
		/// <value>The led optimize.</value>
		public double LedOptimizeS {
			get { return TheLedOptimizeS; }
			set { this.TheLedOptimizeS = value; }
		}
		/// <summary>
		/// Gets or sets the led optimize target for alorithm used by the hardware to optimize
		/// excitation power.
		/// </summary>
		/// <value>The led optimize target.</value>
		public int LedOptimizeTarget {
			get { return TheLedOptimizeTarget; }
			set { TheLedOptimizeTarget = value; }
		}
		/// <summary>
		/// Gets or sets the upper led optimize limit for alorithm used by the hardware to optimize
		/// excitation power.
		/// </summary>
		/// <value>The led optimize limit up.</value>
		public int LedOptimizeLimitUp {
			get { return TheLedOptimizeLimitUp; }
			set { TheLedOptimizeLimitUp = value; }
		}
		/// <summary>
		/// Gets or sets the lower led optimize limit for alorithm used by the hardware to optimize
		/// excitation power.
		/// </summary>
		/// <value>The led optimize limit down.</value>
		public int LedOptimizeLimitDown {
			get { return TheLedOptimizeLimitDown; }
			set { TheLedOptimizeLimitDown = value; }
		}
		/// <summary>
		/// Gets or sets the norm factor.
		/// </summary>
		/// <value>The norm factor.</value>
		public double NormFactor {
			get { return TheNormFactor; }
			set { this.TheNormFactor = value; }
		}
		/// <summary>
		/// Gets or sets the parent project.
		/// </summary>
		/// <value>The parent project.</value>
		public TPProject ParentProject {
			get { return this.TheParentTpProject; }
			set { this.TheParentTpProject = value; }
		}
		/// <summary>
		/// Adds the values.
		/// </summary>
		/// <param name="pos">The pos.</param>
		/// <param name="fluor">The fluor.</param>
		public void AddValues(int pos, int fluor) {
			TheTrace.Add(new Point(pos, fluor));
		}
		/// <summary>
		/// Checks the direction.
		/// </summary>
		private void CheckDirection() {
			int c = TheTrace.Count;
			// The trace is reversed only when its first X is not below its last X, so a second
			// call leaves a reversed trace as it is.
			if (TheTrace[0].X < TheTrace[c - 1].X) { return; }

			int[] x1 = new int[c];
			int[] x2 = new int[c];
			for (int i = 0; i < c; i++) {
				x1[i] = TheTrace[i].X;
				x2[i] = TheTrace[i].Y;
			}
			TheTrace.Clear();
			for (int i = 0; i < c; i++) {
				TheTrace.Add(new Point(x1[c - 1 - i], x2[c - 1 - i]));
			}
		}
		/// <summary>
		/// Versucht die genaue Position der Kapillare zu ermitteln. Die neue Position muss
		/// dazu in Bild Pixeln (wie in TheTrace gespeichert) angegeben werden. Die Suche
		/// erfolgt links und rechts der erwarteten Position.
		/// </summary>
		/// <param name="poi">Kapillarennummer, fuer die die Position bestimmt werden soll.</param>
		/// <param name="distanceA">Abstand von der erwarteten Position, fuer die Mittelwerte.</param>
		/// <param name="distanceZ">Abstand von der erwarteten Position, in der das Maximum
		/// liegen muss.</param>
		/// <param name="distanceB">Abstand von der Randposition, der mit einbezogen wird.</param>
		/// <returns>
		/// 	int.MinValue, falls keine genauere Position gefunden werden konnte oder
		/// 	der Durchschnitt nicht gebildet werden kann.
		/// </returns>
		private int CheckPosition(int poi, int distanceA, int distanceZ, int distanceB) {
			int ret = int.MinValue;
			// The search window runs from halfway before the expected centre to halfway after it.
			// The expected centre is TheCapZero + poi * TheCapDistance. For example, with
			// TheCapZero 1000, TheCapDistance 400 and poi 3, posA is 2000, posB is 2400 and the
			// centre is 2200.
			int posA = TheCapZero + (poi - 1) * TheCapDistance + TheCapDistance / 2;
			int posO = posA + distanceA;
			// posA and posB are clamped to the first and last X of the trace. This assumes X
			// ascends, which GetCapillaryPositions ensures by reversing the trace first.
			if (posA < TheTrace[0].X) { posA = TheTrace[0].X; }
			if (posA > posO) { posO = posA; }
			int posB = posA + TheCapDistance;
			int posC = posB - distanceB;
			if (posB > TheTrace[TheTrace.Count - 1].X) { posB = TheTrace[TheTrace.Count - 1].X; }
			if (posC > posB) { posC = posB; }
			// The maximum only counts if it lies within distanceZ of the expected centre. With
			// distanceZ 50 in the example above, that is X from 2150 to 2250.
			int posMinZ = TheCapZero + poi * TheCapDistance - distanceZ;
			int posMaxZ = TheCapZero + poi * TheCapDistance + distanceZ;
			int max = int.MinValue;
			int maxNum = int.MinValue;

			int sumN, n, i;
			long sum2;
			sumN = n = i = 0;
			sum2 = 0;
			// Durchschnittswert und Maximum bilden
			for (int j = 0; j < TheTrace.Count; j++) {
				// The background mean and sigma use only the two edge strips of the window, [posA,
				// posO] and [posC, posB]. This keeps the peak itself out of the background.
				if (TheTrace[j].X >= posA && TheTrace[j].X <= posO) {
					sumN += TheTrace[j].Y;
					n++;
				} else if (TheTrace[j].X >= posC && TheTrace[j].X <= posB) {
					sumN += TheTrace[j].Y;
					n++;
				}

				if (TheTrace[j].X >= posMinZ && TheTrace[j].X <= posMaxZ) {
					if (TheTrace[j].Y > max) {
						max = TheTrace[j].Y;
						maxNum = j;
					}
				}
			}
			// There are no background samples, or no sample lies in the centre band.
			if (n == 0 || maxNum == int.MinValue) {
				return int.MinValue;
			}
			if (Math.Abs((posMinZ + posMaxZ) / 2 - TheTrace[maxNum].X) > distanceZ) {
				return int.MinValue;
			}
			int average = (int)Math.Round(sumN * 1.0 / (n * 1.0));
			n = 0;
			// Standardabweichung bilden
			for (int j = 0; j < TheTrace.Count; j++) {
				if (TheTrace[j].X >= posA && TheTrace[j].X <= posO) {
					sum2 += (TheTrace[j].Y - average) * (TheTrace[j].Y - average);
					n++;
				} else if (TheTrace[j].X >= posC && TheTrace[j].X <= posB) {
					sum2 += (TheTrace[j].Y - average) * (TheTrace[j].Y - average);
					n++;
				}
			}
			// sigma is later compared with the peak height. A peak no taller than one sigma above
			// background gives no position.
			int sigma = (int)Math.Round(Math.Sqrt((sum2) * 1.0 / (n * 1.0)));

			// Schwellwertbest. Der Schwellwert richtet sich nach der maximalen Fluoreszenz
			// (40%, 60% und 80% zwischen Durchschnitt und Maximum).
			double percentage = 0.2;
			int maxNMinusAveragePercent;
			int posCountMax = 3;
			int posStart = 2;
			int[] leftPosition = new int[posCountMax];
			int[] rightPosition = new int[posCountMax];
			int[] leftPosition2 = new int[posCountMax];
			int[] rightPosition2 = new int[posCountMax];
			bool found = false;
			bool found2 = false;

			for (int p = 0; p < posCountMax; p++) {
				// The three levels lie at 40%, 60% and 80% of the way from the background mean to
				// the maximum. For example, with mean 100 and max 1100, the levels are 500, 700
				// and 900.
				maxNMinusAveragePercent = (int)Math.Round(percentage * (p + posStart) * (max - average) + average);
				found = false;
				// Kreuzung aufsteigende Flanke finden
				for (int j = 0; j < TheTrace.Count - 2; j++) {
					if (TheTrace[j].X >= posA && TheTrace[j].X <= posB) {
						if (!found) {
							// This records the first rising crossing in the window, interpolated
							// linearly between the two samples. The falling crossing is
							// overwritten on each match, so the last one in the window wins.
							if (TheTrace[j].Y <= maxNMinusAveragePercent &&
							    TheTrace[j + 1].Y > maxNMinusAveragePercent)
							{
								found = true;
								leftPosition[p] = TheTrace[j].X +
								                  (TheTrace[j + 1].X - TheTrace[j].X) *
								                  (maxNMinusAveragePercent - TheTrace[j].Y) /
								                  (TheTrace[j + 1].Y - TheTrace[j].Y);
							}
						}
						if (TheTrace[j].Y > maxNMinusAveragePercent &&
						    TheTrace[j + 1].Y <= maxNMinusAveragePercent)
						{
							rightPosition[p] = TheTrace[j + 1].X -
							                   (TheTrace[j + 1].X - TheTrace[j].X) *
							                   (maxNMinusAveragePercent - TheTrace[j + 1].Y) /
							                   (TheTrace[j].Y - TheTrace[j + 1].Y);
						}
					}
				}

				// Kreuzung links direkt am Maximum finden
				int pos = maxNum;
				found2 = false;
				// The sides found by walking outward from the maximum start at max. They keep that
				// value if no crossing is met before leaving the window.
				leftPosition2[p] = max;
				while (pos > 0 && !found2 && TheTrace[pos - 1].X >= posA) {
					if (TheTrace[pos].Y > maxNMinusAveragePercent &&
					    TheTrace[pos - 1].Y <= maxNMinusAveragePercent)
					{
						leftPosition2[p] = TheTrace[pos - 1].X +
						                   (maxNMinusAveragePercent - TheTrace[pos - 1].Y) *
						                   (TheTrace[pos].X - TheTrace[pos - 1].X) /
						                   (TheTrace[pos].Y - TheTrace[pos - 1].Y);
						found2 = true;
					}
					pos--;
				}

				// Kreuzung rechts direkt am Maximum finden
				pos = maxNum;
				found2 = false;
				rightPosition2[p] = max;
				while (pos < TheTrace.Count - 1 && !found2 && TheTrace[pos + 1].X <= posB) {
					if (TheTrace[pos].Y > maxNMinusAveragePercent &&
					    TheTrace[pos + 1].Y <= maxNMinusAveragePercent)
					{
						rightPosition2[p] = TheTrace[pos + 1].X -
						                    (maxNMinusAveragePercent - TheTrace[pos + 1].Y) *
						                    (TheTrace[pos + 1].X - TheTrace[pos].X) /
						                    (TheTrace[pos].Y - TheTrace[pos + 1].Y);
						found2 = true;
					}
					pos++;
				}
			}

			// Die gefundenen Positionen aus den verschiedenen Niveaus werden den drei Prioritaeten 
			// hinzugefuegt.
			int valAbs11 = 50000;
			int valAbs22 = 80000;
			int valAbs33 = 120000;
			int valAbs4 = 1000000;

			bool calculate = false;
			byte priority = 0;
			// A level is accepted when both crossing methods agree within 50000 and the peak is
			// wide enough at that level. The required width is more than 50000 at 80%, 80000 at
			// 60% and 120000 at 40%.
			if (Math.Abs(leftPosition2[2] - leftPosition[2]) < 50000 &&
			    Math.Abs(rightPosition2[2] - rightPosition[2]) < 50000 &&
			    Math.Abs(rightPosition2[2] - leftPosition2[2]) > valAbs11)
			{
				calculate = true;
				// priority is a bit set: 1 for the 80% level, 2 for 60% and 4 for 40%. The
				// branches below choose which levels to average from it.
				priority = 1;
				ret = (leftPosition2[2] + rightPosition2[2]) / 2;
			}
			if (Math.Abs(leftPosition2[1] - leftPosition[1]) < 50000 &&
			    Math.Abs(rightPosition2[1] - rightPosition[1]) < 50000 &&
			    Math.Abs(rightPosition2[1] - leftPosition2[1]) > valAbs22)
			{
				priority += 2;
				if (calculate)
				{
					ret = (leftPosition2[2] + rightPosition2[2] + leftPosition2[1] + rightPosition2[1])/4;
				}
				else
				{
					ret = (leftPosition2[1] + rightPosition2[1] + 1) / 2;
				}
				calculate = true;
			}
			if (Math.Abs(leftPosition2[0] - leftPosition[0]) < 50000 && 
			    Math.Abs(rightPosition2[0] - rightPosition[0]) < 50000 &&
			    Math.Abs(rightPosition2[0] - leftPosition2[0]) > valAbs33)
			{
				if (priority == 3) {
					ret = (leftPosition2[2] + rightPosition2[2] + leftPosition2[1] + rightPosition2[1] + leftPosition2[0] + rightPosition2[0] + 3) / 6;
				} else if (priority == 2) {
					ret = (leftPosition2[1] + rightPosition2[1] + leftPosition2[0] + rightPosition2[0] + 2) / 4;
				} else if (priority == 1) {
					ret = (leftPosition2[2] + rightPosition2[2] + leftPosition2[0] + rightPosition2[0] + 2) / 4;
				} else {
					ret = (leftPosition2[0] + rightPosition2[0] + 1) / 2;
				}
				calculate = true;
				priority += 4;
			}

			if (priority == 0) {
				ret = int.MinValue;
			}

			// Any averaged position outside the centre band is discarded.
			if (ret < posMinZ || ret > posMaxZ) {
				ret = int.MinValue;
			}

			// Auf jedem Niveau duerfen die Flanken max. 1000000 voneinander abweichen, sonst
			// wird keine Position geliefert.
			for (int u = 0; u <= 2; u++) {
				// At every level, the window-wide width must not exceed the width seen at the
				// maximum by more than 1000000. Otherwise no position is returned.
				if (rightPosition[u] - leftPosition[u] - rightPosition2[u] + leftPosition2[u] > valAbs4) {
					ret = int.MinValue;
				}
			}

			if (max - average < sigma) {
				ret = int.MinValue;
			}

			return ret;
		}
		/// <summary>
		/// Finds the capillary positions.
		/// </summary>
		/// <param name="relativeThreshold">The relative threshold.</param>
		/// <returns></returns>
		private List<int> FindCapillaryPositions(double relativeThreshold) {
			List<int> curve = new List<int>();
			bool rising = false;
			int amplitude = TheMaxFluorescence - _fluorescenceBaseline;
			int threshold;
			// The trace is treated as flat when the peak rises less than two baseline deviations
			// above the baseline. In that case no crossings are searched.
			if (amplitude < 2*_fluorescenceBaselineStdDev) {
				return new List<int>();
			}
			// The threshold is the baseline plus a fraction of the amplitude. For example,
			// baseline 100, max 1100 and a fraction of 0.3 give 400.
			threshold = _fluorescenceBaseline + (int)Math.Round(relativeThreshold*amplitude);
			for (int i = 0; i < TheTrace.Count - 1; i++) {
				int value = TheTrace[i].Y;
				int nextValue = TheTrace[i + 1].Y;
				int dX = TheTrace[i + 1].X - TheTrace[i].X;
				// Crossings must alternate rising and falling, so the list holds rising/falling
				// pairs. An unpaired final rising edge may be left at the end.
				if (value <= threshold && threshold < nextValue && !rising) {
					// This is linear interpolation of the X where the signal reaches the
					// threshold. For example, X 1000 to 1100 with Y 300 to 500 and threshold 400
					// gives 1050.
					curve.Add(TheTrace[i].X + dX * (threshold - value) / (nextValue - value));
					rising = true;
				} else if ((nextValue <= threshold && threshold < value) && rising) {
					curve.Add(TheTrace[i].X + dX * (threshold - value) / (nextValue - value));
					rising = false;
				}
			}

			if (curve.Count < 2) {
				return new List<int>();
			}

			// noise removal: should be rising then falling within 1000000 distance
			List<int> noiseCleared = new List<int>();
			int sum = curve[0];
			int precedentValue = curve[0];
			int currentValue = curve[0];
			int n = 1;
			for (int i = 1; i < curve.Count; i++) {
				if (Math.Abs(curve[i] - precedentValue) < 1000000) {
					sum += curve[i];
					currentValue = curve[i];
					n++;
				} else {
					// A group counts as a peak only if it is exactly one rising and one falling
					// crossing, 50000 to 800000 apart. Its midpoint is taken, rounded.
					if (n == 2 && Math.Abs(currentValue - precedentValue) < 800000 && Math.Abs(currentValue - precedentValue) > 50000) {
						noiseCleared.Add((sum + n / 2) / n);
					}
					sum = curve[i];
					currentValue = curve[i];
					precedentValue = curve[i];
					n = 1;
				}
			}
			if (n == 2 && Math.Abs(currentValue - precedentValue) < 1000000 && Math.Abs(currentValue - precedentValue) > 50000) {
				noiseCleared.Add((sum + n / 2) / n);
			}
			return noiseCleared;
		}
		/// <summary>
		/// Finds the min and max.
		/// </summary>
		private void FindMinAndMax() {
			// The values are sorted only to read percentiles, and the trace itself is untouched.
			// An empty trace throws here, which GetCapillaryPositions guards against.
			int[] allValues = TheTrace.Select(point => point.Y).ToArray();
			Array.Sort(allValues);
			TheMinFluorescence = allValues.First();
			TheMaxFluorescence = allValues.Last();

			// baseline is the mean of the 10th to 20th percentile
			int startIndex = allValues.Length / 10;
			int endIndex = 2 * allValues.Length / 10;
			int count = endIndex + 1 - startIndex;
			double sum = 0;
			for (int i = startIndex; i <= endIndex; ++i) {
				sum += allValues[i];
			}
			sum += 0.5 * count; // rounding
			_fluorescenceBaseline = (int)(sum / count);

			// and stdev
			double sum2 = 0;
			for (int i = startIndex; i <= endIndex; ++i) {
				sum2 += (allValues[i] - _fluorescenceBaseline) * (allValues[i] - _fluorescenceBaseline);
			}
			sum2 += 0.5 * count; // rounding
			_fluorescenceBaselineStdDev = (int)Math.Sqrt(sum2 / count);
		}
		/// <summary>
		/// Gets the capillary positions.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="System.InvalidOperationException"></exception>
		public List<int> GetCapillaryPositions() {
			// Position finding needs at least one trace point.
			if (Trace.Count == 0) { throw new InvalidOperationException(); }

			List<int> ret = GetCapillaryPositionsInternal();

			// if positions cannot be determined: do not attempt further adjustments and return "empty" List
			if (ret.TrueForAll(value => value.Equals(int.MinValue))) { return ret; }

			bool direction = false;
			// A scan recorded right to left is reversed so X ascends while CheckPosition runs. It
			// is reversed back afterwards, so callers see the trace in its recorded order.
			if (TheTrace[0].X > TheTrace[TheTrace.Count - 1].X) {
				CheckDirection();
				direction = true;
			}

			// The refinement only fills slots the threshold clustering left empty. Slot i - First
			// belongs to capillary i.
			for (int i = First; i <= Last; i++) {
				if (ret[i - First].Equals(int.MinValue)) {
					try {
						// An exception from CheckPosition leaves the slot at int.MinValue.
						int newPos = CheckPosition(i, TheCapDistance / 3, TheCapDistance / 8, TheCapDistance / 3);
						ret[i - First] = newPos;
					} catch (Exception) {
						// ignore failed iteration step
					}
				}
			}

			if (direction) {
				TheTrace.Reverse();
			}

			return ret;
		}

		private List<int> GetCapillaryPositionsInternal() {
			List<int> result = new List<int>();
			FindMinAndMax();

			List<List<int>> curve = new List<List<int>>();
			const double initialThreshold = 0.03;
			const int thresholdMin = 2;
			const int thresholdMax = 18; // [2 * initialThreshold, 18 * initialThreshold] as fraction of amplitude
			// The levels run from 18 * 0.03 = 0.54 down to 2 * 0.03 = 0.06 of the amplitude, which
			// gives 17 lists.
			for (int i = thresholdMax; i >= thresholdMin; i--) {
				List<int> capillaryPositions = FindCapillaryPositions(i * initialThreshold);
				// Only threshold levels that yield no more peaks than there are capillaries take
				// part. Noisier levels are dropped.
				if (capillaryPositions.Count <= TheLast - TheFirst + 1) {
					// cut off
					curve.Add(capillaryPositions);
				}
			}

			long sum = 0;
			bool stop = true;
			// Each pass seeds a cluster with the first remaining position of the first non-empty
			// list. It then takes at most one position per list within 2000000 of the seed. The
			// seed's own list can also give a second one. The loop ends once all lists are empty.
			while (stop) {
				stop = false;
				int n = 0;
				int value = 0;
				foreach (List<int> li in curve) {
					if (li.Count > 0) {
						stop = true;
						sum = li[0];
						value = li[0];
						n = 1;
						li.RemoveAt(0);
						break;
					}
				}
				foreach (List<int> li in curve) {
					for (int liI = 0; liI < li.Count; liI++) {
						if (Math.Abs(value - li[liI]) < 2000000) {
							sum += li[liI];
							li.RemoveAt(liI);
							n++;
							break;
						}
					}
				}
				// A peak is kept only if at least three entries agree, and the kept value is their
				// mean.
				if (n >= 3) {
					result.Add((int)(sum / n));
				}
			}

			result.Sort();

			// With a single capillary, or with nothing found, the sorted list is returned
			// unaligned.
			if (result.Count < 1 || TheLast == TheFirst) {
				return result;
			}

			// array has to be aligned and elements with missing peaks get MinValue
			int[] ret = new int[Math.Abs(TheFirst - TheLast) + 1];
			for (int j = 0; j < ret.Length; j++) {
				ret[j] = Int32.MinValue;
			}
			int firstPoi = Math.Min(TheFirst, TheLast);
			foreach (int intRead in result) {
				// The capillary index is the position divided by the pitch. For example,
				// TheCapZero 1000, TheCapDistance 400 and position 2210 give round(3.025) = 3.
				// With TheFirst 2 that is slot 1. Positions mapping outside the range are dropped,
				// and a later peak in the same slot overwrites an earlier one.
				int num = (int)Math.Round((intRead - TheCapZero) * 1.0 / (TheCapDistance * 1.0)); // index of capillary
				num -= firstPoi;
				if (0 <= num && num < ret.Length) {
					ret[num] = intRead;
				}
			}

			return ret.ToList();
		}
		/// <summary>
		/// Reads from XL.
		/// </summary>
		public void ReadFromXL() {
			// The fields are read in exactly the order WriteToXL writes them, and both must change
			// together. The "CAPILLARIESSCAN" string written first is not read here.
			BinaryReader br = TheParentTpProject.BinaryReader;
			ReadFromXL(br);
		}
		/// <summary>
		/// Loads a capillary scan file: one "CAPILLARIESSCAN" record as WriteToXL writes it.
		/// </summary>
		/// <exception cref="System.IO.InvalidDataException">The file does not start with the marker.</exception>
		public void Load(string fileName) {
			using (BinaryReader br = new BinaryReader(File.OpenRead(fileName))) {
				if (br.ReadString() != "CAPILLARIESSCAN") { throw new InvalidDataException(); }
				ReadFromXL(br);
			}
		}

		private void ReadFromXL(BinaryReader br) {
			TheFirst = br.ReadInt32();
			TheLast = br.ReadInt32();
			TheCapDistance = br.ReadInt32();
			TheCapZero = br.ReadInt32();
			TheCapOffset = br.ReadInt32();
			TheCapScanFactor = br.ReadInt32();
			TheCapSlow = br.ReadInt32();
			CountOfSaturation = br.ReadInt32();
			// The maximum fluorescence and the baseline deviation are not stored. They are
			// recomputed by FindMinAndMax when positions are requested.
			TheMinFluorescence = br.ReadInt32();
			_fluorescenceBaseline = br.ReadInt32();
			TheNormFactor = br.ReadDouble();
			_capillariesCount = br.ReadInt32();
			TheUseCapOffset = br.ReadBoolean();
			long creationDate = br.ReadInt64();
			TheCreationDate = DateTime.FromBinary(creationDate);

			int num = br.ReadInt32();
			TheTrace.Clear();

			int i = 0, j = 0;
			try {
				// A truncated trace keeps the points read up to the failure, with no error raised.
				for (i = 0; i < num; i++) {
					j = br.ReadInt32();
					int fluor = br.ReadInt32();
					TheTrace.Add(new Point(j, fluor));
				}
			} catch (Exception) {
				// ignore exception
			}
		}
		/// <summary>
		/// Writes to XL.
		/// </summary>
		public void WriteToXL() {
			BinaryWriter bw = TheParentTpProject.BinaryWriter;
			WriteToXL(bw);
		}

		private void WriteToXL(BinaryWriter bw) {
			bw.Write("CAPILLARIESSCAN");
			bw.Write(this.TheFirst);
			bw.Write(this.TheLast);
			bw.Write(this.TheCapDistance);
			bw.Write(this.TheCapZero);
			bw.Write(this.TheCapOffset);
			bw.Write(this.TheCapScanFactor);
			bw.Write(this.TheCapSlow);
			// This writes through the property, so an older-format parent stores int.MaxValue
			// here.
			bw.Write(CountOfSaturation);
			bw.Write(this.TheMinFluorescence);
			bw.Write(_fluorescenceBaseline);
			bw.Write(this.TheNormFactor);
			bw.Write(_capillariesCount);
			bw.Write(this.TheUseCapOffset);
			bw.Write(TheCreationDate.Ticks);
			bw.Write(this.TheTrace.Count);

			for (int z = 0; z < this.TheTrace.Count; z++) {
				bw.Write(this.TheTrace[z].X);
				bw.Write(this.TheTrace[z].Y);
			}
			bw.Flush();
		}
		/// <summary>
		/// Writes the XML to an export file.
		/// </summary>
		/// <param name="x">The x.</param>
		public void WriteXMLXL(XmlWriter x) {
			x.WriteStartElement("CapScanID");
			x.WriteString(_capillariesCount.ToString());
			x.WriteEndElement();

			x.WriteStartElement("CreationTime");
			// The date text uses the current culture, so the export differs between machines.
			x.WriteString(TheCreationDate.ToLongDateString() + "  " + TheCreationDate.ToLongTimeString());
			x.WriteEndElement();

			x.WriteStartElement("FirstCapillary");
			x.WriteString(this.TheFirst.ToString());
			x.WriteEndElement();

			x.WriteStartElement("LastCapillary");
			x.WriteString(this.TheLast.ToString());
			x.WriteEndElement();

			x.WriteStartElement("CapDistance");
			x.WriteString(this.TheCapDistance.ToString());
			x.WriteEndElement();

			x.WriteStartElement("CapZero");
			x.WriteString(this.TheCapZero.ToString());
			x.WriteEndElement();

			x.WriteStartElement("NormFactor");
			// NormFactor is exported with '.' as the decimal separator.
			x.WriteString(this.TheNormFactor.ToString(_numberFormat));
			x.WriteEndElement();

			x.WriteStartElement("Points");
			for (int z = 0; z < this.TheTrace.Count; z++) {
				x.WriteStartElement("Point");
				x.WriteStartAttribute("Number");
				// Point numbers start at 1 and are padded to four digits. X and Y are padded to
				// five digits.
				x.WriteString((z + 1).ToString("0000"));
				x.WriteEndAttribute();
				x.WriteString(this.TheTrace[z].X.ToString("00000") + " / " + TheTrace[z].Y.ToString("00000"));
				x.WriteEndElement();
			}
			x.WriteEndElement();
		}
	}
}
