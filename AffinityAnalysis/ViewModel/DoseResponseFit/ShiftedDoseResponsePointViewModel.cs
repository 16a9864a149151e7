/*
 * View model for a scatter series of points belonging to one merge set, either regular points or
 * outliers as chosen at construction. It exposes the merge set's color and a visibility flag that
 * is true only while the application context's current merge set is this one. It re-raises
 * ColorChanged and IsVisibleChanged when the model or context signals a change. The subscriptions
 * go through WeakEventManager, so the context and model do not keep this view model alive.
 */
using System;
using System.Windows;
using System.Windows.Media;
using LanveRo.Model;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using AffinityAnalysis.ViewModel.Charts;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class ShiftedDoseResponsePointViewModel : AnalysisRenderableSeriesViewModel<MergeSetModel> 
    {
        private readonly bool _isOutlier;

        public ShiftedDoseResponsePointViewModel(ApplicationContext context, MergeSetModel model , bool isOutlier, IDataSeries dataSeries)
            : base(dataSeries,model, RenderableSeriesType.XyScatter)
        {
            _isOutlier = isOutlier;

            Context = context;
            MergeSetModel = model;
            WeakEventManager<ApplicationContext, EventArgs>.AddHandler(Context, "CurrentMergeSetChanged",
                ProjectTreeOnCurrentMergeSetChanged);
            WeakEventManager<MergeSetModel, EventArgs>.AddHandler(MergeSetModel, "ColorChanged", ModelOnColorChanged);
        }

        #region Properties

        #region Public

        public MergeSetModel MergeSetModel { get; private set; }
        public ApplicationContext Context { get; private set; }

        #region IsVisible

        public bool IsVisible
        {
            get
            {
                // Compared with == (reference equality unless MergeSetModel overloads it), and
                // nothing is cached, so the value is read fresh on each access.
                return Context.CurrentMergeSet == MergeSetModel;
            }
        }

        public event EventHandler IsVisibleChanged;

        protected virtual void OnIsVisibleChanged()
        {
            EventHandler eh = IsVisibleChanged;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }

        #endregion

        #region Color

        /// <summary>
        /// Gets the color of the merge set.
        /// </summary>
        public Color Color
        {
            // Read through to the model on each access, so re-raising the model's ColorChanged is
            // all that is needed to report a new value.
            get { return MergeSetModel.Color; }
        }

        public event EventHandler ColorChanged;

        protected virtual void OnColorChanged()
        {
            EventHandler eh = ColorChanged;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }

        #endregion

        public bool IsOutlier
        {
            get { return _isOutlier; }
        }

        #endregion

        
        #endregion

        #region Events

        private void ModelOnColorChanged(object sender, EventArgs eventArgs)
        {
            OnColorChanged();
        }


        private void ProjectTreeOnCurrentMergeSetChanged(object sender, EventArgs eventArgs)
        {
            OnIsVisibleChanged();
        }

        #endregion
    }
}
