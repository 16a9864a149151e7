/*
 * Container for HeaderTreeView that adds nesting depth, header pinning state, an extra header, and
 * check and selection behaviour to a tree item. Each container sets the Depth of the child
 * containers it creates or adopts to its own depth plus one, and the depth becomes a left margin.
 * HeaderTreeView writes HeaderOffset and IsStaying through the public keys to pin headers. It also
 * listens for the bubbling HeaderHeightChanged that this item raises when its header height
 * changes. Changes made before a Loaded-priority dispatcher callback has run raise no event and
 * leave HasAdditionalHeader alone; OnLoaded then sets that flag from the current value.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Custom.HeaderTreeView
{
    [StyleTypedProperty(Property = "HeaderTreeViewItemToggleButtonStyle", StyleTargetType = typeof(ToggleButton))]
    public class HeaderTreeViewItem : TreeViewItem
    {
        #region local members

        /// <summary>
        /// Set by the dispatcher callback queued in the constructor; until then the HeaderHeight
        /// and AdditionalHeader change callbacks return early.
        /// </summary>
        private bool internalIsLoaded;
        private const string PROPERTY_CATEGORY = "Customer HeaderTreeViewItem Properties";

        #endregion

        #region dependency properties

        #region Depth
        /// <summary>
        /// Its change callback is the DepthLength one, so a new depth recomputes DepthMargin.
        /// </summary>
        public static DependencyPropertyKey DepthPropertyKey =
            DependencyProperty.RegisterReadOnly("Depth", typeof(int), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata((int)0, DepthLengthPropertyChanged));

        public static readonly DependencyProperty DepthProperty = DepthPropertyKey.DependencyProperty;
        #endregion

        #region DepthLength

        /// <summary>
        /// Width of one nesting level; each change recomputes DepthMargin.
        /// </summary>
        public static readonly DependencyProperty DepthLengthProperty =
            DependencyProperty.Register("DepthLength", typeof(double), typeof(HeaderTreeViewItem),
                new FrameworkPropertyMetadata((double)10, DepthLengthPropertyChanged));

        #endregion

        #region DepthMargin
        /// <summary>
        /// Left margin of Depth times DepthLength, for example depth 3 with length 10 gives 30; the
        /// other sides stay 0. Depth 0 never fires the change callback, but the default empty
        /// Thickness already matches.
        /// </summary>
        public static DependencyPropertyKey DepthMarginPropertyKey =
            DependencyProperty.RegisterReadOnly("DepthMargin", typeof(Thickness), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(new Thickness()));

        public static readonly DependencyProperty DepthMarginProperty = DepthMarginPropertyKey.DependencyProperty;
        #endregion

        #region HeaderOffset
        /// <summary>
        /// Vertical shift of the header, written by HeaderTreeView while pinning; it is reset to 0
        /// on each scroll and clamped to ActualHeight minus HeaderHeight when pinned.
        /// </summary>
        public static DependencyPropertyKey HeaderOffsetPropertyKey =
            DependencyProperty.RegisterReadOnly("HeaderOffset", typeof(double), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata((double)0));

        public static readonly DependencyProperty HeaderOffsetProperty = HeaderOffsetPropertyKey.DependencyProperty;

        #endregion

        #region HeaderHeight

        /// <summary>
        /// Height of the header area that the tree pins and the collapse scroll uses; once loaded,
        /// each change raises HeaderHeightChanged.
        /// </summary>
        public static readonly DependencyProperty HeaderHeightProperty =
            DependencyProperty.Register("HeaderHeight", typeof(double), typeof(HeaderTreeViewItem),
                new FrameworkPropertyMetadata((double)10, HeaderHeightPropertyChanged));

        #endregion

        #region IsStaying
        /// <summary>
        /// True while the tree has this header pinned from the latest scroll pass.
        /// </summary>
        public static DependencyPropertyKey IsStayingPropertyKey =
            DependencyProperty.RegisterReadOnly("IsStaying", typeof(bool), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsStayingProperty = IsStayingPropertyKey.DependencyProperty;
        #endregion

        #region HeaderTreeViewItemToggleButtonStyle

        public static readonly DependencyProperty HeaderTreeViewItemToggleButtonStyleProperty =
            DependencyProperty.Register("HeaderTreeViewItemToggleButtonStyle", typeof(Style), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(null));

        #endregion

        #region StaysOpen

        /// <summary>
        /// When true, the IsExpanded coercion forces expansion.
        /// </summary>
        public static readonly DependencyProperty StaysOpenProperty =
            DependencyProperty.Register("StaysOpen", typeof(bool), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(false));
        #endregion

        #region IsChecked

        /// <summary>
        /// Three-state check, cycled by the Space key in OnKeyDown.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(false));

        #endregion

        #region IsSelectionInside
        /// <summary>
        /// Mirrors the IsSelected of the descendant item that last raised Selected or Unselected
        /// through this item.
        /// </summary>
        public static DependencyPropertyKey IsSelectionInsidePropertyKey =
            DependencyProperty.RegisterReadOnly("IsSelectionInside", typeof(bool), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsSelectionInsideProperty = IsSelectionInsidePropertyKey.DependencyProperty;
        #endregion

        #region ForceSelect

        /// <summary>
        /// Lets a click on a leaf select it in the preview phase.
        /// </summary>
        public static readonly DependencyProperty ForceSelectProperty =
            DependencyProperty.Register("ForceSelect", typeof(bool), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(false));

        #endregion

        #region AdditionalHeader

        /// <summary>
        /// Once loaded, a change sets HasAdditionalHeader to whether the new value is not null.
        /// </summary>
        public static readonly DependencyProperty AdditionalHeaderProperty = DependencyProperty.Register("AdditionalHeader", typeof(object), typeof(HeaderTreeViewItem), new FrameworkPropertyMetadata(null, AdditionalHeaderPropertyChanged));

        #endregion

        #region AdditionalHeaderTemplate

        public static readonly DependencyProperty AdditionalHeaderTemplateProperty = DependencyProperty.Register("AdditionalHeaderTemplate", typeof(DataTemplate), typeof(HeaderTreeViewItem), new FrameworkPropertyMetadata(null));

        #endregion

        #region AdditionalHeaderTemplateSelector

        public static readonly DependencyProperty AdditionalHeaderTemplateSelectorProperty = DependencyProperty.Register("AdditionalHeaderTemplateSelector", typeof(DataTemplateSelector), typeof(HeaderTreeViewItem), new FrameworkPropertyMetadata(null));
        #endregion

        #region HasAdditionalHeader
        public static DependencyPropertyKey HasAdditionalHeaderPropertyKey =
            DependencyProperty.RegisterReadOnly("HasAdditionalHeader", typeof(bool), typeof(HeaderTreeViewItem),
            new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty HasAdditionalHeaderProperty = HasAdditionalHeaderPropertyKey.DependencyProperty;
        #endregion

        #endregion

        #region properties

        #region Depth
        [Description("Gets or sets the depth.")]
        [Category(PROPERTY_CATEGORY)]
        public int Depth
        {
            get { return (int)GetValue(DepthProperty); }
            private set { SetValue(DepthPropertyKey, value); }
        }

        #endregion

        #region DepthLength

        [Description("Gets or sets the depth length.")]
        [Category(PROPERTY_CATEGORY)]
        public double DepthLength
        {
            get { return (double)GetValue(DepthLengthProperty); }
            set { SetValue(DepthLengthProperty, value); }
        }
        #endregion

        #region DepthMargin
        [Description("Gets or sets the.")]
        [Category(PROPERTY_CATEGORY)]
        public Thickness DepthMargin
        {
            get { return (Thickness)GetValue(DepthMarginProperty); }
            private set { SetValue(DepthMarginPropertyKey, value); }
        }
        #endregion

        #region HeaderOffset
        [Description("Gets or sets the.")]
        [Category(PROPERTY_CATEGORY)]
        public double HeaderOffset
        {
            get { return (double)GetValue(HeaderOffsetProperty); }
            private set { SetValue(HeaderOffsetPropertyKey, value); }
        }
        #endregion

        #region HeaderHeight

        [Description("Gets or sets the header height.")]
        [Category(PROPERTY_CATEGORY)]
        public double HeaderHeight
        {
            get { return (double)GetValue(HeaderHeightProperty); }
            set { SetValue(HeaderHeightProperty, value); }
        }

        #endregion

        #region IsStaying

        [Description("Gets or sets the is staying indcator.")]
        [Category(PROPERTY_CATEGORY)]
        public bool IsStaying
        {
            get { return (bool)GetValue(IsStayingProperty); }
            private set { SetValue(IsStayingPropertyKey, value); }
        }

        #endregion

        #region HeaderTreeViewItemToggleButtonStyle

        [Description("Gets or sets the header tree view item style.")]
        [Category(PROPERTY_CATEGORY)]
        public Style HeaderTreeViewItemToggleButtonStyle
        {
            get { return (Style)GetValue(HeaderTreeViewItemToggleButtonStyleProperty); }
            set { SetValue(HeaderTreeViewItemToggleButtonStyleProperty, value); }
        }

        #endregion

        #region StaysOpen

        [Description("Gets or sets the stays open state.")]
        [Category(PROPERTY_CATEGORY)]
        public bool StaysOpen
        {
            get { return (bool)GetValue(StaysOpenProperty); }
            set { SetValue(StaysOpenProperty, value); }
        }
        #endregion

        #region IsChecked

        [Description("Gets or sets the is checked state.")]
        [Category(PROPERTY_CATEGORY)]
        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        #endregion

        #region IsSelectionInside

        [Description("Gets or sets the is selection inside state.")]
        [Category(PROPERTY_CATEGORY)]
        public bool IsSelectionInside
        {
            get { return (bool)GetValue(IsSelectionInsideProperty); }
            private set { SetValue(IsSelectionInsidePropertyKey, value); }
        }

        #endregion

        #region ForceSelect

        [Description("Gets or sets the force select mode.")]
        [Category(PROPERTY_CATEGORY)]
        public bool ForceSelect
        {
            get { return (bool)GetValue(ForceSelectProperty); }
            set { SetValue(ForceSelectProperty, value); }
        }

        #endregion

        #region AdditionalHeader

        [Description("Gets or sets the additional header.")]
        [Category(PROPERTY_CATEGORY)]
        public object AdditionalHeader
        {
            get { return GetValue(AdditionalHeaderProperty); }
            set { SetValue(AdditionalHeaderProperty, value); }
        }

        #endregion

        #region AdditionalHeaderTemplate

        [Description("Gets or sets the additional header template.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplate AdditionalHeaderTemplate
        {
            get { return (DataTemplate)GetValue(AdditionalHeaderTemplateProperty); }
            set { SetValue(AdditionalHeaderTemplateProperty, value); }
        }
        #endregion

        #region AdditionalHeaderTemplateSelector

        [Description("Gets or sets the additional header template selector.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplateSelector AdditionalHeaderTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(AdditionalHeaderTemplateSelectorProperty); }
            set { SetValue(AdditionalHeaderTemplateSelectorProperty, value); }
        }

        #endregion

        #region HasAdditionalHeader

        [Description("Gets or sets the indicator if an additional header is visible.")]
        [Category(PROPERTY_CATEGORY)]
        public bool HasAdditionalHeader
        {
            get { return (bool)GetValue(HasAdditionalHeaderProperty); }
            private set { SetValue(HasAdditionalHeaderPropertyKey, value); }
        }
        #endregion

        #endregion

        #region events

        public delegate void HeaderHeightChangedEventHandler(object sender, RoutedEventArgs args);

        [Description("This event occurs when the header height has changed.")]
        public event HeaderHeightChangedEventHandler HeaderHeightChanged
        {
            add { AddHandler(HeaderHeightChangedEvent, value); }
            remove { RemoveHandler(HeaderHeightChangedEvent, value); }
        }

        /// <summary>
        /// Bubbles, so HeaderTreeView's class handler receives it from items at any depth.
        /// </summary>
        public static readonly RoutedEvent HeaderHeightChangedEvent = EventManager.RegisterRoutedEvent("HeaderHeightChanged", RoutingStrategy.Bubble, typeof(HeaderHeightChangedEventHandler), typeof(HeaderTreeViewItem));

        /// <summary>
        /// Shared by Depth and DepthLength; the margin is computed from the Depth property.
        /// </summary>
        private static void DepthLengthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as HeaderTreeViewItem).UpdateDepthMargin((d as HeaderTreeViewItem).Depth);
        }

        /// <summary>
        /// Raises only after the loaded flag is set, so values set before the dispatcher callback
        /// runs do not reach the tree.
        /// </summary>
        private static void HeaderHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hTVI = d as HeaderTreeViewItem;
            if (!hTVI.internalIsLoaded)
                return;
            hTVI.RaiseEvent(new RoutedEventArgs(HeaderHeightChangedEvent, hTVI));
        }

        private static void AdditionalHeaderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as HeaderTreeViewItem;
            if (!item.internalIsLoaded)
                return;
            item.SetValue(HasAdditionalHeaderPropertyKey, (e.NewValue != null));
        }

        /// <summary>
        /// Coercion of IsExpanded: StaysOpen turns any requested value into true; otherwise the
        /// requested value stands.
        /// </summary>
        private static object CoerceIsExpandedProperty(DependencyObject d, object baseValue)
        {
            if ((d as HeaderTreeViewItem).StaysOpen)
                return true;
            return baseValue;
        }

        /// <summary>
        /// Class handler for Selected and Unselected, which bubble. An event the item raises about
        /// itself is ignored, and one from another item copies that item's selection state into
        /// IsSelectionInside.
        /// </summary>
        private static void SelectionChanged(object sender, RoutedEventArgs e)
        {
            var itemItem = sender as HeaderTreeViewItem;
            var treeItem = e.OriginalSource as HeaderTreeViewItem;

            if (Equals(itemItem, treeItem))
                return;

            itemItem.IsSelectionInside = treeItem.IsSelected;
        }
        #endregion

        #region constructors

        static HeaderTreeViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HeaderTreeViewItem),
                new FrameworkPropertyMetadata(typeof(HeaderTreeViewItem)));

            IsExpandedProperty.OverrideMetadata(typeof(HeaderTreeViewItem), new FrameworkPropertyMetadata(false, null, CoerceIsExpandedProperty));
            EventManager.RegisterClassHandler(typeof(HeaderTreeViewItem), TreeViewItem.SelectedEvent, new RoutedEventHandler(SelectionChanged));
            EventManager.RegisterClassHandler(typeof(HeaderTreeViewItem), TreeViewItem.UnselectedEvent, new RoutedEventHandler(SelectionChanged));
        }

        /// <summary>
        /// depth is the nesting level; containers created by a parent item pass the parent's depth
        /// plus one.
        /// </summary>
        public HeaderTreeViewItem(int depth = 0)
            : base()
        {
            // A non-zero depth fires the Depth change callback here and sets DepthMargin; later
            // DepthLength changes recompute it.
            Depth = depth;
            Loaded += OnLoaded;

            // Queued at Loaded priority, so it runs after pending work of higher priority such as
            // data binding and layout; it opens the gates in the change callbacks.
            Dispatcher.BeginInvoke(
               DispatcherPriority.Loaded,
               (Action)(() =>
               {
                   internalIsLoaded = true;
               }));
        }

        /// <summary>
        /// Sets the flag from the current value, covering values assigned while the change callback
        /// was still gated.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            SetValue(HasAdditionalHeaderPropertyKey, (AdditionalHeader != null));
        }

        #endregion

        /// <summary>
        /// An item that is already a HeaderTreeViewItem serves as its own container and gets its
        /// Depth set one level deeper than this item. Example: adopted under a depth 1 item, it
        /// becomes depth 2.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            var hTVI = item as HeaderTreeViewItem;

            if (hTVI == null)
                return false;

            hTVI.Depth = this.Depth + 1;
            return true;
        }

        /// <summary>
        /// Other items get a new container one level deeper.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new HeaderTreeViewItem(Depth + 1);
        }

        /// <summary>
        /// After collapsing, scrolls so this item's top sits below the space its ancestors' headers
        /// take up; skipped when IsVirtualizing reports true for this item.
        /// </summary>
        protected override void OnCollapsed(RoutedEventArgs e)
        {
            base.OnCollapsed(e);

            if (VirtualizingPanel.GetIsVirtualizing(this))
                return;

            var translateOffset = GetContainer(this);
            // The rect starts above this item by the summed ancestor header heights and is one
            // header high. Example: ancestors with headers 20 and 30 give a rect from -50 to -50
            // plus HeaderHeight.
            BringIntoView(new Rect(0, -translateOffset, 0, HeaderHeight));
        }

        /// <summary>
        /// Walks visual parents upward and adds the HeaderHeight of each HeaderTreeViewItem it
        /// meets, stopping at the HeaderTreeView or at the root; returns 0 when there are no item
        /// ancestors.
        /// </summary>
        private double GetContainer(HeaderTreeViewItem reference)
        {
            double offset = 0;
            HeaderTreeViewItem hTVI = null;
            DependencyObject parent = this;

            while (true)
            {
                parent = VisualTreeHelper.GetParent(parent);

                if (parent == null || parent is HeaderTreeView)
                {
                    return offset;
                }
                else
                {
                    hTVI = parent as HeaderTreeViewItem;
                    if (hTVI != null)
                        offset += hTVI.HeaderHeight;
                }
            }
        }

        /// <summary>
        /// Space cycles IsChecked from false to true to null and back to false. The key is marked
        /// handled after the base handler runs, so ordinary handlers further up do not act on it.
        /// Other keys go only to the base.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key != Key.Space)
                return;
            e.Handled = true;
            switch (IsChecked)
            {
                case true:
                    IsChecked = null;
                    break;
                case false:
                    IsChecked = true;
                    break;
                case null:
                    IsChecked = false;
                    break;
            }
        }

        /// <summary>
        /// With ForceSelect set, a leaf selects itself in the tunnelling preview, before any
        /// element inside the header sees the press; items with children keep the normal behaviour.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);

            if (!ForceSelect || HasItems)
                return;
            IsSelected = true;
        }

        private void UpdateDepthMargin(int depth)
        {
            DepthMargin = new Thickness(Depth * DepthLength, 0, 0, 0);
        }
    }
}
