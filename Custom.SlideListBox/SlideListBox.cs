using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Custom.SlideListBox
{
    [TemplatePart(Name = "PART_SelectionMarker", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_OffsetHelper", Type = typeof(FrameworkElement))]
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(SlideListBoxItem))]
    public class SlideListBox : ListBox, IDisposable
    {
        #region Fields

        private const string PROPERTY_CATEGORY = "Customer SlideListBox Properties";

        /// <summary>
        ///     Animates the width of the part_ SCT.
        /// </summary>
        private DoubleAnimation widthAnimation;

        /// <summary>
        ///     Animates the height of the part_ SCT.
        /// </summary>
        private DoubleAnimation heightAnimation;

        /// <summary>
        ///     Animates the offset of the part_ SCT.
        /// </summary>
        private ThicknessAnimation offsetAnimation;

        /// <summary>
        ///     Gets or sets the storyboard.
        /// </summary>
        /// <value>The storyboard.</value>
        private Storyboard storyboard;

        /// <summary>
        ///     Gets or sets a value indicating whether [storyboard applied].
        /// </summary>
        /// <value><c>true</c> if [storyboard applied]; otherwise, <c>false</c>.</value>
        private bool isStoryboardApplied;

        private bool _lastAnimateIsWithAnimation;

        private FrameworkElement partSelectionMarker;

        #endregion

        #region properties

        /// <summary>
        ///     Gets or sets the part part_ SCT.
        /// </summary>
        /// <value>The part_ SCT.</value>
        protected FrameworkElement PartSelectionMarker
        {
            get { return partSelectionMarker; }
            // Replacing the marker tears down the old storyboard and builds a new one targeting
            // the new element. internalIsLoaded is reset, so marker updates stay off until a
            // deferred load sets it true again.
            set
            {
                if (partSelectionMarker == value)
                {
                    return;
                }
                if (partSelectionMarker != null)
                {
                    if (isStoryboardApplied)
                    {
                        // Remove releases the animated values held on the old marker, so they no
                        // longer override its local values.
                        storyboard.Remove();
                    }
                    isStoryboardApplied = false;
                    internalIsLoaded = false;
                    this.Dispatcher.BeginInvoke(new Action(InitOnce), DispatcherPriority.Loaded);
                    widthAnimation = null;
                    heightAnimation = null;
                    offsetAnimation = null;
                    storyboard = null;
                }
                partSelectionMarker = value;
                if (partSelectionMarker != null)
                {
                    // Initialize animation objects.
                    widthAnimation = new DoubleAnimation
                    {
                        Duration = TimeSpan.FromSeconds(1),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                        FillBehavior = FillBehavior.Stop
                    };

                    heightAnimation = new DoubleAnimation
                    {
                        Duration = TimeSpan.FromSeconds(1),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                        FillBehavior = FillBehavior.Stop
                    };

                    offsetAnimation = new ThicknessAnimation
                    {
                        Duration = TimeSpan.FromSeconds(1),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                        FillBehavior = FillBehavior.Stop
                    };

                    // All three animations target the same marker: Margin gives its position, and
                    // Height and Width give its size.
                    Storyboard.SetTarget(offsetAnimation, this.partSelectionMarker);
                    Storyboard.SetTargetProperty(offsetAnimation, new PropertyPath(FrameworkElement.MarginProperty));
                    Storyboard.SetTarget(heightAnimation, this.partSelectionMarker);
                    Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(FrameworkElement.HeightProperty));
                    Storyboard.SetTarget(widthAnimation, this.partSelectionMarker);
                    Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(FrameworkElement.WidthProperty));

                    // The storyboard also stops holding values once it completes, for the same
                    // reason as the child animations.
                    storyboard = new Storyboard { FillBehavior = FillBehavior.Stop };
                    storyboard.Children.Add(widthAnimation);
                    storyboard.Children.Add(heightAnimation);
                    storyboard.Children.Add(offsetAnimation);

                    // Completion re-runs the update without animation, so the final geometry
                    // becomes the local value.
                    storyboard.Completed += StoryboardOnCompleted;
                }
            }
        }

        /// <summary>
        ///     Gets or sets the part part_ offset helper.
        /// </summary>
        /// <value>The part_ offset helper.</value>
        protected FrameworkElement PartOffsetHelper { get; set; }

        #endregion

        #region Dependency Properties

        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation",
            typeof (Orientation), typeof (SlideListBox),
            new FrameworkPropertyMetadata(Orientation.Vertical));

        /// <summary>
        ///     Gets or sets the orientation.
        /// </summary>
        [Description("Gets or sets the orientation.")]
        [Category("Customer SlideListBox Properties")]
        public Orientation Orientation
        {
            get { return (Orientation) GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        #endregion

        #region eventHandler

        /// <summary>
        ///     Storyboards the on completed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="eventArgs">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void StoryboardOnCompleted(object sender, EventArgs eventArgs)
        {
            // This snaps the marker to the current selection's measured bounds, which also catches
            // layout changes made during the animation.
            AnimateSelectionMarker(false);
        }
        #endregion

        #region private methods

        /// <summary>
        /// Initializes a new instance of the <see cref="SlideListBox"/> class.
        /// </summary>
        public SlideListBox()
        {
            // This is deferred to Loaded priority so the template and item containers exist before
            // the first placement. The flag stops it from running Init a second time.
            this.Dispatcher.BeginInvoke(new Action(InitOnce), DispatcherPriority.Loaded);
        }

        private void InitOnce()
        {
            if (internalIsLoaded)
            {
                return;
            }
            internalIsLoaded = true;
            Init();
        }

    /// <summary>
    /// Initializes the <see cref="SlideListBox"/> class.
    /// </summary>
    static SlideListBox()
        {
            // This looks up the default style keyed by SlideListBox, not by ListBox.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SlideListBox), new FrameworkPropertyMetadata(typeof(SlideListBox)));

         
        }
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Init()
        {
            if (!internalIsLoaded)
            {
                return;
            }
            AnimateSelectionMarker(false);
            
        }


        bool internalIsLoaded;
        /// <summary>
        /// Releases the template parts and their animations.
        /// </summary>
        public void Dispose()
        {
            PartSelectionMarker = null;
            PartOffsetHelper = null;
        }

        /// <summary>
        ///     When overridden in a derived class, is invoked whenever application code or internal processes call
        ///     System.Windows.FrameworkElement.ApplyTemplate(). In simplest terms, this means the method is called just before
        ///     a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The parts are optional; when either is missing, AnimateSelectionMarker does nothing.
            PartSelectionMarker = GetTemplateChild("PART_SelectionMarker") as FrameworkElement;
            PartOffsetHelper = GetTemplateChild("PART_OffsetHelper") as FrameworkElement;
            Init();
        }

        /// <summary>
        ///     Creates or identifies the element that is used to display the given item.
        /// </summary>
        /// <returns>
        ///     The element that is used to display the given item.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new SlideListBoxItem();
        }

        /// <summary>
        ///     Determines if the specified item is (or is eligible to be) its own container.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <returns>
        ///     true if the item is (or is eligible to be) its own container; otherwise, false.
        /// </returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is SlideListBoxItem;
        }

        /// <summary>
        ///     Called when [render size changed].
        /// </summary>
        /// <param name="sizeInfo">The <see cref="SizeChangedInfo" /> instance containing the event data.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // A resize moves the items, so the marker is snapped without animation to the selected
            // item's new bounds.
            AnimateSelectionMarker(false);
        }

        /// <summary>
        ///     Raises the SelectionChanged event.
        /// </summary>
        /// <param name="e">
        ///     The arguments for the event.
        /// </param>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            AnimateSelectionMarker();
        }

        /// <summary>
        ///     Called when the ItemCollection associated with the control changes.
        /// </summary>
        /// <param name="e">
        ///     Provides data for the event.
        /// </param>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // With nothing selected there is nothing to realign here.
            if (SelectedIndex == -1)
            {
                return;
            }

            // First item don't have offset so need to update it
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AnimateSelectionMarker(false);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        ///     Animates the selection marker.
        /// </summary>
        /// <param name="withAnimation">if set to <c>true</c> [with animation].</param>
        private void AnimateSelectionMarker(bool withAnimation = true)
        {
           
            // Until the deferred load has run, containers and parts may not be ready.
            if (!internalIsLoaded)
            {
                return;
            }
            if (PartOffsetHelper == null || PartSelectionMarker == null)
            {
                return;
            }

            // Calculate target parameters
            var width = PartSelectionMarker.ActualWidth;
            var height = PartSelectionMarker.ActualHeight;
            var offset = PartSelectionMarker.Margin;
            double targetWidth;
            double targetHeight;
            Thickness targetOffset;
            if (!IsIndexValid(SelectedIndex))
            {
                // A NaN Width or Height means the marker has never been given local values, which
                // happens on the first run.
                if (double.IsNaN(PartSelectionMarker.Width) || double.IsNaN(PartSelectionMarker.Height))
                {
                    // Fix for initial load. hide SelectionMarker.
                    var listBoxItem = ItemContainerGenerator.ContainerFromIndex(0) as SlideListBoxItem;
                    if (listBoxItem == null)
                    {
                        return;
                    }
                    width = listBoxItem.ActualWidth;
                    height = listBoxItem.ActualHeight;
                    offset = Orientation == Orientation.Horizontal ? new Thickness(-width, 0, 0, 0) : new Thickness(0, -height, 0, 0);
                }

                targetWidth = width;
                targetHeight = height;
                // With no valid selection, the marker is hidden by placing it one item-length
                // before the start along the orientation. For example, a horizontal first item 80
                // wide gives a left margin of -80.
                targetOffset = Orientation == Orientation.Horizontal ? new Thickness(-width, 0, 0, 0) : new Thickness(0, -height, 0, 0);
            }
            else
            {

                var currentItem = ItemContainerGenerator.ContainerFromIndex(SelectedIndex) as SlideListBoxItem;
                if (currentItem == null)
                {
                    // The selected container is not generated yet, so the update is retried once
                    // when the generator's status changes. The animation flag is kept for that
                    // retry.
                    ItemContainerGenerator.StatusChanged += ItemContainerGeneratorOnStatusChanged;
                    _lastAnimateIsWithAnimation = withAnimation;
                    return;
                }
                else
                {
                    if (!currentItem.IsLoaded)
                    {
                        // The container exists but has no layout yet, so the update is retried
                        // after its Loaded event.
                        currentItem.Loaded += currentItem_Loaded;

                        _lastAnimateIsWithAnimation = withAnimation;
                        return;
                    }
                }
                // The item's top-left point, relative to the offset helper, becomes the marker's
                // left and top margin. This assumes the marker and the helper share an origin.
                var expectedOffset = currentItem.TranslatePoint(new Point(0, 0), PartOffsetHelper);

                targetWidth = currentItem.ActualWidth;
                targetHeight = currentItem.ActualHeight;
                targetOffset = new Thickness(expectedOffset.X, expectedOffset.Y, 0, 0);
                if (double.IsNaN(PartSelectionMarker.Width) || double.IsNaN(PartSelectionMarker.Height))
                {
                    // Fix for initial load.
                    // Size of SelectionMarker has been not prepared, so I guess prepared size by preparating parts.
                    width = currentItem.ActualWidth;
                    height = currentItem.ActualHeight;
                    // On the first run the marker starts at the target size, one item-length
                    // before the start, so it slides in from outside.
                    offset = Orientation == Orientation.Horizontal ? new Thickness(-width, 0, 0, 0) : new Thickness(0, -height, 0, 0);
                }
            }

            if (withAnimation)
            {
                if (isStoryboardApplied)
                {
                    // This stops the running storyboard before its From and To values are
                    // reassigned and it is started again.
                    storyboard.Stop();
                }
                widthAnimation.From = width;
                widthAnimation.To = targetWidth;
                heightAnimation.From = height;
                heightAnimation.To = targetHeight;
                offsetAnimation.From = offset;
                offsetAnimation.To = targetOffset;
                storyboard.Begin();
                isStoryboardApplied = true;
            }
            else
            

            {
                if (isStoryboardApplied)
                {
                    // Removing the storyboard is required before direct assignment. Otherwise a
                    // storyboard that is still holding values would hide the new local values.
                    storyboard.Remove();
                    isStoryboardApplied = false;
                }
                PartSelectionMarker.Width = targetWidth;
                PartSelectionMarker.Height = targetHeight;
                PartSelectionMarker.Margin = targetOffset;
            }
        }

        private void currentItem_Loaded(object sender, RoutedEventArgs e)
        {
            ((SlideListBoxItem)sender).Loaded -= currentItem_Loaded;

            // The flag is copied now, so a later call that overwrites the field does not change
            // this retry.
            var useAnimationForInvoke = _lastAnimateIsWithAnimation;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Render priority lets the container finish layout before it is measured.
                AnimateSelectionMarker(useAnimationForInvoke);
            }), DispatcherPriority.Render);




        }

        private void ItemContainerGeneratorOnStatusChanged(object sender, EventArgs eventArgs)
        {
            // The handler is one-shot. Any status change triggers a single retry, which
            // re-subscribes if the container is still missing.
            ItemContainerGenerator.StatusChanged -= ItemContainerGeneratorOnStatusChanged;

            var useAnimationForInvoke = _lastAnimateIsWithAnimation;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AnimateSelectionMarker(useAnimationForInvoke);
            }), DispatcherPriority.Render);




        }
        /// <summary>
        ///     Determines whether [is index valid] [the specified index].
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns><c>true</c> if [is index valid] [the specified index]; otherwise, <c>false</c>.</returns>
        private bool IsIndexValid(int index)
        {
            // An index of -1, or one left past the end after items are removed, counts as no
            // selection.
            return index >= 0 && index < Items.Count;
        }
        #endregion
    }
}
