using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The class IconPresenter represents a icon presenter.
    /// Bind a image source or a drawing bursh to the icon property.
    /// </summary>
    [System.ComponentModel.Description("The class IconPresenter represents a icon presenter. Bind a image source or a drawing bursh to the icon property.")]
    public class IconPresenter : System.Windows.Controls.Control
    {
        #region Members

        /// <summary>
        /// This text groups the properties in the designer's property grid.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN IconPresenter Properties";

        /// <summary>
        ///     Defines the CornerRadius Property.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
           DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(IconPresenter),
                                       new PropertyMetadata(new CornerRadius(0)));

        public static readonly DependencyProperty HighlightCornerRadiusProperty =
           DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(IconPresenter),
                                       new PropertyMetadata(new CornerRadius(0)));

        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(IconPresenter),
                                        new PropertyMetadata(new Thickness(0)));

        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register("HighlightBorderBrush", 
                                        typeof(Brush), 
                                        typeof(IconPresenter), new PropertyMetadata(null));

        /// <summary>
        /// Defines the Icon Property.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
           DependencyProperty.Register("Icon", typeof(Object), typeof(IconPresenter), new
               FrameworkPropertyMetadata(null, OnIconChanged));

        /// <summary>
        /// Defines the IconChecked Property.
        /// </summary>
        public static readonly DependencyProperty IconCheckedProperty =
           DependencyProperty.Register("IconChecked", typeof(object), typeof(IconPresenter), new
               FrameworkPropertyMetadata(null, OnCheckedIconChanged));

        /// <summary>
        /// Defines the IsChecked Property.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
           DependencyProperty.Register("IsChecked", typeof(bool?), typeof(IconPresenter), new
               FrameworkPropertyMetadata(false, OnIsCheckedChanged));

        /// <summary>
        /// Defines the Stretch Property.
        /// </summary>
        public static readonly DependencyProperty StretchProperty =
          DependencyProperty.Register("Stretch", typeof(Stretch),
            typeof(IconPresenter), new FrameworkPropertyMetadata(Stretch.Uniform));

        /// <summary>
        /// This is set from PART_ContentPresenter in OnApplyTemplate. It is null when the template
        /// has no part with that name and type, and every icon update then does nothing.
        /// </summary>
        private ContentPresenter presenter;

        /// <summary>
        ///     is used, to block change handlers while the control is not loaded
        /// </summary>
        private bool isLoaded;

        #endregion

        static IconPresenter()
        {
            // Sets the default style key so the control picks up its own default style and
            // template.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(IconPresenter),
                       new FrameworkPropertyMetadata(typeof(IconPresenter)));
        }
        
        public IconPresenter()
        {
            isLoaded = false;

            // set up the icon when loaded
            this.Loaded += IconPresenterLoaded;

            // clear the icon when unloaded
            this.Unloaded += IconPresenterUnloaded;
        }

        #region Event watcher

        /// <summary>
        /// Marks the control as loaded and sets up the icon for the current checked state.
        /// </summary>
        /// <param name="sender">the event sender , with user Loaded event</param>
        /// <param name="e">event args</param>
        private void IconPresenterLoaded(object sender, RoutedEventArgs e)
        {
            // This is set before the presenter check, so later property changes still go through
            // even when the template has no presenter part.
            isLoaded = true;

            // apply template event is sometimes to late
            // result is presenter null exception
            if (presenter == null) this.ApplyTemplate();
            // Without a presenter part there is nowhere to show the icon, so setup stops here.
            if (presenter == null) return;

            // try load resources and set up image by path
            TryLoadResAndSetupIcon(GetIcon(IsCheckedTest(IsChecked)));
        }

        /// <summary>
        ///  clears the presented content
        /// </summary>
        /// <param name="sender">the event sender , with user Unloaded event</param>
        /// <param name="e">event args</param>
        private void IconPresenterUnloaded(object sender, RoutedEventArgs e)
        {
            if (presenter != null) {
                // Dropping the content on unload means the next load builds the icon again from
                // the current properties.
                presenter.Content = null;
            }
            isLoaded = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the presenter.
        /// </summary>
        private ContentPresenter Presenter
        {
            get { return presenter; }
            set { presenter = value; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Presenter = GetTemplateChild("PART_ContentPresenter") as ContentPresenter;
        }

        /// <summary>
        /// Gets or sets the CornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return ((CornerRadius)(GetValue(CornerRadiusProperty))); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return ((CornerRadius)(GetValue(HighlightCornerRadiusProperty))); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HighlightBorderThickness.
        /// </summary>
        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return ((Thickness)(GetValue(HighlightBorderThicknessProperty))); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return ((Brush)(GetValue(HighlightBorderBrushProperty))); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets a nice and fancy icon.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets a nice and fancy icon.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Gets or sets a icon for checked state.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets a icon for checked state.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public object IconChecked
        {
            get { return GetValue(IconCheckedProperty); }
            set { SetValue(IconCheckedProperty, value); }
        }

        /// <summary>
        /// Gets or sets is checked state.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets is checked state.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public bool? IsChecked
        {
            get { return (bool?) GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the stretch mode.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the stretch mode.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Stretch Stretch {
            get { return (Stretch) GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        #endregion
        
        #region Element Operation

        /// <summary>
        /// Changes to Icon are ignored until the control is loaded, and while it is checked with
        /// an IconChecked set, because IconChecked is shown then. Loading shows the current
        /// value.
        /// </summary>
        protected void OnIconChangedAction(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (!isLoaded) return;
            if (IsCheckedTest(IsChecked) && IconChecked != null) return;
            // This compares references, so a boxed value equal to the old one but in a different
            // object still triggers an update.
            if (e.NewValue == e.OldValue) return;

            TryLoadResAndSetupIcon(e.NewValue);
        }
        
        private void OnCheckedIconChangedAction(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (!isLoaded) return;
            // A new IconChecked only matters while the control is checked.
            if (!IsCheckedTest(IsChecked)) return;
            if (e.NewValue == e.OldValue) return;

            TryLoadResAndSetupIcon(e.NewValue);
        }

        private void OnIsCheckedChangedAction(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (!isLoaded) return;
            if (e.NewValue == e.OldValue) return;
            
            // A null or indeterminate state counts as unchecked, so the plain Icon is shown.
            bool? check = e.NewValue as bool?;
            TryLoadResAndSetupIcon(GetIcon(IsCheckedTest(check)));
        }

        /// <summary>
        /// When checked and IconChecked is null, the plain Icon is used, so one icon is enough for
        /// both states.
        /// </summary>
        private object GetIcon(bool isChecked) {
            return isChecked
                       ? IconChecked ?? Icon
                       : Icon;
        }

        private void TryLoadResAndSetupIcon(object icon)
        {
            if (presenter == null) return;
            // A non-empty string is treated as a resource key and looked up from this element
            // upward. If the key is not found, the result is null and the content is cleared.
            if (icon is string && !string.IsNullOrEmpty(icon as string))
            {
                object res = TryFindResource(icon);
                SetupIcon(res);
            }
            else
            {
                SetupIcon(icon);
            }
        }

        /// <summary>
        /// Images go into an Image and drawing brushes into the Fill of a Rectangle, because a
        /// brush is not an element. Any other object is handed to the presenter as it is.
        /// </summary>
        protected virtual void SetupIcon(Object icon)
        {
            if (icon == null)
            {
                SetContent(null);
            }
            else if (icon is ImageSource)
            {
                ImageSource icon_ = icon as ImageSource;

                // prevent recreation of an approved element
                if (presenter.Content is Image)
                {
                    (presenter.Content as Image).Source = icon_;
                }
                else
                {
                    SetContent(new Image() {Source = icon_});
                }
            }
            else if (icon is DrawingBrush)
            {
                DrawingBrush icon_ = icon as DrawingBrush;

                // prevent recreation of an approved element
                if (presenter.Content is Rectangle)
                {
                    (presenter.Content as Rectangle).Fill = icon_;
                }
                else
                {
                    SetContent(new Rectangle() {Fill = icon_});
                }
            }
            else
            {
                SetContent(icon);
            }
        }

        /// <summary>
        /// Sets the content.
        /// </summary>
        /// <param name="element">The element.</param>
        private void SetContent(Object element)
        {
            // drawing bursh is no framework element, so it is shown as the fill of a rectangle
            if (presenter.Content != null)
            {
                // clear fill source
                if (presenter.Content is Image) BindingOperations.ClearBinding(presenter.Content as Image, Image.SourceProperty);
                // Bindings on the old element are cleared before it is replaced.
                if (presenter.Content is Rectangle) BindingOperations.ClearBinding(presenter.Content as Rectangle, Shape.FillProperty);
            }

            // set content
            presenter.Content = element;
            
            // bind stretch mode
            if (presenter.Content != null)
            {
                // Only Image and Rectangle content follows the Stretch property. Other content
                // ignores it.
                Binding b = new Binding("Stretch") {Source = this};
                if (presenter.Content is Image) {
                    (presenter.Content as Image).SetBinding(Image.StretchProperty, b);
                }
                if (presenter.Content is Rectangle) {
                    (presenter.Content as Rectangle).SetBinding(Rectangle.StretchProperty, b);
                }
            }
        }

        private bool IsCheckedTest(bool? check) {
            if (check == null) return false;
            return (bool) check;
        }

        #region static

        /// <summary>
        /// These static callbacks forward to instance handlers, which return early until the
        /// control is loaded.
        /// </summary>
        protected static void OnIconChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            (source as IconPresenter).OnIconChangedAction(source, e);
        }

        protected static void OnCheckedIconChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            (source as IconPresenter).OnCheckedIconChangedAction(source, e);
        }

        protected static void OnIsCheckedChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            (source as IconPresenter).OnIsCheckedChangedAction(source, e);
        }

        #endregion

        #endregion
    }
}
