/*
 * Shows a splash window on its own STA thread with its own dispatcher, so the window keeps
 * responding while the main thread starts up. StartSplashScreen creates the instance and the
 * thread. The thread builds and shows the window, publishes it, signals readiness and then pumps
 * messages. Dispose waits for that signal and asks the splash dispatcher to close the window; the
 * window's Closed handler then shuts the dispatcher down, which lets the thread end.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LanbeLix
{
    public class SplashScreenConfigurator : IDisposable
    {
        private const string SplashScreenThreadName = "Splashscreen Thread";
        private readonly Uri _splashScreenImage;
        private readonly string _versionNumber;
        private readonly Color _splashScreenColor;
        private Window _splashScreen;
        /// <summary>
        /// Set once the window exists; Dispose blocks on it so it never reads a null window.
        /// </summary>
        private readonly ManualResetEvent _splashScreenReady = new ManualResetEvent(false);

        private SplashScreenConfigurator(Uri splashScreenImage, string versionNumber, Color splashScreenColor)
        {
            this._splashScreenImage = splashScreenImage;
            this._versionNumber = versionNumber;
            this._splashScreenColor = splashScreenColor;
        }

        public static SplashScreenConfigurator StartSplashScreen(Uri splashScreenImage, string versionNumber, Color splashScreenColor)
        {
            var splashScreenConfigurator = new SplashScreenConfigurator(splashScreenImage, versionNumber, splashScreenColor);
            var splashScreenThread = new Thread(splashScreenConfigurator.ShowSplashScreenWindow);
            // WPF windows require an STA thread. The thread is not marked background, so it keeps
            // the process alive until its dispatcher shuts down.
            splashScreenThread.SetApartmentState(ApartmentState.STA);
            splashScreenThread.Name = SplashScreenThreadName;
            splashScreenThread.Start(splashScreenConfigurator);
            return splashScreenConfigurator;
        }

        /// <summary>
        /// Null until the splash thread has shown the window, and null again after cleanup; the
        /// window belongs to the splash thread.
        /// </summary>
        public Window SplashScreenWindow => this._splashScreen;

        public void Dispose()
        {
            this._splashScreenReady.WaitOne();
            // Closing has to run on the splash thread, which owns the window, so it is queued
            // there rather than called directly.
            this._splashScreen.Dispatcher.BeginInvoke(new Action(this.CleanUpSplash));
        }

        private void ShowSplashScreenWindow(object splashScreenConfigurator)
        {
            var window = CreateSplashScreenWindow((SplashScreenConfigurator) splashScreenConfigurator);
            window.Closed += (s, e) => this._splashScreen.Dispatcher.InvokeShutdown();
            window.Show();
            this._splashScreen = window;
            this._splashScreenReady.Set();
            Dispatcher.Run();
        }

        private static Window CreateSplashScreenWindow(SplashScreenConfigurator splashScreenConfigurator)
        {
            // The pack URI loads a resource dictionary only so that the window style can be
            // fetched by key.
            var res = new ResourceDictionary();
            res.Source = new Uri("pack://application:,,,/LanbeLix;component/Controls/SplashScreen.xaml",
                UriKind.RelativeOrAbsolute);

            var splashScreen = new Controls.SplashScreen();
            splashScreen.FrameColor = splashScreenConfigurator._splashScreenColor;
            splashScreen.SplashScreenImage = new BitmapImage(splashScreenConfigurator._splashScreenImage);
            splashScreen.Version = splashScreenConfigurator._versionNumber;
            var splashScreenWindowStyle = (Style) res["SplashScreenWindowStyle"];

            var window = new Window
                         {
                             Content = splashScreen,
                             Style = splashScreenWindowStyle,
                             WindowStartupLocation = WindowStartupLocation.CenterScreen
                         };
            return window;
        }

        private void CleanUpSplash()
        {
            // Close raises Closed synchronously, and that handler reads _splashScreen, so the
            // field is cleared only afterwards.
            this._splashScreen.Close();
            this._splashScreen = null;
        }
    }
}
