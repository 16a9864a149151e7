using System.Windows;
using AffinityAnalysis.ViewModel;
using AffinityAnalysis.Views;
using LanbeLix.SciChart;

namespace AffinityAnalysis
{
    /// <summary>
    /// Start: the factory for the application, then the main window with the locator's main
    /// window view model.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SciChartHelper.InitSciChartLicense();
            GlobalFactory.InitializeFactoryForApplication();

            var locator = (ViewModelLocator)Resources["Locator"];
            MainWindow = new MainWindow { DataContext = locator.MainWindowViewModel };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            GlobalFactory.ShutdownFactory();
            base.OnExit(e);
        }
    }
}
