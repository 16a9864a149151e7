namespace LanveRo.Model
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;

    using BrinoZo;

    /// <summary>
    /// The AnalysisElementsAggregator enables binding to a set of underlying element (e.g. <see cref="RunModel"/>s) 
    /// that change dynamically when the enclosing <see cref="AnalysisModel"/> changes.
    /// </summary>
    public class AnalysisElementsAggregator : IDisposable
    {
        #region Fields

        /// <summary>
        /// A helper class for listening to changes to the underlying analysis' <see cref="MergeSets"/>.
        /// </summary>
        private readonly NotifyCollectionChangedHelper<MergeSetModel> _mergeSetCollectionChangedHelper;

        /// <summary>
        /// Helper class for listening to changes to the underlying <see cref="MergeSetModel"/>'s <see cref="Runs"/>.
        /// </summary>
        private readonly Dictionary<MergeSetModel, NotifyCollectionChangedHelper<RunModel>> _runCollectionChangedHelpers 
            = new Dictionary<MergeSetModel, NotifyCollectionChangedHelper<RunModel>>();

        /// <summary>
        /// Wrapper class providing an <see cref="IObservableElementsEnumerable{T}"/> for the analysis' <see cref="MergeSets"/>.
        /// </summary>
        private readonly MergeSetsElementsWrapper _mergeSetsElementsWrapper;

        /// <summary>
        /// Wrapper class providing an <see cref="IObservableElementsEnumerable{T}"/> for the analysis' <see cref="Runs"/>.
        /// </summary>
        private readonly RunsElementsWrapper _runsElementsWrapper;

        /// <summary>
        /// Wrapper class providing an <see cref="IObservableElementsEnumerable{T}"/> for the analysis' <see cref="MSTModels"/>.
        /// </summary>
        private readonly MSTModelsElementsWrapper _mstModelsElementsWrapper;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalysisElementsAggregator"/> class.
        /// </summary>
        /// <param name="analysis">The analysis.</param>
        public AnalysisElementsAggregator(AnalysisModel analysis)
        {
            // Enumeration always reads the merge sets through this property, so the wrappers
            // reflect whatever analysis it currently holds.
            this.Analysis = analysis;
            // The helper reports later additions and removals on the analysis' merge sets. Merge
            // sets that already exist are handled by the explicit call below.
            this._mergeSetCollectionChangedHelper = NotifyCollectionChangedHelper<MergeSetModel>.Create(
                analysis.MergeSets, this.OnNewMergeSets, this.OnMergeSetsRemoved);
            // Existing merge sets, their runs and MST models are reported here before the wrappers
            // are created and subscribe to the aggregator's events. A listener should therefore
            // read the initial contents by enumerating the wrappers, not by waiting for Add
            // events.
            this.OnNewMergeSets(analysis.MergeSets);

            // Each wrapper subscribes to its matching aggregator event in its constructor. From
            // then on it re-raises that event with itself as the sender.
            this._mergeSetsElementsWrapper = new MergeSetsElementsWrapper(this, this.EnumerateMergeSets);
            this._runsElementsWrapper = new RunsElementsWrapper(this, this.EnumerateRuns);
            this._mstModelsElementsWrapper = new MSTModelsElementsWrapper(this, this.EnumerateMSTModels);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the analysis on which the elements shall be synchronized.
        /// </summary>
        public AnalysisModel Analysis { get; set; }

        /// <summary>
        /// Gets a readonly wrapper for reading the merge sets of the analyis.
        /// </summary>
        /// <value>
        /// The merge sets.
        /// </value>
        public IObservableElementsEnumerable<MergeSetModel> MergeSets
        {
            get
            {
                return this._mergeSetsElementsWrapper;
            }
        }

        /// <summary>
        /// Gets a readonly wrapper for reading the runs of the analyis.
        /// </summary>
        /// <value>
        /// The runs.
        /// </value>
        public IObservableElementsEnumerable<RunModel> Runs
        {
            get
            {
                return this._runsElementsWrapper;
            }
        }

        /// <summary>
        /// Gets a readonly wrapper for reading the mst models of the analyis.
        /// </summary>
        /// <value>
        /// The MST models.
        /// </value>
        public IObservableElementsEnumerable<MSTModel> MSTModels
        {
            get
            {
                return this._mstModelsElementsWrapper;
            }
        }
        #endregion


        /// <summary>
        /// Occurs when the list of <see cref="AnalysisModel.MergeSets"/> or <see cref="MergeSets"/> has changed (i.e. elements have been added or removed). 
        /// The event is raised with the added or removed <see cref="MergeSetModel"/>s.
        /// </summary>
        public event NotifyCollectionChangedEventHandler MergeSetsChanged;

        /// <summary>
        /// Occurs when the list of <see cref="RunModel"/>s or <see cref="Runs"/> has changed (i.e. elements have been added or removed).
        /// The event is raised with the added or removed <see cref="RunModel"/>s.
        /// </summary>
        public event NotifyCollectionChangedEventHandler RunsChanged;

        /// <summary>
        /// Occurs when the list of <see cref="MSTModel"/>s or <see cref="MSTModels"/> has changed (i.e. elements have been added or removed).
        /// The event is raised with the added or removed <see cref="MSTModel"/>s.
        /// </summary>
        public event NotifyCollectionChangedEventHandler MSTModelsChanged;
        #region Methods

        /// <summary>
        /// This is evaluated on every enumeration, so callers always see the current merge sets.
        /// Nothing is cached here.
        /// </summary>
        private IEnumerable<MergeSetModel> EnumerateMergeSets()
        {
            return this.Analysis.MergeSets;
        }

        /// <summary>
        /// This goes through the MergeSets wrapper, so each enumeration walks the current merge
        /// sets and their current runs lazily.
        /// </summary>
        private IEnumerable<RunModel> EnumerateRuns()
        {
            return this.MergeSets.SelectMany(mergeSet => mergeSet.Runs);
        }

        /// <summary>
        /// This is built on the Runs wrapper, so it flattens merge set, then run, then MST model on
        /// each enumeration.
        /// </summary>
        private IEnumerable<MSTModel> EnumerateMSTModels()
        {
            return this.Runs.SelectMany(run => run.MSTModels);
        }

        /// <summary>
        /// This handles both the initial merge sets and later additions. For each merge set it
        /// starts watching its runs and reports them. Events fire innermost first: MST models, then
        /// runs, then the merge sets themselves.
        /// </summary>
        private void OnNewMergeSets(IEnumerable<MergeSetModel> newMergeSetsEnumerable)
        {
            // The input is materialized once so that the loop and the event arguments work on the
            // same snapshot. That snapshot stays unchanged if the source collection changes later.
            List<MergeSetModel> newMergeSets = newMergeSetsEnumerable.ToList();
            foreach (MergeSetModel mergeSet in newMergeSets)
            {
                // The indexer overwrites an entry for a merge set that is already a key, rather
                // than throwing as Add would.
                this._runCollectionChangedHelpers[mergeSet] = NotifyCollectionChangedHelper<RunModel>.Create(
                    mergeSet.Runs, this.OnNewRuns, this.OnRemovedRuns);
                // Runs already present in the new merge set are reported now, because the helper
                // only signals later changes.
                this.OnNewRuns(mergeSet.Runs);
            }

            // The Add event carries the whole batch, so one event may list several merge sets.
            // With an empty input, an Add event with an empty list is still raised.
            this.MergeSetsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newMergeSets));
        }

        /// <summary>
        /// Removal mirrors addition. MST models and runs of each removed merge set are reported as
        /// removed first, and the merge set removal is raised last.
        /// </summary>
        private void OnMergeSetsRemoved(IEnumerable<MergeSetModel> removedMergeSetsEnumerable)
        {
            List<MergeSetModel> removedMergeSets = removedMergeSetsEnumerable.ToList();
            foreach (MergeSetModel removedMergeSet in removedMergeSets)
            {
                // The runs still held by the removed merge set are reported as removed, so
                // listeners on Runs and MSTModels drop them as well.
                this.OnRemovedRuns(removedMergeSet.Runs);
                NotifyCollectionChangedHelper<RunModel> runCollectionChangedHelper;
                // TryGetValue tolerates a merge set for which no run helper was registered.
                if (this._runCollectionChangedHelpers.TryGetValue(removedMergeSet, out runCollectionChangedHelper))
                {
                    // After disposal the helper no longer forwards run changes from this merge
                    // set.
                    runCollectionChangedHelper.Dispose();
                }
            }

            this.MergeSetsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedMergeSets));
        }

        /// <summary>
        /// This is reached for runs of a new merge set and for runs added to an already watched
        /// merge set. MST models of each run are reported before the runs.
        /// </summary>
        private void OnNewRuns(IEnumerable<RunModel> newRunsEnumerable)
        {
            // The input is materialized once, for the same reason as with merge sets.
            List<RunModel> newRuns = newRunsEnumerable.ToList();
            foreach (RunModel newRun in newRuns)
            {
                // This raises one MST model Add event per run, even when a run has no MST models.
                this.OnNewMSTModels(newRun.MSTModels);
            }

            this.RunsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newRuns));
        }

        /// <summary>
        /// This is reached for runs of a removed merge set and for runs removed from a watched
        /// merge set. MST model removals are raised before the run removal.
        /// </summary>
        private void OnRemovedRuns(IEnumerable<RunModel> removedRunsEnumerable)
        {
            List<RunModel> removedRuns = removedRunsEnumerable.ToList();
            foreach (RunModel removedRun in removedRuns)
            {
                // This raises one MST model Remove event per run, listing that run's models at the
                // time of removal.
                this.OnRemovedMSTModels(removedRun.MSTModels);
            }

            this.RunsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedRuns));
        }

        private void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels)
        {
            // The list holds a snapshot of the run's models taken when the event is raised.
            this.MSTModelsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newMSTModels.ToList()));
        }
        private void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels)
        {
            this.MSTModelsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedMSTModels.ToList()));
        }
        #endregion

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The merge set helper is disposed first, so no new merge sets can register run
            // helpers while the existing ones are being disposed.
            this._mergeSetCollectionChangedHelper.Dispose();
            this._runCollectionChangedHelpers.Values.ForEach(helper => helper.Dispose());
            // After clearing, the aggregator holds no run helpers.
            this._runCollectionChangedHelpers.Clear();
        }
    }

    /// <summary>
    /// This class is a read-only wrapper for the <see cref="AnalysisModel.MergeSets"/> of an <see cref="AnalysisModel"/>,
    /// which are tracked by the underlying <see cref="AnalysisElementsAggregator"/>.
    /// </summary>
    public class MergeSetsElementsWrapper : IObservableElementsEnumerable<MergeSetModel>
    {
        /// <summary>
        /// A function, which enumerates the tracked <see cref="AnalysisModel.MergeSets"/> on demand.
        /// </summary>
        private readonly Func<IEnumerable<MergeSetModel>> _elementEnumerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="MergeSetsElementsWrapper"/> class.
        /// </summary>
        /// <param name="aggregator">The aggregator.</param>
        /// <param name="elementEnumerator">The element enumerator.</param>
        public MergeSetsElementsWrapper(AnalysisElementsAggregator aggregator, Func<IEnumerable<MergeSetModel>> elementEnumerator)
        {
            this._elementEnumerator = elementEnumerator;
            // The lambda keeps this wrapper reachable from the aggregator's event for as long as
            // the aggregator lives. Events reach CollectionChanged listeners with the wrapper, not
            // the aggregator, as sender.
            aggregator.MergeSetsChanged += (o, args) => this.OnCollectionChanged(args);
        }

        /// <summary>
        /// Notifies listeners to changes to the tracked <see cref="AnalysisModel.MergeSets"/>.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Invokes the <see cref="CollectionChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The handler is copied once so that the check and the call use the same delegate.
            var handler = this.CollectionChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Enumerates the set of <see cref="MergeSetModel"/>s, which are currently contained in the tracked <see cref="AnalysisModel.MergeSets"/>.
        /// </summary>
        /// <returns>An enumerator for the tracked mergesets.</returns>
        public IEnumerator<MergeSetModel> GetEnumerator()
        {
            // The enumerator function is called anew each time, so every enumeration reflects the
            // analysis at that moment.
            return this._elementEnumerator().GetEnumerator();
        }

        /// <summary>
        /// Enumerates the set of <see cref="MergeSetModel"/>s, which are currently contained in the tracked <see cref="AnalysisModel.MergeSets"/>.
        /// </summary>
        /// <returns>An enumerator for the tracked mergesets.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _elementEnumerator().GetEnumerator();
        }
    }

    /// <summary>
    /// This class is a read-only wrapper for the <see cref="RunModel"/>s of the tracked <see cref="AnalysisModel"/>
    /// as provided by an <see cref="AnalysisElementsAggregator"/>.
    /// </summary>
    public class RunsElementsWrapper : IObservableElementsEnumerable<RunModel>
    {
        /// <summary>
        /// A function, which enumerates the set of tracked <see cref="RunModel"/>s on demand.
        /// </summary>
        private readonly Func<IEnumerable<RunModel>> _elementEnumerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="RunsElementsWrapper"/> class.
        /// </summary>
        /// <param name="aggregator">The aggregator.</param>
        /// <param name="elementEnumerator">The element enumerator.</param>
        public RunsElementsWrapper(AnalysisElementsAggregator aggregator, Func<IEnumerable<RunModel>> elementEnumerator)
        {
            this._elementEnumerator = elementEnumerator;
            // This re-raises the aggregator's RunsChanged event. It also fires for runs that
            // belong to added or removed merge sets.
            aggregator.RunsChanged += (o, args) => OnCollectionChanged(args);
        }

        /// <summary>
        /// Notifies listeners to changes to the set of tracked <see cref="RunModel"/>s.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Invokes the <see cref="CollectionChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var handler = this.CollectionChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Enumerates the set of <see cref="RunModel"/>s, which are currently contained in the tracked <see cref="AnalysisModel"/>.
        /// </summary>
        /// <returns>An enumerator for the tracked runs.</returns>
        public IEnumerator<RunModel> GetEnumerator()
        {
            // The runs of all merge sets are flattened fresh on each call.
            return this._elementEnumerator().GetEnumerator();
        }

        /// <summary>
        /// Enumerates the set of <see cref="RunModel"/>s, which are currently contained in the tracked <see cref="AnalysisModel"/>.
        /// </summary>
        /// <returns>An enumerator for the tracked runs.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _elementEnumerator().GetEnumerator();
        }
    }

    /// <summary>
    /// This class is a read-only wrapper for the <see cref="MSTModel"/>s of the tracked <see cref="AnalysisModel"/>
    /// as provided by an <see cref="AnalysisElementsAggregator"/>.
    /// </summary>
    public class MSTModelsElementsWrapper : IObservableElementsEnumerable<MSTModel>
    {
        /// <summary>
        /// A function, which enumerates the set of tracked <see cref="MSTModel"/>s on demand.
        /// </summary>
        private readonly Func<IEnumerable<MSTModel>> _elementEnumerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="MSTModelsElementsWrapper"/> class.
        /// </summary>
        /// <param name="aggregator">The aggregator.</param>
        /// <param name="elementEnumerator">The element enumerator.</param>
        public MSTModelsElementsWrapper(AnalysisElementsAggregator aggregator, Func<IEnumerable<MSTModel>> elementEnumerator)
        {
            this._elementEnumerator = elementEnumerator;
            // This re-raises the aggregator's MSTModelsChanged event, which may arrive as one
            // event per run inside a larger change.
            aggregator.MSTModelsChanged += (o, args) => OnCollectionChanged(args);
        }

        /// <summary>
        /// Notifies listeners to changes to the set of tracked <see cref="MSTModel"/>s.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Invokes the <see cref="CollectionChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var handler = this.CollectionChanged;
            handler?.Invoke(this, e);
        }
        /// <summary>
        /// Enumerates the set of <see cref="MSTModel"/>s, which are currently contained in the tracked <see cref="AnalysisModel"/>.
        /// </summary>
        /// <returns>An enumerator for the tracked MST models.</returns>
        public IEnumerator<MSTModel> GetEnumerator()
        {
            // MST models of all runs are flattened fresh on each call.
            return this._elementEnumerator().GetEnumerator();
        }

        /// <summary>
        /// Enumerates the set of <see cref="MSTModel"/>s, which are currently contained in the tracked <see cref="AnalysisModel"/>.
        /// </summary>
        /// <returns>An enumerator for the tracked MST models.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _elementEnumerator().GetEnumerator();
        }
    }

}
