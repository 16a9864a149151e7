/*
 * Turns MST measurement models into chart series for raw-data inspection and exports the traces as
 * Excel, CSV, chart images or clipboard graphics. New models arrive through OnNewMSTModels, which
 * loads raw and normalized traces asynchronously and uses a ticket manager to drop models that
 * were removed while loading. OnRemovedMSTModels disposes the matching series. When the selection
 * is out of context, FillOutOfContextMSTChartsFromRun fills the same collection from a run
 * instead. The exports choose between the out-of-context run and the visible in-context models,
 * sort them by start time and lay each trace out as its own block of columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.Charts;
using AffinityAnalysis.ViewModel.Export;
using Exporting;
using Microsoft.Win32;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.IO;
using BrinoZo.PropertyWrapper;
using LanbeLix;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using ApplicationFramework.Models;


namespace AffinityAnalysis.ViewModel.RawInspection
{
    // ReSharper disable once InconsistentNaming
    public class MSTTraceInspectionViewModel : BaseMstCentricRawDataInspectionTabViewModel
    {
        /// <summary>
        /// Tracks which models still await processing and which are done, so async loads can detect
        /// removal after their awaits.
        /// </summary>
        private readonly ProjectItemTicketManager<MSTModel> _mstModelsTickets = new ProjectItemTicketManager<MSTModel>();
        /// <summary>
        /// Maps each in-context model to its series view model, so removal can dispose it and
        /// exports can read visibility and walk the models.
        /// </summary>
        private readonly Dictionary<MSTModel, DoseResponseMSTTraceViewModel> _mstModelToViewModel = new Dictionary<MSTModel, DoseResponseMSTTraceViewModel>();
        /// <summary>
        /// Gives each trace view model a read-only view of UseNormalizedTraces, so one toggle here
        /// switches every series between its raw and normalized data.
        /// </summary>
        private readonly IReadOnlyPropertyWrapper<bool> _useNormalizedPropertyWrapper;
        private readonly ProjectManager _projectManager;

        public DelegateCommand SwitchMSTTracesNormalization { get; private set; }

        public DelegateCommand<bool> ExportTraceRawDataCommand { get; private set; }

        public DelegateCommand<bool> ExportTraceChartOxyCommand { get; private set; }

        public DelegateCommand<bool> ExportChartToClipboardCommand { get; private set; }

        private readonly IIOService _ioService = GlobalFactory.Instance.Resolve<IIOService>();

        public MSTTraceInspectionViewModel(ApplicationContext context, ProjectManager projectManager) : base("MST Traces", context)
        {
            _projectManager = projectManager;
            // Built before UseNormalizedTraces is first set, so every series created later gets
            // this wrapper.
            _useNormalizedPropertyWrapper = new ReadOnlyPropertyWrapper<bool>(this, () => UseNormalizedTraces);

            MSTChartSeries = new RangeObservableCollection<INTRenderableSeriesViewModel>();
            new ChartSeriesWithOutliersSorter(MSTChartSeries);
            
            // The backing field starts false, so this assignment raises the property changes and a
            // zoom-extent request during construction.
            UseNormalizedTraces = true;
            SwitchMSTTracesNormalization = new DelegateCommand(() => UseNormalizedTraces = !UseNormalizedTraces);

            ExportTraceRawDataCommand = new DelegateCommand<bool>(ExportCurrentTraceRawData);
            ExportTraceChartOxyCommand = new DelegateCommand<bool>(ExportChart);
            ExportChartToClipboardCommand = new DelegateCommand<bool>(ExportChartToClipboard);
            
        }

        public RangeObservableCollection<INTRenderableSeriesViewModel> MSTChartSeries { get; private set; }


        /// <summary>
        ///  If true, normalized traces are shown
        /// </summary>
        public bool UseNormalizedTraces
        {
            get { return _UseNormalizedTraces; }
            set
            {
                // Assigning the current value again raises no events and does not re-zoom.
                if (_UseNormalizedTraces != value)
                {
                    _UseNormalizedTraces = value;
                    RaisePropertyChanged(() => UseNormalizedTraces);
                    // YAxisTitle is derived from this flag, so its binding must be told as well.
                    RaisePropertyChanged(() => YAxisTitle);
                    // Asks the view to refit its axes to the series that are now shown.
                    OnZoomExtentRequested();
                }
            }
        }

        public string YAxisTitle
        {
            get { return UseNormalizedTraces ? "Relative Fluorescence [-]" : "Raw Fluorescence [counts]"; }
        }

        private bool _UseNormalizedTraces;

        public event EventHandler ZoomExtentRequested;

        protected void OnZoomExtentRequested()
        {
            var handler = ZoomExtentRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs async void, so callers cannot await it; each model's traces load one after another
        /// inside the loading scope.
        /// </summary>
        protected override async void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels)
        {
            using (StartLoading())
            {
                // Only models that still need processing come back as ticket/model pairs; models
                // already handled are not loaded again.
                var ticketManagerResult = _mstModelsTickets.AddItemsToProcessAndGetTicketsRemaining(newMSTModels);

                foreach (var mstModelTicket in ticketManagerResult)
                {
                    var mstModel = mstModelTicket.Value;
                    var rawTrace = await mstModel.GetRawMstTraceAsync();
                    var normalizedTrace = await mstModel.GetNormalizedMstTraceAsync();

                    var rawDataSeries = await TraceConverter.ConvertTraceToXyDataSeriesAsync(rawTrace);
                    var normalizedDataSeries = await TraceConverter.ConvertTraceToXyDataSeriesAsync(normalizedTrace);

                    // The awaits above can yield to OnRemovedMSTModels, which invalidates tickets;
                    // a ticket that is gone means its model was removed meanwhile, so no series is
                    // created for it.
                    if (!_mstModelsTickets.ContainsKey(mstModelTicket.Key))
                        continue;

                    var mstTraceViewModel = new DoseResponseMSTTraceViewModel(Context, mstModel, rawDataSeries, normalizedDataSeries, _useNormalizedPropertyWrapper, true);
                    _mstModelToViewModel[mstModel] = mstTraceViewModel;
                    MSTChartSeries.Add(mstTraceViewModel);
                }

                // Raised once after the whole batch instead of once per model.
                OnZoomExtentRequested();
            }
        }

        protected override void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels)
        {
            var viewModelsToRemove = new List<INTRenderableSeriesViewModel>();

            // Returns only models that were already turned into series; unprocessed ones are just
            // invalidated, which makes the check in OnNewMSTModels skip them later.
            foreach (var mstModel in _mstModelsTickets.InvalidateProjectItemsAndGetProcessedItems(removedMSTModels))
            {
                // The lambda below captures this local, so each filter compares against its own
                // model.
                var modelCopy = mstModel;
                viewModelsToRemove.AddRange(MSTChartSeries.OfType<AnalysisRenderableSeriesViewModel<MSTModel>>()
                    .Where(viewModel => viewModel.Model == modelCopy));

                // Disposes and forgets the trace view model; the series themselves are taken out
                // of the collection in one batch afterwards.
                UnregisterMSTVM(mstModel);
            }

            MSTChartSeries.Remove(viewModelsToRemove);
        }

        /// <summary>
        /// Returns the live collection, not a copy.
        /// </summary>
        protected override RangeObservableCollection<INTRenderableSeriesViewModel> GetChartSeriesViewModels()
        {
            return MSTChartSeries;
        }

        /// <summary>
        /// Loads every model of the run in order; each curve is recorded both in the out-of-context
        /// list and in the chart series.
        /// </summary>
        protected override async void FillOutOfContextMSTChartsFromRun(RunModel newRunModel)
        {
            using (StartLoading())
            {
                foreach (var mstModel in newRunModel.MSTModels)
                {
                    var rawTrace = await mstModel.GetRawMstTraceAsync();
                    var normalizedTrace = await mstModel.GetNormalizedMstTraceAsync();

                    var rawDataSeries = await TraceConverter.ConvertTraceToXyDataSeriesAsync(rawTrace);
                    var normalizedDataSeries = await TraceConverter.ConvertTraceToXyDataSeriesAsync(normalizedTrace);

                    // If the selection came back into context during the awaits, loading stops;
                    // curves already added stay, and no zoom-extent request is raised.
                    if (Context.IsSelectionInContext)
                        return;

                    var traceViewModel = new OutOfContextMSTCurveViewModel(rawDataSeries, normalizedDataSeries, _useNormalizedPropertyWrapper, mstModel);
                    _outOfContextSelectionCharts.Add(traceViewModel);
                    MSTChartSeries.Add(traceViewModel);
                }

                OnZoomExtentRequested();
            }
        }

        /// <summary>
        /// Does nothing for a model that has no registered view model.
        /// </summary>
        private void UnregisterMSTVM(MSTModel mstModel)
        {
            DoseResponseMSTTraceViewModel traceViewModel;
            if (_mstModelToViewModel.TryGetValue(mstModel, out traceViewModel))
            {
                traceViewModel.Dispose();
                _mstModelToViewModel.Remove(mstModel);
            }
        }

        /// <summary>
        /// Shows the save dialog, then dispatches on the chosen file's extension to the Excel or
        /// CSV writer.
        /// </summary>
        private void ExportCurrentTraceRawData(bool isNormalized)
        {
            // Nothing in context and no out-of-context curves means there is nothing to write.
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                MessageBox.Show("No data in context was found. No export will be created");
                return;
            }

            var defaultFileName = RawDataInspectionExportHelper.GetDefaultNameForRawDataExportFile(Context, _projectManager.CurrentProject, "MSTTracesRawData");
            var filename = GlobalFactory.Instance.Resolve<IIOService>().SaveFileDialog(defaultFileName, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");
            // An empty result means the dialog was cancelled.
            if (string.IsNullOrEmpty(filename))
                return;

            var file = new FileInfo(filename);
            if (file.IsLocked())
            {
                MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            // Deleting first means ExcelPackage starts from an empty workbook, so adding the
            // "RawData" and "Graph" sheets cannot clash with sheets already in the file.
            if (file.Exists) file.Delete();

            bool sucessfull;
            // The comparison is exact, so an extension such as ".XLSX" falls to the default
            // branch.
            switch (file.Extension)
            {
                case ".xlsx":
                    sucessfull = ExportCurrentTraceRawDataExcel(file, isNormalized);
                    break;
                case ".csv":
                    sucessfull = ExportCurrentTraceRawDataCsv(file, isNormalized);
                    break;
                default:
                    MessageBox.Show("Don't know how to export to " + file.Extension);
                    return;
            }

            if (sucessfull)
            {
                if (MessageBox.Show("The export was successful. Do you want to open the file?", "Success",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(filename);
                }
            }
            else
            {
                MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// Writes a header block, then one column block per trace on the "RawData" sheet, and a
        /// scatter chart on the "Graph" sheet that references those cells.
        /// </summary>
        private bool ExportCurrentTraceRawDataExcel(FileInfo newFile, bool isNormalized)
        {
            using (var package = new ExcelPackage(newFile))
            {
                var worksheet = package.Workbook.Worksheets.Add("RawData");
                var graphworksheet = package.Workbook.Worksheets.Add("Graph");

                int colCount = 1;
                int rowCount = 1;

                // Both header helpers move rowCount and colCount forward, so the trace blocks
                // start where they stop.
                worksheet.AddPririvikHeaderToWorksheet(ref rowCount, ref colCount);
                worksheet.AddExportHeaderToWorksheet(ref rowCount, ref colCount, "MST Traces (Raw Data Inspection)", Context);

                var traceChart = graphworksheet.Drawings.AddChart("MST-Trace Charts", eChartType.XYScatterLinesNoMarkers);
                traceChart.SetSize(800, 600);
                traceChart.Title.Text = "MST-Trace Chart";
                traceChart.XAxis.Title.Text = "MST experiment time [s]";
                traceChart.YAxis.Title.Text = isNormalized ? "Relative Fluorescence [-]" : "Raw Fluorescence [counts]";
                traceChart.YAxis.CrossesAt = 0;

                // Guard against not being able to determine the min/max
                double maxYValue = double.NaN;
                double minYValue = double.NaN;
                double minXValue = double.NaN;

                // An out-of-context run takes precedence and exports all of its models; otherwise
                // only in-context models whose series is visible are exported.
                IEnumerable<MSTModel> mstModels =
                    _outOfContextRunModel != null
                    ? _outOfContextRunModel.MSTModels
                    : _mstModelToViewModel
                        .Where(kvp => kvp.Value.IsVisible)
                        .Select(kvp => kvp.Key);

                foreach (var mstModel in mstModels.OrderBy(model => model.UtcStarted))
                {
                    // rowCount goes by value, so every trace block starts on the same row;
                    // colCount goes by reference and moves right after each trace.
                    AddCurrentTraceRawDataToExcel(isNormalized, 
                                                  worksheet, 
                                                  rowCount, 
                                                  ref colCount, 
                                                  ref maxYValue,
                                                  ref minYValue,
                                                  ref minXValue,
                                                  ref traceChart, 
                                                  mstModel,
                                                  Context);
                }

                // min and max value of chart
                traceChart.YAxis.MaxValue = maxYValue * 1.2;
                traceChart.YAxis.MinValue = minYValue / 1.2;
                traceChart.YAxis.CrossesAt = -10000000;
                
                traceChart.YAxis.Format = "#.##0,00";
                // Placing the X axis at the Y minimum draws it along the bottom of the plotted
                // range.
                traceChart.XAxis.CrossesAt = traceChart.YAxis.MinValue;
                traceChart.Legend.Remove();

                worksheet.Cells.AutoFitColumns(10);
                                
                package.Save();
            }
            // Returns true whenever no exception is thrown; exceptions are not caught here.
            return true;
        }

        /// <summary>
        /// Writes one trace as a block of two columns (time and fluorescence), widens the shared Y
        /// range and adds a chart series that points at the written cells.
        /// </summary>
        private static void AddCurrentTraceRawDataToExcel(bool isNormalized,
                                                          ExcelWorksheet worksheet,
                                                          int rowCount,
                                                          ref int colCount,
                                                          ref double maxYValue,
                                                          ref double minYValue,
                                                          ref double minXValue,
                                                          ref ExcelChart traceChart,
                                                          MSTModel mstModel,
                                                          ApplicationContext context)
        {
            string temp;
            
            // These helpers advance the local rowCount only; the caller's row is not changed.
            worksheet.AddSampleInfoHeaderToWorksheet(ref rowCount, ref colCount, mstModel, context);
            worksheet.AddMeasurementSettingsHeaderToWorksheet(ref rowCount, ref colCount, mstModel);

            
            // Any state other than the two outlier states counts as included.
            switch (mstModel.ItemIncludanceInAnalysisState)
            {
                case ItemIncludanceInAnalysisState.Outlier:
                    temp = "Outlier";
                    break;
                case ItemIncludanceInAnalysisState.InvisibleOutlier:
                    temp = "Discarded/Hidden";
                    break;
                default:
                    temp = "Included";
                    break;
            }           
            EPPlusAffinityHelper.AddTitleWithStyleToWorksheet(temp, worksheet, ref rowCount, ref colCount, 2);

            worksheet.Cells[rowCount, colCount].Value = "Time [s]";
            worksheet.Cells[rowCount, colCount + 1].Value = isNormalized ? "Normalized Fluorescence [-]" : "Raw Fluorescence [counts]";

            using (var range = worksheet.Cells[rowCount, colCount, rowCount, colCount + 1])
            {
                range.Style.Font.Bold = true;
                range.Style.Border.Bottom.Style = ExcelBorderStyle.Thick;
                range.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
            }

            // Remembers the column-heading row; the data starts on the next row.
            int lineCount = rowCount;
            rowCount++;

            // Reads the trace synchronously here, unlike the async loads used for the chart.
            if (isNormalized)
            {
                foreach (var point in mstModel.GetNormalizedMstTrace())
                {
                    worksheet.Cells[rowCount, colCount].Value = point.T;
                    worksheet.Cells[rowCount, colCount + 1].Value = point.F;
                    rowCount++;

                    // NaN compares false with everything, so the first point must be assigned
                    // directly before plain comparisons can work.
                    if (Double.IsNaN(maxYValue))
                    {
                        maxYValue = point.F;
                    }
                    else
                    {
                        if(maxYValue < point.F)
                        {
                            maxYValue = point.F;
                        }
                    }

                    if (Double.IsNaN(minYValue))
                    {
                        minYValue = point.F;
                    }
                    else
                    {
                        if (minYValue > point.F)
                        {
                            minYValue = point.F;
                        }
                    }

                    if (Double.IsNaN(minXValue))
                    {
                        minXValue = point.T;
                    }
                    else
                    {
                        if (minXValue > point.T)
                        {
                            minXValue = point.T;
                        }
                    }
                }
            }
            else
            {
                foreach (var point in mstModel.GetRawMstTrace())
                {
                    worksheet.Cells[rowCount, colCount].Value = point.T;
                    worksheet.Cells[rowCount, colCount + 1].Value = point.F;
                    rowCount++;

                    if (Double.IsNaN(maxYValue))
                    {
                        maxYValue = point.F;
                    }
                    else
                    {
                        if (maxYValue < point.F)
                        {
                            maxYValue = point.F;
                        }
                    }

                    if (Double.IsNaN(minYValue))
                    {
                        minYValue = point.F;
                    }
                    else
                    {
                        if (minYValue > point.F)
                        {
                            minYValue = point.F;
                        }
                    }

                    if (Double.IsNaN(minXValue))
                    {
                        minXValue = point.T;
                    }
                    else
                    {
                        if (minXValue > point.T)
                        {
                            minXValue = point.T;
                        }
                    }
                }
            }

            // Styles everything from the column headings down to the last data row of this block.
            worksheet.SetSolidBackgroundWithBorderAndAlign(lineCount, rowCount - 1, colCount, colCount + 1, EPPlusAffinityHelper.BodyBackgroundColor);

            // Traces without a parent merge set use the default series color.
            var parentMergeSet = context.Hierarchy.GetParentMergeSet(mstModel);
            var mergeSetColor = (parentMergeSet == null)
                ? RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor
                : parentMergeSet.Color;

            // Values come from the fluorescence column and X values from the time column, both
            // without the heading row; e.g. headings on row 20 and 100 points give rows 21 to 120.
            traceChart.Series.Add(String.Format("RawData!{0}", ExcelCellBase.GetAddress(lineCount + 1, colCount + 1, rowCount - 1, colCount + 1)),
                                  String.Format("RawData!{0}", ExcelCellBase.GetAddress(lineCount + 1, colCount, rowCount - 1, colCount)));

            // The color's string form loses its first three characters before it is set as the
            // line color.
            traceChart.Series[traceChart.Series.Count - 1].LineColor = 
                mergeSetColor.ToString().Remove(0,3);

            // Moves two data columns plus one empty spacer column, so the next trace starts after
            // a gap.
            colCount = colCount + 3;
        }

        /// <summary>
        /// Builds a two-column header (labels and values), appends three columns per trace and
        /// writes the whole grid to the file at once.
        /// </summary>
        private bool ExportCurrentTraceRawDataCsv(FileInfo newFile, bool isNormalized)
        {
            var csvExporter = new CsvExporter();

            // Counts as out of context only when out-of-context curves exist and a run model is
            // set; the Excel export checks the run model alone.
            var outOfContext = _outOfContextSelectionCharts.Count > 0 & _outOfContextRunModel != null;

            var headerEntries = new List<string>();
            var valuesForEntries = new List<string>();

            headerEntries.Add("Raw Inspection - MSTTrace Export");
            valuesForEntries.Add("");

            headerEntries.Add("ExportedOn:");
            // The "R" format writes the UTC time in RFC 1123 form.
            valuesForEntries.Add(DateTime.UtcNow.ToString("R"));

            headerEntries.Add("ProjectName:");
            // Project fields stay empty out of context, where no current project is read.
            valuesForEntries.Add(outOfContext ? "" : Context.ProjectManager.CurrentProject.Name);
            headerEntries.Add("Project-File Path:");
            valuesForEntries.Add(outOfContext ? "" : Context.ProjectManager.CurrentProject.Path);

            headerEntries.Add("AnalysisSet:");
            valuesForEntries.Add(outOfContext ? "" : Context.CurrentAnalysis.Caption);

            headerEntries.Add("");
            valuesForEntries.Add("");

            csvExporter.AddHeaderColumn(headerEntries);
            csvExporter.AddHeaderColumn(valuesForEntries);

            // Both branches sort by start time, so traces appear in measurement order.
            if (outOfContext)
            {
                foreach (var mstModel in _outOfContextRunModel.MSTModels.OrderBy(mstModel => mstModel.UtcStarted))
                {
                    AddMstToCsvExport(mstModel, csvExporter, isNormalized, Context);
                }
            }
            else
            {
                foreach (var mstModel in _mstModelToViewModel
                        .Where(kvp => kvp.Value.IsVisible)
                        .Select(kvp => kvp.Key)
                        .OrderBy(mstModel => mstModel.UtcStarted))
                {
                    AddMstToCsvExport(mstModel, csvExporter, isNormalized, Context);
                }
            }

            // Returns true whenever writing does not throw.
            CsvExporter.ExportToCsv(newFile.FullName, csvExporter.GetDataArrayFromColumns());
            return true;
        }

        /// <summary>
        /// Adds three columns per trace: labels followed by time values, metadata values followed
        /// by fluorescence values, and an empty spacer column.
        /// </summary>
        private static void AddMstToCsvExport(MSTModel mstModel, CsvExporter csvExporter, bool isNormalized, ApplicationContext context)
        {
            var mergeset = context.Hierarchy.GetParentMergeSet(mstModel);
            var run = context.Hierarchy.GetParentRun(mstModel);
            // Must keep as many entries as valuesForEntries below (eleven), so "Time [s]" and the
            // fluorescence heading land on the same row.
            var headerEntries = new List<string>
            {
                "Merge-Set Name:",
                "Run:",
                "Raw-Data Origin:",
                "Mst-Power:",
                "Excitation-Power:",
                "Date of Measurement:",
                "Capillary Position:",
                "Target:",
                "TargetConcentration:",
                "Ligand:",
                "LigandConcentration:"
            };

            var valuesForEntries = new List<string>
            {
                (mergeset == null) ? "" : mergeset.Caption,
                (run == null) ? "" : run.Caption,
                (run == null) ? "" : run.RawDataOrigin,
                MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F"),
                mstModel.ExcitationPower.ToString(CultureInfo.InvariantCulture),
                mstModel.UtcStarted.ToString("R"),
                mstModel.CapillaryPositionIndex.ToString(CultureInfo.InvariantCulture),
                mstModel.TargetCaption,
                mstModel.TargetConcentration.BaseValue.ToString(CultureInfo.InvariantCulture),
                mstModel.LigandCaption,
                mstModel.LigandConcentration.BaseValue.ToString(CultureInfo.InvariantCulture)
            };

            // The same list, not a copy: the fluorescence heading and values are appended to the
            // metadata values.
            var rawCsvColumn = valuesForEntries;
            var emptyCsvColumn = new List<string>();

            headerEntries.Add("Time [s]");

            if (isNormalized)
            {
                rawCsvColumn.Add("Normalized Fluorescence [-]");

                ListOfTfSingles normalizedTrace = mstModel.GetNormalizedMstTrace();

                // Time values go into the label column, so each row pairs a time with the
                // fluorescence value at the same index.
                headerEntries.AddRange(normalizedTrace.TValues.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                rawCsvColumn.AddRange(normalizedTrace.FValues.Select(x => x.ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                rawCsvColumn.Add("Raw Fluorescence [counts]");

                ListOfTfSingles rawTrace = mstModel.GetRawMstTrace();

                headerEntries.AddRange(rawTrace.TValues.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                rawCsvColumn.AddRange(rawTrace.FValues.Select(x => x.ToString(CultureInfo.InvariantCulture)));
            }

            csvExporter.AddColumn(headerEntries);
            csvExporter.AddColumn(rawCsvColumn);
            csvExporter.AddColumn(emptyCsvColumn); 
        }


        /// <summary>
        /// Always uses the in-context model map and ignores any out-of-context run.
        /// </summary>
        public string ExportProjectTraceChartToTempOxyFile(FileInfo fileInfo, bool isNormalized)
        {
            return OxyExport.ExportProjectMSTTracesChart(fileInfo, _mstModelToViewModel, Context, isNormalized, true, false);
        }

        /// <summary>
        /// Checks for data first, then lets the export helper show its dialog and run the chart
        /// action on the chosen file.
        /// </summary>
        private void ExportChart(bool isNormalized)
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
                return;
            }

            var exportChartAction = GetExportChartAction(isNormalized, false);

            RawDataInspectionExportHelper.ExportWithDialog(_projectManager, Context, "MSTTraceChart", exportChartAction);
        }

        private void ExportChartToClipboard(bool isNormalized)
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
                return;
            }

            // Builds the same chart action with the clipboard flag set and runs it without a
            // dialog.
            OxyExport.ClipboardGraphWithoutDialog(GetExportChartAction(isNormalized, true));
        }

        /// <summary>
        /// An out-of-context run takes precedence over the in-context models.
        /// </summary>
        private Action<FileInfo> GetExportChartAction(bool isNormalized, bool toClipboard)
        {
            if (_outOfContextRunModel != null)
            {
                // The lambda reads _outOfContextRunModel when it runs, not when it is created, so
                // it sees the field's value at that time.
                return fileInfo => OxyExport.ExportMSTTracesChart(fileInfo, _outOfContextRunModel.MSTModels, Context, isNormalized, false, toClipboard);
            }

            return fileInfo => OxyExport.ExportProjectMSTTracesChart(fileInfo, _mstModelToViewModel, Context, isNormalized, false, toClipboard);
        }
    }
}
