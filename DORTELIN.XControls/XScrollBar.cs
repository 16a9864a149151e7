/*
 * Adds four appearance values to a standard scroll bar: two corner radii, a highlight border
 * thickness and a highlight border brush. Each property keeps no field of its own; the getters and
 * setters read and write the registered dependency properties, so styles, bindings and templates
 * can supply the values. No property has a change callback, so the class itself never reacts to a
 * new value.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    public class XScrollBar : System.Windows.Controls.Primitives.ScrollBar
    {
        /// <summary>
        /// Used by every Category attribute below, so the designer's property grid groups these
        /// four properties under one heading.
        /// </summary>
        private const String PROPERTY_CATEGORY = "DORTELIN XScrollBar Properties";

        /// <summary>
        /// Identifies the XScrollBar.CornerRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XScrollBar), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XScrollBar.HighlightCornerRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XScrollBar), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XScrollBar.HighlightBorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XScrollBar), new PropertyMetadata(new Thickness(0d)));

        /// <summary>
        /// Identifies the XScrollBar.HighlightBorderBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XScrollBar), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [Description("Gets or sets the CornerRadius."),
        Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            // The cast cannot fail for stored values, because the property is registered with type
            // CornerRadius; with nothing set it returns the registered default of 0 on every
            // corner.
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            // SetValue stores a local value, which takes precedence over values a style supplies.
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [Description("Gets or sets the HightligtCornerRadius."),
        Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            // Same pattern as CornerRadius, with its own separate default of 0.
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }

        /// <summary>
        ///  Gets or sets the HighlightBorderThickness.
        /// </summary>
        [Description(" Gets or sets the HighlightBorderThickness."),
        Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            // Unset, this returns the registered default, a thickness of 0 on all four sides.
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }

        /// <summary>
        ///  Gets or sets the HighlightBorderBrushProperty.
        ///	</summary>
        [Description("Gets or sets the HighlightBorderBrushProperty."),
        Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            // Registered without a default value, so this returns null until a brush is set or
            // supplied by a style.
            get { return (Brush)GetValue(HighlightBorderBrushProperty); }
            // No validation is registered, so null can be stored here.
            set { SetValue(HighlightBorderBrushProperty, value); }
        }
    }
}
