/*
 * Flow node that resolves the LoadPort named by DeviceId and opens its carrier, routing to "Out"
 * when OpenAsync returns true and to a failure result otherwise.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using Plugin.Device.LoadPort.Services;

namespace Plugin.Device.LoadPort.Nodes;

/// <summary>开盒节点：指定 LoadPort 设备执行开盒。</summary>
[FlowNode("LoadPortOpen", FlowNodeGroup.LoadPort, "载具开盒", Icon = "LoadPort", IconAsset = "NodeAction.png")]
public sealed class LoadPortOpenNode : LoadPortNodeBase
{
    public LoadPortOpenNode(ILogService? logger = null, ILoadPortRegistry? registry = null) : base(logger, registry)
    {
        Name = "载具开盒";
    }

    /// <inheritdoc />
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var loadPort = ResolveLoadPort(out var failure);
        // A missing registry or an unknown device ends the node here with the failure built by the
        // base class.
        if (loadPort is null) return failure!;
        var ok = await loadPort.OpenAsync(ct).ConfigureAwait(false);
        return ok ? Success(null, "Out") : Failure($"LoadPort {DeviceId} 开盒失败");
    }
}
