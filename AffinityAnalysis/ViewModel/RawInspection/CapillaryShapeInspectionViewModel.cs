/*
 * Shows one capillary shape trace per measurement on a chart and exports the shown traces as
 * Excel, CSV, chart file or clipboard graphic. Measurements passed in by the base tab are loaded
 * asynchronously. Each is wrapped in a series view model and kept both in the bound series
 * collection and in a model-to-view-model map that the exports read. Removal disposes these view
 * models and drops them from both. When a run outside the selection context is shown, its traces
 * go into the inherited out-of-context list instead, and that run's models then drive the Excel
 * and chart exports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.Charts;
using AffinityAnalysis.ViewModel.Export;
using Exporting;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.IO;
using LanbeLix;
using LanbeLix;
using LanbeLix.SciChart;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    /// <summary>
    /// Receives added and removed measurements through the base class overrides and hands
    /// CapShapeChartSeries back through GetChartSeriesViewModels.
    /// </summary>
    public class CapillaryShapeInspectionViewModel : BaseMstCentricRawDataInspectionTabViewModel
    {
        private readonly ProjectManager _projectManager;
        public CapillaryShapeInspectionViewModel(ApplicationContext context, ProjectManager projectManager)
            : base("Capillary Shape", context)
        {
            _projectManager = projectManager;
            CapShapeChartSeries = new RangeObservableCollection<INTRenderableSeriesViewModel>();

            // The sorter is built over the series collection and not stored in a field, so this
            // object keeps no reference to it.
            new ChartSeriesWithOutliersSorter(CapShapeChartSeries);

            // All three export methods first check that some in-context or out-of-context trace
            // exists before doing anything else.
            ExportCapShapeRawDataCommand = new DelegateCommand(ExportCurrentCapShapeRawData);
            ExportCapShapeChartOxyCommand = new DelegateCommand(ExportChart);
            ExportChartToClipboardCommand = new DelegateCommand(ExportChartToClipboard);
        }

        public DelegateCommand ExportCapShapeRawDataCommand { get; private set; }
        public DelegateCommand ExportChartToClipboardCommand { get; private set; }

        public DelegateCommand ExportCapShapeChartOxyCommand { get; private set; }


        /// <summary>
        /// Hands out a ticket per added model; a ticket whose key is gone by the time its trace
        /// finishes loading marks a model removed in the meantime.
        /// </summary>
        private readonly ProjectItemTicketManager<MSTModel> _mstModelsTickets =
            new ProjectItemTicketManager<MSTModel>();

        /// <summary>
        /// Holds the series view model of each in-context model whose trace loaded; the exports
        /// read it, and an entry is disposed and removed when its model is removed.
        /// </summary>
        private readonly Dictionary<MSTModel, DoseResponseMSTTraceViewModel> _mstModelToViewModel =
            new Dictionary<MSTModel, DoseResponseMSTTraceViewModel>();

        private readonly IIOService _ioService = GlobalFactory.Instance.Resolve<IIOService>();

        public RangeObservableCollection<INTRenderableSeriesViewModel> CapShapeChartSeries { get; private set; }

        /// <summary>
        /// Being async void, callers cannot await it; the loading scope stays open across every
        /// await until the last model is handled.
        /// </summary>
        protected override async void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels)
        {
            using (StartLoading())
            {
                // Models are handled one after another, each awaiting its trace before the next
                // starts.
                foreach (var mstModelTicket in _mstModelsTickets.AddItemsToProcessAndGetTicketsRemaining(newMSTModels))
                {
                    var mstModel = mstModelTicket.Value;

                    if (mstModel.CapScan != null)
                    {
                        var capillaryShapeTrace = await mstModel.CapScan.GetCapShapeTraceAsync();

                        // The ticket check skips a model that OnRemovedMSTModels invalidated while
                        // its trace was loading, so a removed model gets no series; a null trace
                        // is skipped too.
                        if (_mstModelsTickets.ContainsKey(mstModelTicket.Key) && capillaryShapeTrace != null)
                        {
                            var series = TraceConverter.ConvertTraceToXyDataSeries(
                                capillaryShapeTrace, TraceConverter.Axis.X);

                            var viewModel = new DoseResponseMSTTraceViewModel( Context, mstModel, series, RenderableSeriesType.FastLine, true);

                            // The map keeps one view model per model; assigning by indexer
                            // overwrites any earlier entry for the same model.
                            _mstModelToViewModel[mstModel] = viewModel;
                            CapShapeChartSeries.Add(viewModel);
                        }
                    }
                }
            }
        }

        protected override void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels)
        {
            var removedCapillaryShapeViewModels = new List<INTRenderableSeriesViewModel>();
            // Only models the ticket manager reports as already processed come back here; the
            // ContainsKey check in OnNewMSTModels covers those still loading.
            foreach (var modelCopy in _mstModelsTickets.InvalidateProjectItemsAndGetProcessedItems(removedMSTModels))
            {
                // Only series of type AnalysisRenderableSeriesViewModel<MSTModel> whose Model is
                // this same model reference are collected.
                removedCapillaryShapeViewModels.AddRange(CapShapeChartSeries.OfType<AnalysisRenderableSeriesViewModel<MSTModel>>().Where(viewModel => viewModel.Model == modelCopy));
                UnregisterMSTViewModel(modelCopy);
            }
            // All collected series are removed in a single call after the loop.
            CapShapeChartSeries.Remove(removedCapillaryShapeViewModels);
        }

        protected override RangeObservableCollection<INTRenderableSeriesViewModel> GetChartSeriesViewModels()
        {
            return CapShapeChartSeries;
        }

        /// <summary>
        /// Adds curves for every model with a capillary scan in a run shown outside the selection
        /// context.
        /// </summary>
        protected override async void FillOutOfContextMSTChartsFromRun(RunModel newRunModel)
        {
            using (StartLoading())
            {
                foreach (var mstModel in newRunModel.MSTModels)
                {
                    if (mstModel.CapScan != null)
                    {
                        var capillaryShapeTrace = await mstModel.CapScan.GetCapShapeTraceAsync();

                        // Checked after each await: once the selection is back in context the loop
                        // stops, and curves not yet added are left out.
                        if (Context.IsSelectionInContext)
                        {
                            return;
                        }

                        if (capillaryShapeTrace != null)
                        {
                            var series = TraceConverter.ConvertTraceToXyDataSeries(
                                capillaryShapeTrace, TraceConverter.Axis.X);

                            var dataPointViewModel =
                                new OutOfContextMSTCurveViewModel(series, mstModel);

                            // Curves go to the inherited out-of-context list as well as the chart;
                            // the exports treat a non-empty list as data present.
                            _outOfContextSelectionCharts.Add(dataPointViewModel);
                            CapShapeChartSeries.Add(dataPointViewModel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes and forgets the view model of one model; nothing happens if the model has none.
        /// </summary>
        private void UnregisterMSTViewModel(MSTModel mstModel)
        {
            DoseResponseMSTTraceViewModel viewModel;
            if (_mstModelToViewModel.TryGetValue(mstModel, out viewModel))
            {
                viewModel.Dispose();
                _mstModelToViewModel.Remove(mstModel);
            }
        }

        /// <summary>
        /// Writes the in-context chart to the given file with the clipboard flag off; unlike
        /// GetExportChartAction it never uses an out-of-context run.
        /// </summary>
        public string ExportTraceChartToTempOxyFile(FileInfo fileInfo)
        {
            return OxyExport.ExportProjectCapillaryShapesChart(OxyExport.CapillaryExportType.CapillaryShape, fileInfo, _mstModelToViewModel, Context, false);
        }



        #region CurrentTraceExport

        private void ExportCurrentCapShapeRawData()
        {
            // Same emptiness test as the chart exports: nothing in the map and nothing out of
            // context.
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                MessageBox.Show("No data in context was found. No export will be created");
                return;
            }

            var defaultFileName = RawDataInspectionExportHelper.GetDefaultNameForRawDataExportFile(Context, _projectManager.CurrentProject, "CapillaryShapeRawData");

            var saveFileName = GlobalFactory.Instance.Resolve<IIOService>().SaveFileDialog(
                 defaultFileName,
                "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");

            // Cancelling the dialog yields an empty or null name and ends the export.
            if (string.IsNullOrEmpty(saveFileName))
            {
                return;
            }

            var newFile = new FileInfo(saveFileName);

            // Checked before Delete, so a file held by another program is left as it is.
            if (newFile.IsLocked())
            {
                MessageBox.Show(
                    "Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }

            // Deleting first makes ExcelPackage start from an empty workbook instead of opening
            // the existing one with its sheets.
            if (newFile.Exists)
            {
                newFile.Delete();
            }

            bool succesful;
            // The extension picks the format and is compared case-sensitively, so for example
            // ".XLSX" reaches the default branch.
            switch (newFile.Extension)
            {
                case ".xlsx":
                    succesful = ExportCurrentCapShapeRawDataExcel(newFile);

                    break;
                case ".csv":
                    succesful = ExportCurrentCapShapeRawDataCsv(newFile);
                    break;
                default:
                    MessageBox.Show("Don't know how to export to " + newFile.Extension);
                    return;
            }
            if (succesful)
            {
                if (MessageBox.Show("The export was successful. Do you want to open the file?", "Success", MessageBoxButton.YesNo) ==
                    MessageBoxResult.Yes)
                {
                    // Opens the saved file with the program associated with its extension.
                    System.Diagnostics.Process.Start(saveFileName);
                }
            }
            else
            {
                MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// Writes tables to the RawData sheet and a line chart to the Graph sheet; counters start
        /// at 1 because EPPlus cells are 1-based, and the header helpers advance them by ref.
        /// </summary>
        private bool ExportCurrentCapShapeRawDataExcel(FileInfo newFile)
        {
            using (var csvExporter = new ExcelPackage(newFile))
            {
                var worksheet = csvExporter.Workbook.Worksheets.Add("RawData");
                var chartSheet = csvExporter.Workbook.Worksheets.Add("Graph");

                var colCount = 1;
                var rowCount = 1;
                EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(worksheet, ref rowCount, ref colCount);

                EPPlusAffinityHelper.AddExportHeaderToWorksheet(worksheet, ref rowCount, ref colCount, "Capillary Shape (Raw Data Inspection)", Context);

                var traceChart = chartSheet.Drawings.AddChart("Capillary Shape Chart", eChartType.XYScatterLinesNoMarkers);
                traceChart.SetSize(800, 600);
                traceChart.Title.Text = "Capillary Shape Chart";
                traceChart.XAxis.Title.Text = "Relative position along X-axis [mm]";

                traceChart.YAxis.Title.Text = "Relative Fluorescence [-]";
                traceChart.YAxis.CrossesAt = 0;
                // NaN means "no value yet"; the per-model helper replaces it with the first point
                // and then keeps the extremes across all models.
                var maxYValue = double.NaN;
                var minYValue = double.NaN;
                var minXValue = double.NaN;

                // With an out-of-context run set, all its models are exported whatever their
                // visibility; otherwise only mapped models whose series is visible.
                var mstModels = _outOfContextRunModel == null
                    ? _mstModelToViewModel.Where(kvp => kvp.Value.IsVisible).Select(kvp => kvp.Key)
                    : _outOfContextRunModel.MSTModels;

                // Models without a capillary scan are skipped; the rest get one table each, side
                // by side in order of start time.
                foreach (var mst in mstModels.Where(mstModel => mstModel.CapScan != null).OrderBy(mstModel => mstModel.UtcStarted))
                {
                    // rowCount is passed by value so every table starts on the same row, while
                    // colCount is passed by ref and moves right after each table.
                    AddDataToCurrentCapShapeExcelExport(worksheet, rowCount, ref colCount, ref maxYValue, ref minYValue, ref minXValue,
                        ref traceChart, mst, Context);
                }

                // Pads the range: with a maximum of 1.5 and a minimum of 0.8 the axis runs from
                // 1.8 to about 0.667; if no model was written both stay NaN.
                traceChart.YAxis.MaxValue = maxYValue * 1.2;
                traceChart.YAxis.MinValue = minYValue / 1.2;
                // Crossing points are set after all series are in, using the final Y axis minimum.
                traceChart.YAxis.CrossesAt = -1e7;
                traceChart.XAxis.CrossesAt = traceChart.YAxis.MinValue;
                traceChart.Legend.Remove();
                worksheet.Cells.AutoFitColumns(10);
                // Save writes the package to the file given in the constructor; the method reports
                // success once Save returns.
                csvExporter.Save();
            }
            return true;
        }

        /// <summary>
        /// Writes one model's block at colCount: sample and settings headers, a grouping title, a
        /// two-column position/fluorescence table, and a chart series over that table.
        /// </summary>
        private static void AddDataToCurrentCapShapeExcelExport(ExcelWorksheet worksheet, int rowCount, ref int colCount,
             ref double maxYValue, ref double minYValue, ref double minXValue, ref ExcelChart traceChart,
            MSTModel mstModel, ApplicationContext context)
        {
            // These headers move the local rowCount down so the table starts below them; the
            // caller's row value is unaffected.
            EPPlusAffinityHelper.AddSampleInfoHeaderToWorksheet(worksheet, ref rowCount, ref colCount, mstModel, context);
            EPPlusAffinityHelper.AddMeasurementSettingsHeaderToWorksheet(worksheet, ref rowCount, ref colCount, mstModel);

            // Outlier is labelled "Outlier", InvisibleOutlier "Discarded/Hidden", and any other
            // state "Included".
            string grouping;
            if (mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Outlier)
            {
                grouping = "Outlier";
            }
            else if (mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.InvisibleOutlier)
            {
                grouping = "Discarded/Hidden";
            }
            else
            {
                grouping = "Included";
            }
            EPPlusAffinityHelper.AddTitleWithStyleToWorksheet(grouping, worksheet, ref rowCount, ref colCount, 2);

            // Kept for the styling and chart ranges below.
            var firstTableHeaderRowCount = rowCount;

            worksheet.Cells[rowCount, colCount].Value = "Position [mm]";
            worksheet.Cells[rowCount, colCount + 1].Value = "Relative Fluorescence [-]";
            using (var range = worksheet.Cells[rowCount, colCount, rowCount, colCount + 1])
            {
                range.Style.Font.Bold = true;
                range.Style.Border.Bottom.Style = ExcelBorderStyle.Double;
                range.Style.Border.Bottom.Color.SetColor(Color.Black);
            }
            rowCount++;

            // Each point fills one row: with the header on row 20 and three points, data lands on
            // rows 21 to 23 and rowCount ends at 24.
            foreach (var point in mstModel.CapScan.GetCapShapeTrace())
            {
                worksheet.Cells[rowCount, colCount].Value = point.X;
                worksheet.Cells[rowCount, colCount + 1].Value = point.F;
                rowCount++;

                // maxYValue and minYValue track F, minXValue tracks X; each starts from the first
                // point seen while still NaN.
                if (double.IsNaN(maxYValue))
                {
                    maxYValue = point.F;
                }
                else if (maxYValue < point.F)
                {
                    maxYValue = point.F;
                }

                if (double.IsNaN(minYValue))
                {
                    minYValue = point.F;
                }
                else if (minYValue > point.F)
                {
                    minYValue = point.F;
                }

                if (double.IsNaN(minXValue))
                {
                    minXValue = point.X;
                }
                else if (minXValue > point.X)
                {
                    minXValue = point.X;
                }
            }

            //style table
            EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet, firstTableHeaderRowCount, rowCount - 1, colCount,
                colCount + 1, EPPlusAffinityHelper.BodyBackgroundColor);

            // Series color comes from the parent merge set, or the default series color when the
            // model has none.
            var parentMS = context.Hierarchy.GetParentMergeSet(mstModel);
            var lineColor = parentMS == null ? RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor : parentMS.Color;

            // The first address is the fluorescence column (values), the second the position
            // column (X values); both span only the data rows, rows 21 to 23 in the example above.
            traceChart.Series.Add(string.Format("RawData!{0}", ExcelCellBase.GetAddress(firstTableHeaderRowCount + 1, colCount + 1, rowCount - 1, colCount + 1)),
                 string.Format("RawData!{0}", ExcelCellBase.GetAddress(firstTableHeaderRowCount + 1, colCount, rowCount - 1, colCount)));


            // Drops the first three characters of the color's string form; for a "#AARRGGBB"
            // string this leaves the six RGB hex digits.
            traceChart.Series[traceChart.Series.Count - 1].LineColor = lineColor.ToString().Remove(0, 3);

            // Two table columns plus one blank: a block starting at column 1 puts the next at
            // column 4.
            colCount = colCount + 3; // for space between tables
        }


        /// <summary>
        /// Builds CSV columns: a title column, an export-time column, then per model a label
        /// column, a value column and a blank spacer.
        /// </summary>
        private bool ExportCurrentCapShapeRawDataCsv(FileInfo newFile)
        {
            var csvExporter = new CsvExporter();
            var exportedList = new List<string> { "Raw Inspection - Cap Shape Export", "" };
            // The timestamp is turned into text with the current culture's date format.
            var exportedOn = new List<string> { "Exported on: " + DateTime.UtcNow.ToUniversalTime() + "(UTC)", "" };
            csvExporter.AddHeaderColumn(exportedList);
            csvExporter.AddHeaderColumn(exportedOn);


            // Each mapped model's run is found by searching every run of every merge set in the
            // current analysis for the model.
            foreach (var pair in _mstModelToViewModel)
            {
                var trace = pair.Value;
                var mstModel = pair.Key;
                var run =
                    Context.CurrentAnalysis.MergeSets.SelectMany(x => x.Runs)
                        .FirstOrDefault(y => y.MSTModels.Contains(mstModel));

                AddMstToCsvExport(trace.IsVisible, run, mstModel, csvExporter);
            }

            // Out-of-context models are appended only while out-of-context curves exist and a run
            // is set; each of its models with a capillary scan is written as visible.
            if (_outOfContextSelectionCharts.Count > 0 && _outOfContextRunModel != null)
            {
                foreach (var mstModel in _outOfContextRunModel.MSTModels.Where(model => model.CapScan != null))
                {
                    AddMstToCsvExport(true, _outOfContextRunModel, mstModel, csvExporter);
                }
            }

            // Nothing reaches the disk before this call; success is reported once it returns.
            CsvExporter.ExportToCsv(newFile.FullName, csvExporter.GetDataArrayFromColumns());
            return true;
        }

        /// <summary>
        /// Appends one model as two row-aligned columns; an invisible model adds nothing.
        /// </summary>
        private static void AddMstToCsvExport(bool isVisible, RunModel currentRun, MSTModel mstModel,
            CsvExporter csvExporter)
        {
            if (!isVisible)
            {
                return;
            }

            // Label rows: run caption, model caption, six setting labels, then the position header
            // followed by the positions.
            var column =
                new List<string>
                {
                    currentRun.Caption,
                    mstModel.Caption,
                    "Mst-Power:",
                    "Excitation-Power:",
                    "Target:",
                    "TargetConcentration:",
                    "Ligand:",
                    "Capillary Position:"
                };

            // Values line up row by row with the labels; the two caption rows stay blank.
            var valuesColumn = new List<string>
            {
                "",
                "",
                MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F"),
                mstModel.ExcitationPower.ToString(System.Globalization.CultureInfo.InvariantCulture),
                mstModel.TargetCaption,
                mstModel.TargetConcentration.ToString(),
                mstModel.LigandConcentration.PrettyValueAndUnit,
                mstModel.CapillaryPositionIndex.ToString()
            };

            var emptyColumn = new List<string>();
            column.Add("Position [mm]");
            valuesColumn.Add("Relative Fluorescence [-]");

            // Invariant culture keeps a period as decimal separator in every locale; positions and
            // fluorescence pair up by index.
            var capShapeTrace = mstModel.CapScan.GetCapShapeTrace();
            column.AddRange(capShapeTrace.XValues.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            valuesColumn.AddRange(capShapeTrace.FValues.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            csvExporter.AddColumn(column);
            csvExporter.AddColumn(valuesColumn);
            // The empty column separates this model from the next.
            csvExporter.AddColumn(emptyColumn);
        }

        #endregion

        /// <summary>
        /// Shows a message instead of a dialog when no trace exists, otherwise hands the
        /// chart-writing action to the dialog helper.
        /// </summary>
        private void ExportChart()
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
                return;
            }

            var exportAction = GetExportChartAction(false);

            RawDataInspectionExportHelper.ExportWithDialog(_projectManager, Context, "CapillaryShapeChart", exportAction);
        }

        private void ExportChartToClipboard()
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
                return;
            }

            // Renders the chart for the clipboard without a save dialog.
            OxyExport.ClipboardGraphWithoutDialog(GetExportChartAction(true));
        }

        /// <summary>
        /// An out-of-context run takes precedence over the in-context map; each lambda reads
        /// _outOfContextRunModel when it runs, not when it is built.
        /// </summary>
        private Action<FileInfo> GetExportChartAction(bool toClipboard)
        {
            if (_outOfContextRunModel != null)
            {
                return fileInfo => OxyExport.ExportRawDataCapillaryShapesChart(OxyExport.CapillaryExportType.CapillaryShape, fileInfo, _outOfContextRunModel.MSTModels, Context, toClipboard);
            }

            return fileInfo => OxyExport.ExportProjectCapillaryShapesChart(OxyExport.CapillaryExportType.CapillaryShape, fileInfo, _mstModelToViewModel, Context, toClipboard);
        }
    }
}
