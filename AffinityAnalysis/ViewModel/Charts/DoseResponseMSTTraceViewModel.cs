/*
 * Drives one MST trace in a dose-response chart, deriving its visibility, selection state and
 * color from the shared ApplicationContext and the MST model. Both constructors subscribe to four
 * context events and to the model's inclusion-state event. The handlers only raise
 * IsVisibleChanged, ColorChanged or IsSelectedChanged, so bindings re-read the computed
 * properties. The parent run is resolved lazily through the context hierarchy, and its color
 * changes are forwarded once it has been fetched. Dispose removes these subscriptions; until then
 * the context and model hold references to this object through its handlers.
 */
using System;
using System.Windows.Media;
using AffinityAnalysis.Framework;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.Charts
{
    /// <summary>
    /// Class that creates the fit curve for one mergeset using the corresponding data series.
    /// </summary>
    public class DoseResponseMSTTraceViewModel : MSTRenderableSeriesViewModel, IDisposable
    {
        /// <summary>
        /// When this is true and the context reports the selection as out of context, IsVisible
        /// returns false before any other check, even for the selected MST.
        /// </summary>
        private readonly bool _putVisibleWhenSelectionIsOutOfContext;
        /// <summary>
        /// Filled on the first ParentRun read and null until then, which is why Dispose checks it
        /// before unsubscribing.
        /// </summary>
        private RunModel _parentRun;

        /// <summary>
        /// Single-series variant: the base receives one data series and an explicit series type.
        /// </summary>
        public DoseResponseMSTTraceViewModel(ApplicationContext context,
                                      MSTModel model,
                                      IDataSeries dataSeries,
                                      RenderableSeriesType seriesType,
                                      bool putVisibleWhenSelectionIsOutOfContext)
            : base(dataSeries, model, seriesType)
        {
            _putVisibleWhenSelectionIsOutOfContext = putVisibleWhenSelectionIsOutOfContext;
            Context = context;
            MSTModel = model;

            Context.SelectedItemChanged += ProjectSelectedItemChanged;
            Context.CurrentRunChanged += ProjectCurrentRunChanged;
            Context.CurrentMergeSetChanged += ProjectCurrentMergeSetChanged;
            Context.IsSelectionInContextChanged += ContextOnIsSelectionInContextChanged;
            MSTModel.ItemIncludanceInAnalysisStateChanged += MSTModelOnItemIncludanceInAnalysisStateChanged;
        }

        /// <summary>
        /// Two-series variant: the base switches between non-normalized and normalized data through
        /// useNormalizedProperty and uses the default series type. Its subscriptions match the
        /// other constructor, so one Dispose covers both.
        /// </summary>
        public DoseResponseMSTTraceViewModel(ApplicationContext context,
                                      MSTModel model,
                                      XyDataSeries<double, double> nonNormalizedDataSeries,
                                      XyDataSeries<double, double> normalizedDataSeries,
                                      IReadOnlyPropertyWrapper<bool> useNormalizedProperty,
                                      bool putVisibleWhenSelectionIsOutOfContext)
            : base(nonNormalizedDataSeries, normalizedDataSeries, useNormalizedProperty, model, default(RenderableSeriesType))
        {
            _putVisibleWhenSelectionIsOutOfContext = putVisibleWhenSelectionIsOutOfContext;
            Context = context;
            MSTModel = model;

            Context.SelectedItemChanged += ProjectSelectedItemChanged;
            Context.CurrentRunChanged += ProjectCurrentRunChanged;
            Context.CurrentMergeSetChanged += ProjectCurrentMergeSetChanged;
            Context.IsSelectionInContextChanged += ContextOnIsSelectionInContextChanged;
            MSTModel.ItemIncludanceInAnalysisStateChanged += MSTModelOnItemIncludanceInAnalysisStateChanged;
        }

        public ApplicationContext Context { get; private set; }

        /// <summary>
        /// Is bound to the mstModel property of this viewModel.
        /// </summary>
        public MSTModel MSTModel { get; private set; }

        /// <summary>
        /// Gets the total runModel or an emptyRunModel if this viewModel doesn't belong to a fit/runModel
        /// e.g. if this viewModel belongs to a mstOverview
        /// </summary>
        public RunModel ParentRun
        {
            // The first read looks up the run and subscribes to its ColorChanged. Later reads
            // return the cached run, so that subscription is made once.
            get
            {
                if (_parentRun == null)
                {
                    _parentRun = Context.Hierarchy.GetParentRun(MSTModel);
                    _parentRun.ColorChanged += ParentRunOnColorChanged;
                }
                return _parentRun;
            }
        }

        public bool IsSelected
        {
            get
            {
                // Reference comparison, so selection is decided only by the context's SelectedMST.
                return Context.SelectedMST == MSTModel;
            }
            set
            {

            }
        }

        public event EventHandler IsSelectedChanged;
        protected virtual void OnIsSelectedChanged()
        {
            EventHandler handler = IsSelectedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public bool IsVisible
        {
            get
            {
                // The checks run in order and the first match wins: out-of-context hiding, the
                // selected MST shown, an invisible outlier hidden, a parent run that is the
                // current run shown. Example: when CurrentRun is a different run, an unselected,
                // included MST falls through to the final return and is hidden.
                if (!Context.IsSelectionInContext && _putVisibleWhenSelectionIsOutOfContext)
                {
                    return false;
                }
                if (IsSelected)
                {
                    return true; // The selectedMST is always visible
                }
                if (MSTModel.ItemIncludanceInAnalysisState == PririVik.Renletia.DataModel.ItemIncludanceInAnalysisState.InvisibleOutlier)
                {
                    return false;
                }

                // Reading ParentRun here also triggers its lazy lookup and color subscription if
                // that has not happened yet.
                MergeSetModel mergeSet = Context.Hierarchy.GetParentMergeSet(ParentRun);
                // Show mst if parent run is Current run
                if (Context.CurrentRun != null && Context.CurrentRun == ParentRun)
                {
                    return true;
                }

                // Show mst if nothing is selected and the mst belongs to the current fit and no run is current
                return Context.CurrentRun == null && (Context.CurrentMergeSet == null || Context.CurrentMergeSet == mergeSet);
            }
        }

        public event EventHandler IsVisibleChanged;
        protected virtual void OnIsVisibleChanged()
        {
            EventHandler handler = IsVisibleChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public Color Color
        {
            get
            {
                // Queries the hierarchy on every read instead of using the cached _parentRun.
                return Context.Hierarchy.GetParentRun(MSTModel).Color;
            }
        }

        public event EventHandler ColorChanged;
        protected virtual void OnColorChanged()
        {
            EventHandler handler = ColorChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ProjectCurrentRunChanged(object sender, EventArgs e)
        {
            OnIsVisibleChanged();
        }

        private void ProjectCurrentMergeSetChanged(object sender, EventArgs e)
        {
            OnIsVisibleChanged();
        }

        private void ParentRunOnColorChanged(object o, EventArgs eventArgs)
        {
            OnColorChanged();
        }

        private void ProjectSelectedItemChanged(object sender, EventArgs e)
        {
            // A selection change re-announces all three properties so every binding re-reads them.
            OnIsSelectedChanged();
            OnColorChanged();
            OnIsVisibleChanged();
        }

        private void MSTModelOnItemIncludanceInAnalysisStateChanged(object sender, EventArgs eventArgs)
        {
            // The inclusion state feeds the invisible-outlier check in IsVisible, so visibility
            // and color are both re-announced.
            OnIsVisibleChanged();
            OnColorChanged();
        }

        private void ContextOnIsSelectionInContextChanged(object sender, EventArgs eventArgs)
        {
            OnIsVisibleChanged();
        }

        public void Dispose()
        {
            // Mirrors the constructor subscriptions. The run handler is removed only if ParentRun
            // was ever read, because only then was it added.
            MSTModel.ItemIncludanceInAnalysisStateChanged -= MSTModelOnItemIncludanceInAnalysisStateChanged;

            Context.SelectedItemChanged -= ProjectSelectedItemChanged;
            Context.CurrentRunChanged -= ProjectCurrentRunChanged;
            Context.CurrentMergeSetChanged -= ProjectCurrentMergeSetChanged;
            Context.IsSelectionInContextChanged -= ContextOnIsSelectionInContextChanged;

            if (_parentRun != null)
            {
                _parentRun.ColorChanged -= ParentRunOnColorChanged;
            }
        }
    }
}
