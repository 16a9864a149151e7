using System;
using System.Windows;
using System.Windows.Media;
using AffinityAnalysis.ViewModel.Charts;
using LanveRo.Model;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    /// <summary>
    /// Exposes the view model for the fit curves of a merge set within the compare results.
    /// </summary>
    public class CompareFitCurveTraceViewModel : AnalysisRenderableSeriesViewModel<MergeSetModel>, IDisposable
    {
        /// <summary>
        /// Creates an instance of the <see cref="CompareFitCurveTraceViewModel"/> class.
        /// </summary>
        public CompareFitCurveTraceViewModel(ApplicationContext context, MergeSetModel model, IDataSeries dataSeries) 
            : base(dataSeries, model, RenderableSeriesType.FastLine)
        {
            Context = context;
            MergeSetModel = model;
            // These subscriptions hold strong references, so Dispose has to be called to release
            // this view model from the context and the merge set.
            Context.CurrentMergeSetChanged += ProjectCurrentMergeSetChanged;
            MergeSetModel.ColorChanged += ParentRunOnColorChanged;
        }

        /// <summary>
        /// Gets the context
        /// </summary>
        public ApplicationContext Context { get; private set; }
        
        /// <summary>
        /// Gets the merge set.
        /// </summary>
        public MergeSetModel MergeSetModel { get; private set; }

        /// <summary>
        /// Gets or sets whether this is selected.
        /// </summary>
        public bool IsSelected
        {
            // Selection follows the context's current merge set; the setter ignores its value so
            // that two-way bindings neither fail nor change anything.
            get { return Context.CurrentMergeSet == MergeSetModel; }
            set { }
        }

        /// <summary>
        /// Event: Called when IsSelected property has changed.
        /// </summary>
        public event EventHandler IsSelectedChanged;

        /// <summary>
        /// Raises the IsSelectedChanged event.
        /// </summary>
        protected virtual void OnIsSelectedChanged()
        {
            EventHandler handler = IsSelectedChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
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
        /// Event, that occurs when the color changed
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

        private void ProjectCurrentMergeSetChanged(object sender, EventArgs e)
        {
            // Any change of the current merge set raises the event, because whether this curve is
            // selected may have changed either way.
            OnIsSelectedChanged();
        }

        private void ParentRunOnColorChanged(object o, EventArgs eventArgs)
        {
            OnColorChanged();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // These removals have to match the subscriptions made in the constructor.
            Context.CurrentMergeSetChanged -= ProjectCurrentMergeSetChanged;
            MergeSetModel.ColorChanged -= ParentRunOnColorChanged;
        }
    }
}
