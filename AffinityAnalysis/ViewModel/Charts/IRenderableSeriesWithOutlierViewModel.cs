/*
 * A chart series that reports whether its item is included in the analysis and raises
 * IncludanceStateChanged when that changes.
 */
using System;
using PririVik.Renletia.DataModel;
using LanbeLix.SciChart;

namespace AffinityAnalysis.ViewModel.Charts
{
    public interface IRenderableSeriesWithOutlierViewModel : INTRenderableSeriesViewModel
    {
        ItemIncludanceInAnalysisState IncludanceState { get; }

        event EventHandler IncludanceStateChanged;
    }
}
