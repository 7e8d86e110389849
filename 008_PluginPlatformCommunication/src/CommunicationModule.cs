/*
 * Registers the communication plugin's services, view models and channel-configuration setting
 * view with the Prism container, and ties channel definitions to the application runtime
 * lifecycle. RegisterTypes collects singleton registrations in a ServiceCollection.
 * ConfigureManual then adds the runtime participant and the setting view, and the whole collection
 * is copied into Prism in one step. CommunicationRuntimeParticipant loads channel definitions
 * through the comm service during initialization and saves them on stop, logging and rethrowing
 * any failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using Prism.Ioc;
using Prism.Modularity;

using SDM.Communication.Abstractions;
using SDM.Core.Abstractions;
using SDM.Equipment.Operation;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.Wpf;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

using Plugin.Platform.Communication.Services;

namespace Plugin.Platform.Communication;

[AutoRegister]
public class CommunicationModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations are gathered in a standard ServiceCollection so the Microsoft DI extension
        // methods can be used, then transferred to Prism together at the end.
        ServiceCollection services = new();
        services.AddSingleton<CommService>();
        services.AddSingletonAlias<ICommService, CommService>();
        services.AddSingleton<CommunicationSystem>();
        services.AddSingletonAlias<ICommunicationSystem, CommunicationSystem>();
        services.AddSingleton<PlcChannelResolver>();
        services.AddSingleton<PlcClientFactory>();
        services.AddSingleton<PlcDriverRegistry>();
        services.AddSingleton<PlcNodeService>();
        services.AddSingletonAlias<IPlcNodeService, PlcNodeService>();
        services.AddSingleton<PlcSessionManager>();
        services.AddSingleton<Wpf.ViewModels.CommCfgEditorViewModel>();
        services.AddSingleton<Wpf.ViewModels.PlcDebugViewModel>();

        // Must run before Populate, because registrations added to the collection after that call
        // would not be copied into the container.
        ConfigureManual(services);

        containerRegistry.Populate(services);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<CommunicationRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, CommunicationRuntimeParticipant>();

        SettingViewDef commCfgDef = new()
        {
            SettingId = "Comm.ChannelConfig",
            SettingName = Loc.T("Comm.MetadataName", "通讯配置"),
            SectionId = "Device",
            Icon = "Comm",
            Order = 10,
            MinOperationMode = OperationMode.Engineering,
        };
        // The view is built on demand by this factory, receiving the editor view model resolved
        // from the supplied context.
        services.RegisterSettingView(
            commCfgDef,
            ctx => new Wpf.Views.CommCfgEditorView(ctx.GetRequiredService<Wpf.ViewModels.CommCfgEditorViewModel>()));
    }

    /// <summary>
    /// Nothing runs after initialization; all of the module's work is done through the
    /// registrations above.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}

internal sealed class CommunicationRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly SDM.Core.Abstractions.ICommService _commService;
    private readonly SDM.Core.Abstractions.ILogService _logger;

    public CommunicationRuntimeParticipant(
        SDM.Core.Abstractions.ICommService commService,
        SDM.Core.Abstractions.ILogService logger)
    {
        _commService = commService;
        _logger = logger;
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Platform.Communication",
            "通讯配置",
            RuntimeCriticality.Optional);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    /// <summary>
    /// Loads channel definitions before the runtime starts; a failure is logged with its message
    /// and rethrown so the caller still sees the exception.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        try
        {
            await _commService.LoadChannelDefinitionsAsync(ct).ConfigureAwait(false);
            _logger.Info("Comm channel definitions loaded.");
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to load comm channel definitions: {ex.Message}", ex);
            throw;
        }
    }

    /// <summary>
    /// No start-up work is needed, since the definitions were already loaded in InitializeAsync.
    /// </summary>
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Persists channel definitions on shutdown, logging and rethrowing save failures the same way
    /// InitializeAsync does.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        try
        {
            await _commService.SaveChannelDefinitionsAsync(ct).ConfigureAwait(false);
            _logger.Info("Comm channel definitions saved.");
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to save comm channel definitions: {ex.Message}", ex);
            throw;
        }
    }

    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;
}
