// Stands in for Prism.Core's Prism.Ioc container contracts, backed by
// Microsoft.Extensions.DependencyInjection (ContainerExtension below).
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

/// <summary>Registration side of the container.</summary>
public interface IContainerRegistry
{
    IContainerRegistry RegisterInstance(Type type, object instance);

    IContainerRegistry RegisterSingleton(Type from, Type to);

    IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

    IContainerRegistry Register(Type from, Type to);

    IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod);

    bool IsRegistered(Type type);
}

/// <summary>Resolution side of the container.</summary>
public interface IContainerProvider
{
    /// <summary>Resolves a registered type; an unregistered concrete class is built with its
    /// constructor's dependencies resolved from the container.</summary>
    object Resolve(Type type);
}

/// <summary>Both sides of one container.</summary>
public interface IContainerExtension : IContainerRegistry, IContainerProvider
{
    /// <summary>Ends registration; resolving also does this on first use.</summary>
    void FinalizeExtension();
}

public static class ContainerProviderExtensions
{
    public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
}

/// <summary>
/// The container: registrations go into a service collection, and the service provider is built
/// when registration ends. Disposing it disposes the singletons it created.
/// </summary>
public sealed class ContainerExtension : IContainerExtension, IDisposable
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public IContainerRegistry RegisterInstance(Type type, object instance) => Add(new ServiceDescriptor(type, instance));

    public IContainerRegistry RegisterSingleton(Type from, Type to) => Add(new ServiceDescriptor(from, to, ServiceLifetime.Singleton));

    public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod) =>
        Add(new ServiceDescriptor(type, _ => factoryMethod(this), ServiceLifetime.Singleton));

    public IContainerRegistry Register(Type from, Type to) => Add(new ServiceDescriptor(from, to, ServiceLifetime.Transient));

    public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod) =>
        Add(new ServiceDescriptor(type, _ => factoryMethod(this), ServiceLifetime.Transient));

    public bool IsRegistered(Type type) => _services.Any(d => d.ServiceType == type);

    public void FinalizeExtension() => _provider ??= _services.BuildServiceProvider();

    public object Resolve(Type type)
    {
        FinalizeExtension();
        return _provider!.GetService(type) ?? ActivatorUtilities.CreateInstance(_provider, type);
    }

    public void Dispose() => _provider?.Dispose();

    private ContainerExtension Add(ServiceDescriptor descriptor)
    {
        if (_provider is not null)
        {
            throw new InvalidOperationException("The container is already built; register before resolving.");
        }
        _services.Add(descriptor);
        return this;
    }
}
