/*
 * Extends the WPF ContentControl with styling values and shadow settings stored as dependency
 * properties for styles and templates to consume. It adds no behaviour: each CLR property reads
 * and writes its registered field through GetValue and SetValue, so values from XAML, styles and
 * bindings share one store. Defaults are zero for the radii and thickness, null for the brushes,
 * icon and sub content, false for IsShadowVisible and 1.0 for ShadowOpacity.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The Description and Category attributes group the class and its members in designer property
    /// grids under the same text as PROPERTY_CATEGORY.
    /// </summary>
    [System.ComponentModel.Description("The class XContentControl represents an extended ContentControl with additional properties like Icon or CornerRadius.")]
    [System.ComponentModel.Category("DORTELIN XContentControl Properties")]
    public class XContentControl : System.Windows.Controls.ContentControl
    {
        #region Dependency Properties

        /// <summary>
        /// Default CornerRadius(0.0), so corners stay square until set.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XContentControl), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// Stored separately from CornerRadius, with the same zero default, so the highlight shape
        /// can differ from the outer shape.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XContentControl), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// Default Thickness(0), a zero-width highlight border until set.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XContentControl), new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// No default in the registration, so the brush is null until supplied.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XContentControl));

        /// <summary>
        /// Typed as Brush despite the name; passing a Color to SetValue throws because the value
        /// does not match the registered type.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XContentControl));

        /// <summary>
        /// Brush-typed with a null default, like the other brush properties here.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty =
         DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XContentControl));


        /// <summary>
        /// Typed as object so any content can serve as the icon; the default is null.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(object), typeof(XContentControl));



        /// <summary>
        /// The null PropertyChangedCallback means no handler runs on change; the default is null.
        /// </summary>
        public static readonly DependencyProperty SubContentProperty =
            DependencyProperty.Register("SubContent", typeof(Object), typeof(XContentControl), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Default false, so the shadow is off until set; the metadata has no layout or render
        /// flags, so a change alone causes no re-layout and any visible effect comes from whatever
        /// reads the value.
        /// </summary>
        public static readonly DependencyProperty IsShadowVisibleProperty =
            DependencyProperty.Register("IsShadowVisible", typeof(bool), typeof(XContentControl), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Default 1.0, fully opaque; there is no coerce or validate callback, so a value outside 0
        /// to 1, such as 1.5 or -0.2, is stored unchanged.
        /// </summary>
        public static readonly DependencyProperty ShadowOpacityProperty =
            DependencyProperty.Register("ShadowOpacity", typeof(double), typeof(XContentControl), new FrameworkPropertyMetadata(1.0));
        #endregion

        #region Normal Properties

        #region Category
        /// <summary>
        /// Keeps member categories in line with the class-level Category attribute.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN XContentControl Properties";
        #endregion

        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }


        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)this.GetValue(HighlightCornerRadiusProperty); }
            set { this.SetValue(HighlightCornerRadiusProperty, value); }
        }

        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)this.GetValue(HighlightBorderThicknessProperty); }
            set { this.SetValue(HighlightBorderThicknessProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush)this.GetValue(HighlightBorderBrushProperty); }
            set { this.SetValue(HighlightBorderBrushProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the color of the text drop shadow.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush TextDropShadowColor
        {
            get { return (Brush)this.GetValue(TextDropShadowColorProperty); }
            set { this.SetValue(TextDropShadowColorProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush FocusColor
        {
            get { return (Brush)this.GetValue(FocusColorProperty); }
            set { this.SetValue(FocusColorProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the IconProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public object Icon
        {
            get { return (Object)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        /// <summary>
        /// AlternateContentProperty marks SubContent for the designer as a second content slot
        /// alongside Content.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets a sub content.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        [Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty()]
        public Object SubContent
        {
            get { return (Object)this.GetValue(SubContentProperty); }
            set { this.SetValue(SubContentProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the shadow visibility.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public bool IsShadowVisible
        {
            // The unboxing cast to bool matches the registered type, so a value from any source
            // reads back as a bool.
            get { return (bool)this.GetValue(IsShadowVisibleProperty); }
            set { this.SetValue(IsShadowVisibleProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the shadow opacity.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public double ShadowOpacity
        {
            // Returns the stored double as given; with the default, an unset control reads 1.0.
            get { return (double)this.GetValue(ShadowOpacityProperty); }
            set { this.SetValue(ShadowOpacityProperty, value); }
        }
        #endregion
    }
}
