namespace Custom.Sidebar
{
    #region Usings

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Windows.Threading;
    using System.Windows.Media.Animation;

    #endregion

    #region Enumerations

    /// <summary>
    /// Enumeration describing the logical state of the panel
    /// </summary>
    public enum ExpanderState
    {
        /// <summary>
        /// Logically collapsed/hiding
        /// </summary>
        Collapsed, // Order is important!

        /// <summary>
        /// Logically expanded/showing
        /// </summary>
        Expanded,

        /// <summary>
        /// Logically collapsed/transitioning to hide
        /// </summary>
        Collapsing,

        /// <summary>
        /// Logically expanded/transitioning to show
        /// </summary>
        Expanding
    }

    #endregion

    /// <summary>
    /// This class represents an side-tray control.
    /// </summary>
    [TemplatePart(Name = "PART_Content", Type = typeof(FrameworkElement))]
    public class Sidebar : HeaderedContentControl, IDisposable
    {
        #region Event Handling

        /// <summary>
        /// Represents a event handler delegate for the Collapsed event.
        /// </summary>
        public delegate void CollapsedEventHandler(object sender, RoutedEventArgs args);

        /// <summary>
        /// Represents a event handler delegate for the Collapsing event.
        /// </summary>
        public delegate void CollapsingEventHandler(object sender, RoutedEventArgs args);

        /// <summary>
        /// Represents a event handler delegate for the Expanded event.
        /// </summary>
        public delegate void ExpandedEventHandler(object sender, RoutedEventArgs args);

        /// <summary>
        /// Represents a event handler delegate for the Expanding event.
        /// </summary>
        public delegate void ExpandingEventHandler(object sender, RoutedEventArgs args);

        #endregion

        #region Fields

        #region Private

        private bool internalIsLoaded;
        private bool isAnmiationRunning;

        private DoubleAnimation sizeAnimation;
        private FrameworkElement partContent;
        private DispatcherTimer mouseOverDelayTimer;
        private Storyboard storyboard;

        #endregion

        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of <see cref="Sidebar"/>.
        /// </summary>
        public Sidebar()
        {
            // Deferred to Loaded priority so the first state is applied once templates and
            // bindings are in place. The flag ensures Init runs its work only once even if
            // OnApplyTemplate calls it again later.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (internalIsLoaded) return;

                this.internalIsLoaded = true;

                // Init applies the initial state without animation, so a panel that starts
                // expanded appears open rather than sliding open on load.
                Init();
            }),
                                   DispatcherPriority.Loaded);

            this.mouseOverDelayTimer = new DispatcherTimer();

            // FillBehavior.Stop releases the animated value when the storyboard ends;
            // AnimationCompleted then writes the final Width or Height as a local value. Holding
            // the end value instead would keep overriding that local value and later size changes.
            this.sizeAnimation = new DoubleAnimation
                                 {
                                     FillBehavior = FillBehavior.Stop
                                 };
            this.sizeAnimation.EasingFunction = new CubicEase {EasingMode = EasingMode.EaseInOut};

            // The target is the control itself; the target property is chosen per run because
            // orientation may change between runs.
            Storyboard.SetTarget(this.sizeAnimation, this);
            this.storyboard = new Storyboard();
            this.storyboard.Children.Add(this.sizeAnimation);
        }
        #endregion

        #region Static

        static Sidebar()
        {
            IsExpandedProperty = DependencyProperty.Register("IsExpanded",
                                                             typeof(bool),
                                                             typeof(Sidebar),
                                                             new FrameworkPropertyMetadata(false,
                                                                 IsExpandedPropertyChanged));

            ExpandedSizeProperty = DependencyProperty.Register("ExpandedSize",
                                                                typeof(double),
                                                                typeof(Sidebar),
                                                                new FrameworkPropertyMetadata(double.NaN,
                                                                    SizePropertyChanged));

            CollapsedSizeProperty = DependencyProperty.Register("CollapsedSize",
                                                                typeof(double),
                                                                typeof(Sidebar),
                                                                new FrameworkPropertyMetadata(double.NaN,
                                                                    SizePropertyChanged));

            DurationProperty = DependencyProperty.Register("Duration",
                                                           typeof(Duration),
                                                           typeof(Sidebar),
                                                           new FrameworkPropertyMetadata(new Duration(TimeSpan.FromSeconds(0.5))));

            OrientationProperty = DependencyProperty.Register("Orientation",
                                                              typeof(Orientation),
                                                              typeof(Sidebar),
                                                              new FrameworkPropertyMetadata(Orientation.Vertical));

            ComputedExpanderStatePropertyKey = DependencyProperty.RegisterReadOnly("ComputedExpanderState",
                                                                                   typeof(ExpanderState),
                                                                                   typeof(Sidebar),
                                                                                   new FrameworkPropertyMetadata(ExpanderState.Collapsed));

            ComputedExpanderStateProperty = ComputedExpanderStatePropertyKey.DependencyProperty;


            ExpandingEvent = EventManager.RegisterRoutedEvent("Expanding",
                                                              RoutingStrategy.Bubble,
                                                              typeof(ExpandingEventHandler),
                                                              typeof(Sidebar));

            CollapsingEvent = EventManager.RegisterRoutedEvent("Collapsing",
                                                               RoutingStrategy.Bubble,
                                                               typeof(CollapsingEventHandler),
                                                               typeof(Sidebar));

            ExpandedEvent = EventManager.RegisterRoutedEvent("Expanded",
                                                             RoutingStrategy.Bubble,
                                                             typeof(ExpandedEventHandler),
                                                             typeof(Sidebar));

            CollapsedEvent = EventManager.RegisterRoutedEvent("Collapsed",
                                                              RoutingStrategy.Bubble,
                                                              typeof(CollapsedEventHandler),
                                                              typeof(Sidebar));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(Sidebar),
                                                     new FrameworkPropertyMetadata(typeof(Sidebar)));
        }

        /// <summary>
        /// A size change while loaded re-runs the transition toward the new target with animation,
        /// without raising Expanding or Collapsing.
        /// </summary>
        private static void SizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sideTray = d as Sidebar;

            if (!sideTray.internalIsLoaded)
                return;

            sideTray.UpdateIsExpandedState();
        }

        /// <summary>
        /// Changes before loading are ignored; the deferred Init applies the final value without
        /// raising events. After loading, the Expanding or Collapsing event is raised before the
        /// state changes, and Expanded or Collapsed follows when the animation ends.
        /// </summary>
        protected static void IsExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sideTray = d as Sidebar;

            if (!sideTray.internalIsLoaded)
                return;

            sideTray.RaiseEvent(new RoutedEventArgs((bool)e.NewValue ? ExpandingEvent : CollapsingEvent));

            // The transitional state is set before the animation starts so bindings see Expanding
            // or Collapsing for the whole run.
            sideTray.ComputedExpanderState = (bool)e.NewValue ? ExpanderState.Expanding : ExpanderState.Collapsing;
            sideTray.UpdateIsExpandedState();
        }

        #endregion

        #region Methods

        #region Callbacks

        /// <summary>
        /// Runs only for a storyboard that ended on its own; stopped runs have the handler removed
        /// beforehand, so this never fires for a superseded animation.
        /// </summary>
        private void SizeAnimationCompleted(object sender, System.EventArgs e)
        {
            storyboard.Completed -= SizeAnimationCompleted;
            isAnmiationRunning = false;
            AnimationCompleted();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Guarded so a template applied before the deferred load does nothing; the load callback
        /// then performs the initial update.
        /// </summary>
        private void Init()
        {
            if (!this.internalIsLoaded)
                return;

            UpdateIsExpandedState(false);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            this.mouseOverDelayTimer = null;
            this.sizeAnimation = null;
        }

        #region Overrides

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application
        /// code or internal processes (such as a rebuilding layout pass) call
        /// System.Windows.Controls.Control.ApplyTemplate(). In simplest terms,
        /// this means the method is called just before a UI element displays in an
        /// application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template part may be missing; sizing then falls back to CollapsedSize,
            // ExpandedSize or 200 instead of measuring content.
            this.PartContent = GetTemplateChild("PART_Content") as FrameworkElement;
            Init();
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Computes the target size. Collapsed uses CollapsedSize, or 0 when it is NaN. Expanded
        /// uses ExpandedSize when set; otherwise the content's desired size measured against the
        /// window's size, e.g. content wanting 180 wide in a 1024x768 window gives 180 for vertical
        /// orientation. Without a window or template part it falls back to 200.
        /// </summary>
        private double GetAnimationToValue()
        {
            var parent = Window.GetWindow(this);
            var width = 0.0;
            var height = 0.0;
            var isMeasured = false;

            if (parent != null && PartContent != null)
            {
                width = parent.ActualWidth;
                height = parent.ActualHeight;

                isMeasured = true;
                // Measuring against the window size gives the content the most room it can have,
                // so DesiredSize reflects its natural size rather than the sidebar's current,
                // possibly collapsed, size.
                PartContent.Measure(new Size(width, height));
            }

            if (!IsExpanded)
            {
                return !double.IsNaN(CollapsedSize) ? CollapsedSize : 0;
            }
            else
            {
                if (!double.IsNaN(ExpandedSize))
                {
                    return ExpandedSize;
                }
                if (isMeasured)
                {
                    // Vertical orientation means the panel slides sideways, so the width is the
                    // animated dimension; horizontal uses the height.
                    if (Orientation == Orientation.Vertical)
                    {
                        return PartContent.DesiredSize.Width;
                    }
                    return PartContent.DesiredSize.Height;
                }
                else return 200;
            }
        }

        /// <summary>
        /// Single entry point for every state change. Any running storyboard is stopped first and
        /// its Completed handler removed, so a superseded animation can never finish late and
        /// overwrite the state of the newer request. Without animation the final state is applied
        /// at once.
        /// </summary>
        private void UpdateIsExpandedState(bool withAnimation = true)
        {
            var orientation = Orientation;

            if (isAnmiationRunning)
            {
                storyboard.Completed -= SizeAnimationCompleted;

                storyboard.Stop();
                isAnmiationRunning = false;
            }

            if (withAnimation)
            {
                this.sizeAnimation.Duration = Duration;
                // The animation starts from the current rendered size, so reversing mid-animation
                // continues smoothly from where the panel is rather than jumping back to an end
                // value. Vertical orientation animates Width, horizontal animates Height.
                this.sizeAnimation.From = orientation == Orientation.Vertical ? ActualWidth : ActualHeight;
                this.sizeAnimation.To = GetAnimationToValue();

                Storyboard.SetTargetProperty(this.sizeAnimation,
                                             new PropertyPath(orientation == Orientation.Vertical
                                                                  ? FrameworkElement.WidthProperty
                                                                  : FrameworkElement.HeightProperty));

                // The handler is attached per run and removed in SizeAnimationCompleted or when a
                // run is stopped, so at most one subscription exists at a time; attaching it
                // elsewhere would raise Expanded/Collapsed more than once.
                this.storyboard.Completed += SizeAnimationCompleted;

                this.isAnmiationRunning = true;
                this.storyboard.Begin();
            }
            else AnimationCompleted();
        }

        /// <summary>
        /// Finalizes a transition: raises Expanded or Collapsed, settles ComputedExpanderState,
        /// then fixes the size. Expanded with ExpandedSize NaN resets the size to NaN so the panel
        /// sizes to its content again instead of staying at the measured pixel value the animation
        /// ended on.
        /// </summary>
        private void AnimationCompleted()
        {
            this.RaiseEvent(new RoutedEventArgs(IsExpanded ? ExpandedEvent : CollapsedEvent));
            ComputedExpanderState = IsExpanded ? ExpanderState.Expanded : ExpanderState.Collapsed;

            if (IsExpanded)
            {
                if (Orientation == Orientation.Vertical)
                {
                    Width = double.IsNaN(ExpandedSize) ? double.NaN : ExpandedSize;
                }
                else
                {
                    Height = double.IsNaN(ExpandedSize) ? double.NaN : ExpandedSize;
                }
            }
            else
            {
                // The collapsed size is recomputed and stored as a local value so the panel stays
                // at that size after the animation's value is released.
                if (Orientation == Orientation.Vertical)
                {
                    Width = GetAnimationToValue();
                }
                else
                {
                    Height = GetAnimationToValue();
                }
            }
        }
        #endregion

        #endregion
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the content instance.
        /// </summary>
        ///
        /// <value>
        /// Typically, set in a styling operation.
        /// The content instance.
        /// </value>
        public FrameworkElement PartContent
        {
            get { return partContent; }
            set
            {
                if (value == partContent)
                    return;

                partContent = value;
            }
        }

        #region IsExpanded
        /// <summary>
        /// Gets or sets the IsExpanded state.
        /// </summary>
        /// <remarks>
        /// To raise the <see cref="Expanding"/> and <see cref="Collapsing"/> event please
        /// set the IsExpanded property to true or false.
        /// </remarks>
        [Description("Gets or sets the IsExpanded state.")]
        [Category(PROPERTY_CATEGORY)]
        public bool IsExpanded
        {
            get { return (bool)this.GetValue(IsExpandedProperty); }
            set { this.SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Gets the IsExpanded <see cref="DependencyProperty"/>.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty;
        #endregion

        #region ExpandedSize
        /// <summary>
        /// Gets or sets the expanded width.
        /// </summary>
        /// <remarks>
        /// When you set the expanded width to Double.NaN then the measured
        /// desired size is used for the animation. Try it to... it's very cool!
        /// </remarks>
        [Description("Gets or sets the expanded width.")]
        [Category(PROPERTY_CATEGORY)]
        public double ExpandedSize
        {
            get { return (double)this.GetValue(ExpandedSizeProperty); }
            set { this.SetValue(ExpandedSizeProperty, value); }
        }

        /// <summary>
        /// Gets the ExpandedSize <see cref="DependencyProperty"/>.
        /// </summary>
        public static readonly DependencyProperty ExpandedSizeProperty;

        #endregion

        #region CollapsedSize
        /// <summary>
        /// Gets or sets the collapsed width.
        /// </summary>
        [Description("Gets or sets the collapsed width.")]
        [Category(PROPERTY_CATEGORY)]
        public double CollapsedSize
        {
            get { return (double)this.GetValue(CollapsedSizeProperty); }
            set { this.SetValue(CollapsedSizeProperty, value); }
        }

        /// <summary>
        /// Gets the CollapsedSize <see cref="DependencyProperty"/>.
        /// </summary>
        public static readonly DependencyProperty CollapsedSizeProperty;

        #endregion

        #region Duration
        /// <summary>
        /// Gets or sets the animation duration in seconds.
        /// </summary>
        [Description("Gets or sets the animation duration in seconds.")]
        [Category(PROPERTY_CATEGORY)]
        public Duration Duration
        {
            get { return (Duration)this.GetValue(DurationProperty); }
            set { this.SetValue(DurationProperty, value); }
        }

        /// <summary>
        /// Gets the Duration <see cref="DependencyProperty"/>.
        /// </summary>
        public static readonly DependencyProperty DurationProperty;
        #endregion

        #region Orientation
        /// <summary>
        /// Gets or sets the orientation.
        /// </summary>
        [Description("Gets or sets the orientation.")]
        [Category(PROPERTY_CATEGORY)]
        public Orientation Orientation
        {
            get { return (Orientation)this.GetValue(OrientationProperty); }
            set { this.SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Gets the Orientation <see cref="DependencyProperty"/>.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty;


        #endregion

        #region ComputedExpanderState

        /// <summary>
        /// Gets the computed expander state.
        /// </summary>
        [Description("Gets or sets the.")]
        [Category(PROPERTY_CATEGORY)]
        public ExpanderState ComputedExpanderState
        {
            get { return (ExpanderState)this.GetValue(ComputedExpanderStateProperty); }
            private set { this.SetValue(ComputedExpanderStatePropertyKey, value); }
        }

        /// <summary>
        /// Gets the ComputedExpanderState <see cref="DependencyPropertyKey"/>.
        /// </summary>
        public static DependencyPropertyKey ComputedExpanderStatePropertyKey;

        /// <summary>
        /// Gets the ComputedExpanderState <see cref="DependencyProperty"/>.
        /// </summary>
        public static readonly DependencyProperty ComputedExpanderStateProperty;


        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Gets the Expanding <see cref="RoutedEvent"/>.
        /// </summary>
        /// <seealso cref="ExpandingEventHandler"/>
        [Description("This event occurs when the menu is about to expand.")]
        public event ExpandingEventHandler Expanding
        {
            add { AddHandler(ExpandingEvent, value); }
            remove { RemoveHandler(ExpandingEvent, value); }
        }

        /// <summary>
        /// Gets the Collapsing <see cref="RoutedEvent"/>.
        /// </summary>
        /// <seealso cref="CollapsingEventHandler"/>
        [Description("This event occurs when the menu is about to collapse.")]
        public event CollapsingEventHandler Collapsing
        {
            add { AddHandler(CollapsingEvent, value); }
            remove { RemoveHandler(CollapsingEvent, value); }
        }

        /// <summary>
        /// Gets the Expanded <see cref="RoutedEvent"/>.
        /// </summary>
        /// <seealso cref="ExpandedEventHandler"/>
        [Description("This event occurs when the main menu is expanded.")]
        public event ExpandedEventHandler Expanded
        {
            add { AddHandler(ExpandedEvent, value); }
            remove { RemoveHandler(ExpandedEvent, value); }
        }

        /// <summary>
        /// Gets the Collapsed <see cref="RoutedEvent"/>.
        /// </summary>
        /// <seealso cref="CollapsedEventHandler"/>
        [Description("This event occurs when the expander is collapsed.")]
        public event CollapsedEventHandler Collapsed
        {
            add { AddHandler(CollapsedEvent, value); }
            remove { RemoveHandler(CollapsedEvent, value); }
        }

        /// <summary>
        /// Gets the Expanded <see cref="RoutedEvent"/>.
        /// </summary>
        public static readonly RoutedEvent ExpandedEvent;

        /// <summary>
        /// Gets the Expanding <see cref="RoutedEvent"/>.
        /// </summary>
        public static readonly RoutedEvent ExpandingEvent;

        /// <summary>
        /// Gets the Collapsing <see cref="RoutedEvent"/>.
        /// </summary>
        public static readonly RoutedEvent CollapsingEvent;

        /// <summary>
        /// Gets the Collapsed <see cref="RoutedEvent"/>.
        /// </summary>
        public static readonly RoutedEvent CollapsedEvent;


        #endregion

        #region Constants

        private const string PROPERTY_CATEGORY = "Dortelin Sidebar Properties";

        #endregion
    }
}
