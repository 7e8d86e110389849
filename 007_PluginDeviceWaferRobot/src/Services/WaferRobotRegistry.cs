/*
 * Builds the wafer robot registry at construction from the "Device"/"WaferRobot" configuration
 * section. It creates one device per configured robot, keyed by DeviceId, through CreateRobot.
 */
using Plugin.Device.WaferRobot.Cfg;
using Plugin.Device.WaferRobot.Devices;
using SDM.Communication;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Device.WaferRobot.Services;

[Singleton<IWaferRobotRegistry>]
public sealed class WaferRobotRegistry : DeviceRegistry<IWaferRobot>, IWaferRobotRegistry
{
    public WaferRobotRegistry(IActiveMachineDefinition active, ILogService? logger = null) : base("晶圆机械手", logger)
    {
        var options = active.Capture().ReadConfiguration<WaferRobotOptions>("Device", "WaferRobot");
        AddConfigured(options.Robots, c => c.DeviceId, CreateRobot);
    }

    public IReadOnlyList<IWaferRobot> Robots => Devices;

    /// <summary>
    /// Protocol names are compared case-insensitively. The Simulated kind needs no transport, while
    /// JelAscii wraps a channel created from the robot's Transport settings in an
    /// AsciiLineTransport. Any other value throws.
    /// </summary>
    private IWaferRobot CreateRobot(WaferRobotCfg config)
    {
        if (string.Equals(config.Protocol, WaferRobotProtocolKinds.Simulated, StringComparison.OrdinalIgnoreCase))
            return new SimWaferRobot(config, Logger);

        if (string.Equals(config.Protocol, WaferRobotProtocolKinds.JelAscii, StringComparison.OrdinalIgnoreCase))
        {
            var transport = new AsciiLineTransport(TransportChannelFactory.Create(config.Transport));
            return new ProtocolWaferRobot(config, transport, Logger);
        }

        throw new InvalidOperationException(
            $"机械手 {config.DeviceId} 的协议 {config.Protocol} 不受支持（可用：Simulated / JelAscii）。");
    }

    /// <summary>
    /// The explicit interface members forward to the base DeviceRegistry lookups.
    /// </summary>
    IWaferRobot IWaferRobotRegistry.Find(string deviceId) => Find(deviceId);
    IWaferRobot IWaferRobotRegistry.Get(string deviceId) => Get(deviceId);
}
