/*
 * Immutable result holders that pair a computed data series with a context object of any type. The
 * outlier variant carries a second series of the same type for outlier points. Both implement
 * IComputationNodeOutputData and constrain the series type to reference types, so either series
 * may be null.
 */
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class ComputationNodeOutputDataWithOutliers<TDataSeries, TContextObject> : IComputationNodeOutputData where TDataSeries : class
    {
        public ComputationNodeOutputDataWithOutliers(TDataSeries dataSeries,
                                                     TDataSeries outlierDataSeries,
                                                     TContextObject contextObject)
        {
            DataSeries = dataSeries;
            OutlierDataSeries = outlierDataSeries;
            ContextObject = contextObject;
        }

        public TDataSeries DataSeries { get; private set; }
        public TDataSeries OutlierDataSeries { get; private set; }
        public TContextObject ContextObject { get; private set; }
    }

    public class ComputationNodeOutputData<TDataSeries, TContextObject> : IComputationNodeOutputData where TDataSeries : class
    {
        public ComputationNodeOutputData(TDataSeries dataSeries, TContextObject contextObject)
        {
            DataSeries = dataSeries;
            ContextObject = contextObject;
        }

        public TDataSeries DataSeries { get; private set; }
        public TContextObject ContextObject { get; private set; }
    }
}
