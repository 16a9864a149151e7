using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrinoZo.Async;
using BrinoZo.PropertyWrapper;
using TaskExtensions = System.Threading.Tasks.TaskExtensions;

namespace BrinoZo
{
    /// <summary>
    /// Represents data that is computed from values that can change over time.
    /// </summary>
    /// <typeparam name="T">The type of value that is produced by this computation node.</typeparam>
    /// <remarks>
    /// This class can be used to establish a dataflow network.
    ///
    /// Example usage:
    ///
    /// var nodeA = new ComputationNode~string~(() ~ Task.FromResult("test"));
    ///
    /// var nodeB = new ComputationNode~int~(
    ///	    async () ~ (await nodeA.GetOrComputeValueAsync()).Length,
    ///	    allDependencies: new[] { nodeA });
    ///
    /// var length = nodeB.GetOrComputeValue();
    ///
    /// In the example above, nodeA represents the string {"test"}. nodeB,
    /// which is the string's length, is then dependent on nodeA.
    ///
    /// ComputationNode~T~ is thread-safe, i.e. its members can be accessed from
    /// any thread. However the dirty propagation to dependent nodes takes place
    /// on the same thread that raised the change.
    /// </remarks>
    public sealed class ComputationNode<T> : IComputationNode<T>, IValueChangedTrigger, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the {!ComputationNode} class.
        /// </summary>
        /// <param name="computationFunc">The function that computes the
        /// value of the new instance when necessary.</param>
        /// <exception cref="ArgumentNullException">{!computationFunc} is {!null}.</exception>
        public ComputationNode(Func<Task<T>> computationFunc)
            : this(computationFunc,
            Enumerable.Empty<IValueChangedTrigger>())
        { }

        // ReSharper disable once SuggestBaseTypeForParameter
        /// <summary>
        /// Initializes a new instance of the {!ComputationNode} class.
        /// </summary>
        /// <param name="computationFunc">The function that computes the
        /// value of the new instance when necessary.</param>
        /// <param name="allDependencies">The dependencies of the new instance.</param>
        /// <exception cref="ArgumentNullException">{!computationFunc} is {!null}.</exception>
        public ComputationNode(Func<Task<T>> computationFunc, IEnumerable<IValueChangedTrigger> allDependencies)
            : this(computationFunc, allDependencies, (Task<T>)null /* initialResultTask */)
        { }

        /// <summary>
        /// A node given an initial result starts clean. The computation first runs only after a
        /// dependency changes or the dependency list is edited.
        /// </summary>
        public ComputationNode(Func<Task<T>> computationFunc, IEnumerable<IValueChangedTrigger> allDependencies, T initialResult)
            : this(computationFunc, allDependencies, Task.FromResult(initialResult))
        { }

        // ReSharper disable once SuggestBaseTypeForParameter
        public ComputationNode(Func<Task<T>> computationFunc, IEnumerable<IValueChangedTrigger> allDependencies, Task<T> initialResultTask)
        {
            if (computationFunc == null)
                throw new ArgumentNullException("computationFunc");
            if (allDependencies == null)
                throw new ArgumentNullException("allDependencies");

            _computationFunc = computationFunc;
            // The sequence is copied, so later changes to the caller's sequence have no effect
            // here. Duplicates in it are kept.
            _dependencyList = allDependencies.ToList();
            if (initialResultTask != null)
                _computationTask = initialResultTask;
            else
            {
                // Without an initial result the node holds default(T) and is dirty, so the first
                // read runs the computation.
                _computationTask = Task.FromResult(default(T));
                IsDirty = true;
            }

            _isFrozenMonitor = new ComputationNodeFreezeMonitor(this);
            foreach (var dependency in _dependencyList)
            {
                dependency.ValueChanged += UpstreamDependency_ValueChanged;
            }
        }

        /// <summary>
        /// The node starts frozen and clean with the given value. Disposing the monitor handed
        /// along with it ends this freeze, and that release raises no ValueChanged.
        /// </summary>
        public static DisposableProxy<ComputationNode<T>> CreateFrozenComputationNode(Func<Task<T>> computationFunc, IEnumerable<IValueChangedTrigger> allDependencies, T initialResultTask)
        {
            var computationNode = new ComputationNode<T>(computationFunc, allDependencies, initialResultTask);
            computationNode._isFrozenMonitor.Enter(false);
            return new DisposableProxy<ComputationNode<T>>(computationNode, computationNode._isFrozenMonitor);
        }

        /// <summary>
        /// Occurs when the {!Value} of this computation node has changed.
        /// </summary>
        public event EventHandler ValueChanged
        {
            add
            {
                lock (_lockListOfDownstreamValueChangedEventHandlers)
                {
                    // A handler is stored at most once. Subscribing twice still runs it once per
                    // change, and a single removal detaches it.
                    if (!_listOfDownstreamValueChangedEventHandlers.Contains(value))
                        _listOfDownstreamValueChangedEventHandlers.Add(value);
                }
            }

            remove
            {
                lock (_lockListOfDownstreamValueChangedEventHandlers)
                {
                    _listOfDownstreamValueChangedEventHandlers.Remove(value);
                }
            }
        }

        private readonly List<EventHandler> _listOfDownstreamValueChangedEventHandlers = new List<EventHandler>();
        private readonly object _lockListOfDownstreamValueChangedEventHandlers = new object();

        /// <summary>
        /// Determines whether this computation node is frozen, i.e. whether getting its value waits until it is unfrozen.
        /// </summary>
        private bool IsFrozen
        {
            get { return _isFrozenMonitor.Busy; }
        }

        /// <summary>
        /// Occurs when this computation node's value starts recomputing.
        /// </summary>
        public event EventHandler StartedRecomputing;

        /// <summary>
        /// Raises the <see cref="StartedRecomputing"/> event.
        /// </summary>
        public void OnStartedRecomputing()
        {
            var handler = StartedRecomputing;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets the dependencies of this computation node.
        /// </summary>
        /// <remarks>
        /// All objects referenced by this collection, both direct and indirect,
        /// are preserved by the garbage collector. This means that an object
        /// referenced in this collection cannot be freed as long as this
        /// ComputationNode~T~ instance holds on to it in this collection.
        ///
        /// The {!Dependencies} property returns a copy of the internal
        /// collection in its current state.
        /// </remarks>
        public IEnumerable<IValueChangedTrigger> Dependencies
        {
            get
            {
                // The list is copied under the lock, so callers can enumerate it while
                // dependencies are being added or removed.
                lock (_lockDependencyList)
                    return _dependencyList.ToList();
            }
        }

        private readonly List<IValueChangedTrigger> _dependencyList;
        private readonly object _lockDependencyList = new object();

        #region PropertyWrapper

        /// <summary>
        /// Adds another dependency to this computation node.
        /// </summary>
        /// <param name="dependency">The dependency to add.</param>
        public void AddDependency(IValueChangedTrigger dependency)
        {
            AddDependencies(new List<IValueChangedTrigger> { dependency });
        }

        /// <summary>
        /// Adds other dependencies to this computation node.
        /// </summary>
        /// <param name="dependenciesToAdd">A sequence of dependencies to add.</param>
        public void AddDependencies(IEnumerable<IValueChangedTrigger> dependenciesToAdd)
        {
            var addedDependencies = new List<IValueChangedTrigger>();

            lock (_lockDependencyList)
            {
                foreach (var dependency in dependenciesToAdd)
                {
                    if (!_dependencyList.Contains(dependency))
                    {
                        addedDependencies.Add(dependency);
                        _dependencyList.Add(dependency);
                    }
                }
            }

            // Subscribing and dirty propagation happen outside the lock, so no foreign handler
            // runs while _lockDependencyList is held.
            if (addedDependencies.Count > 0)
            {
                foreach (var dependency in addedDependencies)
                {
                    dependency.ValueChanged += UpstreamDependency_ValueChanged;
                }

                // While frozen, the node is not marked dirty. A node frozen with a forced clean
                // value keeps that value despite the new dependency.
                if (!IsFrozen)
                    SetDirty();
            }
        }

        /// <summary>
        /// Removes a dependency from this computation node.
        /// </summary>
        /// <param name="dependency">The dependency to remove.</param>
        public void RemoveDependency(IValueChangedTrigger dependency)
        {
            RemoveDependencies(new[] { dependency });
        }

        /// <summary>
        /// Removes dependencies from this computation node.
        /// </summary>
        /// <param name="dependenciesToRemove">A sequence of dependencies to remove.</param>
        public void RemoveDependencies(IEnumerable<IValueChangedTrigger> dependenciesToRemove)
        {
            var removedDependencies = new List<IValueChangedTrigger>();

            lock (_lockDependencyList)
            {
                foreach (var dependency in dependenciesToRemove)
                {
                    if (_dependencyList.Remove(dependency))
                        removedDependencies.Add(dependency);
                }
            }

            if (removedDependencies.Count > 0)
            {
                foreach (var dependency in removedDependencies)
                {
                    dependency.ValueChanged -= UpstreamDependency_ValueChanged;
                }

                if (!IsFrozen)
                    SetDirty();
            }
        }

        /// <summary>
        /// Clears the dependencies of this computation node.
        /// </summary>
        public void ClearAllDependencies()
        {
            lock (_lockDependencyList)
            {
                // Clearing an empty list returns without marking the node dirty.
                if (!_dependencyList.Any())
                    return;

                foreach (var dependency in _dependencyList)
                {
                    dependency.ValueChanged -= UpstreamDependency_ValueChanged;
                }

                _dependencyList.Clear();
            }

            if (!IsFrozen)
                SetDirty();
        }

        #endregion

        /// <summary>
        /// Gets or computes the value of this computation node.
        /// </summary>
        /// <returns>The current value for this computation node.</returns>
        public T GetOrComputeValue()
        {
            // Blocks the calling thread until the value is ready. On a frozen node that includes
            // waiting until the last freeze is released.
            Task<T> valueTask;
            if (IsFrozen)
            {
                valueTask = _isFrozenMonitor.WaitForUnfreezeAsync().ContinueWith(unfreezingTask => GetOrComputeValueAsync()).Unwrap();
            }
            else
            {
                valueTask = GetOrComputeValueAsync();
            }

            return valueTask.WaitWithPumping().Result;
        }

        private readonly ComputationNodeFreezeMonitor _isFrozenMonitor;
        private readonly Func<Task<T>> _computationFunc;
        private Task<T> _computationTask;
        private TaskCompletionSource<T> _pendingRecomputationTaskCompletionSource;
        private readonly object _lockState = new object();

        /// <summary>
        /// Gets or computes the value for this computation node asynchronously.
        /// </summary>
        /// <returns>A task that represents the current value of the node.</returns>
        public Task<T> GetOrComputeValueAsync()
        {
            // if this node is frozen, wait until it gets unfrozen before retrieving the values
            if (IsFrozen)
            {
                // The recursive call checks the freeze again, so a node refrozen before the
                // continuation runs waits for the new release.
                return _isFrozenMonitor.WaitForUnfreezeAsync().ContinueWith(unfreezingTask => GetOrComputeValueAsync()).Unwrap();
            }

            lock (_lockState)
            {
                // A queued recomputation takes precedence over the older finished task.
                if (!IsDirty)
                {
                    if (_pendingRecomputationTaskCompletionSource != null)
                        return _pendingRecomputationTaskCompletionSource.Task;
                    return _computationTask;
                }

                // Several callers arriving while a recomputation is queued all share that one
                // pending task.
                if (_pendingRecomputationTaskCompletionSource != null)
                    return _pendingRecomputationTaskCompletionSource.Task;

                // A computation is still running. At most one recomputation is queued, and it
                // starts when the current one finishes. For example, three reads during a long
                // computation produce one extra run, not three.
                if (!_computationTask.IsCompleted)
                {
                    _pendingRecomputationTaskCompletionSource = new TaskCompletionSource<T>();
                    _computationTask.ContinueWith(previousTask => { StartPendingRecomputation(); }, TaskContinuationOptions.ExecuteSynchronously);
                    // If the previous task finished in the meantime, the continuation may already
                    // have run inline on this thread (the lock is reentrant). In that case it has
                    // cleared the pending source and installed its task as _computationTask, which
                    // is returned instead.
                    if (_pendingRecomputationTaskCompletionSource != null)
                        return _pendingRecomputationTaskCompletionSource.Task;
                    return _computationTask;
                }

                OnStartedRecomputing();
                // The flag is cleared before the computation starts, so a dependency change during
                // the run marks the node dirty again and the next read recomputes.
                IsDirty = false;

                // On the WPF dispatcher thread the function runs on the thread pool, so its
                // synchronous part does not block the UI. Elsewhere it is called directly on the
                // caller's thread.
                if (Application.Current != null && Application.Current.Dispatcher != null && Application.Current.Dispatcher.CheckAccess()) // Async calculation only on WPF thread.
                {
                    _computationTask = Task.Run(() => _computationFunc());
                }
                else
                {
                    _computationTask = _computationFunc();
                }

                // Guards against a computation function that returns no task at all.
                if (_computationTask == null)
                    throw new InvalidOperationException("A computation node's task cannot be null.");
                return _computationTask;
            }
        }

        #region Recomputation (freeze, unfreeze, start)

        public IDisposable FreezeComputationAndForceCleanValue(T forcedResultValue)
        {
            // Only the outermost freeze reports true, and only then is ValueChanged raised
            // downstream on release.
            var mustTriggerValueChangedOnUnfrozen = _isFrozenMonitor.Enter(true /*triggerValueChangedOnUnfreeze*/);
            lock (_lockState)
            {
                // Both the running and the queued computation are finished first. Otherwise the
                // queued one would later install its own task over the forced value. Once it is
                // started here, its continuation finds no pending source and does nothing.
                _computationTask.WaitWithPumping();
                if (_pendingRecomputationTaskCompletionSource != null)
                {
                    StartPendingRecomputation();
                    _computationTask.WaitWithPumping();
                }
                _computationTask = Task.FromResult(forcedResultValue);
                // Nested freezes still replace the value but leave the dirty flag as it was.
                if (mustTriggerValueChangedOnUnfrozen)
                    IsDirty = false;
                return _isFrozenMonitor;
            }
        }

        public IDisposable FreezeComputation()
        {
            // Only the outermost freeze marks the node dirty. Reads wait meanwhile, and the first
            // read after release recomputes.
            if (_isFrozenMonitor.Enter(true /*triggerValueChangedOnUnfreeze*/))
                IsDirty = true;
            return _isFrozenMonitor;
        }

        public IDisposable FreezeComputationAndHACKLikeANinja()
        {
            // Freezes reads without touching the dirty flag. Releasing this freeze raises no
            // ValueChanged.
            _isFrozenMonitor.Enter(false);
            return _isFrozenMonitor;
        }

        private async void StartPendingRecomputation()
        {
            var localStartedComputationTask = default(TaskCompletionSource<T>);
            lock (_lockState)
            {
                // A null source means FreezeComputationAndForceCleanValue already started the
                // queued recomputation.
                if (_pendingRecomputationTaskCompletionSource == null)
                    return;

                OnStartedRecomputing();
                IsDirty = false;

                localStartedComputationTask = _pendingRecomputationTaskCompletionSource;
                _computationTask = _pendingRecomputationTaskCompletionSource.Task;
                _pendingRecomputationTaskCompletionSource = null;
            }

            // The computation runs outside the lock so other callers are not blocked while it
            // executes.
            try
            {
                localStartedComputationTask.SetResult(await _computationFunc());
            }
            catch (Exception ex)
            {
                localStartedComputationTask.SetException(ex);
            }
        }

        /// <summary>
        /// Counts nested freezes. Only the transitions from zero to one and from one to zero have
        /// effects.
        /// </summary>
        private sealed class ComputationNodeFreezeMonitor : IDisposable
        {
            public ComputationNodeFreezeMonitor(ComputationNode<T> computationNode)
            {
                _computationNode = computationNode;
                // Starts completed, so waiting on a node that was never frozen returns at once.
                _waitForUnfreezeTask = new TaskCompletionSource<bool>();
                _waitForUnfreezeTask.SetResult(true);
            }

            public bool Busy
            {
                get { return _busyCount > 0; }
            }

            public bool Enter(bool triggerValueChangedOnUnfreeze)
            {
                lock (_lock)
                {
                    // Only the first Enter creates a new incomplete wait task and records the
                    // trigger flag. Flags passed to nested Enter calls are ignored.
                    if (_busyCount++ == 0)
                    {
                        _waitForUnfreezeTask = new TaskCompletionSource<bool>();
                        _triggerValueChangedOnRelease = triggerValueChangedOnUnfreeze;
                        return true;
                    }
                }

                return false;
            }

            public Task WaitForUnfreezeAsync()
            {
                return _waitForUnfreezeTask.Task;
            }

            public void Dispose()
            {
                var computationNode = false;
                lock (_lock)
                {
                    // The last release completes the wait task and so resumes every reader waiting
                    // on the freeze. Each Dispose must match one Enter; an extra one throws.
                    if (--_busyCount == 0)
                    {
                        _waitForUnfreezeTask.SetResult(true);
                        computationNode = _triggerValueChangedOnRelease;
                    }
                    if (_busyCount < 0)
                        throw new InvalidOperationException("Too much disposal made on the monitor");
                }

                // ValueChanged is raised outside the lock so downstream handlers never run while
                // _lock is held.
                if (computationNode)
                {
                    _computationNode.TriggerValueChanged();
                }
            }

            private readonly ComputationNode<T> _computationNode;
            private bool _triggerValueChangedOnRelease;
            private TaskCompletionSource<bool> _waitForUnfreezeTask;

            private int _busyCount;
            private readonly object _lock = new object();
        }

        private void SetDirty()
        {
            // Make this computation node dirty and propagate.
            var eventArgs = new ValueChangedEventArgs();
            SetDirty(eventArgs);
            PropagateValueChangedEvent(eventArgs);
        }

        /// <summary>
        /// A flag to indicate whether this computation node is dirty and must be updated when accessed.
        /// </summary>
        private bool IsDirty
        {
            // Backed by an int so SetDirty can flip it atomically with
            // Interlocked.CompareExchange.
            get { return _isDirty != 0; }
            set { _isDirty = value ? 1 : 0; }
        }

        /// <summary>
        /// Sets this computation node dirty and collects the value changed event handlers of downstream computation nodes.
        /// </summary>
        /// <param name="eventArgs">Cumulative value changed event arguments, containing the event handlers which will be raised and the corresponding senders.</param>
        private void SetDirty(ValueChangedEventArgs eventArgs)
        {
            if (eventArgs == null)
                throw new ArgumentNullException("eventArgs");

            // Only the clean-to-dirty transition collects downstream handlers, so an already dirty
            // node stops propagation. This ends cycles and repeated visits. For example, with
            // edges A→B, A→C, B→D and C→D, D's handlers are collected only once.
            if (Interlocked.CompareExchange(ref _isDirty, 1, 0) == 0) // Only forward to our dependent ancestors the ones who are not already dirty
            {
                lock (_lockListOfDownstreamValueChangedEventHandlers)
                    eventArgs.AddRangeToUpstreamValueChangedEventHandlers(this, _listOfDownstreamValueChangedEventHandlers);
            }
        }

        /// <summary>
        /// Walks the graph level by level without recursion, so deep chains do not grow the stack.
        /// Each handler gets a fresh args object; downstream nodes append their own handlers to it
        /// instead of propagating themselves, and that list becomes the next level.
        /// </summary>
        private static void PropagateValueChangedEvent(ValueChangedEventArgs firstPropagationLevel)
        {
            var currentStackDownstreamValueChangedEventHandlers = firstPropagationLevel._downstreamValueChangedEventHandlers;
            while (currentStackDownstreamValueChangedEventHandlers.Any())
            {
                var arguments = new ValueChangedEventArgs();
                foreach (var senderAndEventHandler in currentStackDownstreamValueChangedEventHandlers)
                {
                    senderAndEventHandler.Item2(senderAndEventHandler.Item1, arguments);
                }

                currentStackDownstreamValueChangedEventHandlers = arguments._downstreamValueChangedEventHandlers;
            }
        }

        private int _isDirty;

        /// <summary>
        /// Unlike SetDirty, this leaves this node's own dirty flag alone and only notifies
        /// downstream nodes. It is used when a freeze is released.
        /// </summary>
        private void TriggerValueChanged()
        {
            // Propagate the value changed event to downstream computation nodes.
            var eventArgs = new ValueChangedEventArgs();
            lock (_lockListOfDownstreamValueChangedEventHandlers)
            {
                eventArgs.AddRangeToUpstreamValueChangedEventHandlers(this, _listOfDownstreamValueChangedEventHandlers);
            }
            PropagateValueChangedEvent(eventArgs);
        }

        #endregion

        #region SetDirty

        /// <summary>
        /// Marks this computation node dirty when one of its dependencies has changed, unless it is frozen.
        /// </summary>
        private void UpstreamDependency_ValueChanged(object sender, EventArgs e)
        {
            // Upstream changes during a freeze are dropped here. A release that triggers
            // ValueChanged informs downstream nodes afterwards.
            if (IsFrozen)
                return;

            // With ValueChangedEventArgs the handlers are appended to the caller's propagation.
            // Any other args come from a plain trigger, so a new propagation starts here.
            var eventArgs = e as ValueChangedEventArgs;
            if (eventArgs != null)
                SetDirty(eventArgs);
            else
                SetDirty();
        }
        #endregion

        public void Dispose()
        {
            // Disposal only detaches from upstream dependencies. Handlers that downstream nodes
            // attached to this node stay registered.
            ClearAllDependencies();
        }
    }

    /// <summary>
    /// Contains data about the ValueChanged event of a computation node.
    /// </summary>
    public class ValueChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Appends value changed event handlers to these value changed event arguments.
        /// </summary>
        /// <param name="sender">The parent computation node which has raised the event.</param>
        /// <param name="listOfDownstreamValueChangedEventHandlers">The value changed event handlers themselves.</param>
        public void AddRangeToUpstreamValueChangedEventHandlers(object sender, List<EventHandler> listOfDownstreamValueChangedEventHandlers)
        {
            _downstreamValueChangedEventHandlers.AddRange(listOfDownstreamValueChangedEventHandlers.Select(eventHandler => new Tuple<object, EventHandler>(sender, eventHandler)));
        }

        /// <summary>
        /// A list of event handlers which will be raised when this value has changed, along with the sender which should be used while raising the handler.
        /// </summary>
        public readonly List<Tuple<object, EventHandler>> _downstreamValueChangedEventHandlers = new List<Tuple<object, EventHandler>>();
    }
}
