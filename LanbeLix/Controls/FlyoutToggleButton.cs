/*
 * Declares a ContentControl whose only members are two dependency properties, PlacementMode and
 * HideEllipse. No code here reads them, so any effect comes from the template or style applied to
 * the control. The Description and Category attributes group both properties in designer property
 * grids.
 */
using System.Windows;
using System.Windows.Controls;
using Custom.Flyout;
using ComponentModelCategory = System.ComponentModel.CategoryAttribute;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace LanbeLix.Controls
{
    public class FlyoutToggleButton : ContentControl
    {
        /// <summary>
        /// Defaults to FlyoutPlacementMode.Left, with no metadata flags and no change callback.
        /// </summary>
        public static readonly DependencyProperty PlacementModeProperty =
            DependencyProperty.Register("PlacementMode", typeof(FlyoutPlacementMode), typeof(FlyoutToggleButton),
                new FrameworkPropertyMetadata(FlyoutPlacementMode.Left));

        /// <summary>
        /// Defaults to false, set through the object-initializer form of PropertyMetadata.
        /// </summary>
        public static readonly DependencyProperty HideEllipseProperty =
            DependencyProperty.Register("HideEllipse", typeof(bool), typeof(FlyoutToggleButton), new PropertyMetadata
            {
                DefaultValue = false
            });

        [Description("Gets or sets the placement mode.")]
        [ComponentModelCategory("Flyout Toggle Button Properties")]
        public FlyoutPlacementMode PlacementMode
        {
            get { return (FlyoutPlacementMode) GetValue(PlacementModeProperty); }
            set { SetValue(PlacementModeProperty, value); }
        }

        [Description("Don't draw an ellipse around the button when mouse hovers over it.")]
        [ComponentModelCategory("Flyout Toggle Button Properties")]
        public bool HideEllipse
        {
            get { return (bool)GetValue(HideEllipseProperty); }
            set { SetValue(HideEllipseProperty, value); }
        }
    }
}
