/*
 * Code-behind that passes a mouse release on the bleaching-rate chart to its view model for hit
 * testing.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel.RawInspection;

namespace AffinityAnalysis.Views.RawInspection
{
    public partial class BleachingRateInspectionView : UserControl
    {
        public BleachingRateInspectionView()
        {
            this.InitializeComponent();
        }

        private void BleachingRateSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var vm = (BleachingRateInspectionViewModel)this.DataContext;
            var point = e.GetPosition(this.BleachingRateSciChartSurface.GridLinesPanel);
            // The point is measured against the grid-lines panel, and the series go in reverse
            // collection order; the direct cast above throws unless DataContext is this view model
            // type.
            vm.HitTest(point, this.BleachingRateSciChartSurface.RenderableSeries.Reverse());
        }
    }
}
