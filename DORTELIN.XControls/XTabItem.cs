using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using DORTELIN.XControls.ElementPositioner;

namespace DORTELIN.XControls
{
    /// <summary>
    /// This tab item implements IElementPositon, so a positioner can report the item's place among
    /// its sibling tabs. That place is exposed as the read-only ElementPosition.
    /// </summary>
    public class XTabItem : System.Windows.Controls.TabItem, IElementPositon
    {
        #region Constant

        private const string PROPERTY_CATEGORY = "DORTELIN XTabItem Properties";

        #endregion

        #region Dependency Properties

        // ------------------------------------------------------
        // Dependency Properties

        /// <summary>
        /// Identifies the <see cref="CornerRadius"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(XTabItem),
                new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightCornerRadius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register(
                "HighlightCornerRadius",
                typeof(CornerRadius),
                typeof(XTabItem),
                new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightBorderThickness"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register(
                "HighlightBorderThickness",
                typeof(Thickness),
                typeof(XTabItem),
                new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightBorderBrush"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register(
                "HighlightBorderBrush",
                typeof(Brush),
                typeof(XTabItem),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="TextDropShadowColor"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register(
                "TextDropShadowColor",
                typeof(Brush),
                typeof(XTabItem),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="FocusColor"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty =
            DependencyProperty.Register(
                "FocusColor",
                typeof(Brush),
                typeof(XTabItem),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="ElementPosition"/> dependency property key.
        /// </summary>
        public static DependencyPropertyKey ElementPositionPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "ElementPosition",
                typeof(Enum.ElementPosition),
                typeof(XTabItem),
                new PropertyMetadata(Enum.ElementPosition.Middle));
        /// <summary>
        /// ElementPosition is read-only to XAML and bindings, and those cannot set it. It changes
        /// only through _SetElementPosition, the protected internal setter, or the public key
        /// field.
        /// </summary>
        public static readonly DependencyProperty ElementPositionProperty = ElementPositionPropertyKey.DependencyProperty;

        #endregion

        #region Dependency Methods

        // ------------------------------------------------------
        // Dependency Methods
        public void _SetElementPosition(Enum.ElementPosition position)
        {
            // This is the public entry point for the interface caller. It routes through the
            // restricted setter, so outside code never needs the property key.
            ElementPosition = position;
        }

        #endregion

        #region Public Properties

        // ------------------------------------------------------
        // Public Properties

        /// <summary>
        /// Gets or sets the CornerRadius on a Control.
        /// </summary>
        [Description("Gets or sets the CornerRadius."),
         Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HighlightCornerRadius on a Control.
        /// </summary>
        [Description("Gets or sets the HightligtCornerRadius."),
         Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HighlighBorderThickness on a Control.
        /// </summary>
        [Description(
            " Gets or sets the HighlightBorderThickness."),
         Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HighlighBorderBrush on a Control.
        /// </summary>
        [Description("Gets or sets the HighlightBorderBrushProperty."),
         Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the TextDropShadowColor on a Control.
        /// </summary>
        [Description("Gets or sets the color of the text drop shadow."),
         Category(PROPERTY_CATEGORY)]
        public Brush TextDropShadowColor
        {
            get { return (Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the FocusColor on a Control.
        /// </summary>
        [Description("Gets or sets the color of the focus border."),
         Category(PROPERTY_CATEGORY)]
        public Brush FocusColor
        {
            get { return (Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ElementPosition on a Control.
        /// </summary>
        [Description("Gets or sets the position of the element."),
         Category(PROPERTY_CATEGORY)]
        public Enum.ElementPosition ElementPosition
        {
            // Until a positioner assigns a value, this reads Middle, the registered default.
            get { return (Enum.ElementPosition)GetValue(ElementPositionProperty); }
            // The setter writes through the key, because writing through ElementPositionProperty
            // throws for a read-only property.
            protected internal set { SetValue(ElementPositionPropertyKey, value); }
        }

        #endregion
    }
}
