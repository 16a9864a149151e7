namespace Custom.MainMenu
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a main menu with custom content in the popup.
    /// </summary>
	[System.ComponentModel.Description("The class MainMenu represents a main menu with custom popup content")]
	public class MainMenu : System.Windows.Controls.ContentControl
	{
        /// <summary>
        /// The name of the category to group the properties in the Properties Panel.
        /// </summary>
        private const string PROPERTY_CATEGORY = "Customer MainMenu Properties";

        /// <summary>
        /// Identifies the <see cref="ButtonContent"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ButtonContentProperty =
            DependencyProperty.Register("ButtonContent",
                typeof(object),
                typeof(MainMenu),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="ButtonContentTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ButtonContentTemplateProperty =
            DependencyProperty.Register("ButtonContentTemplate",
                typeof(DataTemplate),
                typeof(MainMenu),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="Icon"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon",
                typeof(object),
                typeof(MainMenu),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="IsDropDownOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register("IsDropDownOpen",
                typeof(bool),
                typeof(MainMenu),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="MaxDropDownHeight"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxDropDownHeightProperty =
            DependencyProperty.Register("MaxDropDownHeight",
                typeof(double),
                typeof(MainMenu),
                new FrameworkPropertyMetadata(400d));

        /// <summary>
        /// Initializes static members of the <see cref="MainMenu"/> class.
        /// </summary>
        static MainMenu()
        {
            // Without this override the control keeps ContentControl's default style key, so the
            // theme's MainMenu style is never picked up and the button, icon and popup template
            // are not applied; the control then renders as a plain ContentControl.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(MainMenu), new FrameworkPropertyMetadata(typeof(MainMenu)));
        }

		/// <summary>
		/// Gets or sets the button content.
		/// </summary>
		/// <value>
		/// The button content.
		/// </value>
		[System.ComponentModel.Description("Gets or sets the button content.")]
		[System.ComponentModel.Category(PROPERTY_CATEGORY)]
		[Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty]
		public object ButtonContent
        {
            get
            {
                // The value is returned as a plain object so the content can be a string, an
                // element or any data item; when it is not an element, ButtonContentTemplate
                // decides how it is shown.
                return this.GetValue(MainMenu.ButtonContentProperty);
            }

            set
            {
                // Goes through SetValue rather than a field, so designer edits, styles and
                // bindings see the change and the precedence rules of the property system apply.
                this.SetValue(MainMenu.ButtonContentProperty, value);
            }
        }

		/// <summary>
		/// Gets or sets the button content template.
		/// </summary>
		/// <value>
		/// The button content template.
		/// </value>
		[System.ComponentModel.Description("Gets or sets the button content template.")]
		[System.ComponentModel.Category(PROPERTY_CATEGORY)]
		public System.Windows.DataTemplate ButtonContentTemplate
        {
            get
            {
                // The cast is safe because registration fixes the type to DataTemplate, so the
                // value is either null (the default) or a DataTemplate.
                return (System.Windows.DataTemplate)this.GetValue(MainMenu.ButtonContentTemplateProperty);
            }

            set
            {
                this.SetValue(MainMenu.ButtonContentTemplateProperty, value);
            }
        }

		/// <summary>
		/// Gets or sets the Icon.
		/// </summary>
		/// <value>
		/// The Icon.
		/// </value>
		[System.ComponentModel.Description("Gets or sets the Icon.")]
		[System.ComponentModel.Category(PROPERTY_CATEGORY)]
		public object Icon
        {
            get
            {
                // Like ButtonContent, this is typed as object, so any image, element or data item
                // can be placed here.
                return this.GetValue(MainMenu.IconProperty);
            }

            set
            {
                this.SetValue(MainMenu.IconProperty, value);
            }
        }

		/// <summary>
		/// Gets or sets the is dropdown open state.
		/// </summary>
		/// <value>
		/// The is dropdown open state.
		/// </value>
		[System.ComponentModel.Description("Gets or sets the is dropdown open state.")]
		[System.ComponentModel.Category(PROPERTY_CATEGORY)]
		public bool IsDropDownOpen
        {
            get
            {
                // The registered default is false, so the drop-down starts closed and the cast
                // never meets a null.
                return (bool)this.GetValue(MainMenu.IsDropDownOpenProperty);
            }

            set
            {
                // Setting this goes through the dependency property, so bindings, triggers and a
                // template's popup can all follow or drive the open state; a local value set here
                // can replace a one-way binding.
                this.SetValue(MainMenu.IsDropDownOpenProperty, value);
            }
        }

		/// <summary>
		/// Gets or sets the max drop down height.
		/// </summary>
		/// <value>
		/// The max drop down height.
		/// </value>
		[System.ComponentModel.Description("Gets or sets the max drop down height.")]
		[System.ComponentModel.Category(PROPERTY_CATEGORY)]
		public double MaxDropDownHeight
        {
            get
            {
                // The default is 400 device-independent pixels. No coercion or validation is
                // registered, so negative, NaN or infinite values are stored as given.
                return (double)this.GetValue(MainMenu.MaxDropDownHeightProperty);
            }

            set
            {
                this.SetValue(MainMenu.MaxDropDownHeightProperty, value);
            }
        }
    }
}
