using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    /// <summary>
    /// This is a text box whose template draws extra decorations. Watermark, Icon, IsMandatory and
    /// IsHelpAvailable are plain storage that the template reads; no logic here acts on them.
    /// </summary>
    public class XTextBox : TextBox
    {
        #region ---------- Constants ----------

        private const string PROPERTY_CATEGORY = "DORTELIN XTextBox Properties";

        #endregion

        #region ---------- Dependency Properties ----------

        /// <summary>
        /// Identifies the <see cref="CornerRadius"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(XTextBox),
                new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightCornerRadius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register(
                "HighlightCornerRadius",
                typeof(CornerRadius),
                typeof(XTextBox),
                new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightBorderThickness"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register(
                "HighlightBorderThickness",
                typeof(Thickness),
                typeof(XTextBox),
                new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightBorderBrush"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register(
                "HighlightBorderBrush",
                typeof(Brush),
                typeof(XTextBox),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="TextDropShadowColor"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register(
                "TextDropShadowColor",
                typeof(Brush),
                typeof(XTextBox),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="FocusColor"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty =
            DependencyProperty.Register(
                "FocusColor",
                typeof(Brush),
                typeof(XTextBox),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="Icon"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(
                "Icon",
                typeof(object),
                typeof(XTextBox),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="Watermark"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(
                "Watermark",
                typeof(object),
                typeof(XTextBox),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="IsMandatory"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsMandatoryProperty =
            DependencyProperty.Register(
                "IsMandatory",
                typeof(bool),
                typeof(XTextBox),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="IsHelpAvailable"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsHelpAvailableProperty =
            DependencyProperty.Register(
                "IsHelpAvailable",
                typeof(bool),
                typeof(XTextBox),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="WatermarkOpacity"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty WatermarkOpacityProperty =
            DependencyProperty.Register(
                "WatermarkOpacity",
                typeof(double),
                typeof(XTextBox),
                new FrameworkPropertyMetadata(1.0));

        #endregion

        #region ---------- Public Properties ----------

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
        /// Gets or sets the Icon on a Control.
        /// </summary>
        [Description("Gets or sets the IconProperty."),
         Category(PROPERTY_CATEGORY)]
        public object Icon
        {
            get { return (object)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Watermark on a Control.
        /// </summary>
        [Description("Gets or sets the WatermarkProperty."),
         Category(PROPERTY_CATEGORY)]
        public object Watermark
        {
            // The watermark content is stored as given and not copied. One UIElement instance
            // placed in two text boxes will fail, because a visual can have only one parent.
            get { return (object)GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }

        /// <summary>
        /// Gets or sets the IsMandatory on a Control.
        /// </summary>
        [Description("Gets or sets the is mandatory property."),
         Category(PROPERTY_CATEGORY)]
        public bool IsMandatory
        {
            // Setting IsMandatory only changes appearance. Validation must be done elsewhere.
            get { return (bool)GetValue(IsMandatoryProperty); }
            set { SetValue(IsMandatoryProperty, value); }
        }

        /// <summary>
        /// Gets or sets the IsHelpAvailable on a Control.
        /// </summary>
        [Description("Gets or sets the is help available property."),
         Category(PROPERTY_CATEGORY)]
        public bool IsHelpAvailable
        {
            get { return (bool)GetValue(IsHelpAvailableProperty); }
            set { SetValue(IsHelpAvailableProperty, value); }
        }

        /// <summary>
        /// Gets or sets the WatermarkOpacity on a Control.
        /// </summary>
        [Description("Gets or sets the watermark opacity."),
         Category(PROPERTY_CATEGORY)]
        public double WatermarkOpacity
        {
            // WatermarkOpacity sets only the watermark's transparency. The control's own Opacity
            // still multiplies with it, so 0.5 inside a control at 0.5 shows at 0.25.
            get { return (double)GetValue(WatermarkOpacityProperty); }
            set { SetValue(WatermarkOpacityProperty, value); }
        }

        #endregion
    }
}
