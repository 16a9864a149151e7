/*
 * Autofac module whose Load maps IDataAccess to DataAccess in whatever container registers the
 * module. Initialize builds a separate static container holding only the given TraceSource.
 * Initialize must run before Resolve, which reads that static container; FileLocker gets its
 * logger this way.
 */
using System.Diagnostics;
using Autofac;

namespace PririVik.DataAccess
{
    public class DataAccessModule : Module
    {
        private DataAccessModule() { }

        private static IContainer Container { get; set; }

        public static DataAccessModule Initialize(TraceSource logger)
        {
            var builder = new ContainerBuilder();

            builder.RegisterInstance(logger).As<TraceSource>();

            Container = builder.Build();
            return new DataAccessModule();
        }

        protected override void Load(ContainerBuilder moduleBuilder)
        {
            moduleBuilder.RegisterType<DataAccess>().As<IDataAccess>();
        }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }
    }
}
