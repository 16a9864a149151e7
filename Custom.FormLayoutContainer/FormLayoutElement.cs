using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Custom.FormLayoutContainer
{
    /// <summary>
    /// Class FormLayoutElement represents a row within a vertical form (FormLayoutContainer).
    /// </summary>
    [Description("The class FormLayoutElement represents a row within a vertical form (FormLayoutContainer). Powered by Dortelin.")]
    [ContentProperty("Control")]
    public class FormLayoutElement : Control
    {
        /// <summary>
        /// Groups the public properties of this row type under one category in the designer's
        /// property grid.
        /// </summary>
        private const string PROPERTY_CATEGORY = "Dortelin FormLayoutElement Properties";

        /// <summary>
        /// Typed as object so the label can be a string or any UI element. The null default leaves
        /// the label with no content.
        /// </summary>
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(FormLayoutElement), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// Because ContentProperty names "Control", child content written directly inside a
        /// FormLayoutElement in XAML is assigned here. Renaming this property requires updating
        /// that attribute too.
        /// </summary>
        public static readonly DependencyProperty ControlProperty = DependencyProperty.Register("Control", typeof(object), typeof(FormLayoutElement), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// A zero default means the label gets no extra spacing unless it is set per row.
        /// </summary>
        public static readonly DependencyProperty LabelMarginProperty = DependencyProperty.Register("LabelMargin", typeof(Thickness), typeof(FormLayoutElement), new FrameworkPropertyMetadata(new Thickness(0)));
        /// <summary>
        /// A zero default means the input gets no extra spacing unless it is set per row.
        /// </summary>
        public static readonly DependencyProperty ControlMarginProperty = DependencyProperty.Register("ControlMargin", typeof(Thickness), typeof(FormLayoutElement), new FrameworkPropertyMetadata(new Thickness(0)));
        /// <summary>
        /// Centered by default, so a label lines up with a single-line input of a different height.
        /// </summary>
        public static readonly DependencyProperty LabelVerticalAlignmentProperty = DependencyProperty.Register("LabelVerticalAlignment", typeof(VerticalAlignment), typeof(FormLayoutElement), new FrameworkPropertyMetadata(VerticalAlignment.Center));
        /// <summary>
        /// Centered by default, matching the label so that both stay aligned within the row.
        /// </summary>
        public static readonly DependencyProperty ControlVerticalAlignmentProperty = DependencyProperty.Register("ControlVerticalAlignment", typeof(VerticalAlignment), typeof(FormLayoutElement), new FrameworkPropertyMetadata(VerticalAlignment.Center));
        /// <summary>
        /// Right-aligned by default, so label text sits against the input column.
        /// </summary>
        public static readonly DependencyProperty LabelHorizontalAlignmentProperty = DependencyProperty.Register("LabelHorizontalAlignment", typeof(HorizontalAlignment), typeof(FormLayoutElement), new FrameworkPropertyMetadata(HorizontalAlignment.Right));
        /// <summary>
        /// Stretch by default, so the input fills the remaining width of the row.
        /// </summary>
        public static readonly DependencyProperty ControlHorizontalAlignmentProperty = DependencyProperty.Register("ControlHorizontalAlignment", typeof(HorizontalAlignment), typeof(FormLayoutElement), new FrameworkPropertyMetadata(HorizontalAlignment.Stretch));
        /// <summary>
        /// False by default, so a row shows the required marker only when it is turned on
        /// explicitly.
        /// </summary>
        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register("IsRequired", typeof(bool), typeof(FormLayoutElement), new FrameworkPropertyMetadata(false));



        /// <summary>
        /// Initializes the <see cref="FormLayoutElement"/> class.
        /// </summary>
        static FormLayoutElement()
        {
            // Makes WPF look up the default style keyed by this type. Without this line the row
            // uses the plain Control style and shows nothing.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FormLayoutElement), new FrameworkPropertyMetadata(typeof(FormLayoutElement)));
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        [Description("Gets or sets the label.")]
        [Category(PROPERTY_CATEGORY)]
        [Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty]
        public object Label
        {
            // Values come back exactly as stored, including null when no label was set.
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Gets the form control.
        /// </summary>
        [Description("Gets or sets the form control.")]
        [Category(PROPERTY_CATEGORY)]
        public object Control
        {
            // Values come back exactly as stored, including null when a row was declared without
            // content.
            get { return GetValue(ControlProperty); }
            set { SetValue(ControlProperty, value); }
        }

        /// <summary>
        /// Gets or sets the margin of the label.
        /// </summary>
        /// <value>
        /// The margin of the label.
        /// </value>
        [Description("Gets or sets the margin of the label.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness LabelMargin
        {
            get { return (Thickness)GetValue(LabelMarginProperty); }
            set { SetValue(LabelMarginProperty, value); }
        }

        /// <summary>
        /// Gets or sets the margin of the form control.
        /// </summary>
        /// <value>
        /// The margin of the form control.
        /// </value>
        [Description("Gets or sets the margin of the form control.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness ControlMargin
        {
            get { return (Thickness)GetValue(ControlMarginProperty); }
            set { SetValue(ControlMarginProperty, value); }
        }

        /// <summary>
        /// Gets or sets the vertical alignment of the label.
        /// </summary>
        /// <value>
        /// The vertical alignment of the label.
        /// </value>
        [Description("Gets or sets the vertical alignment of the label.")]
        [Category(PROPERTY_CATEGORY)]
        public VerticalAlignment LabelVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(LabelVerticalAlignmentProperty); }
            set { SetValue(LabelVerticalAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the vertical alignment of the control.
        /// </summary>
        /// <value>
        /// The vertical alignment of the control.
        /// </value>
        [Description("Gets or sets the vertical alignment of the control.")]
        [Category(PROPERTY_CATEGORY)]
        public VerticalAlignment ControlVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(ControlVerticalAlignmentProperty); }
            set { SetValue(ControlVerticalAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal alignment of the label.
        /// </summary>
        /// <value>
        /// The horizontal alignment of the label.
        /// </value>
        [Description("Gets or sets the horizontal alignment of the label.")]
        [Category(PROPERTY_CATEGORY)]
        public HorizontalAlignment LabelHorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(LabelHorizontalAlignmentProperty); }
            set { SetValue(LabelHorizontalAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal alignment of the control.
        /// </summary>
        /// <value>
        /// The horizontal alignment of the control.
        /// </value>
        [Description("Gets or sets the horizontal alignment of the control.")]
        [Category(PROPERTY_CATEGORY)]
        public HorizontalAlignment ControlHorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(ControlHorizontalAlignmentProperty); }
            set { SetValue(ControlHorizontalAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the is required.
        /// </summary>
        [Description("Gets or sets the is required.")]
        [Category(PROPERTY_CATEGORY)]
        public bool IsRequired
        {
            // The cast cannot fail, because the property is registered as bool with a false
            // default.
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }
    }
}
