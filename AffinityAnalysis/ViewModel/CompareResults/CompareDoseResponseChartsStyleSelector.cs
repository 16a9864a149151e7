/*
 * Chooses the WPF style for each renderable series view model in the compare chart: the fit curve
 * trace gets FittedCurveStyle, and a merged dose-response series gets the scatter or error-bar
 * style according to its series type.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    public class CompareDoseResponseChartsStyleSelector : StyleSelector
    {
        public Style FittedCurveStyle { get; set; }
        public Style MergedDoseResponsePointScatterStyle { get; set; }
        public Style MergedDoseResponsePointErrorBarStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is CompareFitCurveTraceViewModel)
                return FittedCurveStyle;
            var mergedSeries = item as MergedDoseResponseCurveCompareViewModel;
            if (mergedSeries != null)
            {
                if (mergedSeries.RenderableSeriesType == LanbeLix.SciChart.RenderableSeriesType.XyScatter)
                    return MergedDoseResponsePointScatterStyle;
                if (mergedSeries.RenderableSeriesType == LanbeLix.SciChart.RenderableSeriesType.FastErrorsBars)
                    return MergedDoseResponsePointErrorBarStyle;
            }
            // Reached for any other item type, and also for a merged series whose type is neither
            // scatter nor error bars.
            throw new NotSupportedException("There is a new type of ViewModel for the RenderableSeries. We need to implement it");
        }
    }
}
