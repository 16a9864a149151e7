/*
 * Builds the chart series and exports for the capillary-scan tab of raw data inspection, plus an
 * integer-only tick provider for the x axis. When MST models are added, each one's capillary-scan
 * trace is loaded asynchronously, wrapped in a trace view model and put into one observable chart
 * collection; removal disposes those view models and drops them from the chart. A second path
 * fills the chart from a run that lies outside the current selection context. The same in-context
 * map or out-of-context run then feeds the Excel, CSV, image and clipboard exports, so what gets
 * exported follows whichever of the two was loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.Charts;
using AffinityAnalysis.ViewModel.Export;
using Exporting;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using BrinoZo;
using Math = System.Math;
using BrinoZo.IO;
using BrinoZo.PropertyWrapper;
using LanbeLix;
using LanbeLix;
using LanbeLix.SciChart;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using OxyExport = AffinityAnalysis.ViewModel.Export.OxyExport;

namespace AffinityAnalysis.ViewModel.RawInspection {
  /// <summary>
  /// Places one major tick on every whole number inside both the visible range and the axis maximum
  /// range, and no minor ticks. Example: visible 0.3 to 5.7 with maximum 1 to 10 gives ticks 1, 2,
  /// 3, 4 and 5.
  /// </summary>
  internal class BleachRateXAxisTickProvider : NumericTickProvider {
    public override IList<double> GetMajorTicks(IAxisParams axis) {
      var axisRange = axis.VisibleRange as DoubleRange;
      var maxAxisRange = axis.GetMaximumRange() as DoubleRange;

      // Without two defined double ranges there is nothing to intersect, so the default numeric
      // ticks are used instead.
      if (axisRange == null || !axisRange.IsDefined || maxAxisRange == null || !maxAxisRange.IsDefined) {
        return base.GetMajorTicks(axis);
      }

      // Rounding the lower bound up and the upper bound down keeps every tick inside the range; if
      // the intersection holds no integer, minInt exceeds maxInt and the list comes back empty.
      var minInt = Convert.ToInt32(Math.Ceiling(Math.Max(axisRange.Min, maxAxisRange.Min)));
      var maxInt = Convert.ToInt32(Math.Floor(Math.Min(axisRange.Max, maxAxisRange.Max)));

      var result = new List<double>();

      for (int i = minInt; i <= maxInt; i++) {
        result.Add(i);
      }

      return result.ToArray();
    }

    public override IList<double> GetMinorTicks(IAxisParams axis) {
      return new double[0];
    }
  }
  public class CapScanInspectionViewModel : BaseMstCentricRawDataInspectionTabViewModel {
    /// <summary>
    /// Tracks which added models are still wanted, so results that arrive after an await can be
    /// discarded when the model was removed in the meantime.
    /// </summary>
    private readonly ProjectItemTicketManager<MSTModel> _mstModelsTickets = new ProjectItemTicketManager<MSTModel>();
    /// <summary>
    /// One trace view model per in-context MST model; it is the source for the export commands and
    /// the owner of those view models until they are disposed.
    /// </summary>
    private readonly Dictionary<MSTModel, DoseResponseMSTTraceViewModel> _mstModelToViewModel = new Dictionary<MSTModel, DoseResponseMSTTraceViewModel>();
    private readonly IIOService _ioService = GlobalFactory.Instance.Resolve<IIOService>();
    private readonly NumericTickProvider _xAxisTickProvider = new CapScanXAxisTickProvider();
    private readonly ProjectManager _projectManager;

    public DelegateCommand ExportCapScanRawDataCommand { get; private set; }
    public DelegateCommand ExportChartToClipboardCommand { get; private set; }
    public DelegateCommand ExportCapScanChartOxyCommand { get; private set; }

    public CapScanInspectionViewModel(ApplicationContext context, ProjectManager projectManager) : base("Capillary Scan", context) {
      _projectManager = projectManager;
      CapScanChartSeries = new RangeObservableCollection<INTRenderableSeriesViewModel>();
      // The sorter is created only for its effect on the series collection; no reference to it is
      // kept here.
      new ChartSeriesWithOutliersSorter(CapScanChartSeries);

      ExportCapScanRawDataCommand = new DelegateCommand(ExportCurrentCapScanRawData);
      ExportCapScanChartOxyCommand = new DelegateCommand(ExportChart);
      ExportChartToClipboardCommand = new DelegateCommand(ExportChartToClipboard);
    }

    public RangeObservableCollection<INTRenderableSeriesViewModel> CapScanChartSeries { get; private set; }

    public NumericTickProvider XAxisTickProvider {
      get {
        return _xAxisTickProvider;
      }
    }

    public event EventHandler ZoomExtentRequested;

    protected void OnZoomExtentRequested() {
      // Copying the handler to a local first means an unsubscribe between the null check and the
      // call cannot cause a null invocation.
      var handler = ZoomExtentRequested;
      if (handler != null) {
        handler(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Runs as async void: models are processed one at a time, and the loading indicator stays on
    /// until the last trace has been awaited.
    /// </summary>
    protected override async void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels) {
      using (StartLoading()) {
        foreach (var mstModelTicket in _mstModelsTickets.AddItemsToProcessAndGetTicketsRemaining(newMSTModels)) {
          var mstModel = mstModelTicket.Value;
          if (mstModel.CapScan != null) {
            var traceData = await mstModel.CapScan.GetCapScanTraceOverCapillaryPositionIndexAsync();

            // Re-checking the ticket after the await drops traces of models removed while loading;
            // empty traces are also skipped.
            if (traceData != null && _mstModelsTickets.ContainsKey(mstModelTicket.Key) && traceData.Count >= 1) {
              var capScan = TraceConverter.ConvertTraceToXyDataSeries(traceData, TraceConverter.Axis.X);
              var mstTraceModel = new DoseResponseMSTTraceViewModel(Context, mstModel, capScan, RenderableSeriesType.FastLine, true);
              // The map entry is written before the series is shown so the exports and later
              // removal can find the view model.
              _mstModelToViewModel[mstModel] = mstTraceModel;
              CapScanChartSeries.Add(mstTraceModel);
            }
          }
        }
      }
    }

    protected override void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels) {
      var viewModelsToBeRemoved = new List<INTRenderableSeriesViewModel>();

      // Only models whose tickets were already processed can have series, so only those are
      // searched in the chart and unregistered.
      foreach (var mstModel in _mstModelsTickets.InvalidateProjectItemsAndGetProcessedItems(removedMSTModels)) {
        var modelCopy = mstModel;
        viewModelsToBeRemoved.AddRange(CapScanChartSeries.OfType<AnalysisRenderableSeriesViewModel<MSTModel>>()
                    .Where(viewModel => viewModel.Model == modelCopy));
        UnregisterMSTViewModel(mstModel);
      }

      // Removal happens as one batch after the loop rather than once per model.
      CapScanChartSeries.Remove(viewModelsToBeRemoved);
    }

    protected override RangeObservableCollection<INTRenderableSeriesViewModel> GetChartSeriesViewModels() {
      return CapScanChartSeries;
    }

    protected override async void FillOutOfContextMSTChartsFromRun(RunModel newRunModel) {
      using (StartLoading()) {
        foreach (var mstModel in newRunModel.MSTModels) {
          if (mstModel.CapScan != null) {
            var traceData = await mstModel.CapScan.GetCapScanTraceOverCapillaryPositionIndexAsync();

            // Models whose trace could not be loaded are skipped without stopping the rest of the
            // run.
            if (traceData == null) {
              continue;
            }

            // during await, selection might change. Thus, we need to restart loading everything
            if (Context.IsSelectionInContext) {
              return;
            }

            // Empty traces are skipped. Each series is recorded both in the out-of-context list
            // and in the chart collection.
            if (traceData != null && traceData.Count > 0) {
              var capScan = TraceConverter.ConvertTraceToXyDataSeries(traceData, TraceConverter.Axis.X);
              var mstTraceModel = new OutOfContextMSTCurveViewModel(capScan, mstModel);
              _outOfContextSelectionCharts.Add(mstTraceModel);
              CapScanChartSeries.Add(mstTraceModel);
            }
          }
        }
      }
    }

    /// <summary>
    /// Disposes and forgets the view model of one model; a model without an entry is ignored.
    /// </summary>
    private void UnregisterMSTViewModel(MSTModel mstModel) {
      DoseResponseMSTTraceViewModel mstViewModel;
      if (_mstModelToViewModel.TryGetValue(mstModel, out mstViewModel)) {
        mstViewModel.Dispose();
        _mstModelToViewModel.Remove(mstModel);
      }
    }

    public string ExportProjectChartToTempFile(FileInfo fileInfo) {
      // Uses only the in-context map, even when an out-of-context run is loaded, and always
      // renders to a file rather than the clipboard.
      return OxyExport.ExportProjectCapillaryShapesChart(OxyExport.CapillaryExportType.CapillaryScan, fileInfo, _mstModelToViewModel, Context, false);
    }

    /// <summary>
    /// Asks for a target file, refuses a file another program holds open, deletes an existing file
    /// and then picks the writer by extension. Only ".xlsx" and ".csv" as written are accepted;
    /// anything else shows a message and stops.
    /// </summary>
    private void ExportCurrentCapScanRawData() {
      if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0) {
        System.Windows.MessageBox.Show("No data in context was found. No export will be created");
        return;
      }

      var filePath = RawDataInspectionExportHelper.GetDefaultNameForRawDataExportFile(Context, _projectManager.CurrentProject, "CapillaryScanRawData");

      string newFileName = GlobalFactory.Instance.Resolve<IIOService>()
        .SaveFileDialog(filePath, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");

      if (string.IsNullOrEmpty(newFileName)) {
        return;
      }

      var newFile = new FileInfo(newFileName);

      if (newFile.IsLocked()) {
        System.Windows.MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
        return;
      }

      // Deleting first makes the Excel package start from an empty workbook instead of opening the
      // old file's sheets.
      if (newFile.Exists) {
        newFile.Delete();
      }

      bool success;
      switch (newFile.Extension) {
        case ".xlsx":
          success = ExportCurrentCapScanRawDataExcel(newFile);
          break;
        case ".csv":
          success = ExportCurrentCapScanRawDataCsv(newFile);
          break;
        default:
          System.Windows.MessageBox.Show("Don't know how to export to " + newFile.Extension);
          return;
      }

      if (success) {
        if (System.Windows.MessageBox.Show("The export was successful. Do you want to open the file?",
          "Success", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes) {
          System.Diagnostics.Process.Start(newFileName);
        }
      } else {
        System.Windows.MessageBox.Show("The export failed!");
      }
    }

    /// <summary>
    /// Writes a RawData sheet holding one two-column table per model and a Graph sheet with a
    /// scatter chart whose series point back into those tables.
    /// </summary>
    private bool ExportCurrentCapScanRawDataExcel(FileInfo newFile) {
      using (var pck = new ExcelPackage(newFile)) {
        ExcelWorksheet rawDataSheet = pck.Workbook.Worksheets.Add("RawData");
        ExcelWorksheet graphSheet = pck.Workbook.Worksheets.Add("Graph");
        int colCount = 1;
        int rowCount = 1;

        EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(rawDataSheet, ref rowCount, ref colCount);
        EPPlusAffinityHelper.AddExportHeaderToWorksheet(rawDataSheet, ref rowCount, ref colCount, "Capillary Scan (Raw Data Inspection)", Context);

        // Chart
        ExcelChart chart = graphSheet.Drawings.AddChart("Capillary Scan Chart", eChartType.XYScatterLinesNoMarkers);
        chart.SetSize(800, 600);
        chart.Title.Text = "Capillary Scan Chart";
        chart.XAxis.Title.Text = "Capillary Position [-]";
        chart.YAxis.Title.Text = "Raw Fluorescence [counts]";
        chart.YAxis.CrossesAt = 0.0;

        double maxYValue = double.NaN;
        double minYValue = double.NaN;
        double minXValue = double.NaN;

        // When an out-of-context run is loaded, all of its models are exported; otherwise only
        // in-context models whose series is currently visible. Either way they are ordered by
        // start time.
        IEnumerable<MSTModel> mstModels = _outOfContextRunModel == null
          ? _mstModelToViewModel.Where(kvp => kvp.Value.IsVisible).Select(kvp => kvp.Key)
          : _outOfContextRunModel.MSTModels;

        foreach (var mstModel in mstModels.OrderBy(mst => mst.UtcStarted)) {
          AddCurrentCapScanRawDataToExcelExport(rawDataSheet, rowCount, ref colCount, ref maxYValue, ref minYValue,
            ref minXValue, ref chart, mstModel, Context);
        }

        // Pads the y range around the collected extremes. Example: max 5000 and min 1000 give axis
        // limits 6000 and about 833.3.
        chart.YAxis.MaxValue = maxYValue * 1.2;
        chart.YAxis.MinValue = minYValue / 1.2;
        chart.YAxis.CrossesAt = -10000000;
        chart.YAxis.Format = "#.##0";
        // The x axis is placed at the padded y minimum so it sits at the bottom of the plot.
        chart.XAxis.CrossesAt = chart.YAxis.MinValue;

        chart.Legend.Remove();

        rawDataSheet.Cells.AutoFitColumns(10);

        pck.Save();
      }

      return true;
    }

    /// <summary>
    /// rowCount is taken by value, so each model's block starts on the same row below the shared
    /// headers, while colCount is passed by reference so the caller's column advances.
    /// </summary>
    private static void AddCurrentCapScanRawDataToExcelExport(ExcelWorksheet worksheet, int rowCount, ref int colCount,
      ref double maxYValue, ref double minYValue, ref double minXValue,
      ref ExcelChart traceChart, MSTModel mstModel, ApplicationContext context) {
      if (mstModel.CapScan == null) {
        return;
      }

      // Sample Info
      EPPlusAffinityHelper.AddSampleInfoHeaderToWorksheet(worksheet, ref rowCount, ref colCount,
        mstModel, context);

      // Measurement Settings
      EPPlusAffinityHelper.AddMeasurementSettingsHeaderToWorksheet(worksheet, ref rowCount, ref colCount,
        mstModel);

      // Measurement Common Settings
      var caption = "Included";
      // The caption written above the table reflects whether the model is included, an outlier, or
      // a hidden outlier.
      if (mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Outlier) {
        caption = "Outlier";
      }
      else if (mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.InvisibleOutlier) {
        caption = "Discarded/Hidden";
      }

      EPPlusAffinityHelper.AddTitleWithStyleToWorksheet(caption, worksheet, ref rowCount, ref colCount, 2);

      // Table Header
      var topRow = rowCount;
      worksheet.Cells[rowCount, colCount].Value = "Position [capillary-index]";
      worksheet.Cells[rowCount, colCount + 1].Value = "Raw Fluorescence [counts]";
      using (var headerCells = worksheet.Cells[rowCount, colCount, rowCount, colCount + 1]) {
        headerCells.Style.Font.Bold = true;
        headerCells.Style.Border.Bottom.Style = ExcelBorderStyle.Double;
        headerCells.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
      }

      // Data rows start directly below the header row, which is why the series ranges below begin
      // at topRow + 1.
      rowCount++;

      // Table Content
      foreach (XyzfPoint<float, float, float, float> point in mstModel.CapScan.GetCapScanTraceOverCapillaryPositionIndex()) {
        worksheet.Cells[rowCount, colCount].Value = point.X;
        worksheet.Cells[rowCount, colCount + 1].Value = point.F;
        rowCount++;

        // The min/max values start as NaN, so the first point sets them and later points only
        // widen them; this spans every exported model.
        if (double.IsNaN(maxYValue)) {
          maxYValue = point.F;
        } else if (maxYValue < point.F) {
          maxYValue = point.F;
        }

        if (double.IsNaN(minYValue)) {
          minYValue = point.F;
        } else if (minYValue > point.F) {
          minYValue = point.F;
        }

        if (double.IsNaN(minXValue)) {
          minXValue = point.X;
        } else if (minXValue > point.X) {
          minXValue = point.X;
        }
      }

      EPPlusHelper.SetSolidBackgroundWithBorderAndAlign(worksheet, topRow, rowCount - 1, colCount, colCount + 1,
        EPPlusAffinityHelper.BodyBackgroundColor);

      // CurveColor
      var parentMergeSet = context.Hierarchy.GetParentMergeSet(mstModel);
      // Models without a parent merge set get the default series colour.
      var selectedTraceColor = parentMergeSet == null
        ? AffinityAnalysis.ViewModel.Charts.RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor
        : parentMergeSet.Color;

      // TraceChart Option
      traceChart.Series.Add(string.Format("RawData!{0}",
          ExcelCellBase.GetAddress(topRow + 1, colCount + 1, rowCount - 1, colCount + 1)),
          string.Format("RawData!{0}",
              ExcelCellBase.GetAddress(topRow + 1, colCount, rowCount - 1, colCount)));
      // Drops the first three characters of the colour's string form before using it as the chart
      // line colour.
      traceChart.Series[traceChart.Series.Count - 1].LineColor = selectedTraceColor.ToString().Remove(0, 3);

      // Each model uses two columns and leaves one empty, so blocks start at columns 1, 4, 7 and
      // so on.
      colCount = colCount + 3;
    }

    /// <summary>
    /// Builds a column-oriented CSV: two header columns, then three columns per exported model.
    /// </summary>
    private bool ExportCurrentCapScanRawDataCsv(FileInfo newFile) {
      var dataExporter = new CsvExporter();

      var headOne = new List<string> { "Raw Inspection - Cap Scan Export", "" };
      var headThree = new List<string> { "Exported on: " + DateTime.UtcNow.ToUniversalTime() + "(UTC)", "" };
      dataExporter.AddHeaderColumn(headOne);
      dataExporter.AddHeaderColumn(headThree);

      // Adding visible Traces
      foreach (var entry in _mstModelToViewModel) {
        DoseResponseMSTTraceViewModel mstViewModel = entry.Value;
        MSTModel mstModel = entry.Key;
        // The run caption is found by searching every merge set of the current analysis for the
        // run that contains this model.
        RunModel currentRun =
             Context.CurrentAnalysis.MergeSets
                  .SelectMany(x => x.Runs)
                  .FirstOrDefault(y => y.MSTModels.Contains(mstModel));

        AddMstToCsvExport(mstModel, mstViewModel.IsVisible, dataExporter, currentRun);
      }

      // Adding out of context data series:

      if (_outOfContextSelectionCharts.Count > 0 && _outOfContextRunModel != null) {
        foreach (MSTModel mstModel in _outOfContextRunModel.MSTModels) {
          AddMstToCsvExport(mstModel, true, dataExporter, _outOfContextRunModel);
        }
      }

      CsvExporter.ExportToCsv(newFile.FullName, dataExporter.GetDataArrayFromColumns());
      return true;
    }

    /// <summary>
    /// Hidden series and models without a capillary scan add nothing. Otherwise one column carries
    /// captions followed by the x positions, the next carries the settings followed by the
    /// fluorescence values, and a third empty column separates it from the next model.
    /// </summary>
    private void AddMstToCsvExport(MSTModel mstModel, bool isVisible, CsvExporter csvExporter, RunModel currentRun) {
      if (!isVisible || mstModel.CapScan == null) {
        return;
      }

      var captionRow = new List<string> { currentRun.Caption, mstModel.Caption, "Mst-Power:", "Excitation-Power:", "Target:", "TargetConcentration:", "Ligand:", "Capillary Position:" };
      // The two empty strings sit under the run and model captions so that each setting lines up
      // with its label in the neighbouring column.
      var valuesRow = new List<string> { "", "", MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F")};
      valuesRow.Add(mstModel.ExcitationPower.ToString(CultureInfo.InvariantCulture));
      valuesRow.Add(mstModel.TargetCaption);
      valuesRow.Add(mstModel.TargetConcentration.ToString());
      valuesRow.Add(mstModel.LigandConcentration.PrettyValueAndUnit);
      valuesRow.Add(mstModel.CapillaryPositionIndex.ToString(CultureInfo.InvariantCulture));

      var valueColumnOne = new List<string>();
      captionRow.Add("Position [capillary-index]");
      valuesRow.Add("Raw Fluorescence [counts]");

      ListOfXyzfSingles capScanData = mstModel.CapScan.GetCapScanTraceOverCapillaryPositionIndex();
      // Numbers are written with the invariant culture so the decimal separator does not depend on
      // the user's locale.
      captionRow.AddRange(capScanData.XValues.Select(x => x.ToString(CultureInfo.InvariantCulture)));
      valuesRow.AddRange(capScanData.FValues.Select(x => x.ToString(CultureInfo.InvariantCulture)));

      csvExporter.AddColumn(captionRow);
      csvExporter.AddColumn(valuesRow);
      csvExporter.AddColumn(valueColumnOne);
    }

    /// <summary>
    /// Refuses to export when neither in-context nor out-of-context series exist, then lets the
    /// helper ask for a file and run the chosen export.
    /// </summary>
    private void ExportChart() {
      if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0) {
        _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
        return;
      }

      var action = GetExportChartAction(false);
      RawDataInspectionExportHelper.ExportWithDialog(_projectManager, Context, "CapillaryScanChart",
        action);
    }

    private void ExportChartToClipboard() {
      if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0) {
        _ioService.ShowMessageBox("No data in context was found. No export will be created", "");
        return;
      }

      var action = GetExportChartAction(true);
      OxyExport.ClipboardGraphWithoutDialog(action);
    }

    /// <summary>
    /// Chooses the out-of-context run's models when one is loaded, otherwise the in-context map.
    /// The lambdas read the fields when they are invoked, not when they are created.
    /// </summary>
    private Action<FileInfo> GetExportChartAction(bool toClipboard) {
      Action<FileInfo> action;
      if (_outOfContextRunModel != null) {
        action = fileInfo =>
          OxyExport.ExportRawDataCapillaryShapesChart(OxyExport.CapillaryExportType.CapillaryScan,
            fileInfo, _outOfContextRunModel.MSTModels, Context, toClipboard);
      } else {
        action = fileInfo =>
          OxyExport.ExportProjectCapillaryShapesChart(OxyExport.CapillaryExportType.CapillaryScan,
            fileInfo, _mstModelToViewModel, Context, toClipboard);
      }

      return action;
    }
  }

  /// <summary>
  /// Chart series for a model that is shown outside the selection context; both constructors fix
  /// the series type to a fast line.
  /// </summary>
  public class OutOfContextMSTCurveViewModel : MSTRenderableSeriesViewModel {
    public OutOfContextMSTCurveViewModel(IDataSeries dataSeries, MSTModel model) : base(dataSeries, model, RenderableSeriesType.FastLine) {
    }

    /// <summary>
    /// This overload takes a raw and a normalized data series together with a flag property that
    /// selects between them.
    /// </summary>
    public OutOfContextMSTCurveViewModel(XyDataSeries<double, double> nonNormalizedDataSeries, XyDataSeries<double, double> normalizedDataSeries, IReadOnlyPropertyWrapper<bool> useNormalizedProperty, MSTModel model) : base(nonNormalizedDataSeries, normalizedDataSeries, useNormalizedProperty, model, RenderableSeriesType.FastLine) {
    }
  }
}
