using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Custom.FormLayoutContainer
{
    /// <summary>
    /// Class FormLayoutContainer represents a vertical form. FormLayoutElement is used as item wrapper.
    /// </summary>
    [Description("The class FormLayoutContainer represents a vertical form. FormLayoutElement is used as item wrapper. Powered by Dortelin.")]
    [TemplatePart(Name = "PART_Panel", Type = typeof(Panel))]
    public class FormLayoutContainer : ItemsControl
    {
        /// <summary>
        /// Groups the public properties of this control under one category in the designer's
        /// property grid. Every property below must use this constant to appear in that group.
        /// </summary>
        private const string PROPERTY_CATEGORY = "Dortelin FormLayoutContainer Properties";

        /// <summary>
        /// Default gap is 10 device-independent units. No validation callback is registered, so any
        /// double is stored as given, including zero or a negative value.
        /// </summary>
        public static readonly DependencyProperty LabelControlMarginProperty = DependencyProperty.Register("LabelControlMargin", typeof(double), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(10.0));
        /// <summary>
        /// Typed as object so the header can be plain text or arbitrary UI content. The null
        /// default leaves the header with no content.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// A zero radius on every corner gives square corners by default.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(new CornerRadius(0)));
        /// <summary>
        /// Kept separate from CornerRadius so the highlight border can be rounded differently from
        /// the main outline. It also defaults to square corners.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(new CornerRadius(0)));
        /// <summary>
        /// Zero thickness on every side gives the highlight border no width by default, whatever
        /// HighlightBorderBrush is set to.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(new Thickness(0)));
        /// <summary>
        /// The null default means no icon image.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// The null default gives the highlight border no brush.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(FormLayoutContainer), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Initializes the <see cref="FormLayoutContainer"/> class.
        /// </summary>
        static FormLayoutContainer()
        {
            // Makes WPF look up the default style keyed by this type instead of the ItemsControl
            // style. Removing this line leaves the control without its own template.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FormLayoutContainer), new FrameworkPropertyMetadata(typeof(FormLayoutContainer)));
        }

        /// <summary>
        /// Determines whether the specified item is its own container.
        /// </summary>
        /// <param name="item">The item to test.</param>
        /// <returns>True if the item is a <see cref="FormLayoutElement"/>; otherwise, false.</returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // An item that is already a FormLayoutElement is placed in the panel as is. Any other
            // item gets a generated wrapper from GetContainerForItemOverride, so rows can be
            // declared directly or produced from bound data.
            return item is FormLayoutElement;
        }

        /// <summary>
        /// Creates the container used to display an item.
        /// </summary>
        /// <returns>A new <see cref="FormLayoutElement"/>.</returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Each item that is not already a FormLayoutElement gets a new wrapper. The wrapper
            // starts with the default margins and alignments declared on FormLayoutElement.
            return new FormLayoutElement();
        }

        /// <summary>
        /// Gets or sets the margin between label and control.
        /// </summary>
        /// <value>
        /// The margin between label and control.
        /// </value>
        [Description("Gets or sets the margin between label and control.")]
        [Category(PROPERTY_CATEGORY)]
        public double LabelControlMargin
        {
            // The CLR wrapper only forwards to the dependency property. Bindings and styles set
            // the value through the registered property and bypass this accessor, so logic added
            // here would not run for them.
            get { return (double)GetValue(LabelControlMarginProperty); }
            set { SetValue(LabelControlMarginProperty, value); }
        }

        /// <summary>
        /// form Header
        /// </summary>
        [Description("Gets or sets the form header.")]
        [Category(PROPERTY_CATEGORY)]
        [Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty]
        public object Header
        {
            // Values come back exactly as stored, including null when no header was set.
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [Description("Gets or sets the CornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [Description("Gets or sets the HightligtCornerRadius.")]
        [Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HighlightBorderThickness.
        /// </summary>
        [Description(" Gets or sets the HighlightBorderThickness.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }
        /// <summary>
        /// Gets or sets the Icon .
        /// </summary>
        [Description("Gets or sets the IconProperty.")]
        [Category(PROPERTY_CATEGORY)]
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [Description("Gets or sets the HighlightBorderBrushProperty.")]
        [Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }
    }
}
