/*
 * Extends Expander with ten dependency properties: corner and highlight settings, shadow and focus
 * brushes, an icon, a style for the header toggle button, a header margin and an extra header
 * slot. None has a change callback or a layout flag, so setting one only stores the value for a
 * template or style to read through bindings. The static constructor registers all ten with
 * XExpander as owner, separately from XControl's properties of the same names. Each CLR property
 * just wraps GetValue and SetValue, and the class attributes give designers the ToggleButton
 * target of the toggle style.
 */
using DORTELIN.XControls;
using Microsoft.Windows.Design.PropertyEditing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The class XExpander represents an extended Expander with additional properties like Icon or CornerRadius.
    /// </summary>
    [System.ComponentModel.Description("The class XExpander represents an extended Expander with additional properties like Icon or CornerRadius.")]
    [System.ComponentModel.Category("DORTELIN XExpander Properties")]
    [StyleTypedPropertyAttribute(Property = "ExpanderToggleButtonStyle", StyleTargetType = typeof(ToggleButton))]
    public class XExpander : Expander
    {
        private const string PROPERTY_CATEGORY = "DORTELIN XExpander Properties";

        /// <summary>
        /// Because XExpander derives from Expander and not from XControl, these identifiers are
        /// separate properties from XControl's same-named ones. A setter or binding must name the
        /// XExpander property to reach them.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty;
        public static readonly DependencyProperty HighlightCornerRadiusProperty;
        public static readonly DependencyProperty HighlightBorderThicknessProperty;
        public static readonly DependencyProperty HighlightBorderBrushProperty;
        public static readonly DependencyProperty TextDropShadowColorProperty;
        public static readonly DependencyProperty FocusColorProperty;
        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty ExpanderToggleButtonStyleProperty;
        public static readonly DependencyProperty HeaderMarginProperty;
        public static readonly DependencyProperty AdditionalHeaderProperty;

        /// <summary>
        /// Order does not matter here, since no default or callback refers to another property.
        /// Value-type properties get explicit defaults, and reference-type ones default to null.
        /// </summary>
        static XExpander()
        {
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius),
                                                                typeof(XExpander),
                                                                new PropertyMetadata(new CornerRadius(0)));
            HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius",
                                                                typeof(CornerRadius),
                                                                typeof(XExpander),
                                                                new PropertyMetadata(new CornerRadius(0)));
            HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness",
                                                                typeof(Thickness),
                                                                typeof(XExpander),
                                                                new PropertyMetadata(new Thickness(0)));
            HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(System.Windows.Media.Brush), typeof(XExpander), new PropertyMetadata(null));
            // This property is typed Brush, so XAML must supply a brush (a color name is converted
            // to a SolidColorBrush), not a Color value.
            TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(System.Windows.Media.Brush), typeof(XExpander), new PropertyMetadata(null));
            FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(System.Windows.Media.Brush), typeof(XExpander), new PropertyMetadata(null));
            // Typed object, so any value is accepted, such as an element, a string or a data
            // object. How it appears is left to whatever template reads it.
            IconProperty = DependencyProperty.Register("Icon", typeof(object), typeof(XExpander), new PropertyMetadata(null));
            // FrameworkPropertyMetadata with no options adds no measure or arrange invalidation
            // when the style changes. The StyleTypedProperty attribute on the class only tells
            // tools that this style targets ToggleButton, and nothing in code enforces that.
            ExpanderToggleButtonStyleProperty = DependencyProperty.Register("ExpanderToggleButtonStyle", typeof(Style), typeof(XExpander), new FrameworkPropertyMetadata(null));
            // Thickness takes (left, top, right, bottom), so the default header margin is 10 units
            // on the left and 0 elsewhere. This is the only Thickness property here that does not
            // start at zero.
            HeaderMarginProperty = DependencyProperty.Register("HeaderMargin", typeof(Thickness), typeof(XExpander), new FrameworkPropertyMetadata(new Thickness(10, 0, 0, 0)));
            // Defaults to null and holds arbitrary content, independent of the Expander's own
            // Header property.
            AdditionalHeaderProperty = DependencyProperty.Register("AdditionalHeader", typeof(object), typeof(XExpander), new FrameworkPropertyMetadata(null));
        }
        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public CornerRadius CornerRadius
        {
            // The unboxing cast cannot fail because the registered type is CornerRadius and the
            // default is not null. An unset value reads CornerRadius(0).
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the HighlightBorderThickness.
        /// </summary>
        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public System.Windows.Media.Brush HighlightBorderBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the text drop shadow.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the text drop shadow.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public System.Windows.Media.Brush TextDropShadowColor
        {
            get { return (System.Windows.Media.Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the focus border.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public System.Windows.Media.Brush FocusColor
        {
            get { return (System.Windows.Media.Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }
        /// <summary>
        /// Gets or sets the IconProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the IconProperty.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public object Icon
        {
            // No cast is needed because the property is typed object. It returns whatever was
            // stored, or null.
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        /// <summary>
        /// Gets or sets the a style for the expander toggle button.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the a style for the expander toggle button.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public Style ExpanderToggleButtonStyle
        {
            // Returns null until a style is set, so any consumer has to cope with a missing style.
            get { return (Style)GetValue(ExpanderToggleButtonStyleProperty); }
            set { SetValue(ExpanderToggleButtonStyleProperty, value); }
        }
        /// <summary>
        /// Gets or sets a header margin.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets a header margin.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public Thickness HeaderMargin
        {
            // Reads Thickness(10,0,0,0) when never set, not zero.
            get { return (Thickness)GetValue(HeaderMarginProperty); }
            set { SetValue(HeaderMarginProperty, value); }
        }
        /// <summary>
        /// Gets or sets the additional header.
        /// </summary>
        [AlternateContentProperty]
        [System.ComponentModel.Description("Gets or sets the additional header.")]
        [System.ComponentModel.Category("DORTELIN XExpander Properties")]
        public object AdditionalHeader
        {
            // The AlternateContentProperty attribute above is metadata for the designer's property
            // editing. At runtime these accessors behave like every other wrapper in the class.
            get { return GetValue(AdditionalHeaderProperty); }
            set { SetValue(AdditionalHeaderProperty, value); }
        }
    }
}
