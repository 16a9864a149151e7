using System.Collections.Generic;
using System.Drawing;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;

namespace OfficeOpenXml
{
    /// <summary>
    /// Cell styling, chart series colours and column-wise tables for the program's Excel exports,
    /// on EPPlus 4.5.
    /// </summary>
    public static class EPPlusHelper
    {
        /// <summary>
        /// Fills the cell block with the colour, draws thin borders around each cell and aligns
        /// the text to the left.
        /// </summary>
        public static void SetSolidBackgroundWithBorderAndAlign(this ExcelWorksheet worksheet, int fromRow, int toRow, int fromCol, int toCol, Color color)
        {
            using (var range = worksheet.Cells[fromRow, fromCol, toRow, toCol])
            {
                SetBackground(worksheet, fromRow, toRow, fromCol, toCol, color);
                range.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                range.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                range.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
            }
        }

        /// <summary>
        /// Fills the cell block with the colour.
        /// </summary>
        public static void SetBackground(this ExcelWorksheet worksheet, int fromRow, int toRow, int fromCol, int toCol, Color color)
        {
            using (var range = worksheet.Cells[fromRow, fromCol, toRow, toCol])
            {
                range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                range.Style.Fill.BackgroundColor.SetColor(color);
            }
        }

        extension(ExcelChartSerie serie)
        {
            /// <summary>
            /// The series colour as six hex digits "RRGGBB": the line and, for scatter series, the
            /// markers.
            /// </summary>
            public string LineColor
            {
                set
                {
                    var color = ColorTranslator.FromHtml("#" + value);
                    if (serie is ExcelScatterChartSerie scatterSerie)
                    {
                        scatterSerie.LineColor = color;
                        scatterSerie.MarkerColor = color;
                    }
                    else if (serie is ExcelLineChartSerie lineSerie)
                    {
                        lineSerie.LineColor = color;
                    }
                }
            }
        }

        extension(ExcelScatterChartSerie serie)
        {
            /// <summary>
            /// Draws the marker outline fully transparent, so no border shows.
            /// </summary>
            public bool RemoveBorderAroundMarker
            {
                set
                {
                    if (value)
                        serie.MarkerLineColor = Color.Transparent;
                }
            }
        }

        /// <summary>
        /// A table built column by column: each column has a heading, an optional number format
        /// and its cells; columns may be removed before it is written.
        /// </summary>
        public class TabularDataBlock
        {
            public List<Column> Columns { get; } = new List<Column>();

            public Column AddColumn(string header, string numberFormat = null)
            {
                var column = new Column(header, numberFormat);
                Columns.Add(column);
                return column;
            }

            /// <summary>
            /// Writes the headings in the first row and each column's cells below them, starting
            /// at the given cell.
            /// </summary>
            public void WriteToWorksheet(ExcelWorksheet worksheet, int row, int col)
            {
                for (int c = 0; c < Columns.Count; c++)
                {
                    var column = Columns[c];
                    worksheet.Cells[row, col + c].Value = column.Header;
                    worksheet.Cells[row, col + c].Style.Font.Bold = true;
                    for (int r = 0; r < column.Cells.Count; r++)
                    {
                        var cell = worksheet.Cells[row + 1 + r, col + c];
                        cell.Value = column.Cells[r];
                        if (column.NumberFormat != null)
                            cell.Style.Numberformat.Format = column.NumberFormat;
                    }
                }
            }

            public class Column
            {
                public Column(string header, string numberFormat)
                {
                    Header = header;
                    NumberFormat = numberFormat;
                }

                public string Header { get; }
                public string NumberFormat { get; }
                public List<object> Cells { get; } = new List<object>();

                public void AddCell(object value)
                {
                    Cells.Add(value);
                }
            }
        }
    }
}
