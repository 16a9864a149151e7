using SciChart.Charting.Model.DataSeries;

namespace LanbeLix.SciChart
{
    public enum RenderableSeriesType
    {
        /// <summary>
        ///   Loosely corresponds with the <see cref="FastLineRenderableSeries"/>.
        /// </summary>
        FastLine,

        /// <summary>
        ///   Loosely corresponds with the <see cref="XyScatterRenderableSeries"/>.
        /// </summary>
        XyScatter,

        /// <summary>
        ///   Loosely corresponds with the <see cref="FastErrorBarsRenderableSeries"/>.
        /// </summary>
        FastErrorsBars,

        /// <summary>
        ///   Loosely corresponds with the <see cref="FastBandRenderableSeries"/>.
        /// </summary>
        Band,

        /// <summary>
        ///   Unknown type, cannot be instantiated.
        /// </summary>
        Unknown,
    }

    /// <summary>
    /// Series are attached to axes by matching XAxisID and YAxisID with IAxisViewModel.AxisID.
    /// </summary>
    public interface INTRenderableSeriesViewModel
    {
        string XAxisID { get; }
        string YAxisID { get; }
        /// <summary>
        /// Holds the data points that are drawn in the style chosen by RenderableSeriesType.
        /// </summary>
        IDataSeries DataSeries { get; }
        /// <summary>
        /// Unknown cannot be instantiated, so a series of that type has no renderer to create.
        /// </summary>
        RenderableSeriesType RenderableSeriesType { get; }
    }
}
