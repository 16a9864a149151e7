using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Exporting
{
    /// <summary>
    ///     CsvExporter, used for reversed columns creation and exporting header-column csv files to filesystem
    /// </summary>
    public class CsvExporter
    {
        #region Fields

        /// <summary>
        /// Each inner list is one column; in the array it becomes the first index, so one column
        /// per output line's field position.
        /// </summary>
        private readonly List<List<string>> _columnList = new List<List<string>>();
        private readonly List<List<string>> _headerColumnList = new List<List<string>>();

        #endregion

        #region Public methods

        /// <summary>
        ///     Adds column that should stay stay on the left of output csv
        /// </summary>
        public void AddHeaderColumn(List<string> headerColumn)
        {
            _headerColumnList.Add(headerColumn);
        }

        /// <summary>
        ///     Adds column that stays on the right of output csv
        /// </summary>
        public void AddColumn(List<string> column)
        {
            _columnList.Add(column);
        }

        /// <summary>
        ///     Gets all the columns (header and body) arranged as 2D array of string objects
        /// </summary>
        public string[,] GetDataArrayFromColumns()
        {
            int columnCount = 0;
            if (_columnList.Count > 0)
            {
                columnCount = _columnList.Select(x => x.Count).Max();
            }
            if (_headerColumnList.Count > 0)
            {
                // Rows add up: e.g. header lists of at most 2 items and body lists of at most 5
                // give 7 rows.
                columnCount += _headerColumnList.Select(x => x.Count).Max();
            }


            // First dimension is the column index shared by header and body lists, so header
            // column i and body column i share data[i, *]; second is row count, header rows then
            // body rows.
            string[,] data = new string[Math.Max(_columnList.Count, _headerColumnList.Count), columnCount];
            int headerCount = 0;

            for (int i = 0; i < _headerColumnList.Count; i++)
            {
                List<string> column = _headerColumnList[i];
                for (int j = 0; j < column.Count; j++)
                {
                    string header = column[j];
                    data[i, j] = header;
                    if (j + 1 > headerCount)
                    {
                        headerCount = j + 1;
                    }
                }
            }
            for (int i = 0; i < _columnList.Count; i++)
            {
                List<string> column = _columnList[i];
                for (int j = 0; j < column.Count; j++)
                {
                    string value = column[j];
                    // Body values start below the longest header list, so every body column lines
                    // up at the same row even when header lists differ in length.
                    data[i, j + headerCount] = value;
                }
            }
            return data;
        }


        #endregion

        #region Public static methods
        /// <summary>
        ///     Exports data array to csv file under given path
        /// </summary>
        public static void ExportToCsv(string path, string[,] data)
        {
            using (var sw = new StreamWriter(path))
            {
                // Outer loop walks the second index, so each output line holds element j of every
                // column, separated by semicolons.
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    for (int i = 0; i < data.GetLength(0); i++)
                    {
                        if (i != 0)
                        {
                            sw.Write(";");
                        }
                        // Unfilled cells stay null and are written as empty fields, keeping every
                        // line the same field count.
                        sw.Write(data[i,j] ?? string.Empty);
                    }
                    // No line break after the last line, so the file has no trailing newline.
                    if (j + 1 < data.GetLength(1))
                    {
                        sw.WriteLine();
                    }
                }
            }
        }
        #endregion
    }
}
