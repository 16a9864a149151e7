using System;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Custom.NavigationContainer
{
    /// <summary>
    /// Shows its Content only while ComputedIsContainerVisible is true. When it becomes hidden, it
    /// keeps a small blurred image of PART_Content, or of itself, in ComputedSnapshot.
    /// </summary>
    [TemplatePart(Name = "PART_Content", Type = typeof(FrameworkElement))]
    [Description("The class NavigationContainerItem represents a custom navigation container item (with snapshot and loading ability)")]
    public class NavigationContainerItem : ListBoxItem
    {
        #region Private members

        /// <summary>
        /// Indicates whether the internal initial is finished.
        /// </summary>
        private bool internalIsLoaded;

        #endregion

        #region Constants

        /// <summary>
        /// The constant used to define the CustomerComponent properties category.
        /// </summary>
        private const string PROPERTY_CATEGORY = "Customer NavigationContainerItem Properties";

        #endregion

        #region Properties

        #region Properties IsContainerVisible

        /// <summary>
        /// Identifies the IsContainerVisible dependency property.
        /// </summary>
        public static readonly DependencyProperty IsContainerVisibleProperty = DependencyProperty.Register("IsContainerVisible", typeof(bool), typeof(NavigationContainerItem), new FrameworkPropertyMetadata(false, ContainerIsVisiblePropertyChanged));

        #endregion

        #region Properties ComputedIsContainerVisible

        /// <summary>
        /// Identifies the ComputedIsContainerVisible dependency property.
        /// </summary>
        public static DependencyPropertyKey ComputedIsContainerVisiblePropertyKey = DependencyProperty.RegisterReadOnly("ComputedIsContainerVisible", typeof(bool), typeof(NavigationContainerItem), new FrameworkPropertyMetadata(false, ComputedIsVisiblePropertyChanged));

        /// <summary>
        /// Identifies the ComputedIsContainerVisible dependency property.
        /// </summary>
        public static readonly DependencyProperty ComputedIsContainerVisibleProperty = ComputedIsContainerVisiblePropertyKey.DependencyProperty;

        #endregion

        #region Properties ComputedContent

        /// <summary>
        /// Identifies the ComputedContent read-only dependency property.
        /// </summary>
        public static DependencyPropertyKey ComputedContentPropertyKey = DependencyProperty.RegisterReadOnly("ComputedContent", typeof(object), typeof(NavigationContainerItem), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the ComputedContent dependency property.
        /// </summary>
        public static readonly DependencyProperty ComputedContentProperty = ComputedContentPropertyKey.DependencyProperty;

        #endregion

        #region Properties ComputedContentTemplate

        /// <summary>
        /// Identifies the ComputedContentTemplate dependency property.
        /// </summary>
        public static DependencyPropertyKey ComputedContentTemplatePropertyKey = DependencyProperty.RegisterReadOnly("ComputedContentTemplate", typeof(DataTemplate), typeof(NavigationContainerItem), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the ComputedContentTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty ComputedContentTemplateProperty = ComputedContentTemplatePropertyKey.DependencyProperty;

        #endregion

        #region Properties DefaultSnapshot

        /// <summary>
        /// Identifies the DefaultSnapshot dependency property.
        /// </summary>
        public static readonly DependencyProperty DefaultSnapshotProperty = DependencyProperty.Register("DefaultSnapshot", typeof(object), typeof(NavigationContainerItem), new FrameworkPropertyMetadata(null, DefaultSnapshotPropertyChanged));

        #endregion

        #region Properties ComputedSnapshot

        /// <summary>
        /// Identifies the ComputedSnapshot dependency property.
        /// </summary>
        public static DependencyPropertyKey ComputedSnapshotPropertyKey = DependencyProperty.RegisterReadOnly("ComputedSnapshot", typeof(object), typeof(NavigationContainerItem), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Identifies the ComputedSnapshot dependency property.
        /// </summary>
        public static readonly DependencyProperty ComputedSnapshotProperty = ComputedSnapshotPropertyKey.DependencyProperty;

        #endregion 

        #endregion

        #region Changed members

        /// <summary>
        /// ContainerIsVisible property changed.
        /// </summary>
        /// <param name="d">The <see cref="DependencyObject"/> on which the property has changed value.</param>
        /// <param name="e">Event data that is issued by any event that tracks changes to the effective value of this property.</param>
        private static void ContainerIsVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as NavigationContainerItem).UpdateSnaphot();
        }

        /// <summary>
        /// ComputedIsVisible property changed.
        /// </summary>
        /// <param name="d">The <see cref="DependencyObject"/> on which the property has changed value.</param>
        /// <param name="e">Event data that is issued by any event that tracks changes to the effective value of this property.</param>
        private static void ComputedIsVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as NavigationContainerItem).UpdateContent();
        }

        /// <summary>
        /// DefaultSnapshot property changed.
        /// </summary>
        /// <param name="d">The <see cref="DependencyObject"/> on which the property has changed value.</param>
        /// <param name="e">Event data that is issued by any event that tracks changes to the effective value of this property.</param>
        private static void DefaultSnapshotPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as NavigationContainerItem).UpdateDefaultSnapshot();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationContainerItem"/> class.
        /// </summary>
        public NavigationContainerItem()
        {
            // Wait for the internal loaded object to initialize the custom control.
            this.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        // The flag only gates OnContentChanged. Content changes made before load
                        // are picked up when visibility next changes.
                        if (this.internalIsLoaded)
                        {
                            return;
                        }

                        // Sets the internal is loaded control
                        this.internalIsLoaded = true;
                    }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Initializes the <see cref="NavigationContainerItem"/> class.
        /// </summary>
        static NavigationContainerItem()
        {
            // Without this override the ListBoxItem style would apply instead of the
            // NavigationContainerItem style.
            NavigationContainerItem.DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationContainerItem), new FrameworkPropertyMetadata(typeof(NavigationContainerItem)));
        }

        #endregion

        #region Functions

        #region Function OnContentChanged

        /// <summary>
        /// Called when the <see cref="P:System.Windows.Controls.ContentControl.Content" /> property changes.
        /// </summary>
        /// <param name="oldContent">The old value of the <see cref="P:System.Windows.Controls.ContentControl.Content" /> property.</param>
        /// <param name="newContent">The new value of the <see cref="P:System.Windows.Controls.ContentControl.Content" /> property.</param>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            // Before load, ComputedContent is not refreshed. It starts out null because
            // ComputedIsContainerVisible starts false.
            if (!this.internalIsLoaded)
            {
                return;
            }

            // Mirrors the new Content only if the item is currently shown.
            this.UpdateContent();
        }

        #endregion

        #region Function OnApplyTemplate

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate" />. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // PART_Content may be absent. The snapshot then falls back to the whole item.
            this.PartContent = this.GetTemplateChild("PART_Content") as FrameworkElement;
        }

        #endregion

        /// <summary>
        /// Updates the snaphot.
        /// </summary>
        private void UpdateSnaphot()
        {
            // The capture runs here, before ComputedIsContainerVisible is updated through the
            // dispatcher, while the content is still rendered.
            if (!IsContainerVisible)
            {
                var uiElement = PartContent ?? this;
                // The snapshot is one fifth of the size. For example, 1000x600 gives 200x120. The
                // integer division drops the remainder.
                int scale = 5;
                int width = (int)uiElement.ActualWidth / scale;
                int height = (int)uiElement.ActualHeight / scale;

                // RenderTargetBitmap needs positive sizes. An element smaller than 5 units, or not
                // laid out yet, keeps its previous snapshot.
                if (width > 0 && height > 0)
                {
                    var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    // The VisualBrush stretches the whole element into the small rectangle, which
                    // is what scales it down.
                    var brs = new VisualBrush(uiElement);
                    var drv = new DrawingVisual();
                    var drc = drv.RenderOpen();

                    // The blur radius applies at the reduced size, so its effect relative to the
                    // original is about five times larger.
                    drv.Effect = new System.Windows.Media.Effects.BlurEffect()
                    {
                        Radius = 10,
                        KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
                        RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
                    };

                    using (drc)
                    {
                        // Closing the DrawingContext through using commits the drawing before it
                        // is rendered.
                        drc.DrawRectangle(brs, null, new Rect(new Point(), new Point(width, height)));
                    }

                    bmp.Render(drv);

                    // The snapshot replaces any DefaultSnapshot and stays set afterwards.
                    ComputedSnapshot = BitmapFrame.Create(bmp);
                }
            }

            // The computed state follows later. Showing uses Background priority, so pending
            // layout and rendering run first. Hiding uses Normal priority, after the snapshot
            // above has been taken. The change then triggers UpdateContent.
            this.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        ComputedIsContainerVisible = IsContainerVisible;
                    }),
                IsContainerVisible ? DispatcherPriority.Background : DispatcherPriority.Normal);
        }

        /// <summary>
        /// Updates the content.
        /// </summary>
        private void UpdateContent()
        {
            // While hidden, both values are null, so the hidden view releases its content and only
            // the snapshot remains.
            ComputedContent = ComputedIsContainerVisible ? this.Content : null;
            ComputedContentTemplate = ComputedIsContainerVisible ? this.ContentTemplate : null;
        }

        /// <summary>
        /// Updates the default snapshot.
        /// </summary>
        private void UpdateDefaultSnapshot()
        {
            // A DefaultSnapshot is used only while no snapshot exists. It never replaces a
            // captured snapshot.
            ComputedSnapshot = ComputedSnapshot ?? DefaultSnapshot;
        }

        #endregion

        #region Properties

        #region Public properties

        #region Properties IsVisible

        /// <summary>
        /// Gets or sets the is visible state.
        /// </summary>
        /// <value>
        /// The is visible state.
        /// </value>
        [Description("Gets or sets the is visible state.")]
        [Category(PROPERTY_CATEGORY)]
        public bool IsContainerVisible
        {
            get { return (bool)this.GetValue(IsContainerVisibleProperty); }
            set { this.SetValue(IsContainerVisibleProperty, value); }
        }

        #endregion

        #region Properties ComputedIsVisible

        /// <summary>
        /// Gets the computed visible state of the container.
        /// </summary>
        /// <value>
        /// The computed visible state.
        /// </value>
        [Description("Gets or sets the.")]
        [Category(PROPERTY_CATEGORY)]
        public bool ComputedIsContainerVisible
        {
            get { return (bool)this.GetValue(ComputedIsContainerVisibleProperty); }
            private set { this.SetValue(ComputedIsContainerVisiblePropertyKey, value); }
        }

        #endregion

        #region Properties ComputedContent

        /// <summary>
        /// Gets the content shown while the container is visible.
        /// </summary>
        /// <value>
        /// The computed content.
        /// </value>
        [Description("Gets or sets the.")]
        [Category(PROPERTY_CATEGORY)]
        public object ComputedContent
        {
            get { return (object)this.GetValue(ComputedContentProperty); }
            private set { this.SetValue(ComputedContentPropertyKey, value); }
        }

        #endregion

        #region Properties ComputedContentTemplate

        /// <summary>
        /// Gets the content template used while the container is visible.
        /// </summary>
        /// <value>
        /// The computed content template.
        /// </value>
        [Description("Gets or sets the.")]
        [Category(PROPERTY_CATEGORY)]
        public DataTemplate ComputedContentTemplate
        {
            get { return (DataTemplate)this.GetValue(ComputedContentTemplateProperty); }
            private set { this.SetValue(ComputedContentTemplatePropertyKey, value); }
        }

        #endregion

        #region Properties DefaultSnapshot

        /// <summary>
        /// Gets or sets the default snapshot.
        /// </summary>
        /// <value>
        /// The default snapshot.
        /// </value>
        [Description("Gets or sets the default snapshot.")]
        [Category(PROPERTY_CATEGORY)]
        [Microsoft.Windows.Design.PropertyEditing.AlternateContentProperty()]
        public object DefaultSnapshot
        {
            get { return (object)this.GetValue(DefaultSnapshotProperty); }
            set { this.SetValue(DefaultSnapshotProperty, value); }
        }

        #endregion

        #region Properties ComputedSnapshot

        /// <summary>
        /// Gets or sets the computed snapshot.
        /// </summary>
        /// <value>
        /// The computed snapshot.
        /// </value>
        [Description("Gets or sets the computed snapshot.")]
        [Category(PROPERTY_CATEGORY)]
        public object ComputedSnapshot
        {
            get { return (object)this.GetValue(ComputedSnapshotProperty); }
            private set { this.SetValue(ComputedSnapshotPropertyKey, value); }
        }

        #endregion

        #endregion

        #region Part objects

        /// <summary>
        /// Gets or sets the part item.
        /// </summary>
        /// <value>
        /// The part item.
        /// </value>
        public FrameworkElement PartContent { get; set; }

        #endregion

        #endregion
    }
}
