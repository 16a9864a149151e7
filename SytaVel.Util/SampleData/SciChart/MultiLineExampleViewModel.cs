/*
 * Wraps one 1,000-point random-walk series from RandomWalkGenerator, built once in the constructor
 * and exposed through ChartData.
 */
using SytaVel.Util.Util;
using SciChart.Charting.Model.DataSeries;

namespace SytaVel.Util.SampleData.SciChart
{
    public class MultiLineExampleViewModel : ViewModelBase
    {
        private IDataSeries<double, double> _dataSeries0;
        private RandomWalkGenerator _dataSource;

        public MultiLineExampleViewModel()
        {
            _dataSeries0 = new XyDataSeries<double, double>();
            _dataSource = new RandomWalkGenerator();
            var randomWalkSeries = _dataSource.GetRandomWalkSeries(1000);

            _dataSeries0.Append(randomWalkSeries.XData, new[] { randomWalkSeries.YData });
        }

        public IDataSeries<double, double> ChartData
        {
            get
            {
                return _dataSeries0;
            }

            // Raises the ChartData notification on every assignment, even of the same series.
            set
            {
                _dataSeries0 = value;
                OnPropertyChanged("ChartData");
            }
        }
    }
}
