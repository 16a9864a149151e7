/*
 * Pairs a chart data series with a model of type T and a renderable series type, so a chart can
 * draw the series while callers can still reach the model behind it. The series is only assigned
 * in the constructor, and DataSeriesChanged fires only when the stored reference actually changes;
 * both axis IDs return the same fixed string.
 */
using System;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.Charts
{
    public class AnalysisRenderableSeriesViewModel<T> : IAnalysisRenderableSeriesViewModel<T>
    {
        private IDataSeries _dataSeries;

        public T Model { get; private set; }

        public AnalysisRenderableSeriesViewModel(IDataSeries dataSeries,
            T model, 
            RenderableSeriesType seriesType)
        {
            Model = model;
            DataSeries = dataSeries;
            RenderableSeriesType = seriesType;
        }

        public IDataSeries DataSeries
        {
            get { return _dataSeries; }
            private set
            {
                if (_dataSeries != value)
                {
                    _dataSeries = value;
                    // Fires during construction as well, before any handler can be attached.
                    OnDataSeriesChanged();
                }
            }
        }

        public event EventHandler DataSeriesChanged;

        protected virtual void OnDataSeriesChanged()
        {
            var handler = DataSeriesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public RenderableSeriesType RenderableSeriesType { get; private set; }

        public string XAxisID
        {
            get { return "DefaultAxisId"; }
        }

        public string YAxisID
        {
            get { return "DefaultAxisId"; }
        }
    }
}
