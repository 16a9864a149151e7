/*
 * Shows the initial fluorescence of each MST model plotted against its ligand concentration,
 * together with the mean of the included models and a band 20% above and below that mean.
 * Selection changes in Context are resolved to at most one run; the mean is computed for that run
 * and recomputed whenever one of its models changes its include state. The base class hooks add
 * and remove chart series, and _mstModelToViewModel is kept in step with them. The export commands
 * read that map, or the out-of-context run held by the base class, to write an xlsx or csv file or
 * an OxyExport chart.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Animation;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.Charts;
using AffinityAnalysis.ViewModel.Export;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.IO;
using LanbeLix;
using LanbeLix;
using LanbeLix.SciChart;
using PririVik.Renletia.DataModel;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using Exporting;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    public class InitialFluorescenceInspectionViewModel : BaseMstCentricRawDataInspectionTabViewModel
    {
	    /// <summary>
	    /// Used only by the export paths, to build default file names and for the chart export
	    /// dialog.
	    /// </summary>
	    private readonly ProjectManager _projectManager;
        public DelegateCommand ExportIniFluoRawDataCommand { get; private set; }
        public DelegateCommand ExportChartToClipboardCommand { get; private set; }
        public DelegateCommand ExportIniFluoChartOxyCommand { get; private set; } 
        /// <summary>
        /// Decides which models of an added batch still need a series and which removed models had
        /// already been processed, so additions and removals stay matched.
        /// </summary>
        private readonly ProjectItemTicketManager<MSTModel> _mstModelsTickets = new ProjectItemTicketManager<MSTModel>();

        /// <summary>
        /// One entry per in-context model that got a series; entries are disposed and dropped in
        /// UnregisterMSTViewModel, and the raw data, csv and chart exports read this map.
        /// </summary>
        private readonly Dictionary<MSTModel, FluorescenceDotWithPointMarkersViewModel> _mstModelToViewModel = new Dictionary<MSTModel, FluorescenceDotWithPointMarkersViewModel>();
        /// <summary>
        /// The run whose models' include-state events are subscribed; it must be detached before it
        /// is replaced, or the old run's models would keep calling the handler.
        /// </summary>
        private RunModel _currentRun;

        /// <summary>
        /// Used for message boxes in the chart exports; the raw data export resolves its own
        /// instance for the save dialog.
        /// </summary>
        private readonly IIOService _ioService = GlobalFactory.Instance.Resolve<IIOService>();


        public InitialFluorescenceInspectionViewModel(ApplicationContext context, ProjectManager projectManager)
            : base("Initial Fluorescence", context)
        {
	        _projectManager = projectManager;
	        FluorescenceChartSeries = new RangeObservableCollection<INTRenderableSeriesViewModel>();

            Context.SelectedItemChanged += ContextOnSelectedItemChanged;

            ExportIniFluoRawDataCommand = new DelegateCommand(ExportCurrentIniFluoRawData);
            ExportIniFluoChartOxyCommand = new DelegateCommand(ExportChart);
            ExportChartToClipboardCommand = new DelegateCommand(ExportChartToClipboard);
        }

        private void ContextOnSelectedItemChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => InitialFluorescenceXAxisTitle);

            // Detach first: re-selecting the same run without this would attach a second handler
            // to each model and recompute the mean twice per change.
            if (_currentRun != null)
                _currentRun.MSTModels.ForEach(m => m.ItemIncludanceInAnalysisStateChanged -= OnSelectedRunItemIncludanceInAnalysisStateChanged);

            _currentRun = GetRunFromContext();

            if (_currentRun != null)
            {
                UpdateInitialFluorescenceMean(_currentRun);
                _currentRun.MSTModels.ForEach(m => m.ItemIncludanceInAnalysisStateChanged += OnSelectedRunItemIncludanceInAnalysisStateChanged);
            }
            else
            {
                // No single run is resolvable, so the band is hidden; Mean keeps its last value.
                AnnotationVisibility = false;
            }
        }

        /// <summary>
        /// Walks the selection from the widest level to the narrowest and accepts a level only if
        /// it maps to exactly one run. A selected analysis with one merge set of two runs gives
        /// null, and it does not fall through to the narrower selections.
        /// </summary>
        private RunModel GetRunFromContext()
        {
            var analysis = Context.SelectedAnalysis;
            if (analysis != null)
            {
                if (analysis.MergeSets.Count != 1 || analysis.MergeSets[0].Runs.Count != 1)
                    return null;

                return analysis.MergeSets[0].Runs[0];
            }

            var mergeSet = Context.SelectedMergeSet;
            if (mergeSet != null)
            {
                if (mergeSet.Runs.Count != 1)
                    return null;

                return mergeSet.Runs[0];
            }

            var run = Context.SelectedRun;
            if (run != null)
            {
                return run;
            }

            var mst = Context.SelectedMST;
            // A single MST is resolved through the current analysis: the first run whose models
            // contain it, or null if none does.
            if (mst != null && Context.CurrentAnalysis != null)
            {
                return Context.CurrentAnalysis.MergeSets
                    .SelectMany(m => m.Runs)
                    .FirstOrDefault(r => r.MSTModels.Contains(mst));
            }

            return null;
        }

        /// <summary>
        /// Averages only included models with a numeric value. For example, included values 100,
        /// 120 and 140 give a mean of 120, so TopBorder is 144 and BottomBorder is 96. Outliers and
        /// excluded models do not count; with none left, Mean is NaN and the band is hidden.
        /// </summary>
        private void UpdateInitialFluorescenceMean(RunModel runModel)
        {
            var relevantMstModels = runModel.MSTModels
                .Where(m => !double.IsNaN(m.InitialFluorescence) && m.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Included).ToList();

            Mean = relevantMstModels.Any() ? relevantMstModels.Average(m => m.InitialFluorescence) : double.NaN;
            AnnotationVisibility = relevantMstModels.Any();
        }

        /// <summary>
        /// Any include-state change on a model of the current run recomputes the mean from scratch.
        /// </summary>
        private void OnSelectedRunItemIncludanceInAnalysisStateChanged(object sender, EventArgs args)
        {
            UpdateInitialFluorescenceMean(_currentRun);
        }


		public RangeObservableCollection<INTRenderableSeriesViewModel> FluorescenceChartSeries { get; private set; }

        private bool _annotationVisibility;
        /// <summary>
        /// The setter raises PropertyChanged only when the value really changes.
        /// </summary>
        public bool AnnotationVisibility
        {
            get { return _annotationVisibility; }
            private set
            {
                if (value != _annotationVisibility)
                {
                    _annotationVisibility = value;
                    RaisePropertyChanged(() => AnnotationVisibility);
                }
            }
        }

        private double _mean;
        /// <summary>
        /// The setter always raises, and also raises for TopBorder and BottomBorder because both
        /// are computed from Mean on each read.
        /// </summary>
        public double Mean
        {
            get { return _mean; }
            private set
            {
                _mean = value;
                RaisePropertyChanged(() => Mean);
                RaisePropertyChanged(() => TopBorder);
                RaisePropertyChanged(() => BottomBorder);
            }
        }


        /// <summary>
        /// 20% above the mean; a NaN mean gives NaN here and in BottomBorder.
        /// </summary>
        public double TopBorder
        {
            get { return Mean * 1.2; }
        }

        public double BottomBorder
        {
            get { return Mean * 0.8; }
        }

		public string InitialFluorescenceXAxisTitle
		{
			get
			{
			    return "Ligand Concentration";
			}
		}

		/// <summary>
		/// Runs inside a loading scope. Only the models the ticket manager still reports get a
		/// series, and models without an initial fluorescence value are skipped.
		/// </summary>
		protected override void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels)
        {
	        using (StartLoading())
	        {
		        var remainingMstModle = _mstModelsTickets.AddItemsToProcessAndGetTicketsRemaining(newMSTModels);

		        // The value of each pair is the model; the key is not used here.
		        foreach (var kvp in remainingMstModle)
		        {
			        MSTModel mstModel = kvp.Value;
			        var dataSeries = BuildFluorescenceDataSeriesFromMSTAsync(mstModel);
			        if (dataSeries == null)
				        continue;

			        var viewModel = new FluorescenceDotWithPointMarkersViewModel(Context, mstModel, dataSeries);
			        // The indexer replaces any earlier entry for the same model instead of
			        // throwing.
			        _mstModelToViewModel[mstModel] = viewModel;

                    FluorescenceChartSeries.Add(viewModel);

		        }
	        }
        }

		///counts wont be available initially
        private static XyDataSeries_YRangeWithZero BuildFluorescenceDataSeriesFromMSTAsync(MSTModel mstModel)
        {
			// Runs synchronously: a single point, or null when the model has no initial
			// fluorescence value.
			if (double.IsNaN(mstModel.InitialFluorescence))
                return null;

			var retVal = new XyDataSeries_YRangeWithZero();

            // A zero concentration has no logarithm, so it is plotted at 1e-20 to keep x strictly
            // positive on a logarithmic axis such as the one set in the Excel export.
            var ligCon = mstModel.LigandConcentration.BaseValue == 0 ? 1.0E-20 : mstModel.LigandConcentration.BaseValue;

			retVal.Append(ligCon, mstModel.InitialFluorescence);

	         return retVal;
        }


		///capScan should be available
        private static XyDataSeries_YRangeWithZero BuildFluorescenceDataSeriesFromCapScanAsync(MSTModel mstModel)
        {
			// Same single-point series, but from the capillary scan's center fluorescence; null
			// when there is no scan or the value is NaN.
			if (mstModel.CapScan == null)
		        return null;

		    var retVal = new XyDataSeries_YRangeWithZero();

			double avgFlu = mstModel.CapScan.FluorescenceAtCenter;

			if (double.IsNaN(avgFlu))
                return null;

            var ligCon = mstModel.LigandConcentration.BaseValue == 0 ? 1.0E-20 : mstModel.LigandConcentration.BaseValue;

		    DataSeriesHelper.InsertValueInSortedSeries(retVal, ligCon, avgFlu);

			return retVal;
        }


        protected override void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels)
        {
            var removedSeries = new List<INTRenderableSeriesViewModel>();

	        // Only models that had already been processed come back, so models still waiting for a
	        // series are just invalidated.
	        var processedRemovedMST = _mstModelsTickets.InvalidateProjectItemsAndGetProcessedItems(removedMSTModels);

	        foreach (var mstModel in processedRemovedMST)
	        {
		        // copy of variable used in lambda expression
		        MSTModel modelCopy = mstModel;
		        // Every series of the model type whose Model is this MST is collected, not only
		        // the mapped view model.
		        removedSeries.AddRange(
		            FluorescenceChartSeries.OfType<AnalysisRenderableSeriesViewModel<MSTModel>>()
		                .Where((AnalysisRenderableSeriesViewModel<MSTModel> viewModel) => viewModel.Model == modelCopy));
		        UnregisterMSTViewModel(mstModel);
	        }

	        // Removed in one batch after the loop, so the collection is not changed while it is
	        // being enumerated.
	        FluorescenceChartSeries.Remove(removedSeries);
        }

		protected override RangeObservableCollection<INTRenderableSeriesViewModel> GetChartSeriesViewModels()
		{
			return FluorescenceChartSeries;
		}

		/// <summary>
		/// Plots a whole run that lies outside the current selection context. These series are not
		/// put into _mstModelToViewModel; _outOfContextSelectionCharts is what the exports check
		/// instead.
		/// </summary>
		protected override void FillOutOfContextMSTChartsFromRun(RunModel newRunModel)
		{
			using (StartLoading())
			{
				foreach (MSTModel model in newRunModel.MSTModels)
				{
					// Checked before each model, so a return to context in the middle of the loop
					// stops further additions; series already added stay in place.
					if (Context.IsSelectionInContext)
						//cancel filling because selection returned
						return;

					var series = BuildFluorescenceDataSeriesFromMSTAsync(model);
					if (series == null)
						continue;

					var viewModel = new InitialFluorescenceFromDataStorageRunSeriesViewModel(series, model);
					FluorescenceChartSeries.Add(viewModel);
                    _outOfContextSelectionCharts.Add(viewModel);
				}
			}
		}

        /// <summary>
        /// Disposes the view model and drops the map entry; nothing happens for a model that was
        /// never mapped.
        /// </summary>
        private void UnregisterMSTViewModel(MSTModel mstModel)
        {
	        FluorescenceDotWithPointMarkersViewModel viewModel;
            if (_mstModelToViewModel.TryGetValue(mstModel, out viewModel))
	        {
                viewModel.Dispose();
			    _mstModelToViewModel.Remove(mstModel);
	        }
        }
        #region Export
        /// <summary>
        /// Order matters: check for data, ask for a path, refuse a locked file, delete the old one,
        /// then dispatch by extension.
        /// </summary>
        private void ExportCurrentIniFluoRawData()
        {
            if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
            {
                System.Windows.MessageBox.Show("No data in context was found. No export will be created");
                return;
            }
            var defaultName = RawDataInspectionExportHelper.GetDefaultNameForRawDataExportFile(Context, _projectManager.CurrentProject, "InitialFluorescenceRawData");
            var path = GlobalFactory.Instance.Resolve<IIOService>().SaveFileDialog(defaultName, "Excel Spreadsheet (*.xlsx)|*.xlsx|csv files (*.csv)|*.csv");
            // A cancelled dialog yields an empty path.
            if (string.IsNullOrEmpty(path))
                return;
            var newFile = new FileInfo(path);
            if (newFile.IsLocked())
            {
                System.Windows.MessageBox.Show("Can't overwrite existing file, because it seems to be currently in use by another program. Close it and try again.");
                return;
            }
            // EPPlus opens an existing file given to ExcelPackage, so the old file is deleted to
            // make the export start from an empty workbook.
            if (newFile.Exists)
                newFile.Delete();

            bool success;
            // The extension keeps its dot and is compared case-sensitively, so ".XLSX" falls into
            // the default branch.
            switch (newFile.Extension)
            {
                case ".xlsx":
                    success = ExportCurrentIniFluoRawDataExcel(newFile);
                    break;
                case ".csv":
                    success = ExportCurrentIniFluoRawDataCSV(newFile);
                    break;
                default:
                    System.Windows.MessageBox.Show("Don't know how to export to " + newFile.Extension);
                    return;
            }
            if (success)
            {
                if (System.Windows.MessageBox.Show("The export was successful. Do you want to open the file?", "Success", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                {
                    // Opens the exported file with the program associated with its extension.
                    Process.Start(path);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("The export failed!");
            }
        }

        /// <summary>
        /// Writes a RawData sheet with one block of columns per run and a Graph sheet with a log-x
        /// scatter chart. Each run gets one series for its included models and, if it has outliers,
        /// a second series in the outlier color.
        /// </summary>
        private bool ExportCurrentIniFluoRawDataExcel(FileInfo newFile)
        {

            using (ExcelPackage package = new ExcelPackage(newFile))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("RawData");
                ExcelWorksheet sheetGraph = package.Workbook.Worksheets.Add("Graph");
                // Both counters are advanced by reference through the header helpers, so the run
                // blocks start below the headers.
                int colCount = 1;
                int rowCount = 1;
                EPPlusAffinityHelper.AddPririvikHeaderToWorksheet(sheet, ref rowCount, ref colCount);
                EPPlusAffinityHelper.AddExportHeaderToWorksheet(sheet, ref rowCount, ref colCount, "Initial Fluorescence (Raw Data Inspection)", Context);
                
                ExcelChart excelChart = sheetGraph.Drawings.AddChart("Initial Fluorescence Chart", eChartType.XYScatter);
                excelChart.SetSize(800, 600);
                excelChart.Title.Text = "Initial Fluorescence Chart";
                excelChart.XAxis.LogBase = 10;
                excelChart.XAxis.Title.Text = InitialFluorescenceXAxisTitle;
                excelChart.YAxis.Title.Text = "Fluorescence [counts]";
                excelChart.YAxis.CrossesAt = 0;

                // Tracks the largest value written, from either the capillary scan or the MST
                // trace, to set the y-axis maximum.
                double initialFluorescenceMaxAtExportTime = Double.NaN;

                // Per run: the block's first column, its first data row and the series color.
                var dictionaryRunTimesColor = new Dictionary<RunModel, Tuple<int, int, System.Windows.Media.Color>>();
                var dictionaryRunPairIniFluo = new Dictionary<RunModel, List<IniFluoExcelRowData>>();

                IEnumerable<MSTModel> modelsOrdered;
                // For an out-of-context run every model of that run is exported; otherwise only
                // visible mapped models are exported.
                if (_outOfContextRunModel == null)
                {
                    modelsOrdered = _mstModelToViewModel.Where(kvp => kvp.Value.IsVisible).Select(kvp => kvp.Key);
                }
                else
                {
                    var models = _outOfContextRunModel.MSTModels;
                    modelsOrdered = models;
                }

                // Sorting by start time decides column order: a run's block is laid out when its
                // earliest-started model is seen.
                foreach (MSTModel model in modelsOrdered.OrderBy(mstModel => mstModel.UtcStarted))
                {
                    // rowCount is passed by value, so every run block starts at the same row.
                    AddCurrentIniFluoRawDataToExcel(sheet, rowCount, ref colCount, model, ref dictionaryRunTimesColor, ref dictionaryRunPairIniFluo);
                }
                foreach (KeyValuePair<RunModel, List<IniFluoExcelRowData>> keyValue in dictionaryRunPairIniFluo)
                {
                    RunModel currentParentRun = keyValue.Key;
                    int dataRowCounter = 0;

                    // Included rows only, in ascending concentration, written as concentration,
                    // capillary index and fluorescence. For a block starting at column 1 and row
                    // 20, the first row fills A20, B20 and C20.
                    foreach ( IniFluoExcelRowData row in dictionaryRunPairIniFluo[currentParentRun].OrderBy( r => r.LigandConc ) )
                    {
                        if (row.ItemIncludanceState == ItemIncludanceInAnalysisState.Included )
                        {
                            sheet.Cells[dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1].Value = row.LigandConc;
                            sheet.Cells[dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1 + 1].Value = row.CapillaryPositionIndex;
                            sheet.Cells[dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1 + 2].Value = row.IniFluoMst;

                            // A NaN comparison is false, so a NaN value never replaces a number.
                            // For example, with the max at NaN, a NaN scan value leaves it NaN and
                            // an MST value of 500 then sets it to 500.
                            if ( double.IsNaN(initialFluorescenceMaxAtExportTime))
                            {
                                initialFluorescenceMaxAtExportTime = row.IniFluoCapScan;
                            }
                            else if (initialFluorescenceMaxAtExportTime < row.IniFluoCapScan)
                            {
                                initialFluorescenceMaxAtExportTime = row.IniFluoCapScan;
                            }

                            if ( double.IsNaN(initialFluorescenceMaxAtExportTime))
                            {
                                initialFluorescenceMaxAtExportTime = row.IniFluoMst;
                            }
                            else if ( initialFluorescenceMaxAtExportTime < row.IniFluoMst)
                            {
                                initialFluorescenceMaxAtExportTime = row.IniFluoMst;
                            }

                            dataRowCounter++;
                        }
                    }

                    // The y range is the block's third column and the x range is its first column,
                    // each from the first data row to the first data row plus the included count.
                    excelChart.Series.Add(string.Format("RawData!{0}", ExcelCellBase.GetAddress(dictionaryRunTimesColor[currentParentRun].Item2, dictionaryRunTimesColor[currentParentRun].Item1 + 2, dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1 + 2)), string.Format("RawData!{0}", ExcelCellBase.GetAddress(dictionaryRunTimesColor[currentParentRun].Item2, dictionaryRunTimesColor[currentParentRun].Item1, dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1)));
                    // A WPF Color prints as #AARRGGBB; dropping three characters leaves the RRGGBB
                    // hex that EPPlus expects.
                    excelChart.Series[excelChart.Series.Count - 1].LineColor = dictionaryRunTimesColor[currentParentRun].Item3.ToString().Remove(0, 3);
                    ((ExcelScatterChartSerie)(excelChart.Series[excelChart.Series.Count - 1])).Marker = eMarkerStyle.Circle;
                    ((ExcelScatterChartSerie)(excelChart.Series[excelChart.Series.Count - 1])).MarkerSize = 8;
                    ((ExcelScatterChartSerie)(excelChart.Series[excelChart.Series.Count - 1])).RemoveBorderAroundMarker = true;
                    // Shades the block from its heading row, one above the first data row, down to
                    // the last row written.
                    sheet.SetSolidBackgroundWithBorderAndAlign(dictionaryRunTimesColor[currentParentRun].Item2 - 1, dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter - 1, dictionaryRunTimesColor[currentParentRun].Item1, dictionaryRunTimesColor[currentParentRun].Item1 + 2, EPPlusAffinityHelper.BodyBackgroundColor);
                    // Leaves a blank row between the included table and the outlier table below
                    // it.
                    dataRowCounter++;

                    // True when at least one row of this run is an outlier.
                    if ( !dictionaryRunPairIniFluo[currentParentRun].All( x => x.ItemIncludanceState != ItemIncludanceInAnalysisState.Outlier))
                    {
                        int optimalMstPowerIntRowCount = dictionaryRunTimesColor[currentParentRun].Item2 + dataRowCounter;
                        int excitationPowerIntColCount = dictionaryRunTimesColor[currentParentRun].Item1;
                        EPPlusAffinityHelper.AddTitleWithStyleToWorksheet("Initial Fluorescence of Cap. Index (Outlier)", sheet, ref optimalMstPowerIntRowCount, ref excitationPowerIntColCount, 4);
                        sheet.Cells[optimalMstPowerIntRowCount, excitationPowerIntColCount].Value = InitialFluorescenceXAxisTitle;
                        sheet.Cells[optimalMstPowerIntRowCount, excitationPowerIntColCount + 1].Value = "Capillary Index";
                        sheet.Cells[optimalMstPowerIntRowCount, excitationPowerIntColCount + 2].Value = "Initial Fluorescence";
                        using (ExcelRange rng = sheet.Cells[optimalMstPowerIntRowCount, excitationPowerIntColCount, optimalMstPowerIntRowCount, excitationPowerIntColCount + 2])
                            rng.Style.Font.Bold = true;
                        optimalMstPowerIntRowCount++;
                        // From here dataRowCounter holds an absolute sheet row instead of an
                        // offset.
                        dataRowCounter = optimalMstPowerIntRowCount;
                        foreach (IniFluoExcelRowData row in dictionaryRunPairIniFluo[currentParentRun].OrderBy(r => r.LigandConc))
                        {
                            if (row.ItemIncludanceState == ItemIncludanceInAnalysisState.Outlier)
                            {
                                sheet.Cells[dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1].Value = row.LigandConc;
                                sheet.Cells[dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1 + 1].Value = row.CapillaryPositionIndex;
                                sheet.Cells[dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1 + 2].Value = row.IniFluoMst;


                                if (double.IsNaN(initialFluorescenceMaxAtExportTime))
                                {
                                    initialFluorescenceMaxAtExportTime = row.IniFluoCapScan;
                                }
                                else if (initialFluorescenceMaxAtExportTime < row.IniFluoCapScan)
                                {
                                    initialFluorescenceMaxAtExportTime = row.IniFluoCapScan;
                                }

                                if (double.IsNaN(initialFluorescenceMaxAtExportTime))
                                {
                                    initialFluorescenceMaxAtExportTime = row.IniFluoMst;
                                }
                                else if (initialFluorescenceMaxAtExportTime < row.IniFluoMst)
                                {
                                    initialFluorescenceMaxAtExportTime = row.IniFluoMst;
                                }

                                dataRowCounter++;
                            }
                        }
                        excelChart.Series.Add(string.Format("RawData!{0}", ExcelCellBase.GetAddress(optimalMstPowerIntRowCount, dictionaryRunTimesColor[currentParentRun].Item1 + 2, dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1 + 2)), string.Format("RawData!{0}", ExcelCellBase.GetAddress(optimalMstPowerIntRowCount, dictionaryRunTimesColor[currentParentRun].Item1, dataRowCounter, dictionaryRunTimesColor[currentParentRun].Item1)));
                        excelChart.Series[excelChart.Series.Count - 1].LineColor = RenderableSeriesHelper.OutlierColor.ToString().Remove(0, 3);
                        ((ExcelScatterChartSerie)(excelChart.Series[excelChart.Series.Count - 1])).Marker = eMarkerStyle.Circle;
                        ((ExcelScatterChartSerie)(excelChart.Series[excelChart.Series.Count - 1])).MarkerSize = 8;
                        ((ExcelScatterChartSerie)(excelChart.Series[excelChart.Series.Count - 1])).RemoveBorderAroundMarker = true;
                        sheet.SetSolidBackgroundWithBorderAndAlign(optimalMstPowerIntRowCount - 1, dataRowCounter - 1, dictionaryRunTimesColor[currentParentRun].Item1, dictionaryRunTimesColor[currentParentRun].Item1 + 2, EPPlusAffinityHelper.BodyBackgroundColor);
                    }
                }

                // The y axis runs from 0 to 20% above the largest value seen.
                excelChart.YAxis.MaxValue = initialFluorescenceMaxAtExportTime * 1.20;
                excelChart.YAxis.MinValue = 0;
                excelChart.YAxis.Format = "#.##0";
                excelChart.YAxis.CrossesAt = -10000000;
                excelChart.XAxis.CrossesAt = excelChart.YAxis.MinValue;
                excelChart.Legend.Remove();

                // Autofits every column with a minimum width of 10.
                sheet.Cells.AutoFitColumns(10);
                package.Save();
            }
            // Returns true whenever it completes; exceptions from EPPlus reach the caller.
            return true;
        }

        /// <summary>
        /// On the first model of a run, writes that run's sample and settings headers, title and
        /// column headings, then records where its data starts. colCount then moves 4 columns past
        /// the headings, three data columns plus a gap, so the next run starts to the right. The
        /// row is taken by value, so each run begins at the row the caller passes.
        /// </summary>
        private void AddCurrentIniFluoRawDataToExcel(ExcelWorksheet worksheet, int internalRowValueForDataValues, ref int colCount, MSTModel mstModel, ref Dictionary<RunModel, Tuple<int, int, System.Windows.Media.Color>> runColCountDict, ref Dictionary<RunModel, List<IniFluoExcelRowData>> runDataDict)
        {
	        // In context the run comes from the hierarchy; otherwise every model is assigned to
	        // the selected run.
	        var run = Context.IsSelectionInContext
		        ? Context.Hierarchy.GetParentRun(mstModel)
		        : Context.SelectedRun;

            // Models without a run are left out of the sheet.
            if (run == null)
                return;

            if (!runColCountDict.ContainsKey(run))
            {
                worksheet.AddSampleInfoHeaderToWorksheet(ref internalRowValueForDataValues, ref colCount, mstModel, Context);


                worksheet.AddMeasurementSettingsHeaderToWorksheet( ref internalRowValueForDataValues, ref colCount, mstModel);
               
                EPPlusAffinityHelper.AddTitleWithStyleToWorksheet("Initial Fluorescence of Cap. Index", worksheet, ref internalRowValueForDataValues, ref colCount, 3);
                worksheet.Cells[internalRowValueForDataValues, colCount].Value = InitialFluorescenceXAxisTitle;
                worksheet.Cells[internalRowValueForDataValues, colCount + 1].Value = "Capillary Index";
                worksheet.Cells[internalRowValueForDataValues, colCount + 2].Value = "Initial Fluorescence";
                using (ExcelRange rng = worksheet.Cells[internalRowValueForDataValues, colCount, internalRowValueForDataValues, colCount + 3])
                    rng.Style.Font.Bold = true;
                internalRowValueForDataValues++;

                var parentMergeSet = Context.Hierarchy.GetParentMergeSet(run);
                // Series color of the parent merge set, or the default color when the run has
                // none.
                var color = parentMergeSet == null ? RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor : parentMergeSet.Color;

                runColCountDict.Add(run, new Tuple<int, int, System.Windows.Media.Color>(colCount, internalRowValueForDataValues, color));
                runDataDict.Add(run, new List<IniFluoExcelRowData>());
                colCount = colCount + 4;
            }

            // The scan value is NaN when no capillary scan exists, so it never raises the axis
            // maximum.
            IniFluoExcelRowData data = new IniFluoExcelRowData()
            {
                LigandConc = mstModel.LigandConcentration.BaseValue,
                IniFluoCapScan = mstModel.CapScan == null ? Double.NaN : mstModel.CapScan.FluorescenceAtCenter,
                IniFluoMst = mstModel.InitialFluorescence,
                CapillaryPositionIndex = mstModel.CapillaryPositionIndex,
                ItemIncludanceState = mstModel.ItemIncludanceInAnalysisState
            };
            runDataDict[run].Add(data);
        }

        private class IniFluoExcelRowData
        {
            public double LigandConc { get; set; }
            public double IniFluoCapScan { get; set; }
            public double IniFluoMst { get; set; }
            public int CapillaryPositionIndex { get; set; }
            public ItemIncludanceInAnalysisState ItemIncludanceState { get; set; }
        }

        /// <summary>
        /// Builds three columns per run: labels and then concentrations, values and then initial
        /// fluorescence, and an empty third column as a spacer.
        /// </summary>
        private bool ExportCurrentIniFluoRawDataCSV(FileInfo newFile)
        {
            CsvExporter csvExporter = new CsvExporter();
            var fileHeaderList = new List<string> { "Raw Inspection - Initial Fluo. Export", "" };
            // The time is already UTC, so ToUniversalTime leaves it unchanged.
            var exportedOnHeader = new List<string> { "Exported on: " + DateTime.UtcNow.ToUniversalTime() + "(UTC)", "" };
            csvExporter.AddHeaderColumn(fileHeaderList);
            csvExporter.AddHeaderColumn(exportedOnHeader);
            var dataForCSV = new Dictionary<RunModel, Tuple<List<string>, List<string>, List<string>>>();
            var dictionaryRunPairIniFluo = new Dictionary<RunModel, List<Tuple<double, double>>>();

            foreach (var keyValuePair in _mstModelToViewModel)
            {
                var viewModel = keyValuePair.Value;
                var mstModel = keyValuePair.Key;
				// Needs a current analysis; the parent run is the first run in it that contains
				// the model.
				var currentParentRun =  Context.CurrentAnalysis.MergeSets.SelectMany(x => x.Runs).FirstOrDefault(y => y.MSTModels.Contains(mstModel));
                AddMstToCsvExport(viewModel.IsVisible, currentParentRun, dataForCSV, dictionaryRunPairIniFluo, mstModel);
			}

            // Models of an out-of-context run are always exported, whatever their series
            // visibility.
            if (_outOfContextSelectionCharts.Count > 0)
            {
                foreach (var model in _outOfContextRunModel.MSTModels)
                {
                    AddMstToCsvExport(true, _outOfContextRunModel, dataForCSV, dictionaryRunPairIniFluo, model);
                }
            }

			foreach (KeyValuePair<RunModel, List<Tuple<double, double>>> keyValuePair in dictionaryRunPairIniFluo)
            {
                var currentParentRun = keyValuePair.Key;
                // Data rows are appended below each run's header cells, in ascending
                // concentration.
                foreach (Tuple<double, double> dataPair in dictionaryRunPairIniFluo[currentParentRun].OrderBy(d => d.Item1))
                {
                    dataForCSV[currentParentRun].Item1.Add(dataPair.Item1.ToString(CultureInfo.InvariantCulture));
                    dataForCSV[currentParentRun].Item2.Add(dataPair.Item2.ToString(CultureInfo.InvariantCulture));
                }
                csvExporter.AddColumn(dataForCSV[currentParentRun].Item1);
                csvExporter.AddColumn(dataForCSV[currentParentRun].Item2);
                csvExporter.AddColumn(dataForCSV[currentParentRun].Item3);
            }

            CsvExporter.ExportToCsv(newFile.FullName, csvExporter.GetDataArrayFromColumns());
            return true;
        }

        /// <summary>
        /// Invisible models are skipped. The first model seen for a run creates its columns and
        /// supplies the header values, so later models of that run add only data pairs.
        /// </summary>
        private static void AddMstToCsvExport(bool isVisible, RunModel currentRun, Dictionary<RunModel, Tuple<List<string>, List<string>, List<string>>> runColumnDict, Dictionary<RunModel, List<Tuple<double, double>>> runDataDict, MSTModel mstModel)
        {
            if (!isVisible)
                return;
            if (!runColumnDict.ContainsKey(currentRun))
            {
                runColumnDict.Add(currentRun, new Tuple<List<string>, List<string>, List<string>>(new List<string>(), new List<string>(), new List<string>()));
                runDataDict.Add(currentRun, new List<Tuple<double, double>>());
                runColumnDict[currentRun].Item1.Add(currentRun.Caption);
                runColumnDict[currentRun].Item1.Add(mstModel.Caption);
                runColumnDict[currentRun].Item1.Add("Mst-Power:");
                runColumnDict[currentRun].Item1.Add("Excitation-Power:");
                runColumnDict[currentRun].Item1.Add("Target:");
                runColumnDict[currentRun].Item1.Add("TargetConcentration:");
                runColumnDict[currentRun].Item1.Add("Ligand:");
                runColumnDict[currentRun].Item1.Add("Conc. Value:");
                runColumnDict[currentRun].Item2.Add("");
                runColumnDict[currentRun].Item2.Add("");
                runColumnDict[currentRun].Item2.Add(MSTPowerConverter.FormattedMSTPower(mstModel.MstPower, "F"));
                runColumnDict[currentRun].Item2.Add(mstModel.ExcitationPower.ToString(CultureInfo.InvariantCulture));
                runColumnDict[currentRun].Item2.Add(mstModel.TargetCaption);
                runColumnDict[currentRun].Item2.Add(mstModel.TargetConcentration.ToString());
                runColumnDict[currentRun].Item2.Add(mstModel.LigandConcentration.PrettyValueAndUnit);
                runColumnDict[currentRun].Item2.Add("Init. Trace Fluo.");
            }
            var iniFluCapScan = mstModel.CapScan == null ? Double.NaN : mstModel.CapScan.FluorescenceAtCenter;
            runDataDict[currentRun].Add(new Tuple<double, double>(mstModel.LigandConcentration.BaseValue, mstModel.InitialFluorescence));
        }

		private void ExportChart()
	    {
			//early exit if there are no mst in context
			if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
			{
				_ioService.ShowMessageBox("No data in context was found. No export will be created", "");
				return;
			}

	        // false means the chart goes to a file, not to the clipboard.
	        var exportChartAction = GetExportChartAction(false);

			// The helper shows the save dialog and runs the action with the chosen file.
			RawDataInspectionExportHelper.ExportWithDialog(_projectManager, Context, "InitialFluorescenceChart", exportChartAction);

	    }

		private void ExportChartToClipboard()
	    {
			//early exit if there are no mst in context
			if (_mstModelToViewModel.Count == 0 && _outOfContextSelectionCharts.Count == 0)
			{
				_ioService.ShowMessageBox("No data in context was found. No export will be created", "");
				return;
			}

			OxyExport.ClipboardGraphWithoutDialog(GetExportChartAction(true));
	    }

	    /// <summary>
	    /// An out-of-context run exports all of its models; otherwise the mapped view models are
	    /// passed. Mean, the borders and the visibility are read when the action runs, not when it
	    /// is created.
	    /// </summary>
	    private Action<FileInfo> GetExportChartAction(bool toClipboard)
	    {
		    if (_outOfContextRunModel != null)
		    {
			    return fileInfo => OxyExport.ExportRawDataInitialFluorescenceChart(fileInfo, _outOfContextRunModel.MSTModels , Context, Mean, AnnotationVisibility, TopBorder, BottomBorder, toClipboard);
		    }
		    return fileInfo => OxyExport.ExportProjectInitialFluorescenceChart(fileInfo, _mstModelToViewModel , Context, Mean, AnnotationVisibility, TopBorder, BottomBorder, toClipboard);
	    }
        #endregion

    }
}
