/*
 * Builds one static Autofac container with the dispatcher, a trace source named after the
 * executing assembly, the data-access module and a single device manager, then builds it. The
 * returned module, when registered into another container, re-registers the device manager taken
 * from this static container, so both containers share one instance. Initialize must run before
 * Load or Resolve, which read that container.
 */
using System;
using System.Windows.Threading;
using Autofac;
using PririVik.Core.Control.Models.Device;
using PririVik.DataAccess;
using Module = Autofac.Module;

namespace PririVik.Core.Control
{
    public class BrinoZoControlModule : Autofac.Module
    {
        /// <summary>
        /// Instances come only from Initialize, after the static container exists.
        /// </summary>
        private BrinoZoControlModule()
        {
        }

        #region static members
        private static IContainer Container { get; set; }

        public static BrinoZoControlModule Initialize(Dispatcher dispatcher, Action<ContainerBuilder> registerBrinoZoControlModuleFunc = null)
        {
            var containerBuilder = new ContainerBuilder();

            containerBuilder.RegisterInstance<Dispatcher>(dispatcher).As<Dispatcher>();

            var traceSource = new System.Diagnostics.TraceSource(
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            containerBuilder.RegisterInstance<System.Diagnostics.TraceSource>(traceSource).As<System.Diagnostics.TraceSource>().SingleInstance();

            containerBuilder.RegisterModule(DataAccessModule.Initialize(traceSource));

            containerBuilder.RegisterType<DeviceManager>().As<IDeviceManager>().SingleInstance();
            
            if (registerBrinoZoControlModuleFunc != null)
            {
                // Runs after the built-in registrations, so Autofac's last-registration-wins
                // default lets callers override them.
                registerBrinoZoControlModuleFunc(containerBuilder);
            }

            // Calling Initialize again replaces the container that Resolve reads.
            Container = containerBuilder.Build();

            return new BrinoZoControlModule();
        }
        #endregion

        protected override void Load(ContainerBuilder moduleBuilder)
        {
            moduleBuilder.RegisterInstance<IDeviceManager>(Resolve<IDeviceManager>()).As<IDeviceManager>().SingleInstance();
        }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }
    }
}
