/*
 * Keeps reverse lookup tables from each MST to its run, each run to its merge set and each merge
 * set to its analysis within a project, so parent queries become dictionary lookups. The
 * constructor creates a change helper over the project's analyses and walks the analyses already
 * present. Each added analysis gets a helper over its merge sets, and each added merge set gets
 * one over its runs. Adding a level registers every item below it, and removal walks the same
 * chain downward, unregistering entries and disposing helpers. Lookups fall back to a linear
 * search of the project tree when an object is not in a table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanveRo;
using LanveRo.Model;
using BrinoZo;

namespace AffinityAnalysis.Framework
{
	public class AnalysisHierarchy : IDisposable
	{
		private readonly ProjectModel _project;
		private readonly NotifyCollectionChangedHelper<AnalysisModel> _analysisCollectionChangedHelper;

		/// <summary>
		/// The Register methods fill these tables and the Unregister methods empty them; the Get
		/// methods read them before falling back to a search.
		/// </summary>
		private readonly Dictionary<MSTModel, RunModel> _mstToRunDictionary = new Dictionary<MSTModel, RunModel>();
		private readonly Dictionary<RunModel, MergeSetModel> _runToMergeSetDictionary = new Dictionary<RunModel, MergeSetModel>();
		private readonly Dictionary<MergeSetModel, AnalysisModel> _mergeSetToAnalysisDictionary = new Dictionary<MergeSetModel, AnalysisModel>();

		/// <summary>
		/// Helpers are keyed by their owner so removal of that owner can find and dispose the
		/// matching helper.
		/// </summary>
		private readonly Dictionary<AnalysisModel, NotifyCollectionChangedHelperWithOwner<AnalysisModel, MergeSetModel>> _mergeSetCollectionChangedHelpers = new Dictionary<AnalysisModel, NotifyCollectionChangedHelperWithOwner<AnalysisModel, MergeSetModel>>();
		private readonly Dictionary<MergeSetModel, NotifyCollectionChangedHelperWithOwner<MergeSetModel, RunModel>> _runCollectionChangedHelpers = new Dictionary<MergeSetModel, NotifyCollectionChangedHelperWithOwner<MergeSetModel, RunModel>>();

		public AnalysisHierarchy(ProjectModel project) {
			_project = project;
			_analysisCollectionChangedHelper = NotifyCollectionChangedHelper<AnalysisModel>.Create(project.Analyses, OnNewAnalysis, OnRemovedAnalysis);
			// Registers analyses already in the project at construction, so lookups work for them
			// too.
			project.Analyses.ForEach(OnNewAnalysis);
		}

		public AnalysisModel GetParentAnalysis(MSTModel mst) {
			if (mst == null)
				return null;

			// Each overload returns null for null input, so a missing run or merge set anywhere in
			// the chain yields null rather than an exception.
			return GetParentAnalysis(GetParentMergeSet(GetParentRun(mst)));
		}

		public AnalysisModel GetParentAnalysis(RunModel run) {
			if (run == null)
				return null;

			return GetParentAnalysis(GetParentMergeSet(run));
		}

		public AnalysisModel GetParentAnalysis(MergeSetModel mergeSet) {
			if (mergeSet == null)
				return null;

			AnalysisModel parentAnalysis;
			if (_mergeSetToAnalysisDictionary.TryGetValue(mergeSet, out parentAnalysis))
			{
				return parentAnalysis;
			}

			// Fallback scan of all analyses; the result is not written back to the table, and null
			// is returned if no analysis contains the merge set.
			return _project.Analyses.FirstOrDefault(analysis => analysis.MergeSets.Contains(mergeSet));
		}

		public MergeSetModel GetParentMergeSet(MSTModel mst) {
			if (mst == null)
				return null;

			return GetParentMergeSet(GetParentRun(mst));
		}

		public MergeSetModel GetParentMergeSet(RunModel run) {
			if (run == null)
				return null;

			MergeSetModel parentMergeSet;
			if(_runToMergeSetDictionary.TryGetValue(run, out parentMergeSet))
			{
				return parentMergeSet;
			}

			return _project.Analyses.SelectMany(analysis => analysis.MergeSets).FirstOrDefault(mergeSet => mergeSet.Runs.Contains(run));
		}

		public RunModel GetParentRun(MSTModel mst) {
			if (mst == null)
				return null;

			RunModel parentRun;
			if (_mstToRunDictionary.TryGetValue(mst, out parentRun))
			{
				return parentRun;
			}

			// Fallback scans every run of every merge set of every analysis.
			return _project.Analyses.SelectMany(analysis => analysis.MergeSets).SelectMany(mergeSet => mergeSet.Runs).FirstOrDefault(run => run.MSTModels.Contains(mst));
		}

		private void RegisterMergeSet(AnalysisModel parentAnalysisModel, MergeSetModel mergeSetModel) {
			// Indexer assignment overwrites rather than throws, so a merge set added again maps to
			// its latest parent.
			_mergeSetToAnalysisDictionary[mergeSetModel] = parentAnalysisModel;
		}

		private void UnregisterMergeSet(MergeSetModel mergeSetModel) {
			_mergeSetToAnalysisDictionary.Remove(mergeSetModel);
		}

		private void RegisterRun(MergeSetModel parentMergeSetModel, RunModel runModel) {
			_runToMergeSetDictionary[runModel] = parentMergeSetModel;
		}

		private void UnregisterRun(RunModel runModel) {
			_runToMergeSetDictionary.Remove(runModel);
		}

		private void RegisterMST(RunModel parentRunModel, MSTModel mstModel) {
			_mstToRunDictionary[mstModel] = parentRunModel;
		}

		private void UnregisterMST(MSTModel mstModel)
		{
			_mstToRunDictionary.Remove(mstModel);
		}

		private void OnNewAnalysis(AnalysisModel newAnalysis) {
			// Assignment replaces any earlier helper stored for the same analysis.
			_mergeSetCollectionChangedHelpers[newAnalysis] = new NotifyCollectionChangedHelperWithOwner<AnalysisModel, MergeSetModel>(newAnalysis, newAnalysis.MergeSets, OnNewMergeSets, OnRemovedMergeSets);
			newAnalysis.MergeSets.ForEach(mergeSet => OnNewMergeSets(newAnalysis, mergeSet));
		}

		private void OnRemovedAnalysis(AnalysisModel removedAnalysis) {
			// Children are unregistered first, then the helper watching this analysis's merge sets
			// is disposed.
			removedAnalysis.MergeSets.ForEach(mergeSet => OnRemovedMergeSets(removedAnalysis, mergeSet));

			NotifyCollectionChangedHelperWithOwner<AnalysisModel, MergeSetModel> collectionChangedHelper;
			if (_mergeSetCollectionChangedHelpers.TryGetValue(removedAnalysis, out collectionChangedHelper))
			{
				collectionChangedHelper.Dispose();
			}
		}

		private void OnNewMergeSets(AnalysisModel parentAnalysis, MergeSetModel newMergeSet) {
			RegisterMergeSet(parentAnalysis, newMergeSet);
			// Same pattern one level down: watch the merge set's runs, then register the runs it
			// already holds.
			_runCollectionChangedHelpers[newMergeSet] = new NotifyCollectionChangedHelperWithOwner<MergeSetModel, RunModel>(newMergeSet, newMergeSet.Runs, OnNewRuns, OnRemovedRuns);
			newMergeSet.Runs.ForEach(run => OnNewRuns(newMergeSet, run));
		}

		private void OnRemovedMergeSets(AnalysisModel parentAnalysis, MergeSetModel removedMergeSet) {
			UnregisterMergeSet(removedMergeSet);
			removedMergeSet.Runs.ForEach(run => OnRemovedRuns(removedMergeSet, run));

			NotifyCollectionChangedHelperWithOwner<MergeSetModel, RunModel> collectionChangedHelper;
			if (_runCollectionChangedHelpers.TryGetValue(removedMergeSet, out collectionChangedHelper))
			{
				collectionChangedHelper.Dispose();
			}
		}
		private void OnNewRuns(MergeSetModel parentMergeSet, RunModel newRun) {
			RegisterRun(parentMergeSet, newRun);
			// MSTs are registered from the run's contents at this point; no helper is created over
			// a run's MST collection, so MSTs added later are found through the fallback search in
			// GetParentRun.
			newRun.MSTModels.ForEach(mst => OnNewMSTModels(newRun, mst));
		}

		private void OnRemovedRuns(MergeSetModel parentMergeSet, RunModel removedRun) {
			UnregisterRun(removedRun);
			removedRun.MSTModels.ForEach(OnRemovedMSTModels);
		}

		private void OnNewMSTModels(RunModel parentRun, MSTModel newMSTModel) {
			RegisterMST(parentRun, newMSTModel);
		}

		private void OnRemovedMSTModels(MSTModel removedMSTModel) {
			UnregisterMST(removedMSTModel);
		}

		/// <summary>
		/// Stops watching project analyses first, then disposes all per-owner helpers; the lookup
		/// tables are left as they are.
		/// </summary>
		public void Dispose() {
			_analysisCollectionChangedHelper.Dispose();
			_mergeSetCollectionChangedHelpers.Values.ForEach(helper => helper.Dispose());
			_mergeSetCollectionChangedHelpers.Clear();
			_runCollectionChangedHelpers.Values.ForEach(helper => helper.Dispose());
			_runCollectionChangedHelpers.Clear();
		}
	}
}
