// Written for 001 (DesignTime/DesignTimeHelper names LanbeLix.DesignTimeHelper.IsInDesignMode, not found in
// the sources): true only inside a XAML designer, read as the program's ViewModelLocator reads it.
using System.ComponentModel;
using System.Windows;

namespace LanbeLix
{
    public static class DesignTimeHelper
    {
        private static bool? _isInDesignMode;

        public static bool IsInDesignMode
        {
            get
            {
                if (_isInDesignMode == null)
                {
                    _isInDesignMode = (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;
                }
                return _isInDesignMode.Value;
            }
        }
    }
}
