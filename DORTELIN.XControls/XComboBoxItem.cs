/*
 * Extends the WPF ComboBoxItem with styling dependency properties and a read-only ElementPosition
 * that records where the item sits among its siblings. The public ElementPosition property cannot
 * be assigned from outside, because its setter is protected internal and writes through
 * ElementPositionPropertyKey. Code that holds the item only as IElementPositon calls
 * _SetElementPosition instead, which forwards to that setter. The styling properties are plain
 * stores, with zero defaults for radius and thickness and null for brushes.
 */
using System.Windows;
using System.Windows.Media;
using DORTELIN.XControls.Enum;
using DORTELIN.XControls.ElementPositioner;

namespace DORTELIN.XControls
{
    /// <summary>
    /// Implementing IElementPositon lets code that positions elements update this item through the
    /// interface without knowing its concrete type.
    /// </summary>
    [System.ComponentModel.Description("The class XComboBoxItem represents an extended ComboBoxItem. This class also implements IElementPositon for getting a position within a items control.")]
    [System.ComponentModel.Category("DORTELIN XComboBoxItem Properties")]
    public class XComboBoxItem : System.Windows.Controls.ComboBoxItem, IElementPositon
    {
        #region Dependency Properties

        /// <summary>
        /// Default CornerRadius(0.0), giving square corners until set.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XComboBoxItem), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// The new modifier hides any member of the same name inherited from the base; this
        /// registration is owned by XComboBoxItem, so its values apply only to this type.
        /// </summary>
        public static readonly new DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XComboBoxItem), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// Default Thickness(0), a zero-width highlight border until set.
        /// </summary>
        public static readonly new DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XComboBoxItem), new PropertyMetadata(new Thickness(0)));

        public static readonly new DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XComboBoxItem));

        /// <summary>
        /// Typed as Brush, so assigning a Color is rejected by SetValue; the default is null.
        /// </summary>
        public static readonly new DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XComboBoxItem));


        public static readonly new DependencyProperty FocusColorProperty =
             DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XComboBoxItem));

        /// <summary>
        /// RegisterReadOnly returns a key, and only code holding the key can call SetValue; the
        /// default Middle means an item that has not been positioned yet reports Middle.
        /// </summary>
        public static DependencyPropertyKey ElementPositionPropertyKey = DependencyProperty.RegisterReadOnly(
               "ElementPosition", typeof(ElementPosition), typeof(XComboBoxItem), new PropertyMetadata(ElementPosition.Middle)
            );
        /// <summary>
        /// The public identifier taken from the key lets bindings, triggers and GetValue read the
        /// position, while SetValue with this identifier throws because the property is read-only.
        /// </summary>
        public static readonly DependencyProperty ElementPositionProperty =
            ElementPositionPropertyKey.DependencyProperty;
        #endregion

        #region Normal Properties

        #region Category
        private const string PROPERTY_CATEGORY = "DORTELIN XComboBoxItem Properties";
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
        public new CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)this.GetValue(HighlightCornerRadiusProperty); }
            set { this.SetValue(HighlightCornerRadiusProperty, value); }
        }

        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public new Thickness HighlightBorderThickness
        {
            get { return (Thickness)this.GetValue(HighlightBorderThicknessProperty); }
            set { this.SetValue(HighlightBorderThicknessProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public new Brush HighlightBorderBrush
        {
            get { return (Brush)this.GetValue(HighlightBorderBrushProperty); }
            set { this.SetValue(HighlightBorderBrushProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the color of the text drop shadow.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public new Brush TextDropShadowColor
        {
            get { return (Brush)this.GetValue(TextDropShadowColorProperty); }
            set { this.SetValue(TextDropShadowColorProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public new Brush FocusColor
        {
            get { return (Brush)this.GetValue(FocusColorProperty); }
            set { this.SetValue(FocusColorProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the position of the element.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public ElementPosition ElementPosition
        {
            get { return (ElementPosition)this.GetValue(ElementPositionProperty); }
            // Must write through the key, not ElementPositionProperty; protected internal limits
            // direct assignment to this assembly and to derived types.
            protected internal set { this.SetValue(ElementPositionPropertyKey, value); }
        }
        #endregion

        #region IElementPositon
        /// <summary>
        /// Interface entry point that forwards to the restricted setter; it does no validation and
        /// stores whatever ElementPosition value it receives.
        /// </summary>
        public void _SetElementPosition(ElementPosition position)
        {
            this.ElementPosition = position;
        }
        #endregion
    }
}
