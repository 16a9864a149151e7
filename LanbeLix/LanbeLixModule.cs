using System.Diagnostics;
using Autofac;
using LanbeLix.ApplicationUI;

namespace LanbeLix
{
    /// <summary>
    /// Autofac module holding the static container that this library resolves its logger, its
    /// element pools and the exception reporter from.
    /// </summary>
    public class LanbeLixModule : Module
    {
        private LanbeLixModule() { }

        private static IContainer Container { get; set; }

        /// <summary>
        /// Builds the container with the given logger and exception reporter; each closed
        /// UIElementPool type is one shared instance. A second call replaces the container.
        /// </summary>
        public static LanbeLixModule Initialize(TraceSource logger, IExceptionReporter exceptionReporter)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(logger).As<TraceSource>().SingleInstance();
            builder.RegisterInstance(exceptionReporter).As<IExceptionReporter>().SingleInstance();
            builder.RegisterGeneric(typeof(UIElementPool<>)).SingleInstance();
            Container = builder.Build();
            return new LanbeLixModule();
        }

        /// <summary>
        /// Resolve before Initialize builds a container with a trace source named after this
        /// assembly and the reporter that reports nothing.
        /// </summary>
        public static T Resolve<T>()
        {
            if (Container == null)
            {
                Initialize(new TraceSource(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name), new NoopExceptionReporter());
            }
            return Container.Resolve<T>();
        }
    }
}
