/*
 * Holds a data series and its renderable series type, both fixed at construction, and reports the
 * shared default axis ID for both axes, which CreateRenderSeriesForVM copies onto each series it
 * builds.
 */
using SciChart.Charting.Model.DataSeries;

namespace LanbeLix.SciChart
{
    public class BasicRenderableSeriesViewModel : INTRenderableSeriesViewModel
    {
        public BasicRenderableSeriesViewModel(IDataSeries dataSeries, RenderableSeriesType renderableSeriesType)
        {
            DataSeries = dataSeries;
            RenderableSeriesType = renderableSeriesType;
        }
        

        public IDataSeries DataSeries { get; private set; }

        public RenderableSeriesType RenderableSeriesType { get; private set; }

        public string XAxisID
        {
            get { return SurfaceRenderableSeriesProvider.DefaultAxisID; }
        }

        public string YAxisID
        {
            get { return SurfaceRenderableSeriesProvider.DefaultAxisID; }
        }
    }
}
