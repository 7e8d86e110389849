/*
 * Registers the LoadPort services with the Prism container and supplies a runtime participant that
 * ties the LoadPort devices into the application lifecycle. RegisterTypes collects registrations
 * in a Microsoft ServiceCollection and hands them to the container with Populate. The participant
 * receives the registry through its constructor, logs how many devices it holds on initialization
 * and disconnects each device on stop.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Device.LoadPort.Services;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Device.LoadPort;

[AutoRegister]
public class LoadPortModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        services.AddSingleton<LoadPortRegistry>();
        services.AddSingletonAlias<ILoadPortRegistry, LoadPortRegistry>();
        ConfigureManual(services);
        // Populate must run after every Add call, because registrations added to the collection
        // later would not reach the container.
        containerRegistry.Populate(services);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<LoadPortRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, LoadPortRuntimeParticipant>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}

internal sealed class LoadPortRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly ILoadPortRegistry _registry;
    private readonly SDM.Core.Abstractions.ILogService _logger;

    [UsedImplicitly]
    public LoadPortRuntimeParticipant(ILoadPortRegistry registry, SDM.Core.Abstractions.ILogService logger)
    {
        _registry = registry;
        _logger = logger;
        Descriptor = new RuntimeParticipantDescriptor("Plugin.Device.LoadPort", "LoadPort");
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        _logger.Info($"LoadPort 插件初始化完成：{_registry.LoadPorts.Count} 台设备");
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken ct)
    {
        // 退出时断开所有 LoadPort 的连接。
        foreach (var lp in _registry.LoadPorts)
        {
            // Ports are disconnected one after another, and each disconnect is awaited before the
            // next one starts.
            await lp.DisconnectAsync(ct).ConfigureAwait(false);
        }
    }
}
