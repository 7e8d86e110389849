// Stands in for Prism.Core's Prism.Modularity.IModule.
using Prism.Ioc;

namespace Prism.Modularity;

/// <summary>A module: registers its types, then is told the container is ready.</summary>
public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
