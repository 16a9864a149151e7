using System;
using System.IO;
using CaldaLio;
using Xunit;

namespace Tests.ShowCapScan
{
    // The Load button's job below the window: Capillaries.Load reads the capillary scan file, and
    // GetCapillaryPositions gives the values AddValueToPositionTable puts in rows First..Last.
    public class CapillaryScanFileTests
    {
        static string WriteScan(Action<BinaryWriter> write)
        {
            string path = Path.Combine(Path.GetTempPath(), "capscan_" + Guid.NewGuid().ToString("N") + ".bin");
            using (BinaryWriter bw = new BinaryWriter(File.Create(path))) write(bw);
            return path;
        }

        [Fact]
        public void LoadedScanGivesThePeakPositionsForTheTable()
        {
            int[] peaks = { 3000000, 6000000, 9000000, 12000000 };
            string path = WriteScan(bw =>
            {
                bw.Write("CAPILLARIESSCAN");
                // First, Last, CapDistance, CapZero, CapOffset, CapScanFactor, CapSlow, CountOfSaturation, min, baseline
                foreach (int v in new[] { 1, 4, 3000000, 0, 1500, 2, 0, 0, 100, 100 }) bw.Write(v);
                bw.Write(1.0);      // NormFactor
                bw.Write(7);        // id
                bw.Write(true);     // UseCapOffset
                bw.Write(0L);       // creation date
                bw.Write(751);
                for (int x = 0; x <= 15000000; x += 20000)
                {
                    double y = 100;
                    foreach (int p in peaks) y += 1000 * Math.Exp(-(x - p) * (double)(x - p) / (2 * 150000.0 * 150000.0));
                    bw.Write(x);
                    bw.Write((int)Math.Round(y));
                }
            });
            try
            {
                Capillaries scan = new Capillaries();
                scan.Load(path);
                var positions = scan.GetCapillaryPositions();

                Assert.Equal(new[] { 1, 4, 751, 1500, 7 }, new[] { scan.First, scan.Last, scan.Trace.Count, scan.CapOffset, scan.CapillariesCount });
                Assert.True(scan.UseCapOffset);
                Assert.Equal(peaks.Length, positions.Count);
                for (int i = 0; i < peaks.Length; i++) Assert.InRange(positions[i], peaks[i] - 5000, peaks[i] + 5000);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ScanRecordedRightToLeftKeepsItsOrder()
        {
            Capillaries scan = new Capillaries(1, 2) { CapDistance = 3000000, CapZero = 0 };
            for (int x = 9000000; x >= 0; x -= 20000)
            {
                double y = 100;
                foreach (int p in new[] { 3000000, 6000000 }) y += 1000 * Math.Exp(-(x - p) * (double)(x - p) / (2 * 150000.0 * 150000.0));
                scan.AddValues(x, (int)Math.Round(y));
            }

            var positions = scan.GetCapillaryPositions();

            Assert.InRange(positions[0], 2995000, 3005000);
            Assert.Equal(9000000, scan.Trace[0].X);
        }

        // A peak too low for the threshold clustering is placed by CheckPosition from the levels at
        // 40, 60 and 80 % of its height (140, 160, 180 over a background of 100) whose crossings are
        // wide enough. The flanks are straight between the given offsets, one per level on each side.
        [Theory]
        [InlineData(-90000, -30000, -15000, 15000, 30000, 50000, 5980000)]   // only 40 % is wide enough
        [InlineData(-100000, -40000, -35000, 25000, 35000, 40000, 5982500)]  // 80 % and 40 %
        [InlineData(-100000, -60000, -30000, 10000, 30000, 40000, 5977500)]  // 60 % and 40 %
        public void LowPeakIsPlacedFromTheLevelsThatPass(int left40, int left60, int left80, int right80, int right60, int right40, int expected)
        {
            double[] knotX = { -150000, left40, left60, left80, 0, right80, right60, right40, 110000 };
            double[] knotY = { 100, 140, 160, 180, 200, 180, 160, 140, 100 };
            Capillaries scan = new Capillaries(1, 2) { CapDistance = 3000000, CapZero = 0 };
            for (int x = 0; x <= 9000000; x += 5000)
            {
                double y = 100 + 1000 * Math.Exp(-(x - 3000000) * (double)(x - 3000000) / (2 * 150000.0 * 150000.0));
                int k = Array.FindIndex(knotX, kx => x - 6000000 < kx);
                if (k > 0) y += knotY[k - 1] - 100 + (knotY[k] - knotY[k - 1]) * (x - 6000000 - knotX[k - 1]) / (knotX[k] - knotX[k - 1]);
                scan.AddValues(x, (int)Math.Round(y));
            }

            Assert.Equal(expected, scan.GetCapillaryPositions()[1]);
        }

        [Fact]
        public void FileWithoutTheScanMarkerIsNotLoaded()
        {
            // A file holding another record of the project format (an experiment) is no capillary scan file.
            string path = WriteScan(bw => { bw.Write("EXPERIMENT"); bw.Write(1); bw.Write(4); });
            try { Assert.Throws<InvalidDataException>(() => new Capillaries().Load(path)); }
            finally { File.Delete(path); }
        }
    }
}
