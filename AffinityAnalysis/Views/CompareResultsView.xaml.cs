using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// The compare results step: the merge-set grid and the dose-response chart of the current
    /// analysis. Clicks on the chart go to the view model's hit test, and its zoom requests zoom the
    /// chart to its data.
    /// </summary>
    public partial class CompareResultsView : UserControl
    {
        public CompareResultsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is CompareResultsViewModel oldViewModel)
            {
                oldViewModel.ZoomExtentRequested -= ViewModelOnZoomExtentRequested;
            }
            if (e.NewValue is CompareResultsViewModel newViewModel)
            {
                newViewModel.ZoomExtentRequested += ViewModelOnZoomExtentRequested;
            }
        }

        private void ViewModelOnZoomExtentRequested(object sender, EventArgs e)
        {
            DoseResponseSciChartSurface.ZoomExtents();
        }

        private void DoseResponseSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = (CompareResultsViewModel)DataContext;
            // Relative to the grid lines panel, so the point is in the plot area's coordinates;
            // the series drawn on top are tested first.
            var point = e.GetPosition(DoseResponseSciChartSurface.GridLinesPanel);
            viewModel.HitTest(point, DoseResponseSciChartSurface.RenderableSeries.Reverse());
        }
    }
}
