/*
 * Builds OxyPlot charts from MST traces, capillary scans, initial fluorescence, bleaching rates
 * and dose-response data, and writes them to PNG or SVG files or to the clipboard. Each public
 * export method turns its inputs into a PlotModel through SetUpPlotModel, adds one series per
 * trace, point group or fitted curve, and then hands the model to GenerateReport. Legend entries
 * are shared across merge sets through a usedMergeSets list that SeriesTitleOverwatch fills, so
 * each merge set is labelled once and the legend stops growing after 23 entries. ExportWithDialog
 * and ClipboardGraphWithoutDialog pick the target file and then call an export action that wraps
 * one of these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.CompareResults;
using AffinityAnalysis.ViewModel.DoseResponseFit;
using AffinityAnalysis.ViewModel.RawInspection;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Types;
using BrinoZo;
using Math = System.Math;
using BrinoZo.IO;
using LanbeLix;
using LanbeLix;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Reporting;
using OxyPlot.Series;
using Exporting.OxyPlot;
using LanbeLix.SciChart;
using AffinityAnalysis.ViewModel.Charts;
using OxyPlot.Axes;
using PngExporter = OxyPlot.Wpf.PngExporter;
using SvgExporter = OxyPlot.SvgExporter;
using WpfColor = System.Windows.Media.Color;
using System.Windows.Media;

namespace AffinityAnalysis.ViewModel.Export
{
    /// <summary>
    /// Stateless apart from the dispatcher field; every export builds a fresh PlotModel and a fresh
    /// usedMergeSets list, so calls do not affect one another.
    /// </summary>
    public class OxyExport
    {
        /// <summary>
        /// Resolved once, when the type is first used. GenerateReport routes all rendering through
        /// it so the exporters run on the dispatcher's thread.
        /// </summary>
        private static readonly IDispatcher _dispatcher = GlobalFactory.Instance.Resolve<IDispatcher>();

        /// <summary>
        /// Creates a model with culture-invariant formatting, a legend inside the bottom-right
        /// corner capped at 220 wide, an x axis that is linear or logarithmic, and a linear y axis.
        /// yMin and yMax default to NaN, which leaves OxyPlot to choose the y range. xPadding
        /// applies to both ends of the x axis. yTopPadding applies only to the top of the y axis,
        /// and the bottom is fixed at 0.1.
        /// </summary>
        private static PlotModel SetUpPlotModel(string title, string xAxisTitle, string xAxisUnit, string yAxisTitle, string yAxisUnit, bool isLinearAxis, double yMin = double.NaN, double yMax = double.NaN, double xPadding = 0, double yTopPadding = 0.1)
        {
            var plotModel = new PlotModel
            {
                Culture = CultureInfo.InvariantCulture,
                Title = title,
                LegendPosition = LegendPosition.RightBottom,
                LegendPlacement = LegendPlacement.Inside,
                LegendTitle = " ".Repeat(1500),
                LegendTitleFontSize = 1,
                LegendMaxWidth = 220,
            };

            LinearAxisWithProperLabels yAxis;
            // Trace, capillary and bleaching charts pass true here. All dose-response and
            // initial-fluorescence charts pass false, so their concentrations go on a log scale.
            if (isLinearAxis)
            {
                var xAxis = new LinearAxisWithProperLabels()
                {
                    Position = AxisPosition.Bottom,
                    MinorTickSize = 0,
                    Title = xAxisTitle,
                    Unit = xAxisUnit,
                    MinimumPadding = xPadding,
                    MaximumPadding = xPadding
                };

                plotModel.Axes.Add(xAxis);
            }
            else
            {
                // The log axis labels ticks in scientific notation with one decimal, so 0.00025 is
                // shown as 2.5E-04.
                var xAxis = new LogarithmicAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = xAxisTitle,
                    Unit = xAxisUnit,
                    MinimumPadding = xPadding,
                    MaximumPadding = xPadding,
                    LabelFormatter = d => $"{d:0.0E+00}"
                };

                plotModel.Axes.Add(xAxis);
            }

            // The y axis is always linear. The explicit Minimum and Maximum come from the callers
            // that compute a data-driven range.
            yAxis = new LinearAxisWithProperLabels()
            {
                Position = AxisPosition.Left,
                MinorTickSize = 0,
                MaximumPadding = yTopPadding,
                MinimumPadding = 0.1,
                Title = yAxisTitle,
                Unit = yAxisUnit,
                Minimum = yMin,
                Maximum = yMax
            };

            plotModel.Axes.Add(yAxis);

            return plotModel;
        }

        /// <summary>
        /// Returns the merge set's caption, passed through Truncate(28), the first time the set's
        /// SqlId is seen, and records the id. Any later call for the same set returns an empty
        /// string, so that series gets no second legend label.
        /// </summary>
        private static string AddSeriesTitle(List<string> usedMergeSets, MergeSetModel parentMergeSet)
        {
            if (!usedMergeSets.Contains(parentMergeSet.SqlId))
            {
                usedMergeSets.Add(parentMergeSet.SqlId);
                return parentMergeSet.Caption.Truncate(28);
            }
            return "";
        }

        /// <summary>
        /// Caps the legend. AddSeriesTitle runs first, so the count already includes the current
        /// set. When a new set brings the count to exactly 23, an untitled-placeholder series with
        /// a vertical-ellipsis title is added and the 23rd caption is dropped. From the 24th
        /// distinct set on, titles are always empty. So sets 1 to 22 are named, and the ellipsis
        /// stands for the rest.
        /// </summary>
        private static string SeriesTitleOverwatch(PlotModel pm, List<string> usedMergeSets, MergeSetModel parentMergeSet)
        {
            var title = AddSeriesTitle(usedMergeSets, parentMergeSet);

            // The non-empty title check makes the placeholder appear only once. A later series of
            // the 23rd set still sees a count of 23, but it gets an empty title from
            // AddSeriesTitle.
            if (usedMergeSets.Count == 23 && !string.IsNullOrEmpty(title))
            {
                ScatterErrorSeries plotPlaceHolder = new ScatterErrorSeries()
                {
                    MarkerFill = OxyColor.FromArgb(0, 255, 255, 255),//necessary, else the dots of point markers ScatterSeries will show up
                    Title = "⋮"//vertical ellipsis
                };
                pm.Series.Add(plotPlaceHolder);
                title = "";
            }

            if (usedMergeSets.Count > 23)
            {
                title = "";
            }
            return title;
        }

        /// <summary>
        /// Shades the cold and hot x ranges of the analysis with translucent blue and red. No Y
        /// bounds are set, so each band spans the full height of the plot. The bands sit below the
        /// series so the traces stay visible.
        /// </summary>
        private static void AddHotColdRegions(PlotModel pm, HotColdRegionModel hotColdRegionModel)
        {
            var rectangleColdAnnotation = new RectangleAnnotation();
            var rectangleHotAnnotation = new RectangleAnnotation();
            rectangleColdAnnotation.MinimumX = hotColdRegionModel.ColdStart;
            rectangleColdAnnotation.MaximumX = hotColdRegionModel.ColdEnd;
            rectangleColdAnnotation.Fill = OxyColor.FromArgb(100, 0, 0, 255);
            rectangleColdAnnotation.Layer = AnnotationLayer.BelowSeries;

            rectangleHotAnnotation.MinimumX = hotColdRegionModel.HotStart;
            rectangleHotAnnotation.MaximumX = hotColdRegionModel.HotEnd;
            rectangleHotAnnotation.Fill = OxyColor.FromArgb(100, 255, 0, 0);
            rectangleHotAnnotation.Layer = AnnotationLayer.BelowSeries;

            pm.Annotations.Add(rectangleColdAnnotation);
            pm.Annotations.Add(rectangleHotAnnotation);
        }

        /// <summary>
        /// Greys out everything outside the evaluated fluorescence region. One rectangle runs from
        /// RegionEnd to the right edge, and the other from the left edge to RegionStart. Both are
        /// computed on demand from the evaluator's computation node.
        /// </summary>
        private static void AddGreyRegions(PlotModel pm, InitialFluorescenceResponseEvaluatorModel initialFluorescenceResponseEvaluatorModel)
        {
            var responseEvaluatorParameter = initialFluorescenceResponseEvaluatorModel.ResponseEvaluatorParameterComputationNode.GetOrComputeValue();
            var endRegion = responseEvaluatorParameter.RegionEnd;
            var startRegion = responseEvaluatorParameter.RegionStart;

            var rectangleStartAnnotation = new RectangleAnnotation() { MinimumX = endRegion };
            rectangleStartAnnotation.Layer = AnnotationLayer.BelowSeries;
            rectangleStartAnnotation.Fill = OxyColor.FromArgb(100, 150, 150, 150);
            pm.Annotations.Add(rectangleStartAnnotation);

            var rectangleEndAnnotation = new RectangleAnnotation() { MaximumX = startRegion };
            rectangleEndAnnotation.Layer = AnnotationLayer.BelowSeries;
            rectangleEndAnnotation.Fill = OxyColor.FromArgb(100, 150, 150, 150);
            pm.Annotations.Add(rectangleEndAnnotation);
        }

        /// <summary>
        /// Exports only the traces whose view model is visible. The dictionary's iteration order
        /// decides the series order, and so which merge sets get legend labels first.
        /// </summary>
        public static string ExportProjectMSTTracesChart(FileInfo fileInfo,
            Dictionary<MSTModel, DoseResponseMSTTraceViewModel> mstModelToViewModel,
            ApplicationContext applicationContext,
            bool isNormalized, bool withHotColdRegions, bool toClipboard = false)
        {
            return ExportMSTTracesChart(fileInfo, mstModelToViewModel.Where(vm => vm.Value.IsVisible).Select(vm => vm.Key), applicationContext, isNormalized, withHotColdRegions, toClipboard);
        }

        /// <summary>
        /// Returns the full path it wrote to. The y axis title and unit follow isNormalized, for
        /// example "Relative Fluorescence" with "-" or "Raw Fluorescence" with "counts".
        /// </summary>
        public static string ExportMSTTracesChart(FileInfo fileInfo,
            IEnumerable<MSTModel> mstModelsToExport,
            ApplicationContext applicationContext,
            bool isNormalized, bool withHotColdRegions, bool toClipboard = false)
        {
            // Regions come from CurrentAnalysis, so asking for them without an analysis fails
            // before any plotting.
            if (applicationContext.CurrentAnalysis == null && withHotColdRegions)
            {
                throw new InvalidOperationException("Cannot export MST Traces with regions on Raw Inspection data");
            }

            var pm = SetUpPlotModel(GenerateTitleFromContext(applicationContext, "MST-Traces"),
                "MST experiment time",
                "s",
                isNormalized ? "Relative Fluorescence" : "Raw Fluorescence",
                isNormalized ? "-" : "counts",
                true);

            var usedMergeSets = new List<string>();
            foreach (var item in mstModelsToExport)
            {
                var parentMergeSet = applicationContext.Hierarchy.GetParentMergeSet(item);

                // Traces without a parent merge set use the default series color, and they also
                // get no legend title below.
                var color = parentMergeSet != null ? parentMergeSet.Color.ToOxyColor() : RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor.ToOxyColor();
                var outlierColor = RenderableSeriesHelper.OutlierColor;
                var outlierOxyColor = OxyColor.FromArgb(outlierColor.A, outlierColor.R, outlierColor.G, outlierColor.B);

                var trace = isNormalized ? item.GetNormalizedMstTrace() : item.GetRawMstTrace();
                var dataPoints = trace.Select(trace1 => new DataPoint(trace1.T, trace1.F));
                // Outliers and traces without a merge set stay untitled. This keeps them out of
                // the legend count, so only included traces can claim a merge set's single label.
                var title = parentMergeSet != null && item.ItemIncludanceInAnalysisState != ItemIncludanceInAnalysisState.Outlier ? SeriesTitleOverwatch(pm, usedMergeSets, parentMergeSet) : "";

                LineSeries mstTraceSeries = new LineSeries()
                {
                    Color = item.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Outlier ? outlierOxyColor : color,
                    StrokeThickness = 1,
                    Title = title
                };

                mstTraceSeries.Points.AddRange(dataPoints);

                pm.Series.Add(mstTraceSeries);
            }

            // The region type depends on the analysis mode. MST gets hot/cold bands,
            // InitialFluorescence gets grey outer bands, and any other mode gets none even when
            // withHotColdRegions is true.
            if (applicationContext.CurrentAnalysis != null)
            {
                if (applicationContext.CurrentAnalysis.AnalysisSetMode == AnalysisSetMode.MST &&
                    withHotColdRegions)
                {
                    AddHotColdRegions(pm, applicationContext.CurrentAnalysis.HotColdRegionModel);
                }
                else if (applicationContext.CurrentAnalysis.AnalysisSetMode == AnalysisSetMode.InitialFluorescence &&
                         withHotColdRegions)
                {
                    AddGreyRegions(pm, applicationContext.CurrentAnalysis.InitialFluorescenceResponseEvaluatorModel);
                }
            }

            GenerateReport(fileInfo, pm, toClipboard);

            return fileInfo.FullName;
        }

        /// <summary>
        /// Adds the per-run shifted dose-response points as small plus markers, as two series per
        /// run: non-outliers in the merge set color and outliers in the outlier color. Nothing is
        /// added when the whole analysis is selected.
        /// </summary>
        private static void AddShiftedPointsToPlotModel(PlotModel pm, MergeSetModel mergeSetModel, ApplicationContext applicationContext)
        {
            var color = OxyColor.FromArgb(mergeSetModel.Color.A, mergeSetModel.Color.R, mergeSetModel.Color.G, mergeSetModel.Color.B);
            var outlierColor = RenderableSeriesHelper.OutlierColor;
            var outlierOxyColor = OxyColor.FromArgb(outlierColor.A, outlierColor.R, outlierColor.G, outlierColor.B);

            if (!(applicationContext.SelectedItem is AnalysisModel))
            {
                foreach (var listOfDoseResponsePoints in mergeSetModel.MergedDoseResponseSeries.ShiftedDoseResponseSeriesComputationNode.GetOrComputeValue())
                {
                    // A run's list is drawn only if its first point's MST model belongs to one of
                    // the runs of the current merge set. The first point alone decides for the
                    // whole list.
                    if (
                        applicationContext.CurrentMergeSet.Runs.FirstOrDefault(
                            x => x.MSTModels.Contains(listOfDoseResponsePoints.FirstOrDefault().MstModel)) !=
                        null)
                    {
                        ScatterSeries shiftedPointsReg = new ScatterSeries()
                        {
                            MarkerFill = color,
                            MarkerStroke = color,
                            MarkerSize = 2,
                            MarkerStrokeThickness = 2,
                            MarkerType = MarkerType.Plus
                        };

                        // Points are split by their own Includance, so one run can feed both
                        // series.
                        foreach (var doseResponsePoint in listOfDoseResponsePoints.Where(x => x.Includance != ItemIncludanceInAnalysisState.Outlier))
                        {
                            shiftedPointsReg.Points.Add(new ScatterPoint(doseResponsePoint.NonZeroDose, doseResponsePoint.Response));
                        }

                        ScatterSeries shiftedPointsOutlier = new ScatterSeries()
                        {
                            MarkerFill = outlierOxyColor,
                            MarkerStroke = outlierOxyColor,
                            MarkerSize = 2,
                            MarkerStrokeThickness = 2,
                            MarkerType = MarkerType.Plus
                        };

                        foreach (
                            var doseResponsePoint in
                            listOfDoseResponsePoints.Where(
                                x => x.Includance == ItemIncludanceInAnalysisState.Outlier))
                        {
                            shiftedPointsOutlier.Points.Add(new ScatterPoint(doseResponsePoint.NonZeroDose, doseResponsePoint.Response));
                        }

                        pm.Series.Add(shiftedPointsReg);
                        pm.Series.Add(shiftedPointsOutlier);
                    }
               }
            }
        }

        /// <summary>
        /// Adds a merge set's averaged dose-response points as circles with vertical error bars.
        /// Included points go in a series titled through SeriesTitleOverwatch. Outlier points go in
        /// an untitled series in the outlier color. Points in any other state, such as
        /// InvisibleOutlier, are not drawn.
        /// </summary>
        private static void AddMergeSetDataToPlotModel(PlotModel pm, 
            MergeSetModel mergeSetModel, 
            ApplicationContext applicationContext,
            List<string> usedMergeSets,
            List<MergedDoseResponsePointValue> mergedDoseResponsePointValue, 
            bool isFromDoseResponse)
        {
            //register new series for included and one for analysis-excluded type points
            var color = OxyColor.FromArgb(mergeSetModel.Color.A, mergeSetModel.Color.R, mergeSetModel.Color.G, mergeSetModel.Color.B);
            var outlierColor = RenderableSeriesHelper.OutlierColor;
            var outlierOxyColor = OxyColor.FromArgb(outlierColor.A, outlierColor.R, outlierColor.G, outlierColor.B);

            var includedPoints = new ScatterErrorSeries()
            {
                MarkerFill = color,
                ErrorBarColor = color,
                MarkerSize = 5,
                MarkerType = MarkerType.Circle,
                Title = SeriesTitleOverwatch(pm, usedMergeSets, mergeSetModel)
            };

            foreach (var mergedDoseResponsePoint in mergedDoseResponsePointValue.Where(mergedDoseResponsePoint => mergedDoseResponsePoint.Includance == ItemIncludanceInAnalysisState.Included))
            {
                // The y error passed is twice the standard deviation, and a NaN deviation becomes
                // 0. For example, an average of 50 with a deviation of 1.5 gives an error value of
                // 3.0 and no x error.
                includedPoints.Points.Add(new ScatterErrorPoint(mergedDoseResponsePoint.NonZeroDose, mergedDoseResponsePoint.ResponseAverage, 0, double.IsNaN(mergedDoseResponsePoint.ResponseStdDev) ? 0 : mergedDoseResponsePoint.ResponseStdDev * 2));
            }

            var outliedPoints = new ScatterErrorSeries()
            {
                MarkerFill = outlierOxyColor,
                ErrorBarColor = outlierOxyColor,
                MarkerSize = 5,
                MarkerType = MarkerType.Circle
            };

            foreach (var mergedDoseResponsePoint in mergedDoseResponsePointValue.Where(mergedDoseResponsePoint => mergedDoseResponsePoint.Includance == ItemIncludanceInAnalysisState.Outlier))
            {
                outliedPoints.Points.Add(new ScatterErrorPoint(mergedDoseResponsePoint.NonZeroDose, mergedDoseResponsePoint.ResponseAverage, 0, double.IsNaN(mergedDoseResponsePoint.ResponseStdDev) ? 0 : mergedDoseResponsePoint.ResponseStdDev * 2));
            }

            // The outlier series is added before the included one, so the included markers are
            // drawn over any overlapping outliers.
            pm.Series.Add(outliedPoints);
            pm.Series.Add(includedPoints);

            // Only the raw dose-response export passes true. The normalized compare export has no
            // shifted points.
            if (isFromDoseResponse)
            {
                AddShiftedPointsToPlotModel(pm, mergeSetModel, applicationContext);
            }
        }

        /// <summary>
        /// Returns the highest average plus its deviation, or the lowest average minus it, across
        /// all non-empty groups, treating a NaN deviation as 0. For example, points (avg 10, sd 2)
        /// and (avg 5, sd NaN) give a max of 12 and a min of 5. With no points at all it returns -1
        /// for max and -2 for min. ExportCurrentDoseResponseTrace tests for the -1 value.
        /// </summary>
        private static double GetMinOrMaxValueFromMergeSetAssociatedDataToDispose(
            IEnumerable<IEnumerable<MergedDoseResponsePointValue>> mergedDoseResponsePointValues, bool max)
        {
            double maxItems = -1.0;
            double minItems = -2.0;
            // Materialises the outer sequence once, because it is enumerated up to three times
            // below.
            var pointValuesList = mergedDoseResponsePointValues as IList<IEnumerable<MergedDoseResponsePointValue>> ??
                                  mergedDoseResponsePointValues.ToList();

            if (!pointValuesList.Any(x => x.Any()))
            {
                return max ? maxItems : minItems;
            }

            // Empty groups are filtered out because Max and Min over an empty sequence of doubles
            // throw.
            maxItems = pointValuesList.Where(t => t.Any()).Max
                (x => x.Max(y => y.ResponseAverage + (double.IsNaN(y.ResponseStdDev) ? 0 : y.ResponseStdDev)));
            minItems = pointValuesList.Where(t => t.Any()).Min
                (x => x.Min(y => y.ResponseAverage - (double.IsNaN(y.ResponseStdDev) ? 0 : y.ResponseStdDev)));

            return max ? maxItems : minItems;
        }

        /// <summary>
        /// Requires an analysis. With the whole analysis selected, every merge set in the
        /// dictionary is exported. Otherwise only the current merge set is exported.
        /// </summary>
        public static string ExportCurrentDoseResponseTrace(FileInfo fileInfo,
            Dictionary<MergeSetModel, MergeSetAssociatedDataToDispose> mergeSetAssociatedDataToDisposes,
            ApplicationContext applicationContext, bool toClipboard = false)
        {
            if (applicationContext.CurrentAnalysis == null)
            {
                throw new InvalidOperationException("Cannot export DoseResponse curves on Raw Inspection Data");
            }

            var mergeSetDataToExport = applicationContext.SelectedItem is AnalysisModel ? mergeSetAssociatedDataToDisposes.ToList() : mergeSetAssociatedDataToDisposes.Where(mergeSetDict => mergeSetDict.Key == applicationContext.CurrentMergeSet).ToList();
            // InvisibleOutlier points are left out here, so they do not stretch the y range.
            var mergedDoseResponsePointValues =
                mergeSetDataToExport.Select(x => x.Key.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue().Where(md => md.Includance != ItemIncludanceInAnalysisState.InvisibleOutlier) ).ToList();

            // Only fitted curves whose Item1.Value flag is true count toward the range. With none,
            // DefaultIfEmpty gives double.MaxValue as the min and double.MinValue as the max, so
            // Math.Min and Math.Max below fall back to the point values.
            var minYFluo = mergeSetDataToExport.SelectMany(item => item.Value.FitEquationModelRelatedData.Where(pair => pair.Value.Item1.Value).SelectMany(kvp => kvp.Key.RawFittedCurveComputationNode.GetOrComputeValue().Select(pt => pt.Y)))
                .DefaultIfEmpty(double.MaxValue).Min();
            var maxYFluo = mergeSetDataToExport
                .SelectMany(item => item.Value.FitEquationModelRelatedData.Where(pair => pair.Value.Item1.Value)
                    .SelectMany(kvp => kvp.Key.RawFittedCurveComputationNode.GetOrComputeValue().Select(pt => pt.Y)))
                .DefaultIfEmpty(double.MinValue).Max();
            double yMaxValue = Math.Max(GetMinOrMaxValueFromMergeSetAssociatedDataToDispose(mergedDoseResponsePointValues,
                    true), maxYFluo);
            double yMinValue = Math.Min(
                GetMinOrMaxValueFromMergeSetAssociatedDataToDispose(mergedDoseResponsePointValues, false), minYFluo);
            // Adds 10% of the span at each end. For example, a range of 5 to 12 gives padding 0.7
            // and an axis from 4.3 to 12.7.
            var YAxisPadding = (yMaxValue - yMinValue) * 0.1;

            // The y labels depend on the mode: Fnorm in per mille for MST, and raw fluorescence
            // counts otherwise.
            var pm = SetUpPlotModel(GenerateTitleFromContext(applicationContext, "Dose Response"),
                "Ligand Concentration",
                null,
                applicationContext.CurrentAnalysis.AnalysisSetMode == AnalysisSetMode.MST ? "Fnorm" : "Raw Fluorescence",
                applicationContext.CurrentAnalysis.AnalysisSetMode == AnalysisSetMode.MST ? "‰" : "counts",
                false,
                xPadding: 0.1, yMin: yMinValue - YAxisPadding, yMax: yMaxValue + YAxisPadding
                , yTopPadding: .1);

            // A max of -1 is the empty-data sentinel from
            // GetMinOrMaxValueFromMergeSetAssociatedDataToDispose, left unchanged because there
            // are no fitted curves either. In that case the file gets just the empty axes.
            if (Math.Abs(yMaxValue - (-1.0)) < 0.0001)
            {
                GenerateReport(fileInfo, pm);
                return fileInfo.FullName;
            }

            var usedMergeSets = new List<string>();
            foreach (var data in mergeSetDataToExport)
            {
                // This repeats the selection filter from the start. The unfiltered point list is
                // passed on, and AddMergeSetDataToPlotModel drops InvisibleOutlier points itself.
                if (applicationContext.SelectedItem is AnalysisModel || data.Key == applicationContext.CurrentMergeSet)
                {
                    var mergedDoseResponsePointValue = data.Key.MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValue();
                    AddMergeSetDataToPlotModel(pm, data.Key, applicationContext, usedMergeSets, mergedDoseResponsePointValue, true);

                    // Each enabled fit becomes a line in the merge set's color, drawn from the
                    // precomputed raw fitted-curve points rather than evaluated from a function.
                    foreach (var pair in data.Value.FitEquationModelRelatedData)
                    {
                        if (pair.Value.Item1.Value)
                        {
                            FunctionSeries functionSeries = new FunctionSeries
                            {
                                Color = OxyColor.FromArgb(data.Key.Color.A, data.Key.Color.R, data.Key.Color.G, data.Key.Color.B),
                                StrokeThickness = 1
                            };

                            functionSeries.Points.AddRange(pair.Key.RawFittedCurveComputationNode.GetOrComputeValue().Select(x => new DataPoint(x.X, x.Y)));

                            pm.Series.Add(functionSeries);
                        }
                    }
                }
            }
            GenerateReport(fileInfo, pm, toClipboard);
            
            return fileInfo.FullName;
        }

        /// <summary>
        /// Plots the normalized points and fitted curve of the selected fit for each visible merge
        /// set compared. fitEquationType is used only in the chart title, for example "Compare
        /// X-Fit: caption" for caption "Run A" and a fit captioned "X".
        /// </summary>
        public static string ExportNormalizedDoseResponseTrace(FileInfo fileInfo, 
            IEnumerable<MergeSetCompareViewModel> mergeSetCompareViewModels, 
            FitEquationType fitEquationType,
            NormalizationModes normalizationMode,
            ApplicationContext applicationContext,
            bool toClipboard = false)
        {
            if (applicationContext.CurrentAnalysis == null)
            {
                throw new InvalidOperationException("Cannot export DoseResponse curves on Raw Inspection Data");
            }

            var title = "Compare " + fitEquationType.Caption + "-Fit: " +applicationContext.CurrentAnalysis.Caption;
            var analysisMode = applicationContext.CurrentAnalysis.AnalysisSetMode;

            string yAxisTitle, yAxisUnit;
            // Every normalization mode has an explicit axis label pair. Any other value throws
            // before any plotting.
            switch (normalizationMode)
            {
                case NormalizationModes.Fnorm:
                    yAxisTitle = analysisMode == AnalysisSetMode.MST ? "FNorm" : "Raw Fluorescence";
                    yAxisUnit = analysisMode == AnalysisSetMode.MST ? "‰" : "counts";
                    break;
                case NormalizationModes.DeltaFNorm:
                    yAxisTitle = analysisMode == AnalysisSetMode.MST ? "Δ FNorm" : "Δ Raw Fluorescence";
                    yAxisUnit = analysisMode == AnalysisSetMode.MST ? "‰" : "counts";
                    break;
                case NormalizationModes.FractionBound:
                    yAxisTitle = "Fraction Bound";
                    yAxisUnit = "-";
                    break;
                default: 
                    throw new Exception("Something went wrong with the axes");
            }

            // Already filtered by IsVisible, so the second visibility filter below changes
            // nothing.
            var validMergeSetViewModels = mergeSetCompareViewModels.Where(x => x.IsVisible).ToList();
            var mergedDoseResponsePointValues = 
                validMergeSetViewModels.Where(x => x.IsVisible).Select(y =>
                    y.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue()
                        .Where(mergedDoseResponsePoint => mergedDoseResponsePoint.Includance != ItemIncludanceInAnalysisState.InvisibleOutlier)).ToList();

            // Uses the same fallback as the raw export: with no curves, the extremes default so
            // that only the point range counts.
            var minYFit = validMergeSetViewModels
                .SelectMany(item => item.CurrentFitEquationModel.NormalizedFittedCurveComputationNode.GetOrComputeValue().Select(pt => pt.Y))
                .DefaultIfEmpty(double.MaxValue).Min();
            var maxYFit = validMergeSetViewModels
                .SelectMany(item => item.CurrentFitEquationModel.NormalizedFittedCurveComputationNode.GetOrComputeValue().Select(pt => pt.Y))
                .DefaultIfEmpty(double.MinValue).Max();
            double yMaxValue = Math.Max(GetMinOrMaxValueFromMergeSetAssociatedDataToDispose(mergedDoseResponsePointValues, true), maxYFit);
            double yMinValue = Math.Min(GetMinOrMaxValueFromMergeSetAssociatedDataToDispose(mergedDoseResponsePointValues, false), minYFit);
            var yAxisPadding = (yMaxValue - yMinValue) * 0.1;

            var pm = SetUpPlotModel(title,
                "Ligand Concentration",
                null,
                yAxisTitle,
                yAxisUnit,
                false,
                yMinValue - yAxisPadding,
                yMaxValue + yAxisPadding, 
                0.1, 0.1);
            var usedMergeSets = new List<string>();


            foreach (var mergeSetViewModel in validMergeSetViewModels)
            {

                var mergedDoseResponsePointValue = mergeSetViewModel.CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValue();
                // Passes false, so no shifted points are drawn for compared merge sets.
                AddMergeSetDataToPlotModel(pm, mergeSetViewModel.Model, applicationContext, usedMergeSets, mergedDoseResponsePointValue, false);

                // Unlike the raw export, each visible merge set always gets its curve. There is no
                // per-fit enable flag here.
                FunctionSeries functionSeries = new FunctionSeries
                {
                    Color = OxyColor.FromArgb(mergeSetViewModel.Model.Color.A, mergeSetViewModel.Model.Color.R, mergeSetViewModel.Model.Color.G, mergeSetViewModel.Model.Color.B),
                    StrokeThickness = 1
                };

                functionSeries.Points.AddRange(mergeSetViewModel.CurrentFitEquationModel.NormalizedFittedCurveComputationNode.GetOrComputeValue().Select(x => new DataPoint(x.X, x.Y)));

                pm.Series.Add(functionSeries);
            }

            GenerateReport(fileInfo, pm, toClipboard);
            return fileInfo.FullName;
        }

        /// <summary>
        /// Uses the color of each visible view model, so the exported capillary curves match the
        /// on-screen series.
        /// </summary>
        public static string ExportProjectCapillaryShapesChart(CapillaryExportType capillaryExportType, FileInfo fileInfo, Dictionary<MSTModel, DoseResponseMSTTraceViewModel> mstModelToViewModel, ApplicationContext applicationContext, bool toClipboard = false)
        {
            var mstModelsAndColors = mstModelToViewModel.Where(pair => pair.Value.IsVisible).Select(pair => new Tuple<MSTModel, WpfColor>(pair.Key, pair.Value.Color));
            return ExportCapillaryShapesChart(capillaryExportType, fileInfo, mstModelsAndColors, applicationContext, toClipboard);
        }

        /// <summary>
        /// Raw data has no per-item view models, so every model uses the default series color.
        /// </summary>
        public static string ExportRawDataCapillaryShapesChart(CapillaryExportType capillaryExportType, FileInfo fileInfo, IEnumerable<MSTModel> mstModels, ApplicationContext applicationContext, bool toClipboard = false)
        {
            var mstModelsAndColors = mstModels.Select(mstModel => new Tuple<MSTModel, WpfColor>(mstModel, RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor));
            return ExportCapillaryShapesChart(capillaryExportType, fileInfo, mstModelsAndColors, applicationContext, toClipboard);
        }

        /// <summary>
        /// Both chart types share one loop. capillaryExportType is switched on twice: once for the
        /// axis labels and once for the data source. Both switches throw for an unknown value.
        /// </summary>
        private static string ExportCapillaryShapesChart(CapillaryExportType capillaryExportType,
            FileInfo fileInfo,
            IEnumerable<Tuple<MSTModel, WpfColor>> mstModelsAndColors,
            ApplicationContext applicationContext, bool toClipboard)
        {
            PlotModel pm;
            switch (capillaryExportType)
            {
                case CapillaryExportType.CapillaryScan:
                    pm = SetUpPlotModel(GenerateTitleFromContext(applicationContext, "Capillary Scan"),
                        "Capillary Position",
                        "-",
                        "Raw Fluorescence",
                        "counts",
                        true);
                    break;
                case CapillaryExportType.CapillaryShape:
                    pm = SetUpPlotModel(GenerateTitleFromContext(applicationContext, "Capillary Shape"),
                        "Relative position along X-axis",
                        "mm",
                        "Relative Fluorescence",
                        "-",
                        true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(capillaryExportType), capillaryExportType, null);
            }
            var usedMergeSets = new List<string>();

            var outlierWpfColor = RenderableSeriesHelper.OutlierColor;
            var outlierColor = OxyColor.FromArgb(outlierWpfColor.A, outlierWpfColor.R, outlierWpfColor.G, outlierWpfColor.B);

            // Models without a capillary scan are skipped, because both trace getters go through
            // CapScan.
            foreach (
                var mstModelAndColor in
                    mstModelsAndColors.Where(mstModelAndColor => mstModelAndColor.Item1.CapScan != null))
            {
                var mstModel = mstModelAndColor.Item1;
                var color = mstModelAndColor.Item2;

                var parentMergeSet = applicationContext.Hierarchy.GetParentMergeSet(mstModel);

                var title = (parentMergeSet != null && mstModel.ItemIncludanceInAnalysisState != ItemIncludanceInAnalysisState.Outlier)
                    ? SeriesTitleOverwatch(pm, usedMergeSets, parentMergeSet) : "";

                LineSeries lineSeries = new LineSeries()
                {
                    Color = mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Outlier ? outlierColor : color.ToOxyColor(),
                    LineStyle = LineStyle.Solid,
                    StrokeThickness = 1,
                    Title = title
                };

                ListOfXyzfSingles points;
                switch (capillaryExportType)
                {
                    case CapillaryExportType.CapillaryScan:
                        // Scan charts plot fluorescence against the capillary position index, and
                        // shape charts plot it against the relative x position in mm. Both use the
                        // F component as y.
                        points = mstModel.CapScan.GetCapScanTraceOverCapillaryPositionIndex();
                        break;
                    case CapillaryExportType.CapillaryShape:
                        points = mstModel.CapScan.GetCapShapeTrace();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(capillaryExportType), capillaryExportType, null);
                }

                lineSeries.Points.AddRange(points.Select(x => new DataPoint(x.X, x.F)));
                pm.Series.Add(lineSeries);
            }

            GenerateReport(fileInfo, pm, toClipboard);

            return fileInfo.FullName;
        }

        /// <summary>
        /// Draws an orange horizontal "Average" line at mean, with faint blue bands from mean up to
        /// topBorder and down to bottomBorder. The band labels are fixed at ±20%, whatever borders
        /// the caller passes. Each label is placed at xmax on its own border.
        /// </summary>
        private static void AddAnnotationsToIniFluoChart(PlotModel pm, double mean, double topBorder, double bottomBorder, double xmax)
        {
            LineAnnotation meanBar = new LineAnnotation
            {
                //Text is currently always Average
                Color = OxyColor.FromArgb(255, 255, 165, 0),
                TextColor = OxyColor.FromArgb(255, 255, 165, 0),
                Text = "Average",
                Type = LineAnnotationType.Horizontal,
                Y = mean,
                LineStyle = LineStyle.Solid
            };

            RectangleAnnotation topRectangle = new RectangleAnnotation
            {
                Fill = OxyColor.FromArgb(10, 0, 0, 255),
                MaximumY = topBorder,
                MinimumY = mean,
                Layer = AnnotationLayer.BelowSeries,
                Text = "+20%  ",
                TextPosition = new DataPoint(xmax, topBorder),
                FontSize = 10
            };

            RectangleAnnotation bottomRectangle = new RectangleAnnotation
            {
                Fill = OxyColor.FromArgb(10, 0, 0, 255),
                MaximumY = mean,
                MinimumY = bottomBorder,
                Layer = AnnotationLayer.BelowSeries,
                Text = "-20%  ",
                TextPosition = new DataPoint(xmax, bottomBorder),
                FontSize = 10
            };

            pm.Annotations.Add(meanBar);
            pm.Annotations.Add(topRectangle);
            pm.Annotations.Add(bottomRectangle);
        }

        /// <summary>
        /// Only visible entries are exported, and each uses its view model's color. Unlike the
        /// trace and capillary exports, this returns nothing.
        /// </summary>
        public static void ExportProjectInitialFluorescenceChart(FileInfo fileInfo,
            Dictionary<MSTModel, FluorescenceDotWithPointMarkersViewModel> mstModelToViewModel,
            ApplicationContext applicationContext, double mean,
            bool annotationVisibillity, double topBorder, double bottomBorder, bool toClipboard = false)
        {
            var mstModelsAndColors = mstModelToViewModel.Where(pair => pair.Value.IsVisible).Select(pair => new Tuple<MSTModel, WpfColor>(pair.Key, pair.Value.Color));
            ExportInitialFluorescenceChart(fileInfo, mstModelsAndColors, applicationContext, mean, annotationVisibillity, topBorder, bottomBorder, toClipboard);
        }

        public static void ExportRawDataInitialFluorescenceChart(FileInfo fileInfo,
            IEnumerable<MSTModel> mstModels, ApplicationContext applicationContext, double mean,
            bool annotationVisibillity, double topBorder, double bottomBorder, bool toClipboard = false)
        {
            var mstModelsAndColors = mstModels.Select(mstModel => new Tuple<MSTModel, WpfColor>(mstModel, RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor));
            ExportInitialFluorescenceChart(fileInfo, mstModelsAndColors, applicationContext, mean, annotationVisibillity, topBorder, bottomBorder, toClipboard);
        }

        /// <summary>
        /// Fixes the y axis at 0 up to 1.1 times the highest initial fluorescence, for example 2000
        /// counts gives 2200. With no models, both limits fall back to 10.
        /// </summary>
        private static void ExportInitialFluorescenceChart(FileInfo fileInfo,
            IEnumerable<Tuple<MSTModel, WpfColor>> mstModelsAndColors,
            ApplicationContext applicationContext, double mean, bool annotationVisibillity, double topBorder, double bottomBorder, bool toClipboard = false)
        {
            var title = GenerateTitleFromContext(applicationContext, "Initial Fluorescence");
            var mstList = mstModelsAndColors as IList<Tuple<MSTModel, WpfColor>> ?? mstModelsAndColors.ToList();
            var yMaxValue = mstList.Any() ? mstList.Max(x => x.Item1.InitialFluorescence) * 1.1 : 10;
            // xMaxValue, at 2.2 times the highest concentration, is used only to place the band
            // labels, not to set the axis.
            var xMaxValue = mstList.Any() ? mstList.Max(x => x.Item1.LigandConcentration.BaseValue) * 2.2 : 10;
            var pm = SetUpPlotModel(title, "Ligand Concentration", null, "Fluorescence", "counts", false, 0, yMaxValue, 0.1, 0.1);

            var outlierWpfColor = RenderableSeriesHelper.OutlierColor;
            var outlierColor = OxyColor.FromArgb(outlierWpfColor.A, outlierWpfColor.R, outlierWpfColor.G, outlierWpfColor.B);
            var usedMergeSets = new List<string>();
            foreach (var mergedDoseResponsePoint in mstList)
            {
                var mstModel = mergedDoseResponsePoint.Item1;
                var color = mergedDoseResponsePoint.Item2.ToOxyColor();
                var parentMergeSet = applicationContext.Hierarchy.GetParentMergeSet(mstModel);
                var title2 = (parentMergeSet != null && mstModel.ItemIncludanceInAnalysisState != ItemIncludanceInAnalysisState.Outlier)
                    ? SeriesTitleOverwatch(pm, usedMergeSets, parentMergeSet) : "";
                // Each model is its own one-point series, so each dot can carry its own color and
                // legend title.
                ScatterSeries scatterPoint = new ScatterSeries
                {
                    MarkerType = MarkerType.Circle,
                    Title = title2,
                    MarkerFill = mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Outlier ? outlierColor : color
                };
                // The x axis is logarithmic and cannot show 0. A zero concentration is moved to
                // 1e-20 so the point is still plotted, far to the left.
                var point = new ScatterPoint(mstModel.LigandConcentration.BaseValue == 0 ? 0.00000000000000000001 : mstModel.LigandConcentration.BaseValue, mstModel.InitialFluorescence);
                scatterPoint.Points.Add(point);
                pm.Series.Add(scatterPoint);
            }

            if (annotationVisibillity)
            {
                AddAnnotationsToIniFluoChart(pm, mean, topBorder, bottomBorder, xMaxValue);
            }

            GenerateReport(fileInfo, pm, toClipboard);
        }

        public static void ExportProjectBleachingRateChart(FileInfo fileInfo,
            Dictionary<MSTModel, FluorescenceDotWithPointMarkersViewModel> mstModelToViewModel,
            ApplicationContext applicationContext, bool toClipboard = false)
        {
            var mstModelsAndColors = mstModelToViewModel.Where(pair => pair.Value.IsVisible).Select(pair => new Tuple<MSTModel, WpfColor>(pair.Key, pair.Value.Color));
            ExportBleachingRateChart(fileInfo, mstModelsAndColors, applicationContext, toClipboard);
        }

        public static void ExportRawDataBleachingRateChart(FileInfo fileInfo,
            IEnumerable<MSTModel> mstModels, ApplicationContext applicationContext, bool toClipboard = false)
        {
            var mstModelsAndColors = mstModels.Select(mstModel => new Tuple<MSTModel, WpfColor>(mstModel, RenderableSeriesHelper.DefaultDortelinRenderableSeriesColor));
            ExportBleachingRateChart(fileInfo, mstModelsAndColors, applicationContext, toClipboard);
        }

        /// <summary>
        /// Plots one bleaching-rate dot per model against its capillary position index on linear
        /// axes, padded 10% on all sides, with outliers in the outlier color.
        /// </summary>
        public static void ExportBleachingRateChart(FileInfo fileInfo,
            IEnumerable<Tuple<MSTModel, WpfColor>> mstModelsAndColors,
            ApplicationContext applicationContext, bool toClipboard = false)
        {
            var pm = SetUpPlotModel(GenerateTitleFromContext(applicationContext, "Bleaching Rate"), "Capillary Position", "-", "Bleaching Rate", "‰/s", true, double.NaN, double.NaN, 0.1, 0.1);

            var outlierWpfColor = RenderableSeriesHelper.OutlierColor;
            var outlierColor = OxyColor.FromArgb(outlierWpfColor.A, outlierWpfColor.R, outlierWpfColor.G, outlierWpfColor.B);

            var usedMergeSets = new List<string>();
            foreach (var mergedDoseResponsePoint in mstModelsAndColors)
            {
                var mstModel = mergedDoseResponsePoint.Item1;
                var color = mergedDoseResponsePoint.Item2.ToOxyColor();

                var parentMergeSet = applicationContext.Hierarchy.GetParentMergeSet(mstModel);

                var title = (parentMergeSet != null && mstModel.ItemIncludanceInAnalysisState != ItemIncludanceInAnalysisState.Outlier)
                    ? SeriesTitleOverwatch(pm, usedMergeSets, parentMergeSet) : "";

                ScatterSeries scatterPoint = new ScatterSeries
                {
                    MarkerType = MarkerType.Circle,
                    MarkerFill = mstModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Outlier ? outlierColor : color,
                    Title = title
                };
                var point = new ScatterPoint(mstModel.CapillaryPositionIndex, mstModel.BleachingRate);
                scatterPoint.Points.Add(point);
                pm.Series.Add(scatterPoint);
            }
            GenerateReport(fileInfo, pm, toClipboard);
        }

        /// <summary>
        /// Creates or truncates the target file first, then picks the format from the extension,
        /// compared case-insensitively. SVG is written at 1000×500. PNG is rendered at 3000×1500
        /// and 300 dpi, either into the file with a transparent background or onto the clipboard
        /// with an opaque white one. Any other extension throws FileNotFoundException. isClipboard
        /// has no effect on the SVG branch.
        /// </summary>
        private static void GenerateReport(FileInfo file, PlotModel pm, bool isClipboard = false)
        {
            using (var fileStream = File.Create(file.FullName))
            {
                var extension = Path.GetExtension(file.FullName).ToLower();

                if (extension == ".svg")
                {
                    // Invoke blocks until the dispatcher has finished, so the file is complete
                    // when the using block closes the stream.
                    _dispatcher.Invoke(() => SvgExporter.Export(pm, fileStream, 1000, 500, true));
                    return;
                }
                if (extension == ".png")
                {
                    _dispatcher.Invoke(() => {
                        if (!isClipboard)
                        {
                            PngExporter.Export(pm, fileStream, 3000, 1500, OxyColor.FromArgb(0, 255, 255, 255), 300);
                        }
                        else
                        {
                            Clipboard.SetImage(PngExporter.ExportToBitmap(pm, 3000, 1500, OxyColor.FromArgb(255, 255, 255, 255), 300));
                        }
                        // Forces two full collections around finalization after each PNG render,
                        // so the large bitmap's memory is released before the export returns.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    });
                    return;
                }
                throw new FileNotFoundException("Wrong File");
            }
        }

        /// <summary>
        /// Does nothing when no project is open. Otherwise it builds the default file name from the
        /// project, the analysis and the suffix, and defers to the overload below.
        /// </summary>
        public static void ExportWithDialog(ProjectManager projectManager, AnalysisModel currentAnalysis, string fileNameSuffix, Action<FileInfo> exportAction)
        {
            if (projectManager.CurrentProject == null)
            {
                return;
            }

            var defaultName = projectManager.CurrentProject.GetDefaultNameForProjectRelatedFiles(currentAnalysis, fileNameSuffix);
            ExportWithDialog(defaultName, exportAction);
        }

        /// <summary>
        /// Offers PNG and SVG, with the last-used filter preselected and passed by ref. A cancelled
        /// dialog returns an empty path and ends the export before the settings change.
        /// </summary>
        public static void ExportWithDialog(string defaultFileName, Action<FileInfo> exportAction)
        {
            var ioService = GlobalFactory.Instance.Resolve<IIOService>();

            var preferedExportType = AffinityAnalysis.Properties.Settings.Default.PreferedExportFormat;

            var outputFilePath = ioService.SaveFileDialog(defaultFileName, "Image (*.png)|*.png|Scalable Vector Graphics (*.svg)|*.svg", ref preferedExportType);

            if (string.IsNullOrEmpty(outputFilePath))
            {
                return;
            }

            // The chosen filter is saved only after a path was selected, so it becomes the default
            // next time.
            AffinityAnalysis.Properties.Settings.Default.PreferedExportFormat = preferedExportType;
            AffinityAnalysis.Properties.Settings.Default.Save();

            FileInfo fileInfo = new FileInfo(outputFilePath);

            // An existing file is deleted first. If deletion fails with an IOException, a message
            // is shown and nothing is exported. Other exceptions propagate.
            if (fileInfo.Exists)
            {
                try
                {
                    fileInfo.Delete();
                }
                catch (IOException exception)
                {
                    // ReSharper disable once LocalizableElement
                    ioService.ShowMessageBox("This file is currently being used by another program. Please close it and try again.", "");
                    return;
                }
            }

            // The prompt to open the file runs only if the export action returns without throwing.
            exportAction(fileInfo);

            ExportWithDialogHelper.AskIfUserWantsToOpenFileAfterSuccessfulExport(ioService, fileInfo);
        }

        public static void ClipboardGraphWithoutDialog(Action<FileInfo> exportAction)
        {
            // Always uses the same temp file name. Its .png extension sends GenerateReport down
            // the PNG branch, where the toClipboard flag decides whether the image goes to the
            // clipboard.
            var clipboardPicture = new FileInfo(Path.Combine(TempUtils.GetTempPath(), "temp.png"));

            exportAction(clipboardPicture);
        }

        /// <summary>
        /// With a selection in context, the title is prefixed with the analysis caption, so caption
        /// "Run A" with suffix "MST-Traces" gives "Run A - MST-Traces". Without one, the title is
        /// just the suffix. It throws if there is a selection in context but no current analysis.
        /// </summary>
        private static string GenerateTitleFromContext(ApplicationContext context, string titleSuffix)
        {
            var title = "";

            if (context.IsSelectionInContext)
            {
                if (context.CurrentAnalysis == null)
                {
                    throw new InvalidOperationException("Expecting an analysis to be the CurrentAnalysis");
                }

                title = context.CurrentAnalysis.Caption + " - ";
            }

            title += titleSuffix;

            return title;
        }

        /// <summary>
        /// Chooses between the position-index scan view and the relative-position shape view in
        /// ExportCapillaryShapesChart.
        /// </summary>
        public enum CapillaryExportType
        {
            CapillaryScan,
            CapillaryShape
        }
    }
}
