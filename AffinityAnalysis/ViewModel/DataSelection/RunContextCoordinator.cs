namespace AffinityAnalysis.ViewModel.DataSelection
{
	using AffinityAnalysis.Framework;
	using LanveRo.Model;
	using LanveRo.Model.PipelineModel;
	using BrinoZo;
	using BrinoZo.PropertyWrapper;
	using BrinoZo.UndoRedo;
	using System;
	using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using ApplicationFramework.Models;
    using PririVik.Renletia.DataModel.Types;

    /// <summary>
	/// The class <see cref="RunContextCoordinator"/> is convenience access point for common actions on
	/// the <see cref="LanveRo.Model.RunModel"/> and the thumbnails related
	/// share model states like <see cref="CurrentAnalysis"/>, <see cref="CurrentMergeSet"/>.
	/// </summary>
	public class RunContextCoordinator
	{
        #region Fields and Events

        /// <summary>
        /// The <see cref="ProjectManager{TProject}"/> gives us access to
        /// the current <see cref="ProjectModel"/> via the <see cref="ProjectManager{TProject}.CurrentProject"/>.
        /// </summary>
        private readonly ProjectManager<ProjectModel> _projectManager;

        /// <summary>
        /// The <see cref="NotifyCollectionChangedHelper{T}"/> is used for registering for <see cref="MergeSetModel"/>
        /// changes within the <see cref="CurrentAnalysis"/> if this changes.
        /// </summary>
        private NotifyCollectionChangedHelper<MergeSetModel> _mergeSetsHelper;

        /// <summary>
        /// Registers for <see cref="RunModel"/> collection changes within the <see cref="MergeSetModel"/> in <see cref="CurrentAnalysis"/>.
        /// </summary>
        private readonly Dictionary<MergeSetModel, NotifyCollectionChangedHelper<RunModel>> _runsHelperDictionary = new Dictionary<MergeSetModel, NotifyCollectionChangedHelper<RunModel>>();

        /// <summary>
        /// The context which is passed to the constructor.
        /// </summary>
        public ApplicationContext Context { get; private set; }

        /// <summary>
        /// The postponer for zoom all task needed in the ZoomExtents view model
        /// </summary>
        public ITaskPosponerUser ZoomExtentPostponerContext;

        /// <summary>
        /// Subscribes to the context's analysis-switch events before the first registration, so
        /// every later change of the current analysis is also tracked.
        /// </summary>
        public RunContextCoordinator(
			ProjectManager<ProjectModel> projectManager,
			ApplicationContext context,
            ITaskPosponerUser zoomExtentPostponerContext)
		{
            Context = context;
            _projectManager = projectManager;            
// ReSharper disable once RedundantThisQualifier
			this.Context.CurrentAnalysisChanging +=
                (sender, args) => RegisterAnalysis(false);

// ReSharper disable once RedundantThisQualifier
			this.Context.CurrentAnalysisChanged +=
                                                (sender, args) => RegisterAnalysis(true);

            // The hot/cold region defaults to Both, and this assignment raises
            // DataSelectionHotColdRegionTypeChanged only if the backing field held a different
            // value.
            ZoomExtentPostponerContext = zoomExtentPostponerContext;
            DataSelectionHotColdRegionType = HotColdRegionState.ThermophoresisAndTJump;
			// Registers the analysis that is already current, because CurrentAnalysisChanged fires
			// only on later switches, so runs present at construction would otherwise never be
			// reported.
			RegisterAnalysis(true);
		}

        /// <summary>
        /// Notifies about a run added to the current analysis
        /// </summary>
        public event MergeSetsRunChangedEventHandler RunAddedToAnalysis;

        /// <summary>
        /// Notifies about a run removed from the current analysis
        /// </summary>
        public event MergeSetsRunChangedEventHandler RunRemovedFromAnalysis;

        #endregion

        /// <summary>
        /// Returns the current list of <see cref="AnalysisModel"/>
        /// </summary>
        public ObservableCollection<AnalysisModel> Analyses
		{
			// Throws if the project manager has no current project, since CurrentProject is
			// dereferenced with no null check.
			get { return _projectManager.CurrentProject.Analyses; }
		}

        /// <summary>
        /// Returns the <see cref="AnalysisModel"/> that is currently loaded.
        /// </summary>
        public AnalysisModel CurrentAnalysis
		{
			get { return Context.CurrentAnalysis; }
		}

		/// <summary>
		/// Notifies about a change of the <see cref="CurrentMergeSet"/>.
		/// </summary>
		public event EventHandler CurrentMergeSetChanged
		{
			add { Context.CurrentMergeSetChanged += value; }
			remove { Context.CurrentMergeSetChanged -= value; }
		}

		/// <summary>
		/// Gets the current <see cref="MergeSetModel"/>
		/// </summary>
		public MergeSetModel CurrentMergeSet
		{
			get { return Context.CurrentMergeSet; }
		}

        /// <summary>
        /// Notifies about a change of the <see cref="ThumbnailDisplayType"/>.
        /// </summary>
        public event EventHandler ThumbnailDisplayTypeChanged;

        /// <summary>
        /// The configuration state of the thumbnail display type.
        /// </summary>
        private ThumbnailDisplayType _ThumbnailDisplayType;

        /// <summary>
        /// Configuration option that affects how the thumbnails display their title.
        /// </summary>
        public ThumbnailDisplayType ThumbnailDisplayType
        {
            get { return _ThumbnailDisplayType; }
            set
            {
                if (_ThumbnailDisplayType != value)
                {
                    _ThumbnailDisplayType = value;
                    OnThumbnailDisplayTypeChanged();
                }
            }
        }

        /// <summary>
        /// Called when <see cref="ThumbnailDisplayType"/> changes.
        /// </summary>
        protected virtual void OnThumbnailDisplayTypeChanged()
        {
            var handler = ThumbnailDisplayTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Notifies about a change of the <see cref="DataSelectionHotColdRegionType"/>.
        /// </summary>
        public event EventHandler DataSelectionHotColdRegionTypeChanged;


        /// <summary>
        /// The configuration state which explains which region is used for the data selection. Cold or hot region, or both are choosable.
        /// </summary>
        private HotColdRegionState _DataSelectionHotColdRegionType;

        /// <summary>
        /// The configuration state which explains which region is used for the data selection. Cold or hot region, or both are choosable.
        /// </summary>
        public HotColdRegionState DataSelectionHotColdRegionType
        {
            get { return _DataSelectionHotColdRegionType; }
            set
            {
                if (_DataSelectionHotColdRegionType != value)
                {
                    _DataSelectionHotColdRegionType = value;
                    OnDataSelectionHotColdRegionTypeChanged();
                }
            }
        }

        /// <summary>
        /// Called when <see cref="DataSelectionHotColdRegionType"/> changes.
        /// </summary>
        protected virtual void OnDataSelectionHotColdRegionTypeChanged()
        {
            var handler = DataSelectionHotColdRegionTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Notifies about a change of <see cref="_dataSelectionIniFluoEvaluationStrategy"/>.
        /// </summary>
        public event EventHandler DataSelectionIniFluoEvaluationStrategyChanged;


        /// <summary>
        /// The configuration state that explains which way <see cref="IniFluoEvaluationStrategyType"/> should be calculated.
        /// </summary>
        private IniFluoEvaluationStrategyType _dataSelectionIniFluoEvaluationStrategy;

        /// <summary>
        /// The configuration state that explains which way <see cref="IniFluoEvaluationStrategyType"/> should be calculated.
        /// </summary>
        public IniFluoEvaluationStrategyType DataSelectionIniFluoEvaluationStrategy
        {
            get { return _dataSelectionIniFluoEvaluationStrategy; }
            set
            {
                // Compares by reference rather than by value, so only a different strategy object
                // raises DataSelectionIniFluoEvaluationStrategyChanged.
                if (!ReferenceEquals(_dataSelectionIniFluoEvaluationStrategy, value))
                {
                    _dataSelectionIniFluoEvaluationStrategy = value;
                    OnDataSelectionIniFluoEvaluationStrategyChanged();
                }
            }
        }

        /// <summary>
        /// Called when <see cref="DataSelectionIniFluoEvaluationStrategy"/> changes.
        /// </summary>
        protected virtual void OnDataSelectionIniFluoEvaluationStrategyChanged()
        {
            var handler = DataSelectionIniFluoEvaluationStrategyChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
		/// Returns a <see cref="MergeSetModel"/> that contains the run, which is associated to the current <see cref="AnalysisModel"/>
		/// via the <see cref="AnalysisModel.MergeSets"/>
		/// If no <see cref="MergeSetModel"/> contains the run, <value>NULL</value> is returned.
		/// </summary>
		/// <param name="runModel">The <see cref="RunModel"/> to find.</param>
		/// <returns>The found <see cref="MergeSetModel"/></returns>
		public MergeSetModel FindMergeSetContainingRun(RunModel runModel)
		{
			// With no current analysis the run cannot belong to any merge set, so null is returned
			// before MergeSets is touched.
			if (CurrentAnalysis == null)
			{
				return null;
			}

			// Runs are matched by GetUniqueContentId, not by reference, so a different RunModel
			// instance with the same content still finds its merge set. The first merge set that
			// matches wins.
			return CurrentAnalysis.MergeSets.FirstOrDefault(
				mergeSet => mergeSet.Runs.Any(runInAnalysis => runInAnalysis.GetUniqueContentId() == runModel.GetUniqueContentId()));
		}

        /// <summary>
        /// Creates a new <see cref="AnalysisModel"/> and adds it to the given collection with a command.
        /// </summary>
        /// <returns>The new <see cref="AnalysisModel"/>.</returns>
        public static AnalysisModel InitializeAnalysisWithCommand(ObservableCollection<AnalysisModel> collectionToInsertNewAnalysis, AnalysisSetMode analysisSetMode)
		{
			var analysis = new AnalysisModel(analysisSetMode);      
		    // Goes through the undoable command so that adding the analysis can be undone and
		    // redone. The analysis is created before the call and returned whether or not it is
		    // undone later.
		    CollectionChangeUndoableCommand<AnalysisModel>.ExecuteAddToCollectionCommand(collectionToInsertNewAnalysis, analysis, true);            

            return analysis;
		}

		/// <summary>
		/// Finds a <see cref="MergeSetModel"/> in the specified <see cref="AnalysisModel"/>
		/// that is compatible with the <see cref="RunModel"/> that is to be appended.
		/// </summary>
		/// <param name="analysis">The <see cref="AnalysisModel"/> in which to search for the run.</param>
		/// <param name="run">The <see cref="RunModel"/> to find.</param>
		/// <returns>The found <see cref="MergeSetModel"/> or NULL.</returns>
		public MergeSetModel FindCompatibleMergeSet(AnalysisModel analysis, RunModel run)
		{
			// Returns the first merge set in collection order that accepts the run, or null when
			// none does. A null analysis throws.
			return analysis.MergeSets.FirstOrDefault(
				mergeSet => mergeSet.CanAppendRun(run));
		}

        /// <summary>
        /// The color is chosen from the colors already in use, so each new merge set gets a color
        /// that differs from the existing ones as far as GetNextColor allows.
        /// </summary>
        public static MergeSetModel CreateMergeSet(IReadOnlyPropertyWrapper<IResponseEvaluatorModel> responseEvaluatorModel, IEnumerable<Color> existingColors)
        {
			return new MergeSetModel(responseEvaluatorModel) { Color = Charts.RenderableSeriesHelper.GetNextColor(existingColors.ToList()) };
		}

        /// <summary>
        /// Uses <see cref="CreateMergeSet"/> to create and append it to the current analysis with a command.
        /// This means, the action can be undone and redone.
        /// </summary>
        /// <returns>The new <see cref="MergeSetModel"/> - appended to the <see cref="CurrentAnalysis"/>.</returns>
        public static MergeSetModel CreateMergeSetAndAppendWithCommand(AnalysisModel analysis)
        {
			// The evaluator is wrapped in a lambda, so the merge set reads
			// analysis.ResponseEvaluatorModel each time instead of keeping the value it had at
			// creation.
			var mergeSet = CreateMergeSet(
				ReadOnlyPropertyWrapper.Create(() => analysis.ResponseEvaluatorModel),
                analysis.MergeSets.Select(existingMergeSet => existingMergeSet.Color));
            // The merge set is added through the undoable command, and this raises the collection
            // change that OnNewMergeSet observes when the analysis is current.
            CollectionChangeUndoableCommand<MergeSetModel>.ExecuteAddToCollectionCommand(analysis.MergeSets, mergeSet, true);
            return mergeSet;
        }

        /// <summary>
        /// Registers or unregisters for the created and removed runs.
        /// </summary>
        /// <param name="register">Specifies whether the events for registering or unregistering will be called</param>
        private void RegisterAnalysis(bool register)
		{
		    // No analysis is loaded, so there is nothing to subscribe to or to unsubscribe from.
		    if (CurrentAnalysis == null)
		    {
		        return;
		    }

			if (register)
			{
				// The helper is created before the existing merge sets are replayed, so merge sets
				// added afterwards are caught by the helper while the existing ones are reported
				// by the ForEach below.
				_mergeSetsHelper = NotifyCollectionChangedHelper<MergeSetModel>.Create(
					CurrentAnalysis.MergeSets,
					OnNewMergeSet,
					OnRemovedMergeSet);

			    CurrentAnalysis.MergeSets.ForEach(OnNewMergeSet);
			}
			else
			{
                // Every merge set is unregistered before the analysis changes, which raises
                // RunRemovedFromAnalysis for each of its runs while the old analysis is still
                // current.
                CurrentAnalysis.MergeSets.ForEach(OnRemovedMergeSet);

			    // Assumes a matching register call created _mergeSetsHelper. If it is still null
			    // this line throws.
			    _mergeSetsHelper.Dispose();
			}
		}

        /// <summary>
        /// Registers for the run changes .
        /// </summary>
        /// <param name="mergeSet">The merge set for registration</param>
        private void OnNewMergeSet(MergeSetModel mergeSet)
        {
            // Uses the indexer rather than Add, so registering the same merge set twice replaces
            // its helper instead of throwing. The replaced helper is not disposed.
            _runsHelperDictionary[mergeSet] = NotifyCollectionChangedHelper<RunModel>.Create(
                    mergeSet.Runs,
                    OnNewRun,
                    OnRemovedRun);
            // Raises RunAddedToAnalysis for runs that were already in the merge set, since the
            // helper reports only changes made after it is created.
            mergeSet.Runs.ForEach(OnNewRun);
        }


        /// <summary>
        /// Unregisters from the runs for the given merge set.
        /// </summary>
        /// <param name="mergeSet">The merge set for the unregistration </param>
        private void OnRemovedMergeSet(MergeSetModel mergeSet)
        {
            // Throws KeyNotFoundException if the merge set was never registered.
            var runHelper = _runsHelperDictionary[mergeSet];
            _runsHelperDictionary.Remove(mergeSet);
            // Raises RunRemovedFromAnalysis for each run before the helper is disposed, so
            // listeners see every run leave along with its merge set.
            mergeSet.Runs.ForEach(OnRemovedRun);
            runHelper.Dispose();
        }

        /// <summary>
        /// Handler for a newly added run.
        /// </summary>
        /// <param name="addedRun">The added run.</param>
        private void OnNewRun(RunModel addedRun)
        {
            var handler = RunAddedToAnalysis;
            // The delegate is copied to a local first, so a subscriber removed on another thread
            // cannot null it between the check and the call.
            handler?.Invoke(this, new MergeSetRunsChangedEventArgs(addedRun));
        }

        /// <summary>
        /// Handler for a removed run.
        /// </summary>
        /// <param name="removedRun">The removed run.</param>
		private void OnRemovedRun(RunModel removedRun)
        {
            var handler = RunRemovedFromAnalysis;
            handler?.Invoke(this, new MergeSetRunsChangedEventArgs(removedRun));
        }

	}

    /// <summary>
    /// Delegate defined for events regarding changes in merge set runs.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="MergeSetRunsChangedEventArgs"/> instance containing the event data.</param>
    public delegate void MergeSetsRunChangedEventHandler(object sender, MergeSetRunsChangedEventArgs e);

    /// <summary>
    /// The <see cref="EventArgs"/> for changes in merge set runs.
    /// </summary>
    public class MergeSetRunsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed run.
        /// </summary>
        public RunModel Run { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MergeSetRunsChangedEventArgs"/> class.
        /// </summary>
        /// <param name="run">The run.</param>
        public MergeSetRunsChangedEventArgs(RunModel run)
        {
            Run = run;
        }
	}
}
