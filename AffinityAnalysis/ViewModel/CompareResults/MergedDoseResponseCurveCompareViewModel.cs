using System;
using System.Windows;
using System.Windows.Media;
using AffinityAnalysis.ViewModel.Charts;
using LanveRo.Model;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    /// <summary>
    /// Expose the view model for MergeSetCompareViewModel dose response curves within the compare results.
    /// </summary>
    public class MergedDoseResponseCurveCompareViewModel : AnalysisRenderableSeriesViewModel<MergeSetModel>
    {
        private readonly bool _isOutlier;

        /// <summary>
        /// Creates an instance of the <see cref="MergedDoseResponseCurveCompareViewModel"/> class.
        /// </summary>
        public MergedDoseResponseCurveCompareViewModel(ApplicationContext context, MergeSetModel model, bool isOutlier, IDataSeries dataSeries, RenderableSeriesType seriesType) 
            : base(dataSeries, model, seriesType)
        {
            _isOutlier = isOutlier;
            this.Context = context;
            this.MergeSetModel = model;
            // Weak event subscriptions by name let this view model be collected without
            // unsubscribing; the strings have to match the event names exactly, or AddHandler
            // throws.
            WeakEventManager<ApplicationContext, EventArgs>.AddHandler(Context, "SelectedItemChanged", ProjectTreeOnSelectedItemChanged);
            WeakEventManager<ApplicationContext, EventArgs>.AddHandler(Context, "CurrentMergeSetChanged", ProjectTreeOnCurrentMergeSetChanged);
            WeakEventManager<MergeSetModel, EventArgs>.AddHandler(model, "ColorChanged", ModelOnColorChanged);
        }

        /// <summary>
        /// Gets the context
        /// </summary>
        public ApplicationContext Context
        {
            get; private set;
        }

        /// <summary>
        /// Gets the merge set.
        /// </summary>
        public MergeSetModel MergeSetModel
        {
            get; private set;
        }
        
        /// <summary>
        /// Gets or sets if this model is selected.
        /// </summary>
        public bool IsSelected
        {
            // The setter ignores its value; selection comes only from the context's current merge
            // set.
            get { return Context.CurrentMergeSet == MergeSetModel; }
            set { }
        }

        /// <summary>
        /// Event: Called when IsSelected has changed.
        /// </summary>
        public event EventHandler IsSelectedChanged;

        /// <summary>
        /// Called when IsSelected has changed.
        /// </summary>
        protected virtual void OnIsSelectedChanged()
        {
            EventHandler handler = IsSelectedChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is selected from the run selection item.
        /// </summary>
        public bool IsAnalysisSelected
        {
            // This is true whenever any analysis is selected, not only this merge set's analysis.
            get { return Context.SelectedAnalysis != null; }
        }

        /// <summary>
        /// Event, that occurs when IsAnalysisSelected has change
        /// </summary>
        public event EventHandler IsAnalysisSelectedChanged;

        /// <summary>
        /// This event raises the IsAnalysisSelectedChanged event.
        /// </summary>
        protected virtual void OnIsAnalysisSelectedChanged()
        {
            EventHandler handler = IsAnalysisSelectedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is an outlier.
        /// </summary>
        public bool IsOutlier
        {
            // The outlier flag is set once at construction; outlier and regular points need
            // separate instances.
            get { return _isOutlier; }
        }

        /// <summary>
        /// Gets the color
        /// </summary>
        /// <value>The color.</value>
        public Color Color
        {
            get { return MergeSetModel.Color; }
        }

        /// <summary>
        /// Event, that occurs when the color has changed (via context menu)
        /// </summary>
        public event EventHandler ColorChanged;

        /// <summary>
        /// This event raises the ColorChanged event.
        /// </summary>
        protected virtual void OnColorChanged()
        {
            EventHandler handler = ColorChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ModelOnColorChanged(object sender, EventArgs eventArgs)
        {
            OnColorChanged();
        }

        #region Event Handlers

        /// <summary>
        /// Called when selection changed.
        /// </summary>
        private void ProjectTreeOnSelectedItemChanged(object sender, EventArgs e)
        {
            // A change of the selected tree item only triggers a new read of IsAnalysisSelected;
            // the handler computes nothing itself.
            OnIsAnalysisSelectedChanged();
        }

        /// <summary>
        /// called when selection changed.
        /// </summary>
        private void ProjectTreeOnCurrentMergeSetChanged(object sender, EventArgs e)
        {
            OnIsSelectedChanged();
        }

        #endregion
    }
}
