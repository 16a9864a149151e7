using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Windows.Design.PropertyEditing;

namespace DORTELIN.XControls
{
    /// <summary>
    /// Radio button with corner, highlight, shadow and focus styling. It also has separate icons
    /// for the checked and unchecked state, plus two extra content slots. Like the other controls,
    /// these values show only when the template binds to them.
    /// </summary>
    public class XRadioButton : RadioButton
    {
        /// <summary>
        /// Groups these properties under one heading in the designer's property grid.
        /// </summary>
        private const String PROPERTY_CATEGORY = "DORTELIN XRadioButton Properties";

        /// <summary>
        /// Identifies the XRadioButton.CornerRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XRadioButton), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XRadioButton.HighlightCornerRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XRadioButton), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XRadioButton.HighlightBorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XRadioButton), new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Identifies the XRadioButton.HighlightBorderBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XRadioButton), new PropertyMetadata((PropertyChangedCallback)null));


        /// <summary>
        /// Identifies the XRadioButton.TextDropShadowColor dependency property.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XRadioButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the XRadioButton.FocusColor dependency property.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XRadioButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the <see cref="Icon"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(object), typeof(XRadioButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the <see cref="IconChecked"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IconCheckedProperty = DependencyProperty.Register("IconChecked", typeof(object), typeof(XRadioButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the <see cref="SubContent"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SubContentProperty = DependencyProperty.Register("SubContent", typeof(object), typeof(XRadioButton), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the <see cref="OverflowContent"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty OverflowContentProperty = DependencyProperty.Register("OverflowContent", typeof(object), typeof(XRadioButton), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [Description("Gets or sets the CornerRadius."),
        Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            // Defaults to CornerRadius(0).
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [Description("Gets or sets the HightligtCornerRadius."),
        Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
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
            // Defaults to Thickness(0), so the highlight border is invisible until set.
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
            // Brush properties default to null; a template bound to one draws nothing until it is
            // given a value.
            get { return (Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the color of the text drop shadow.
        /// </summary>
        [Description("Gets or sets the color of the text drop shadow."),
        Category(PROPERTY_CATEGORY)]
        public Brush TextDropShadowColor
        {
            get { return (Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the color of the focus border.
        /// </summary>
        [Description("Gets or sets the color of the focus border."),
        Category(PROPERTY_CATEGORY)]
        public Brush FocusColor
        {
            get { return (Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the IconProperty.
        /// </summary>
        [Description("Gets or sets the IconProperty."),
        Category(PROPERTY_CATEGORY)]
        public object Icon
        {
            // Typed as object, so any content can be given, such as an image, a shape or text. It
            // is shown only where the template places it.
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Gets or sets the IconCheckedProperty.
        /// </summary>
        [Description("Gets or sets the IconCheckedProperty."),
        Category(PROPERTY_CATEGORY)]
        public object IconChecked
        {
            // This property is kept apart from Icon, so a template can switch between the two on
            // IsChecked. Nothing in this class falls back to Icon when this is null.
            get { return GetValue(IconCheckedProperty); }
            set { SetValue(IconCheckedProperty, value); }
        }

        /// <summary>
        /// Gets or sets a sub content.
        /// </summary>
        [Description("Gets or sets a sub content."),
        Category(PROPERTY_CATEGORY)]
        [AlternateContentProperty]
        public object SubContent
        {
            // AlternateContentProperty makes the designer treat this as a second content slot, so
            // it can be edited like Content.
            get { return GetValue(SubContentProperty); }
            set { SetValue(SubContentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the overflow content.
        /// </summary>
        [Description("Gets or sets the overflow content."),
        Category(PROPERTY_CATEGORY)]
        public object OverflowContent
        {
            // This property does not carry AlternateContentProperty, unlike SubContent, so the
            // designer offers no content editing for it.
            get { return GetValue(OverflowContentProperty); }
            set { SetValue(OverflowContentProperty, value); }
        }
    }
}
