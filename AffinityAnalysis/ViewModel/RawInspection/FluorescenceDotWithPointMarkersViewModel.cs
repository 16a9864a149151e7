/*
 * Chart series view model for one measurement's dot in the fluorescence scatter. IsSelected,
 * IsVisible and Color are computed on every read from the application context and the measurement.
 * The constructor subscribes to the context's selection, run, merge set and in-context events and
 * to the model's inclusion-state event. Each handler re-raises the matching change events so
 * bindings read those properties again. Dispose removes every subscription, including the parent
 * run's color hook if it was made; until then the context's events keep this object reachable.
 */
using System;
using AffinityAnalysis.ViewModel.Charts;
using PririVik.Renletia.DataModel;
using LanveRo.Model;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    public class FluorescenceDotWithPointMarkersViewModel
        : AnalysisRenderableSeriesViewModel<MSTModel>, IDisposable
    {
        /// <summary>
        /// Cache for ParentRun; null until first read.
        /// </summary>
        private RunModel _parentRun;
        /// <summary>
        /// Dot control in Raw Data inspection "Fluorescence" (Sample Details tab)
        /// </summary>
        public FluorescenceDotWithPointMarkersViewModel(ApplicationContext context, MSTModel model, IDataSeries dataSeries)
            : base(dataSeries, model, RenderableSeriesType.XyScatter)
        {
            Context = context;
            MSTModel = model;

            Context.SelectedItemChanged += ProjectSelectedItemChanged;
            Context.CurrentRunChanged += ProjectCurrentRunChanged;
            Context.CurrentMergeSetChanged += ProjectCurrentMergeSetChanged;
            Context.IsSelectionInContextChanged += ContextOnIsSelectionInContextChanged;

            MSTModel.ItemIncludanceInAnalysisStateChanged += MSTModelOnItemIncludanceInAnalysisStateChanged;
        }

        public ApplicationContext Context { get; private set; }
        public MSTModel MSTModel { get; private set; }

        /// <summary>
        /// Resolved from the hierarchy on first read, when its ColorChanged is hooked once; later
        /// reads return the cached run.
        /// </summary>
        public RunModel ParentRun
        {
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

        /// <summary>
        /// Follows Context.SelectedMST; the empty setter lets a binding write to it without effect.
        /// </summary>
        public bool IsSelected
        {
            get { return Context.SelectedMST == MSTModel; }
            set { }
        }

        public event EventHandler IsSelectedChanged;
        protected virtual void OnIsSelectedChanged()
        {
            var handler = IsSelectedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rules in order: out of context hides, selected shows, InvisibleOutlier hides, parent run
        /// is the current run shows; with no current run it shows when no merge set is chosen or
        /// the chosen one is its parent. Example: in context, not selected, included, no current
        /// run, another merge set chosen, so hidden.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                if (Context.IsSelectionInContext == false)
                {
                    return false;
                }

                if (IsSelected) return true;

                if (MSTModel.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.InvisibleOutlier)
                    return false;

                // Used only by the last rule.
                var parentMergeSet = Context.Hierarchy.GetParentMergeSet(ParentRun);

                if (Context.CurrentRun != null && Context.CurrentRun == ParentRun)
                    return true;

                return Context.CurrentRun == null && (Context.CurrentMergeSet == null || Context.CurrentMergeSet == parentMergeSet);
            }
        }

        public event EventHandler IsVisibleChanged;
        protected virtual void OnIsVisibleChanged()
        {
            var handler = IsVisibleChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resolves the parent run on each read rather than using the cached ParentRun.
        /// </summary>
        public System.Windows.Media.Color Color
        {
            get
            {
                var parentRun = Context.Hierarchy.GetParentRun(MSTModel);
                return parentRun.Color;
            }
        }

        public event EventHandler ColorChanged;
        protected virtual void OnColorChanged()
        {
            var handler = ColorChanged;
            if (handler != null) handler(this, EventArgs.Empty);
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

        /// <summary>
        /// A selection change can affect all three properties, so all three events are raised.
        /// </summary>
        private void ProjectSelectedItemChanged(object sender, EventArgs e)
        {
            OnIsSelectedChanged();
            OnColorChanged();
            OnIsVisibleChanged();
        }

        /// <summary>
        /// The inclusion state feeds the InvisibleOutlier rule of IsVisible, so visibility and
        /// color are re-announced.
        /// </summary>
        private void MSTModelOnItemIncludanceInAnalysisStateChanged(object sender, EventArgs eventArgs)
        {
            OnIsVisibleChanged();
            OnColorChanged();
        }

        private void ContextOnIsSelectionInContextChanged(object sender, EventArgs eventArgs)
        {
            OnIsVisibleChanged();
        }

        public void Dispose()
        {
            MSTModel.ItemIncludanceInAnalysisStateChanged -= MSTModelOnItemIncludanceInAnalysisStateChanged;

            Context.SelectedItemChanged -= ProjectSelectedItemChanged;
            Context.CurrentRunChanged -= ProjectCurrentRunChanged;
            Context.CurrentMergeSetChanged -= ProjectCurrentMergeSetChanged;
            Context.IsSelectionInContextChanged -= ContextOnIsSelectionInContextChanged;
            // The parent run hook exists only if ParentRun was read.
            if (_parentRun != null)
            {
                _parentRun.ColorChanged -= ParentRunOnColorChanged;
            }
        }
    }
}
