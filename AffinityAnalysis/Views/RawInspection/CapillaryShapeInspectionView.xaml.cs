/*
 * Code-behind for the capillary-shape chart; a mouse release there is forwarded to the view model,
 * which owns the hit-test logic.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel.RawInspection;

namespace AffinityAnalysis.Views.RawInspection
{
    /// <summary>
    /// Interaction logic for CapillaryShapeInspectionView.xaml
    /// </summary>
    public partial class CapillaryShapeInspectionView : UserControl
    {
        public CapillaryShapeInspectionView()
        {
            this.InitializeComponent();
        }

        private void CapShapeSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var vm = (CapillaryShapeInspectionViewModel)this.DataContext;
            var point = e.GetPosition(this.CapShapeSciChartSurface.GridLinesPanel);
            // The position is taken in grid-lines panel coordinates, and the series are handed
            // over in reverse order; DataContext must be a CapillaryShapeInspectionViewModel or
            // the cast throws.
            vm.HitTest(point, this.CapShapeSciChartSurface.RenderableSeries.Reverse());
        }
    }
}
