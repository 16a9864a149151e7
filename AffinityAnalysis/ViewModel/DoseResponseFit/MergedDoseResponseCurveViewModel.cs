/*
 * Chart series view model for one merge set's dose-response curve. It exposes the curve's color,
 * an outlier flag fixed at construction, and a visibility rule. It follows the application
 * context's selection and the merge set's color through WeakEventManager, so these subscriptions
 * do not keep the view model alive. Both are re-raised as IsVisibleChanged and ColorChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;
using AffinityAnalysis.ViewModel.Charts;
using LanveRo.Model;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class MergedDoseResponseCurveViewModel : AnalysisRenderableSeriesViewModel<MergeSetModel>
    {
        private readonly bool _isOutlier;

        public MergedDoseResponseCurveViewModel(ApplicationContext context, MergeSetModel model, bool isOutlier, IDataSeries dataSeries, RenderableSeriesType seriesType)
            : base(dataSeries, model, seriesType)
        {
            _isOutlier = isOutlier;
            Context = context;
            MergeSetModel = model;

            WeakEventManager<ApplicationContext, EventArgs>.AddHandler(context, "SelectedItemChanged", ProjectTreeOnSelectedItemChanged);
            WeakEventManager<MergeSetModel, EventArgs>.AddHandler(model, "ColorChanged", ModelOnColorChanged);
        }

        public ApplicationContext Context { get; private set; }
        public MergeSetModel MergeSetModel { get; private set; }

        public bool IsVisible
        {
            // Visible whenever an analysis is selected; otherwise visible only when this merge set
            // is the current one.
            get { return Context.SelectedAnalysis != null || Context.CurrentMergeSet == MergeSetModel; }
        }

        public event EventHandler IsVisibleChanged;

        protected virtual void OnIsVisibleChanged()
        {
            var handler = IsVisibleChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsOutlier
        {
            get { return _isOutlier; }
        }

        public Color Color
        {
            get { return MergeSetModel.Color; }
        }

        public event EventHandler ColorChanged;

        protected virtual void OnColorChanged()
        {
            EventHandler handler = ColorChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void ModelOnColorChanged(object sender, EventArgs eventArgs)
        {
            OnColorChanged();
        }

        private void ProjectTreeOnSelectedItemChanged(object sender, EventArgs e)
        {
            // Raised on every selection change, without checking whether IsVisible actually
            // changed; listeners re-read the property.
            OnIsVisibleChanged();
        }
    }
}
