/*
 * Builds the aligner devices listed in the machine configuration's Device/Aligner section when the
 * registry is constructed. Each entry gets a simulated or a line-transport device according to its
 * Protocol setting and is keyed by DeviceId. Lookups go through the DeviceRegistry base.
 */
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.Machine.Configuration;
using Plugin.Device.Aligner.Cfg;
using Plugin.Device.Aligner.Devices;
using SDM.Communication.Protocol;
using SDM.Communication;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Device.Aligner.Services;

/// <summary>
/// 命名的 IAligner 清单（按配置，每台设备解析表）。
/// </summary>
[Singleton<IAlignerRegistry>]
public sealed class AlignerRegistry : DeviceRegistry<IAligner>, IAlignerRegistry
{
    public AlignerRegistry(IActiveMachineDefinition active, ILogService? logger = null)
        : base("对中台", logger)
    {
        var configuration = active.Capture().ReadConfiguration<AlignerOptions>("Device", "Aligner");
        AddConfigured(configuration.Aligners, c => c.DeviceId, CreateAligner);
    }

    public IReadOnlyList<IAligner> Aligners => Devices;

    private IAligner CreateAligner(AlignerCfg config)
    {
        // Protocol names match case-insensitively. A protocol that matches neither Simulated nor
        // Jc48 throws, naming the device and the supported options.
        if (string.Equals(config.Protocol, AlignerProtocolKinds.Simulated, StringComparison.OrdinalIgnoreCase))
        {
            return new SimAligner(config, Logger);
        }

        if (string.Equals(config.Protocol, AlignerProtocolKinds.Jc48, StringComparison.OrdinalIgnoreCase))
        {
            // Each Jc48 device gets its own channel built from the entry's Transport settings,
            // wrapped for line-based ASCII exchange.
            var transport = new AsciiLineTransport(TransportChannelFactory.Create(config.Transport));
            return new Jc48AlignerDevice(config, transport, Logger);
        }

        throw new InvalidOperationException(
            $"对中台 {config.DeviceId} 的协议 {config.Protocol} 不受支持（可用：Simulated / Jc48）。");
    }

    /// <summary>
    /// The explicit interface members forward to the base Find and Get.
    /// </summary>
    IAligner? IAlignerRegistry.Find(string deviceId) => Find(deviceId);

    IAligner IAlignerRegistry.Get(string deviceId) => Get(deviceId);
}
