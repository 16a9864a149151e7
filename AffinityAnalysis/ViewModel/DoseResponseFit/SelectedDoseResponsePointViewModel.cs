/*
 * Feeds a scatter series with the dose-response points of whatever MST or run is currently
 * selected. On each selection change it drops its subscription to the previous computation node,
 * finds the merge set of the first selected MST and listens to that set's shifted dose-response
 * node. The initial setup and each value change fetch the node's points asynchronously, keep only
 * those belonging to the selected MSTs and replace the series contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class SelectedDoseResponsePointViewModel : INTRenderableSeriesViewModel
    {
        /// <summary>
        /// The node currently being tracked, or null when nothing is selected. Both handlers
        /// compare against it to ignore nodes from earlier selections.
        /// </summary>
        private ComputationNode<List<List<DoseResponsePointValue>>> _computationNode;
        private readonly XyDataSeries<double, double> _dataSeries;

        public SelectedDoseResponsePointViewModel(ApplicationContext context)
        {
            Context = context;

            RenderableSeriesType = RenderableSeriesType.XyScatter;
            _dataSeries = new XyDataSeries<double, double>();
            context.SelectedItemChanged += ContextOnSelectedItemChanged;
            SetupSelectedDoseResponsesFromSelection();
        }

        public ApplicationContext Context { get; private set; }

        public IDataSeries DataSeries
        {
            get { return _dataSeries; }
        }

        public RenderableSeriesType RenderableSeriesType { get; private set; }
        /// <summary>
        /// Both axes use the same ID.
        /// </summary>
        public string XAxisID { get { return "DefaultAxisId"; } }
        public string YAxisID { get { return "DefaultAxisId"; } }

        private void ComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            var computationNode = (ComputationNode<List<List<DoseResponsePointValue>>>) sender;
            // A node that a newer selection has replaced is ignored even if it still raises a
            // change.
            if (ReferenceEquals(_computationNode, computationNode))
            {
                AppendDoseResponsePoints(computationNode);
            }
        }

        private async void AppendDoseResponsePoints(ComputationNode<List<List<DoseResponsePointValue>>> computationNode)
        {
            var doseResponsePointValues = await computationNode.GetOrComputeValueAsync();

            var pointValues = doseResponsePointValues.SelectMany(pointValuesForRun => pointValuesForRun);
            // Re-checked after the await, because the selection can change while the value is
            // computed. A result for a node that is no longer current is dropped and the series is
            // left untouched.
            if (ReferenceEquals(_computationNode, computationNode))
            {
                // The MSTs are collected again from the current context rather than reused from
                // setup. A selected MST takes priority over a selected run.
                var mstModelsToHighlight = new List<MSTModel>();
                if (Context.SelectedMST != null)
                {
                    mstModelsToHighlight.Add(Context.SelectedMST);
                }
                else if (Context.SelectedRun != null)
                {
                    mstModelsToHighlight.AddRange(Context.SelectedRun.MSTModels);
                }

                // Flattens the per-run lists and keeps the points whose MST is selected. For
                // example, lists [[a, b], [c]] where a and c belong to the selected run give two
                // points.
                var highlightedPointValues = pointValues.Where(pointValue => mstModelsToHighlight.Contains(pointValue.MstModel)).ToList();

                _dataSeries.Clear();

                if (highlightedPointValues.Count > 0)
                {
                    // X values come from NonZeroDose and Y values from Response, index-aligned
                    // from the same filtered list.
                    _dataSeries.Append(
                        highlightedPointValues.Select(pointValue => pointValue.NonZeroDose).ToArray(),
                        highlightedPointValues.Select(pointValue => pointValue.Response).ToArray());
                }
            }
        }

        private void ContextOnSelectedItemChanged(object sender, EventArgs eventArgs)
        {
            SetupSelectedDoseResponsesFromSelection();
        }

        private void SetupSelectedDoseResponsesFromSelection()
        {
            if (_computationNode != null)
            {
                _computationNode.ValueChanged -= ComputationNodeOnValueChanged;
                _computationNode = null;
                // Empties the series when switching nodes, so points from the old selection are
                // not shown while the new node computes.
                _dataSeries.Clear();
            }

            if (!Context.IsSelectionInContext)
                return;

            var mstModelsToHighlight = new List<MSTModel>();
            if (Context.SelectedMST != null)
            {
                mstModelsToHighlight.Add(Context.SelectedMST);
            }
            else if (Context.SelectedRun != null)
            {
                mstModelsToHighlight.AddRange(Context.SelectedRun.MSTModels);
            }
            if (mstModelsToHighlight.Count > 0)
            {
                // The merge set is looked up from the first MST only, so points of other selected
                // MSTs appear only if they are in that set's series.
                var mergeSet = Context.Hierarchy.GetParentMergeSet(mstModelsToHighlight[0]);
                _computationNode = mergeSet.MergedDoseResponseSeries.ShiftedDoseResponseSeriesComputationNode;

                _computationNode.ValueChanged += ComputationNodeOnValueChanged;
                // Loads the node's current value immediately instead of waiting for its next
                // change.
                AppendDoseResponsePoints(_computationNode);
            }
        }
    }
}
