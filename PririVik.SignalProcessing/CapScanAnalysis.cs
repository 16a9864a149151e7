/*
 * Splits a scan trace of (position, fluorescence) points into one window per requested capillary
 * index and runs a CapShapeAnalysis on each window. Everything is computed once, inside the
 * constructor. Each window is centred on NominalFirstCapillaryPosition + index *
 * NominalCapillarySpacing and is |spacing| wide. Only analyses that report success are stored,
 * keyed by capillary index. Callers read them through CapShapeAnalyses after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing {
    public class CapScanAnalysis {
        #region Constructor

        public CapScanAnalysis(IEnumerable<Point> rawDataPoints, double nominalFirstPos, double nominalSpacing, IEnumerable<Int32> indicesOfCapillariesToBeAnalysed = null) {
            // Points are sorted by X. On an empty input the min/max fields keep their NaN
            // defaults, and RawDataIsUsable then rejects the data because of the point count.
            _rawCapScan = new List<Point>(rawDataPoints.OrderBy(pt => pt.X));
            if (_rawCapScan.Count > 0) {
                _minX = _rawCapScan.Min(pt => pt.X);
                _maxX = _rawCapScan.Max(pt => pt.X);
                _minFluo = _rawCapScan.Min(pt => pt.Y);
                _maxFluo = _rawCapScan.Max(pt => pt.Y);
            }
            NominalFirstCapillaryPosition = nominalFirstPos;
            NominalCapillarySpacing = nominalSpacing;
            if (indicesOfCapillariesToBeAnalysed == null) {
                // A null index list throws, so callers must always pass the indices explicitly.
                throw new ArgumentNullException("indicesOfCapillariesToBeAnalysed");
            } else {
                // Ascending order matters: the early returns in ComputeCapScanAnalysis assume
                // every later index lies further along the scan direction.
                _indicesOfCapillariesToBeAnalysed = indicesOfCapillariesToBeAnalysed.OrderBy(i => i).ToList();
            }
            ComputeCapScanAnalysis();
        }
        #endregion

        #region Public Properties

        public double NominalFirstCapillaryPosition { get; private set; }

        public double NominalCapillarySpacing { get; private set; }

        public IReadOnlyDictionary<Int32, CapShapeAnalysis> CapShapeAnalyses { get { return _capShapeAnalyses; } }

        #endregion

        /// <summary>
        /// Usable data needs non-NaN, nonzero spacing, at least 10 points, and an X span of at
        /// least 0.0001. Otherwise no capillary is analysed and the dictionary stays empty.
        /// </summary>
        private bool RawDataIsUsable {
            get {
                if (Double.IsNaN(NominalFirstCapillaryPosition) || double.IsNaN(NominalCapillarySpacing))
                    return false;
                if (NominalCapillarySpacing == 0.0)
                    return false;
                if (_rawCapScan.Count < 10)
                    return false;
                if (_maxX - _minX < 0.0001)
                    return false;
                return true;
            }
        }

        public bool AnalysisSucceeded {
            get {
                return _capShapeAnalyses != null;
            }
        }

        #region Readonly Private Fields

        private readonly double _minX = Double.NaN;
        private readonly double _maxX = Double.NaN;
        private readonly double _minFluo = Double.NaN;
        private readonly double _maxFluo = Double.NaN;

        private readonly List<Point> _rawCapScan;
        private readonly Dictionary<Int32, CapShapeAnalysis> _capShapeAnalyses = new Dictionary<Int32, CapShapeAnalysis>();
        private readonly List<Int32> _indicesOfCapillariesToBeAnalysed;

        #endregion

        /// <summary>
        /// Example: first 10, spacing 4.5, index 2 gives centre 19 and the window (16.75, 21.25).
        /// Both borders are open, so a point exactly on a border belongs to neither neighbour.
        /// </summary>
        private void ComputeCapScanAnalysis() {
            if (!RawDataIsUsable)
                return;

            foreach (Int32 nominalIndex in _indicesOfCapillariesToBeAnalysed) {
                var nominalCenter = NominalFirstCapillaryPosition + nominalIndex * NominalCapillarySpacing;
                var nominalHalfWidth = Math.Abs(NominalCapillarySpacing) / 2;
                var nominalBegin = nominalCenter - nominalHalfWidth;
                var nominalEnd = nominalCenter + nominalHalfWidth;

                // With positive spacing, windows move right as the index grows. Once no point lies
                // beyond a window's start, every later window is empty too, so the loop stops.
                // With negative spacing, the same test is mirrored on the window end.
                if (NominalCapillarySpacing > 0.0) {
                    if (_rawCapScan.Any(pt => pt.X > nominalBegin) == false)
                        return;
                } else {
                    if (_rawCapScan.Any(pt => pt.X < nominalEnd) == false)
                        return;
                }

                // The window subset is passed lazily; the 100 is passed through to
                // CapShapeAnalysis unchanged.
                var capShapeAnalysis = new CapShapeAnalysis(
                                                    _rawCapScan.Where(pt => (nominalBegin < pt.X) && (pt.X < nominalEnd)),
                                                    100);
                if (capShapeAnalysis.AnalysisSucceeded) {
                    _capShapeAnalyses[nominalIndex] = capShapeAnalysis;
                }
            }
        }
    }
}
