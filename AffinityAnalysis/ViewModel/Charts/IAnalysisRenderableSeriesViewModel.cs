using LanbeLix.SciChart;

namespace AffinityAnalysis.ViewModel.Charts
{
    /// <summary>
    /// baseclass for all analysis specific renderable series
    /// </summary>
    /// <typeparam name="T">related type of the analysis data (MSTModel or RunModel).
    /// IsVisible is bound to TSource and TSource is bound to this.IsVisible</typeparam>
    public interface IAnalysisRenderableSeriesViewModel<out T> : INTRenderableSeriesViewModel
    {
        /// <summary>
        /// The analysis model this series draws. The out variance lets it be used as a series of a
        /// base model type.
        /// </summary>
        T Model { get; }
    }
}
