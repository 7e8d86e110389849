// Stands in for the SDM flow engine's node contract (SDM.Flow.Abstractions): the node base class,
// the run context and the attribute that gives a node its key.
using SDM.Core.Abstractions;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions;

/// <summary>What a running flow hands each node.</summary>
public interface IFlowContext
{
}

/// <summary>A flow node: set its [Param] properties, then run it; it ends on a branch.</summary>
public abstract class FlowNodeBase
{
    protected FlowNodeBase(ILogService? logger) => Logger = logger;

    public string Name { get; set; } = string.Empty;

    protected ILogService? Logger { get; }

    public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

    /// <summary>A success leaving on <paramref name="branchKey"/> with an optional output value.</summary>
    protected FlowNodeResult Success(object? output = null, string branchKey = FlowNodeResult.OutBranch) =>
        new(true, branchKey, output, null);

    /// <summary>A failure leaving on the Fail branch.</summary>
    protected FlowNodeResult Failure(string message) => new(false, FlowNodeResult.FailBranch, null, message);
}

/// <summary>Gives a node class its key, palette group and display name.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FlowNodeAttribute : Attribute
{
    public FlowNodeAttribute(string key, FlowNodeGroup group, string displayName)
    {
        Key = key;
        Group = group;
        DisplayName = displayName;
    }

    public string Key { get; }

    public FlowNodeGroup Group { get; }

    public string DisplayName { get; }

    public string? Icon { get; set; }

    public string? IconAsset { get; set; }
}
