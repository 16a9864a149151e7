/*
 * Keeps an XYZ chart series filled with the fitted curve that a computation node produces for one
 * merge set. The constructor subscribes to the node's ValueChanged and, when one is given, to an
 * enabled property, then starts the first refresh. Every refresh task, including that first one,
 * is handed to the postponer context. A refresh either writes the computed points, tagging each
 * with the merge set's hash as its Z value, or clears the series when disabled. Dispose removes
 * both subscriptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AffinityAnalysis.Framework;
using LanveRo.Model;
using LanveRo.Model.Types;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.Charts
{
    public class FittingCurveDataSeriesBuilder : IDisposable
    {
        private readonly IReadOnlyPropertyWrapper<bool> _isEnabledProperty;
        private readonly ITaskPosponerUser _zoomExtentTaskPostponerContext;

        /// <summary>
        /// Constructor without an enabled property, so Enabled is always true and the curve is
        /// always drawn.
        /// </summary>
        public FittingCurveDataSeriesBuilder(MergeSetModel mergeSet,
                                      ComputationNode<ListOfXyDoubles> fittingCurveComputationNode,
                                      XyzDataSeries<double, double, double> dataSeries,
                                      ITaskPosponerUser zoomExtentTaskPostponerContext)
            : this(mergeSet, fittingCurveComputationNode, dataSeries, null, zoomExtentTaskPostponerContext)
        {
        }

        public FittingCurveDataSeriesBuilder(MergeSetModel mergeSet,
                                      ComputationNode<ListOfXyDoubles> fittingCurveComputationNode,
                                      XyzDataSeries<double, double, double> dataSeries,
                                      IReadOnlyPropertyWrapper<bool> isEnabledProperty,
                                      ITaskPosponerUser zoomExtentTaskPostponerContext)
        {
            MergeSet = mergeSet;
            FittingCurveComputationNode = fittingCurveComputationNode;
            FitCurveDataSeries = dataSeries;
            _isEnabledProperty = isEnabledProperty;
            _zoomExtentTaskPostponerContext = zoomExtentTaskPostponerContext;
            if (_isEnabledProperty != null)
            {
                _isEnabledProperty.ValueChanged += IsEnabledPropertyOnValueChanged;
            }
            FittingCurveComputationNode.ValueChanged += FitEquationOnFittedCurveChanged;
            // A constructor cannot await, so the running task is passed to the postponer instead.
            var task = UpdateFitCurve();
            _zoomExtentTaskPostponerContext.OnNewTask(task); // kind of asynchronous constructor
        }

        public MergeSetModel MergeSet { get; private set; }

        public ComputationNode<ListOfXyDoubles> FittingCurveComputationNode { get; private set; }

        public XyzDataSeries<double, double, double> FitCurveDataSeries { get; private set; }

        public bool Enabled
        {
            get
            {
                // A missing property counts as enabled.
                return _isEnabledProperty == null || _isEnabledProperty.Value;
            }
        }

        private async Task UpdateFitCurve()
        {
            if (Enabled)
            {
                ListOfXyDoubles fit = await FittingCurveComputationNode.GetOrComputeValueAsync();

                ListOfXyDoubles fittingCurve = fit;
                // Every point gets the same Z value, the merge set's hash cast to double. Repeat
                // with fittingCurve.Count keeps the number of Z values equal to the X and Y
                // counts.
                int mergeSetHash = MergeSet.GetHashCode();
                // Clearing before Append replaces the previous curve instead of adding to it.
                FitCurveDataSeries.Clear();

                FitCurveDataSeries.Append(fittingCurve.XValues.ToArray(),
                    fittingCurve.YValues.ToArray(),
                    Enumerable.Repeat((double)mergeSetHash, fittingCurve.Count));
            }
            else
            {
                FitCurveDataSeries.Clear();
            }
        }

        private void FitEquationOnFittedCurveChanged(object sender, EventArgs e)
        {
            var task = UpdateFitCurve();
            _zoomExtentTaskPostponerContext.OnNewTask(task);
        }

        private void IsEnabledPropertyOnValueChanged(object sender, EventArgs eventArgs)
        {
            var task = UpdateFitCurve();
            _zoomExtentTaskPostponerContext.OnNewTask(task);
        }

        /// <summary>
        /// Only stops further event-driven refreshes and leaves the data series contents as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            if (_isEnabledProperty != null)
            {
                _isEnabledProperty.ValueChanged -= IsEnabledPropertyOnValueChanged;
            }
            FittingCurveComputationNode.ValueChanged -= FitEquationOnFittedCurveChanged;
        }
    }
}
