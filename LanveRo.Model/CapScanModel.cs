/*
 * Wraps one stored capillary scan: the constructor copies scalar settings from the scan, derives a
 * one-based capillary position and a nominal spacing from its container, and computes the peak
 * fluorescence and baseline once. The trace itself is not kept in a field; each trace getter reads
 * it again through the handle and returns a new list. The two derived views either re-express X in
 * capillary position units or shift X to the peak and scale F so baseline maps to 0 and peak to 1.
 * The async variants run the same work on a task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper;
using PririVik.Renletia.Helper.SQLManagement;

namespace LanveRo.Model
{
    public class CapScanModel
    {
        /// <summary>
        /// Handle to the stored scan, used to read the trace again and to save the scan.
        /// </summary>
        private readonly RENLETIAHandle<mCapScan> _handleCapScan;
        public readonly double ExcitationPower;
        public readonly sAcquisitionMode AcquisitionMode;
        public readonly double PeakCenterPosition;
        public readonly DateTime UtcStarted;
        public readonly double FluorescenceAtCenter;
        public readonly double Baseline;
        public readonly int CapillaryPositionIndex;
        public readonly double NominalCapillarySpacing;

        public CapScanModel(mCapScan renletiaScan)
        {
            if (renletiaScan == null)
            {
                throw new ArgumentNullException("renletiaScan");
            }

            _handleCapScan = new RENLETIAHandle<mCapScan>(renletiaScan);
            ExcitationPower = renletiaScan.ExcitationPower;
            AcquisitionMode = renletiaScan.AcquisitionMode;
            PeakCenterPosition = renletiaScan.CenterPosition;
            UtcStarted = renletiaScan.UtcStarted;
            // Index on the parent is zero-based, so position 0 becomes capillary 1.
            CapillaryPositionIndex = renletiaScan.Container.IndexOnParentContainer + 1;
            if (renletiaScan.Container.ParentContainer != null)
            {
                NominalCapillarySpacing = renletiaScan.Container.ParentContainer.ContainerType.DistanceOfPositionOffsetsBetweenChildren;
            }
            else
            {
                // Fallback spacing when the container has no parent to supply one.
                NominalCapillarySpacing = 4.5;
            }

            // Both outputs stay NaN when the scan cannot be normalised, which GetCapShapeTrace
            // checks for.
            ComputeCapShapeNormalizationFactors(renletiaScan, out FluorescenceAtCenter, out Baseline);
        }

        /// <summary>
        /// Gets or creates the scan object through the handle, then saves it within the caller's
        /// transaction scope.
        /// </summary>
        public void Save(TransactionScope transactionScope)
        {
            var obj = _handleCapScan.GetOrCreateObject();
            _handleCapScan.SaveObjectTo(ref obj, transactionScope);
        }

        /// <summary>
        /// Leaves both outputs NaN unless the scan is along X, has a numeric center, has at least
        /// two trace points and the center lies within the trace's X range.
        /// </summary>
        private void ComputeCapShapeNormalizationFactors(PririVik.Renletia.DataModel.mCapScan renletiaCapScan, out double capScanFluorescenceAtCenter, out double capScanBaseline)
        {
            capScanFluorescenceAtCenter = Double.NaN;
            capScanBaseline = Double.NaN;
            if (renletiaCapScan == null)
            {
                return;
            }

            if (renletiaCapScan.AlongAxis != mCapScan.AlongAxisDirections.X)
            {
                return;
            }

            if (Double.IsNaN(renletiaCapScan.CenterPosition))
            {
                return;
            }

            var capShape = renletiaCapScan.CapScanTrace;
            if (capShape == null || capShape.Count < 2)
            {
                return;
            }

            if (renletiaCapScan.CenterPosition < renletiaCapScan.CapScanTrace.Min(pt => pt.X))
            {
                return;
            }

            if (renletiaCapScan.CenterPosition > renletiaCapScan.CapScanTrace.Max(pt => pt.X))
            {
                return;
            }

            // Takes F of the trace point nearest in X to the center; on a tie the earliest point
            // in trace order wins.
            capScanFluorescenceAtCenter = renletiaCapScan.CapScanTrace.OrderBy(pt => Math.Abs(pt.X - renletiaCapScan.CenterPosition)).First().F;
            capScanBaseline = renletiaCapScan.CapScanTrace.Min(pt => pt.F);
        }

        public ListOfXyzfSingles GetRawCapScanTrace()
        {
            var renletiaCapScan = _handleCapScan.GetOrCreateObject();
            return renletiaCapScan.CapScanTrace;
        }

        public Task<ListOfXyzfSingles> GetRawCapScanTraceAsync()
        {
            // The trace is taken from the fetched object only after the fetch task completes.
            return _handleCapScan.GetOrCreateObjectAsync().ContinueWith<ListOfXyzfSingles>(preceedingTask => preceedingTask.Result.CapScanTrace);
        }

        public ListOfXyzfSingles GetCapScanTraceOverCapillaryPositionIndex()
        {
            var rawTrace = GetRawCapScanTrace();
            if (rawTrace == null || rawTrace.Count < 2)
            {
                return null;
            }

            var centerPosition = PeakCenterPosition;
            // Without a fitted center, the midpoint of the trace's X range is used instead.
            if (Double.IsNaN(PeakCenterPosition))
            {
                centerPosition =
                    (rawTrace.XValues.Max() + rawTrace.XValues.Min()) / 2.0f;
            }

            // Maps X to (X - center) / spacing + position; for X 12, center 10, spacing 4.5 and
            // position 3 this gives about 3.44.
            return
                rawTrace.Select(
                    pt =>
                        new XyzfPoint<float, float, float, float>(
                            Convert.ToSingle((pt.X - centerPosition) / NominalCapillarySpacing +
                            CapillaryPositionIndex), pt.Y, pt.Z, pt.F)).ToListOfXyzfSingles();
        }

        public Task<ListOfXyzfSingles> GetCapScanTraceOverCapillaryPositionIndexAsync()
        {
            return Task.Run(() => GetCapScanTraceOverCapillaryPositionIndex());
        }

        public ListOfXyzfSingles GetCapShapeTrace()
        {
            if (Double.IsNaN(PeakCenterPosition))
            {
                return null;
            }

            if (Double.IsNaN(FluorescenceAtCenter))
            {
                return null;
            }
            if (Double.IsNaN(Baseline))
            {
                return null;
            }
            // Requires the peak to lie above the baseline so the scale factor is positive.
            if (FluorescenceAtCenter <= Baseline)
            {
                return null;
            }

            var peakHeight = FluorescenceAtCenter - Baseline;
            if (Math.Abs(peakHeight) < 1.401298464324817e-44)
            {
                return null;
            }

            var rawTrace = GetRawCapScanTrace();
            if (rawTrace == null || rawTrace.Count < 2)
            {
                return null;
            }

            // Shifts X so the center is 0 and scales F; with baseline 100 and center fluorescence
            // 500, a point with F 300 becomes 0.5.
            return
                rawTrace.Select(
                    pt =>
                        new XyzfPoint<float, float, float, float>(
                            Convert.ToSingle(pt.X - PeakCenterPosition), pt.Y, pt.Z,
                            Convert.ToSingle((pt.F - Baseline) / peakHeight))).ToListOfXyzfSingles();
        }

        public Task<ListOfXyzfSingles> GetCapShapeTraceAsync()
        {
            return Task.Run(() => GetCapShapeTrace());
        }
    }
}
