/*
 * Turns a spinner by 36 degrees every 75 milliseconds while the control is visible, using a
 * context-idle dispatcher timer. Becoming visible attaches the tick handler and starts the timer.
 * Becoming hidden or unloading detaches the handler and clears the mouse cursor override.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LanbeLix.Controls
{
    /// <summary>
    /// Interaction logic for RollingBanana.xaml
    /// </summary>
    public partial class RollingBanana : UserControl
    {
        private readonly DispatcherTimer _animationTimer;

        public RollingBanana()
        {
            InitializeComponent();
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
            Mouse.OverrideCursor = null;
            _animationTimer.Tick -= HandleAnimationTick;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // (324 + 36) % 360 = 0 wraps the angle, giving a full turn every ten ticks.
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 36) % 360;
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
