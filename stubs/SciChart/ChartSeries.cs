// Stand-in for SciChart (not served here): pairs of a data series and the series that would draw it.
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.ChartSeries
{
    public interface IChartSeriesViewModel
    {
        IDataSeries DataSeries { get; set; }
        IRenderableSeries RenderSeries { get; set; }
    }

    public class ChartSeriesViewModel : BindableObject, IChartSeriesViewModel
    {
        private IDataSeries _dataSeries;
        private IRenderableSeries _renderSeries;

        public ChartSeriesViewModel(IDataSeries dataSeries, IRenderableSeries renderSeries)
        {
            _dataSeries = dataSeries;
            _renderSeries = renderSeries;
        }

        public IDataSeries DataSeries
        {
            get => _dataSeries;
            set
            {
                _dataSeries = value;
                OnPropertyChanged(nameof(DataSeries));
            }
        }

        public IRenderableSeries RenderSeries
        {
            get => _renderSeries;
            set
            {
                _renderSeries = value;
                OnPropertyChanged(nameof(RenderSeries));
            }
        }
    }
}
