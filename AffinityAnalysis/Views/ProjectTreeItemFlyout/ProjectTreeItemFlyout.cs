/*
 * A content control whose own Margin follows MarginOffset. Each change of MarginOffset is animated
 * with a 0.3-second cubic ease-in-out ThicknessAnimation once the control has loaded, and is set
 * instantly before that. The storyboard uses FillBehavior.Stop, so when it completes
 * StoryboardCompleted writes MarginOffset straight into Margin to keep the final position.
 * OnApplyTemplate looks up PART_FlyoutThumb and PART_Content and binds their ActualWidth one-way
 * into ThumbSize and ContentSize. ShowFlyout and ShowFlyoutThumb have no change callbacks here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AffinityAnalysis.Views.ProjectTreeItemFlyout
{
    public class ProjectTreeItemFlyout : ContentControl
    {
        #region Fields

        /// <summary>
        /// Set by the dispatcher callback queued in the constructor. Until then MarginOffset
        /// changes are applied without animation.
        /// </summary>
        private bool _internalIsLoaded;
        private ThicknessAnimation _navAnimation;
        private Storyboard _storyboard;
        /// <summary>
        /// True after the first Begin, so later changes stop the running storyboard before starting
        /// it again.
        /// </summary>
        private bool _isStoryboardApplied;

        public static readonly DependencyProperty ShowFlyoutThumbProperty = DependencyProperty.Register(
            "ShowFlyoutThumb", typeof (bool), typeof (ProjectTreeItemFlyout), new PropertyMetadata(default(bool)));

        public static readonly DependencyProperty ShowFlyoutProperty = DependencyProperty.Register(
            "ShowFlyout", typeof (bool), typeof (ProjectTreeItemFlyout), new PropertyMetadata(default(bool)));

        /// <summary>
        /// Its change callback drives every Margin update of the control.
        /// </summary>
        public static readonly DependencyProperty MarginOffsetProperty = DependencyProperty.Register(
            "MarginOffset", typeof (Thickness), typeof (ProjectTreeItemFlyout),
            new PropertyMetadata(default(Thickness), MarginOffsetChanged));

        public static readonly DependencyProperty ThumbSizeProperty = DependencyProperty.Register(
            "ThumbSize", typeof (double), typeof (ProjectTreeItemFlyout), new PropertyMetadata(default(double)));

        public static readonly DependencyProperty ContentSizeProperty = DependencyProperty.Register(
            "ContentSize", typeof (double), typeof (ProjectTreeItemFlyout), new PropertyMetadata(default(double)));

        #endregion Fields

        #region Constructors

        public ProjectTreeItemFlyout()
        {
            // Queued at Loaded priority, so it runs after the control has gone through loading
            // rather than inside the constructor. The flag keeps the initialisation from running
            // twice.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_internalIsLoaded)
                    return;

                _internalIsLoaded = true;
                InitStoryboard();
            }), DispatcherPriority.Loaded);
        }

        #endregion Constructors

        #region Properties

        public bool ShowFlyoutThumb
        {
            get { return (bool) GetValue(ShowFlyoutThumbProperty); }
            set { SetValue(ShowFlyoutThumbProperty, value); }
        }

        public bool ShowFlyout
        {
            get { return (bool)GetValue(ShowFlyoutProperty); }
            set { SetValue(ShowFlyoutProperty, value); }
        }

        public Thickness MarginOffset
        {
            get { return (Thickness)GetValue(MarginOffsetProperty); }
            set { SetValue(MarginOffsetProperty, value); }
        }

        public double ThumbSize
        {
            get { return (double) GetValue(ThumbSizeProperty); }
            set { SetValue(ThumbSizeProperty, value); }
        }

        public double ContentSize
        {
            get { return (double) GetValue(ContentSizeProperty); }
            set { SetValue(ContentSizeProperty, value); }
        }

        #endregion Properties

        #region PartProperties

        protected FrameworkElement PartFlyoutThumb { get; set; }
        protected FrameworkElement PartFlyoutContent { get; set; }

        #endregion PartProperties

        #region Methods

        /// <summary>
        /// Creates a new animation and storyboard on every call, replacing any earlier ones; it is
        /// called from both the constructor callback and OnApplyTemplate. The animation targets
        /// this control's own Margin.
        /// </summary>
        private void InitStoryboard()
        {
            _navAnimation = new ThicknessAnimation
            {
                Duration = TimeSpan.FromSeconds(0.3),
                EasingFunction = new CubicEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };

            Storyboard.SetTarget(_navAnimation, this);
            Storyboard.SetTargetProperty(_navAnimation, new PropertyPath(MarginProperty));

            // Stop drops the animated value when the run ends, which is why StoryboardCompleted
            // sets Margin afterwards.
            _storyboard = new Storyboard {FillBehavior = FillBehavior.Stop};
            _storyboard.Children.Add(_navAnimation);

            _storyboard.Completed += StoryboardCompleted;
        }

        private static void MarginOffsetChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var projectTreeItemFlyout = (ProjectTreeItemFlyout) dependencyObject;
            // Before InitStoryboard has run, there is no animation object, so Margin is set
            // directly.
            projectTreeItemFlyout.AnimateMarginToThickness(projectTreeItemFlyout.MarginOffset,
                projectTreeItemFlyout._navAnimation != null);
        }

        /// <summary>
        /// Both the loaded flag and withAnimation must hold to animate. For example, a change from
        /// 0 to (0,0,-200,0) moves the right margin from 0 to -200 over 0.3 seconds.
        /// </summary>
        private void AnimateMarginToThickness(Thickness thickness, bool withAnimation)
        {
            if (_internalIsLoaded && withAnimation)
            {
                // Margin reads the current animated value, so a change made mid-animation starts
                // from where the control is now, not from the old target.
                _navAnimation.From = Margin;
                _navAnimation.To = thickness;
                if (_isStoryboardApplied)
                    _storyboard.Stop();
                _storyboard.Begin();
                _isStoryboardApplied = true;
            }
            else
                Margin = thickness;
        }

        /// <summary>
        /// Writes the final value without animation so the margin stays put once the stopped
        /// storyboard releases it.
        /// </summary>
        private void StoryboardCompleted(object sender, EventArgs e)
        {
            AnimateMarginToThickness(MarginOffset, false);
        }

        #endregion Methods

        #region Template

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Rebuilds the storyboard, so the animation exists even if the template is applied
            // before the queued load callback runs.
            InitStoryboard();

            // The `as` casts give null when a part is missing or is not a FrameworkElement.
            PartFlyoutThumb = GetTemplateChild("PART_FlyoutThumb") as FrameworkElement;
            PartFlyoutContent = GetTemplateChild("PART_Content") as FrameworkElement;

            // FallbackValue 0 keeps ThumbSize at zero whenever the width cannot be read.
            var thumbSizeBinding = new Binding("ActualWidth")
            {
                Source = PartFlyoutThumb,
                FallbackValue = 0,
                Mode = BindingMode.OneWay
            };

            SetBinding(ThumbSizeProperty, thumbSizeBinding);

            // ContentSize follows the content part's width in the same one-way manner.
            var contentSizeBinding = new Binding("ActualWidth")
            {
                Source = PartFlyoutContent,
                FallbackValue = 0,
                Mode = BindingMode.OneWay
            };

            SetBinding(ContentSizeProperty, contentSizeBinding);
        }

        #endregion Template
    }
}
