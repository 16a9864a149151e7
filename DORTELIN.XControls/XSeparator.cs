/*
 * Provides a plain Control whose only addition is an Orientation dependency property, defaulting
 * to Vertical. The class has no other logic, so how the orientation shows depends on the control's
 * style and template.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DORTELIN.XControls
{
    public class XSeparator : Control
    {
        private const string PROPERTY_CATEGORY = "XSeparator Properties";

        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(XSeparator), new FrameworkPropertyMetadata(Orientation.Vertical));
        [Description("Gets or sets the Orientation of the separator.")]
        [Category(PROPERTY_CATEGORY)]
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
    }
}
