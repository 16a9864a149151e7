/*
 * Code-behind that hands a mouse release on the capillary-scan chart to its view model, which does
 * the hit testing.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel.RawInspection;

namespace AffinityAnalysis.Views.RawInspection
{
    /// <summary>
    /// Interaction logic for CapScanInspectionView.xaml
    /// </summary>
    public partial class CapScanInspectionView : UserControl
    {
        public CapScanInspectionView()
        {
            this.InitializeComponent();
        }

        private void CapScanSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var vm = (CapScanInspectionViewModel)this.DataContext;
            var point = e.GetPosition(this.CapScanSciChartSurface.GridLinesPanel);
            // The click position is relative to the grid-lines panel, and the renderable series
            // are passed reversed, so later series in the collection are offered first.
            vm.HitTest(point, this.CapScanSciChartSurface.RenderableSeries.Reverse());
            
        }
    }
}
