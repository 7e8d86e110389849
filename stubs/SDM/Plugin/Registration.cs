// Stands in for the SDM plug-in SDK's registration helpers (SDM.Plugin.SDK.Registration): the module
// and singleton markers, the singleton alias, and copying a service collection into the Prism container.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Plugin.SDK.Registration;

/// <summary>Marks a module the host loads by scanning the plug-in assembly.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute
{
}

/// <summary>Marks a class registered as the singleton of <typeparamref name="TService"/>.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute<TService> : Attribute
{
}

public static class ServiceRegistrationExtensions
{
    /// <summary>Registers <typeparamref name="TAlias"/> as the same singleton instance as
    /// <typeparamref name="TImplementation"/> (which must be registered too).</summary>
    public static IServiceCollection AddSingletonAlias<TAlias, TImplementation>(this IServiceCollection services)
        where TAlias : class
        where TImplementation : class, TAlias
    {
        return services.AddSingleton<TAlias>(sp => sp.GetRequiredService<TImplementation>());
    }

    /// <summary>Copies every registration of the collection into the Prism container.</summary>
    public static void Populate(this IServiceCollection services, IContainerRegistry containerRegistry) =>
        containerRegistry.Populate(services);

    /// <summary>Copies every registration of the collection into the Prism container; factories
    /// receive the container's service provider.</summary>
    public static void Populate(this IContainerRegistry containerRegistry, IServiceCollection services)
    {
        foreach (var d in services)
        {
            var singleton = d.Lifetime != ServiceLifetime.Transient;
            if (d.ImplementationInstance is { } instance)
            {
                containerRegistry.RegisterInstance(d.ServiceType, instance);
            }
            else if (d.ImplementationFactory is { } factory)
            {
                Func<IContainerProvider, object> create = c => factory((IServiceProvider)c.Resolve(typeof(IServiceProvider)));
                if (singleton) containerRegistry.RegisterSingleton(d.ServiceType, create);
                else containerRegistry.Register(d.ServiceType, create);
            }
            else if (singleton)
            {
                containerRegistry.RegisterSingleton(d.ServiceType, d.ImplementationType!);
            }
            else
            {
                containerRegistry.Register(d.ServiceType, d.ImplementationType!);
            }
        }
    }
}
