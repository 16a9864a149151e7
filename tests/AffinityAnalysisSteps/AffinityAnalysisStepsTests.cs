/*
 * Checks two things: that merged dose-response points travel from a computation input node into a
 * pair of HLC-with-Z chart series, and that an MST's measurement-settings block survives a round
 * trip through an Excel file. In the series tests, a ComputationNodesAndOutputDataManager is built
 * with Fill, and that Fill runs when a node is set up on its output and again whenever the node's
 * value changes, until the node is unregistered. The HlczDataSeries tests show that the Z column
 * stays as long as the points through refused writes, clone, clear, removal, insertion and FIFO
 * trimming. The Excel test writes the block to a temporary workbook, reopens it and reads each
 * value from the cell right of its label.
 */
extern alias AffinityAnalysisProgram;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AffinityAnalysisProgram::AffinityAnalysis.Framework;
using AffinityAnalysisProgram::AffinityAnalysis.ViewModel.DoseResponseFit;
using MSTPowerConverter = AffinityAnalysisProgram::LanbeLix.MSTPowerConverter;
using BrinoZo;
using LanveRo.Model;
using LanveRo.Model.Fakes;
using LanveRo.Model.PipelineModel;
using OfficeOpenXml;
using PririVik.Renletia.DataModel;
using Xunit;

// Under Mono the steps after data selection are reached only below their view models: merge sets,
// runs and fits need PresentationCore (the models' WPF colours), computation nodes read
// System.Windows.Application, the compare grid reads its cells through WPF bindings, and the PDF
// report and plot exports take the theme's resources and WPF colours. What runs here is the fit
// step's series plumbing (computation node -> merged points -> chart series) and the Excel report
// blocks written by EPPlusAffinityHelper.
namespace Tests.AffinityAnalysisSteps
{
    public class DoseResponseSeriesTests
    {
        /// <summary>
        /// Every point that Fill writes gets this value as its Z, so the tests can compare ZValues
        /// and hit-test Z against it.
        /// </summary>
        private const int MergeSetHash = 4711;

        private static MergedDoseResponsePointValue Point(double dose, double average, double stdDev,
            ItemIncludanceInAnalysisState includance = ItemIncludanceInAnalysisState.Included) =>
            new MergedDoseResponsePointValue(dose, average, stdDev, includance, 3);

        // As the fit step fills its merged-point series: included points into the series, outliers
        // into the outlier series, each sorted by dose with error bars and the merge set's hash as z.
        private static void Fill(ComputationInput<List<MergedDoseResponsePointValue>> node,
            IComputationNodeDataContainer<ComputationNodeOutputDataWithOutliers<HlczDataSeries, string>> container)
        {
            foreach (var (series, includance) in new[] { (container.OutputData.DataSeries, ItemIncludanceInAnalysisState.Included), (container.OutputData.OutlierDataSeries, ItemIncludanceInAnalysisState.Outlier) })
            {
                // Both series are cleared before they are refilled, so a new node value replaces
                // the old points instead of adding to them; the later single-point assertions
                // depend on this.
                series.Clear();
                // NonZeroDose turns a zero dose into a small positive X (0 reads back as 1e-20).
                // High is average + stdDev and low is average − stdDev, so 850 ± 4 gives 854 and
                // 846.
                foreach (var p in node.Value.Where(p => p.Includance == includance))
                    series.InsertValueInSortedSeries(p.NonZeroDose, p.ResponseAverage, MergeSetHash, p.ResponseAverage + p.ResponseStdDev, p.ResponseAverage - p.ResponseStdDev);
            }
        }

        [Fact]
        public void MergedPointsReachTheChartSeriesSortedWithErrorBarsAndFollowTheirNode()
        {
            // The points arrive out of dose order, with one zero dose and one outlier, to exercise
            // sorting, the zero-dose mapping and the split between the two series.
            var node = new ComputationInput<List<MergedDoseResponsePointValue>>(new List<MergedDoseResponsePointValue>
            {
                Point(1e-6, 900, 2), Point(0, 800, 1), Point(1e-8, 820, 3, ItemIncludanceInAnalysisState.Outlier), Point(1e-7, 850, 4),
            });
            var output = new ComputationNodeOutputDataWithOutliers<HlczDataSeries, string>(new HlczDataSeries(), new HlczDataSeries(), "merge set");
            var manager = new ComputationNodesAndOutputDataManager<ComputationInput<List<MergedDoseResponsePointValue>>, ComputationNodeOutputDataWithOutliers<HlczDataSeries, string>>(Fill);

            // Setup runs Fill at once, because the series are asserted straight afterwards with no
            // value change.
            manager.SetupComputationNodeOnDataSerie(node, output);

            var series = output.DataSeries;
            // The X values come out ascending even though the input order was 1e-6, 0, 1e-7, and
            // the zero dose sits first as 1e-20.
            Assert.Equal(new[] { 1e-20, 1e-7, 1e-6 }, series.XValues);
            Assert.Equal(new[] { 800.0, 850, 900 }, series.YValues);
            Assert.Equal(new[] { 801.0, 854, 902 }, series.HighValues);
            Assert.Equal(new[] { 799.0, 846, 898 }, series.LowValues);
            // Index 2 is the 1e-6 point, the last one after sorting, and its hit-test info carries
            // the merge-set hash as Z.
            Assert.Equal(MergeSetHash, Convert.ToDouble(series.ToHitTestInfo(2).ZValue));
            Assert.Equal(new[] { 1e-8 }, output.OutlierDataSeries.XValues);

            // Only assigning a new list triggers the refill through the registered Fill; the
            // series also lose the outlier, since both are cleared.
            node.Value = new List<MergedDoseResponsePointValue> { Point(2e-6, 950, 0) };
            Assert.Equal(new[] { 2e-6 }, series.XValues);
            Assert.Equal(new[] { (double)MergeSetHash }, series.ZValues);
            Assert.Equal(0, output.OutlierDataSeries.Count);

            // Once the node is unregistered, later value changes no longer reach the series, so
            // the count stays at 1.
            manager.UnregisterComputationNode(node);
            node.Value = new List<MergedDoseResponsePointValue>();
            Assert.Equal(1, series.Count);
        }

        [Fact]
        public void HlcSeriesWithZRefusesWritesWithoutZAndKeepsZOnCloneAndClear()
        {
            var series = new HlczDataSeries();
            // The argument order is x, y, z, high, low, as the Z assertion below shows: Append
            // gives 7 and 8, and Insert at index 1 puts 9 between them.
            series.Append(new[] { 1.0, 2.0 }, new[] { 10.0, 20.0 }, new[] { 7.0, 8.0 }, new[] { 11.0, 21.0 }, new[] { 9.0, 19.0 });
            series.Insert(1, 1.5, 15, 9, 16, 14);

            // Append and Update overloads with these shorter argument lists throw
            // InvalidOperationException on this series, and the Z values stay as they were.
            Assert.Throws<InvalidOperationException>(() => series.Append(3.0, 30.0, 1.0));
            Assert.Throws<InvalidOperationException>(() => series.Append(3.0, new[] { 30.0 }));
            Assert.Throws<InvalidOperationException>(() => series.Update(0, 1.0, 2.0));
            Assert.Equal(new[] { 7.0, 9, 8 }, series.ZValues);

            var clone = (HlczDataSeries)series.Clone();
            Assert.Equal(series.XValues, clone.XValues);
            Assert.Equal(series.ZValues, clone.ZValues);
            Assert.Equal(series.LowValues, clone.LowValues);

            // After Clear the original's Z is empty while the clone still has 3 points, so Clone
            // copies the data instead of sharing it.
            series.Clear();
            Assert.Empty(series.ZValues);
            Assert.Equal(3, clone.Count);
        }

        [Fact]
        public void HlcSeriesWithZKeepsZInStepWhenPointsGoOrComeWithoutZ()
        {
            var series = new HlczDataSeries();
            var x = new[] { 1.0, 2, 3, 4, 5 };
            series.Append(x, x, new[] { 10.0, 20, 30, 40, 50 }, x, x);
            // Tracing the removals: RemoveAt(0) drops x=1 (z 10), Remove(3.0) drops x=3 (z 30),
            // and RemoveRange(0, 1) drops x=2 (z 20), which leaves z 40 and 50.
            series.RemoveAt(0);
            series.Remove(3.0);
            series.RemoveRange(0, 1);
            Assert.Equal(new[] { 40.0, 50 }, series.ZValues);

            // These appends and inserts supply no Z value, yet the series keeps ZValues the same
            // length as the points.
            series.Append(6, 6, 7, 5);
            series.Insert(0, 0.5, 1, 2, 0);
            series.InsertRange(0, new[] { 0.1 }, new[] { 1.0 }, new[] { 2.0 }, new[] { 0.0 });
            Assert.Equal(series.Count, series.ZValues.Count);
            // The points are now 0.1, 0.5, 4, 5, 6, so index 2 is the original x=4 point and still
            // has its z of 40.
            Assert.Equal(40.0, (double)series.ToHitTestInfo(2).ZValue);

            // With a FIFO capacity of 2, the five-point append followed by one more keeps only the
            // last two points, and their Z values of 50 and 60 go with them.
            var fifo = new HlczDataSeries { FifoCapacity = 2 };
            fifo.Append(x, x, new[] { 10.0, 20, 30, 40, 50 }, x, x);
            fifo.Append(6, 6, 60, 6, 6);
            Assert.Equal(new[] { 50.0, 60 }, fifo.ZValues);
        }
    }

    public class ExcelReportTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own uniquely named workbook in the temp folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "aa-steps-" + Guid.NewGuid().ToString("N") + ".xlsx");

        public void Dispose()
        {
            if (File.Exists(_file)) File.Delete(_file);
        }

        private static string ValueRightOf(ExcelWorksheet sheet, string label)
        {
            // First throws if no cell holds the label. The value is taken from the same row, one
            // column to the right, and converted with the invariant culture.
            var cell = sheet.Cells.First(c => Equals(c.Value, label));
            return Convert.ToString(sheet.Cells[cell.Start.Row, cell.Start.Column + 1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Theory]
        [InlineData(25.0, "25")]
        [InlineData(double.NaN, "(disabled)")]
        public void ReportBlocksOfAnMstAreWrittenAndReadBack(double thermostatSetpoint, string expectedSetpoint)
        {
            var raw = FakeMSTGenerator.GenerateRawMST();
            // The setpoint is set on the raw MST before the model is built from it. NaN is
            // expected to show as "(disabled)" and 25 as "25".
            raw.Tsp = thermostatSetpoint;
            var mst = MSTModel.CreateFromRawMst(raw);

            using (var package = new ExcelPackage(new FileInfo(_file)))
            {
                var sheet = package.Workbook.Worksheets.Add("Export");
                // Row and column are passed by ref, so the helper can move them on as it writes.
                int row = 1, col = 1;
                sheet.AddMeasurementSettingsHeaderToWorksheet(ref row, ref col, mst);
                package.Save();
            }

            // The package is reopened from the file, so the assertions check what was saved rather
            // than what is in memory.
            using (var package = new ExcelPackage(new FileInfo(_file)))
            {
                var sheet = package.Workbook.Worksheets["Export"];
                Assert.Equal(MSTPowerConverter.FormattedMSTPower(mst.MstPower, "F"), ValueRightOf(sheet, "MST-Power:"));
                Assert.Equal(mst.ExcitationPower, Convert.ToDouble(ValueRightOf(sheet, "Excitation-Power:"), System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal(expectedSetpoint, ValueRightOf(sheet, "Thermostat Setpoint:"));
                var settingsValue = sheet.Cells.First(c => Equals(c.Value, "MST-Power:"));
                // The fill colour is read from the "MST-Power:" label cell.
                Assert.Equal("FFF2F2F2", settingsValue.Style.Fill.BackgroundColor.Rgb);
            }
        }
    }
}
