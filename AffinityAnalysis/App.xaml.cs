using System;
using System.Windows;
using System.Windows.Media;
using AffinityAnalysis.ViewModel;
using AffinityAnalysis.Views;
using ApplicationFramework;
using ApplicationFramework.ViewModels;
using LanbeLix.Alerts;

namespace AffinityAnalysis
{
    /// <summary>
    /// Start through NTApplication (splash screen, crash handlers, configuration): the factory
    /// for the application is set up here, before NTApplication's start-up reads the main window
    /// view model; the main window gets the locator's main window view model, its binding errors
    /// going to the error list.
    /// </summary>
    public partial class App : NTApplication
    {
        public App()
        {
            GlobalFactory.InitializeFactoryForApplication();
        }

        protected override Uri SplashScreenImageUri => new Uri("pack://application:,,,/AffinityAnalysis;component/Images/Placeholder.png");

        protected override Color SplashScreenColor => Colors.White;

        protected override ErrorManager ErrorManager => GlobalFactory.Instance.Resolve<ErrorManager>();

        protected override IMainWindowViewModel MainWindowViewModel => GlobalFactory.Instance.Resolve<MainWindowViewModel>();

        protected override Window CreateMainWindow()
        {
            var locator = (ViewModelLocator)Resources["Locator"];
            var window = new MainWindow { DataContext = locator.MainWindowViewModel };
            // Binding errors and animation warnings go to the error list.
            window.SetListenersTrace();
            return window;
        }

        protected override void ShutdownFactory()
        {
            GlobalFactory.ShutdownFactory();
        }
    }
}
