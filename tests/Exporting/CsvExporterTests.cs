/*
 * Checks that CsvExporter lays header columns and then body columns out as semicolon-separated
 * rows, reading each column from top to bottom. The output goes through a temporary file that is
 * deleted afterwards.
 */
using System.Collections.Generic;
using System.IO;
using Exporting;
using Xunit;

namespace Tests.Exporting
{
    public class CsvExporterTests
    {
        [Fact]
        public void ExportWritesHeaderRowsThenBodyRowsColumnByColumn()
        {
            var exporter = new CsvExporter();
            exporter.AddHeaderColumn(new List<string> { "Kd" });
            exporter.AddHeaderColumn(new List<string> { "Hill", "unit" });
            exporter.AddColumn(new List<string> { "1.5", "2.5" });
            exporter.AddColumn(new List<string> { "0.9" });
            var path = Path.GetTempFileName();
            try
            {
                CsvExporter.ExportToCsv(path, exporter.GetDataArrayFromColumns());
                // Row i joins element i of every column, and a column with no element i gives an
                // empty cell, as in ';unit' and '2.5;'. Line endings are normalised before
                // comparing.
                Assert.Equal("Kd;Hill\n;unit\n1.5;0.9\n2.5;", File.ReadAllText(path).Replace("\r\n", "\n"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
