/*
 * Wraps a merge set's fitted equation curve as a fast-line chart series whose visibility and
 * colour follow application and merge-set state. The constructor subscribes through WPF weak event
 * managers, so the context and the merge set do not keep this view model alive. When the current
 * merge set changes it raises IsVisibleChanged, and when the merge set's colour changes it raises
 * ColorChanged. Listeners then re-read the computed IsVisible and Color properties, which have no
 * backing fields.
 */
using System;
using System.Windows;
using System.Windows.Media;
using LanveRo.Model;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class DoseResponseFitEquationCurveViewModel : AffinityAnalysis.ViewModel.Charts.AnalysisRenderableSeriesViewModel<MergeSetModel>
    {
        public DoseResponseFitEquationCurveViewModel(ApplicationContext context, MergeSetModel model, IDataSeries dataSeries)
            : base(dataSeries, model, RenderableSeriesType.FastLine)
        {
            Context = context;
            MergeSetModel = model;

            WeakEventManager<ApplicationContext, EventArgs>.AddHandler(Context, "CurrentMergeSetChanged", ProjectTreeOnCurrentMergeSetChanged);
            WeakEventManager<MergeSetModel, EventArgs>.AddHandler(MergeSetModel, "ColorChanged", MergeSetOnColorChanged);
        }

        public ApplicationContext Context { get; private set; }

        public MergeSetModel MergeSetModel { get; private set; }

        public bool IsVisible
        {
            get
            {
                // Visible when no merge set is selected, so all curves show, or when the selected
                // merge set is this very instance; reference equality, not value equality, decides
                // this.
                return Context.CurrentMergeSet == null || ReferenceEquals(Context.CurrentMergeSet, MergeSetModel);
            }
        }

        public event EventHandler IsVisibleChanged;

        protected virtual void OnIsVisibleChanged()
        {
            var handler = IsVisibleChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void ProjectTreeOnCurrentMergeSetChanged(object sender, EventArgs eventArgs)
        {
            OnIsVisibleChanged();
        }

        #region Color

        public Color Color
        {
            get { return MergeSetModel.Color; }
        }

        public event EventHandler ColorChanged;

        protected virtual void OnColorChanged()
        {
            var handler = ColorChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void MergeSetOnColorChanged(object o, EventArgs eventArgs)
        {
            OnColorChanged();
        }
        #endregion
    }
}
