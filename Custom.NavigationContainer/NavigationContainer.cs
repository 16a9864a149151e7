using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Custom.NavigationContainer
{
    /// <summary>
    /// Shows one item per page, laid out in PART_ItemContainer, and moves between pages by
    /// animating that container's Margin. PART_SizeHelper supplies the page size. Visibility is
    /// kept only for the current item and its NavigationContainerItem; the other items show a
    /// snapshot instead.
    /// </summary>
    [Description("The class NavigationContainer represents a custom navigation container for views. Transitions between views are animated.")]
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(NavigationContainerItem))]
    [TemplatePart(Name = "PART_ItemContainer", Type = typeof(UniformGrid))]
    [TemplatePart(Name = "PART_SizeHelper", Type = typeof(FrameworkElement))]
    public class NavigationContainer : ListBox, IDisposable
    {
        #region Private members

        /// <summary>
        /// Indicates whether the internal initial is finished.
        /// </summary>
        private bool internalIsLoaded;

        /// <summary>
        /// The animation used for the navigation.
        /// </summary>
        private ThicknessAnimation navAnimation;

        /// <summary>
        /// The storyboard.
        /// </summary>
        private Storyboard storyboard;

        /// <summary>
        /// "Applied" status of the Navigation Animation Storyboard
        /// </summary>
        private bool isStoryboardApplied;

        /// <summary>
        /// The part item container.
        /// </summary>
        private UniformGrid partItemContainer;

        #endregion

        #region Constants

        /// <summary>
        /// The constant used to define the CustomerComponent properties category.
        /// </summary>
        private const string PROPERTY_CATEGORY = "Customer NavigationContainer Properties";

        #endregion

        #region Properties

        #region Properties PreviousIndex

        /// <summary>
        /// Identifies the PreviousItem read-only dependency property.
        /// </summary>
        public static DependencyPropertyKey PreviousItemPropertyKey = DependencyProperty.RegisterReadOnly("PreviousItem", typeof(object), typeof(NavigationContainer), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the PreviousItem dependency property.
        /// </summary>
        public static readonly DependencyProperty PreviousItemProperty = PreviousItemPropertyKey.DependencyProperty;

        #endregion

        #region Properties NextIndex

        /// <summary>
        /// Identifies the NextItem read-only dependency property.
        /// </summary>
        public static DependencyPropertyKey NextItemPropertyKey = DependencyProperty.RegisterReadOnly("NextItem", typeof(object), typeof(NavigationContainer), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the NextItem dependency property.
        /// </summary>
        public static readonly DependencyProperty NextItemProperty = NextItemPropertyKey.DependencyProperty;

        #endregion

        #region PrevIndexTemplate

        /// <summary>
        /// Identifies the PreviousItemTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty PreviousItemTemplateProperty = DependencyProperty.Register("PreviousItemTemplate", typeof(DataTemplate), typeof(NavigationContainer), new FrameworkPropertyMetadata(null));

        #endregion

        #region NextIndexTemplate

        /// <summary>
        /// Identifies the NextItemTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty NextItemTemplateProperty = DependencyProperty.Register("NextItemTemplate", typeof(DataTemplate), typeof(NavigationContainer), new FrameworkPropertyMetadata(null));

        #endregion

        #region Properties GlobalContent

        /// <summary>
        /// Identifies the GlobalContent dependency property.
        /// </summary>
        public static readonly DependencyProperty GlobalContentProperty = DependencyProperty.Register("GlobalContent", typeof(object), typeof(NavigationContainer), new FrameworkPropertyMetadata(null));

        #endregion

        #region Properties GlobalContentTemplate

        /// <summary>
        /// Identifies the GlobalContentTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty GlobalContentTemplateProperty = DependencyProperty.Register("GlobalContentTemplate", typeof(DataTemplate), typeof(NavigationContainer), new FrameworkPropertyMetadata(null));

        #endregion

        #region Properties Orientation

        /// <summary>
        /// Identifies the Orientation dependency property.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(NavigationContainer), new FrameworkPropertyMetadata(Orientation.Horizontal));

        #endregion

        #region Properties PreRenderItem

        /// <summary>
        /// Identifies the PreRenderItem dependency property.
        /// </summary>
        public static readonly DependencyProperty PreRenderItemProperty = DependencyProperty.Register("PreRenderItem", typeof(bool), typeof(NavigationContainer), new FrameworkPropertyMetadata(false));

        #endregion

        #endregion

        /// <summary>
        /// The previous index.
        /// </summary>
        public int PreviousIndex;

        #region Temporary Properties

        #region Properties PreviousIndex

        /// <summary>
        /// Gets or sets the previous item.
        /// </summary>
        /// <value>
        /// The previous item.
        /// </value>
        [Description("Gets or sets the previous item.")]
        [Category(PROPERTY_CATEGORY)]
        public object PreviousItem
        {
            get { return (object)this.GetValue(PreviousItemProperty); }
            private set { this.SetValue(PreviousItemPropertyKey, value); }
        }

        #endregion

        #region Properties NextIndex

        /// <summary>
        /// Gets or sets the next item.
        /// </summary>
        /// <value>
        /// The next item.
        /// </value>
        [Description("Gets or sets the next item.")]
        [Category(PROPERTY_CATEGORY)]
        public object NextItem
        {
            get { return (object)this.GetValue(NextItemProperty); }
            private set { this.SetValue(NextItemPropertyKey, value); }
        }

        #endregion

        #region Properties PreviousItemTemplate

        /// <summary>
        /// Gets or sets the previous item template.
        /// </summary>
        /// <value>
        /// The previous item template.
        /// </value>
        [Description("Gets or sets the previous item template.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplate PreviousItemTemplate
        {
            get { return (DataTemplate)this.GetValue(PreviousItemTemplateProperty); }
            set { this.SetValue(PreviousItemTemplateProperty, value); }
        }

        #endregion

        #region Properties NextItemTemplate

        /// <summary>
        /// Gets or sets the next item template.
        /// </summary>
        /// <value>
        /// The next item template.
        /// </value>
        [Description("Gets or sets the next item template.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplate NextItemTemplate
        {
            get { return (DataTemplate)this.GetValue(NextItemTemplateProperty); }
            set { this.SetValue(NextItemTemplateProperty, value); }
        }

        #endregion

        #region Properties GlobalContent

        /// <summary>
        /// Gets or sets the global content.
        /// </summary>
        /// <value>
        /// The global content.
        /// </value>
        [Description("Gets or sets the global content.")]
        [Category(PROPERTY_CATEGORY)]
        [Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty()]
        public object GlobalContent
        {
            get { return (object)this.GetValue(GlobalContentProperty); }
            set { this.SetValue(GlobalContentProperty, value); }
        }

        #endregion

        #region Properties GlobalContentTemplate

        /// <summary>
        /// Gets or sets the global content template.
        /// </summary>
        /// <value>
        /// The global content template.
        /// </value>
        [Description("Gets or sets the global content template.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplate GlobalContentTemplate
        {
            get { return (DataTemplate)this.GetValue(GlobalContentTemplateProperty); }
            set { this.SetValue(GlobalContentTemplateProperty, value); }
        }

        #endregion

        #region Properties Orientation

        /// <summary>
        /// Gets or sets the orientation.
        /// </summary>
        /// <value>
        /// The orientation.
        /// </value>
        [Description("Gets or sets the orientation.")]
        [Category(PROPERTY_CATEGORY)]
        public Orientation Orientation
        {
            get { return (Orientation)this.GetValue(OrientationProperty); }
            set { this.SetValue(OrientationProperty, value); }
        }

        #endregion

        #region Properties PreRenderItem

        /// <summary>
        /// Gets or sets the PreRenderItem property. This dependency property 
        /// indicates whether the selected item is made visible before the navigation animation ends.
        /// </summary>
        public bool PreRenderItem
        {
            get { return (bool)this.GetValue(PreRenderItemProperty); }
            set { this.SetValue(PreRenderItemProperty, value); }
        }

        #endregion
        #endregion

        #region Dispose functions and accessories

        /// <summary>
        /// Handles the Completed event of the storyboard control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void StoryboardCompleted(object sender, EventArgs e)
        {
            // The storyboard uses FillBehavior.Stop, so the animated Margin is dropped when it
            // completes. Writing the final Margin here as a local value keeps the panel in place.
            // When PreRenderItem is false, this is also the point where the selected item is made
            // visible.
            this.AnimateToIndex(this.SelectedIndex, false);
        }

        #endregion

        #region Command members

        /// <summary>
        /// Identifies the NavigateLeftCommand routed command.
        /// </summary>
        public static readonly RoutedCommand NavigateLeftCommand = new RoutedCommand("NavigateLeftCommand", typeof(NavigationContainer));

        /// <summary>
        /// Determines whether [can execute navigate left command] [the specified sender].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private static void CanExecuteNavigateLeftCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            NavigationContainer item = sender as NavigationContainer;
            // This is false while nothing is selected (index -1) and on the first item.
            e.CanExecute = item.SelectedIndex > 0;
        }

        /// <summary>
        /// Executes the navigate left command.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private static void ExecuteNavigateLeftCommand(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationContainer item = sender as NavigationContainer;
            // Changing SelectedIndex goes through OnSelectionChanged, which updates the previews
            // and starts the slide.
            item.SelectedIndex--;
        }

        /// <summary>
        /// Identifies the NavigateRightCommand routed command.
        /// </summary>
        public static readonly RoutedCommand NavigateRightCommand = new RoutedCommand("NavigateRightCommand", typeof(NavigationContainer));

        /// <summary>
        /// Determines whether [can execute navigate right command] [the specified sender].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="CanExecuteRoutedEventArgs"/> instance containing the event data.</param>
        private static void CanExecuteNavigateRightCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            NavigationContainer item = sender as NavigationContainer;
            // With no selection (-1) and at least one item this is true, and executing moves to
            // index 0. With no items, -1 < -1 is false.
            e.CanExecute = item.SelectedIndex < item.Items.Count - 1;
        }

        /// <summary>
        /// Executes the navigate right command.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ExecutedRoutedEventArgs"/> instance containing the event data.</param>
        private static void ExecuteNavigateRightCommand(object sender, ExecutedRoutedEventArgs e)
        {
            NavigationContainer item = sender as NavigationContainer;
            // CanExecute keeps this within the last index.
            item.SelectedIndex++;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationContainer"/> class.
        /// </summary>
        public NavigationContainer()
        {
            // Wait for the internal loaded object to initialize the custom control.
            this.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        // This guard makes Init run at most once from this callback, even if the
                        // callback is queued again.
                        if (this.internalIsLoaded)
                        {
                            return;
                        }

                        // Sets the internal is loaded control
                        this.internalIsLoaded = true;

                        // Initializes the custom control
                        this.Init();
                    }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // -1 means there is no previous index yet.
            this.PreviousIndex = -1;
        }

        /// <summary>
        /// Initializes the <see cref="NavigationContainer"/> class.
        /// </summary>
        static NavigationContainer()
        {
            // Without this override the ListBox style would apply instead of the
            // NavigationContainer style.
            NavigationContainer.DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationContainer), new FrameworkPropertyMetadata(typeof(NavigationContainer)));
            // Class bindings give every instance both commands without per-instance
            // CommandBindings.
            CommandManager.RegisterClassCommandBinding(typeof(NavigationContainer), new CommandBinding(NavigationContainer.NavigateLeftCommand, ExecuteNavigateLeftCommand, CanExecuteNavigateLeftCommand));
            CommandManager.RegisterClassCommandBinding(typeof(NavigationContainer), new CommandBinding(NavigationContainer.NavigateRightCommand, ExecuteNavigateRightCommand, CanExecuteNavigateRightCommand));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Initializes the components of the custom control.
        /// </summary>
        private void Init()
        {
            // OnApplyTemplate can call Init before the Loaded-priority callback; this check defers
            // that work until the callback runs.
            if (!this.internalIsLoaded)
            {
                return;
            }

            // The panel must be sized before positioning, because the offsets are multiples of the
            // PartSizeHelper size.
            this.InitPanel();

            if (this.SelectedIndex == this.SelectedIndex)
            {
                // The first placement jumps straight to the selected page with no slide.
                this.AnimateToIndex(this.SelectedIndex, false);
            }
            else
            {
                this.UpdateIndex();
            }
        }

        #endregion

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Going through the property setter detaches the storyboard's Completed handler from
            // the old container.
            this.PartItemContainer = null;
            this.PartSizeHelper = null;
            this.navAnimation = null;
            this.storyboard = null;
            this.isStoryboardApplied = false;
        }

        /// <summary>
        /// Method to initialize a control.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template parts may be missing, and then these are null. InitPanel checks both
            // through IsChangeAllowed, and AnimateToIndex returns early without a container.
            this.PartItemContainer = this.GetTemplateChild("PART_ItemContainer") as UniformGrid;
            this.PartSizeHelper = this.GetTemplateChild("PART_SizeHelper") as FrameworkElement;
            // This has no effect until internalIsLoaded is set, so the initial layout always waits
            // for the Loaded-priority callback.
            this.Init();
        }

        /// <summary>
        /// Raises the System.Windows.Controls.ItemContainerGenerator.ItemsChanged event.
        /// </summary>
        /// <param name="e">Arguments of the event being raised.</param>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // The panel length is ItemCount pages, so it must be recomputed for every kind of
            // collection change.
            this.InitPanel();

            // Add, Move, Remove and Replace snap the panel to the selected page here, and they do
            // it without animation.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    this.AnimateToIndex(this.SelectedIndex, false);
                    break;
                case NotifyCollectionChangedAction.Move:
                    this.AnimateToIndex(this.SelectedIndex, false);
                    break;
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    this.AnimateToIndex(this.SelectedIndex, false);
                    break;
            }
        }

        /// <summary>
        /// Create the container element to use to display a single item in a
        /// System.Windows.Controls.ListBox.
        /// </summary>
        /// <returns>
        /// The container element to use to display a single item in a System.Windows.Controls.ListBox.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Every generated container is a NavigationContainerItem, which UpdateIndex relies on
            // when it casts ContainerFromIndex.
            return new NavigationContainerItem();
        }

        /// <summary>
        /// Determine if the specified item is (or is eligible to be) its own container.
        /// See <see cref="http://msdn.microsoft.com/en-us/library/system.windows.controls.itemscontrol.isitemitsowncontaineroverride.aspx">MSDN</see> for detailed information.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <returns>
        /// True if the item is (or is eligible to be) its own container; otherwise, false.
        /// </returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that already are NavigationContainerItem are used directly and get no wrapper.
            return item is NavigationContainerItem;
        }

        /// <summary>
        /// Raises the System.Windows.FrameworkElement.SizeChanged event, using the specified information as part of the eventual event data.
        /// </summary>
        /// <param name="sizeInfo">Details of the old and new size involved in the change.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Size changes before load are ignored. The deferred Init performs the first layout
            // with the sizes current at that time.
            if (!this.internalIsLoaded)
            {
                return;
            }

            // A new page size changes both the panel length and every page offset, so both are
            // redone, with no animation.
            this.InitPanel();
            this.AnimateToIndex(this.SelectedIndex, false);
        }

        /// <summary>
        /// Raises the SelectionChanged event.
        /// </summary>
        /// <param name="e">Provides data for the event. Specifically, the SelectionChanged event data.</param>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // The previews are set before the load check so that PreviousItem and NextItem are
            // correct even before loading. For example, with SelectedIndex 0, PreviousItem is null
            // and NextItem is Items[1]. With SelectedIndex -1, NextItem is Items[0].
            int prevIndex = this.SelectedIndex - 1;
            int nextIndex = this.SelectedIndex + 1;

            this.PreviousItem = this.IsIndexValid(prevIndex) ? this.Items[prevIndex] : null;
            this.NextItem = this.IsIndexValid(nextIndex) ? this.Items[nextIndex] : null;

            if (!this.internalIsLoaded)
            {
                return;
            }

            // The slide is animated only once an item has been made visible (_currentVisibleIndex
            // >= 0). Before that, the panel jumps.
            this.AnimateToIndex(this.SelectedIndex, this._currentVisibleIndex >= 0);
        }

        private bool IsIndexValid(int index)
        {
            // Valid range is 0 to Items.Count - 1. Every index is out of range when the list is
            // empty.
            return ((index >= 0) && (index < this.Items.Count));
        }

        #region Internal methods

        /// <summary>
        /// Computes the nearest multiple.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="div">The div.</param>
        /// <returns>Value.</returns>
        public double NearestMultiple(double value, double div)
        {
            // This rounds down to a multiple of div. For example, (250, 100) gives 200 and (-50,
            // 100) gives -100.
            return ((int)Math.Floor(value / div)) * div;
        }

        /// <summary>
        /// Initializes the scroll panel (part item container).
        /// </summary>
        private void InitPanel()
        {
            // Both template parts are required. Without them, sizing is skipped silently.
            if (!this.IsChangeAllowed)
            {
                return;
            }

            if (this.Orientation == Orientation.Horizontal)
            {
                // For example, 4 items with a helper width of 300 give a panel width of 1200, so
                // each page spans exactly one viewport.
                this.PartItemContainer.Width = this.ItemCount * this.PartSizeHelper.ActualWidth;
            }
            else
            {
                this.PartItemContainer.Height = this.ItemCount * this.PartSizeHelper.ActualHeight;
            }
        }

        /// <summary>
        /// Animates to index.
        /// </summary>
        /// <param name="newIndex">The new index.</param>
        /// <param name="withAnimation">If set to <c>true</c> with animation.</param>
        private void AnimateToIndex(int newIndex, bool withAnimation = true)
        {
            // With no template container there is nothing to move. Visibility is not updated
            // either.
            if (this.PartItemContainer == null)
            {
                return;
            }

            if (withAnimation)
            {
                // Starting from the current Margin lets a slide that is interrupted mid-way
                // continue from where the panel is, instead of jumping.
                this.navAnimation.From = this.PartItemContainer.Margin;
                if (this.Orientation == Orientation.Horizontal)
                {
                    // Only the leading side changes. For example, with index 2 and width 300, Left
                    // is -600. The other three sides keep their current values.
                    this.navAnimation.To = new Thickness(-this.ItemWidth * newIndex, this.ScrollMargin.Top, this.ScrollMargin.Right, this.ScrollMargin.Bottom);
                }
                else
                {
                    this.navAnimation.To = new Thickness(this.ScrollMargin.Left, -this.ItemHeight * newIndex, this.ScrollMargin.Right, this.ScrollMargin.Bottom);
                }

                // Stop is called only after a first Begin. Restarting replaces any slide still
                // running.
                if (this.isStoryboardApplied)
                {
                    this.storyboard.Stop();
                }
                this.storyboard.Begin();

                // From this point on, every new animated navigation stops the running storyboard
                // first.
                this.isStoryboardApplied = true;
            }
            else
            {
                if (this.Orientation == Orientation.Horizontal)
                {
                    // This is a local value, and it becomes the resting position once the
                    // animation's fill is dropped.
                    this.PartItemContainer.Margin = new Thickness(-this.ItemWidth * newIndex, this.ScrollMargin.Top, this.ScrollMargin.Right, this.ScrollMargin.Bottom);
                }
                else
                {
                    this.PartItemContainer.Margin = new Thickness(this.ScrollMargin.Left, -this.ItemHeight * newIndex, this.ScrollMargin.Right, this.ScrollMargin.Bottom);
                }

                // Without PreRenderItem the item swap waits until the panel is already at its
                // final position. This includes the completion callback path.
                if (!this.PreRenderItem)
                {
                    this.UpdateIndex();
                }
            }

            // With PreRenderItem the new item is shown at the start, so it is rendered while it
            // slides in. This runs for both the animated and the direct path.
            if (this.PreRenderItem)
            {
                this.UpdateIndex();
            }
        }
        #endregion

        /// <summary>
        /// -1 until the first item has been made visible. OnSelectionChanged uses this to decide
        /// whether to animate.
        /// </summary>
        private int _currentVisibleIndex = -1;
        /// <summary>
        /// Holds at most one pending delayed hide per item container, so a later navigation can
        /// cancel it.
        /// </summary>
        private readonly Dictionary<NavigationContainerItem, CancellationTokenSource> _visibilityCancellationToken = new Dictionary<NavigationContainerItem, CancellationTokenSource>();

        private void UpdateIndex()
        {
            if (this.IsIndexValid(this._currentVisibleIndex))
            {
                // The container may not be generated yet. In that case nothing changes, including
                // _currentVisibleIndex.
                var oldItem = this.ItemContainerGenerator.ContainerFromIndex(this._currentVisibleIndex) as NavigationContainerItem;
                if (oldItem == null)
                {
                    return;
                }

                if (this.PreRenderItem)
                {
                    CancellationTokenSource cancellationToken;
                    // Any earlier pending hide for the same item is cancelled before a new one is
                    // scheduled.
                    if (this._visibilityCancellationToken.TryGetValue(oldItem, out cancellationToken))
                    {
                        cancellationToken.Cancel();
                    }

                    cancellationToken = new CancellationTokenSource();
                    // The hide happens after 1000 ms, which matches the 1 second slide, so the old
                    // view stays rendered while it moves out. The continuation runs on the UI
                    // context, and because of NotOnCanceled a cancelled token skips the hide.
                    Task.Delay(1000, cancellationToken.Token)
                        .ContinueWith(delayTask => oldItem.IsContainerVisible = false, cancellationToken.Token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.FromCurrentSynchronizationContext());
                    this._visibilityCancellationToken[oldItem] = cancellationToken;
                }
                else
                {
                    oldItem.IsContainerVisible = false;
                }
            }

            if (this.IsIndexValid(this.SelectedIndex))
            {
                // If the new container is not generated, _currentVisibleIndex stays at the old
                // index, so the next call retries from there.
                var newItem = this.ItemContainerGenerator.ContainerFromIndex(this.SelectedIndex) as NavigationContainerItem;
                if (newItem == null)
                {
                    return;
                }

                CancellationTokenSource cancellationToken;
                // The selected item may still have a delayed hide pending from an earlier
                // navigation. Cancelling it keeps the item visible.
                if (this.PreRenderItem && this._visibilityCancellationToken.TryGetValue(newItem, out cancellationToken))
                {
                    cancellationToken.Cancel();
                }

                newItem.IsContainerVisible = true;
            }

            // This records which item is shown, so the next call knows which one to hide.
            this._currentVisibleIndex = this.SelectedIndex;
        }

        #region Properties

        #region Public properties

        /// <summary>
        /// Gets the item count.
        /// </summary>
        /// <value>
        /// The item count.
        /// </value>
        public int ItemCount { get { return this.Items.Count; } }

        /// <summary>
        /// Gets the index of the current.
        /// </summary>
        /// <value>
        /// The index of the current.
        /// </value>
        public int CurrentIndex { get { return ((this.Orientation == Orientation.Horizontal) ? (int)(-(this.ScrollMargin.Left / this.ItemWidth)) : (int)(-(this.ScrollMargin.Top / this.ItemHeight))); } }

        /// <summary>
        /// Gets the width of the item.
        /// </summary>
        /// <value>
        /// The width of the item.
        /// </value>
        public double ItemWidth { get { return (this.PartSizeHelper == null) ? 0 : this.PartSizeHelper.ActualWidth; } }

        /// <summary>
        /// Gets the height of the item.
        /// </summary>
        /// <value>
        /// The height of the item.
        /// </value>
        public double ItemHeight { get { return (this.PartSizeHelper == null) ? 0 : this.PartSizeHelper.ActualHeight; } }

        /// <summary>
        /// Gets the scroll margin.
        /// </summary>
        /// <value>
        /// The scroll margin.
        /// </value>
        public Thickness ScrollMargin { get { return (this.PartItemContainer == null) ? new Thickness(0) : this.PartItemContainer.Margin; } }

        /// <summary>
        /// Gets a value indicating whether this instance is change allowed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is change allowed; otherwise, <c>false</c>.
        /// </value>
        public bool IsChangeAllowed { get { return (this.PartItemContainer != null) && (this.PartSizeHelper != null); } }

        #endregion
        #endregion

        #region Part objects

        /// <summary>
        /// Gets or sets the part item container.
        /// </summary>
        /// <value>
        /// The part item container.
        /// </value>
        protected UniformGrid PartItemContainer
        {
            get { return this.partItemContainer; }
            set
            {
                // Reassigning the same container does not rebuild the storyboard.
                if (this.partItemContainer == value)
                {
                    return;
                }

                // The old storyboard's Completed handler is detached, so a storyboard that is
                // released cannot snap the panel later.
                if (this.partItemContainer != null)
                {
                    this.storyboard.Completed -= this.StoryboardCompleted;
                    this.navAnimation = null;
                    this.storyboard = null;
                }

                this.partItemContainer = value;

                if (this.partItemContainer != null)
                {
                    // The 1 second duration matches the 1000 ms delay used for delayed hiding in
                    // UpdateIndex.
                    this.navAnimation = new ThicknessAnimation
                    {
                        Duration = TimeSpan.FromSeconds(1),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                    };
                    Storyboard.SetTarget(this.navAnimation, this.partItemContainer);
                    // The animation targets the container's Margin, which is the same property the
                    // direct path in AnimateToIndex sets.
                    Storyboard.SetTargetProperty(this.navAnimation, new PropertyPath(Control.MarginProperty));

                    // With FillBehavior.Stop the animated value is removed when the storyboard
                    // ends. StoryboardCompleted then sets the final Margin locally.
                    this.storyboard = new Storyboard { FillBehavior = FillBehavior.Stop };
                    this.storyboard.Children.Add(this.navAnimation);
                    this.storyboard.Completed += this.StoryboardCompleted;
                }
            }
        }

        /// <summary>
        /// Gets or sets the part item size.
        /// </summary>
        /// <value>
        /// The part item size.
        /// </value>
        protected FrameworkElement PartSizeHelper { get; set; }
        #endregion
    }
}
