/*
 * Code-behind for a user control that only loads its XAML-defined content through
 * InitializeComponent and has no logic of its own.
 */
using System.Windows.Controls;


namespace AffinityAnalysis.Views.ReusableViews
{
    /// <summary>
    /// Interaction logic for NoFitModelSelectedView.xaml
    /// </summary>
    public partial class NoFitModelSelectedView : UserControl
    {
        public NoFitModelSelectedView()
        {
            InitializeComponent();
        }
    }
}
