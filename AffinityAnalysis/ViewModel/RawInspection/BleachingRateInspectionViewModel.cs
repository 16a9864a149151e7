/*
 * Shows each measurement's bleaching rate as a single point against its capillary position, and
 * exports those values to Excel, CSV, an image file or the clipboard. New and removed measurements
 * arrive through the base-class hooks, which keep the chart's series collection and the
 * model-to-view-model map in step. When the selection is out of context, a run's measurements are
 * drawn as separate series, and the exports read that run instead. Every export reads either the
 * map or the out-of-context run at the moment it is invoked, so nothing is cached between exports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.Charts;
using AffinityAnalysis.ViewModel.Export;
using PririVik.Renletia.DataModel;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.IO;
using LanbeLix;
using LanbeLix;
using LanbeLix.SciChart;
using Exporting;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Drawing.Chart;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.TickProviders;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    /// <summary>
    /// Chart tab for bleaching rates that builds one renderable series per measurement and offers
    /// three export commands over the same data.
    /// </summary>
    public class BleachingRateInspectionViewModel : BaseMstCentricRawDataInspectionTabViewModel
    {
        private readonly ProjectManager _projectManager;
        /// <summary>
        /// Tracks which incoming models still need processing and which removed ones had already
        /// been processed, so that add and remove stay paired.
        /// </summary>
        private readonly ProjectItemTicketManager<MSTModel> _mstModelsTickets = new ProjectItemTicketManager<MSTModel>();
        /// <summary>
        /// Holds only in-context measurements that produced a series, since NaN rates are skipped.
        /// Its Count decides whether the exports have any data, and its keys feed the Excel and CSV
        /// exports.
        /// </summary>
        private readonly Dictionary<MSTModel, FluorescenceDotWithPointMarkersViewModel> _mstModelToViewModel = new Dictionary<MSTModel, FluorescenceDotWithPointMarkersViewModel>();

        private readonly IIOService _ioService = GlobalFactory.Instance.Resolve<IIOService>();
        /// <summary>
        /// One shared tick provider instance, exposed read-only so the chart's X axis always binds
        /// to the same object.
        /// </summary>
        private readonly NumericTickProvider _xAxisTickProvider = new BleachRateXAxisTickProvider();

        public BleachingRateInspectionViewModel(ApplicationContext context, ProjectManager projectManager)
            : base("Bleaching Rate", context)
        {
            _projectManager = projectManager;

            // Created before any base-class hook can add series to it, because OnNewMSTModels and
            // FillOutOfContextMSTChartsFromRun both append here.
            BleachRateChartSeries = new BrinoZo.RangeObservableCollection<LanbeLix.SciChart.INTRenderableSeriesViewModel>();

            // Each command wraps a parameterless method; the empty-data check lives inside each
            // method rather than in a can-execute test.
            ExportBleachRateRawDataCommand = new BrinoZo.DelegateCommand(ExportCurrentBleachRateRawData);
            ExportBleachRateChartOxyCommand = new BrinoZo.DelegateCommand(ExportChart);
            ExportChartToClipboardCommand = new BrinoZo.DelegateCommand(ExportChartToClipboard);
        }

        public DelegateCommand ExportBleachRateRawDataCommand { get; private set; }
        public DelegateCommand ExportChartToClipboardCommand { get; private set; }
        public DelegateCommand ExportBleachRateChartOxyCommand { get; private set; }

        public RangeObservableCollection<INTRenderableSeriesViewModel> BleachRateChartSeries { get; private set; }

        public NumericTickProvider XAxisTickProvider
        {
            get { return _xAxisTickProvider; }
        }

        /// <summary>
        /// Builds a one-point series with X set to the capillary position index and Y set to the
        /// bleaching rate. For example, index 7 with rate 2.5 gives the single point (7, 2.5).
        /// </summary>
        private static XyDataSeries<double, double> BuildBleachingRateDataSeriesFromMST(MSTModel mstModel)
        {
            // A NaN rate yields null, and both callers then skip the measurement entirely, so it
            // gets no series and no map entry.
            if (double.IsNaN(mstModel.BleachingRate))
                return null;

            var dataSeries = new XyDataSeries<double, double>(0);
            dataSeries.Append(mstModel.CapillaryPositionIndex, mstModel.BleachingRate);
            return dataSeries;
        }

        /// <summary>
        /// Runs under a loading scope; only the models the ticket manager reports as still to
        /// process get a view model, so a repeated notification does not add duplicate points.
        /// </summary>
        protected override void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels)
        {
            using (StartLoading())
            {
                foreach (var idWithMST in _mstModelsTickets.AddItemsToProcessAndGetTicketsRemaining(newMSTModels))
                {
                    var mstModel = idWithMST.Value;

                    // Measurements with no bleaching rate are silently left out of the chart and
                    // of every export that reads the map.
                    var dataSeries = BuildBleachingRateDataSeriesFromMST(mstModel);

                    if (dataSeries != null)
                    {
                        var mstModelViewModel = new FluorescenceDotWithPointMarkersViewModel(Context, mstModel, dataSeries);
                        // Indexer assignment rather than Add, so a model seen again replaces its
                        // entry instead of throwing.
                        _mstModelToViewModel[mstModel] = mstModelViewModel;
                        BleachRateChartSeries.Add(mstModelViewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the series to drop first and removes them in one batch call, which avoids
        /// changing the collection while it is being enumerated.
        /// </summary>
        protected override void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels)
        {
            var renderableSeriesToRemove = new List<INTRenderableSeriesViewModel>();

            foreach (var mstModel in _mstModelsTickets.InvalidateProjectItemsAndGetProcessedItems(removedMSTModels))
            {
                // Gives the lambda below its own variable for this iteration's model.
                var modelCopy = mstModel;

                // Matches by model reference among series of the analysis series type;
                // out-of-context series of other types are left in place.
                renderableSeriesToRemove.AddRange(BleachRateChartSeries.OfType<AnalysisRenderableSeriesViewModel<MSTModel>>()
                    .Where(viewModel => viewModel.Model == modelCopy));

                // Disposes the view model and drops it from the map, so exports and the empty-data
                // checks stop seeing it.
                UnregisterMSTViewModel(mstModel);
            }

            // Only the models the ticket manager reports as already processed are removed here;
            // the series list is emptied in one call.
            BleachRateChartSeries.Remove(renderableSeriesToRemove);
        }

        /// <summary>
        /// Hands the base class the same collection the view binds to, so base-class clearing acts
        /// on the visible series.
        /// </summary>
        protected override RangeObservableCollection<INTRenderableSeriesViewModel> GetChartSeriesViewModels()
        {
            return BleachRateChartSeries;
        }

        /// <summary>
        /// Draws one series per measurement of the given run, for use while the selection is out of
        /// context.
        /// </summary>
        protected override void FillOutOfContextMSTChartsFromRun(RunModel newRunModel)
        {
            using (StartLoading())
            {
                foreach (var mstModel in newRunModel.MSTModels)
                {
                    // Stops as soon as the selection comes back into context, leaving any series
                    // already added; later measurements are not drawn.
                    if (Context.IsSelectionInContext)
                        break;

                    var dataSeries = BuildBleachingRateDataSeriesFromMST(mstModel);

                    if (dataSeries != null)
                    {
                        var singleMstViewModel = new InitialFluorescenceFromDataStorageRunSeriesViewModel(dataSeries, mstModel);
                        BleachRateChartSeries.Add(singleMstViewModel);
                        // Also recorded in the base-class list, whose Count the exports use to
                        // tell whether out-of-context data exists.
                        _outOfContextSelectionCharts.Add(singleMstViewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for models that never got a view model, for example those with a NaN rate.
        /// </summary>
        private void UnregisterMSTViewModel(MSTModel mstModel)
        {
            FluorescenceDotWithPointMarkersViewModel viewModel;
            if (_mstModelToViewModel.TryGetValue(mstModel, out viewModel))
            {
                // Disposed before removal while the reference is still held.
                viewModel.Dispose();

                _mstModelToViewModel.Remove(mstModel);
            }
        }

        /// <summary>
        /// Asks for a target file and dispatches on its extension to the Excel or CSV writer, then
        /// offers to open the result.
        /// </summary>
        private void ExportCurrentBleachRateRawData()
        {
            // Export proceeds if either in-context view models or out-of-context series exist.
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                MessageBox.Show("No data in context was found. No export will be created");
                return;
            }
            // The proposed file name is derived from the context, the current project and a fixed
            // suffix.
            var selectedPath = RawDataInspectionExportHelper.GetDefaultNameForRawDataExportFile(Context, _projectManager.CurrentProject, "BleachingRateRawData");
            var fileName = GlobalFactory.Instance.Resolve<IIOService>().SaveFileDialog(selectedPath, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");

            if (string.IsNullOrEmpty(fileName)) return;
            var newfile = new FileInfo(fileName);

            // The lock check comes before the delete, so a file held open by another program is
            // never removed; the user is told and nothing is written.
            if (newfile.IsLocked())
            {
                MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            // The old file is deleted so the Excel package starts from an empty workbook instead
            // of opening the existing one.
            if (newfile.Exists)
                newfile.Delete();

            bool exportSuccessful;
            // FileInfo.Extension includes the leading dot and the match is case-sensitive, so a
            // name ending in ".XLSX" falls through to the default message.
            switch (newfile.Extension)
            {
                case ".xlsx":
                    exportSuccessful = ExportCurrentBleachRateRawDataExcel(newfile);
                    break;
                case ".csv":
                    exportSuccessful = ExportCurrentBleachRateRawDataCSV(newfile);
                    break;
                default:
                    MessageBox.Show("Don't know how to export to " + newfile.Extension);
                    return;
            }
            // Both writers return true whenever they finish; Process.Start then opens the file
            // with the program Windows associates with its extension.
            if (exportSuccessful)
            {
                if (MessageBox.Show("The export was successful. Do you want to open the file?", "Success", MessageBoxButton.YesNo) ==
                    MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(fileName);
                }
            }
            else
            {
                MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// Writes a RawData sheet with one three-column block per run and a Graph sheet holding a
        /// scatter chart. Each plotted point is its own chart series that points at one cell.
        /// </summary>
        private bool ExportCurrentBleachRateRawDataExcel(FileInfo newFile)
        {
            using (var epp = new ExcelPackage(newFile))
            {
                var worksheet = epp.Workbook.Worksheets.Add("RawData");
                var graphSheet = epp.Workbook.Worksheets.Add("Graph");
                // Sheet coordinates start at 1; the header helpers advance them by reference, so
                // the run blocks start below the headers.
                int colCount = 1;
                int rowCount = 1;

                EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(worksheet, ref rowCount, ref colCount);
                EPPlusAffinityHelper.AddExportHeaderToWorksheet(worksheet, ref rowCount, ref colCount,
                    "Bleaching Rate (Raw Data Inspection)", Context);

                // The chart is sized in pixels and labelled before any series are added.
                var chart = graphSheet.Drawings.AddChart("Bleaching Rate Chart", eChartType.XYScatter) as
                    ExcelChart;
                chart.SetSize(800, 600);

                chart.Title.Text = "Bleaching Rate Chart";
                chart.XAxis.Title.Text = "Capillary Position [-]";
                chart.YAxis.Title.Text = "Bleaching Rate [‰/s]";
                chart.YAxis.CrossesAt = 0.0;


                // Running extremes start as NaN, and the first value seen replaces NaN, so no
                // sentinel number is needed.
                var minValue = double.NaN;
                var maxValue = double.NaN;
                var minField = double.NaN;

                // Per run this stores the block's first column, its first data row and its color.
                // For example, the first run gets column 1 and the second run gets column 5.
                var runColCountDict = new Dictionary<RunModel, Tuple<int, int, System.Windows.Media.Color>>();
                // Per run this stores the points as (capillary index, ligand concentration,
                // bleaching rate, color, inclusion state), collected first so they can be sorted
                // before writing.
                var runDataDict =
                    new Dictionary<RunModel, List<Tuple<double, double, double, System.Windows.Media.Color, ItemIncludanceInAnalysisState>>>();

                // In context only visible mapped models are exported; out of context every model
                // of that run is, whether or not it was drawn.
                var mstModels = _outOfContextRunModel == null ? _mstModelToViewModel.Where(kvp => kvp.Value.IsVisible).Select(kvp => kvp.Key) : (IEnumerable<MSTModel>)_outOfContextRunModel.MSTModels;
                // Sorting by start time fixes the left-to-right order of the run blocks, because a
                // run's block is created when its first model is met.
                foreach (var mstModel in mstModels.OrderBy(mstModel => mstModel.UtcStarted))
                {
                    // rowCount is passed by value, so every run's header starts at the same row
                    // and the blocks sit side by side.
                    AddDataToBleachRateRawDataExcelExport(worksheet, rowCount, ref colCount, mstModel, ref runColCountDict, ref runDataDict);

                }
                // Fills each run's block with its included points first, and then adds an outlier
                // table under it if needed.
                foreach (var run in runDataDict)
                {
                    var currentRun = run.Key;
                    var rowCountSeg = 0;
                    // Rows are written in capillary-index order; rowCountSeg is the offset from
                    // the run's first data row.
                    foreach (var tup in runDataDict[currentRun].OrderBy(y => y.Item1))
                    {
                        if (tup.Item5 == ItemIncludanceInAnalysisState.Included)
                        {
                            // The columns are index, concentration and rate, at offsets 0, 1 and 2
                            // from the run's column.
                            worksheet.Cells[runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1].Value =
                                tup.Item1;
                            worksheet.Cells[runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1 + 1].Value =
                                tup.Item2;
                            worksheet.Cells[runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1 + 2].Value =
                                tup.Item3;

                            // Both included and outlier points update the Y range and the smallest
                            // capillary index.
                            if (double.IsNaN(maxValue))
                                maxValue = tup.Item3;
                            else if (maxValue < tup.Item3)
                                maxValue = tup.Item3;

                            if (double.IsNaN(minValue))
                                minValue = tup.Item3;
                            else if (minValue > tup.Item3)
                                minValue = tup.Item3;

                            if (double.IsNaN(minField))
                                minField = tup.Item1;
                            else if (minField > tup.Item1)
                                minField = tup.Item1;

                            // Each series takes a single Y cell (the rate column) and a single X
                            // cell (the index column), which lets every point carry its own color.
                            chart.Series.Add(
                                string.Format("RawData!{0}", ExcelCellBase.GetAddress(runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1 + 2, runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1 + 2)),
                                string.Format("RawData!{0}", ExcelCellBase.GetAddress(runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1, runColCountDict[currentRun].Item2 + rowCountSeg, runColCountDict[currentRun].Item1))
                                );

                            // WPF Color.ToString gives "#AARRGGBB"; dropping the first three
                            // characters leaves the RRGGBB hex form that the chart line color
                            // takes.
                            chart.Series[chart.Series.Count - 1].LineColor = tup.Item4.ToString().Remove(0, 3);
                            (chart.Series[chart.Series.Count - 1] as ExcelScatterChartSerie).Marker = eMarkerStyle.Circle;
                            (chart.Series[chart.Series.Count - 1] as ExcelScatterChartSerie).MarkerSize = 8;
                            (chart.Series[chart.Series.Count - 1] as ExcelScatterChartSerie).RemoveBorderAroundMarker = true;
                            // Only included points advance the row, so excluded points leave no
                            // gaps.
                            rowCountSeg++;
                        }
                    }
                    // Styles the block from the header row, one above the first data row, down to
                    // the last written row.
                    worksheet.SetSolidBackgroundWithBorderAndAlign(runColCountDict[currentRun].Item2 - 1,
                        runColCountDict[currentRun].Item2 + rowCountSeg - 1,
                        runColCountDict[currentRun].Item1, runColCountDict[currentRun].Item1 + 2, EPPlusAffinityHelper.BodyBackgroundColor);

                    // Leaves one blank row between the included data and the outlier table.
                    rowCountSeg++;

                    // Points in any other inclusion state are written to neither table.
                    if (runDataDict[currentRun].Any(x => x.Item5 == ItemIncludanceInAnalysisState.Outlier))
                    {
                        // Example: data starting at row 20 with three included points fills rows
                        // 20 to 22, so rowCountSeg becomes 4 and the outlier title goes at row 24.
                        int rowCount2ndTab = runColCountDict[currentRun].Item2 + rowCountSeg;
                        var colCount2ndTab = runColCountDict[currentRun].Item1;
                        EPPlusAffinityHelper.AddTitleWithStyleToWorksheet("Bleach Rates of Cap. Index (Outlier)", worksheet, ref rowCount2ndTab, ref colCount2ndTab, 3);
                        worksheet.Cells[rowCount2ndTab, colCount2ndTab].Value = "Capillary Index";
                        worksheet.Cells[rowCount2ndTab, colCount2ndTab + 1].Value = "Concentration[-]";
                        worksheet.Cells[rowCount2ndTab, colCount2ndTab + 2].Value = "Bleaching Rate";
                        using (ExcelRange r = worksheet.Cells[rowCount2ndTab, colCount2ndTab, rowCount2ndTab, colCount2ndTab + 1])
                        {
                            r.Style.Font.Bold = true;
                        }
                        rowCount2ndTab++;
                        // From here rowCountSeg holds an absolute row, not an offset.
                        rowCountSeg = rowCount2ndTab;
                        foreach (var tup in runDataDict[currentRun].OrderBy(y => y.Item1))
                        {
                            if (tup.Item5 == ItemIncludanceInAnalysisState.Outlier)
                            {
                                worksheet.Cells[rowCountSeg, runColCountDict[currentRun].Item1].Value =
                                    tup.Item1;
                                worksheet.Cells[rowCountSeg, runColCountDict[currentRun].Item1 + 1].Value =
                                    tup.Item2;
                                worksheet.Cells[rowCountSeg, runColCountDict[currentRun].Item1 + 2].Value =
                                    tup.Item3;

                                if (double.IsNaN(maxValue))
                                    maxValue = tup.Item3;
                                else if (maxValue < tup.Item3)
                                    maxValue = tup.Item3;

                                if (double.IsNaN(minValue))
                                    minValue = tup.Item3;
                                else if (minValue > tup.Item3)
                                    minValue = tup.Item3;

                                if (double.IsNaN(minField))
                                    minField = tup.Item1;
                                else if (minField > tup.Item1)
                                    minField = tup.Item1;

                                // Outlier points are also charted as single-cell series, so they
                                // appear on the graph together with included points.
                                chart.Series.Add(
                                    string.Format("RawData!{0}", ExcelCellBase.GetAddress(rowCountSeg, runColCountDict[currentRun].Item1 + 2, rowCountSeg, runColCountDict[currentRun].Item1 + 2)),
                                    string.Format("RawData!{0}", ExcelCellBase.GetAddress(rowCountSeg, runColCountDict[currentRun].Item1, rowCountSeg, runColCountDict[currentRun].Item1))
                                    );

                                chart.Series[chart.Series.Count - 1].LineColor = tup.Item4.ToString().Remove(0, 3);
                                (chart.Series[chart.Series.Count - 1] as ExcelScatterChartSerie).Marker = eMarkerStyle.Circle;
                                (chart.Series[chart.Series.Count - 1] as ExcelScatterChartSerie).MarkerSize = 8;
                                (chart.Series[chart.Series.Count - 1] as ExcelScatterChartSerie).RemoveBorderAroundMarker = true;
                                rowCountSeg++;
                            }
                        }
                        // The styled range starts at the outlier column-header row, one above the
                        // first outlier row.
                        worksheet.SetSolidBackgroundWithBorderAndAlign(rowCount2ndTab - 1,
                        rowCountSeg - 1,
                        runColCountDict[currentRun].Item1, runColCountDict[currentRun].Item1 + 2, EPPlusAffinityHelper.BodyBackgroundColor);
                    }
                }
                // Pads the Y range by 20%. For example, rates from 2 to 5 give an axis running
                // from about 1.67 to 6.
                chart.YAxis.MaxValue = maxValue * 1.2;
                chart.YAxis.MinValue = minValue / 1.2;
                chart.YAxis.Format = "#.##0,00";
                chart.YAxis.CrossesAt = -10000000.00;
                chart.XAxis.CrossesAt = chart.YAxis.MinValue;
                // The legend is removed because each point is its own series and would otherwise
                // get its own entry.
                chart.Legend.Remove();
                worksheet.Cells.AutoFitColumns(10);
                epp.Save();
            }
            return true;
        }

        /// <summary>
        /// Registers the measurement under its run, writing that run's headers and column titles
        /// the first time the run is met, and queues the point for later sorted writing.
        /// </summary>
        private void AddDataToBleachRateRawDataExcelExport(ExcelWorksheet worksheet, int internalRowValueForDataValues,
        ref int colCount, MSTModel mstModel, ref Dictionary<RunModel, Tuple<int, int, System.Windows.Media.Color>> runColCountDict,
        ref Dictionary<RunModel, List<Tuple<double, double, double, System.Windows.Media.Color, ItemIncludanceInAnalysisState>>> runDataDict)
        {
            // In context the run is the measurement's parent; out of context every measurement is
            // attributed to the selected run. With no run, the measurement is not exported.
            var currentRun = Context.IsSelectionInContext ? Context.Hierarchy.GetParentRun(mstModel) : Context.SelectedRun;
            if (currentRun == null)
                return;

            var mergeset = Context.Hierarchy.GetParentMergeSet(currentRun);

            // Measurements outside a merge set get the default series color.
            var legendColor = mergeset == null
                ? RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor
                : mergeset.Color;

            // Header rows advance only the local copy of the row, so the next new run starts again
            // at the caller's row.
            if (!runColCountDict.ContainsKey(currentRun))
            {
                EPPlusAffinityHelper.AddSampleInfoHeaderToWorksheet(worksheet, ref internalRowValueForDataValues, ref colCount, mstModel, Context);
                EPPlusAffinityHelper.AddMeasurementSettingsHeaderToWorksheet(worksheet, ref internalRowValueForDataValues, ref colCount, mstModel);
                EPPlusAffinityHelper.AddTitleWithStyleToWorksheet("Bleach Rates of Cap. Index", worksheet, ref internalRowValueForDataValues, ref colCount, 3);
                worksheet.Cells[internalRowValueForDataValues, colCount].Value = "Capillary Index";
                worksheet.Cells[internalRowValueForDataValues, colCount + 1].Value = "Ligand Concentration[-]";
                worksheet.Cells[internalRowValueForDataValues, colCount + 2].Value = "Bleaching Rate";
                using (var r = worksheet.Cells[internalRowValueForDataValues, colCount, internalRowValueForDataValues, colCount + 2])
                {
                    r.Style.Font.Bold = true;
                }
                // The stored row is the first data row, one below the bold column titles.
                internalRowValueForDataValues++;
                runColCountDict.Add(currentRun,
                    new Tuple<int, int, System.Windows.Media.Color>(colCount, internalRowValueForDataValues, legendColor));
                runDataDict.Add(currentRun, new List<Tuple<double, double, double, System.Windows.Media.Color, ItemIncludanceInAnalysisState>>());
                // Three data columns plus one spacer column: column 1 becomes 5, then 9.
                colCount = colCount + 4;
            }
            // Only this tuple is stored per measurement; the cells are written later by the
            // caller, in index order.
            runDataDict[currentRun].Add(new Tuple<double, double, double, System.Windows.Media.Color, ItemIncludanceInAnalysisState>(mstModel.CapillaryPositionIndex, mstModel.LigandConcentration.BaseValue, mstModel.BleachingRate, legendColor, mstModel.ItemIncludanceInAnalysisState));
        }

        /// <summary>
        /// Builds the CSV column by column: for each run, a label/index column, a value/rate column
        /// and an empty third column.
        /// </summary>
        private bool ExportCurrentBleachRateRawDataCSV(FileInfo newFile)
        {
            var exporter = new CsvExporter();
            var headers = new List<string> { "Raw Inspection - Bleaching Rate Export", "" };
            var timeStamp = new List<string> { "Exported on: " + DateTime.UtcNow.ToUniversalTime() + "(UTC)", "" };
            exporter.AddHeaderColumn(headers);
            exporter.AddHeaderColumn(timeStamp);

            // The first list holds labels followed by capillary indices, the second holds values
            // followed by rates, and the third stays empty as a spacer.
            var dictRunToColumns = new Dictionary<RunModel, Tuple<List<string>, List<string>, List<string>>>();
            // Keyed by capillary index, so the rows come out sorted and each index appears once
            // per run.
            var runData = new Dictionary<RunModel, Dictionary<double, double>>();

            foreach (var mstModelTuple in _mstModelToViewModel)
            {
                var mstControl = mstModelTuple.Value;
                var currentMSTModel = mstModelTuple.Key;
                // The run is looked up by searching every merge set of the current analysis for
                // the measurement.
                var currentRun =
                    Context.CurrentAnalysis.MergeSets.SelectMany(x => x.Runs)
                        .FirstOrDefault(y => y.MSTModels.Contains(currentMSTModel));

                AddMstToCsvExport(mstControl.IsVisible, currentRun, currentMSTModel, dictRunToColumns, runData);
            }

            // Out-of-context models are always exported as visible, using the out-of-context run
            // as their key.
            if (_outOfContextSelectionCharts.Count > 0)
            {
                foreach (var mstModelTuple in _outOfContextRunModel.MSTModels)
                {
                    AddMstToCsvExport(true, _outOfContextRunModel, mstModelTuple, dictRunToColumns, runData);
                }
            }

            foreach (var colsTuple in runData)
            {
                var currentRun = colsTuple.Key;
                // Numbers are written with invariant culture, so the decimal separator is always a
                // period.
                foreach (var tup in runData[currentRun].OrderBy(x => x.Key))
                {
                    dictRunToColumns[currentRun].Item1.Add(tup.Key.ToString(CultureInfo.InvariantCulture));
                    dictRunToColumns[currentRun].Item2.Add(tup.Value.ToString(CultureInfo.InvariantCulture));
                }
                exporter.AddColumn(dictRunToColumns[currentRun].Item1);
                exporter.AddColumn(dictRunToColumns[currentRun].Item2);
                // The empty third list adds a blank column between runs.
                exporter.AddColumn(dictRunToColumns[currentRun].Item3);
            }
            CsvExporter.ExportToCsv(newFile.FullName, exporter.GetDataArrayFromColumns());
            return true;
        }

        /// <summary>
        /// Creates a run's header columns the first time the run appears, then records one point
        /// for each capillary index.
        /// </summary>
        private static void AddMstToCsvExport(bool isVisible, RunModel currentRun, MSTModel mstModel,
            Dictionary<RunModel, Tuple<List<string>, List<string>, List<string>>> runColumnDict,
            Dictionary<RunModel, Dictionary<double, double>> runDataDict)
        {
            // Hidden measurements contribute nothing, not even their run's header.
            if (!isVisible)
                return;

            if (!runColumnDict.ContainsKey(currentRun))
            {
                runColumnDict.Add(currentRun, new Tuple<List<string>, List<string>, List<string>>(new List<string>(), new List<string>(), new List<string>()));
                runDataDict.Add(currentRun, new Dictionary<double, double>());
                // The header uses the first measurement met for the run, so its power, target and
                // ligand values describe that measurement only.
                runColumnDict[currentRun].Item1.Add(currentRun.Caption);
                runColumnDict[currentRun].Item1.Add(mstModel.Caption);
                runColumnDict[currentRun].Item1.Add("Mst-Power:");
                runColumnDict[currentRun].Item1.Add("Excitation-Power:");
                runColumnDict[currentRun].Item1.Add("Target:");
                runColumnDict[currentRun].Item1.Add("TargetConcentration:");
                runColumnDict[currentRun].Item1.Add("Ligand:");
                runColumnDict[currentRun].Item1.Add("Capillary Index:");

                // Two blanks line the value column up with the label column, whose first two rows
                // are the run and measurement captions.
                runColumnDict[currentRun].Item2.Add("");
                runColumnDict[currentRun].Item2.Add("");
                runColumnDict[currentRun].Item2.Add(MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F"));
                runColumnDict[currentRun].Item2.Add(mstModel.ExcitationPower.ToString(CultureInfo.InvariantCulture));
                runColumnDict[currentRun].Item2.Add(mstModel.TargetCaption);
                runColumnDict[currentRun].Item2.Add(mstModel.TargetConcentration.ToString());
                runColumnDict[currentRun].Item2.Add(mstModel.LigandConcentration.PrettyValueAndUnit);
                runColumnDict[currentRun].Item2.Add("Bleaching Rate");
            }
            // When two measurements share an index, the first one added wins and later rates are
            // dropped.
            if (!runDataDict[currentRun].ContainsKey(mstModel.CapillaryPositionIndex))
                runDataDict[currentRun].Add(mstModel.CapillaryPositionIndex, mstModel.BleachingRate);
        }

        /// <summary>
        /// Exports the chart image through the shared dialog helper, using the same empty-data
        /// check as the raw export.
        /// </summary>
        private void ExportChart()
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
                return;
            }
            // The action is built now but run by the helper with the file it chooses.
            var expAction = GetExportChartAction(false);
            RawDataInspectionExportHelper.ExportWithDialog(_projectManager, Context, "BleachingRateChart", expAction);
        }

        /// <summary>
        /// Copies the chart straight to the clipboard without a file dialog.
        /// </summary>
        private void ExportChartToClipboard()
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
                return;
            }
            OxyExport.ClipboardGraphWithoutDialog(GetExportChartAction(true));
        }

        /// <summary>
        /// When an out-of-context run is set, it takes precedence; otherwise the chart is drawn
        /// from the in-context map. The choice is made when the action is created.
        /// </summary>
        private Action<FileInfo> GetExportChartAction(bool toClipboard)
        {
            return _outOfContextRunModel != null
                ? new Action<FileInfo>((fileInfo) => OxyExport.ExportRawDataBleachingRateChart(fileInfo,_outOfContextRunModel.MSTModels, Context, toClipboard))
                : new Action<FileInfo>((fileInfo) => OxyExport.ExportProjectBleachingRateChart(fileInfo, _mstModelToViewModel, Context, toClipboard));
        }
    }
}
