/*
 * Holds a chart series for one MST model and a helper that keeps a collection of chart series
 * ordered by outlier state. The series view model relays the model's includance-state change
 * through a weak event. When built with two source series and a bool property, it copies whichever
 * source the property selects into a series it owns, and copies again on each property change. The
 * sorter subscribes to each outlier-aware series as it enters the monitored collection and
 * unsubscribes on removal. On each state change it moves outliers to the front and included series
 * toward the regular ones.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using PririVik.Renletia.DataModel;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.Charts
{
    public class MSTRenderableSeriesViewModel : AnalysisRenderableSeriesViewModel<MSTModel>, IRenderableSeriesWithOutlierViewModel
    {
        /// <summary>
        /// Both sources stay null with the first constructor, which never calls UpdateDataSeries.
        /// </summary>
        private readonly IDataSeries _nonNormalizedDataSeries;
        private readonly IDataSeries _normalizedDataSeries;
        private readonly IReadOnlyPropertyWrapper<bool> _useNormalizedProperty;

        public MSTRenderableSeriesViewModel(IDataSeries dataSeries, MSTModel model, RenderableSeriesType seriesType)
            : base(dataSeries, model, seriesType)
        {
            // A weak subscription, so the model does not keep this view model alive; the event
            // name must match the model's event name exactly.
            WeakEventManager<MSTModel, EventArgs>.AddHandler(model, "ItemIncludanceInAnalysisStateChanged",
                (sender, args) => OnIncludanceStateChanged());
        }

        /// <summary>
        /// The base receives a fresh empty series that this instance owns and fills from the chosen
        /// source, so the displayed series object never changes and DataSeriesChanged does not fire
        /// when the source is switched.
        /// </summary>
        public MSTRenderableSeriesViewModel(XyDataSeries<double, double> nonNormalizedDataSeries,
            XyDataSeries<double, double> normalizedDataSeries,
            IReadOnlyPropertyWrapper<bool> useNormalizedProperty, 
            MSTModel model, RenderableSeriesType seriesType)
            : base(new XyDataSeries<double, double>(0), model, seriesType)
        {
            _nonNormalizedDataSeries = nonNormalizedDataSeries;
            _normalizedDataSeries = normalizedDataSeries;
            _useNormalizedProperty = useNormalizedProperty;
            WeakEventManager<MSTModel, EventArgs>.AddHandler(model, "ItemIncludanceInAnalysisStateChanged",
                (sender, args) => OnIncludanceStateChanged());
            WeakEventManager<IValueChangedTrigger, EventArgs>.AddHandler(_useNormalizedProperty, "ValueChanged",
                OnUseNormalizedPropertyOnValueChanged);
            // Fills the owned series once so it shows data before the first property change.
            UpdateDataSeries();
        }

        public ItemIncludanceInAnalysisState IncludanceState
        {
            get { return Model.ItemIncludanceInAnalysisState; }
        }

        // ReSharper disable once InconsistentNaming
        public event EventHandler IncludanceStateChanged;

        protected virtual void OnIncludanceStateChanged()
        {
            var handler = IncludanceStateChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public bool UseNormalizedCurves
        {
            // True when no property wrapper was given, as with the first constructor.
            get { return _useNormalizedProperty == null || _useNormalizedProperty.Value; }
        }

        public event EventHandler UseNormalizedCurvesChanged;

        protected virtual void OnUseNormalizedCurvesChanged()
        {
            var handler = UseNormalizedCurvesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The data is copied again before UseNormalizedCurvesChanged fires, so handlers already
        /// see the new points.
        /// </summary>
        private void OnUseNormalizedPropertyOnValueChanged(object sender, EventArgs args)
        {
            UpdateDataSeries();
            OnUseNormalizedCurvesChanged();
        }

        private void UpdateDataSeries()
        {
            IDataSeries sourceDataSeries = UseNormalizedCurves ? _normalizedDataSeries : _nonNormalizedDataSeries;
            // The cast holds for the second constructor, whose base series is an
            // XyDataSeries<double, double>.
            var destinationDataSeries = ((XyDataSeries<double, double>)DataSeries);
            // Clearing first replaces the old points instead of adding to them; switching from a
            // 12-point source to a 10-point source leaves 10 points.
            destinationDataSeries.Clear();
            destinationDataSeries.Append(
                sourceDataSeries.XValues.Cast<double>().ToArray(),
                sourceDataSeries.YValues.Cast<double>().ToArray());
        }
    }

    public class ChartSeriesWithOutliersSorter
    {
        /// <summary>
        /// The caller's own collection, which this sorter reorders in place.
        /// </summary>
        private readonly ObservableCollection<INTRenderableSeriesViewModel> _chartsToMonitor;

        public ChartSeriesWithOutliersSorter(
            ObservableCollection<INTRenderableSeriesViewModel> chartsToMonitor)
        {
            _chartsToMonitor = chartsToMonitor;
            NotifyCollectionChangedHelper<INTRenderableSeriesViewModel>.CreateAndAdd(
                chartsToMonitor, OnNewChartSeriesViewModel, OnRemovedChartSeriesViewModel);
        }

        /// <summary>
        /// Outliers go to index 0; included series go to the index held by the first other
        /// outlier-aware series that is not an outlier, or to the last index if there is none. For
        /// [outlier A, regular B, regular C, included D], D moves from 3 to 1, giving [A, D, B, C].
        /// Any other state leaves the order unchanged.
        /// </summary>
        private void UpdateIndexDependingOfIncludanceState(IRenderableSeriesWithOutlierViewModel chartSeriesWithOutlierViewModel)
        {
            if (chartSeriesWithOutlierViewModel.IncludanceState == ItemIncludanceInAnalysisState.Outlier)
            {
                // We have to move it at the beginning
                int currentIndex = _chartsToMonitor.IndexOf(chartSeriesWithOutlierViewModel);
                // An index of -1 (not in the collection) or 0 (already first) needs no move.
                if (currentIndex > 0)
                    _chartsToMonitor.Move(currentIndex, 0);
            }
            else if (chartSeriesWithOutlierViewModel.IncludanceState == ItemIncludanceInAnalysisState.Included)
            {
                // We have to move it at the end of the list of outliers
                int oldIndex = _chartsToMonitor.IndexOf(chartSeriesWithOutlierViewModel);
                if (oldIndex >= 0)
                {
                    int newIndex;
                    // Series that do not report an includance state are skipped when looking for
                    // the target position.
                    IRenderableSeriesWithOutlierViewModel nextRegularCurve = _chartsToMonitor.OfType<IRenderableSeriesWithOutlierViewModel>().
                        Where(chartSeriesVM => chartSeriesVM != chartSeriesWithOutlierViewModel).
                        Where(chartSeriesVM => chartSeriesVM.IncludanceState != ItemIncludanceInAnalysisState.Outlier).
                        FirstOrDefault();
                    // If there is no other regular series, the series is moved to the end.
                    if (nextRegularCurve == null)
                        newIndex = _chartsToMonitor.Count - 1;
                    else
                        newIndex = _chartsToMonitor.IndexOf(nextRegularCurve);

                    _chartsToMonitor.Move(oldIndex, newIndex);
                }
            }
        }

        private void OnIncludanceStateChanged(IRenderableSeriesWithOutlierViewModel chartSeriesWithOutlierViewModel)
        {
            UpdateIndexDependingOfIncludanceState(chartSeriesWithOutlierViewModel);
        }


        private void OnNewChartSeriesViewModel(INTRenderableSeriesViewModel newChartSeriesViewModel)
        {
            var chartSeriesWithOutlierViewModel = newChartSeriesViewModel as IRenderableSeriesWithOutlierViewModel;
            if (chartSeriesWithOutlierViewModel != null)
            {
                // Subscribed whatever the current state, so later state changes also reorder the
                // series.
                chartSeriesWithOutlierViewModel.IncludanceStateChanged += ChartSeriesWithOutlierViewModelOnIncludanceStateChanged;
                // A series added as included stays where it was added; only outliers are
                // repositioned on arrival.
                if (chartSeriesWithOutlierViewModel.IncludanceState == ItemIncludanceInAnalysisState.Outlier)
                {
                    // We do it async to avoid position conflict
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => UpdateIndexDependingOfIncludanceState(chartSeriesWithOutlierViewModel)));
                }
            }
        }

        private void ChartSeriesWithOutlierViewModelOnIncludanceStateChanged(object sender, EventArgs eventArgs)
        {
            // The cast holds because this handler is only attached to outlier-aware series.
            OnIncludanceStateChanged((IRenderableSeriesWithOutlierViewModel)sender);
        }

        private void OnRemovedChartSeriesViewModel(INTRenderableSeriesViewModel removedChartSeriesViewModel)
        {
            var chartSeriesWithOutlierViewModel = removedChartSeriesViewModel as IRenderableSeriesWithOutlierViewModel;
            // Without this, the removed series' event would keep a reference to this sorter.
            if (chartSeriesWithOutlierViewModel != null)
                chartSeriesWithOutlierViewModel.IncludanceStateChanged -= ChartSeriesWithOutlierViewModelOnIncludanceStateChanged;
        }
    }

}
