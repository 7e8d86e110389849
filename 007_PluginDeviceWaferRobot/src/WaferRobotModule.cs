/*
 * Registers the wafer robot registry and a runtime participant as singletons in a
 * ServiceCollection, which is then copied into the Prism container. The participant logs the robot
 * count at initialization and disconnects every robot on stop.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Device.WaferRobot.Services;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Device.WaferRobot;

[AutoRegister]
public class WaferRobotModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        services.AddSingleton<WaferRobotRegistry>();
        // Exposes the same registration under IWaferRobotRegistry, the interface the runtime
        // participant and the flow nodes request.
        services.AddSingletonAlias<IWaferRobotRegistry, WaferRobotRegistry>();
        ConfigureManual(services);
        // Populate copies the descriptors registered so far, so every registration has to be added
        // to the collection before this call.
        containerRegistry.Populate(services);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<WaferRobotRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, WaferRobotRuntimeParticipant>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}

internal sealed class WaferRobotRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly IWaferRobotRegistry _registry;
    private readonly ILogService _logger;

    public WaferRobotRuntimeParticipant(IWaferRobotRegistry registry, ILogService logger)
    {
        _registry = registry;
        _logger = logger;
        Descriptor = new RuntimeParticipantDescriptor("Plugin.Device.WaferRobot", "晶圆机械手");
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        _logger.Info($"晶圆机械手插件初始化完成：{_registry.Robots.Count} 台设备");
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Disconnects robots one at a time in registry order, awaiting each before starting the next.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        foreach (var robot in _registry.Robots)
            await robot.DisconnectAsync(ct).ConfigureAwait(false);
    }
}
