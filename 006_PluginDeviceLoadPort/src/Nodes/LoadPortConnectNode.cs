/*
 * Flow node that connects or disconnects the LoadPort named by DeviceId. It resolves the device
 * through the base class and reports the outcome on the "Out" port or as a failure result.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using Plugin.Device.LoadPort.Services;

namespace Plugin.Device.LoadPort.Nodes;

/// <summary>流程节点：指定 LoadPort 连接或断开。</summary>
[FlowNode("LoadPortConnect", FlowNodeGroup.LoadPort, "LoadPort连接", Icon = "Plug", IconAsset = "NodeAction.png")]
public sealed class LoadPortConnectNode : LoadPortNodeBase
{
    /// <summary>Connect（连接）或 Disconnect（断开）。</summary>
    [Param(Label = "操作", Kind = ParamKind.Select, Group = "模式", Order = 1)]
    [ParamOption("Connect", "连接")]
    [ParamOption("Disconnect", "断开")]
    public string Mode { get; set; } = "Connect";

    public LoadPortConnectNode(ILogService? logger = null, ILoadPortRegistry? registry = null) : base(logger, registry)
    {
        Name = "LoadPort连接";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var loadPort = ResolveLoadPort(out var failure);
        if (loadPort is null) return failure!;

        // Only "Disconnect", in any casing, disconnects; "Connect" and any other Mode value take
        // the connect path.
        if (string.Equals(Mode, "Disconnect", StringComparison.OrdinalIgnoreCase))
        {
            await loadPort.DisconnectAsync(ct).ConfigureAwait(false);
            // Disconnecting reports success with no result value, so only the connect path can
            // fail through a false return.
            return Success(null, "Out");
        }

        var ok = await loadPort.ConnectAsync(ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"LoadPort {DeviceId} 连接失败");
    }
}
