/*
 * Shows an overlay with a pointing arrow next to a target element while IsOpen is true and this
 * element is loaded and visible. The overlay is a FlyoutItem bound back to this element's Content,
 * Title, Icon, style and DataContext, wrapped in a FlyoutAdorner and added to the adorner layer of
 * a host. The host is PlacementHost, or else the Content of the target's window. Placement runs
 * later on the dispatcher: it tries the placement algorithms in an order derived from
 * PlacementMode, and the first one that fits in both width and height wins and picks which arrow
 * is shown. Closing raises Closed at once but tears the objects down only on a 100 ms timer tick,
 * so the flags _isOpenInternal and closeAnimation decide whether new show requests open
 * immediately or are counted for replay. The Current* property setters own every event
 * subscription and binding, which must follow the objects they belong to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Custom.Flyout.Placement;

namespace Custom.Flyout
{
    /// <summary>
    /// ContentProperty sends XAML child content to Content. The element itself is sized 0 by 0 in
    /// the constructor and takes no layout space; everything visible lives in the adorner layer of
    /// the host.
    /// </summary>
    [Description("The class Flyout represents a overlay with visual indicator (Arrow).")]
    [ContentProperty("Content")]
    [StyleTypedProperty(Property = "FlyoutItemStyle", StyleTargetType = typeof(FlyoutItem))]
    public class Flyout : FrameworkElement
    {
        /// <summary>
        /// The item currently shown, or null while closed. It is replaced only through
        /// CurrentFlyoutItem so that its bindings and SizeChanged handler move with it.
        /// </summary>
        private FlyoutItem currentFlyoutItem;
        /// <summary>
        /// Null while closed. The queued placement action checks this field because it can run
        /// after the objects were cleaned up.
        /// </summary>
        private FlyoutAdorner currentFlyoutAdorner;
        /// <summary>
        /// Host whose adorner layer holds the adorner; its SizeChanged triggers a new placement.
        /// </summary>
        private FrameworkElement currentHostElement;
        private AdornerLayer currentHostElementAdornerLayer;

        /// <summary>
        /// Target captured when the flyout opened. Its LayoutUpdated event repositions the flyout
        /// when the target moves.
        /// </summary>
        private FrameworkElement _currentPlacementTarget;
        /// <summary>
        /// Counts show requests that arrived while open or during the close delay.
        /// DelayCloseTimerTick replays one of them, and a close request from OnIsOpenChangedAction
        /// resets the count to zero.
        /// </summary>
        private int showCounter;
        /// <summary>
        /// Modes in the order they are tried: the preferred mode first, then its opposite, then the
        /// two modes of the other axis.
        /// </summary>
        private FlyoutPlacementMode[] placementModes;
        /// <summary>
        /// True from Close until the close timer ticks. While it is set, Close ignores repeat calls
        /// and Show defers to showCounter.
        /// </summary>
        private bool closeAnimation;
        /// <summary>
        /// Whether the flyout is actually shown. This is kept apart from IsOpen, which may be bound
        /// and is written back only through InternalDepencencyPropertyUpdate.
        /// </summary>
        private bool _isOpenInternal;
        private bool isLoaded;
        /// <summary>
        /// Last mode whose placement fitted. It supplies the arrow when no mode fits and is the
        /// first mode tried when the item's size changes.
        /// </summary>
        private FlyoutPlacementMode lastSuccesPlacementMode;
        /// <summary>
        /// Set on Unloaded when IsOpen was still true. The next show then skips the Opended event
        /// and passes the flag to the new item; Close clears it.
        /// </summary>
        private bool isLoadedAferUnloadedAndIsOpen;

        /// <summary>
        /// Category name used by the property-grid attributes on the public properties.
        /// </summary>
        private const string PROPERTY_CATEGORY = "DORTELIN Flyout Properties";

        /// <summary>
        /// Gets or sets a content.
        /// </summary>
        [Description("Gets or sets a content."), Category(PROPERTY_CATEGORY)]
        public object Content { get { return this.GetValue(ContentProperty); } set { this.SetValue(ContentProperty, value); } }

        /// <summary>
        /// Gets or sets a data template for the content.
        /// </summary>
        [Description("Gets or sets a data template for the content."), Category(PROPERTY_CATEGORY)]
        public DataTemplate ContentTemplate { get { return (DataTemplate)this.GetValue(ContentTemplateProperty); } set { this.SetValue(ContentTemplateProperty, value); } }

        /// <summary>
        /// Gets or sets a title.
        /// </summary>
        [Description("Gets or sets a title."), Category(PROPERTY_CATEGORY)]
        public object Title { get { return this.GetValue(TitleProperty); } set { this.SetValue(TitleProperty, value); } }

        /// <summary>
        /// Gets or sets open state.
        /// </summary>
        [Description("Gets or sets open state."), Category(PROPERTY_CATEGORY)]
        public bool IsOpen { get { return (bool)this.GetValue(IsOpenProperty); } set { this.SetValue(IsOpenProperty, value); } }

        /// <summary>
        /// Gets or sets the placement mode.
        /// </summary>
        [Description("Gets or sets the placement mode."), Category(PROPERTY_CATEGORY)]
        public FlyoutPlacementMode PlacementMode { get { return (FlyoutPlacementMode)this.GetValue(PlacementModeProperty); } set { this.SetValue(PlacementModeProperty, value); } }

        /// <summary>
        /// Gets or sets the host of the flyout.
        /// </summary>
        [Description("Gets or sets the host of the flyout."), Category(PROPERTY_CATEGORY)]
        public FrameworkElement PlacementHost { get { return (FrameworkElement)this.GetValue(PlacementHostProperty); } set { this.SetValue(PlacementHostProperty, value); } }

        /// <summary>
        /// Gets or sets the placement target.
        /// </summary>
        [Description("Gets or sets the placement target."), Category(PROPERTY_CATEGORY)]
        public FrameworkElement PlacementTarget { get { return (FrameworkElement)this.GetValue(PlacementTargetProperty); } set { this.SetValue(PlacementTargetProperty, value); } }

        /// <summary>
        /// Gets or sets a background color for the dimmer.
        /// </summary>
        [Description("Gets or sets a background color for the dimmer."), Category(PROPERTY_CATEGORY)]
        public Brush DimmerBackground { get { return (Brush)this.GetValue(DimmerBackgroundProperty); } set { this.SetValue(DimmerBackgroundProperty, value); } }

        /// <summary>
        /// Gets or sets modal mode.
        /// </summary>
        [Description("Gets or sets modal mode."), Category(PROPERTY_CATEGORY)]
        public bool IsModal { get { return (bool)this.GetValue(IsModalProperty); } set { this.SetValue(IsModalProperty, value); } }

        /// <summary>
        /// Gets or sets the if is closeable by click.
        /// </summary>
        [Description("Gets or sets the if is closeable by click."), Category(PROPERTY_CATEGORY)]
        public bool IsCloseableByClick { get { return (bool)this.GetValue(IsCloseableByClickProperty); } set { this.SetValue(IsCloseableByClickProperty, value); } }

        /// <summary>
        /// Gets or sets a icon.
        /// </summary>
        [Description("Gets or sets a icon."), Category(PROPERTY_CATEGORY)]
        public object Icon { get { return this.GetValue(IconProperty); } set { this.SetValue(IconProperty, value); } }

        /// <summary>
        /// Gets or sets a margin for the placement calculations.
        /// </summary>
        [Description("Gets or sets a margin for the placement calculations."), Category(PROPERTY_CATEGORY)]
        public double PlacementMargin { get { return (double)this.GetValue(PlacementMarginProperty); } set { this.SetValue(PlacementMarginProperty, value); } }

        /// <summary>
        /// Gets or sets the horizontal offset.
        /// </summary>
        [Description("Gets or sets the horizontal offset."), Category(PROPERTY_CATEGORY)]
        public int HorizontalOffset { get { return (int)this.GetValue(HorizontalOffsetProperty); } set { this.SetValue(HorizontalOffsetProperty, value); } }

        /// <summary>
        /// Gets or sets the vertical offset.
        /// </summary>
        [Description("Gets or sets the vertical offset."), Category(PROPERTY_CATEGORY)]
        public int VerticalOffset { get { return (int)this.GetValue(VerticalOffsetProperty); } set { this.SetValue(VerticalOffsetProperty, value); } }

        /// <summary>
        /// Gets or sets a style for the flyout item.
        /// </summary>
        [Description("Gets or sets a style for the flyout item."), Category(PROPERTY_CATEGORY)]
        public Style FlyoutItemStyle { get { return (Style)this.GetValue(FlyoutItemStyleProperty); } set { this.SetValue(FlyoutItemStyleProperty, value); } }

        /// <summary>
        /// Gets or sets the mouse over of the flyout item.
        /// </summary>
        [Description("Gets or sets the mouse over of the flyout item."), Category(PROPERTY_CATEGORY)]
        public bool ComputedIsMouseOver { get { return (bool)this.GetValue(ComputedIsMouseOverProperty); } set { this.SetValue(ComputedIsMouseOverProperty, value); } }


        /// <summary>
        /// Gets or sets the IsFormLayoutElementEditing Property
        /// </summary>
        [Description("Gets or sets the IsFormLayoutElementEditing Property."), Category(PROPERTY_CATEGORY)]
        public bool IsFormLayoutElementEditing { get { return (bool)this.GetValue(IsFormLayoutElementEditingProperty); } set { this.SetValue(IsFormLayoutElementEditingProperty, value); } }

        /// <summary>
        /// Gets or sets the IsAttachedOnFormLayoutContainer
        /// </summary>
        [Description("Gets or sets the IsAttachedOnFormLayoutContainer."), Category(PROPERTY_CATEGORY)]
        public bool IsAttachedOnFormLayoutContainer { get { return (bool)this.GetValue(IsAttachedOnFormLayoutContainerProperty); } set { this.SetValue(IsAttachedOnFormLayoutContainerProperty, value); } }

        /// <summary>
        /// This event occurs when the flyout is open.
        /// </summary>
        [Description("This event occurs when the flyout is open.")]
        public event OpendedEventHandler Opended { add { this.AddHandler(OpendedEvent, value); } remove { this.RemoveHandler(OpendedEvent, value); } }

        /// <summary>
        /// This event occurs when the flyout is closed.
        /// </summary>
        [Description("This event occurs when the flyout is closed.")]
        public event ClosedEventHandler Closed { add { this.AddHandler(ClosedEvent, value); } remove { this.RemoveHandler(ClosedEvent, value); } }

        /// <summary>
        /// Handler for IsOpenProperty
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        protected static void OnIsOpenChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((Flyout) source).OnIsOpenChangedAction();
        }

        /// <summary>
        /// Handler for a placementModeChanged.
        /// </summary>
        /// <param name="source">The source of an event.</param>
        /// <param name="e">Event data for the RoutedEventHandler.</param>
        protected static void OnPlacementModeChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            (source as Flyout).OnPlacementModeChangedAction(source, e);
        }

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof (object), typeof (Flyout), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ContentTemplateProperty =
            DependencyProperty.Register("ContentTemplate", typeof (DataTemplate), typeof (Flyout), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof (object), typeof (Flyout), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Binds two-way by default, so the internal writes of true and false made on open and
        /// close reach a bound source.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof (bool), typeof (Flyout),
                                        new FrameworkPropertyMetadata(
                                            false,
                                            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                            new PropertyChangedCallback(OnIsOpenChanged)));

        /// <summary>
        /// Defaults to Bottom, which matches the try order the constructor builds; the change
        /// callback does not run for the default value.
        /// </summary>
        public static readonly DependencyProperty PlacementModeProperty =
            DependencyProperty.Register("PlacementMode", typeof (FlyoutPlacementMode), typeof (Flyout),
                new FrameworkPropertyMetadata(FlyoutPlacementMode.Bottom, 
                    new PropertyChangedCallback(OnPlacementModeChanged)));

        public static readonly DependencyProperty PlacementHostProperty =
            DependencyProperty.Register("PlacementHost", typeof (FrameworkElement), typeof (Flyout),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty PlacementTargetProperty =
            DependencyProperty.Register("PlacementTarget", typeof (FrameworkElement), typeof (Flyout),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The default transparent dimmer is bound to the adorner's Dimmer background in the
        /// CurrentFlyoutAdorner setter.
        /// </summary>
        public static readonly DependencyProperty DimmerBackgroundProperty =
            DependencyProperty.Register("DimmerBackground", typeof (Brush), typeof (Flyout),
                new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Transparent)));

        /// <summary>
        /// Read only when an adorner is created, so a change while the flyout is open applies from
        /// the next open.
        /// </summary>
        public static readonly DependencyProperty IsModalProperty =
            DependencyProperty.Register("IsModal", typeof (bool), typeof (Flyout),
                new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Checked in DimmerMouseLeftButtonUp; that handler is attached only to modal adorners.
        /// </summary>
        public static readonly DependencyProperty IsCloseableByClickProperty =
            DependencyProperty.Register("IsCloseableByClick", typeof (bool), typeof (Flyout), 
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof (object), typeof (Flyout), 
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Not read in this class; the Flyout instance is handed to every placement algorithm
        /// through Setup.
        /// </summary>
        public static readonly DependencyProperty PlacementMarginProperty =
            DependencyProperty.Register("PlacementMargin", typeof (double), typeof (Flyout),
                new FrameworkPropertyMetadata(5.0));

        /// <summary>
        /// Like VerticalOffset below, it is not read here and reaches the placement algorithms only
        /// through the Flyout passed to Setup.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register("HorizontalOffset", typeof (int), typeof (Flyout),
                new FrameworkPropertyMetadata(0));

        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof (int), typeof (Flyout),
                new FrameworkPropertyMetadata(0));

        public static readonly DependencyProperty FlyoutItemStyleProperty =
            DependencyProperty.Register("FlyoutItemStyle", typeof (Style), typeof (Flyout), 
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Filled by a one-way binding from the current item's IsMouseOver. The binding is cleared
        /// when the item is replaced and stays false while closed.
        /// </summary>
        public static readonly DependencyProperty ComputedIsMouseOverProperty =
            DependencyProperty.Register("ComputedIsMouseOver", typeof (bool), typeof (Flyout),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Its change callback only restyles an adorner that already exists.
        /// </summary>
        public static readonly DependencyProperty IsFormLayoutElementEditingProperty = 
            DependencyProperty.Register("IsFormLayoutElementEditing", propertyType: typeof(bool), ownerType: typeof(Flyout), 
                typeMetadata: new FrameworkPropertyMetadata(false,OnIsFormLayoutElementEditingChanged));

        /// <summary>
        /// The source is always a Flyout because the property is registered on Flyout.
        /// </summary>
        private static void OnIsFormLayoutElementEditingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as Flyout).UpdateAdornerOverlayBackground();
        }

        /// <summary>
        /// Read only in CreateFlyoutObjects, where it selects the adorner constructor that also
        /// receives the target's bounds.
        /// </summary>
        public static readonly DependencyProperty IsAttachedOnFormLayoutContainerProperty = 
            DependencyProperty.Register("IsAttachedOnFormLayoutContainer",propertyType:typeof(bool),ownerType:typeof(Flyout),
                typeMetadata: new FrameworkPropertyMetadata(false,null));


        /// <summary>
        /// Gets the IsFlyoutOpen.
        /// </summary>
        [Description("Gets the IsFlyoutOpen."), Category(PROPERTY_CATEGORY)]
        public static bool GetIsFlyoutOpen(UIElement element)
        {
            // Attached flag that OnIsOpenChangedAction writes onto PlacementTarget, so the
            // target's styles or triggers can react to the flyout's state.
            return (bool) element.GetValue(IsFlyoutOpenProperty);
        }

        /// <summary>
        /// Sets the IsFlyoutOpen.
        /// </summary>
        [Description("Sets the IsFlyoutOpen."), Category(PROPERTY_CATEGORY)]
        public static void SetIsFlyoutOpen(UIElement element, bool value)
        {
            // PlacementTarget may be null when OnIsOpenChangedAction calls this method, so a null
            // element is ignored instead of throwing.
            if (element == null)
            {
                return;
            }
            else
            {
                element.SetValue(IsFlyoutOpenProperty, value);
            }
        }

        /// <summary>
        /// Defaults to false on every element and is never cleared here, only overwritten.
        /// </summary>
        public static readonly DependencyProperty IsFlyoutOpenProperty =
            DependencyProperty.RegisterAttached("IsFlyoutOpen", typeof (bool), typeof (Flyout),
                new FrameworkPropertyMetadata(false));

        public delegate void ClosedEventHandler(object sender, RoutedEventArgs args);

        public delegate void OpendedEventHandler(object sender, RoutedEventArgs args);

        /// <summary>
        /// Ends the close delay started by Close: it removes the overlay, writes IsOpen false and
        /// then replays one deferred show.
        /// </summary>
        private void DelayCloseTimerTick(object sender, System.EventArgs e)
        {
            DispatcherTimer d = sender as DispatcherTimer;
            // The sender is the one-shot timer created in Close; stopping it first prevents a
            // second tick.
            d.Stop();

            // Removes the adorner from its layer and unhooks every handler and binding through the
            // Current* setters.
            CleanFlyoutObjects();
            closeAnimation = false;
            _isOpenInternal = false;
            // _isOpenInternal is already false when this write re-enters OnIsOpenChangedAction, so
            // that call sees no change and returns. For example, with IsOpen=false: show is false,
            // equal to _isOpenInternal, and the method returns.
            InternalDepencencyPropertyUpdate(IsOpenProperty, false);

            //Call show again.
            if (showCounter > 0)
            {
                // Example: IsOpen goes false and then back to true within 100 ms. Show then raises
                // the count to 1; this tick lowers it to 0 and opens again, because both flags are
                // now false.
                showCounter--;
                Show();
            }

            // Each Close creates its own timer, so the handler is removed once the timer has done
            // its work.
            d.Tick -= DelayCloseTimerTick;
        }

        /// <summary>
        /// Ctor of Flyout
        /// </summary>
        public Flyout()
        {
            showCounter = 0;
            closeAnimation = false;
            _isOpenInternal = false;
            isLoaded = false;
            isLoadedAferUnloadedAndIsOpen = false;

            // Zero size keeps the element from affecting the layout of its parent.
            Height = 0;
            Width = 0;

            // Sets the initial try order directly, because PlacementMode's change callback does
            // not fire for its default value.
            lastSuccesPlacementMode = FlyoutPlacementMode.Bottom;
            UpdatePlacementModes(FlyoutPlacementMode.Bottom);

            // Show does nothing until Loaded has set isLoaded. Unloaded removes the overlay
            // without the close delay.
            Loaded += FlyoutLoaded;
            Unloaded += FlyoutUnloaded;

            // Re-evaluates the open state so that hiding this element closes the flyout and
            // showing it again reopens it while IsOpen is true.
            IsVisibleChanged += OnIsVisibleChanged;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            OnIsOpenChangedAction();
        }

        private void FlyoutLoaded(object sender, RoutedEventArgs e)
        {
            // Set before Show, which returns early while isLoaded is false.
            isLoaded = true;

            // Covers IsOpen being set before load, and reopening after an unload while IsOpen
            // stayed true.
            if (IsOpen && IsVisible)
            {
                Show();
            }
        }

        /// <summary>
        /// Tears down immediately, without the close delay or the Closed event. It remembers IsOpen
        /// so that a later Loaded reopens the flyout without raising Opended.
        /// </summary>
        private void FlyoutUnloaded(object sender, RoutedEventArgs e)
        {
            isLoaded = false;
            _isOpenInternal = false;

            CleanFlyoutObjects();

            isLoadedAferUnloadedAndIsOpen = IsOpen;
        }

        /// <summary>
        /// Writes a dependency property from inside the control without losing its binding. One-way
        /// bindings are left untouched, because a local SetValue would replace them. Any other
        /// binding gets the value pushed through it and is reinstated if SetValue removed it.
        /// </summary>
        private void InternalDepencencyPropertyUpdate(DependencyProperty dp, object value)
        {
            BindingBase b = BindingOperations.GetBindingBase(this, dp);

            Binding bind = b as Binding;
            if (bind != null)
            {
                // With a one-way binding the source owns the value, so the internal open state and
                // IsOpen can differ until the source changes.
                if (bind.Mode == BindingMode.OneWay)
                {
                    return;
                }
            }

            MultiBinding mbind = b as MultiBinding;
            if (mbind != null)
            {
                if (mbind.Mode == BindingMode.OneWay)
                {
                    return;
                }
            }

            // With a two-way binding, this passes the value through to the binding source.
            SetValue(dp, value);

            BindingBase newB = BindingOperations.GetBindingBase(this, dp);

            if (b != null)
            {
                // Compares the binding before and after the write and restores the original one if
                // SetValue cleared or replaced it.
                if (b != newB)
                {
                    BindingOperations.SetBinding(this, dp, b);
                }
            }
        }

        /// <summary>
        /// Resolves the target and host and then opens the flyout, or queues the request when it is
        /// open or still closing. Any missing precondition leaves _isOpenInternal false without
        /// raising an error.
        /// </summary>
        private void Show()
        {
            // Nothing is shown in the designer or before Loaded; FlyoutLoaded calls Show again
            // later.
            if (!isLoaded ||DesignerProperties.GetIsInDesignMode(this))
            {
                _isOpenInternal = false;
                return;
            }

            FrameworkElement targetElement = PlacementTarget;

            FrameworkElement hostElement = PlacementHost;

            // A target is required, because every placement is measured relative to it.
            if (targetElement == null)
            {
                _isOpenInternal = false;
                return;
            }

            if (hostElement == null)
            {
                // Without an explicit host, the root content of the target's window serves as
                // host; the content is used only when it is a FrameworkElement.
                Window window = Window.GetWindow(targetElement);

                if (window != null)
                {
                    if (window.Content!=null&&window.Content is FrameworkElement)
                    {
                        hostElement = window.Content as FrameworkElement;
                    }
                }
            }

            if (hostElement == null)
            {
                _isOpenInternal = false;
                return;
            }

            // An open or closing flyout cannot be rebuilt now, so the request is counted and
            // DelayCloseTimerTick replays it after teardown.
            if (!_isOpenInternal && !closeAnimation)
            {
                Show(hostElement, targetElement);
            }
            else
            {
                showCounter++;
            }
        }

        /// <summary>
        /// Builds the overlay, queues the placement, marks the flyout open and raises Opended
        /// unless this is a reopen after an unload.
        /// </summary>
        private void Show(FrameworkElement hostElement, FrameworkElement targetElement)
        {
            CreateFlyoutObjects(hostElement, targetElement);

            // AdornerLayer.GetAdornerLayer returns null when the host has no adorner layer above
            // it. The objects just created are then removed again and the flyout stays closed.
            if (CurrentHostElementAdornerLayer == null)
            {
                _isOpenInternal = false;
                CleanFlyoutObjects();

                return;
            }

            // Only queues the placement; the content stays at opacity 0 until the queued action
            // runs.
            CalcPlacementAndSetPlacement();
            
            // Set before IsOpen is written, so that the re-entrant OnIsOpenChangedAction sees
            // _isOpenInternal equal to show and returns.
            _isOpenInternal = true;
            InternalDepencencyPropertyUpdate(IsOpenProperty, true);

            // Tells the item it is in the open state; Close sets this back to false before the
            // delay.
            currentFlyoutItem.IsOpenForAnimation = true;

            if (!isLoadedAferUnloadedAndIsOpen)
            {
                RaiseEvent(new RoutedEventArgs(OpendedEvent));
            }

        }

        /// <summary>
        /// Queues a search over placementModes at Render priority, so that the host and target
        /// sizes are current when the search runs. The first mode that fits in both dimensions is
        /// applied. If none fits, the previous position is kept, or on a first placement the
        /// preferred mode is forced.
        /// </summary>
        private void CalcPlacementAndSetPlacement()
        {
            Action act = new Action(() =>
            {

                // Close or Unloaded can clean up between queueing and running this action.
                if (currentFlyoutAdorner == null)
                {
                    return;
                }

                // Hidden while the search toggles arrows and re-measures, so no intermediate
                // states are visible. It is restored at the end of the action.
                currentFlyoutAdorner.ContentPresenter.Opacity = 0;

                // The target's top-left corner in host coordinates, shared by every mode that is
                // tried.
                Point targetPointToHost = _currentPlacementTarget.TranslatePoint(new Point(0, 0), currentHostElement);

                bool calculatatedPlacementFits = false;
                foreach (FlyoutPlacementMode mode in placementModes)
                {
                    IPlacementAlgorithm placementAlgorithm;
                    FrameworkElement indicator;

                    // Shows the arrow for this mode before measuring, so the measured size of the
                    // item includes that arrow.
                    AssignPlacementModeObjects(mode, out placementAlgorithm, out indicator, true);

                    // Measured against the full host size, so the fit checks compare the item's
                    // desired size with the available space.
                    currentFlyoutItem.Measure(new Size(currentHostElement.ActualWidth, currentHostElement.ActualHeight));

                    if (placementAlgorithm != null)
                    {
                        placementAlgorithm.Setup(this, currentFlyoutItem, _currentPlacementTarget, currentHostElement, targetPointToHost);

                        // A mode must fit both axes; otherwise the next mode in placementModes is
                        // tried.
                        if (!placementAlgorithm.IsFitsHeight() || !placementAlgorithm.IsFitsWidth())
                        {
                            placementAlgorithm.Release();
                            continue;
                        }

                        PlacementAlgorithmResult result = placementAlgorithm.CalculatePlacement();
                        if (result != null)
                        {
                            UpdateIndicator(indicator, result);
                            UpdateFlyoutItemOrAdornerPlacement(result.FlyoutItemPlacement.X, result.FlyoutItemPlacement.Y);
                            placementAlgorithm.Release();

                            calculatatedPlacementFits = true;
                            lastSuccesPlacementMode = mode;
                            // Remembers the winning mode for the fallback below and for
                            // CurrentFlyoutItemSizeChanged.
                            break;
                        }
                        placementAlgorithm.Release();
                    }
                }

                // No mode fits. The arrows of the last fitting mode come back, and the item keeps
                // its current position.
                if (!calculatatedPlacementFits)
                {
                    UpdateFlyoutItemIndicatorVisiblity(currentFlyoutItem,
                        lastSuccesPlacementMode == FlyoutPlacementMode.Bottom,
                        lastSuccesPlacementMode == FlyoutPlacementMode.Top,
                        lastSuccesPlacementMode == FlyoutPlacementMode.Left,
                        lastSuccesPlacementMode == FlyoutPlacementMode.Right);

                    Point p = GetFlyoutOrAdornerPlacement();
                    // A position of (0,0) means the item was never placed, as on a first open
                    // where nothing fits. The preferred mode is then forced without a fit check.
                    // Example: PlacementMode is Bottom on first open, so the north arrow remains
                    // visible and BottomPlacement sets the position.
                    if (p.X == 0 && p.Y == 0)
                    {
                        FlyoutPlacementMode mode = placementModes[0];
                        IPlacementAlgorithm placementAlgorithm;
                        FrameworkElement indicator;
                        // Passing false keeps the arrow visibility set just above instead of
                        // switching to this mode's arrow.
                        AssignPlacementModeObjects(mode, out placementAlgorithm, out indicator, false);

                        if (placementAlgorithm != null)
                        {
                            placementAlgorithm.Setup(this, currentFlyoutItem, _currentPlacementTarget, currentHostElement, targetPointToHost);
                            PlacementAlgorithmResult result = placementAlgorithm.CalculatePlacement();
                            if (result != null)
                            {
                                UpdateIndicator(indicator, result);
                                UpdateFlyoutItemOrAdornerPlacement(result.FlyoutItemPlacement.X, result.FlyoutItemPlacement.Y);
                            }
                            placementAlgorithm.Release();
                        }
                    }
                }

                currentFlyoutAdorner.ContentPresenter.Opacity = 1;
            });

            // Render priority runs the action after pending layout work, so ActualWidth,
            // ActualHeight and the measured sizes are up to date.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, act);
        }

        /// <summary>
        /// Assigns the current placementAlgorithm and indicator based the target placement mode.
        /// </summary>
        /// <param name="mode">The target placement mode.</param>
        /// <param name="placementAlgorithm">Current placementalgorithm of the flayout.(Assignment of placementalgorithm by mode)</param>
        /// <param name="indicator">Current Indicator.</param>
        /// <param name="updateIndicators">Updates the Indicator bynd visibility.</param>
        private void AssignPlacementModeObjects(FlyoutPlacementMode mode, out IPlacementAlgorithm placementAlgorithm, out FrameworkElement indicator, bool updateIndicators = true)
        {
            // Each mode shows the arrow on the item's side that faces the target: below the target
            // the arrow is on the north edge, above it on the south edge. Other enum values give
            // null for both outputs, and callers then skip the placement.
            switch (mode)
            {
                case FlyoutPlacementMode.Bottom:
                    placementAlgorithm = new BottomPlacement();
                    if (updateIndicators)
                    {
                        UpdateFlyoutItemIndicatorVisiblity(currentFlyoutItem, true, false, false, false);
                    }
                    indicator = currentFlyoutItem.NorthIndicator;
                    break;

                case FlyoutPlacementMode.Top:
                    placementAlgorithm = new TopPlacement();
                    if (updateIndicators)
                    {
                        UpdateFlyoutItemIndicatorVisiblity(currentFlyoutItem, false, true, false, false);
                    }
                    indicator = currentFlyoutItem.SouthIndicator;
                    break;

                case FlyoutPlacementMode.Left:
                    placementAlgorithm = new LeftPlacement();
                    if (updateIndicators)
                    {
                        UpdateFlyoutItemIndicatorVisiblity(currentFlyoutItem, false, false, true, false);
                    }
                    indicator = currentFlyoutItem.EastIndicator;
                    break;

                case FlyoutPlacementMode.Right:
                    placementAlgorithm = new RightPlacement();
                    if (updateIndicators)
                    {
                        UpdateFlyoutItemIndicatorVisiblity(currentFlyoutItem, false, false, false, true);
                    }
                    indicator = currentFlyoutItem.WestIndicator;
                    break;

                default:
                    placementAlgorithm = null;
                    indicator = null;
                    break;
            }
        }

        private void UpdateFlyoutItemOrAdornerPlacement(double x, double y)
        {
            // Rounded to whole device-independent pixels. Math.Round rounds halves to even, so
            // 12.5 becomes 12 and 13.5 becomes 14.
            x = Math.Round(x);
            y = Math.Round(y);
            // A modal adorner covers the host with its dimmer, so the item moves inside it. A
            // non-modal adorner is moved as a whole.
            if (currentFlyoutAdorner.IsModal)
            {
                currentFlyoutItem.RenderTransform = new TranslateTransform()
                {
                    X = x,
                    Y = y
                };
            }
            else
            {
                currentFlyoutAdorner.Left = x;
                currentFlyoutAdorner.Top = y;
            }
        }

        /// <summary>
        /// Reads back the position written by UpdateFlyoutItemOrAdornerPlacement, using the same
        /// split between modal and non-modal.
        /// </summary>
        private Point GetFlyoutOrAdornerPlacement()
        {
            if (!currentFlyoutAdorner.IsModal)
            {
                return new Point(currentFlyoutAdorner.Left, currentFlyoutAdorner.Top);
            }
            else
            {
                // The cast relies on the TranslateTransform that the CurrentFlyoutItem setter and
                // UpdateFlyoutItemOrAdornerPlacement assign.
                TranslateTransform trans = (TranslateTransform)currentFlyoutItem.RenderTransform;
                return new Point(trans.X, trans.Y);
            }
        }

        /// <summary>
        /// Starts closing: it raises Closed at once and leaves the teardown and the IsOpen write to
        /// a 100 ms timer.
        /// </summary>
        private void Close()
        {
            if (!_isOpenInternal)
            {
                return;
            }

            // A close already in progress makes repeat calls no-ops, so Closed is raised only once
            // per open.
            if (closeAnimation)
            {
                return;
            }

            // Set first, so that re-entrant calls from Closed handlers return at the check above.
            closeAnimation = true;

            isLoadedAferUnloadedAndIsOpen = false;
            currentFlyoutItem.IsLoadedAferUnloadedAndIsOpen = false;
            // Switches the item out of its open state while it stays in the adorner layer for the
            // delay.
            currentFlyoutItem.IsOpenForAnimation = false;

            // Raised before IsOpen becomes false, so handlers still see IsOpen as true.
            RaiseEvent(new RoutedEventArgs(ClosedEvent));

            // A new one-shot timer for each close; DelayCloseTimerTick stops it and unhooks
            // itself.
            DispatcherTimer timer = new DispatcherTimer
                                        {
                                            Interval = TimeSpan.FromMilliseconds(100)
                                        };
            timer.Tick += DelayCloseTimerTick;
            timer.Start();
        }

        /// <summary>
        /// Close entry point for the item. It is ignored after Unloaded, which has already removed
        /// the overlay.
        /// </summary>
        protected internal void CloseByFlyoutItem()
        {
            if (!isLoaded)
            {
                return;
            }

            Close();
        }

        private void CurrentHostElementSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The placement stays current while the flyout is open or still closing.
            if (!_isOpenInternal && !closeAnimation)
            {
                return;
            }

            CalcPlacementAndSetPlacement();
        }

        /// <summary>
        /// Tries the last winning mode first, because the item usually keeps its side while its
        /// content grows or shrinks. A full search runs only when that mode no longer fits.
        /// </summary>
        private void CurrentFlyoutItemSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!_isOpenInternal && !closeAnimation)
            {
                return;
            }

            Point targetPointToHost = _currentPlacementTarget.TranslatePoint(new Point(0, 0), currentHostElement);

            IPlacementAlgorithm placementAlgorithm;
            FrameworkElement indicator;

            // Passing false keeps the current arrow, since the mode does not change on this path.
            AssignPlacementModeObjects(lastSuccesPlacementMode, out placementAlgorithm, out indicator, false);

            if (placementAlgorithm != null)
            {
                placementAlgorithm.Setup(this, currentFlyoutItem, _currentPlacementTarget, currentHostElement, targetPointToHost);

                if (!placementAlgorithm.IsFitsHeight() || !placementAlgorithm.IsFitsWidth())
                {
                    // The full search is queued, not run at once, and it picks a new mode and
                    // arrow.
                    CalcPlacementAndSetPlacement();
                }
                else
                {
                    PlacementAlgorithmResult result = placementAlgorithm.CalculatePlacement();
                    if (result != null)
                    {
                        UpdateIndicator(indicator, result);
                        UpdateFlyoutItemOrAdornerPlacement(result.FlyoutItemPlacement.X, result.FlyoutItemPlacement.Y);
                    }
                }
                placementAlgorithm.Release();
            }
        }

        /// <summary>
        /// Compares the wanted state, IsOpen and IsVisible together, with the actual state and
        /// opens or closes to match. It then mirrors IsOpen on the target's attached flag.
        /// </summary>
        private void OnIsOpenChangedAction()
        {
            if (!isLoaded)
            {
                return;
            }

            bool show = IsOpen && IsVisible;

            // Returns when nothing changes. One exception passes through: a show request while the
            // previous close is still running goes to Show, which queues it. Example: IsOpen is
            // set true during the close delay, so _isOpenInternal is still true and show is true,
            // but closeAnimation lets the call through.
            if (_isOpenInternal == show && !(show && closeAnimation))
            {
                return;
            }
           
            if (show)
            {
                Show();
            }
            else
            {
                // A close request drops a show deferred while the flyout was still closing.
                showCounter = 0;
                Close();
            }

            // Mirrors IsOpen, not the effective state, so a hidden flyout with IsOpen true still
            // flags its target.
            SetIsFlyoutOpen(PlacementTarget, IsOpen);
        }

        /// <summary>
        /// Closes the flyout on a click released on the dimmer, when that is allowed. Clicks whose
        /// original source is any other element, such as the item's content, are ignored.
        /// </summary>
        private void DimmerMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isOpenInternal)
            {
                return;
            }
            if (!IsCloseableByClick)
            {
                return;
            }
            if (currentFlyoutAdorner.Dimmer == e.OriginalSource)
            {
                Close();
            }

        }

        /// <summary>
        /// The order matters. The layer is cleared before the adorner is nulled, because the layer
        /// setter removes currentFlyoutAdorner and AdornerLayer.Remove throws on null.
        /// </summary>
        private void CleanFlyoutObjects()
        {
            CurrentHostElement = null;
            CurrentFlyoutItem = null;
            CurrentHostElementAdornerLayer = null;
            CurrentFlyoutAdorner = null;
            CurrentPlacementTarget = null;
        }

        /// <summary>
        /// The order matters. The item must exist before the adorner, whose setter makes
        /// CurrentFlyoutItem its content. The adorner must exist before the layer, whose setter
        /// adds currentFlyoutAdorner.
        /// </summary>
        private void CreateFlyoutObjects(FrameworkElement hostElement, FrameworkElement targetElement)
        {
            CurrentHostElement = hostElement;

            CurrentFlyoutItem = new FlyoutItem();

            if (!IsAttachedOnFormLayoutContainer)
            {
                CurrentFlyoutAdorner = new FlyoutAdorner(currentHostElement);
            }
            else
            {
                // On a form layout container the adorner also receives the target's bounds,
                // expressed relative to the window's content.
                var win = Window.GetWindow(this);
                CurrentFlyoutAdorner = new FlyoutAdorner(currentHostElement,
                    new Rect(PlacementTarget.TranslatePoint(new Point(),win.Content as UIElement), PlacementTarget.RenderSize));
            }

            // Hit testing of the whole overlay follows this element's IsHitTestVisible.
            Binding binding = new Binding("IsHitTestVisible");
            binding.Source = this;

            CurrentFlyoutAdorner.SetBinding(IsHitTestVisibleProperty, binding);

            CurrentHostElementAdornerLayer = AdornerLayer.GetAdornerLayer(currentHostElement);

            CurrentPlacementTarget = targetElement;
        }

        /// <summary>
        /// Sets the visibility of the indicators of the current flyout item.
        /// </summary>
        /// <param name="item">Current flyout item.</param>
        /// <param name="north">Visibility of the north indicator.</param>
        /// <param name="south">Visibility of the south indicator.</param>
        /// <param name="east">Visibility of the east indicator.</param>
        /// <param name="west">Visibility of the west indicator.</param>
        private void UpdateFlyoutItemIndicatorVisiblity(FlyoutItem item, bool north, bool south, bool east, bool west)
        {
            // Callers pass exactly one true flag for each mode, so only one arrow is visible at a
            // time.
            item.NorthIndicatorVisibility = north ? Visibility.Visible : Visibility.Collapsed;
            item.SouthIndicatorVisibility = south ? Visibility.Visible : Visibility.Collapsed;
            item.EastIndicatorVisibility = east ? Visibility.Visible : Visibility.Collapsed;
            item.WestIndicatorVisibility = west ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the try order. An open flyout picks it up at its next placement search.
        /// </summary>
        private void OnPlacementModeChangedAction(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == e.OldValue)
            {
                return;
            }

            UpdatePlacementModes(PlacementMode);
        }

        /// <summary>
        /// Updates the placement modes.
        /// </summary>
        /// <param name="mode">Target mode.</param>
        private void UpdatePlacementModes(FlyoutPlacementMode mode)
        {
            // The preferred mode comes first and its opposite second. Vertical preferences then
            // try Right and Left, horizontal ones Bottom and Top. The else branch covers Left and
            // any other value. Example: Right gives Right, Left, Bottom, Top.
            if (PlacementMode == FlyoutPlacementMode.Bottom)
            {
                placementModes = new[] { FlyoutPlacementMode.Bottom, FlyoutPlacementMode.Top, FlyoutPlacementMode.Right, FlyoutPlacementMode.Left };
            }
            else if (PlacementMode == FlyoutPlacementMode.Right)
            {
                placementModes = new[] { FlyoutPlacementMode.Right, FlyoutPlacementMode.Left, FlyoutPlacementMode.Bottom, FlyoutPlacementMode.Top };
            }
            else if (PlacementMode == FlyoutPlacementMode.Top)
            {
                placementModes = new[] { FlyoutPlacementMode.Top, FlyoutPlacementMode.Bottom, FlyoutPlacementMode.Right, FlyoutPlacementMode.Left };
            }
            else
            {
                placementModes = new[] { FlyoutPlacementMode.Left, FlyoutPlacementMode.Right, FlyoutPlacementMode.Bottom, FlyoutPlacementMode.Top };
            }
        }

        /// <summary>
        /// Only the adorner that exists now is changed; a transparent border is used while editing
        /// and the adorner's own brush otherwise.
        /// </summary>
        private void UpdateAdornerOverlayBackground()
        {
            if (currentFlyoutAdorner == null)
            {
                return;
            }

            if (IsFormLayoutElementEditing)
            {
                currentFlyoutAdorner.BordersBrush = Brushes.Transparent;
            }
            else
            {
                currentFlyoutAdorner.BordersBrush = null;
            }
        }

        /// <summary>
        /// Updates the indicator by placementresult.
        /// </summary>
        /// <param name="indicator">The target indicator.</param>
        /// <param name="placement">The placement result</param>
        private static void UpdateIndicator(FrameworkElement indicator, PlacementAlgorithmResult placement)
        {
            // Rounded like the item position. A null indicator, which comes from an unmatched
            // mode, is skipped.
            double x = Math.Round(placement.IndicatorOffset.X);

            double y = Math.Round(placement.IndicatorOffset.Y);

            if (indicator != null)
            {
                indicator.RenderTransform = new TranslateTransform()
                {
                    X = x,
                    Y = y
                };
            }
        }

        /// <summary>
        /// Moves the SizeChanged subscription from the old host to the new one, so only the current
        /// host triggers placements.
        /// </summary>
        private FrameworkElement CurrentHostElement
        {
            get { return currentHostElement; }
            set
            {
                if (currentHostElement != null)
                {
                    currentHostElement.SizeChanged -= CurrentHostElementSizeChanged;
                }

                currentHostElement = value;

                if (currentHostElement != null)
                {
                    currentHostElement.SizeChanged += CurrentHostElementSizeChanged;
                }
            }
        }

        /// <summary>
        /// Unhooks and unbinds the old item, then wires the new one. Its content, template, title,
        /// icon, style and DataContext are bound to this flyout, and ComputedIsMouseOver is bound
        /// to the item in the opposite direction.
        /// </summary>
        private FlyoutItem CurrentFlyoutItem
        {
            get { return currentFlyoutItem; }
            set
            {
                if (currentFlyoutItem != null)
                {
                    // Clears the item's back-reference, so a replaced item no longer points at
                    // this flyout.
                    currentFlyoutItem.Flyout = null;

                    currentFlyoutItem.SizeChanged -= CurrentFlyoutItemSizeChanged;

                    BindingOperations.ClearBinding(currentFlyoutItem, ContentControl.ContentTemplateProperty);
                    BindingOperations.ClearBinding(currentFlyoutItem, ContentControl.ContentProperty);
                    BindingOperations.ClearBinding(currentFlyoutItem, FlyoutItem.TitleProperty);
                    BindingOperations.ClearBinding(currentFlyoutItem, FlyoutItem.IconProperty);
                    BindingOperations.ClearBinding(currentFlyoutItem, StyleProperty);
                    BindingOperations.ClearBinding(currentFlyoutItem, DataContextProperty);
                    BindingOperations.ClearBinding(this, ComputedIsMouseOverProperty);
                }

                currentFlyoutItem = value;

                if (currentFlyoutItem != null)
                {
                    currentFlyoutItem.Flyout = this;

                    currentFlyoutItem.SizeChanged += CurrentFlyoutItemSizeChanged;

                    Binding bindingContentTemplate = new Binding("ContentTemplate");
                    bindingContentTemplate.Source = this;
                    this.currentFlyoutItem.SetBinding(ContentControl.ContentTemplateProperty, bindingContentTemplate);

                    Binding bindingContent = new Binding("Content");
                    bindingContent.Source = this;
                    this.currentFlyoutItem.SetBinding(ContentControl.ContentProperty, bindingContent);

                    Binding bindingTitle = new Binding("Title");
                    bindingTitle.Source = this;
                    this.currentFlyoutItem.SetBinding(FlyoutItem.TitleProperty, bindingTitle);

                    Binding bindingIcon = new Binding("Icon");
                    bindingIcon.Source = this;
                    this.currentFlyoutItem.SetBinding(FlyoutItem.IconProperty, bindingIcon);

                    Binding bindingFlyoutItemStyle = new Binding("FlyoutItemStyle");
                    bindingFlyoutItemStyle.Source = this;
                    this.currentFlyoutItem.SetBinding(StyleProperty, bindingFlyoutItemStyle);

                    Binding bindingDataContext = new Binding("DataContext");
                    bindingDataContext.Source = this;
                    this.currentFlyoutItem.SetBinding(FrameworkElement.DataContextProperty, bindingDataContext);

                    Binding bindingMyBinding = new Binding("IsMouseOver");
                    bindingMyBinding.Mode = BindingMode.OneWay;
                    bindingMyBinding.Source = currentFlyoutItem;
                    this.SetBinding(ComputedIsMouseOverProperty, bindingMyBinding);

                    // Starts every item at a zero translation, so GetFlyoutOrAdornerPlacement
                    // returns (0,0) until the first successful placement.
                    currentFlyoutItem.RenderTransform = new TranslateTransform();

                    if (isLoadedAferUnloadedAndIsOpen)
                    {
                        currentFlyoutItem.IsLoadedAferUnloadedAndIsOpen = true;
                    }

                    // Builds the item's template now instead of at its first layout pass, before
                    // placement reads its indicator elements.
                    currentFlyoutItem.ApplyTemplate();


                }
            }
        }

        /// <summary>
        /// Unhooks the old adorner and clears its content, then sets up the new one: modal state,
        /// dimmer click handler, dimmer background binding and the item as content.
        /// </summary>
        public FlyoutAdorner CurrentFlyoutAdorner
        {
            get { return currentFlyoutAdorner; }
            set
            {
                if (currentFlyoutAdorner != null)
                {
                    if (currentFlyoutAdorner.IsModal)
                    {
                        currentFlyoutAdorner.Dimmer.MouseLeftButtonUp -= DimmerMouseLeftButtonUp;
                    }

                    BindingOperations.ClearBinding(currentFlyoutAdorner.Dimmer, Border.BackgroundProperty);

                    currentFlyoutAdorner.Content = null;
                }

                currentFlyoutAdorner = value;

                if (currentFlyoutAdorner != null)
                {
                    // Copied once here; the click handler hookup and removal both depend on this
                    // value.
                    currentFlyoutAdorner.IsModal = IsModal;
                    if (currentFlyoutAdorner.IsModal)
                    {
                        currentFlyoutAdorner.Dimmer.MouseLeftButtonUp += DimmerMouseLeftButtonUp;
                    }

                    Binding myBinding = new Binding("DimmerBackground");
                    myBinding.Source = this;

                    currentFlyoutAdorner.Dimmer.SetBinding(Border.BackgroundProperty, myBinding);

                    currentFlyoutAdorner.Content = CurrentFlyoutItem;

                    // Starts hidden; the queued placement action sets the opacity to 1 after
                    // positioning.
                    currentFlyoutAdorner.ContentPresenter.Opacity = 0;
                }
            }
        }

        /// <summary>
        /// Removes the current adorner from the old layer and adds it to the new one, so
        /// currentFlyoutAdorner must be set when this is assigned.
        /// </summary>
        private AdornerLayer CurrentHostElementAdornerLayer
        {
            get { return currentHostElementAdornerLayer; }
            set
            {
                if (currentHostElementAdornerLayer != null)
                {
                    currentHostElementAdornerLayer.Remove(currentFlyoutAdorner);
                }

                currentHostElementAdornerLayer = value;

                if (currentHostElementAdornerLayer != null)
                {
                    currentHostElementAdornerLayer.Add(currentFlyoutAdorner);
                }
            }
        }

        /// <summary>
        /// Moves the LayoutUpdated subscription to the new target so the flyout follows the target
        /// when it moves.
        /// </summary>
        private FrameworkElement CurrentPlacementTarget
        {
            get
            {
                return _currentPlacementTarget;
            }
            set
            {
                if (_currentPlacementTarget != null)
                {
                    _currentPlacementTarget.LayoutUpdated -= CurrentPlacementTargetOnLayoutUpdated;
                }
                _currentPlacementTarget = value;
                if (_currentPlacementTarget != null)
                {
                    _currentPlacementTarget.LayoutUpdated += CurrentPlacementTargetOnLayoutUpdated;
                }
            }
        }

        /// <summary>
        /// Last seen target position in host coordinates. LayoutUpdated fires for any layout pass,
        /// so the placement is recomputed only when this position changes. Example: the target
        /// moves from (100,40) to (100,60) and a placement is queued; an unchanged position queues
        /// nothing.
        /// </summary>
        private Point _lastPointOfTarget;
        private void CurrentPlacementTargetOnLayoutUpdated(object sender, EventArgs eventArgs)
        {
            if (currentHostElement != null)
            {
                var pointOfTarget = _currentPlacementTarget.TranslatePoint(new Point(), currentHostElement);
                if (_lastPointOfTarget.Equals(pointOfTarget) == false)
                {
                    _lastPointOfTarget = pointOfTarget;
                    CalcPlacementAndSetPlacement();
                }
            }
        }

        #region Routed Event

        /// <summary>
        /// Both events bubble from this element. Closed is raised at the start of the close delay,
        /// and Opended is skipped on a reopen after an unload.
        /// </summary>
        public static readonly RoutedEvent OpendedEvent =
            EventManager.RegisterRoutedEvent("Opended", RoutingStrategy.Bubble, typeof(OpendedEventHandler), typeof(Flyout));
        public static readonly RoutedEvent ClosedEvent =
            EventManager.RegisterRoutedEvent("Closed", RoutingStrategy.Bubble, typeof(ClosedEventHandler), typeof(Flyout));

        #endregion

        #region Commands

        /// <summary>
        /// A routed command owned by Flyout; no handler for it is registered in this class.
        /// </summary>
        public static readonly RoutedCommand CloseCommand = new RoutedCommand("CloseCommand", typeof(Flyout));


        #endregion
    }
}
