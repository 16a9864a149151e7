using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// The dose-response fit step: MST traces and dose-response charts, evaluation settings and
    /// the Kd and Hill fits. Clicks on the charts go to the view model's hit tests, and its zoom
    /// requests zoom both charts to their data.
    /// </summary>
    public partial class DoseResponseFitView : UserControl
    {
        public DoseResponseFitView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is DoseResponseFitViewModel oldViewModel)
            {
                oldViewModel.ZoomExtentRequested -= ViewModelOnZoomExtentRequested;
            }
            if (e.NewValue is DoseResponseFitViewModel newViewModel)
            {
                newViewModel.ZoomExtentRequested += ViewModelOnZoomExtentRequested;
            }
        }

        private void ViewModelOnZoomExtentRequested(object sender, EventArgs e)
        {
            MSTTracesSciChartSurface.ZoomExtents();
            DoseResponseSciChartSurface.ZoomExtents();
        }

        /// <summary>
        /// A drag of a region box runs between the region view model's StartRegionModification and
        /// EndRegionModification, so that the whole drag is one undo step.
        /// </summary>
        private void HotColdRegionAnnotation_OnDragStarted(object sender, EventArgs e)
        {
            ((DoseResponseFitViewModel)DataContext).HotColdRegionViewModel?.StartRegionModification();
        }

        private void HotColdRegionAnnotation_OnDragEnded(object sender, EventArgs e)
        {
            ((DoseResponseFitViewModel)DataContext).HotColdRegionViewModel?.EndRegionModification();
        }

        private void InitialFluorescenceRegionAnnotation_OnDragStarted(object sender, EventArgs e)
        {
            ((DoseResponseFitViewModel)DataContext).InitialFluorescenceEvaluatorViewModel?.StartRegionModification();
        }

        private void InitialFluorescenceRegionAnnotation_OnDragEnded(object sender, EventArgs e)
        {
            ((DoseResponseFitViewModel)DataContext).InitialFluorescenceEvaluatorViewModel?.EndRegionModification();
        }

        private void MSTTracesSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = (DoseResponseFitViewModel)DataContext;
            // Relative to the grid lines panel, so the point is in the plot area's coordinates;
            // the series drawn on top are tested first.
            var point = e.GetPosition(MSTTracesSciChartSurface.GridLinesPanel);
            viewModel.HitTestMST(point, MSTTracesSciChartSurface.RenderableSeries.Reverse());
        }

        private void DoseResponseSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = (DoseResponseFitViewModel)DataContext;
            var point = e.GetPosition(DoseResponseSciChartSurface.GridLinesPanel);
            viewModel.HitTestDoseResponse(point, DoseResponseSciChartSurface.RenderableSeries.Reverse());
        }
    }
}
