using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel.RawInspection;
using BrinoZo;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;

namespace AffinityAnalysis.Views.RawInspection
{
    /// <summary>
    /// Interaction logic for MSTTraceInspectionView.xaml
    /// </summary>
    public partial class MSTTraceInspectionView : UserControl
    {
        public MSTTraceInspectionView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The view model asks for a zoom to the data after new traces are loaded and after
        /// switching between raw and normalized traces, whose ranges differ.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is MSTTraceInspectionViewModel oldViewModel)
            {
                oldViewModel.ZoomExtentRequested -= ViewModelOnZoomExtentRequested;
            }
            if (e.NewValue is MSTTraceInspectionViewModel newViewModel)
            {
                newViewModel.ZoomExtentRequested += ViewModelOnZoomExtentRequested;
            }
        }

        private void ViewModelOnZoomExtentRequested(object sender, EventArgs e)
        {
            MSTTracesSciChartSurface.ZoomExtents();
        }

        private void MSTTracesSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = (MSTTraceInspectionViewModel) DataContext;
            // The point is taken relative to the grid lines panel so it shares the plot area's
            // coordinates with the series.
            var mousePoint = e.GetPosition(MSTTracesSciChartSurface.GridLinesPanel as UIElement);

            // The series list is reversed so the hit test checks the series drawn last, and so
            // shown on top, before the ones beneath it.
            viewModel.HitTest(mousePoint, MSTTracesSciChartSurface.RenderableSeries.Reverse());
        }
    }
}
