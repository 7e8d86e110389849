/*
 * Defines the flow nodes that drive a wafer robot: home, pick, place, slot mapping and speed
 * setting. Each node first calls its base class's ResolveRobot; when that returns null, the node
 * returns the failure it was given and makes no robot call. Otherwise the node calls one
 * IWaferRobot method with its parameter values and turns the true or false outcome into Success or
 * a Failure message. Only the map node catches exceptions; in the other nodes, exceptions from the
 * robot call, such as an unconnected robot or an invalid arm, propagate out of ExecuteAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Models;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using Plugin.Device.WaferRobot.Services;

namespace Plugin.Device.WaferRobot.Nodes;

/// <summary>
/// 机械手回 Home 节点。
/// </summary>
[FlowNode("WaferRobotHome", FlowNodeGroup.Transfer, "机械手回零", Icon = "Home", IconAsset = "NodeAction.png")]
public sealed class WaferRobotHomeNode : WaferRobotNodeBase
{
    /// <summary>构造 Home 节点。</summary>
    public WaferRobotHomeNode(ILogService? logger = null, IWaferRobotRegistry? registry = null)
        : base(logger, registry)
    {
        // Default display name; the flow can show it on the node.
        Name = "机械手回零";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // On a null robot, the out value carries the failure result to return.
        var robot = ResolveRobot(out var failure);
        if (robot is null)
        {
            return failure;
        }

        // On the protocol robot, homing uses the speed last stored by SetSpeedAsync, or the
        // configured default.
        var ok = await robot.HomeAsync(ct).ConfigureAwait(false);
        return ok ? Success() : Failure($"机械手 {DeviceId} 回零失败");
    }
}

/// <summary>
/// 机械手取片节点。
/// </summary>
[FlowNode("WaferRobotPick", FlowNodeGroup.Transfer, "机械手取片", Icon = "MaterialTransfer", IconAsset = "NodeAction.png")]
public sealed class WaferRobotPickNode : WaferRobotNodeBase
{
    /// <summary>目标工位（*_PortN）。</summary>
    [Param(Label = "工位ID", Group = "目标", Order = 1, Required = true)]
    public string StationId { get; set; } = string.Empty;

    /// <summary>槽位号。</summary>
    [Param(Label = "槽位号", Group = "目标", Order = 2), ParamRange(1, 25, Step = 1)]
    public int SlotNumber { get; set; } = 1;

    /// <summary>手臂选择。</summary>
    [Param(Label = "手臂", Kind = ParamKind.Picker, Group = "目标", Order = 3)]
    [ParamOption("Upper", "上臂")]
    [ParamOption("Lower", "下臂")]
    public RobotArm Arm { get; set; } = RobotArm.Upper;

    /// <summary>构造取片节点。</summary>
    public WaferRobotPickNode(ILogService? logger = null, IWaferRobotRegistry? registry = null)
        : base(logger, registry)
    {
        Name = "机械手取片";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var robot = ResolveRobot(out var failure);
        if (robot is null)
        {
            return failure;
        }

        // The arm passes through unchanged. Choosing Lower on a single-arm robot throws
        // ArgumentException from the robot's arm check rather than producing a Failure result.
        var ok = await robot.PickAsync(StationId, SlotNumber, Arm, ct).ConfigureAwait(false);
        // With the shown robots, false means the robot has already raised ErrorOccurred; this adds
        // a flow-level failure message.
        return ok ? Success() : Failure($"机械手 {DeviceId} 从 {StationId}/Slot{SlotNumber} 取片失败");
    }
}

/// <summary>
/// 机械手放片节点。
/// </summary>
[FlowNode("WaferRobotPlace", FlowNodeGroup.Transfer, "机械手放片", Icon = "MaterialTransfer", IconAsset = "NodeAction.png")]
public sealed class WaferRobotPlaceNode : WaferRobotNodeBase
{
    /// <summary>目标工位（*_PortN）。</summary>
    [Param(Label = "工位ID", Group = "目标", Order = 1, Required = true)]
    public string StationId { get; set; } = string.Empty;

    /// <summary>槽位号。</summary>
    [Param(Label = "槽位号", Group = "目标", Order = 2), ParamRange(1, 25, Step = 1)]
    public int SlotNumber { get; set; } = 1;

    /// <summary>手臂选择。</summary>
    [Param(Label = "手臂", Kind = ParamKind.Picker, Group = "目标", Order = 3)]
    [ParamOption("Upper", "上臂")]
    [ParamOption("Lower", "下臂")]
    public RobotArm Arm { get; set; } = RobotArm.Upper;

    /// <summary>构造放片节点。</summary>
    public WaferRobotPlaceNode(ILogService? logger = null, IWaferRobotRegistry? registry = null)
        : base(logger, registry)
    {
        Name = "机械手放片";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var robot = ResolveRobot(out var failure);
        if (robot is null)
        {
            return failure;
        }

        // On the simulated robot, this is false when the chosen arm holds no wafer.
        var ok = await robot.PlaceAsync(StationId, SlotNumber, Arm, ct).ConfigureAwait(false);
        return ok ? Success() : Failure($"机械手 {DeviceId} 向 {StationId}/Slot{SlotNumber} 放片失败");
    }
}

/// <summary>
/// 机械手槽位扫片节点。
/// </summary>
[FlowNode("WaferRobotMap", FlowNodeGroup.Transfer, "机械手扫片", Icon = "CarrierMapping", IconAsset = "NodeAction.png")]
public sealed class WaferRobotMapNode : WaferRobotNodeBase
{
    /// <summary>目标工位（*_PortN）。</summary>
    [Param(Label = "工位ID", Group = "目标", Order = 1, Required = true)]
    public string StationId { get; set; } = string.Empty;

    /// <summary>构造扫片节点。</summary>
    public WaferRobotMapNode(ILogService? logger = null, IWaferRobotRegistry? registry = null)
        : base(logger, registry)
    {
        Name = "机械手扫片";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var robot = ResolveRobot(out var failure);
        if (robot is null)
        {
            return failure;
        }

        // Only the map call and its logging are guarded.
        try
        {
            var slotMap = await robot.MapAsync(StationId, ct).ConfigureAwait(false);
            Logger?.Info($"机械手 {DeviceId} 扫片 {StationId}：{slotMap.ToDigitString()}");
            // The digit string is both logged and returned as the node's output.
            return Success(slotMap.ToDigitString());
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException)
        {
            return Failure($"机械手 {DeviceId} 扫片 {StationId} 失败：{ex.Message}");
        }
    }
}

/// <summary>
/// 机械手速度设置节点。
/// </summary>
[FlowNode("WaferRobotSpeed", FlowNodeGroup.Transfer, "机械手速度", Icon = "Motion", IconAsset = "NodeAction.png")]
public sealed class WaferRobotSpeedNode : WaferRobotNodeBase
{
    /// <summary>速度百分比。</summary>
    [Param(Label = "速度百分比", Group = "参数", Order = 1), ParamRange(1, 100, Step = 1, Unit = "%")]
    public int SpeedPercent { get; set; } = 20;

    /// <summary>构造速度节点。</summary>
    public WaferRobotSpeedNode(ILogService? logger = null, IWaferRobotRegistry? registry = null)
        : base(logger, registry)
    {
        Name = "机械手速度";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var robot = ResolveRobot(out var failure);
        if (robot is null)
        {
            return failure;
        }

        // Values outside 1–100 throw ArgumentOutOfRangeException in both shown robots. For
        // in-range values both return true, so the Failure branch depends on other
        // implementations.
        var ok = await robot.SetSpeedAsync(SpeedPercent, ct).ConfigureAwait(false);
        return ok ? Success() : Failure($"机械手 {DeviceId} 速度设置失败");
    }
}
