/*
 * Writes labelled header blocks into EPPlus worksheets describing exported data: a branding
 * banner, where the export came from, sample information, measurement settings, analysis settings
 * and fit results. Each header method takes the current row and column by ref, writes its rows
 * downward from that row, and leaves the row counter just past its block plus one blank separator
 * row, so a caller can pass the same two counters to a series of calls to stack sections
 * vertically. Section methods open with AddTitleWithStyleToWorksheet, then write label/value pairs
 * with the bold label in the start column and the value in the next, and finally shade the body
 * rows with BodyBackgroundColor. None of the methods changes the column counter.
 */
using System;
using System.Linq;
using AffinityAnalysis.ViewModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using OfficeOpenXml;
using BrinoZo;
using Math = System.Math;
using LanbeLix;
using OfficeOpenXml.Style;
using System.Drawing;
using OfficeOpenXml.Table;

// Anyone working with this class needs to be familiar with things like ExcelRange and ExcelWorksheet, ExcelWorkbook etc.
// http://epplus.codeplex.com/
// http://epplus.codeplex.com/releases/view/76863#DownloadId=426289

namespace AffinityAnalysis.Framework
{
    /// <summary>
    /// Only some methods are declared with "this" and can be called as extensions on an
    /// ExcelWorksheet; the others take the worksheet as an ordinary first argument and must be
    /// called through the class name.
    /// </summary>
    public static class EPPlusAffinityHelper
    {
        #region Color scheme
        
        /// <summary>
        /// Fill for the merged title row of every section; it is a mutable public field read at
        /// call time, so assigning it changes the look of every section written afterwards.
        /// </summary>
        public static Color HeaderBackgroundColor = Color.FromArgb(0xA6, 0xA6, 0xA6);
        /// <summary>
        /// Fill for the label/value body of every section, read at each call in the same way as the
        /// header colour.
        /// </summary>
        public static Color BodyBackgroundColor = Color.FromArgb(0xF2, 0xF2, 0xF2);

        #endregion

        #region Header creation for the resulting Excel sheets

        /// <summary>
        /// Writes two merged two-column rows, a bold 20-point centred banner on a solid fill and
        /// then a bold application name and version line, and returns the row counter three rows
        /// further on. Example: headerRowStart 1 fills rows 1 and 2, leaves row 3 blank and returns
        /// 4.
        /// </summary>
        public static void AddPririvikHeaderToWorksheet(this ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart)
        {
            // The range spans the start column and the one to its right, matching the two-column
            // width of the sections below; the using block disposes the range object once its
            // style is set.
            using (var pririvikFirstLine = worksheet.Cells[headerRowStart, headerColStart, headerRowStart, headerColStart + 1])
            {
                pririvikFirstLine.Merge = true;
                pririvikFirstLine.Value = "PririVik Technologies";
                pririvikFirstLine.Style.Font.Bold = true;
                pririvikFirstLine.Style.Font.Size = 20;
                pririvikFirstLine.Style.Fill.PatternType = ExcelFillStyle.Solid;
                // This banner fill is a local value, so unlike the two public colour fields it
                // cannot be changed from outside.
                var pririvikRgbColor = Color.FromArgb(0xc2, 0x0E, 0x27); 
                pririvikFirstLine.Style.Fill.BackgroundColor.SetColor(pririvikRgbColor);
                pririvikFirstLine.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                pririvikFirstLine.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            }
            // Advancing here moves the second banner line onto the row directly under the first.
            headerRowStart += 1;
            using (var pririvikSecondLine = worksheet.Cells[headerRowStart, headerColStart, headerRowStart, headerColStart + 1])
            {
                pririvikSecondLine.Merge = true;
                pririvikSecondLine.Value = BrinoZo.PrettyVersion.GetPrettyAppNameAndVersion("MO.Affinity Analysis");
                pririvikSecondLine.Style.Font.Bold = true;
            }
            // One increment steps past the version line and the next leaves a blank separator row.
            headerRowStart += 1;
            headerRowStart += 1;
        }

        /// <summary>
        /// Writes a titled block of six label/value rows: project title, comment, project path,
        /// analysis-set name, the caller's headerValue and the export time. Example: headerRowStart
        /// 4 puts the title on row 4, the body on rows 5 to 10, and returns 12. A null context is
        /// accepted and yields empty project and analysis values.
        /// </summary>
        public static void AddExportHeaderToWorksheet(this ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, string headerValue, ApplicationContext context)
        {
            AddTitleWithStyleToWorksheet("Origin of exported data", worksheet, ref headerRowStart, ref headerColStart);
            // Remembers the first body row so the final shading covers the label/value rows but
            // not the title row, which keeps its own header fill.
            var start = headerRowStart;

            // Null-propagation by hand: when the context is null, pm is null and each project
            // field below is written as an empty string.
            var pm = context == null ? null : context.ProjectManager;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Project Title:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = pm == null ? "" : pm.CurrentProject.Name;
            // A single space in the third column makes that neighbour non-empty, so long text in
            // the value column is clipped at its edge instead of spilling over into the next
            // column; the other rows repeat this.
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Comment:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = pm == null ? "" : pm.CurrentProject.Comments;
            // Wrapping keeps a long or multi-line project comment inside the value column, growing
            // the row height instead of widening the sheet.
            worksheet.Cells[headerRowStart, headerColStart + 1].Style.WrapText = true;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Project File Path:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = pm == null ? "" : pm.CurrentProject.Path;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Analysis-Set Name:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The context and its current analysis are checked separately, so either being null
            // gives an empty analysis name rather than an exception.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = (context == null || context.CurrentAnalysis == null) ? "" : context.CurrentAnalysis.Caption;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Exported from:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = headerValue;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Exported on:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The timestamp is stored as a real date value, not text, so it stays sortable and
            // filterable; the custom number format only controls how it is displayed, down to
            // milliseconds.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = DateTime.Now;
            worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss.000";
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            // Shading is applied before the last increment, while headerRowStart still points at
            // the final body row; moving it after the increment would also shade the blank
            // separator row.
            worksheet.SetSolidBackgroundWithBorderAndAlign(start, headerRowStart, headerColStart, headerColStart + 1, BodyBackgroundColor);
            // The first increment steps past the export-time row, the second leaves the blank
            // separator row.
            headerRowStart += 1;
            headerRowStart += 1;
        }

        /// <summary>
        /// Writes a titled block of six rows describing a whole merge set: its name, the
        /// measurement time or time span, capillary type, target, target concentration and ligand.
        /// Example: headerRowStart 10 puts the title on row 10, the body on rows 11 to 16 and
        /// returns 18.
        /// </summary>
        public static void AddSampleInfoHeaderFromMergeSetToWorksheet(ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, MergeSetModel mergesetModel)
        {
            AddTitleWithStyleToWorksheet("Sample Information", worksheet, ref headerRowStart, ref headerColStart);
            var start = headerRowStart;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Merge-Set Name:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mergesetModel.Caption;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Date of Measurement:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // Flattens the measurements of every run in the merge set into one list so the
            // earliest and latest start times can be taken across all runs.
            var mstModels = mergesetModel.Runs.SelectMany(x => x.MSTModels).ToList();
            // Needs at least one measurement across the runs: with an empty list, Min on DateTime
            // throws InvalidOperationException. Both ends are converted to local time before
            // comparing and printing.
            var measureStart = mstModels.Min(x => x.UtcStarted).ToLocalTime();
            var measureEnd = mstModels.Max(x => x.UtcStarted).ToLocalTime();
            // Equal ends mean one instant, so a single timestamp is written. Example: earliest
            // 09:00:00.000 and latest 09:12:30.500 give "… 09:00:00 → … 09:12:30.5", because the
            // FFF specifier drops trailing zeros and also drops the decimal point when the
            // fraction is zero.
            if (measureStart == measureEnd)
            {
                // Unlike the export time, the date here is written as formatted text, so the
                // spreadsheet treats it as a string rather than a date value.
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = measureStart.ToString("yyyy-MM-dd HH:mm:ss.FFF");
            }
            else
            {
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = measureStart.ToString("yyyy-MM-dd HH:mm:ss.FFF") + " → " + measureEnd.ToString("yyyy-MM-dd HH:mm:ss.FFF"); ;
            }
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Capillary Type:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mergesetModel.CapillaryType.FullDescription;
            worksheet.Cells[headerRowStart, headerColStart + 2].Value = " ";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Target:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mergesetModel.TargetCaption;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "TargetConcentration:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The concentration is written as its raw base value; a NaN here goes straight into
            // the cell, unlike the per-measurement header, which replaces NaN with "n/a".
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mergesetModel.TargetConcentration.BaseValue;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Ligand:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mergesetModel.LigandCaption;
            // Shades from the first body row down to the ligand row before the counter moves on.
            worksheet.SetSolidBackgroundWithBorderAndAlign(start, headerRowStart, headerColStart, headerColStart + 1, BodyBackgroundColor);
            headerRowStart += 1;

            // Leaves one blank separator row after the block.
            headerRowStart += 1;
        }

        /// <summary>
        /// Extension-method entry point for a single measurement; it unpacks the four settings from
        /// the MSTModel and forwards them to the private worker below.
        /// </summary>
        public static void AddMeasurementSettingsHeaderToWorksheet(this ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, MSTModel mstModel)
        {
            AddMeasurementSettingsHeaderToWorksheet(worksheet, ref headerRowStart, ref headerColStart, mstModel.MstPower,
                mstModel.ExcitationPower, mstModel.TemperatureSetpoint, mstModel.AcquisitionMode);
        }

        /// <summary>
        /// Same as the MSTModel overload, but takes the settings from a RunModel and is called as
        /// an ordinary static method.
        /// </summary>
        public static void AddMeasurementSettingsHeaderToWorksheet(ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, RunModel runModel)
        {
            AddMeasurementSettingsHeaderToWorksheet(worksheet, ref headerRowStart, ref headerColStart, runModel.MstPower,
                runModel.ExcitationPower, runModel.TemperatureSetpoint, runModel.AcquisitionMode);
        }

        /// <summary>
        /// Same as the other overloads, but takes the settings from a MergeSetModel.
        /// </summary>
        public static void AddMeasurementSettingsHeaderToWorksheet(ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, MergeSetModel mergesetModel)
        {
            AddMeasurementSettingsHeaderToWorksheet(worksheet, ref headerRowStart, ref headerColStart, mergesetModel.MstPower,
                mergesetModel.ExcitationPower, mergesetModel.TemperatureSetpoint, mergesetModel.AcquisitionMode);
        }

        /// <summary>
        /// Shared worker for the three public overloads; writes a titled block of four rows: MST
        /// power, excitation power, excitation type and thermostat setpoint. Example:
        /// headerRowStart 20 puts the title on row 20, the body on rows 21 to 24 and returns 26.
        /// </summary>
        private static void AddMeasurementSettingsHeaderToWorksheet(ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, double mstPower, double excitationPower, double temperatureSetpoint, sAcquisitionMode aquisitionMode)
        {
            AddTitleWithStyleToWorksheet("Measurement Settings", worksheet, ref headerRowStart, ref headerColStart);
            var start = headerRowStart;

            worksheet.Cells[headerRowStart, headerColStart].Value = "MST-Power:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The MST power is written as the string produced by MSTPowerConverter with the "F"
            // argument, so the cell holds text, not a number.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = MSTPowerConverter.FormattedMSTPower(mstPower, "F");
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Excitation-Power:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The backslash escapes the percent sign, so it is shown literally after the value
            // instead of scaling it by 100. Example: 20 is displayed as "20%", not "2000%".
            worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\%";
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = excitationPower;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Excitation type:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = aquisitionMode.FullDescription;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Thermostat Setpoint:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // NaN stands for a switched-off thermostat and is shown as "(disabled)" text; any
            // other value stays numeric with a one-decimal °C format, so 25 appears as "25.0°C".
            if (Double.IsNaN(temperatureSetpoint))
            {
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = "(disabled)";
            }
            else
            {
                worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "0.0°C";
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = temperatureSetpoint;
            }
            // Shades from the first body row through the thermostat row, then one increment leaves
            // the block and a second leaves the blank separator row.
            worksheet.SetSolidBackgroundWithBorderAndAlign(start, headerRowStart, headerColStart, headerColStart + 1, BodyBackgroundColor);
            headerRowStart += 1;

            headerRowStart += 1;
        }

        /// <summary>
        /// Writes a titled block whose rows depend on the runtime type of the evaluator: six rows
        /// for a hot/cold region model, two or four for an initial-fluorescence model, and one
        /// "Unknown!" row otherwise. Each branch leaves headerRowStart on its own last written row,
        /// and the shared tail then shades and advances.
        /// </summary>
        public static void AddAnalysisSettingsHeaderToWorksheet(ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, IResponseEvaluatorModel responseEvaluatorModel)
        {
            AddTitleWithStyleToWorksheet("Analysis Settings", worksheet, ref headerRowStart, ref headerColStart);
            var start = headerRowStart;

            // A null evaluator fails both type tests and falls through to the "Unknown!" branch.
            if (responseEvaluatorModel is HotColdRegionModel)
            {
                var hotColdModel = (HotColdRegionModel) responseEvaluatorModel;
                worksheet.Cells[headerRowStart, headerColStart].Value = "Type of Analysis:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = "MST";
                headerRowStart += 1;

                worksheet.Cells[headerRowStart, headerColStart].Value = "Evaluation strategy:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = hotColdModel.FullDescription();
                headerRowStart += 1;

                worksheet.Cells[headerRowStart, headerColStart].Value = "Cold Region Start:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\s";
                // Region bounds are rounded to two decimals and shown with a literal "s" suffix
                // through the escaped format. Example: 4.996 rounds to 5 and is displayed as "5s".
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = Math.Round(hotColdModel.ColdStart, 2);
                headerRowStart += 1;

                worksheet.Cells[headerRowStart, headerColStart].Value = "Cold Region End:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\s";
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = Math.Round(hotColdModel.ColdEnd, 2);
                headerRowStart += 1;

                worksheet.Cells[headerRowStart, headerColStart].Value = "Hot Region Start:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\s";
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = Math.Round(hotColdModel.HotStart, 2);
                headerRowStart += 1;

                worksheet.Cells[headerRowStart, headerColStart].Value = "Hot Region End:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\s";
                // There is no increment after the last region row, because the shared tail shades
                // through the current row and only then advances.
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = Math.Round(hotColdModel.HotEnd, 2);
            }
            else if (responseEvaluatorModel is InitialFluorescenceResponseEvaluatorModel)
            {
                var fInitialModel = (InitialFluorescenceResponseEvaluatorModel)responseEvaluatorModel;
                worksheet.Cells[headerRowStart, headerColStart].Value = "Type of Analysis:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = "Initial fluorescence";
                headerRowStart += 1;

                worksheet.Cells[headerRowStart, headerColStart].Value = "Evaluation strategy:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                // The counter is not advanced here: if no user-defined region is needed, this
                // strategy row is the block's last row and the tail shading stops on it.
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = fInitialModel.EvaluationStrategy.FullDescription;

                // Only strategies that need a user-defined region add the two region rows; the
                // increment at the top of this block first moves off the strategy row.
                if (fInitialModel.EvaluationStrategy.RequiresUserDefinedRegion)
                {
                    headerRowStart += 1;
                    worksheet.Cells[headerRowStart, headerColStart].Value = "Region Start:";
                    worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\s";
                    worksheet.Cells[headerRowStart, headerColStart + 1].Value = Math.Round(fInitialModel.RegionStart, 2);
                    headerRowStart += 1;
                    worksheet.Cells[headerRowStart, headerColStart].Value = "Region End:";
                    worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General\\s";
                    worksheet.Cells[headerRowStart, headerColStart + 1].Value = Math.Round(fInitialModel.RegionEnd, 2);
                }
            }
            else
            {
                // Fallback for null or any other evaluator type: a single row marks the analysis
                // type as unknown.
                worksheet.Cells[headerRowStart, headerColStart].Value = "Type of Analysis:";
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = "Unknown!";
            }
            // Shared tail for all three branches: shades from the first body row to the row the
            // branch stopped on, then steps past it and past one blank separator row.
            worksheet.SetSolidBackgroundWithBorderAndAlign(start, headerRowStart, headerColStart, headerColStart + 1, BodyBackgroundColor);
            headerRowStart += 1;

            headerRowStart += 1;
        }

        /// <summary>
        /// Writes a titled fit-results block: the fit model name, the four curve parameters of a kd
        /// or hill fit, the standard error of the regression and the confidence interval. With a kd
        /// or hill fit, headerRowStart 30 puts the title on row 30, the body on rows 31 to 37 and
        /// returns 39; any other fit type writes no parameter rows and returns 35.
        /// </summary>
        public static void AddAnalysisResultsHeaderToWorksheet(ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, FitEquationType currentFitType, FitEquationBaseModel currentFitModel)
        {
            AddTitleWithStyleToWorksheet("Fit Results (" + currentFitType.Caption + ")", worksheet, ref headerRowStart, ref headerColStart);
            var start = headerRowStart;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Fit Model:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = currentFitType.Caption;
            headerRowStart += 1;

            // Stays empty for fit types other than kd and hill, which makes the confidence label
            // read just " Confidence:".
            string lastParamName = "";
            if (currentFitType == FitEquationType.FitEquationTypes.kd)
            {
                // Requires CurveParameters to contain a parameter of each requested type:
                // FirstOrDefault returns null when none matches, and the IsFixed access then
                // throws NullReferenceException. The same holds for every parameter looked up
                // below.
                var topParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.kd_u)
                    .Select(x => x).FirstOrDefault();

                // A fixed parameter gets a number format that appends a lock symbol after the
                // value, marking it as held constant rather than fitted; free parameters keep the
                // default format.
                if (topParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart].Value = topParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                // A NaN output is replaced by the text "n/a"; every other value, infinities
                // included, is written as a number.
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(topParam.OutputValue, "n/a");
                headerRowStart += 1;

                var bottomParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.kd_b).Select(x => x).FirstOrDefault();
                if (bottomParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart].Value = bottomParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(bottomParam.OutputValue, "n/a");
                headerRowStart += 1;
                
                var kdParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.kd_kd)
                    .Select(x => x).FirstOrDefault();
                if (kdParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart].Value = kdParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(kdParam.OutputValue, "n/a");
                headerRowStart += 1;

                var slopeParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.kd_ct)
                    .Select(x => x).FirstOrDefault();
                if (slopeParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart].Value = slopeParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(slopeParam.OutputValue, "n/a");
                headerRowStart += 1;
                // The confidence label takes the kd parameter's name, not the slope parameter's
                // that was written last, so the confidence row reads as belonging to kd.
                lastParamName = kdParam.Name;
            } else if (currentFitType == FitEquationType.FitEquationTypes.hill)
            {
                var topParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.hill_u)
                    .Select(x => x).FirstOrDefault();
                worksheet.Cells[headerRowStart, headerColStart].Value = topParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                if (topParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(topParam.OutputValue, "n/a");
                headerRowStart += 1;

                var bottomParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.hill_b)
                    .Select(x => x).FirstOrDefault();
                worksheet.Cells[headerRowStart, headerColStart].Value = bottomParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                if (bottomParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(bottomParam.OutputValue, "n/a");
                headerRowStart += 1;

                var thHillConstParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.hill_s)
                    .Select(x => x).FirstOrDefault();
                worksheet.Cells[headerRowStart, headerColStart].Value = thHillConstParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                if (thHillConstParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(thHillConstParam.OutputValue, "n/a");
                headerRowStart += 1;

                var ecHillParam = currentFitModel.CurveParameters.Where(x => x.FitParameterType == FitParameterType.FitParameterTypes.hill_e)
                    .Select(x => x).FirstOrDefault();
                worksheet.Cells[headerRowStart, headerColStart].Value = ecHillParam.Name;
                worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
                if (ecHillParam.IsFixed)
                {
                    worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "General 🔒";
                }
                worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(ecHillParam.OutputValue, "n/a");
                headerRowStart += 1;
                // In the hill branch the named parameter is the last one written, so the
                // confidence row is labelled after it.
                lastParamName = ecHillParam.Name;
            }

            worksheet.Cells[headerRowStart, headerColStart].Value = "Standard Deviation:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The cell shows the fit model's standard error of the regression under the "Standard
            // Deviation" label, with "n/a" for NaN.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(currentFitModel.StandardErrorOfTheRegression, "n/a");
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = lastParamName + " Confidence:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // When the interval is NaN the cell gets the text "n/a" instead of a number.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(currentFitModel.ConfidenceInterval, "n/a"); 
            // The format prefixes a plus-minus sign to numeric values. Example: 0.35 is displayed
            // as "±0.35".
            worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "±General";
            // Shades from the fit-model row down to the confidence row before the two final
            // increments.
            worksheet.SetSolidBackgroundWithBorderAndAlign(start, headerRowStart, headerColStart, headerColStart + 1, BodyBackgroundColor);
            headerRowStart += 1;

            headerRowStart += 1;
        }

        /// <summary>
        /// Returns object so one cell assignment can receive either the placeholder string or the
        /// boxed double. Example: NaN with "n/a" gives "n/a", and 1.5 gives 1.5.
        /// </summary>
        private static object NaNCheckToExcelOutput(double outputValue, string naNValue)
        {
            if (double.IsNaN(outputValue)) return naNValue;
            return outputValue;
        }

        /// <summary>
        /// Writes one merged, bold, 14-point, centred title row spanning headerColSpan columns,
        /// fills it with HeaderBackgroundColor and advances the row counter by exactly one, with no
        /// blank row. The default span of two matches the label/value width of the sections.
        /// </summary>
        public static void AddTitleWithStyleToWorksheet(string title, ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, int headerColSpan = 2)
        {
            // The last column is start + span - 1. Example: column 3 with the default span of 2
            // merges columns 3 and 4; a span of 1 covers only the start column.
            using (var section = worksheet.Cells[headerRowStart, headerColStart, headerRowStart, headerColStart + headerColSpan-1])
            {
                section.Merge = true;
                section.Value = title;
                section.Style.Font.Size = 14;
                section.Style.Font.Bold = true;
                section.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                // The fill is applied to the same single row that was just merged, using the
                // shared header colour.
                worksheet.SetBackground(headerRowStart, headerRowStart, headerColStart, headerColStart + headerColSpan - 1, HeaderBackgroundColor);
            }
            headerRowStart += 1;
        }

        /// <summary>
        /// Writes a titled block of nine rows for a single measurement: merge-set and run names,
        /// start time, capillary type and position, ligand with its concentration, and target with
        /// its concentration. Example: headerRowStart 40 puts the title on row 40, the body on rows
        /// 41 to 49 and returns 51.
        /// </summary>
        public static void AddSampleInfoHeaderToWorksheet(this ExcelWorksheet worksheet, ref int headerRowStart, ref int headerColStart, MSTModel mstModel, ApplicationContext context)
        {
            AddTitleWithStyleToWorksheet("Sample Information", worksheet, ref headerRowStart, ref headerColStart);
            var start = headerRowStart;

            // The parent merge set and run are looked up through the context hierarchy, so context
            // must not be null; a null lookup result is written as an empty name instead of
            // throwing.
            var mergesetModel = context.Hierarchy.GetParentMergeSet(mstModel);
            var runModel = context.Hierarchy.GetParentRun(mstModel);

            worksheet.Cells[headerRowStart, headerColStart].Value = "Merge-Set Name:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mergesetModel == null ? "" : mergesetModel.Caption;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Run Name:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = runModel == null ? "" : runModel.Caption;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Date of Measurement:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // Stored as a local date value with a millisecond display format, so unlike the
            // merge-set header the spreadsheet can sort and filter it as a date.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mstModel.UtcStarted.ToLocalTime();
            worksheet.Cells[headerRowStart, headerColStart + 1].Style.Numberformat.Format = "yyyy-MM-dd HH:mm:ss.000";
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Capillary Type:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mstModel.CapillaryType.FullDescription;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Capillary Position:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The capillary position is written as the raw index from the model.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mstModel.CapillaryPositionIndex;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Ligand:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mstModel.LigandCaption;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Ligand Concentration:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            // The ligand concentration goes in as a raw base value, so a NaN here is not replaced,
            // while the target concentration below gets "n/a" for NaN.
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mstModel.LigandConcentration.BaseValue;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "Target:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = mstModel.TargetCaption;
            headerRowStart += 1;

            worksheet.Cells[headerRowStart, headerColStart].Value = "TargetConcentration:";
            worksheet.Cells[headerRowStart, headerColStart].Style.Font.Bold = true;
            worksheet.Cells[headerRowStart, headerColStart + 1].Value = NaNCheckToExcelOutput(mstModel.TargetConcentration.BaseValue, "n/a");

            // Shading stops on the target-concentration row, where the counter still points
            // because that row did not advance it.
            worksheet.SetSolidBackgroundWithBorderAndAlign(start, headerRowStart, headerColStart, headerColStart + 1, BodyBackgroundColor);
            // The first increment steps past the last body row, the second leaves the blank
            // separator row.
            headerRowStart += 1;
            headerRowStart += 1;
        }
        #endregion
    }
}
