/*
 * Base for LoadPort flow nodes: it holds the configured DeviceId and the registry, and resolves
 * the device before a subclass acts on it.
 */
using Plugin.Device.LoadPort.Services;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;

namespace Plugin.Device.LoadPort.Nodes;

public abstract class LoadPortNodeBase : FlowNodeBase
{
    [Param(Label = "设备ID", Group = "设备", Order = 0, Required = true)]
    public string DeviceId { get; set; } = string.Empty;

    protected LoadPortNodeBase(ILogService? logger, ILoadPortRegistry? registry) : base(logger) => Registry = registry;

    protected ILoadPortRegistry? Registry { get; }

    /// <summary>
    /// Returns either a device with failure set to null, or null with a ready failure result, so
    /// callers can return failure directly when the device is null.
    /// </summary>
    protected ILoadPort? ResolveLoadPort(out FlowNodeResult? failure)
    {
        if (Registry is null)
        {
            failure = Failure("LoadPort 未动作：设备清单未就绪。");
            return null;
        }

        var device = Registry.Find(DeviceId);
        if (device is null)
        {
            failure = Failure($"未找到 LoadPort {DeviceId}");
            return null;
        }
        failure = null;
        return device;
    }
}
