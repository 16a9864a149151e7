/*
 * Builds a multi-section PDF analysis report with MigraDoc and saves it to disk, using data taken
 * from the analysis model and from the raw-data, compare-results and dose-response view models.
 * CreateReport is the only public entry point: it constructs the generator, checks that the MST
 * trace and cap-scan tabs exist, builds the document with InitDocument, and then renders it with
 * Render on a worker task. InitDocument writes the logo to a temporary PNG, lays out the cover
 * with DefineCover, and then calls AddAnalysis. AddAnalysis appends the chart pages, the
 * four-column dataset overview tables and one raw-data section per merge set. Every section clones
 * the shared landscape page setup, and _lastSection/_lastParagraph track where the next content is
 * appended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AffinityAnalysis.ViewModel;
using AffinityAnalysis.ViewModel.CompareResults;
using AffinityAnalysis.ViewModel.RawInspection;
using Autofac;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using Math = System.Math;
using BrinoZo.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using Color = MigraDocCore.DocumentObjectModel.Color;
using Paragraph = MigraDocCore.DocumentObjectModel.Paragraph;
using PdfImageSource = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;

namespace AffinityAnalysis.Framework
{
    /// <summary>
    /// Contains methods to generate a PDF report of a specific analysis
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Section currently being filled; every method that starts a new section reassigns it, so
        /// later additions land in the newest section.
        /// </summary>
        private Section _lastSection;
        /// <summary>
        /// Most recently added paragraph, reassigned as content is appended.
        /// </summary>
        private Paragraph _lastParagraph;

        private readonly Document _document;
        /// <summary>
        /// Template page setup (margins, later landscape orientation); each section receives its
        /// own clone so that per-section changes such as HeaderDistance do not leak into the
        /// template.
        /// </summary>
        private readonly PageSetup _pageSetup;

        private readonly ApplicationContext _context;
        private readonly CompareResultsViewModel _compareViewModel;
        private readonly MSTTraceInspectionViewModel _mstViewModel;
        private readonly CapScanInspectionViewModel _capScanViewModel;
        private readonly CapillaryShapeInspectionViewModel _capShapeViewModel;
        private readonly DoseResponseFitViewModel _doseResponseFitViewModel;

        /// <summary>
        /// Shading colour for alternating table rows, converted from the WPF "Gray08Color" resource
        /// in the constructor.
        /// </summary>
        private readonly Color _tableAlternatingGray;
        /// <summary>
        /// Temporary PNG path of the logo; InitDocument writes it, and DefineCover must run
        /// afterwards to place it in the cover header.
        /// </summary>
        private string _pririvikLogoFilePath;

        /// <summary>
        /// Maximum number of merge sets shown side by side in one overview table; AddAnalysis
        /// chunks the merge sets by this count.
        /// </summary>
        private const int MergeSetsPerTable = 4;
        private const int TitleFontSize = 32;
        private const int Header1FontSize = 16;
        private const int Header2FontSize = 14;
        private const int Header3FontSize = 12;
        /// <summary>
        /// Page dimensions in centimetres; in landscape the 29.7 cm height is the usable horizontal
        /// extent before margins.
        /// </summary>
        private const double DinA4Height = 29.7;
        private const double DinA4Width = 21.0;

        /// <summary>
        /// Content width of a portrait page: 21.0 - 1.5 - 1.5 = 18 cm, computed once in the
        /// constructor from the margins.
        /// </summary>
        private double _maxImageWidth;
        /// <summary>
        /// True when the compare view model has a fit equation; it decides which view model
        /// supplies the main chart and whether fit-result rows are added to the overview tables.
        /// </summary>
        private bool _canExportCompareResults;

        /// <summary>
        /// Creates and saves a PDF report for a specific analysis
        /// </summary>
        /// <param name="path">Path on the hard drive to save the PDF</param>
        /// <param name="context">Application context of the corresponding analysis</param>
        /// <param name="rawViewModel">The Raw Data Inspection TabItemViewModel</param>
        /// <param name="compareViewModel">The Compare Results TabItemViewModel</param>
        /// <param name="doseResponseFitView">The Dose Response Fit TabItemViewModel</param>
        /// <returns>A task with one boolean. If true, the report generation/saving was successful. If false, report generation failed.</returns>
        public static async Task<bool> CreateReport(
            string path, 
            ApplicationContext context, 
            RawDataInspectionViewModel rawViewModel, 
            CompareResultsViewModel compareViewModel,
            DoseResponseFitViewModel doseResponseFitView = null)
        {
            // The constructor pulls the child tabs out of rawViewModel; any that are absent stay
            // null.
            var reportGenerator = new ReportGenerator(context, rawViewModel, compareViewModel, doseResponseFitView);

            // Only the MST trace and cap-scan tabs are checked here; if either is missing, an
            // error is traced and false is returned before any document content or temporary file
            // is created.
            if (reportGenerator._mstViewModel == null || reportGenerator._capScanViewModel == null)
            {
                GlobalFactory.Instance.Resolve<TraceSource>()
                    .TraceEvent(TraceEventType.Error, 0,
                        "MSTTraceInspectionViewModel/CapScanInspectionViewModel was null while exporting the PDF Report.");
                return false;
            }

            // The document must be fully built before rendering; InitDocument finishes all section
            // construction, so the render below sees a complete document.
            await reportGenerator.InitDocument().ConfigureAwait(false);

            await Task.Run(() =>
            {
                // Rendering and saving run on a thread-pool task; an exception thrown while saving
                // propagates to the caller through the awaited task instead of producing false.
                reportGenerator.Render(path);
            }).ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Private constructor for a report
        /// </summary>
        /// <param name="context">Current applciation context of the analysis</param>
        /// <param name="rawViewModel">The Raw Data Inspection TabItemViewModel</param>
        /// <param name="compareViewModel">The Compare Results TabItemViewModel</param>
        private ReportGenerator(
            ApplicationContext context, 
            RawDataInspectionViewModel rawViewModel, 
            CompareResultsViewModel compareViewModel,
            DoseResponseFitViewModel doseResponseFitViewModel)
        {
            // MigraDoc's image source implementation is a static, process-wide setting; it is
            // assigned only if nothing has set it yet, so repeated reports reuse the first
            // implementation.
            PdfImageSource.ImageSourceImpl = PdfImageSource.ImageSourceImpl ?? new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            _context = context;
            _compareViewModel = compareViewModel;
            _doseResponseFitViewModel = doseResponseFitViewModel;
            // Read once here; the rest of the generator branches on this flag instead of on the
            // fit equation itself.
            _canExportCompareResults = _compareViewModel.FitEquation != null;
            _document = new Document();
            _document.Styles["Normal"].Font.Name = "Arial Unicode MS";
            // Cloned so that the margin and orientation changes below do not modify the document's
            // own default page setup.
            _pageSetup = _document.DefaultPageSetup.Clone();

            _pageSetup.LeftMargin = "1.5cm";
            _pageSetup.RightMargin = "1.5cm";
            _pageSetup.TopMargin = "2.5cm";
            _pageSetup.FooterDistance = "0.2cm";
            // Uses the portrait width and the margins just set: 21.0 - 1.5 - 1.5 = 18 cm. AddImage
            // later scales this by 1.5.
            _maxImageWidth = DinA4Width - _pageSetup.LeftMargin.Centimeter - _pageSetup.RightMargin.Centimeter;

            // FirstOrDefault leaves these fields null when the tab is absent; CreateReport checks
            // the MST and cap-scan results.
            _mstViewModel = rawViewModel.ChildTabs.OfType<MSTTraceInspectionViewModel>().FirstOrDefault();
            _capScanViewModel = rawViewModel.ChildTabs.OfType<CapScanInspectionViewModel>().FirstOrDefault();
            _capShapeViewModel = rawViewModel.ChildTabs.OfType<CapillaryShapeInspectionViewModel>().FirstOrDefault();
            // Requires the WPF application resource "Gray08Color" to exist and to hold a
            // System.Windows.Media.Color; otherwise the cast throws.
            var grayColor = ((System.Windows.Media.Color)Application.Current.Resources["Gray08Color"]);
            // MigraDoc's Color constructor takes alpha first, matching the A, R, G, B order of the
            // WPF colour.
            _tableAlternatingGray = new Color(grayColor.A, grayColor.R, grayColor.G, grayColor.B);
        }

        /// <summary>
        /// Initializes the base document
        /// </summary>
        /// <returns></returns>
        private async Task InitDocument()
        {
            // Set on the template before any section is created, so every clone made afterwards,
            // including the cover, is landscape.
            _pageSetup.Orientation = Orientation.Landscape;

            var source = (ImageSource)Application.Current.Resources["PririVikBigLogo"];
            // Despite its name this is a file path without an extension, not a directory; ".png"
            // is appended to form the logo file path.
            var _tempDir = Path.Combine(TempUtils.GetTempPath(), TempUtils.GetTempFileName(true));
            _pririvikLogoFilePath = $"{_tempDir}.png";

            // The logo resource is encoded to a PNG file because MigraDoc images are loaded from
            // file paths; the stream is closed before DefineCover reads the file.
            using (var fileStream = new FileStream(_pririvikLogoFilePath, FileMode.Create))
            {
                var pngEncoder = new PngBitmapEncoder();
                // The resource is added as a BitmapFrame; the `as` cast yields null if the
                // resource is some other ImageSource type.
                pngEncoder.Frames.Add(source as BitmapFrame);
                pngEncoder.Save(fileStream);
            }

            await Task.Run(() =>
            {
                // The cover must be added first because MigraDoc outputs sections in the order
                // they were added.
                DefineCover(_context.CurrentAnalysis);

                AddAnalysis(_context.CurrentAnalysis);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Defines the cover page for the report
        /// </summary>
        /// <param name="analysis"></param>
        private void DefineCover(AnalysisModel analysis)
        {
            // First section of the document; the different first-page header and footer flag lets
            // the cover page carry the logo and its own footer.
            _lastSection = _document.AddSection();
            _lastSection.PageSetup = _pageSetup.Clone();
            _lastSection.PageSetup.DifferentFirstPageHeaderFooter = true;

            _lastParagraph = _lastSection.AddParagraph("Analysis Report");
            // Unit built from a plain number is in points, so the title is 32 pt.
            _lastParagraph.Format.Font.Size = new Unit(TitleFontSize);
            var accentColor = ((System.Windows.Media.Color)Application.Current.Resources["Red01Color"]);
            // Accent colour comes from the WPF "Red01Color" resource and is converted channel by
            // channel, like the table gray.
            _lastParagraph.Format.Font.Color = new Color(accentColor.A, accentColor.R, accentColor.G, accentColor.B);
            _lastParagraph.Format.SpaceAfter = "1cm";

            // Project name and comments are printed only when they contain non-whitespace text.
            if (!string.IsNullOrWhiteSpace(_context.ProjectManager.CurrentProject.Name))
            {
                _lastParagraph = _lastSection.AddParagraph($"{_context.ProjectManager.CurrentProject.Name}");
                _lastParagraph.Format.Font.Size = new Unit(Header1FontSize);
                _lastParagraph.Format.SpaceAfter = "1cm";
            }

            if (!string.IsNullOrWhiteSpace(_context.ProjectManager.CurrentProject.Comments))
            {
                _lastParagraph = _lastSection.AddParagraph("Comment: ");
                _lastParagraph.AddLineBreak();
                _lastParagraph.AddText(_context.ProjectManager.CurrentProject.Comments);
                _lastParagraph.Format.SpaceAfter = "1cm";
            }
            
            // Two-column key/value table (4 cm label, 7 cm value) that lists the analysis settings
            // on the cover.
            var table = new Table { Borders = { Width = 0.75 } };
            table.AddColumn(Unit.FromCentimeter(4));
            table.AddColumn(Unit.FromCentimeter(7));
            var row = table.AddRow();
            // Only the first row is set to the Header2 size; the remaining rows keep the default
            // size.
            row.Format.Font.Size = new Unit(Header2FontSize);
            var cell = row.Cells[0];
            cell.AddParagraph("Analysis Name:");
            cell = row.Cells[1];
            cell.AddParagraph($"{analysis.Caption}");

            row = table.AddRow();
            cell = row.Cells[0];
            cell.AddParagraph("Type of Analysis:");
            cell = row.Cells[1];
            cell.AddParagraph($"{analysis.AnalysisSetMode}");

            row = table.AddRow();
            cell = row.Cells[0];
            cell.AddParagraph("Evaluation strategy:");
            cell = row.Cells[1];
            // The third row's value cell is filled according to the analysis mode; for a mode that
            // is neither MST nor InitialFluorescence, it stays empty.
            if (analysis.AnalysisSetMode == AnalysisSetMode.MST)
            {
                cell.AddParagraph($"{analysis.HotColdRegionModel.FullDescription()}");
                row = table.AddRow();
                cell = row.Cells[0];
                cell.AddParagraph("Cold Region Start:");
                cell = row.Cells[1];
                // Values are rounded to two decimals and printed with invariant culture, so the
                // decimal separator is always a dot; for example, 4.137 becomes "4.14 s".
                cell.AddParagraph($"{Math.Round(analysis.HotColdRegionModel.ColdStart, 2).ToString(CultureInfo.InvariantCulture)} s");

                row = table.AddRow();
                cell = row.Cells[0];
                cell.AddParagraph("Cold Region End:");
                cell = row.Cells[1];
                cell.AddParagraph($"{Math.Round(analysis.HotColdRegionModel.ColdEnd, 2).ToString(CultureInfo.InvariantCulture)} s");

                row = table.AddRow();
                cell = row.Cells[0];
                cell.AddParagraph("Hot Region Start:");
                cell = row.Cells[1];
                cell.AddParagraph($"{Math.Round(analysis.HotColdRegionModel.HotStart, 2).ToString(CultureInfo.InvariantCulture)} s");

                row = table.AddRow();
                cell = row.Cells[0];
                cell.AddParagraph("Hot Region End:");
                cell = row.Cells[1];
                cell.AddParagraph($"{Math.Round(analysis.HotColdRegionModel.HotEnd, 2).ToString(CultureInfo.InvariantCulture)} s");
            }
            else if (analysis.AnalysisSetMode == AnalysisSetMode.InitialFluorescence) {
                // Direct cast: in InitialFluorescence mode the evaluator must be an
                // InitialFluorescenceResponseEvaluatorModel, otherwise an InvalidCastException is
                // thrown.
                var fretEvaluator = (InitialFluorescenceResponseEvaluatorModel)analysis.ResponseEvaluatorModel;
                cell.AddParagraph($"{fretEvaluator.EvaluationStrategy.FullDescription}");
                // Region start and end rows appear only for strategies that use a user-defined
                // region.
                if (fretEvaluator.EvaluationStrategy.RequiresUserDefinedRegion)
                {
                    row = table.AddRow();
                    cell = row.Cells[0];
                    cell.AddParagraph("Region Start:");
                    cell = row.Cells[1];
                    cell.AddParagraph($"{Math.Round(fretEvaluator.RegionStart, 2).ToString(CultureInfo.InvariantCulture)} s");

                    row = table.AddRow();
                    cell = row.Cells[0];
                    cell.AddParagraph("Region End:");
                    cell = row.Cells[1];
                    cell.AddParagraph($"{Math.Round(fretEvaluator.RegionEnd, 2).ToString(CultureInfo.InvariantCulture)} s");
                }
            }

            row = table.AddRow();
            cell = row.Cells[0];
            cell.AddParagraph("Exported on:");
            cell = row.Cells[1];
            // The "r" format is the RFC 1123 pattern, printed in UTC and ending with "GMT".
            _lastParagraph = cell.AddParagraph(DateTime.UtcNow.ToString("r"));

            // The file row shows only the file name of the project path and is skipped for unsaved
            // projects with an empty path.
            if (!string.IsNullOrWhiteSpace(_context.ProjectManager.CurrentProject.Path))
            {
                row = table.AddRow();
                cell = row.Cells[0];
                cell.AddParagraph("File:");
                cell = row.Cells[1];
                cell.AddParagraph($"{Path.GetFileName(_context.ProjectManager.CurrentProject.Path)}");
            }
            row = table.AddRow();
            cell = row.Cells[0];
            cell.AddParagraph("Software Version:");
            cell = row.Cells[1];
            var softwareVersion = PrettyVersion.GetPrettyAppNameAndVersion("MO.Affinity Analysis");
            cell.AddParagraph(softwareVersion);

            // Odd row indexes (the 2nd, 4th, … rows) are shaded so that rows alternate white and
            // gray.
            for (var i = 0; i < table.Rows.Count; i++)
            {
                if (i % 2 != 0)
                {
                    table.Rows[i].Shading.Color = _tableAlternatingGray;
                }
            }
            
            // KeepWith on the first row is set to the number of remaining rows, which asks
            // MigraDoc to keep the whole table on one page. An MST project with a file path has 10
            // rows, giving KeepWith = 9.
            table.Rows[0].KeepWith = table.Rows.Count - 1;

            _lastSection.Add(table);

            _lastSection.PageSetup.DifferentFirstPageHeaderFooter = true;
            // The logo goes into the first-page header only, so within this section it appears on
            // the cover page and not on later pages.
            var image = _lastSection.Headers.FirstPage.AddImage(PdfImageSource.FromFile(_pririvikLogoFilePath));
            image.Height = "2.5cm";
            image.LockAspectRatio = true;
            // Positioned relative to the margin and pinned to the top right, with
            // through-wrapping, so the logo overlays the header area without pushing the title
            // down.
            image.RelativeVertical = RelativeVertical.Line;
            image.RelativeHorizontal = RelativeHorizontal.Margin;
            image.Top = ShapePosition.Top;
            image.Left = ShapePosition.Right;
            image.WrapFormat.Style = WrapStyle.Through;

            // Page and total-page fields are resolved at render time, producing text such as "Page
            // 2 of 9".
            var pagingParagraph = new Paragraph();
            pagingParagraph.Format.Font.Size = 8;
            pagingParagraph.AddText("Page ");
            pagingParagraph.AddPageField();
            pagingParagraph.AddText(" of ");
            pagingParagraph.AddNumPagesField();

            _lastSection.Footers.FirstPage.Format.Alignment = ParagraphAlignment.Right;
            _lastSection.Footers.FirstPage.Format.SpaceBefore = 0.5;
            // The cover section needs footers for both the first page and the remaining pages
            // because DifferentFirstPageHeaderFooter separates them.
            _lastSection.Footers.FirstPage.Add(pagingParagraph);

            _lastSection.Footers.Primary.Format.Alignment = ParagraphAlignment.Right;
            _lastSection.Footers.Primary.Format.SpaceBefore = 0.5;
            // A clone is added because the original paragraph object is already owned by the
            // first-page footer.
            _lastSection.Footers.Primary.Add(pagingParagraph.Clone());
        }

        /// <summary>
        /// Adds all associated pages for documenting the analysis
        /// </summary>
        /// <param name="analysis"></param>
        private void AddAnalysis(AnalysisModel analysis)
        {
            // Fixed temporary file name; each report overwrites the same compare.png.
            var tempDocument = Path.Combine(TempUtils.GetTempPath(), "compare.png");

            /* Reversible titrations have no fit results; their graph views (RawData and OverviewData) are located in the DoseResponseFit ViewModel. */
            string fitResultGraph;
            if (!_canExportCompareResults)
            {
                // Without a fit equation, the chart comes from the dose-response fit view model,
                // so that optional argument must be supplied to CreateReport in this case.
                fitResultGraph = _doseResponseFitViewModel.ExportCurrentViewToTempOxyFile(new FileInfo(tempDocument));
            }
            else
            {
                fitResultGraph = _compareViewModel.ExportCurrentViewToTempOxyFile(new FileInfo(tempDocument));
            }
            // AddImage starts a new section for the chart and silently skips it when the export
            // returned an empty path.
            AddImage(true, fitResultGraph);

            _lastSection = _document.AddSection();
            _lastSection.PageSetup = _pageSetup.Clone();
            // Header distance is reduced to 0.5 cm for this section only, because the setting is
            // applied to this clone.
            _lastSection.PageSetup.HeaderDistance = Unit.FromCentimeter(0.5);

            _lastParagraph = _lastSection.AddParagraph("Dataset Overview");
            _lastParagraph.Format.SpaceAfter = "1cm";
            _lastParagraph.Format.Font.Size = new Unit(Header2FontSize);

            // A working copy is needed because chunks are removed from the front as each table is
            // emitted.
            var mergeSets = analysis.MergeSets.ToList();
            // Full chunks of four are emitted first. For example, 10 merge sets give tables of 4
            // and 4, then the block below emits the remaining 2. With exactly 8, the remainder
            // block is skipped.
            while (mergeSets.Count >= MergeSetsPerTable)
            {
                var currentMergeSets = mergeSets.Take(MergeSetsPerTable).ToList();
                var table = GetFitResultsForMergeSets(currentMergeSets);
                _lastSection.Add(table);

                // An empty paragraph with a line break separates consecutive tables.
                _lastParagraph = _lastSection.AddParagraph();
                _lastParagraph.AddLineBreak();

                mergeSets.RemoveRange(0, MergeSetsPerTable);
            }
            if (mergeSets.Count > 0)
            {
                var table = GetFitResultsForMergeSets(mergeSets);
                _lastSection.Add(table);

                _lastParagraph = _lastSection.AddParagraph();
                _lastParagraph.AddLineBreak();
            }

            var tempTrace = Path.Combine(TempUtils.GetTempPath(), "trace.png");
            // Trace, cap-scan and capillary-shape charts each get their own page in this fixed
            // order. Each export writes to a fixed temporary name and is skipped if it returns an
            // empty path.
            var trace = _mstViewModel.ExportProjectTraceChartToTempOxyFile(new FileInfo(tempTrace), true);
            AddImage(true, trace);

            var tempCapScan = Path.Combine(TempUtils.GetTempPath(), "capscan.png");
            var capScan = _capScanViewModel.ExportProjectChartToTempFile(new FileInfo(tempCapScan));
            AddImage(true, capScan);

            var tempCapShape = Path.Combine(TempUtils.GetTempPath(), "capShape.png");
            var capShape = _capShapeViewModel.ExportTraceChartToTempOxyFile(new FileInfo(tempCapShape));
            AddImage(true, capShape);

            // One raw-data section is added per merge set; the zero-based index becomes the "#n"
            // number in each section heading.
            analysis.MergeSets.ForEach((mergeSet, index) => AddMergeSetDataTable(mergeSet, index));
        }

        /// <summary>
        /// Gets some fit results for a specific list of <see cref="MergeSetModel"/> objects
        /// </summary>
        /// <param name="currentMergeSets">Merge Sets which should be included into the report</param>
        /// <returns>A migradoc Table</returns>
        private Table GetFitResultsForMergeSets(List<MergeSetModel> currentMergeSets)
        {
            // The first column holds the row labels; the following columns hold one merge set
            // each.
            var table = new Table { Borders = { Width = 0.75 } };
            var column = table.AddColumn(Unit.FromCentimeter(5.2));
            column.Format.Alignment = ParagraphAlignment.Right;
            column.Format.Font.Bold = true;
            for (var i = 0; i < currentMergeSets.Count; i++)
            {
                // Every data column has a quarter of the landscape content width left after the
                // 5.2 cm label column: (29.7 - 1.5 - 1.5 - 5.2) / 4 = 5.375 cm. The width stays
                // the same when fewer than four merge sets are present.
                table.AddColumn(Unit.FromCentimeter((DinA4Height - _pageSetup.LeftMargin.Centimeter - _pageSetup.RightMargin.Centimeter - 5.2) / 4));
            }


            // Collects the returned rows so that shading alternates over this list. The extra
            // "Graph Color" row that AddRowToTable adds after "Name" is not in the list and is
            // never shaded.
            var rows = new List<Row>();
            rows.Add(AddRowToTable(table, "Name", currentMergeSets, m => m.Caption));
            rows.Add(AddRowToTable(table, "Target Name", currentMergeSets, m => m.TargetCaption));
            rows.Add(AddRowToTable(table, "Target Concentration", currentMergeSets, m => m.TargetConcentration));
            rows.Add(AddRowToTable(table, "Ligand Name", currentMergeSets, m => m.LigandCaption));
            // The projection's value is not used for this header: AddRowToTable recognises "Ligand
            // Concentration" and builds the highest-to-lowest concentration range itself.
            rows.Add(AddRowToTable(table, "Ligand Concentration", currentMergeSets, m => m.Caption));
            rows.Add(AddRowToTable(table, "n", currentMergeSets, m => m.MaximumNumberOfDoseResponsesWithCommonConcentrationValues));
            rows.Add(AddRowToTable(table, "Comments", currentMergeSets, m => m.Comments));
            rows.Add(AddRowToTable(table, "Excitation Power", currentMergeSets, m => m.ExcitationPower));
            rows.Add(AddRowToTable(table, "MST Power", currentMergeSets, m => m.MstPower));
            rows.Add(AddRowToTable(table, "Temperature", currentMergeSets, m => m.TemperatureMeasured));

            if (_canExportCompareResults)
            {
                var fitViewModels = new List<FitParameterViewModel>();
                // Fit parameters are taken from the first merge set's matching equation; First()
                // is safe because AddAnalysis never passes an empty list. If no model of the
                // selected equation type exists, no fit rows are added.
                var fitEquationModel = currentMergeSets.First().FitEquationModels.FirstOrDefault(x =>
                    x.FitEquationType == _compareViewModel.FitEquation);
                if (fitEquationModel != null)
                {
                    var fitParameters = fitEquationModel.CurveParameters;
                    for (var i = 0; i < fitParameters.Count; i++)
                    {
                        // Each parameter is wrapped together with its position, which the view
                        // model uses to build its binding path.
                        fitViewModels.Add(new FitParameterViewModel(fitParameters[i], i));
                    }

                    // The main parameter is the Kd parameter or the Hill EC50-type parameter
                    // (kd_kd or hill_e); only if one exists are any of the fit rows below added.
                    var mainFitParameterViewModel = fitViewModels
                        .FirstOrDefault(param => param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_kd ||
                                                 param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_e);

                    if (mainFitParameterViewModel != null)
                    {
                        var name = mainFitParameterViewModel.Model.Name;

                        rows.Add(AddRowToTable(table, name, currentMergeSets,
                            mergeSet => GetValueByBinding(mergeSet, mainFitParameterViewModel.PrettyBindingPath)));
                        // Confidence uses five significant digits with a ± prefix; for example,
                        // 0.0123456 becomes "± 0.012346". NaN becomes an empty cell.
                        rows.Add(AddRowToTable(table, name + " Confidence", currentMergeSets,
                            mergeSet => GetValueByBinding(mergeSet,
                                context => GetEmptyOrFormattedString(context.CurrentFitEquationModel.ConfidenceInterval,
                                    "± {0:G5}"))));
                        rows.Add(AddRowToTable(table, "Response Amplitude", currentMergeSets,
                            mergeSet => GetValueByBinding(mergeSet,
                                context => GetEmptyOrFormattedString(context.CurrentFitEquationModel.ResponseAmplitude,
                                    "{0:G8}"))));

                        // Optional parameter rows (concentration, Hill slope, unbound, bound) are
                        // added only when the equation has a parameter of that type, so the table
                        // height depends on the chosen model.
                        var concentrationFitParameterVM = fitViewModels.FirstOrDefault(param =>
                            param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_ct);

                        if (concentrationFitParameterVM != null)
                        {
                            rows.Add(AddRowToTable(table, concentrationFitParameterVM.Caption, currentMergeSets,
                                mergeSet => GetValueByBinding(mergeSet, concentrationFitParameterVM.PrettyBindingPath)));
                        }

                        var slopeFitParameterVM = fitViewModels.FirstOrDefault(param =>
                            param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_s);

                        if (slopeFitParameterVM != null)
                        {
                            rows.Add(AddRowToTable(table, slopeFitParameterVM.Caption, currentMergeSets,
                                mergeSet => GetValueByBinding(mergeSet, slopeFitParameterVM.PrettyBindingPath)));
                        }

                        var unboundFitParameterViewModel = fitViewModels.FirstOrDefault(param =>
                            param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_u ||
                            param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_u);

                        if (unboundFitParameterViewModel != null)
                        {
                            rows.Add(AddRowToTable(table, unboundFitParameterViewModel.Caption, currentMergeSets,
                                mergeSet => GetValueByBinding(mergeSet, unboundFitParameterViewModel.PrettyBindingPath)));
                        }

                        var boundFitParameterViewModel = fitViewModels.FirstOrDefault(param =>
                            param.Model.FitParameterType == FitParameterType.FitParameterTypes.kd_b ||
                            param.Model.FitParameterType == FitParameterType.FitParameterTypes.hill_b);

                        if (boundFitParameterViewModel != null)
                        {
                            rows.Add(AddRowToTable(table, boundFitParameterViewModel.Caption, currentMergeSets,
                                mergeSet => GetValueByBinding(mergeSet, boundFitParameterViewModel.PrettyBindingPath)));
                        }

                        // These quality rows are always added once a main parameter exists,
                        // formatted with eight significant digits.
                        rows.Add(AddRowToTable(table, "Std. Error of Regression", currentMergeSets,
                            mergeSet => GetValueByBinding(mergeSet,
                                context => GetEmptyOrFormattedString(
                                    context.CurrentFitEquationModel.StandardErrorOfTheRegression, "{0:G8}"))));
                        rows.Add(AddRowToTable(table, "Reduced χ²", currentMergeSets,
                            mergeSet => GetValueByBinding(mergeSet,
                                context => GetEmptyOrFormattedString(
                                    context.CurrentFitEquationModel.ReducedChiSquare, "{0:G8}"))));
                        rows.Add(AddRowToTable(table, "Signal to Noise", currentMergeSets,
                            mergeSet => GetValueByBinding(mergeSet,
                                context => GetEmptyOrFormattedString(context.CurrentFitEquationModel.SignalToNoise,
                                    "{0:G8}"))));
                    }
                }
            }

            // Indexes are list positions, not table row positions, so rows[1] ("Target Name") is
            // the first shaded row, even though it sits third in the table after "Graph Color".
            for (var i = 0; i < rows.Count; i++)
            {
                if (i % 2 != 0)
                {
                    rows[i].Shading.Color = _tableAlternatingGray;
                }
            }

            table.Columns[0].HeadingFormat = true;
            table.Columns[0].Format.Font.Bold = true;

            // Table row 0 is the "Name" row, which is printed bold as a header.
            table.Rows[0].Format.Font.Bold = true;
            // Keeps the whole table together on one page, as with the cover table.
            table.Rows[0].KeepWith = table.Rows.Count - 1;

            return table;
        }

        /// <summary>
        /// Gets an object value for a MergeSetModel with a specific binding path
        /// </summary>
        /// <param name="mergeSet">MergeSet for which the value should be resolved</param>
        /// <param name="bindingPath">PropertyPath of the <see cref="MergeSetCompareViewModel"/></param>
        /// <returns>The resolved value</returns>
        private object GetValueByBinding(MergeSetModel mergeSet, string bindingPath)
        {
            // The compare view model that wraps this merge set is found with == on the model; if
            // none exists, null is returned.
            var mergeSetCompareViewModel =
                _compareViewModel.MergeSets.FirstOrDefault(x => x.Model == mergeSet);
            if (mergeSetCompareViewModel == null)
            {
                return null;
            }

            // PropertyPathHelper resolves the string binding path against the compare view model,
            // the same path the compare tab binds to.
            return PropertyPathHelper.GetValue(mergeSetCompareViewModel, bindingPath);
        }

        /// <summary>
        /// Gets an object value for a MergeSetModel with a specific projection
        /// </summary>
        /// <param name="mergeSet">MergeSet for which the value should be resolved</param>
        /// <param name="projection">Projection from the <see cref="MergeSetCompareViewModel"/> to the value</param>
        /// <returns>The resolved value</returns>
        private object GetValueByBinding(MergeSetModel mergeSet, Func<MergeSetCompareViewModel, string> projection)
        {
            // Same lookup as the binding-path overload; only the value extraction differs, using a
            // delegate instead of a path string.
            var mergeSetCompareViewModel =
                _compareViewModel.MergeSets.FirstOrDefault(x => x.Model == mergeSet);
            if (mergeSetCompareViewModel == null)
            {
                return null;
            }

            return projection(mergeSetCompareViewModel);
        }

        /// <summary>
        /// Helper method to add a row to a specific table
        /// </summary>
        /// <param name="table">Migradoc table into which the row should be added/replaced</param>
        /// <param name="rowHeader">Row header</param>
        /// <param name="currentMergeSets">List of current MergeSets</param>
        /// <param name="projection">Projection from the merge set to an associated value</param>
        /// <returns></returns>
        private Row AddRowToTable(Table table, string rowHeader, List<MergeSetModel> currentMergeSets, Func<MergeSetModel, object> projection)
        {
            var row = table.AddRow();

            // Cell 0 receives the row label followed by a colon; the merge-set values fill cells 1
            // to n in list order.
            Cell cell = null;
            var mergeSetIndex = 1;
            cell = row.Cells[0];
            cell.AddParagraph($"{rowHeader}:");

            foreach (var mergeSet in currentMergeSets)
            {
                cell = row.Cells[mergeSetIndex];
                mergeSetIndex++;
                var value = projection(mergeSet);
                var prettyValue = "";

                // This header ignores the projected value and prints the merge set's highest and
                // lowest ligand concentrations joined by " to ".
                if (rowHeader == "Ligand Concentration")
                {
                    prettyValue = mergeSet.HighestLigandConcentration.PrettyValueAndUnit;
                    prettyValue += " to ";
                    prettyValue += mergeSet.LowestLigandConcentration.PrettyValueAndUnit;
                }
                else if (value is double)
                {
                    var numberFormattingString = "{0:G8}";
                    if (rowHeader == "Temperature")
                    {
                        numberFormattingString = "{0:F1}";
                        prettyValue = GetEmptyOrFormattedString((double)value, numberFormattingString) + "°C";
                    }
                    else if (rowHeader.Equals("MST Power") || rowHeader.Equals("Excitation Power"))
                    {
                        prettyValue = GetEmptyOrFormattedString((double)value, numberFormattingString) + "%";
                    }
                    else
                    {
                        prettyValue = GetEmptyOrFormattedString((double)value, numberFormattingString);
                    }
                }
                else
                {
                    // Name and Comments can be long, so they are word-wrapped by AddTextToCell;
                    // continue skips the lock-symbol handling and the plain paragraph below.
                    if (rowHeader == "Name" || rowHeader == "Comments")
                    {
                        AddTextToCell(value.ToString(), cell, table.Format.Font.Size);
                        continue;
                    }
                    // Non-double values, including strings and integers, are printed with
                    // ToString.
                    prettyValue = value.ToString();
                }

                // A lock symbol in a value marks a fixed fit parameter; it is removed and
                // "[Fixed]" is appended, so "1.5🔒" is printed as "1.5[Fixed]".
                if (prettyValue.Contains("🔒"))
                {
                    cell.AddParagraph($"{prettyValue.Replace("🔒", "")}[Fixed]");
                }
                else
                {
                    cell.AddParagraph($"{prettyValue}");
                }
            }


            // Directly after the Name row, an extra row is added with a coloured dot per merge
            // set, using each merge set's graph colour.
            if (rowHeader == "Name")
            {
                var colorSeriesIndex = 1;
                var colorSeriesRow = table.AddRow();
                colorSeriesRow.Cells[0].AddParagraph($"{"Graph Color"}:");

                foreach (var mergeSet in currentMergeSets)
                {
                    var colorCell = colorSeriesRow.Cells[colorSeriesIndex];
                    colorSeriesIndex++;
                    var col = mergeSet.Color;

                    colorCell.AddParagraph("●").
                        Format.Font.Color = new Color(col.A, col.R, col.G, col.B);
                }
            }

            // Returns the header row created above, not the colour row, so callers shade only the
            // rows they requested.
            return row;
        }

        /// <summary>
        /// Adds a merge set to a specific table for raw data
        /// </summary>
        /// <param name="mergeSet">Merge Set which should be added</param>
        /// <param name="index">Index of all merge sets which are currently in the analysis</param>
        private void AddMergeSetDataTable(MergeSetModel mergeSet, int index)
        {
            // Each merge set gets its own section, so its raw data starts on a new page.
            _lastSection = _document.AddSection();
            _lastSection.PageSetup = _pageSetup.Clone();
            _lastSection.PageSetup.HeaderDistance = Unit.FromCentimeter(0.5);

            _lastParagraph = _lastSection.AddParagraph($"Raw data of merged Dose-Response #{index + 1}");
            _lastParagraph.Format.Font.Size = new Unit(Header2FontSize);
            _lastParagraph = _lastSection.AddParagraph($"{mergeSet.Caption}");
            _lastParagraph.Format.SpaceAfter = "0.5cm";

            // GetOrComputeValue returns the merged series, computing it if needed; it is sorted
            // ascending by dose and then reversed, so both tables list the highest dose first.
            var mergedDoseResponsePoints = mergeSet.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue()
                .OrderBy(x => x.Dose).ToList();

            var table = new Table { Borders = { Width = 0.75 } };
            table.AddColumn(Unit.FromCentimeter(6));
            table.AddColumn(Unit.FromCentimeter(6));
            table.AddColumn(Unit.FromCentimeter(6));
            table.AddColumn(Unit.FromCentimeter(6));
            var row = table.AddRow();
            row.Cells[0].AddParagraph("Dose");
            row.Cells[1].AddParagraph("Response (Average)");
            row.Cells[2].AddParagraph("Std. Dev.");
            row.Cells[3].AddParagraph("n");

            // Starting at 1 makes the first data row shaded, with row 0 being the column header
            // row.
            var rowIndex = 1;
            mergedDoseResponsePoints.Reverse();
            foreach (var mergedDoseResponsePoint in mergedDoseResponsePoints)
            {
                // Points in the Outlier or InvisibleOutlier states are left out of this table; any
                // other state is listed.
                if (mergedDoseResponsePoint.Includance != ItemIncludanceInAnalysisState.Outlier && mergedDoseResponsePoint.Includance != ItemIncludanceInAnalysisState.InvisibleOutlier)
                {
                    row = table.AddRow();
                    if (rowIndex % 2 != 0)
                    {
                        row.Shading.Color = _tableAlternatingGray;
                    }
                    row.Cells[0].AddParagraph($"{GetEmptyOrFormattedString(mergedDoseResponsePoint.Dose, "{0:G8}")}");
                    // Response average and standard deviation are rounded to five decimals before
                    // G8 formatting, for example 0.1234567 becomes "0.12346". The outlier table
                    // below prints the values unrounded.
                    row.Cells[1].AddParagraph($"{GetEmptyOrFormattedString(Math.Round(mergedDoseResponsePoint.ResponseAverage, 5), "{0:G8}")}");
                    row.Cells[2].AddParagraph($"{GetEmptyOrFormattedString(Math.Round(mergedDoseResponsePoint.ResponseStdDev, 5), "{0:G8}")}");
                    // The integer count converts implicitly to double for formatting, so 3 is
                    // printed as "3".
                    row.Cells[3].AddParagraph($"{GetEmptyOrFormattedString(mergedDoseResponsePoint.NumberOfMergedDoseResponsePoints, "{0:G8}")}");
                    rowIndex++;
                }
            }

            // HeadingFormat repeats the column header row on every page the table spans.
            table.Rows[0].HeadingFormat = true;
            table.Rows[0].Format.Font.Bold = true;
            table.Rows[0].KeepWith = table.Rows.Count - 1;

            _lastSection.Add(table);

            // The outlier section appears only when at least one point is in any state other than
            // Included; the filter below uses the same rule.
            if (mergedDoseResponsePoints.Any(x => x.Includance != ItemIncludanceInAnalysisState.Included))
            {
                _lastParagraph = _lastSection.AddParagraph();
                _lastParagraph.AddText("Outlier");
                _lastParagraph.Format.SpaceBefore = "0.5cm";

                table = new Table { Borders = { Width = 0.75 } };
                table.AddColumn(Unit.FromCentimeter(6));
                table.AddColumn(Unit.FromCentimeter(6));
                table.AddColumn(Unit.FromCentimeter(6));
                table.AddColumn(Unit.FromCentimeter(6));
                row = table.AddRow();
                row.Cells[0].AddParagraph("Dose");
                row.Cells[1].AddParagraph("Response");
                row.Cells[2].AddParagraph("Std. Dev.");
                row.Cells[3].AddParagraph("Number of merged Points");

                // Shading restarts for the second table, so its first data row is shaded again.
                rowIndex = 1;
                foreach (var mergedDoseResponsePoint in mergedDoseResponsePoints)
                {
                    if (mergedDoseResponsePoint.Includance != ItemIncludanceInAnalysisState.Included)
                    {
                        row = table.AddRow();
                        if (rowIndex % 2 != 0)
                        {
                            row.Shading.Color = _tableAlternatingGray;
                        }
                        row.Cells[0].AddParagraph($"{GetEmptyOrFormattedString(mergedDoseResponsePoint.Dose, "{0:G8}")}");
                        row.Cells[1].AddParagraph($"{GetEmptyOrFormattedString(mergedDoseResponsePoint.ResponseAverage, "{0:G8}")}");
                        row.Cells[2].AddParagraph($"{GetEmptyOrFormattedString(mergedDoseResponsePoint.ResponseStdDev, "{0:G8}")}");
                        row.Cells[3].AddParagraph($"{GetEmptyOrFormattedString(mergedDoseResponsePoint.NumberOfMergedDoseResponsePoints, "{0:G8}")}");
                        rowIndex++;
                    }
                }

                table.Rows[0].HeadingFormat = true;
                table.Rows[0].Format.Font.Bold = true;
                table.Rows[0].KeepWith = table.Rows.Count - 1;

                _lastSection.Add(table);
            }
        }

        /// <summary>
        /// Renders the final PDF document using MigraDoc
        /// </summary>
        /// <param name="path">Path for which the PDF should be saved</param>
        public void Render(string path)
        {
            // The true argument enables Unicode encoding, which the text needs for characters such
            // as "χ²", "±", "°" and "●".
            var renderer = new PdfDocumentRenderer(true) { Document = _document };
            renderer.RenderDocument();
            // Overwrites any existing file at the path; this must run only after InitDocument has
            // finished building the document.
            renderer.PdfDocument.Save(path);
        }

        /// <summary>
        /// Adds a new page with one image which occupies the full page
        /// </summary>
        /// <param name="newPage">Should a new page be added?</param>
        /// <param name="imagePath">Path to the image</param>
        private void AddImage(bool newPage, string imagePath)
        {
            // An empty or whitespace path means the chart export produced nothing, and no section
            // is added.
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return;
            }

            if (newPage)
            {
                _lastSection = _document.AddSection();
                _lastSection.PageSetup = _pageSetup.Clone();
            }

            var image = _lastSection.AddImage(PdfImageSource.FromFile(imagePath));

            image.LockAspectRatio = true;
            image.Left = ShapePosition.Center;
            // The width is 18 cm × 1.5 = 27 cm, and the locked aspect ratio derives the height
            // from it.
            image.Width = new Unit(_maxImageWidth * 1.5, UnitType.Centimeter);
        }

        /// <summary>
        /// Formats a double value if it's not NaN
        /// </summary>
        /// <param name="value">Double value</param>
        /// <param name="format">String format in which the double should be formatted</param>
        /// <returns>String with empty value or formatted double value</returns>
        private string GetEmptyOrFormattedString(double value, string format = "{0:G8}")
        {
            // NaN becomes an empty string so that missing values leave the cell blank instead of
            // printing "NaN".
            if (double.IsNaN(value))
            {
                return "";
            }

            // Invariant culture keeps a dot as the decimal separator regardless of the user's
            // locale.
            return string.Format(
                CultureInfo.InvariantCulture,
                format,
                value);
        }
        
        /// <summary>
        /// Builds a cell paragraph from the text with long words broken into pieces, so that single
        /// long tokens in names or comments wrap within the column. Words are measured in 10 pt
        /// Verdana on a scratch PDF page used only for measuring.
        /// </summary>
        private Paragraph AddTextToCell(string instring, Cell cell, Unit fontsize)

        {
            // String cutting based on PDFsharp

            var document = new PdfDocument();
            var page = document.AddPage();
            var gfx = XGraphics.FromPdfPage(page);

            // Available width: the column width minus both paddings and a further 20-point
            // allowance; words are compared against this Unit's numeric Value.
            Unit columnWith = cell.Column.Width - (cell.Column.LeftPadding + cell.Column.RightPadding + 20);
            XFont font = new XFont("Verdana", 10, XFontStyle.Regular);
            // Split(null) splits on any whitespace; consecutive whitespace yields empty entries,
            // which are appended as extra spaces.
            String[] words = (instring.Split(null));
            String parsedString = "";

            for (int i = 0; i < words.Length; i++)
            {
                // A word whose measured width reaches the limit is replaced by CutTheWord's
                // pieces, each followed by a space so that MigraDoc can break the line between
                // them.
                if (gfx.MeasureString(words[i], font).Width >= columnWith.Value)
                {
                    foreach (string s in CutTheWord(words[i], columnWith.Value))
                    {
                        parsedString = parsedString + s + " ";
                    }
                }
                else
                {
                    parsedString = parsedString + words[i] + " ";
                }
            }

            Paragraph paragraph = cell.AddParagraph(parsedString);
            // The table's font size is applied so that wrapped cells match the rest of the table,
            // even though measuring used a fixed 10 pt font.
            paragraph.Format.Font.Size = fontsize;
            return paragraph;
        }

        /// <summary>
        /// Splits a word into consecutive pieces whose measured 10 pt Verdana width first reaches
        /// maxWidth. An empty string returns an empty array.
        /// </summary>
        private String[] CutTheWord (String s, Double maxWidth)
        {
            var document = new PdfDocument();
            var page = document.AddPage();
            var gfx = XGraphics.FromPdfPage(page);

            XFont font = new XFont("Verdana", 10, XFontStyle.Regular);

            // cut word to parts with maxWidth

            List<string> result = new List<string>(); 
            int startIndex = 0;
            // Grows the current piece one character at a time; as soon as it reaches maxWidth, the
            // piece is emitted including the character that crossed the limit, and the next piece
            // starts after it.
            for (int endIndex = 1; endIndex <= s.Length; endIndex++)
            {
                if (gfx.MeasureString(s.Substring(startIndex, endIndex - startIndex), font).Width >= maxWidth)
                {
                    result.Add(s.Substring(startIndex, endIndex - startIndex));
                    startIndex = endIndex;
                }else if (endIndex == s.Length)
                {
                    result.Add(s.Substring(startIndex, endIndex - startIndex));
                }
            }
            return result.ToArray();
        } 
    }
}
