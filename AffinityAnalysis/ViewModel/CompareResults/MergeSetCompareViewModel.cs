/*
 * Shows one merge set for result comparison: caption and comments edited through the undo manager,
 * visibility and highlight flags, and five chart series built in the constructor, a fitted-curve
 * trace plus scatter and error-bar series for included and for outlier points. Choosing a fit
 * equation type gets that model from the merge set. The model setter unhooks the old model, builds
 * a fitting-curve builder over the shared fit-curve series, subscribes to the new computation
 * nodes, then refreshes the fit-failure flag and both point series. Results awaited from a model
 * that is no longer current are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AffinityAnalysis.ViewModel.Charts;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using AffinityAnalysis.Framework;
using BrinoZo.PropertyWrapper;
using BrinoZo.UndoRedo;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.DataModel;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    public class MergeSetCompareViewModel : IMergeSetCompareViewModel, IDisposable
    {
        /// <summary>
        /// Each merged-point update that has a fit model holds a loading scope from this counter
        /// until its points are written or dropped.
        /// </summary>
        private readonly LoadingFlagCounter _loadingFlag;
        /// <summary>
        /// Receives each update task started by a node change, and is passed to every fitting-curve
        /// builder.
        /// </summary>
        private readonly ITaskPosponerUser _zoomExtentTaskPostponerContext;
        /// <summary>
        /// Each of the two point series feeds two renderable series, scatter and error bars, so
        /// refilling one updates both.
        /// </summary>
        private readonly HlczDataSeries _mergedDoseResponseDataSeries = new HlczDataSeries();
        private readonly HlczDataSeries _outlierMergedDoseResponseDataSeries = new HlczDataSeries();
        /// <summary>
        /// Filled only in the constructor, so MergeSetCharts exposes a fixed set of five series.
        /// </summary>
        private readonly List<INTRenderableSeriesViewModel> _mergeSetCharts = new List<INTRenderableSeriesViewModel>();
        /// <summary>
        /// Kept for the life of this instance; each fitting-curve builder writes into this same
        /// object, which the fit trace view model also holds.
        /// </summary>
        private readonly XyzDataSeries<double, double, double> _fitCurveDataSeries;
        /// <summary>
        /// Null until the first non-null fit model; disposed and recreated whenever the fit model
        /// changes.
        /// </summary>
        private FittingCurveDataSeriesBuilder _fittingCurveDataSeriesBuilder;

        private bool _IsVisible;
        private bool _IsHighlighted;
        private FitEquationType _CurrentFitEquationType;
        private FitEquationBaseModel _currentFitEquationModel;
        private bool _fitFailed;

        public MergeSetCompareViewModel(
            ApplicationContext context,
            MergeSetModel model,
            LoadingFlagCounter loadingFlag,
            ITaskPosponerUser zoomExtentTaskPostponerContext)
        {
            _loadingFlag = loadingFlag;
            _zoomExtentTaskPostponerContext = zoomExtentTaskPostponerContext;
            Model = model;
            // No fit model, builder or node subscription exists until CurrentFitEquationType is
            // set to a value other than the enum's default, or CurrentFitEquationModel is set
            // directly.
            IsVisible = true;
            IsHighlighted = false;
            Model.CaptionChanged += ModelOnCaptionChanged;
            Model.CommentsChanged += OnModelCommentsChanged;
            // Computed once; later changes to MstPower are not reflected.
            FormattedMSTPower = MSTPowerConverter.FormattedMSTPower(model.MstPower, "F");
            // Must exist before CreateFittingCurve, which hands it to the fit trace view model.
            _fitCurveDataSeries = new XyzDataSeries<double, double, double>();
            CreateFittingCurve(context);
            CreateMergedDoseResponseChart(context);
        }

        public CompareFitCurveTraceViewModel CompareFitCurveTraceViewModel { get; private set; }

        public MergeSetModel Model { get; private set; }

        public string FormattedMSTPower { get; private set; }

        public event EventHandler NameChanged;

        public string Name
        {
            get { return Model.Caption; }
            set
            {
                // Written through the undo manager; NameChanged comes from the model's
                // CaptionChanged, so undo and redo also notify.
                UndoManager.SetProperty(Model, () => Model.Caption, value, "Change mergeset name", true);
            }
        }

        protected virtual void OnNameChanged()
        {
            var handler = NameChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void ModelOnCaptionChanged(object sender, EventArgs eventArgs)
        {
            OnNameChanged();
        }

        private void OnModelCommentsChanged(object sender, EventArgs eventArgs)
        {
            OnCommentsChanged();
        }

        public string Comments
        {
            get { return Model.Comments; }
            set
            {
                // As with Name, CommentsChanged is raised by the model's event, not by this
                // setter.
                UndoManager.SetProperty(Model, () => Model.Comments, value, "Change mergeset comment", true);
            }
        }

        public event EventHandler CommentsChanged;

        protected virtual void OnCommentsChanged()
        {
            var handler = CommentsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public string TargetConcentration
        {
            // Strips all whitespace from the string form, so "10 nM" becomes "10nM".
            get { return Regex.Replace(this.Model.TargetConcentration.ToString(), @"\s+", ""); }
        }

        public string AdditionalHeader { get; private set; }

        // ReSharper disable once InconsistentNaming
        public event EventHandler IsVisibleChanged;

        // ReSharper disable once InconsistentNaming
        public bool IsVisible
        {
            get { return _IsVisible; }
            set
            {
                if (_IsVisible != value)
                {
                    _IsVisible = value;
                    OnIsVisibleChanged();
                }
            }
        }

        protected virtual void OnIsVisibleChanged()
        {
            var handler = IsVisibleChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        // ReSharper disable once InconsistentNaming
        public event EventHandler IsHighlightedChanged;

        // ReSharper disable once InconsistentNaming
        public bool IsHighlighted
        {
            get { return _IsHighlighted; }
            set
            {
                if (_IsHighlighted != value)
                {
                    _IsHighlighted = value;
                    OnIsHighlightedChanged();
                }
            }
        }

        protected virtual void OnIsHighlightedChanged()
        {
            var handler = IsHighlightedChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        // ReSharper disable once InconsistentNaming
        public FitEquationType CurrentFitEquationType
        {
            get { return _CurrentFitEquationType; }
            set
            {
                if (_CurrentFitEquationType != value)
                {
                    _CurrentFitEquationType = value;
                    CurrentFitEquationModel = Model.GetOrCreateFitEquationModel(_CurrentFitEquationType);
                }
            }
        }

        // ReSharper disable once InconsistentNaming
        public event EventHandler CurrentFitEquationModelChanged;

        public FitEquationBaseModel CurrentFitEquationModel
        {
            get { return _currentFitEquationModel; }
            set
            {
                if (_currentFitEquationModel != value)
                {
                    // The old model is unhooked while the property still returns it; the builder
                    // exists whenever the model is non-null, because both are set together below.
                    if (CurrentFitEquationModel != null)
                    {
                        _fittingCurveDataSeriesBuilder.Dispose();
                        CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.ValueChanged -= MergedSeriesComputationNodeValueChanged;
                        CurrentFitEquationModel.RawFitComputationNode.ValueChanged -= RawFitComputationNodeOnValueChanged;
                    }
                    _currentFitEquationModel = value;
                    OnCurrentFitEquationModelChanged();
                    if (CurrentFitEquationModel != null)
                    {
                        _fittingCurveDataSeriesBuilder = new FittingCurveDataSeriesBuilder(this.Model, CurrentFitEquationModel.NormalizedFittedCurveComputationNode, _fitCurveDataSeries, _zoomExtentTaskPostponerContext);
                        CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.ValueChanged += MergedSeriesComputationNodeValueChanged;
                        CurrentFitEquationModel.RawFitComputationNode.ValueChanged += RawFitComputationNodeOnValueChanged;
                    }
                    // Both refreshes run on every change; with a null model the point series are
                    // cleared and FitFailed keeps its last value.
                    UpdateFitStatus();
                    UpdateMergedDoseResponseSeries();
                }
            }
        }

        protected virtual void OnCurrentFitEquationModelChanged()
        {
            var handler = CurrentFitEquationModelChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        // ReSharper disable once InconsistentNaming
        public IEnumerable<INTRenderableSeriesViewModel> MergeSetCharts
        {
            get { return _mergeSetCharts; }
        }

        public bool FitFailed
        {
            get { return _fitFailed; }
            private set
            {
                // FitFailedChanged fires only when the flag actually flips.
                if (_fitFailed != value)
                {
                    _fitFailed = value;
                    OnFitFailedChanged();
                }
            }
        }

        // ReSharper disable once InconsistentNaming
        public event EventHandler FitFailedChanged;

        protected virtual void OnFitFailedChanged()
        {
            var handler = FitFailedChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each new raw fit result rechecks the failure flag.
        /// </summary>
        private void RawFitComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            UpdateFitStatus();
        }

        /// <summary>
        /// Callers do not wait for this async void method. The model captured before the await is
        /// compared afterwards, and if another model became current meanwhile, FitFailed is set to
        /// false instead of the stale result.
        /// </summary>
        private async void UpdateFitStatus()
        {
            FitEquationBaseModel fitEquationModel = CurrentFitEquationModel;
            if (fitEquationModel == null)
                return;
            FitEquationBaseModel.RawFitResultValue rawFitResultValue = await CurrentFitEquationModel.RawFitComputationNode.GetOrComputeValueAsync();
            if (fitEquationModel != CurrentFitEquationModel)
                FitFailed = false;
            else
                FitFailed = rawFitResultValue.FitFailed;
        }

        /// <summary>
        /// Wrapper the property setter can call without waiting; the node handler uses the
        /// Task-returning version so it can pass the task on.
        /// </summary>
        private async void UpdateMergedDoseResponseSeries()
        {
            await UpdateMergedDoseResponseSeriesAsync();
        }

        private async Task UpdateMergedDoseResponseSeriesAsync()
        {
            // With no fit model both point series are emptied and no loading scope is taken.
            if (CurrentFitEquationModel == null)
            {
                _mergedDoseResponseDataSeries.Clear();
                _outlierMergedDoseResponseDataSeries.Clear();
                return;
            }

            using (_loadingFlag.StartLoading())
            {
                FitEquationBaseModel fitEquationModel = CurrentFitEquationModel;
                List<MergedDoseResponsePointValue> tmpMergedDoseResponsePoint =
                    await fitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.GetOrComputeValueAsync();
                // A newer model became current during the await; its own update fills the series,
                // so these points are dropped.
                if (fitEquationModel != CurrentFitEquationModel)
                    return;
                // The same hash goes with every point of both series of this merge set.
                int key = this.Model.GetHashCode();
                // Points whose state is neither Included nor Outlier end up in neither series.
                List<MergedDoseResponsePointValue> mergedPoints =
                    tmpMergedDoseResponsePoint.Where(point => point.Includance == ItemIncludanceInAnalysisState.Included).ToList();
                FillDataSeriesFromPointSeries(_mergedDoseResponseDataSeries, mergedPoints, key);
                List<MergedDoseResponsePointValue> outlierPoints =
                    tmpMergedDoseResponsePoint.Where(point => point.Includance == ItemIncludanceInAnalysisState.Outlier).ToList();
                FillDataSeriesFromPointSeries(_outlierMergedDoseResponseDataSeries, outlierPoints, key);
            }
        }

        private static void FillDataSeriesFromPointSeries(HlczDataSeries dataSeries,
            IEnumerable<MergedDoseResponsePointValue> mergedDoseResponsePoint, int mergeSetHash)
        {
            // Cleared first, so afterwards the series holds exactly the given points.
            dataSeries.Clear();
            foreach (MergedDoseResponsePointValue point in mergedDoseResponsePoint)
            {
                if (double.IsNaN(point.ResponseStdDev))
                {
                    // In cases where we only have a single point in the segment
                    // this point can be shown instead of the error bars.
                    // Since error bars are confusing they are only shown when there are
                    // 2 or more values to compute the statistics from. 
                    DataSeriesHelper.InsertValueInSortedSeries(dataSeries, point.NonZeroDose,
                        point.ResponseAverage,
                        mergeSetHash, 
                        point.ResponseAverage + 0,
                        point.ResponseAverage - 0);
                }
                else
                {
                    // The error bar spans one standard deviation each way: an average of 0.8 with
                    // a deviation of 0.1 gives 0.9 and 0.7.
                    DataSeriesHelper.InsertValueInSortedSeries(dataSeries, point.NonZeroDose,
                        point.ResponseAverage,
                        mergeSetHash, 
                        point.ResponseAverage + point.ResponseStdDev,
                        point.ResponseAverage - point.ResponseStdDev);
                }
            }
        }

        private void CreateFittingCurve(ApplicationContext context)
        {
            // The fit trace is added first; the merged series are placed around it afterwards.
            CompareFitCurveTraceViewModel = new CompareFitCurveTraceViewModel(context, Model, _fitCurveDataSeries);
            _mergeSetCharts.Add(CompareFitCurveTraceViewModel);
        }

        private void CreateMergedDoseResponseChart(ApplicationContext context)
        {
            // non-outlier series
            _mergeSetCharts.Add(new MergedDoseResponseCurveCompareViewModel(context, 
                this.Model, false, _mergedDoseResponseDataSeries,RenderableSeriesType.XyScatter));
            _mergeSetCharts.Add(new MergedDoseResponseCurveCompareViewModel(context, 
                this.Model, false, _mergedDoseResponseDataSeries, RenderableSeriesType.FastErrorsBars));

            // outlier series
            _mergeSetCharts.Insert(0, new MergedDoseResponseCurveCompareViewModel(context,
                this.Model, true, _outlierMergedDoseResponseDataSeries, RenderableSeriesType.XyScatter));
            // Each Insert at 0 pushes earlier items back, giving [outlier error bars, outlier
            // scatter, fit trace, included scatter, included error bars].
            _mergeSetCharts.Insert(0, new MergedDoseResponseCurveCompareViewModel(context,
                this.Model, true, _outlierMergedDoseResponseDataSeries, RenderableSeriesType.FastErrorsBars));
        }

        private void MergedSeriesComputationNodeValueChanged(object sender, EventArgs eventArgs)
        {
            // The task is handed to the postponer context rather than awaited here.
            Task updateSeriesTask = UpdateMergedDoseResponseSeriesAsync();
            _zoomExtentTaskPostponerContext.OnNewTask(updateSeriesTask);
        }

        public void Dispose()
        {
            // The fit trace, model events and the subscriptions on the current fit model are
            // released here.
            if (CurrentFitEquationModel != null)
            {
                // The builder is non-null whenever CurrentFitEquationModel is, since the setter
                // creates them together.
                _fittingCurveDataSeriesBuilder.Dispose();
                CurrentFitEquationModel.NormalizedMergedDoseResponseSeriesComputationNode.ValueChanged -= MergedSeriesComputationNodeValueChanged;
                CurrentFitEquationModel.RawFitComputationNode.ValueChanged -= RawFitComputationNodeOnValueChanged;
            }
            // Created in the constructor, so it is never null here.
            CompareFitCurveTraceViewModel.Dispose();
            Model.CaptionChanged -= ModelOnCaptionChanged;
            Model.CommentsChanged -= OnModelCommentsChanged;
        }
    }
}
