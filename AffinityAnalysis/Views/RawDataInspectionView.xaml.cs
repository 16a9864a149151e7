/*
 * Code-behind for the raw data inspection user control. Its constructor only loads the content
 * defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DORTELIN.XControls;
using LanbeLix;
using AffinityAnalysis.ViewModel;

namespace AffinityAnalysis.Views
{
    /// <summary>
    ///     Interaction logic for RawDataInspectionView.xaml
    /// </summary>
    public partial class RawDataInspectionView : UserControl
    {
        public RawDataInspectionView()
        {
            InitializeComponent();
        }
    }
}
