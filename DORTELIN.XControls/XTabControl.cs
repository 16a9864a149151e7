/*
 * Extends the WPF TabControl so that its tab containers are XTabItem instances and each tab is
 * told its position among its siblings. An ElementPositioner created in the constructor is called
 * with this control whenever the control loads and whenever the ItemContainerGenerator finishes
 * generating containers. Positions therefore follow both first display and later changes to the
 * item list, and on unload the positioner is asked to clean its resources. The container overrides
 * wrap any item that is not already an XTabItem in a new one, and the styling values are kept as
 * dependency properties for templates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DORTELIN.XControls.Enum;

namespace DORTELIN.XControls
{
    #region Styles
    // StyleTypedProperty tells designers and tooling that ItemContainerStyle targets XTabItem and
    // ScrollViewerStyle targets ScrollViewer; the first matches the containers that
    // GetContainerForItemOverride produces.
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(XTabItem))]
    [StyleTypedProperty(Property = "ScrollViewerStyle", StyleTargetType = typeof(ScrollViewer))]
    #endregion
    public class XTabControl : TabControl
    {
        #region Constructors
        /// <summary>
        /// The positioner is created before any handler is attached, so it already exists when a
        /// handler runs; subscribing to the generator here means status changes are observed from
        /// construction onward, including generation that happens before Loaded.
        /// </summary>
        public XTabControl()
        {
            this.elementPositioner = new ElementPositioner.ElementPositioner();
            // Handlers are attached once per instance, so every later load and unload of this
            // control reaches them.
            this.Loaded += new RoutedEventHandler(this.XTabControlLoaded);
            this.Unloaded += new RoutedEventHandler(this.XTabControlUnloaded);
            // StatusChanged fires on every generator status transition; the handler filters for
            // the finished state.
            this.ItemContainerGenerator.StatusChanged += new EventHandler(this.ItemContainerGeneratorStatusChanged);
        }
        #endregion
        #region Dependency Properties

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(XTabControl), new PropertyMetadata(new CornerRadius(0.0)));

        public static readonly DependencyProperty HighlightCornerRadiusProperty =
            DependencyProperty.Register("HighlightCornerRadius", typeof(CornerRadius), typeof(XTabControl), new PropertyMetadata(new CornerRadius(0.0)));

        public static readonly DependencyProperty HighlightBorderThicknessProperty =
            DependencyProperty.Register("HighlightBorderThickness", typeof(Thickness), typeof(XTabControl), new PropertyMetadata(new Thickness(0)));

        public static readonly DependencyProperty HighlightBorderBrushProperty =
            DependencyProperty.Register("HighlightBorderBrush", typeof(Brush), typeof(XTabControl));

        public static readonly DependencyProperty TextDropShadowColorProperty =
            DependencyProperty.Register("TextDropShadowColor", typeof(Brush), typeof(XTabControl));


        public static readonly DependencyProperty FocusColorProperty =
             DependencyProperty.Register("FocusColor", typeof(Brush), typeof(XTabControl));

        /// <summary>
        /// A header for the control itself, default null, distinct from the headers of individual
        /// tab items.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(Object), typeof(XTabControl));

        /// <summary>
        /// Default null; the registration does not check the Style's TargetType, so only the
        /// StyleTypedProperty attribute states the intended ScrollViewer target.
        /// </summary>
        public static readonly DependencyProperty ScrollViewerStyleProperty =
            DependencyProperty.Register("ScrollViewerStyle", typeof(Style), typeof(XTabControl));
        #endregion
        #region Normal Properties

        #region Category
        private const string PROPERTY_CATEGORY = "DORTELIN XTabControl Properties";
        #endregion

        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }


        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)this.GetValue(HighlightCornerRadiusProperty); }
            set { this.SetValue(HighlightCornerRadiusProperty, value); }
        }

        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)this.GetValue(HighlightBorderThicknessProperty); }
            set { this.SetValue(HighlightBorderThicknessProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush HighlightBorderBrush
        {
            get { return (Brush)this.GetValue(HighlightBorderBrushProperty); }
            set { this.SetValue(HighlightBorderBrushProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the color of the text drop shadow.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush TextDropShadowColor
        {
            get { return (Brush)this.GetValue(TextDropShadowColorProperty); }
            set { this.SetValue(TextDropShadowColorProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Brush FocusColor
        {
            get { return (Brush)this.GetValue(FocusColorProperty); }
            set { this.SetValue(FocusColorProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets the a header.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public object Header
        {
            get { return (object)this.GetValue(HeaderProperty); }
            set { this.SetValue(HeaderProperty, value); }
        }

        [System.ComponentModel.Description("Gets or sets a scroll viewer style.")]
        [System.ComponentModel.Category(PROPERTY_CATEGORY)]
        public Style ScrollViewerStyle
        {
            get { return (Style)this.GetValue(ScrollViewerStyleProperty); }
            set { this.SetValue(ScrollViewerStyleProperty, value); }
        }

        #endregion

        #region Private Fields
        /// <summary>
        /// Created in the constructor and never replaced, so Loaded, Unloaded and generator events
        /// all act on this one instance.
        /// </summary>
        private ElementPositioner.ElementPositioner elementPositioner;
        #endregion

        #region Override Metode

        #region Loaded
        /// <summary>
        /// Loaded Event. Adjusts the positions of all items.
        /// </summary>
        private void XTabControlLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded, so a control that is unloaded and loaded again has its
            // positions recomputed by the same positioner.
            this.elementPositioner.AdjustElementPositions(this);
        }

        /// <summary>
        /// Unloaded Event. Cleans Resources.
        /// </summary>
        private void XTabControlUnloaded(object sender, RoutedEventArgs e)
        {
            // The same positioner is kept after cleaning and is used again if the control loads
            // later.
            this.elementPositioner.CleanResources();
        }
        #endregion

        #region Generator Status Changed
        /// <summary>
        /// Adjusts the positions of all items if ItemContainerGeneratorStatus changed to "ContainersGenerated".
        /// </summary>
        private void ItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            // Other statuses such as NotStarted, GeneratingContainers and Error are ignored. For
            // example, adding a tab moves the generator to GeneratingContainers and then to
            // ContainersGenerated, and only the second transition calls AdjustElementPositions,
            // when containers exist to be positioned.
            if (this.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                this.elementPositioner.AdjustElementPositions(this);
            }
        }
        #endregion

        #region IsItemItsOwnContainerOverride
        /// <summary>
        /// An XTabItem placed directly in Items is used as its own container; any other item, such
        /// as a string or a plain TabItem, returns false and is wrapped in a container from
        /// GetContainerForItemOverride.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is XTabItem);
        }
        #endregion

        #region GetContainerForItemOverride
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Each call returns a fresh XTabItem, which the framework then prepares for its item;
            // styles typed for ItemContainerStyle apply to it.
            return new XTabItem();
        }
        #endregion

        #endregion
    }
}
