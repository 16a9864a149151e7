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
        public void FileWithoutTheScanMarkerIsNotLoaded()
        {
            // A file holding another record of the project format (an experiment) is no capillary scan file.
            string path = WriteScan(bw => { bw.Write("EXPERIMENT"); bw.Write(1); bw.Write(4); });
            try { Assert.Throws<InvalidDataException>(() => new Capillaries().Load(path)); }
            finally { File.Delete(path); }
        }
    }
}
