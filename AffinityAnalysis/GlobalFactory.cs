using System;
using System.Diagnostics;
using System.Windows.Threading;
using Autofac;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel;
using ApplicationFramework;
using BrinoZo;
using BrinoZo.UndoRedo;
using LanbeLix;
using LanbeLix.Alerts;
using LanbeLix.Helpers;
using PririVik.DataAccess;

namespace AffinityAnalysis
{
    /// <summary>
    /// The program's container: the modules of the parts (BrinoZo, ApplicationFramework,
    /// DataAccess) and the program's own services and main view model, one instance each.
    /// Initialising again while a factory is up keeps the existing one.
    /// </summary>
    public class GlobalFactory
    {
        private readonly IContainer _container;

        private GlobalFactory(IContainer container)
        {
            _container = container;
        }

        public static GlobalFactory Instance { get; private set; }

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>
        /// File dialogs and message boxes go through the Windows dialogs.
        /// </summary>
        public static void InitializeFactoryForApplication()
        {
            Initialize(builder => builder.RegisterType<WindowsIOService>().As<IIOService>().SingleInstance(), true);
        }

        /// <summary>
        /// The caller registers its own services (e.g. an IIOService that shows no dialog). The
        /// ApplicationFramework module's static container is set up, but its UI element pools (WPF
        /// elements, resolved by nothing through this factory) are not registered.
        /// </summary>
        public static void InitializeFactoryForTesting(Action<ContainerBuilder> register)
        {
            Initialize(register, false);
        }

        public static void ShutdownFactory()
        {
            if (Instance == null)
                return;
            Instance._container.Dispose();
            Instance = null;
        }

        private static void Initialize(Action<ContainerBuilder> register, bool withUIElementPools)
        {
            if (Instance != null)
                return;

            var logger = new TraceSource("AffinityAnalysis");
            var applicationOptions = new ApplicationOptions();
            if (UndoManager.Instance == null)
                UndoManager.Instance = new UndoManager();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(logger).As<TraceSource>();
            builder.RegisterInstance(applicationOptions).As<ApplicationOptions>().As<IBaseApplicationOptions>();
            builder.RegisterModule(BrinoZoModule.Initialize(logger));
            var applicationFrameworkModule = ApplicationFrameworkModule.Initialize(Dispatcher.CurrentDispatcher, logger, applicationOptions);
            if (withUIElementPools)
                builder.RegisterModule(applicationFrameworkModule);
            builder.RegisterModule(DataAccessModule.Initialize(logger));

            builder.RegisterInstance(UndoManager.Instance).As<UndoManager>();
            builder.RegisterType<ErrorManager>().AsSelf().SingleInstance();
            builder.RegisterType<ApplicationDispatcher>().As<IDispatcher>().SingleInstance();
            builder.RegisterType<FocusManagerService>().As<IFocusManagerService>().SingleInstance();
            builder.RegisterType<MainWindowViewModel>().AsSelf().SingleInstance();
            register(builder);

            Instance = new GlobalFactory(builder.Build());
        }
    }
}
