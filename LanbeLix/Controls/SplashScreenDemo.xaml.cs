/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace LanbeLix.Controls
{
    public partial class SplashScreenDemo : UserControl
    {
        public SplashScreenDemo()
        {
            InitializeComponent();
        }
    }
}
