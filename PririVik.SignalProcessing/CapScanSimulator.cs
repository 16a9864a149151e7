/*
 * Builds a synthetic scan trace of NumCapillaries peaks spaced 4.5 apart, starting at
 * FirstCapillaryPosition_X. Each peak comes from a CapShapeSimulator given 50, the fluorescence
 * noise, and a window of ±2.24 around the peak. The trace is built once in the constructor and
 * returned as a copy. Position noise is uniform, and its Random is seeded from a static counter
 * that increments per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing {
    public class CapScanSimulator {
        #region Constructor

        public CapScanSimulator(byte numCaps = 24, double firstCapPos_X = 0.0,
                                double fluoNoise = 0, double posNoise = 0,
                                double peakHeight = 1000, double peakWidth = 1.0, double peakBaseline = 0.0) {
            FluoNoise = fluoNoise;
            PositionNoise = posNoise;
            PeakHeight = peakHeight;
            PeakWidth = peakWidth;
            PeakBaseline = peakBaseline;
            NumCapillaries = numCaps;
            FirstCapillaryPosition_X = firstCapPos_X;
            ComputeCapScanTrace();
        }

        #endregion

        #region Public Properties

        public readonly double FluoNoise;

        public readonly double PositionNoise;

        public readonly double PeakWidth;

        public readonly double PeakHeight;

        public readonly double PeakBaseline;

        public readonly byte NumCapillaries;

        public readonly double FirstCapillaryPosition_X;

        public List<Point> CapScanTrace { get { return _capScanTrace.ToList(); } }

        #endregion

        #region Private Fields

        private List<Point> _capScanTrace = new List<Point>();
        /// <summary>
        /// Shared by all instances and incremented once per instance. As a UInt16 it wraps back to
        /// 0 after 65535.
        /// </summary>
        private static UInt16 _randomSeed;

        #endregion

        private void ComputeCapScanTrace() {
            var prngSeedForPositionNoise = _randomSeed++;
            Random rand = new System.Random((Int32)prngSeedForPositionNoise); //Seed it to a different value for every instance of the CapScanSimulator class

            for (byte idx = 0; idx < NumCapillaries; ++idx) {
                // Example: first position 0, idx 3 gives 13.5, so the window is 11.26 to 15.74.
                // The 4.48-wide windows leave a gap of 0.02 between neighbours at the 4.5 spacing.
                double thePos = FirstCapillaryPosition_X + (double)4.5 * idx;
                if (PositionNoise > 0)
                    thePos += (rand.NextDouble() - 0.5) * PositionNoise;
                var simulator = new CapShapeSimulator(50, FluoNoise, thePos - 2.24, thePos + 2.24, PeakWidth, PeakHeight, thePos, PeakBaseline);
                _capScanTrace.AddRange(simulator.CapShapeTrace);
            }
        }
    }
}
