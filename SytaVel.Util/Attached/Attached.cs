/*
 * Defines two attached properties, BorderThickness and SidebarMargin, that any UIElement can carry
 * as a Thickness. Each static getter and setter reads or writes the value on the given element
 * through its registered DependencyProperty field. Both default to a zero Thickness and register
 * no change callback, so setting one only stores the value on the element for whatever binds to or
 * reads it.
 */
using System.Windows;
namespace SytaVel.Util.Attached
{

    public class Attached
    {
        /// <summary>
        /// Shared by every Category attribute below so a property grid groups these members
        /// together.
        /// </summary>
        private const string PROPERTY_CATEGORY = "Customer Attached Properties";

        [System.ComponentModel.Description("Gets the BorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public static Thickness GetBorderThickness(UIElement element)
        {
            return (Thickness)element.GetValue(BorderThicknessProperty);
        }

       

        [System.ComponentModel.Description("Sets the BorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public static void SetBorderThickness(UIElement element, Thickness value)
        {
            element.SetValue(BorderThicknessProperty, value);
        }


        /// <summary>
        /// The Get/Set method names match the registered name "BorderThickness", which is how XAML
        /// finds the accessors; renaming one without the other breaks attached use.
        /// </summary>
        public static readonly DependencyProperty BorderThicknessProperty =
            DependencyProperty.RegisterAttached("BorderThickness", typeof(Thickness), typeof(Attached), new System.Windows.FrameworkPropertyMetadata(new Thickness()));


        [System.ComponentModel.Description("Gets the SidebarMargin.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public static Thickness GetSidebarMargin(UIElement element)
        {
            return (Thickness)element.GetValue(SidebarMarginProperty);
        }

        [System.ComponentModel.Description("Sets the SidebarMargin.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public static void SetSidebarMargin(UIElement element, Thickness value)
        {
            element.SetValue(SidebarMarginProperty, value);
        }

        /// <summary>
        /// Identifies the 'SidebarMargin' attached property.
        /// </summary>
        public static readonly DependencyProperty SidebarMarginProperty =
            DependencyProperty.RegisterAttached("SidebarMargin", typeof(Thickness), typeof(Attached), new System.Windows.FrameworkPropertyMetadata(new Thickness()));



    }
}
