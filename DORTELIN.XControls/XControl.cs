/*
 * Adds five dependency properties to a plain Control (two corner radii, a highlight border
 * thickness and two brushes), stored as values that a style or template can bind to. The class
 * draws nothing and has no change callbacks, so setting a property only stores the value. The
 * static constructor registers each property once with XControl as owner. Each CLR property is a
 * thin GetValue/SetValue wrapper, so bindings and styles that target the registered property skip
 * these wrappers entirely.
 */
using System.Windows;
using System.Windows.Controls;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The class XControl represents an extended Control with additional properties like CornerRadius.
    /// </summary>
    [System.ComponentModel.Description("The class XControl represents an extended Control with additional properties like CornerRadius.")]
    [System.ComponentModel.Category("DORTELIN XControl Properties")]
    public class XControl : Control
    {
        private const string PROPERTY_CATEGORY = "DORTELIN XControl Properties";

        /// <summary>
        /// Assigned only in the static constructor. Every getter and setter below relies on these
        /// being non-null, and the static constructor runs before any instance can call them.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty;
        public static readonly DependencyProperty HighlightCornerRadiusProperty;
        public static readonly DependencyProperty HighlightBorderThicknessProperty;
        public static readonly DependencyProperty HighlightBorderBrushProperty;
        public static readonly DependencyProperty FocusColorProperty;

        /// <summary>
        /// Runs once, before the first instance or static member is used. Each Register call names
        /// XControl as owner, so registering a name twice on XControl would throw, while other
        /// classes can reuse the same names for their own owner types. Defaults are CornerRadius(0)
        /// for both radii, Thickness(0) for the border and null for both brushes.
        /// </summary>
        static XControl()
        {
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XControl), new PropertyMetadata(new CornerRadius(0)));
            HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XControl), new PropertyMetadata(new CornerRadius(0)));
            HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XControl), new PropertyMetadata(new Thickness(0)));
            // A null default means no brush until a style, template or caller supplies one, so
            // anything reading it must handle null.
            HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(System.Windows.Media.Brush), typeof(XControl), new PropertyMetadata(null));
            FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(System.Windows.Media.Brush), typeof(XControl), new PropertyMetadata(null));
        }
        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XControl Properties")]
        public CornerRadius CornerRadius
        {
            // The unboxing cast cannot fail because Register fixed the type and the default is a
            // CornerRadius. A property that was never set reads CornerRadius(0).
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XControl Properties")]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the HighlightBorderThickness.
        /// </summary>
        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category("DORTELIN XControl Properties")]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category("DORTELIN XControl Properties")]
        public System.Windows.Media.Brush HighlightBorderBrush
        {
            // The cast passes null through, so an unset brush reads as null rather than throwing.
            get { return (System.Windows.Media.Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the focus border.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category("DORTELIN XControl Properties")]
        public System.Windows.Media.Brush FocusColor
        {
            get { return (System.Windows.Media.Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }
    }
}
