/*
 * Flow nodes that close a LoadPort, map its slots and read its carrier ID. Each node resolves its
 * device through the base class and returns the prepared failure result when none is found. It
 * then calls one ILoadPort method and turns the outcome into either a success on the Out branch or
 * a failure with a message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.LoadPort.Services;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;

namespace Plugin.Device.LoadPort.Nodes;

[FlowNode("LoadPortClose", FlowNodeGroup.Load, "载具关盒", Icon = "LoadPort", IconAsset = "NodeAction.png")]
public sealed class LoadPortCloseNode : LoadPortNodeBase
{
    public LoadPortCloseNode(ILogService? logger = null, ILoadPortRegistry? registry = null) : base(logger, registry)
    {
        Name = "载具关盒";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var loadPort = ResolveLoadPort(out var failure);
        if (loadPort is null)
        {
            return failure;
        }
        // On the Rorze SMIF device, a false result has already been reported through ErrorOccurred
        // by EnsureSuccess.
        var ok = await loadPort.CloseAsync(ct).ConfigureAwait(false);
        return ok ? Success(branchKey: "Out") : Failure($"LoadPort {DeviceId} 关盒失败");
    }
}

[FlowNode("LoadPortMap", FlowNodeGroup.Load, "LoadPort扫片", Icon = "CarrierMapping", IconAsset = "NodeAction.png")]
public sealed class LoadPortMapNode : LoadPortNodeBase
{
    public LoadPortMapNode(ILogService? logger = null, ILoadPortRegistry? registry = null) : base(logger, registry)
    {
        Name = "LoadPort扫片";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var loadPort = ResolveLoadPort(out var failure);
        if (loadPort is null)
        {
            return failure;
        }
        try
        {
            var map = await loadPort.MapAsync(ct).ConfigureAwait(false);
            Logger?.Info($"LoadPort {DeviceId} 扫片：{map.ToDigitString()}");
            // The slot map's digit string is both logged and returned as the node's output value.
            return Success(map.ToDigitString(), branchKey: "Out");
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or NotSupportedException)
        {
            // Only timeout, not-connected or not-opened, and unsupported errors become a failure
            // result; any other exception, including cancellation, propagates.
            return Failure($"LoadPort {DeviceId} 扫片失败：{ex.Message}");
        }
    }
}

[FlowNode("LoadPortReadCarrierId", FlowNodeGroup.Load, "读载具ID", Icon = "ScanSearch", IconAsset = "NodeAction.png")]
public sealed class LoadPortReadCarrierIdNode : LoadPortNodeBase
{
    public LoadPortReadCarrierIdNode(ILogService? logger = null, ILoadPortRegistry? registry = null) : base(logger, registry)
    {
        Name = "读载具ID";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var loadPort = ResolveLoadPort(out var failure);
        if (loadPort is null)
        {
            return failure;
        }
        // A null ID, which the simulated port returns when no carrier is present, becomes a
        // failure; exceptions such as the not-connected InvalidOperationException are not caught
        // here.
        var carrierId = await loadPort.ReadCarrierIdAsync(ct).ConfigureAwait(false);
        return carrierId is null
            ? Failure($"LoadPort {DeviceId} 载具 ID 读取失败")
            : Success(carrierId, branchKey: "Out");
    }
}
