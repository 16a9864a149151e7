using DORTELIN.XControls.Enum;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace  DORTELIN.XControls
{
    /// <summary>
    /// Lists entry with settable corners, highlight border, text shadow and focus brushes, and a
    /// read-only record of its place in a group. Values take effect only through a control template
    /// that binds to them.
    /// </summary>
    public class XListBoxItem : ListBoxItem, DORTELIN.XControls.ElementPositioner.IElementPositon
    {
        /// <summary>
        /// Category shown in the designer's property grid for every property below.
        /// </summary>
        private const String PROPERTY_CATEGORY = "DORTELIN XListBoxItem Properties";

        /// <summary>
        /// Identifies the XListBoxItem.CornerRadius dependency property.
        /// </summary> 
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XListBoxItem), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XListBoxItem.HighlightCornerRadius dependency property.
        /// </summary> 
        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XListBoxItem), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the XListBoxItem.HighlightBorderThickness dependency property.
        /// </summary> 
        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XListBoxItem), new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Identifies the XListBoxItem.HighlightBorderBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XListBoxItem), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the XListBoxItem.TextDropShadowColor dependency property.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XListBoxItem), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Identifies the XListBoxItem.FocusColor dependency property.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XListBoxItem), new PropertyMetadata((PropertyChangedCallback)null));


        /// <summary>
        /// Registered read-only, so only code holding this key can change ElementPosition. Because
        /// the key is a public static field, any code can still write the value through it. Without
        /// a set value, ElementPosition reads as Middle.
        /// </summary>
        public static DependencyPropertyKey ElementPositionPropertyKey = DependencyProperty.RegisterReadOnly("ElementPosition", typeof(ElementPosition), typeof(XListBoxItem), new PropertyMetadata(ElementPosition.Middle));
 /// <summary>
        /// Identifies the XListBoxItem.ElementPosition dependency property.
        /// </summary>
        public static readonly DependencyProperty ElementPositionProperty = ElementPositionPropertyKey.DependencyProperty;
        /// <summary>
        /// Public entry point through which an outside positioner assigns the group position. The
        /// property setter is protected internal, and this method forwards to it.
        /// </summary>
        public void _SetElementPosition(ElementPosition position)
        {
            // Goes through the setter, which writes with the key. A plain SetValue on
            // ElementPositionProperty would throw because the property is read-only.
            ElementPosition = position;
        }

        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [Description("Gets or sets the CornerRadius."),
        Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            // With no value set, this returns CornerRadius(0), which gives square corners.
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
            // Defaults to Thickness(0), so no highlight border is drawn until this is set.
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
            // Defaults to null, so a template binding to it paints nothing until a brush is given.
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

        #region Dependenciy Properties

        /// <summary>
        /// Gets or sets the position of the element.
        /// </summary>
        [Description("Gets or sets the position of the element."),
        Category(PROPERTY_CATEGORY)]
        public ElementPosition ElementPosition
        {
            get
            {
                return (ElementPosition)GetValue(ElementPositionProperty);
            }
            // Protected internal, so only this assembly and subclasses can assign it. Other
            // callers go through _SetElementPosition.
            protected internal set
            {
                SetValue(ElementPositionPropertyKey, value);
            }
        }
        #endregion
    }
}
