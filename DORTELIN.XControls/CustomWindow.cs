using System;
using System.Windows;

namespace DORTELIN.XControls
{
    /// <summary>
    /// A window that hooks WindowSizing once it has a handle, so maximizing fits the work area of
    /// its monitor and resizing keeps MinWidth and MinHeight.
    /// </summary>
    public class CustomWindow : Window
    {
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WindowSizing.WindowInitialized(this);
        }
    }
}
