using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The two StyleTypedProperty attributes tell designers that HorizontalScrollBarStyle and
    /// VerticalScrollBarStyle expect styles targeting ScrollBar. Renaming either property means
    /// changing the matching string here as well, because nothing checks it at compile time.
    /// </summary>
    [StyleTypedProperty(Property = "HorizontalScrollBarStyle", StyleTargetType = typeof(System.Windows.Controls.Primitives.ScrollBar))]
    [StyleTypedProperty(Property = "VerticalScrollBarStyle", StyleTargetType = typeof(System.Windows.Controls.Primitives.ScrollBar))]
    public class XScrollViewer : ScrollViewer
    {
        #region ---------- Constructor ----------

        /// <summary>
        /// Constructor. Note: Inherits the base class ScrollViewer
        /// and implements its own functions.
        /// </summary>
        public XScrollViewer()
        {
            // Both handlers are attached once, in the constructor. WPF can raise Loaded and
            // Unloaded several times as the control leaves and re-enters the visual tree, so
            // InternalIsLoaded follows the current state, not just the first load.
            Loaded += XScrollViewerLoaded;
            Unloaded += XScrollViewerUnloaded;
        }

        #endregion

        #region ---------- Constant ----------

        /// <summary>
        /// This text becomes the designer category for every property below. Changing it regroups
        /// them in the property grid but has no effect at runtime.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN XScrollViewer Properties";

        #endregion

        #region ---------- Dependency Property ----------

        /// <summary>
        /// Identifies the <see cref="CornerRadius"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(XScrollViewer),
            new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightCornerRadius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register(
                "HighlightCornerRadius",
                typeof(CornerRadius),
                typeof(XScrollViewer),
            new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightBorderThickness"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register(
                "HighlightBorderThickness",
                typeof(Thickness),
                typeof(XScrollViewer),
                new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Identifies the <see cref="HighlightBorderBrush"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register(
                "HighlightBorderBrush",
                typeof(Brush),
                typeof(XScrollViewer),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="TextDropShadowColor"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register(
                "TextDropShadowColor",
                typeof(Brush),
                typeof(XScrollViewer),
            new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="FocusColor"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty FocusColorProperty =
            DependencyProperty.Register(
                "FocusColor",
                typeof(Brush),
                typeof(XScrollViewer),
            new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="Icon"/> dependency property key.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(
                "Icon",
                typeof(object),
                typeof(XScrollViewer),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="AnimationHorizontalOffset"/> dependency property.
        /// </summary>
        public static DependencyProperty AnimationHorizontalOffsetProperty =
            DependencyProperty.Register(
                "AnimationHorizontalOffset",
                typeof(double),
                typeof(XScrollViewer),
                new FrameworkPropertyMetadata(0.0, OnAnimationHorizontalOffsetPropertyChanged));

        /// <summary>
        /// Identifies the <see cref="AnimationVerticalOffset"/> dependency property.
        /// </summary>
        public static DependencyProperty AnimationVerticalOffsetProperty =
            DependencyProperty.Register(
                "AnimationVerticalOffset",
                typeof(double),
                typeof(XScrollViewer),
                new FrameworkPropertyMetadata(0.0, OnAnimationVerticalOffsetPropertyChanged));

        /// <summary>
        /// Identifies the <see cref="HorizontalScrollBarStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollBarStyleProperty =
            DependencyProperty.Register(
                "HorizontalScrollBarStyle",
                typeof(Style),
                typeof(XScrollViewer),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="VerticalScrollBarStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalScrollBarStyleProperty =
            DependencyProperty.Register(
                "VerticalScrollBarStyle",
                typeof(Style),
                typeof(XScrollViewer),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="HorizontalScrollBarMargin"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalScrollBarMarginProperty =
            DependencyProperty.Register(
                "HorizontalScrollBarMargin",
                typeof(Thickness),
                typeof(XScrollViewer),
                new FrameworkPropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Identifies the <see cref="VerticalScrollBarMargin"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalScrollBarMarginProperty =
            DependencyProperty.Register(
                "VerticalScrollBarMargin",
                typeof(Thickness),
                typeof(XScrollViewer),
                new FrameworkPropertyMetadata(new Thickness(0)));

        /// <summary>
        /// InternalIsLoaded is registered read-only, so only code holding this key can set it. The
        /// key field is public and not readonly, though, so it can still be reached or replaced
        /// from outside the class.
        /// </summary>
        public static DependencyPropertyKey InternalIsLoadedPropertyKey =
            DependencyProperty.RegisterReadOnly("InternalIsLoaded", typeof(bool), typeof(XScrollViewer), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// This is the public identifier that templates and triggers bind to. Setting a value
        /// through it throws, because a read-only property only accepts writes made with its key.
        /// </summary>
        public static readonly DependencyProperty InternalIsLoadedProperty = InternalIsLoadedPropertyKey.DependencyProperty;

        #endregion

        #region ---------- Event Handling ----------

        /// <summary>
        /// This flips InternalIsLoaded to true so template triggers can wait until the control is
        /// in the tree. For example, scroll animations can start only after this point.
        /// </summary>
        private void XScrollViewerLoaded(object sender, RoutedEventArgs e)
        {
            InternalIsLoaded = true;
        }

        /// <summary>
        /// This resets the flag on Unloaded, so that a later Loaded raises a real false-to-true
        /// change. Without the reset, triggers watching for that change would not fire a second
        /// time.
        /// </summary>
        private void XScrollViewerUnloaded(object sender, RoutedEventArgs e)
        {
            InternalIsLoaded = false;
        }


        #endregion

        #region ---------- Dependency Properties Changed Event ----------

        /// <summary>
        /// AnimationHorizontalOffset exists because ScrollViewer.HorizontalOffset is read-only and
        /// so cannot be the target of a storyboard. Animating this property pushes each new frame
        /// value into ScrollToHorizontalOffset.
        /// </summary>
        private static void OnAnimationHorizontalOffsetPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only on XScrollViewer, so the cast is expected to succeed
            // here.
            XScrollViewer xScrollViewer = source as XScrollViewer;

            // ScrollToHorizontalOffset clamps to the scrollable range, and
            // AnimationHorizontalOffset does not read back the real offset. For example, animating
            // to 500 when the extent allows only 300 leaves the property at 500 while the view
            // rests at 300. A later change to the same value raises no callback, because the
            // property value does not change.
            xScrollViewer.ScrollToHorizontalOffset((double) e.NewValue);
        }

        /// <summary>
        /// This is the vertical twin of the horizontal callback. The animatable property forwards
        /// its value to ScrollToVerticalOffset, because VerticalOffset itself cannot be animated.
        /// </summary>
        private static void OnAnimationVerticalOffsetPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            XScrollViewer xScrollViewer = source as XScrollViewer;

            // This follows the same one-way rule: the view is moved and clamped, but
            // AnimationVerticalOffset is not synced back when the user scrolls manually.
            xScrollViewer.ScrollToVerticalOffset((double)e.NewValue);
        }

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
        /// Gets or sets string. The offset on a Control.
        /// </summary>
        [Description("Sets or gets the horizontal animation offset."),
         Category(PROPERTY_CATEGORY)]
        public double AnimationHorizontalOffset
        {
            // Reading this property returns the last value that was set or animated, not the real
            // scroll position. Use HorizontalOffset for that.
            get { return (double)GetValue(AnimationHorizontalOffsetProperty); }
            set { SetValue(AnimationHorizontalOffsetProperty, value); }
        }

        /// <summary>
        /// Gets or sets string. The offset on a Control.
        /// </summary>
        [Description("Sets or gets the vertical animation offset."),
         Category(PROPERTY_CATEGORY)]
        public double AnimationVerticalOffset
        {
            // Reading this property returns the last value that was set or animated, not the real
            // scroll position. Use VerticalOffset for that.
            get { return (double)GetValue(AnimationVerticalOffsetProperty); }
            set { SetValue(AnimationVerticalOffsetProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HorizontalScrollBarStyle on a Control.
        /// </summary>
        [Description("Gets or sets the HorizontalScrollBarStyle."),
         Category(PROPERTY_CATEGORY)]
        public Style HorizontalScrollBarStyle
        {
            get { return (Style)GetValue(HorizontalScrollBarStyleProperty); }
            set { SetValue(HorizontalScrollBarStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the VerticalScrollBarStyle on a Control.
        /// </summary>
        [Description("Gets or sets the VerticalScrollBarStyle."),
         Category(PROPERTY_CATEGORY)]
        public Style VerticalScrollBarStyle
        {
            get { return (Style)GetValue(VerticalScrollBarStyleProperty); }
            set { SetValue(VerticalScrollBarStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HorizontalScrollBarMargin on a Control.
        /// </summary>
        [Description("Gets or sets the HorizontalScrollBarMargin."),
         Category(PROPERTY_CATEGORY)]
        public Thickness HorizontalScrollBarMargin
        {
            get { return (Thickness)GetValue(HorizontalScrollBarMarginProperty); }
            set { SetValue(HorizontalScrollBarMarginProperty, value); }
        }

        /// <summary>
        /// Gets or sets the VerticalScrollBarMargin on a Control.
        /// </summary>
        [Description("Gets or sets the VerticalScrollBarMargin."),
         Category(PROPERTY_CATEGORY)]
        public Thickness VerticalScrollBarMargin
        {
            get { return (Thickness)GetValue(VerticalScrollBarMarginProperty); }
            set { SetValue(VerticalScrollBarMarginProperty, value); }
        }

        /// <summary>
        /// This is true between Loaded and Unloaded. It is meant for template triggers, and only
        /// this class can change it.
        /// </summary>
        [Description("Gets or sets the."),
         Category(PROPERTY_CATEGORY)]
        public bool InternalIsLoaded
        {
            get { return (bool)GetValue(InternalIsLoadedProperty); }
            // The private setter writes through the key, because the read-only property refuses
            // writes made through InternalIsLoadedProperty.
            private set { SetValue(InternalIsLoadedPropertyKey, value); }
        }

        #endregion
    }
}
