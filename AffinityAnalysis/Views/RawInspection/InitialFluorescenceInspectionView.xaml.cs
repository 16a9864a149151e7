/*
 * Code-behind for the initial-fluorescence chart that forwards a mouse release to its view model,
 * which decides what was hit.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using AffinityAnalysis.ViewModel.RawInspection;

namespace AffinityAnalysis.Views.RawInspection
{
    /// <summary>
    /// Interaction logic for InitialFluorescenceInspectionView.xaml
    /// </summary>
    public partial class InitialFluorescenceInspectionView : UserControl
    {
        public InitialFluorescenceInspectionView()
        {
            this.InitializeComponent();
        }

        private void InitialFluorescenceSciChartSurface_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var vm = (InitialFluorescenceInspectionViewModel)this.DataContext;
            var point = e.GetPosition(this.InitialFluorescenceSciChartSurface.GridLinesPanel);
            // The point is measured in the grid-lines panel's coordinates, and the series are
            // passed last-first. The direct cast means any other DataContext type throws at the
            // first click.
            vm.HitTest(point, this.InitialFluorescenceSciChartSurface.RenderableSeries.Reverse());
        }
    }
}
