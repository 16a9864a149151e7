/*
 * Extends the WPF progress bar with a timer-driven indeterminate animation that shrinks and shifts
 * the right margin of the template part PART_IndeterminateAnimator by one unit per tick.
 * OnApplyTemplate looks up the template parts, and assigning the animator part creates a
 * DispatcherTimer whose ticks call UpdateOffset. A callback queued at Loaded priority in the
 * constructor sets internalIsLoaded. Until then, changes to IsIndeterminate and template
 * application do not start or stop the timer. Dispose stops the timer and detaches its handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Custom.ProgressIndicator
{
    [TemplatePart(Name = "PART_IndeterminateAnimator", Type = typeof( FrameworkElement ))]
    [TemplatePart(Name = "PART_RelativeTo", Type = typeof( FrameworkElement ))]
    [Description("The class ProgressIndicator represents a progress bar with extended indeterminate animation")]
    public class ProgressIndicator : ProgressBar, IDisposable
    {
        #region Instance Members

        private const string PROPERTY_CATEGORY = "Customer ProgressIndicator Properties";

        /// <summary>
        /// Set once by the deferred constructor callback. Until it is true, Init and the
        /// IsIndeterminate change callback return without touching the timer.
        /// </summary>
        private bool internalIsLoaded = false;

        /// <summary>
        /// Exists exactly while PartIndeterminateAnimator is non-null, because the property setter
        /// creates and drops it. UpdateIndeterminateAnimation relies on this before calling Start
        /// or Stop.
        /// </summary>
        private DispatcherTimer timer;

        #region Properties

        protected FrameworkElement PartIndeterminateAnimator
        {
            get
            {
                return  this.partIndeterminateAnimator;
            }
            set
            {
                // Returning early for the same element keeps a running timer from being replaced
                // when the template is reapplied with the same part.
                if( value == this.partIndeterminateAnimator )
                {
                    return;
                }
                if( this.partIndeterminateAnimator != null )
                {
                    this.timer.Tick -= new EventHandler( UpdateAnimation );
                    this.timer = null;
                }
                this.partIndeterminateAnimator = value;
                if( this.partIndeterminateAnimator != null )
                {
                    this.timer = new DispatcherTimer( DispatcherPriority.Render );
                    // Ticks every 10 ms at Render priority. With one unit of margin change per
                    // tick, the animation moves about 100 units per second.
                    this.timer.Interval = TimeSpan.FromSeconds( 0.01 );
                    this.timer.Tick += new EventHandler( UpdateAnimation );
                }
            }
        }

        private FrameworkElement partIndeterminateAnimator = null;

        protected FrameworkElement PartTrack
        {
            get;
            set;
        }

        protected FrameworkElement PartRelativeTo
        {
            get;
            set;
        }

        [Description("Gets or sets the step width.")]
        [Category(PROPERTY_CATEGORY)]
        public int StepWidth
        {
            get
            {
                return (int)GetValue(StepWidthProperty);
            }
            set
            {
                SetValue(StepWidthProperty, value); ;
            }
        }

        public static readonly DependencyProperty StepWidthProperty =
            DependencyProperty.Register("StepWidth", typeof(int), typeof(ProgressIndicator), new FrameworkPropertyMetadata(40));

        #endregion

        #region Initialization

        /// <summary>
        /// Registered through the overridden IsIndeterminateProperty metadata in the static
        /// constructor. It starts or stops the timer when the value changes, but only once the
        /// control is loaded.
        /// </summary>
        private static void IsIndeterminatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressIndicator pIndicator = d as ProgressIndicator;
            if (pIndicator.internalIsLoaded == false)
            {
                return;
            }
            pIndicator.UpdateIndeterminateAnimation();
        }

        private void Init()
        {
            if (this.internalIsLoaded == false)
            {
                return;
            }
            UpdateIndeterminateAnimation();
        }

        #endregion

        #region Event Handlers

        private void UpdateAnimation(object sender, EventArgs e)
        {
            UpdateOffset();
        }

        #endregion

        #endregion

        #region Constructors

        public ProgressIndicator()
        {
            // Deferred to Loaded priority so that the timer state is first set after the template
            // has normally been applied. The guard makes a repeated callback harmless.
            Dispatcher.BeginInvoke(new Action(
                delegate () 
                { 
                    if (this.internalIsLoaded == true)
                    { 
                        return;
                    } 
                    this.internalIsLoaded = true; Init(); }
                ), DispatcherPriority.Loaded);
        }

        static ProgressIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressIndicator), new FrameworkPropertyMetadata(typeof(ProgressIndicator)));
            // Keeps the default of false while attaching the change callback for this type only.
            ProgressBar.IsIndeterminateProperty.OverrideMetadata(typeof(ProgressIndicator), new FrameworkPropertyMetadata(false, IsIndeterminatePropertyChanged));
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            if (this.timer != null)
            {
                this.timer.Stop();
                // Detaching the handler means the timer no longer holds a reference back to this
                // control.
                this.timer.Tick -= new EventHandler( UpdateAnimation );
            }
            this.timer = null;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no element of this name, the cast yields null and the setter
            // drops the timer. The animation is then disabled.
            PartIndeterminateAnimator = GetTemplateChild("PART_IndeterminateAnimator") as FrameworkElement;
            PartTrack = GetTemplateChild("PART_Track") as FrameworkElement;
            PartRelativeTo = GetTemplateChild("PART_RelativeTo") as FrameworkElement;

            Init();
        }

        private void UpdateIndeterminateAnimation()
        {
            if (PartIndeterminateAnimator == null)
            {
                return;
            }
            if (IsIndeterminate == true)
            {
                this.timer.Start();
            }
            else
            {
                this.timer.Stop();
            }
        }

        /// <summary>
        /// The checks read the element's current Margin, not the local copy. With a width of 200,
        /// Right runs 200, 199 … 1, 0 and then resets to 200. The negative branch is reached only
        /// when Right starts below zero. In that case it moves Left up and Right down by one unit
        /// each per tick.
        /// </summary>
        private void UpdateOffset()
        {
            if( ( PartIndeterminateAnimator == null) || (PartTrack == null) || (PartRelativeTo == null))
            {
                return;
            }

            Thickness margin = PartIndeterminateAnimator.Margin;

            if (PartIndeterminateAnimator.Margin.Right == 0)
            { 
                 // Uses the reference element's rendered width as the starting right margin.
                 margin.Right = PartRelativeTo.ActualWidth;      // Init value.
            }
            if (PartIndeterminateAnimator.Margin.Right > 0)
            {
                 margin.Right -= 1;
            }
            if (PartIndeterminateAnimator.Margin.Right < 0)
            {
                margin.Left += 1;
                margin.Right -= 1;
            }
            PartIndeterminateAnimator.Margin = margin;
        }

        /// <summary>
        /// Rounds up to the next multiple of div. For example, value 95 and div 40 give
        /// Ceiling(2.375) = 3, which yields 120.
        /// </summary>
        public double NearestMultiple(double value, double div)
        {
            return (int)Math.Ceiling(value / div) * div;
        }

        #endregion
    }
}
