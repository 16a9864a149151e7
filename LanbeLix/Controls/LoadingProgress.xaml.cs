/*
 * Busy indicator that turns a spinner by 36 degrees every 75 milliseconds while the control is
 * visible. A dispatcher timer at context-idle priority drives the turn. Becoming visible attaches
 * the tick handler and starts the timer. Becoming hidden or unloading detaches the handler and
 * clears any mouse cursor override. DefaultBackground and FadeInWhenVisible are dependency
 * properties, so they can be set and bound from markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanbeLix.Controls
{
    /// <summary>
    /// Interaction logic for LoadingProgress.xaml
    /// </summary>
    public partial class LoadingProgress : UserControl
    {
        private readonly DispatcherTimer _animationTimer;

        public Brush DefaultBackground
        {
            get { return (Brush) GetValue(DefaultBackgroundProperty); }
            set { SetValue(DefaultBackgroundProperty, value); }
        }

        public bool FadeInWhenVisible
        {
            get { return (bool)GetValue(FadeInWhenVisibleProperty); }
            set { SetValue(FadeInWhenVisibleProperty, value); }
        }


        public static readonly DependencyProperty DefaultBackgroundProperty =
            DependencyProperty.Register("DefaultBackground", typeof (Brush), typeof (LoadingProgress),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty FadeInWhenVisibleProperty =
            DependencyProperty.Register("FadeInWhenVisible", typeof(bool), typeof(LoadingProgress), new  PropertyMetadata(true));

        public LoadingProgress()
        {
            InitializeComponent();
            // ContextIdle priority lets ticks run only after more urgent dispatcher work such as
            // input and rendering.
            _animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher);
            _animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
        }

        private void Start()
        {
            _animationTimer.Tick += HandleAnimationTick;
            _animationTimer.Start();
        }

        private void Stop()
        {
            // Clears any application-wide cursor override when the spinner is hidden or unloaded.
            Mouse.OverrideCursor = null;
            _animationTimer.Tick -= HandleAnimationTick;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // The modulo keeps the angle between 0 and 324: after 324 the next tick gives (324 +
            // 36) % 360 = 0, so a full turn takes ten ticks, 750 ms.
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 36)%360;
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }
    }
}
