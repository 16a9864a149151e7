/*
 * Extends the WPF CheckBox with styling values held as dependency properties and gives it its own
 * toggle order. Each CLR property only wraps GetValue and SetValue on its registered field, so
 * values from XAML, styles, bindings and templates share one store and a template can read them
 * back. The only behaviour change is OnToggle, which steps through checked, unchecked and, when
 * IsThreeState is on, indeterminate in a fixed cycle.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The Description and Category attributes only feed designer property grids; the category text
    /// matches PROPERTY_CATEGORY so the class and its members are grouped together.
    /// </summary>
    [System.ComponentModel.Description("The class XCheckBox represents an extended CheckBox with additional properties like Icon or CornerRadius.")]
    [System.ComponentModel.Category("DORTELIN XCheckBox Properties")]
    public class XCheckBox : System.Windows.Controls.CheckBox
    {
        #region Dependency Properties

        /// <summary>
        /// Registered with a default of CornerRadius(0.0), so corners stay square until a style or
        /// caller sets a value; the getter's cast matches the registered type.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XCheckBox), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// Same zero default as CornerRadius but stored separately, so the highlight corners can
        /// differ from the outer corners.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XCheckBox), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// Defaults to Thickness(0), a zero-width highlight border until something sets it.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XCheckBox), new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// No default is given in the registration, so the value is null until a style or caller
        /// supplies a brush.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XCheckBox));

        /// <summary>
        /// Typed as Brush although named a color, so callers must pass a Brush such as a
        /// SolidColorBrush; SetValue rejects a plain Color for this property.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XCheckBox));

        public static readonly DependencyProperty FocusColorProperty =
          DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XCheckBox));

        /// <summary>
        /// Typed as object so any content, such as an image, a shape or a string, can be assigned;
        /// the default is null.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(object), typeof(XCheckBox));

        /// <summary>
        /// Stored apart from Icon so the checked state can carry its own value; nothing in this
        /// class chooses between the two.
        /// </summary>
        public static readonly DependencyProperty IconCheckedProperty =
            DependencyProperty.Register("IconChecked", typeof(object), typeof(XCheckBox));


        /// <summary>
        /// The null PropertyChangedCallback means no handler runs when the value changes; the
        /// default is null.
        /// </summary>
        public static readonly DependencyProperty SubContentProperty =
            DependencyProperty.Register("SubContent", typeof(Object), typeof(XCheckBox), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Default false; the metadata sets no layout or render flags, so a change alone triggers
        /// no re-measure or redraw.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(Boolean), typeof(XCheckBox), new FrameworkPropertyMetadata(false));

        #endregion

        #region Normal Properties

        #region Category
        /// <summary>
        /// Repeats the class-level category text so designer grouping stays consistent.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN XCheckBox Properties";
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

        [System.ComponentModel.Description("Gets or sets the IconCheckedProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public object IconChecked
        {
            get { return (Object)this.GetValue(IconCheckedProperty); }
            set { this.SetValue(IconCheckedProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets a sub content.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        [Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty()]
        public Object SubContent
        {
            get { return (Object)this.GetValue(SubContentProperty); }
            set { this.SetValue(SubContentProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the read only state.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public bool IsReadOnly
        {
            get { return (bool)this.GetValue(IsReadOnlyProperty); }
            set { this.SetValue(IsReadOnlyProperty, value); }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Replaces the base toggle order. With IsThreeState on, clicks cycle true, false, null,
        /// true; with it off, the value alternates between true and false.
        /// </summary>
        protected override void OnToggle()
        {
            if (this.IsChecked == true)
            {
                this.IsChecked = false;
            }
            else if (this.IsChecked == false)
            {
                // The casts to bool? are needed because the conditional operator must find a
                // common type for null and true.
                this.IsChecked = IsThreeState ? (bool?)null : (bool?)true;
            }
            else
            {
                // Reached only when IsChecked is null, either from the step above or from a caller
                // setting null directly even while IsThreeState is off; either way the next toggle
                // checks the box.
                this.IsChecked = true;
            }
        }
        #endregion
    }
}
