/*
 * Registers the aligner plugin's services with the Prism container and supplies a runtime
 * participant that logs how many aligners are configured and disconnects each of them on shutdown.
 * RegisterTypes fills a Microsoft ServiceCollection first, and Populate then copies it into the
 * Prism registry, so every registration has to be added before that call.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Device.Aligner.Services;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Device.Aligner;

[AutoRegister]
public class AlignerModule : IModule
{
    private static readonly Type[] __SdmRequiredServiceTypes = Array.Empty<Type>();

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        services.AddSingleton<AlignerRegistry>();
        // AddSingletonAlias maps IAlignerRegistry onto the AlignerRegistry singleton registered
        // just above.
        services.AddSingletonAlias<IAlignerRegistry, AlignerRegistry>();
        ConfigureManual(services);
        services.Populate(containerRegistry);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<AlignerRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, AlignerRuntimeParticipant>();
    }

    public void OnInitialized(IContainerProvider containerProvider) { }
}

internal sealed class AlignerRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly IAlignerRegistry _registry;
    private readonly ILogService _logger;

    public AlignerRuntimeParticipant(IAlignerRegistry registry, ILogService logger)
    {
        _registry = registry;
        _logger = logger;
        Descriptor = new RuntimeParticipantDescriptor("Plugin.Device.Aligner", "晶圆对中台");
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        _logger.Info($"晶圆对中台插件初始化完成：{_registry.Aligners.Count} 台设备");
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Disconnects aligners one after another in registry order. An exception from one
    /// DisconnectAsync propagates, and the aligners after it are not disconnected.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        foreach (var aligner in _registry.Aligners)
        {
            await aligner.DisconnectAsync(ct).ConfigureAwait(false);
        }
    }
}
