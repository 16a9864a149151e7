/*
 * Base for raw-inspection tabs whose charts follow the MST models of the current analysis.
 * Subclasses add and remove series through the OnNewMSTModels and OnRemovedMSTModels hooks, which
 * the base calls when an analysis is attached, when its MST collection changes, and when the
 * analysis is switched. A second path covers out-of-context selection: when a RunModel is selected
 * outside the current analysis, the previous extra series are dropped and the subclass refills
 * them from that run. Chart clicks are mapped back to the MST behind the hit series and pushed
 * into the application selection.
 */
using AffinityAnalysis.Model;
using AffinityAnalysis.ViewModel.Charts;
using LanveRo.Model;
using BrinoZo;
using LanbeLix.SciChart;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AffinityAnalysis.ViewModel.RawInspection
{
	public abstract class BaseMstCentricRawDataInspectionTabViewModel : ObservableObject, IRawDataInspectionTabViewModel
	{
		public string Name { get; private set; }

		private bool _visible;
		public bool Visible
		{
			get { return _visible; }
			set
			{
				// Raises the change notification only on a real change, so setting the same value
				// again does nothing.
				if (_visible != value)
				{
					_visible = value;
					RaisePropertyChanged(() => Visible);
				}
			}
		}
		private AnalysisElementsAggregator _analysisElementsAggregator;
		private NotifyCollectionChangedHelper<MSTModel> _mstCollectionChangedHelper;

		protected LanveRo.Model.RunModel _outOfContextRunModel;   //from datastorage like selection history
		private readonly LoadingFlagCounter _loadingCounter;

		protected abstract void OnNewMSTModels(IEnumerable<MSTModel> newMSTModels);
		protected abstract void OnRemovedMSTModels(IEnumerable<MSTModel> removedMSTModels);
		protected abstract RangeObservableCollection<INTRenderableSeriesViewModel> GetChartSeriesViewModels();
		protected abstract void FillOutOfContextMSTChartsFromRun(RunModel newRunModel);

		/// <summary>
		/// Series added for the out-of-context run, kept apart so they can be taken out of the
		/// chart collection before the next fill.
		/// </summary>
		protected readonly List<INTRenderableSeriesViewModel> _outOfContextSelectionCharts = new List<INTRenderableSeriesViewModel>();

		protected BaseMstCentricRawDataInspectionTabViewModel(string name, ApplicationContext context)
		{
			Name = name;
			Context = context;

			_loadingCounter = new LoadingFlagCounter();
			_loadingCounter.IsLoadingChanged += (sender, args) => RaisePropertyChanged(() => IsLoading);
			
			// Changing detaches the outgoing analysis while it is still current, and Changed
			// attaches the incoming one.
			Context.CurrentAnalysisChanging += (sender, args) => RegisterAnalysis(false);
			Context.CurrentAnalysisChanged += (sender, args) => RegisterAnalysis(true);

			Context.SelectedItemChanged += ApplicationSelectionChanged;
			Context.IsSelectionInContextChanged += ContextOnIsSelectionInContextChanged;

			// Attaches an analysis that is already current at construction; this runs the abstract
			// OnNewMSTModels before the derived constructor body, so overrides must not rely on
			// state set in that body.
			RegisterAnalysis(true);
		}

		#region Context and loading state
		public ApplicationContext Context { get; private set; }

		public bool IsLoading
		{
			get { return _loadingCounter.IsLoading; }
		}

		protected IDisposable StartLoading()
		{
			return _loadingCounter.StartLoading();
		}

		#endregion

		#region Hit test
		public void HitTest(Point hitTestPoint, IEnumerable<IRenderableSeries> renderableSeries)
		{
			// Chart clicks change the selection only while it is in context.
			if (!Context.IsSelectionInContext)
				return;

			// Only series whose DataContext is an MST-backed analysis view model take part in the
			// hit test.
			var analysisSeries = renderableSeries.OfType<BaseRenderableSeries>().Where(baseRenderableSeries => baseRenderableSeries.DataContext is IAnalysisRenderableSeriesViewModel<MSTModel>);
			Tuple<SciChart.Charting.Visuals.RenderableSeries.HitTestInfo, IRenderableSeries> hitTestResult = SciChartHelper.HitTestWithRange(hitTestPoint, analysisSeries.ToList());
			SciChart.Charting.Visuals.RenderableSeries.HitTestInfo hitTestInfo = hitTestResult.Item1;
			BaseRenderableSeries renderableSeriesTarget = hitTestResult.Item2 as BaseRenderableSeries;
			if (!hitTestInfo.IsHit || renderableSeriesTarget == null)
			{
				// A miss clears an MST selection by falling back to the current run; any other
				// selection is left alone.
				if (Context.SelectedMST != null)
					Context.SelectedItem = Context.CurrentRun;
				return;
			}

			IAnalysisRenderableSeriesViewModel<MSTModel> renderableViewModel = (IAnalysisRenderableSeriesViewModel<MSTModel>)renderableSeriesTarget.DataContext;

			Context.SelectedItem = renderableViewModel.Model;
		}
		#endregion

		#region Analysis connection
		private void RegisterAnalysis(bool register)
		{
			if (Context.CurrentAnalysis == null)
				return;

			if (register)
			{
				_analysisElementsAggregator = new AnalysisElementsAggregator(Context.CurrentAnalysis);
				// The helper forwards later adds and removes on MSTModels to the abstract hooks,
				// and the explicit call after it delivers the MSTs already present.
				_mstCollectionChangedHelper = NotifyCollectionChangedHelper<MSTModel>.Create(_analysisElementsAggregator.MSTModels, OnNewMSTModels, OnRemovedMSTModels);
				OnNewMSTModels(_analysisElementsAggregator.MSTModels);
			}
			else
			{
				// Removal is reported while the aggregator is still alive, so subclasses can read
				// its MSTModels and drop their series before it is disposed.
				OnRemovedMSTModels(_analysisElementsAggregator.MSTModels);
				_mstCollectionChangedHelper.Dispose();
				_analysisElementsAggregator.Dispose();
			}
		}
		#endregion

		#region In context / Out of context analysis
		private void ApplicationSelectionChanged(object sender, EventArgs eventArgs)
		{
			if (!Context.IsSelectionInContext)
				UpdateOutOfContextSelectedItem();
		}

		private void ContextOnIsSelectionInContextChanged(object sender, EventArgs eventArgs)
		{
			UpdateOutOfContextSelectedItem();
		}

		private void UpdateOutOfContextSelectedItem()
		{
			// The old out-of-context series and run are cleared first, so each early return below
			// leaves no stale charts.
			GetChartSeriesViewModels().Remove(_outOfContextSelectionCharts);
			_outOfContextSelectionCharts.Clear();

			_outOfContextRunModel = null;

			if (Context.IsSelectionInContext || Context.SelectedItem == null)
				return;

			// Only a RunModel selection yields out-of-context charts; any other selected type
			// leaves them empty.
			_outOfContextRunModel = Context.SelectedItem as RunModel;

			if (_outOfContextRunModel == null)
				return;

			FillOutOfContextMSTChartsFromRun(_outOfContextRunModel);
		}
		#endregion
	}
}
