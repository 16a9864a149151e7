/*
 * Holds a static Autofac container with the dispatcher, trace logger and application options,
 * built by Initialize, which must run before Resolve. Initialize also returns a module whose Load
 * adds a singleton open-generic UIElementPool registration to whatever builder the module is later
 * registered into, not to the static container.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using Autofac;
using PririVik.Renletia.DataModel;
using LanbeLix;

namespace ApplicationFramework
{
    public class ApplicationFrameworkModule : Autofac.Module
    {
        /// <summary>
        /// Reading the property runs its getter when the module is created; the value itself is
        /// discarded.
        /// </summary>
        private ApplicationFrameworkModule()
        {
            // This initialization is done to avoid nasty bug later
            var lookupTable = RenletiaBase.DataStorage.LookupTableByType;
        }

        #region Container

        private static IContainer Container { get; set; }
        public static bool IsInitialized { get { return Container != null; } }

        /// <summary>
        /// Each call builds a new container and replaces the static one, so a second call drops the
        /// earlier registrations.
        /// </summary>
        public static ApplicationFrameworkModule Initialize(Dispatcher dispatcher, TraceSource logger, IBaseApplicationOptions applicationOptions)
        {
            var containerBuilder = new ContainerBuilder();

            containerBuilder.RegisterInstance(dispatcher).AsSelf().SingleInstance();
            containerBuilder.RegisterInstance(logger).As<TraceSource>().SingleInstance();
            containerBuilder.RegisterInstance(applicationOptions).As<IBaseApplicationOptions>().SingleInstance();

            Container = containerBuilder.Build();
            return new ApplicationFrameworkModule();
        }

        #endregion

        protected override void Load(ContainerBuilder moduleBuilder)
        {
            moduleBuilder.RegisterGeneric(typeof(UIElementPool<>)).SingleInstance();
        }

        /// <summary>
        /// Throws InvalidOperationException until Initialize has run; afterwards it resolves from
        /// the three instances registered there.
        /// </summary>
        internal static T Resolve<T>()
        {
            if (Container == null)
            {
                throw new InvalidOperationException(
                    "You need to first initialize your Factory, and within it, initialize this module ");
            }

            return Container.Resolve<T>();
        }
    }
}
