/*
 * Reference-counts users of one computation node so that it is watched only while someone needs
 * it. The first AddListener subscribes to the node's ValueChanged and starts a computation. The
 * RemoveListener call that brings the count to zero unsubscribes. While subscribed, every
 * ValueChanged requests the value again through GetOrComputeValueAsync, so the node keeps being
 * recomputed. Count and subscription change together under one lock.
 */
using System;
using System.Threading.Tasks;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    /// <summary>
    /// Keeps track of a number of ValueChanged event listeners on computation node. Once this counter is disposed and there
    /// are no listeners left, the ValueChanged event is unregistered from the provided computation node.
    /// </summary>
    public class ComputationNodeListenerCounter<T> : IDisposable
    {
        private readonly ComputationNode<T> _computationNode;
        private readonly object _lock = new object();

        public ComputationNodeListenerCounter(ComputationNode<T> computationNode)
        {
            _computationNode = computationNode;
        }

        public int ListenerCount { get; private set; }

        public async void AddListener()
        {
            bool waitForRecalculation = false;

            // Counting and subscribing under the same lock keeps two concurrent first callers from
            // both subscribing. The await stays outside because C# forbids await inside a lock
            // block.
            lock (_lock)
            {
                var previousCount = ListenerCount;
                ListenerCount = ListenerCount + 1;

                if (previousCount == 0)
                {
                    _computationNode.ValueChanged += ComputationNodeOnValueChanged;
                    waitForRecalculation = true;
                }
            }

            if (waitForRecalculation)
                await TriggerComputationNodeCalculation();
        }

        public void RemoveListener()
        {
            lock (_lock)
            {
                var currentCount = ListenerCount - 1;
                ListenerCount = currentCount;

                // Only the call that reaches exactly zero unsubscribes.
                if (currentCount == 0) 
                    _computationNode.ValueChanged -= ComputationNodeOnValueChanged;
            }
        }

        private async Task TriggerComputationNodeCalculation()
        {
            await _computationNode.GetOrComputeValueAsync();
        }

        private async void ComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            await TriggerComputationNodeCalculation();
        }

        /// <summary>
        /// Unsubscribes whatever ListenerCount is, and leaves the count unchanged.
        /// </summary>
        public void Dispose()
        {
            _computationNode.ValueChanged -= ComputationNodeOnValueChanged;
        }
    }
}
