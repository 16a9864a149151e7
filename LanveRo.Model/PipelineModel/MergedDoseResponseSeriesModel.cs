/*
 * Merges several dose-response series into one through a chain of three cached computation nodes.
 * The shifted node snapshots the registered series under a lock, then removes each series' offset
 * from the cross-series per-dose mean so the series line up. The merged node pools all shifted
 * points at each distinct dose into an average, a standard deviation and an included count. The
 * quality node reads the merged series and reports the largest included count at any dose. Each
 * later node is given the earlier one as its value-changed trigger. Adding or removing a series
 * updates both the list and the shifted node's dependencies.
 */
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using PririVik.SignalProcessing;
using BrinoZo;
using Math = System.Math;
using BrinoZo.PropertyWrapper;
using System;
using System.Collections.Generic;

namespace LanveRo.Model.PipelineModel
{
    public class MergedDoseResponseSeriesModel : IDoseResponseSeries
    {
        public readonly ComputationNode<List<List<DoseResponsePointValue>>> ShiftedDoseResponseSeriesComputationNode;
        private readonly ComputationNode<List<MergedDoseResponsePointValue>> _mergedDoseResponseSeriesComputationNode;
        public readonly ComputationNode<MergingQualityValue> MergingQualityComputationNode;

        /// <summary>
        /// The nodes must be built in this order because each later node takes the earlier one as
        /// its trigger; the property used for the quality node's trigger returns the field assigned
        /// just above.
        /// </summary>
        public MergedDoseResponseSeriesModel()
        {
            ShiftedDoseResponseSeriesComputationNode =
                new ComputationNode<List<List<DoseResponsePointValue>>>(ComputeShiftedDoseReponses);
            _mergedDoseResponseSeriesComputationNode =
                new ComputationNode<List<MergedDoseResponsePointValue>>(ComputeMergedDoseReponse,
                    new List<IValueChangedTrigger> {ShiftedDoseResponseSeriesComputationNode});
            MergingQualityComputationNode = new ComputationNode<MergingQualityValue>(ComputeMergingQuality,
                new List<IValueChangedTrigger> {MergedDoseResponseSeriesComputationNode});
        }

        /// <summary>
        /// Guards _listOfDoseResponseSeries against concurrent add, remove and snapshot.
        /// </summary>
        private readonly object _lockListOfDoseResponseSeriesModels = new object();
        private readonly List<DoseResponseSeriesModel> _listOfDoseResponseSeries = new List<DoseResponseSeriesModel>();

        public ComputationNode<List<MergedDoseResponsePointValue>> MergedDoseResponseSeriesComputationNode
        {
            get
            {
                return _mergedDoseResponseSeriesComputationNode;
            }
        }

        async Task<List<List<DoseResponsePointValue>>> ComputeShiftedDoseReponses()
        {
            List<ComputationNode<List<DoseResponsePointValue>>> doseResponseSeriesComputationNodes;
            // Only the snapshot of curve nodes is taken under the lock. Awaiting them happens
            // outside it, so a long computation does not block AddDoseResponseSeries or
            // RemoveDoseResponseSeries.
            lock (_lockListOfDoseResponseSeriesModels)
            {
                doseResponseSeriesComputationNodes = _listOfDoseResponseSeries.Select(doseResponseSeriesModel => doseResponseSeriesModel.DoseResponseCurveComputationNode).ToList();
            }

            var shiftedDoseResponseSeries =
                (await Task.WhenAll(doseResponseSeriesComputationNodes.Select(computationNode => computationNode.GetOrComputeValueAsync())).ConfigureAwait(continueOnCapturedContext: false))
                .ToList();

            // For each dose, slot 0 sums the included responses and slot 1 counts them; after the
            // loop below, slot 0 holds the mean. Non-included points never contribute, so a dose
            // with no included point is absent from the dictionary.
            var overallMeans = new Dictionary<double, double[]>();
            foreach (var drs in shiftedDoseResponseSeries)
            {
                foreach (var t in drs)
                {
                    if (t.Includance == ItemIncludanceInAnalysisState.Included)
                    {
                        if (!overallMeans.Keys.Contains(t.Dose))
                        {
                            overallMeans.Add(t.Dose, new double[2]);
                            overallMeans[t.Dose][0] = t.Response;
                            overallMeans[t.Dose][1] = 1;
                        }
                        else
                        {
                            overallMeans[t.Dose][0] += t.Response;
                            overallMeans[t.Dose][1] += 1;
                        }
                    }
                }
            }
            foreach (var a in overallMeans.Values)
            {
                a[0] /= a[1];
            }


            var shiftedDRSwithZeroMean = new List<List<DoseResponsePointValue>>();
            for (var j = 0; j < shiftedDoseResponseSeries.Count; j++)
            {
                shiftedDRSwithZeroMean.Add(new List<DoseResponsePointValue>());
                var weightedMeanOfCurrentDRS = 0.0;
                // These are the doses at which this series has included points. Intersect also
                // removes duplicates, so each dose counts once even if the series repeats it.
                var discreteValuesOfDRS = overallMeans.Keys
                        .Intersect(shiftedDoseResponseSeries[j].Where(drpv => drpv.Includance == ItemIncludanceInAnalysisState.Included)
                            .Select(drpv => drpv.Dose)).ToList();

                // The offset is the average, over those doses, of this series' mean at the dose
                // minus the overall mean. Example: series A is included at dose 1 → 10 and dose 2
                // → 20, and series B at dose 1 → 14. The overall means are 12 and 20, so A's
                // offset is ((10−12)+(20−20))/2 = −1 and B's is (14−12)/1 = 2. A becomes 11 and
                // 21, and B becomes 12.
                foreach (var conc in discreteValuesOfDRS)
                {

                    double meanInThisDRSForCurrentDose = shiftedDoseResponseSeries[j].Where(drpv => drpv.Includance == ItemIncludanceInAnalysisState.Included && drpv.Dose == conc).Average(drpv => drpv.Response);
                    double overallMeanForCurrentDose = overallMeans[conc][0];

                    weightedMeanOfCurrentDRS += (meanInThisDRSForCurrentDose - overallMeanForCurrentDose);
                }

                // A series with no included points has no offset and is left unshifted.
                if (discreteValuesOfDRS.Count > 0)
                {
                    weightedMeanOfCurrentDRS /= discreteValuesOfDRS.Count;
                }

                // The offset is subtracted from every point, outliers included, so all points of a
                // series keep their relative positions. Doses are rounded to 15 decimals, and the
                // merge step groups points by exact equality of these rounded doses.
                foreach (var drpv in shiftedDoseResponseSeries[j])
                {
                    shiftedDRSwithZeroMean[j].Add(new DoseResponsePointValue(Math.Round(drpv.Dose, 15), drpv.Response - weightedMeanOfCurrentDRS,drpv.Includance, drpv.MstModel));
                }
            }
            return shiftedDRSwithZeroMean;

        }

        /// <summary>
        /// Builds one merged point per distinct dose across all shifted series, in ascending dose
        /// order.
        /// </summary>
        async Task<List<MergedDoseResponsePointValue>> ComputeMergedDoseReponse()
        {
            var mergedDoseReponseSeries = new List<MergedDoseResponsePointValue>();

            var shiftedDoseResponseSeries = await ShiftedDoseResponseSeriesComputationNode.GetOrComputeValueAsync().ConfigureAwait(continueOnCapturedContext: false);

            foreach (var concentration in shiftedDoseResponseSeries.SelectMany(drs => drs.Select(drpv => drpv.Dose)).Distinct().OrderBy(dose => dose).ToList())
            {
                var allDRSCorrespondingToCurrentDiscreteValue =
                    shiftedDoseResponseSeries.SelectMany(drs => drs.Where(drpv => drpv.Dose == concentration)).ToList();

                ItemIncludanceInAnalysisState includance;
                List<DoseResponsePointValue> pointsUsedForTheMerging;
                // Picks the best state present at this dose. If any point is Included, only
                // Included points are pooled; otherwise Outlier points; otherwise InvisibleOutlier
                // points. The merged point takes that state.
                if (allDRSCorrespondingToCurrentDiscreteValue.Any(drpv => drpv.Includance == ItemIncludanceInAnalysisState.Included))
                {
                    includance = ItemIncludanceInAnalysisState.Included;
                    pointsUsedForTheMerging =
                        allDRSCorrespondingToCurrentDiscreteValue.Where(
                            drpv => drpv.Includance == ItemIncludanceInAnalysisState.Included).ToList();
                }
                else if (allDRSCorrespondingToCurrentDiscreteValue.Any(drpv => drpv.Includance == ItemIncludanceInAnalysisState.Outlier))
                {
                    includance = ItemIncludanceInAnalysisState.Outlier;
                    pointsUsedForTheMerging = allDRSCorrespondingToCurrentDiscreteValue.Where(drpv => drpv.Includance == ItemIncludanceInAnalysisState.Outlier).ToList();
                }
                else
                {
                    includance = ItemIncludanceInAnalysisState.InvisibleOutlier;
                    pointsUsedForTheMerging =
                        allDRSCorrespondingToCurrentDiscreteValue.Where(
                            drpv => drpv.Includance == ItemIncludanceInAnalysisState.InvisibleOutlier).ToList();
                }

                var basicStatistics =
                    new BasicStats(pointsUsedForTheMerging.Select(drpv => drpv.Response));

                // The last argument counts the Included points among those pooled, so it is zero
                // whenever the dose fell back to Outlier or InvisibleOutlier points.
                var mergedDoseResponsePoint =
                    new MergedDoseResponsePointValue(concentration, basicStatistics.Average, basicStatistics.StdDev, includance,
                        pointsUsedForTheMerging.Count(drpv => drpv.Includance == ItemIncludanceInAnalysisState.Included));
                mergedDoseReponseSeries.Add(mergedDoseResponsePoint);

            }

            return mergedDoseReponseSeries;
        }

        async Task<MergingQualityValue> ComputeMergingQuality()
        {
            var valuesOfMergedDoseResponse = await MergedDoseResponseSeriesComputationNode.GetOrComputeValueAsync().ConfigureAwait(continueOnCapturedContext: false);
            // An empty merged series yields the parameterless value, with zero counts and NaN
            // sums.
            if (!valuesOfMergedDoseResponse.Any())
            {
                return new MergingQualityValue();
            }
            const int minimumNumberOfCommonConcentrationValues = 123456;
            // The largest number of included points merged at any one dose.
            var maximumNumberOfDoseResponsesWithCommonConcentrationValues =
                valuesOfMergedDoseResponse.Max(mdrp => mdrp.NumberOfMergedDoseResponsePoints);
            var sumSquaresOfMerging = double.NaN;
            var standardErrorOfTheMerging = double.NaN;

            return new MergingQualityValue(minimumNumberOfCommonConcentrationValues, maximumNumberOfDoseResponsesWithCommonConcentrationValues, sumSquaresOfMerging, standardErrorOfTheMerging);
        }

        /// <summary>
        /// A series that is already registered is ignored, so its node is never added as a
        /// dependency twice. The dependency is added after the lock is released.
        /// </summary>
        public void AddDoseResponseSeries(DoseResponseSeriesModel newDoseResponseSeries)
        {
            lock (_lockListOfDoseResponseSeriesModels)
            {
                if (_listOfDoseResponseSeries.Contains(newDoseResponseSeries))
                {
                    return;
                }
                _listOfDoseResponseSeries.Add(newDoseResponseSeries);
            }
            ShiftedDoseResponseSeriesComputationNode.AddDependency(newDoseResponseSeries.DoseResponseCurveComputationNode);
        }

        /// <summary>
        /// Works like AddDoseResponseSeries in reverse: an unknown series is ignored, and otherwise
        /// the series leaves both the list and the shifted node's dependencies.
        /// </summary>
        public void RemoveDoseResponseSeries(DoseResponseSeriesModel newDoseResponseSeries)
        {
            lock (_lockListOfDoseResponseSeriesModels)
            {
                if (!_listOfDoseResponseSeries.Contains(newDoseResponseSeries))
                {
                    return;
                }
                _listOfDoseResponseSeries.Remove(newDoseResponseSeries);
            }
            ShiftedDoseResponseSeriesComputationNode.RemoveDependency(newDoseResponseSeries.DoseResponseCurveComputationNode);
        }
    }

    public struct MergedDoseResponsePointValue
    {
        public readonly double Dose;
        public readonly double ResponseAverage;
        public readonly double ResponseStdDev;
        public readonly ItemIncludanceInAnalysisState Includance;
        public readonly int NumberOfMergedDoseResponsePoints;

        public MergedDoseResponsePointValue(double dose, double responseAverage, double responseStdDev,
            ItemIncludanceInAnalysisState includance, int numberOfMergedDoseResponsePoints)
        {
            Dose = dose;
            ResponseAverage = responseAverage;
            ResponseStdDev = responseStdDev;
            Includance = includance;
            NumberOfMergedDoseResponsePoints = numberOfMergedDoseResponsePoints;
        }

        /// <summary>
        /// Replaces an exact zero dose with 1e-20, so a zero dose yields a small positive value;
        /// any other dose is returned unchanged.
        /// </summary>
        public double NonZeroDose
        {
            get
            {
                if (Dose == 0)
                {
                    return 1e-20;
                }
                return Dose;
            }
        }
    }

    /// <summary>
    /// Result of the quality node; the parameterless constructor gives the value used for an empty
    /// merged series.
    /// </summary>
    public class MergingQualityValue
    {
        public readonly int MinimumNumberOfCommonConcentrationValues;
        public readonly int MaximumNumberOfDoseResponsesWithCommonConcentrationValues;
        public readonly double SumSquaresOfMerging;
        public readonly double StandardErrorOfTheMerging;

        public MergingQualityValue()
        {
            MinimumNumberOfCommonConcentrationValues = 0;
            MaximumNumberOfDoseResponsesWithCommonConcentrationValues = 0;
            SumSquaresOfMerging = double.NaN;
            StandardErrorOfTheMerging = double.NaN;
        }

        public MergingQualityValue(int minimumNumberOfCommonConcentrationValues,
            int maximumNumberOfDoseResponsesWithCommonConcentrationValues, double sumSquaresOfMerging, double standardErrorOfTheMerging)
        {
            MinimumNumberOfCommonConcentrationValues = minimumNumberOfCommonConcentrationValues;
            MaximumNumberOfDoseResponsesWithCommonConcentrationValues = maximumNumberOfDoseResponsesWithCommonConcentrationValues;
            SumSquaresOfMerging = sumSquaresOfMerging;
            StandardErrorOfTheMerging = standardErrorOfTheMerging;
        }
    }
}
