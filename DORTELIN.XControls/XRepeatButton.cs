using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Windows.Design.PropertyEditing;
using System.Windows.Controls.Primitives;

namespace DORTELIN.XControls
{
    /// <summary>
    /// Repeat button with corner, highlight, shadow and focus styling, plus an icon and a second
    /// content slot. It keeps RepeatButton's behaviour of firing Click again while held down.
    /// </summary>
    public class XRepeatButton : RepeatButton
    {
        /// <summary>
        /// Designer property-grid category for this control's added properties.
        /// </summary>
        private const String PROPERTY_CATEGORY = "DORTELIN XRepeatButton Properties";

        /// <summary>
        /// Identifies the XRepeatButton.CornerRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XRepeatButton), new PropertyMetadata(new CornerRadius(0)));


        /// <summary>
        /// Identifies the XRepeatButton.HighlightCornerRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XRepeatButton), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XRepeatButton.HighlightBorderThickness dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XRepeatButton), new PropertyMetadata(new Thickness(0d)));

        /// <summary>
        /// Identifies the XRepeatButton.HighlightBorderBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XRepeatButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the XRepeatButton.TextDropShadowColor dependency property.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XRepeatButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the XRepeatButton.FocusColor dependency property.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XRepeatButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the <see cref="SubContent"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SubContentProperty = DependencyProperty.Register("SubContent", typeof(object), typeof(XRepeatButton), new FrameworkPropertyMetadata((PropertyChangedCallback)null));


        /// <summary>
        /// This property lacks the identifier summary the others carry, but it is registered the
        /// same way, with a null default and no change callback.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(object), typeof(XRepeatButton), new PropertyMetadata((PropertyChangedCallback)null));


        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [Description("Gets or sets the CornerRadius."),
        Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            // Defaults to CornerRadius(0), so corners stay square unless set.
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
            // Thickness(0d) is the same zero thickness as Thickness(0) in the other controls.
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
            // Null by default, so no highlight border is painted until a brush is given.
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
            // Accepts any object; it is displayed only where the template places it.
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Gets or sets a sub content.
        /// </summary>
        [Description("Gets or sets a sub content."),
        Category(PROPERTY_CATEGORY)]
        [AlternateContentProperty]
        public object SubContent
        {
            // AlternateContentProperty lets the designer edit this as an extra content area next
            // to Content.
            get { return GetValue(SubContentProperty); }
            set { SetValue(SubContentProperty, value); }
        }

    }
}
