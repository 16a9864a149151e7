using System.Diagnostics;
using Autofac;

namespace BrinoZo
{
  /// <summary>
  /// Autofac module holding the shared container.
  /// </summary>
  public class BrinoZoModule : Module
  {
    private BrinoZoModule() { }

    /// <summary>
    /// Autofac’s container.
    /// </summary>
    private static IContainer Container { get; set; }

    /// <summary>
    /// Builds the container with the given logger registered.
    /// </summary>
    /// <returns>A new module instance.</returns>
    /// <param name="logger">The trace source to register.</param>
    public static BrinoZoModule Initialize(TraceSource logger)
    {
      var builder = new ContainerBuilder();
      // The logger is registered as an existing instance, so every Resolve of TraceSource returns
      // this same object.
      builder.RegisterInstance(logger).As<TraceSource>().SingleInstance();
      // Each call replaces the shared container, so anything registered in an earlier one is no
      // longer resolvable.
      Container = builder.Build();
      return new BrinoZoModule();
    }

    /// <summary>
    /// Load autofac builder with type and instances defined.
    /// </summary>
    /// <param name="moduleBuilder">The builder to update.</param>
    protected override void Load(ContainerBuilder moduleBuilder) { }

    /// <summary>
    /// Resolves a type in Autofac container.
    /// </summary>
    /// <typeparam name="T">Type to resolve.</typeparam>
    /// <returns>Type instance.</returns>
    public static T Resolve<T>() where T : class
    {
      if (Container == null)
      {
        // Resolve before Initialize builds a container whose trace source is named after this
        // assembly.
        Initialize(new TraceSource(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name));
      }
      return Container.Resolve<T>();
    }
  }
}
