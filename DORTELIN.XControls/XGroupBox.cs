/*
 * Extends GroupBox with eight dependency properties: corner and highlight shape, shadow and focus
 * brushes, an icon and an extra header slot. This mirrors most of XExpander's set but has no
 * toggle button style or header margin. The properties carry no change callbacks or layout flags,
 * so setting one only stores a value that a style or template may bind to. The static constructor
 * registers them once with XGroupBox as owner, separately from the same names on the other
 * classes, and each CLR property wraps GetValue and SetValue.
 */
using DORTELIN.XControls;
using Microsoft.Windows.Design.PropertyEditing;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The class XGroupBox represents an extended GroupBox with additional properties like Icon or CornerRadius.
    /// </summary>
    [System.ComponentModel.Description("The class XGroupBox represents an extended GroupBox with additional properties like Icon or CornerRadius.")]
    [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
    public class XGroupBox : GroupBox
    {
        private const string PROPERTY_CATEGORY = "DORTELIN XGroupBox Properties";

        /// <summary>
        /// Assigned only in the static constructor. The XGroupBox owner type keeps these distinct
        /// from XControl's and XExpander's same-named properties, so setters and bindings must name
        /// the XGroupBox property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty;
        public static readonly DependencyProperty HighlightCornerRadiusProperty;
        public static readonly DependencyProperty HighlightBorderThicknessProperty;
        public static readonly DependencyProperty HighlightBorderBrushProperty;
        public static readonly DependencyProperty TextDropShadowColorProperty;
        public static readonly DependencyProperty FocusColorProperty;
        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty AdditionalHeaderProperty;

        /// <summary>
        /// Runs once before the type is first used. Defaults are CornerRadius(0) for both radii,
        /// Thickness(0) for the highlight border, and null for both brushes, Icon and
        /// AdditionalHeader.
        /// </summary>
        static XGroupBox()
        {
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius),
                                                                typeof(XGroupBox),
                                                                new PropertyMetadata(new CornerRadius(0)));
            HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius",
                                                                typeof(CornerRadius),
                                                                typeof(XGroupBox),
                                                                new PropertyMetadata(new CornerRadius(0)));
            HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness",
                                                                typeof(Thickness),
                                                                typeof(XGroupBox),
                                                                new PropertyMetadata(new Thickness(0)));
            HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(System.Windows.Media.Brush), typeof(XGroupBox), new PropertyMetadata(null));
            // This property is typed Brush, not Color. In XAML a color name is converted to a
            // SolidColorBrush.
            TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(System.Windows.Media.Brush), typeof(XGroupBox), new PropertyMetadata(null));
            FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(System.Windows.Media.Brush), typeof(XGroupBox), new PropertyMetadata(null));
            // Typed object, so any value is accepted. It is a separate property from GroupBox's
            // own Header and does not change it.
            IconProperty = DependencyProperty.Register("Icon", typeof(object), typeof(XGroupBox), new PropertyMetadata(null));
            // FrameworkPropertyMetadata with no options gives a null default and no layout
            // invalidation when the value changes.
            AdditionalHeaderProperty = DependencyProperty.Register("AdditionalHeader", typeof(object), typeof(XGroupBox), new FrameworkPropertyMetadata(null));
        }
        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public CornerRadius CornerRadius
        {
            // The unboxing cast cannot fail because Register fixed the type and the default is a
            // CornerRadius. A value that was never set reads CornerRadius(0).
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the HighlightBorderThickness.
        /// </summary>
        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public Thickness HighlightBorderThickness
        {
            // A value that was never set reads Thickness(0), which is zero on all four sides.
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public System.Windows.Media.Brush HighlightBorderBrush
        {
            // The cast passes null through, so an unset brush reads as null.
            get { return (System.Windows.Media.Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the text drop shadow.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the text drop shadow.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public System.Windows.Media.Brush TextDropShadowColor
        {
            get { return (System.Windows.Media.Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the focus border.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public System.Windows.Media.Brush FocusColor
        {
            get { return (System.Windows.Media.Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }
        /// <summary>
        /// Gets or sets the IconProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the IconProperty.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public object Icon
        {
            // Returns the stored object as is, or null if nothing was set.
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        /// <summary>
        /// Gets or sets additional header content.
        /// </summary>
        [AlternateContentProperty]
        [System.ComponentModel.Description("Gets or sets additional header content.")]
        [System.ComponentModel.Category("DORTELIN XGroupBox Properties")]
        public object AdditionalHeader
        {
            // The AlternateContentProperty attribute above is design-time metadata. The accessors
            // behave like every other wrapper here.
            get { return GetValue(AdditionalHeaderProperty); }
            set { SetValue(AdditionalHeaderProperty, value); }
        }
    }
}
