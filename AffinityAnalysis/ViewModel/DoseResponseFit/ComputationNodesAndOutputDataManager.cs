/*
 * Links each computation node to a container holding its output object and an int-keyed scratch
 * dictionary. It calls the supplied update delegate whenever a registered node raises
 * ValueChanged. Setup stores the pair, subscribes, and runs the update once straight away.
 * Unregister unsubscribes and drops the pair; a later event for that node is then ignored because
 * the lookup fails. The container's HashMap is emptied before each update, so the delegate always
 * starts from an empty map.
 */
using System;
using System.Collections.Generic;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    /// <summary>
    /// This manager connects computation nodes with IComputationNodeOutputData object and listens for
    /// the computation nodes to change. In case they change, IComputationNodeOutputData.UpdateDataSerie is called shout out new computed values.
    /// </summary>
    public class ComputationNodesAndOutputDataManager<TComputationNode, TOutputData> where TComputationNode : IValueChangedTrigger
        where TOutputData : class, IComputationNodeOutputData
    {
        private readonly Action<TComputationNode, IComputationNodeDataContainer<TOutputData>> _updateMethod;
        private readonly Dictionary<TComputationNode, ComputationNodeDataContainer> _nodeToSeriesMap = new Dictionary<TComputationNode, ComputationNodeDataContainer>();

        public ComputationNodesAndOutputDataManager(Action<TComputationNode, IComputationNodeDataContainer<TOutputData>> updateMethod)
        {
            _updateMethod = updateMethod;
        }

        public void SetupComputationNodeOnDataSerie(TComputationNode computationNode, TOutputData outputData)
        {
            var computationNodeDataContainer = new ComputationNodeDataContainer(outputData);

            // Setting up a node that is already registered replaces its container, and each call
            // adds the handler once more.
            _nodeToSeriesMap[computationNode] = computationNodeDataContainer;

            computationNode.ValueChanged += ComputationNodeValueChanged;
            UpdateDataSeries(computationNode, computationNodeDataContainer);
        }

        public void UnregisterComputationNode(TComputationNode computationNode)
        {
            computationNode.ValueChanged -= ComputationNodeValueChanged;
            _nodeToSeriesMap.Remove(computationNode);
        }

        private void ComputationNodeValueChanged(object sender, EventArgs e)
        {
            // The event sender must be the registered node itself; any other sender fails the cast
            // with InvalidCastException.
            var computationNode = (TComputationNode)sender;

            ComputationNodeDataContainer dataContainer;
            if (_nodeToSeriesMap.TryGetValue(computationNode, out dataContainer))
                UpdateDataSeries(computationNode, dataContainer);
        }

        private void UpdateDataSeries(TComputationNode computationNode, ComputationNodeDataContainer dataContainer)
        {
            // Clearing first means nothing the delegate stored during a previous update survives
            // into the next one.
            dataContainer.HashMap.Clear();
            _updateMethod(computationNode, dataContainer);
        }

        /// <summary>
        /// The delegate receives this only through IComputationNodeDataContainer; the HashMap
        /// reference is fixed, but its contents are rewritten on every update.
        /// </summary>
        private class ComputationNodeDataContainer : IComputationNodeDataContainer<TOutputData>
        {
            public TOutputData OutputData { get; private set; }
            public Dictionary<int, object> HashMap { get; private set; }

            public ComputationNodeDataContainer(TOutputData outputData)
            {
                HashMap = new Dictionary<int, object>();
                OutputData = outputData;
            }
        }
    }
}
