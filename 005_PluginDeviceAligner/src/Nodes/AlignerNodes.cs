/*
 * Flow-editor nodes that each drive one configured aligner. A node looks up its device by DeviceId
 * through AlignerNodeBase.ResolveAligner, calls one IAligner operation, and turns the boolean
 * outcome into Success on the "Out" port or into a Failure naming the device. A failed lookup
 * short-circuits with the failure that ResolveAligner produced. The constructors take an optional
 * logger and registry, so a node built without a registry still constructs but fails every run
 * with the "device list not ready" message.
 */
using Plugin.Device.Aligner.Services;
using SDM.Core.Abstractions;
using SDM.EqpSemi;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;

namespace Plugin.Device.Aligner.Nodes;

public abstract class AlignerNodeBase : FlowNodeBase
{
    protected AlignerNodeBase(ILogService? logger, IAlignerRegistry? registry) : base(logger)
    {
        Registry = registry;
    }

    /// <summary>
    /// DeviceId is required in the editor but defaults to empty, so a node left unset reaches
    /// Registry.Find with an empty string.
    /// </summary>
    [Param(Label = "设备ID", Group = "设备", Order = 0, Required = true)]
    public string DeviceId { get; set; } = string.Empty;

    protected IAlignerRegistry? Registry { get; }

    /// <summary>
    /// Returns the aligner or null, and the out failure is always set when null is returned, which
    /// is why callers dereference it with the null-forgiving operator. A DeviceId that Find does
    /// not resolve yields the "not found" failure.
    /// </summary>
    protected IAligner? ResolveAligner(out FlowNodeResult? failure)
    {
        if (Registry is null)
        {
            failure = Failure("对中台未动作：设备清单未就绪。");
            return null;
        }

        var aligner = Registry.Find(DeviceId);
        if (aligner is null)
        {
            failure = Failure($"未找到对中台 {DeviceId}");
            return null;
        }

        failure = null;
        return aligner;
    }
}

[FlowNode("AlignerConnect", FlowNodeGroup.Aligner, "对中台连接", Icon = "Plug", IconAsset = "NodeAction.png")]
public sealed class AlignerConnectNode : AlignerNodeBase
{
    public AlignerConnectNode(ILogService? logger = null, IAlignerRegistry? registry = null) : base(logger, registry)
    {
        Name = "对中台连接";
    }

    [Param(Label = "操作", Kind = ParamKind.Enum, Group = "模式", Order = 1)]
    [ParamOption("Connect", "连接")]
    [ParamOption("Disconnect", "断开")]
    public string Mode { get; set; } = "Connect";

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var aligner = ResolveAligner(out var failure);
        if (aligner is null)
        {
            return failure!;
        }

        // Matching is case-insensitive, and any Mode other than Disconnect connects, including an
        // empty or misspelled value.
        if (string.Equals(Mode, "Disconnect", StringComparison.OrdinalIgnoreCase))
        {
            // DisconnectAsync returns no status, so this branch reports success whenever the call
            // completes without throwing.
            await aligner.DisconnectAsync(ct).ConfigureAwait(false);
            return Success(null, "Out");
        }

        var ok = await aligner.ConnectAsync(ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"对中台 {DeviceId} 连接失败");
    }
}

[FlowNode("AlignerHome", FlowNodeGroup.Aligner, "对中台回零", Icon = "Home", IconAsset = "NodeAction.png")]
public sealed class AlignerHomeNode : AlignerNodeBase
{
    public AlignerHomeNode(ILogService? logger = null, IAlignerRegistry? registry = null) : base(logger, registry)
    {
        Name = "对中台回零";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var aligner = ResolveAligner(out var failure);
        if (aligner is null)
        {
            return failure!;
        }

        var ok = await aligner.HomeAsync(ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"对中台 {DeviceId} 回零失败");
    }
}

[FlowNode("AlignerSetSize", FlowNodeGroup.Aligner, "对中台设置尺寸", Icon = "Aligner", IconAsset = "NodeAction.png")]
public sealed class AlignerSetSizeNode : AlignerNodeBase
{
    public AlignerSetSizeNode(ILogService? logger = null, IAlignerRegistry? registry = null) : base(logger, registry)
    {
        Name = "对中台设置尺寸";
    }

    [Param(Label = "晶圆尺寸", Kind = ParamKind.Enum, Group = "参数", Order = 1)]
    [ParamOption("Inch6", "6 英寸")]
    [ParamOption("Inch8", "8 英寸")]
    [ParamOption("Inch12", "12 英寸")]
    public WaferSize Size { get; set; } = WaferSize.Inch8;

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var aligner = ResolveAligner(out var failure);
        if (aligner is null)
        {
            return failure!;
        }

        // The WaferSize enum value is passed to the device unchanged; the node itself does no
        // conversion to inches.
        var ok = await aligner.SetWaferSizeAsync(Size, ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"对中台 {DeviceId} 设置尺寸失败");
    }
}

[FlowNode("AlignerAlign", FlowNodeGroup.Aligner, "执行对中", Icon = "Aligner", IconAsset = "NodeAction.png")]
public sealed class AlignerAlignNode : AlignerNodeBase
{
    public AlignerAlignNode(ILogService? logger = null, IAlignerRegistry? registry = null) : base(logger, registry)
    {
        Name = "执行对中";
    }

    /// <summary>
    /// The 0–360° range is declared only for the editor through ParamRange. ExecuteAsync does not
    /// check it and passes the value straight to AlignAsync.
    /// </summary>
    [Param(Label = "停靠角度", Group = "参数", Order = 1)]
    [ParamRange(0, 360, Step = 0.01, Unit = "°")]
    public double TargetAngleDeg { get; set; }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var aligner = ResolveAligner(out var failure);
        if (aligner is null)
        {
            return failure!;
        }

        var ok = await aligner.AlignAsync(TargetAngleDeg, ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"对中台 {DeviceId} 对中失败");
    }
}

[FlowNode("AlignerGrip", FlowNodeGroup.Aligner, "对中台吸附", Icon = "Vacuum", IconAsset = "NodeAction.png")]
public sealed class AlignerGripNode : AlignerNodeBase
{
    public AlignerGripNode(ILogService? logger = null, IAlignerRegistry? registry = null) : base(logger, registry)
    {
        Name = "对中台吸附";
    }

    [Param(Label = "操作", Kind = ParamKind.Enum, Group = "模式", Order = 1)]
    [ParamOption("Grip", "吸附")]
    [ParamOption("Release", "释放")]
    public string Mode { get; set; } = "Grip";

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var aligner = ResolveAligner(out var failure);
        if (aligner is null)
        {
            return failure!;
        }

        // Only "Release", in any case, releases; every other Mode value grips. The failure message
        // echoes the raw Mode text.
        var ok = string.Equals(Mode, "Release", StringComparison.OrdinalIgnoreCase)
            ? await aligner.ReleaseAsync(ct).ConfigureAwait(false)
            : await aligner.GripAsync(ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"对中台 {DeviceId} {Mode} 失败");
    }
}
