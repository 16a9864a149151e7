/*
 * Extends ListBox with ten dependency properties and makes XListBoxItem its item container. The
 * properties cover corner and highlight shape, shadow and focus brushes, a header with a
 * visibility flag and a background, and a ScrollViewer style. Unlike the other extended controls
 * it has behaviour: each list owns an ElementPositioner that is asked to adjust positions when the
 * list loads and whenever its container generator finishes a pass. The same positioner cleans its
 * resources when the list unloads and before every items change.
 */
using DORTELIN.XControls.ElementPositioner;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DORTELIN.XControls
{
    /// <summary>
    /// The class XListBox represents an extended ListBox with additional properties like ScrollViewerStyle.
    /// </summary>
    [System.ComponentModel.Description("The class XListBox represents an extended ListBox with additional properties like ScrollViewerStyle.")]
    [System.ComponentModel.Category("DORTELIN XListBox Properties")]
    [StyleTypedPropertyAttribute(Property = "ItemContainerStyle", StyleTargetType = typeof(XListBoxItem))]
    [StyleTypedPropertyAttribute(Property = "ScrollViewerStyle", StyleTargetType = typeof(ScrollViewer))]
    public class XListBox : ListBox
    {
        private const string PROPERTY_CATEGORY = "DORTELIN XListBox Properties";

        /// <summary>
        /// Registered once in the static constructor with XListBox as owner, separately from the
        /// same-named properties on the other extended controls.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty;
        public static readonly DependencyProperty HighlightCornerRadiusProperty;
        public static readonly DependencyProperty HighlightBorderThicknessProperty;
        public static readonly DependencyProperty HighlightBorderBrushProperty;
        public static readonly DependencyProperty TextDropShadowColorProperty;
        public static readonly DependencyProperty FocusColorProperty;
        public static readonly DependencyProperty HasHeaderProperty;
        public static readonly DependencyProperty HeaderProperty;
        public static readonly DependencyProperty ScrollViewerStyleProperty;
        public static readonly DependencyProperty HeaderBackgroundProperty;

        /// <summary>
        /// Each list has one positioner, created in the constructor and never replaced. The load,
        /// unload, generator and items-changed paths all share it.
        /// </summary>
        private ElementPositioner.ElementPositioner elementPositioner;

        /// <summary>
        /// Defaults are zero radii and thickness, HasHeader false, and null for the brushes, Header
        /// and ScrollViewerStyle. The StyleTypedProperty attributes on the class tell tools which
        /// types ItemContainerStyle and ScrollViewerStyle target, and nothing here enforces that.
        /// </summary>
        static XListBox()
        {
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius),
                                                                typeof(XListBox),
                                                                new PropertyMetadata(new CornerRadius(0)));
            HighlightCornerRadiusProperty = DependencyProperty.Register("HighlightCornerRadius",
                                                                typeof(CornerRadius),
                                                                typeof(XListBox),
                                                                new PropertyMetadata(new CornerRadius(0)));
            HighlightBorderThicknessProperty = DependencyProperty.Register("HighlightBorderThickness",
                                                                typeof(Thickness),
                                                                typeof(XListBox),
                                                                new PropertyMetadata(new Thickness(0)));
            HighlightBorderBrushProperty = DependencyProperty.Register("HighlightBorderBrush", typeof(System.Windows.Media.Brush), typeof(XListBox), new PropertyMetadata(null));
            TextDropShadowColorProperty = DependencyProperty.Register("TextDropShadowColor", typeof(System.Windows.Media.Brush), typeof(XListBox), new PropertyMetadata(null));
            FocusColorProperty = DependencyProperty.Register("FocusColor", typeof(System.Windows.Media.Brush), typeof(XListBox), new PropertyMetadata(null));
            // HasHeader and Header are independent. Setting Header does not switch HasHeader on,
            // and HasHeader can be true while Header is null.
            HasHeaderProperty = DependencyProperty.Register("HasHeader", typeof(bool), typeof(XListBox), new FrameworkPropertyMetadata(false));
            HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(XListBox), new PropertyMetadata(null));
            ScrollViewerStyleProperty = DependencyProperty.Register("ScrollViewerStyle", typeof(Style), typeof(XListBox), new PropertyMetadata(null));
            HeaderBackgroundProperty = DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(XListBox), new FrameworkPropertyMetadata(null));
        }

        /// <summary>
        /// The positioner must exist before the handlers are attached, because each of them
        /// dereferences it. Subscribing to the generator here, during construction, catches its
        /// first generation pass.
        /// </summary>
        public XListBox()
        {
            this.elementPositioner = new ElementPositioner.ElementPositioner();

            // Loaded and Unloaded can fire more than once as the list leaves and re-enters the
            // visual tree, so adjustment and cleanup may repeat during one instance's life.
            Loaded += XListBoxLoaded;
            Unloaded += XListBoxUnloaded;
            ItemContainerGenerator.StatusChanged += ItemContainerGeneratorStatusChanged;
        }

        /// <summary>
        /// Runs an adjustment pass once the list is in the loaded tree, on top of the passes
        /// triggered by container generation.
        /// </summary>
        private void XListBoxLoaded(object sender, RoutedEventArgs e)
        {
            this.elementPositioner.AdjustElementPositions(this);
        }

        /// <summary>
        /// Releases the positioner's resources but keeps the positioner object, so a later Loaded
        /// reuses it.
        /// </summary>
        private void XListBoxUnloaded(object sender, RoutedEventArgs e)
        {
            this.elementPositioner.CleanResources();
        }

        /// <summary>
        /// StatusChanged is raised on every status transition, including GeneratingContainers and
        /// Error, so it can fire many times per list. The check lets only a finished pass,
        /// ContainersGenerated, trigger an adjustment.
        /// </summary>
        private void ItemContainerGeneratorStatusChanged(object sender, System.EventArgs e)
        {
            if (this.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                this.elementPositioner.AdjustElementPositions(this);
            }
        }

        /// <summary>
        /// Items that are already XListBoxItem serve as their own containers, and everything else,
        /// including a plain ListBoxItem, gets wrapped. For example, Items holding the string "A"
        /// and an XListBoxItem yield two XListBoxItem containers: a new wrapper for "A" and the
        /// supplied instance.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is XListBoxItem;
        }

        /// <summary>
        /// Creates the wrapper for any item the check above rejects. As a result every generated
        /// container is an XListBoxItem, and ItemContainerStyle should target that type.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new XListBoxItem();
        }

        /// <summary>
        ///  Gets or sets the CornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the CornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the HightligtCornerRadius.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HightligtCornerRadius.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public CornerRadius HighlightCornerRadius
        {
            get { return (CornerRadius)GetValue(HighlightCornerRadiusProperty); }
            set { SetValue(HighlightCornerRadiusProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the HighlightBorderThickness.
        /// </summary>
        [System.ComponentModel.Description(" Gets or sets the HighlightBorderThickness.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public Thickness HighlightBorderThickness
        {
            get { return (Thickness)GetValue(HighlightBorderThicknessProperty); }
            set { SetValue(HighlightBorderThicknessProperty, value); }
        }
        /// <summary>
        /// Gets or sets the HighlightBorderBrushProperty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HighlightBorderBrushProperty.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public System.Windows.Media.Brush HighlightBorderBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(HighlightBorderBrushProperty); }
            set { SetValue(HighlightBorderBrushProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the text drop shadow.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the text drop shadow.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public System.Windows.Media.Brush TextDropShadowColor
        {
            get { return (System.Windows.Media.Brush)GetValue(TextDropShadowColorProperty); }
            set { SetValue(TextDropShadowColorProperty, value); }
        }
        /// <summary>
        /// Gets or sets the color of the focus border.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the color of the focus border.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public System.Windows.Media.Brush FocusColor
        {
            get { return (System.Windows.Media.Brush)GetValue(FocusColorProperty); }
            set { SetValue(FocusColorProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the indicator wheter the header should be visible or not.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the indicator wheter the header should be visible or not.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public bool HasHeader
        {
            get { return (bool)GetValue(HasHeaderProperty); }
            set { SetValue(HasHeaderProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the a header.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the a header.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public object Header
        {
            // Typed object, so text, elements or data objects are all accepted. It returns null
            // when unset.
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
        /// <summary>
        ///  Gets or sets a scroll viewer style.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets a scroll viewer style.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public Style ScrollViewerStyle
        {
            // Null until set. ListBox itself does not read this property, so it only matters where
            // a template or style binds it.
            get { return (Style)GetValue(ScrollViewerStyleProperty); }
            set { SetValue(ScrollViewerStyleProperty, value); }
        }
        /// <summary>
        ///  Gets or sets the HeaderBackgroundProperrty.
        /// </summary>
        [System.ComponentModel.Description("Gets or sets the HeaderBackgroundProperrty.")]
        [System.ComponentModel.Category("DORTELIN XListBox Properties")]
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }
        /// <summary>
        /// Every add, remove, replace, move or reset passes through here, and cleanup runs before
        /// base.OnItemsChanged lets ListBox process the change. No adjustment happens here. The
        /// next one waits for the generator to report ContainersGenerated again or for a later
        /// Loaded.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            this.elementPositioner.CleanResources();

            base.OnItemsChanged(e);
        }
    }
}
