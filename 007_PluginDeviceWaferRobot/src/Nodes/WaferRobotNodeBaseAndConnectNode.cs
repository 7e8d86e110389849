/*
 * Flow nodes that look up a wafer robot in the robot registry by its configured device ID and then
 * connect or disconnect it, returning success or a failure result to the flow.
 */
using Plugin.Device.WaferRobot.Services;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;

namespace Plugin.Device.WaferRobot.Nodes;

public abstract class WaferRobotNodeBase : FlowNodeBase
{
    [Param(Label = "设备ID", Group = "设备", Order = 0, Required = true)]
    public string DeviceId { get; set; } = string.Empty;

    protected WaferRobotNodeBase(ILogService? logger, IWaferRobotRegistry? registry) : base(logger)
    {
        Registry = registry;
    }

    protected IWaferRobotRegistry? Registry { get; }

    /// <summary>
    /// Returns the robot registered under DeviceId, or returns null and sets failure to a Failure
    /// result. failure is non-null exactly when the return is null, so callers can return it
    /// directly. A missing registry gets a different message from an unknown ID.
    /// </summary>
    protected IWaferRobot? ResolveRobot(out FlowNodeResult? failure)
    {
        if (Registry == null)
        {
            failure = Failure("机械手未动作：设备清单未就绪。");
            return null;
        }

        var robot = Registry.Find(DeviceId);
        if (robot == null)
        {
            failure = Failure("未找到机械手 " + DeviceId);
            return null;
        }

        failure = null;
        return robot;
    }
}

[FlowNode("WaferRobotConnect", FlowNodeGroup.Equipment, "机械手连接", Icon = "Plug", IconAsset = "NodeAction.png")]
public sealed class WaferRobotConnectNode : WaferRobotNodeBase
{
    [Param(Label = "操作", Kind = ParamKind.Select, Group = "模式", Order = 1)]
    [ParamOption("Connect", "连接")]
    [ParamOption("Disconnect", "断开")]
    public string Mode { get; set; } = "Connect";

    public WaferRobotConnectNode(ILogService? logger = null, IWaferRobotRegistry? registry = null) : base(logger, registry)
    {
        Name = "机械手连接";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var robot = ResolveRobot(out var failure);
        if (robot == null)
            return failure!;

        // Only "Disconnect", in any casing, disconnects. Every other Mode value, including
        // unexpected ones, falls through to connecting.
        if (string.Equals(Mode, "Disconnect", StringComparison.OrdinalIgnoreCase))
        {
            // Disconnecting reports Success once the call completes without throwing. Only
            // ConnectAsync returns a flag that is checked.
            await robot.DisconnectAsync(ct).ConfigureAwait(false);
            return Success();
        }

        var ok = await robot.ConnectAsync(ct).ConfigureAwait(false);
        return ok ? Success() : Failure("机械手 " + DeviceId + " 连接失败");
    }
}
