using System.Windows;
using AffinityAnalysis.ViewModel;
using AffinityAnalysis.Views;
using LanbeLix.SciChart;

namespace AffinityAnalysis
{
    /// <summary>
    /// Start: the factory for the application, then the main window with the locator's main
    /// window view model, its binding errors going to the error list.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SciChartHelper.InitSciChartLicense();
            GlobalFactory.InitializeFactoryForApplication();

            var locator = (ViewModelLocator)Resources["Locator"];
            var window = new MainWindow { DataContext = locator.MainWindowViewModel };
            // Binding errors and animation warnings go to the error list.
            window.SetListenersTrace();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            GlobalFactory.ShutdownFactory();
            base.OnExit(e);
        }
    }
}
