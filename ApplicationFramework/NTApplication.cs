/*
 * Base WPF application that derived apps complete with splash details, an error manager, a main
 * window and a factory shutdown. The constructor hooks crash handling, sets invariant cultures,
 * shows the splash and runs library and configuration setup. OnStartup then wires binding-error
 * tracing and session ending and swaps the splash for the main window. OnExit calls
 * ShutdownFactory before the base exit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using BrinoZo.Logging;
using LanbeLix;
using LanbeLix.Alerts;
using LanbeLix.ApplicationUI;
using LanbeLix.SciChart;
using ApplicationFramework.ViewModels;
using PririVik.Renletia;

namespace ApplicationFramework
{
    public abstract class NTApplication : Application
    {
        private IDisposable _splashScreenConfigurator;

        protected abstract Uri SplashScreenImageUri { get; }
        protected abstract System.Windows.Media.Color SplashScreenColor { get; }
        protected abstract ErrorManager ErrorManager { get; }
        protected abstract IMainWindowViewModel MainWindowViewModel { get; }
        
        protected abstract Window CreateMainWindow();
        protected abstract void ShutdownFactory();

        protected NTApplication()
        {
            // This handler is subscribed before MiniDumper's, so logging and reporting run before
            // the dump handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name)));

            AppDomain.CurrentDomain.UnhandledException += MiniDumper.CurrentDomainOnUnhandledException;

            // Called from the base constructor, so derived overrides of SplashScreenImageUri and
            // SplashScreenColor run before the derived constructor body and cannot rely on fields
            // it sets.
            ShowSplashScreen();

            SciChartHelper.InitSciChartLicense();

            Configuration.Initialize();
            AssemblyLoader.PreloadAllDependencies();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            SetPresentationTraceSources();

            if (MainWindowViewModel != null)
            {
                SessionEnding += OnSessionEnding;
            }

            base.OnStartup(e);

            StartMainWindow();
        }

        /// <summary>
        /// Subscribed only when a view model existed at startup; being async void, it returns at
        /// the first await, so WPF reads the event args as the closing flow left them at that
        /// point.
        /// </summary>
        private async void OnSessionEnding(object sender, SessionEndingCancelEventArgs sessionEndingCancelEventArgs)
        {
            if (MainWindowViewModel == null) return;
            await MainWindowViewModel.ClosingCommand.ExecuteAsync(sessionEndingCancelEventArgs);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Skipping the log before ApplicationFrameworkModule is initialized keeps Resolve from
            // throwing inside the crash handler; the report below is made in both cases.
            if(ApplicationFrameworkModule.IsInitialized)
                ApplicationFrameworkModule.Resolve<TraceSource>().TraceData(TraceEventType.Critical, 0, e.ExceptionObject);
            LanbeLixModule.Resolve<IExceptionReporter>().ReportException((Exception)e.ExceptionObject);

        }

        private void ShowSplashScreen()
        {
            var splashScreenImageUri = this.SplashScreenImageUri;
            var prettyVersion = BrinoZo.PrettyVersion.GetPrettyVersion();
           var splashScreenColor = this.SplashScreenColor;
            this._splashScreenConfigurator = SplashScreenConfigurator.StartSplashScreen(splashScreenImageUri, prettyVersion, splashScreenColor);
        }

        private void StartMainWindow()
        {
            var mainWindow = this.CreateMainWindow();
            mainWindow.Show();
            // The splash is disposed only after the main window is shown, and Activate comes last,
            // once the splash is gone.
            this._splashScreenConfigurator.Dispose();
            this._splashScreenConfigurator = null;
            mainWindow.Activate();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.ShutdownFactory();
            base.OnExit(e);
        }

        private void SetPresentationTraceSources()
        {
            // PresentationTraceSources.Refresh rereads trace settings from configuration; it is
            // skipped while a debugger is attached.
            if (!Debugger.IsAttached)
            {
                PresentationTraceSources.Refresh();
            }

            SetExceptionThrowerListener();
            SetDebugTraceListeners();
        }

        private void SetDebugTraceListeners()
        {
        }

        private void SetExceptionThrowerListener()
        {
            // Resolves the Dispatcher, so ApplicationFrameworkModule must be initialized before
            // OnStartup. The Error switch level lets only error and critical binding events reach
            // this listener.
            var exceptionTraceListener = new ExceptionDuringBindingAndThrowTraceListener(ApplicationFrameworkModule.Resolve<Dispatcher>());
            exceptionTraceListener.TraceOutputOptions = TraceOptions.LogicalOperationStack | TraceOptions.Callstack;
            PresentationTraceSources.DataBindingSource.Listeners.Add(exceptionTraceListener);
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        }
    }
}
