/*
 * Maps each chart series view model to one of five styles set on the selector. The branches are
 * tested in order and the first match wins. Merged curves are split by their RenderableSeriesType,
 * so one view model type can be drawn either as scatter points or as error bars. Any item that
 * matches no branch, including a merged curve of any other series type, raises
 * NotSupportedException.
 */
namespace AffinityAnalysis.ViewModel
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using AffinityAnalysis.ViewModel.Charts;
    using AffinityAnalysis.ViewModel.DoseResponseFit;

    using LanbeLix.SciChart;

    public class DoseResponsePointsStyleSelector : StyleSelector
    {
        #region P U B L I C   P R O P E R T I E S

        public Style SelectedStyle { get; set; }

        public Style MergedDoseResponseScatterStyle { get; set; }

        public Style MergedDoseResponseErrorBarsStyle { get; set; }

        public Style ShiftedDoseResponsePointStyle { get; set; }

        public Style FittedCurveStyle { get; set; }

        #endregion

        #region M E T H O D S

        public override Style SelectStyle(object item, DependencyObject container)
        {
            Style result;

            if (item is SelectedDoseResponsePointViewModel)
            {
                result = SelectedStyle;
            }
            else if (item is MergedDoseResponseCurveViewModel && ((MergedDoseResponseCurveViewModel)item).RenderableSeriesType == RenderableSeriesType.XyScatter)
            {
                result = MergedDoseResponseScatterStyle;
            }
            else if (item is MergedDoseResponseCurveViewModel && ((MergedDoseResponseCurveViewModel)item).RenderableSeriesType == RenderableSeriesType.FastErrorsBars)
            {
                result = MergedDoseResponseErrorBarsStyle;
            }
            else if (item is ShiftedDoseResponsePointViewModel)
            {
                result = ShiftedDoseResponsePointStyle;
            }
            else if (item is DoseResponseFitEquationCurveViewModel)
            {
                result = FittedCurveStyle;
            }
            else
            {
                throw new NotSupportedException(
                    "There is a new type of ViewModel for the RenderableSeries. We need to implement it");
            }

            return result;
        }

        #endregion
    }
}
