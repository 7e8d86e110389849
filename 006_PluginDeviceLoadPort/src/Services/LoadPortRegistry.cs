/*
 * Builds the list of LoadPort devices once, in the constructor, from the "Device"/"LoadPort"
 * configuration section. Each entry is keyed by its DeviceId and gets a device implementation
 * chosen by its protocol name. Lookups and the LoadPorts list are delegated to the DeviceRegistry
 * base.
 */
using Plugin.Device.LoadPort.Cfg;
using Plugin.Device.LoadPort.Devices;
using Plugin.Device.LoadPort.Protocols;
using SDM.Communication;
using SDM.Communication.Protocol;
using SDM.EqpSemi.Devices;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Device.LoadPort.Services;

/// <summary>从机台配置装配 LoadPort 清单；protocol = "Simulated" 走模拟设备、
/// "RorzeSmif" 走 Rorze SMIF 设备（协议见 RorzeSmifProtocol）。</summary>
[Singleton<ILoadPortRegistry>]
public sealed class LoadPortRegistry : DeviceRegistry<ILoadPort>, ILoadPortRegistry
{
    public LoadPortRegistry(
        IActiveMachineDefinition active,
        SDM.Core.Abstractions.ILogService? logger = null) : base("LoadPort", logger)
    {
        var opt = active.Capture().ReadConfiguration<LoadPortOptions>("Device", "LoadPort");
        AddConfigured(opt.LoadPorts, c => c.DeviceId, CreateLoadPort);
    }

    public IReadOnlyList<ILoadPort> LoadPorts => Devices;

    ILoadPort? ILoadPortRegistry.Find(string deviceId) => Find(deviceId);
    ILoadPort ILoadPortRegistry.Get(string deviceId) => Get(deviceId);

    private ILoadPort CreateLoadPort(LoadPortCfg config)
    {
        // Protocol names are matched case-insensitively; any other value throws, and the error
        // surfaces while the registry is being constructed.
        if (string.Equals(config.Protocol, LoadPortProtocolKinds.Simulated, StringComparison.OrdinalIgnoreCase))
            return new SimLoadPort(config, Logger);

        if (string.Equals(config.Protocol, LoadPortProtocolKinds.RorzeSmif, StringComparison.OrdinalIgnoreCase))
        {
            // 此处创建传输层，交给 RorzeSmifLoadPort。
            var transport = new AsciiLineTransport(TransportChannelFactory.Create(config.Transport));
            // Each RorzeSmif entry gets its own transport channel, built from that entry's
            // Transport settings.
            return new RorzeSmifLoadPort(config, transport, Logger);

        }

        throw new InvalidOperationException(
            $"LoadPort {config.DeviceId} 的协议 {config.Protocol} 不受支持（可用：Simulated / RorzeSmif）。");
    }
}
