/*
 * Code-behind for a user control whose content comes entirely from its XAML, loaded in the
 * constructor.
 */
using System.Windows.Controls;


namespace AffinityAnalysis.Views.ReusableViews
{
    /// <summary>
    /// Interaction logic for NoDataSelectedView.xaml
    /// </summary>
    public partial class NoDataSelectedView : UserControl
    {
        public NoDataSelectedView()
        {
            InitializeComponent();
        }
    }
}
