// Stands in for the SDM flow engine's models (SDM.Flow.Models): a node's result and the palette groups.
namespace SDM.Flow.Models;

/// <summary>How a node ended: success or not, the branch it leaves on, its output and message.</summary>
public sealed record FlowNodeResult(bool Success, string BranchKey, object? Output, string? Message)
{
    public const string OutBranch = "Out";

    public const string FailBranch = "Fail";
}

/// <summary>Palette groups of flow nodes.</summary>
public enum FlowNodeGroup
{
    Equipment,
    Transfer,
    Aligner,
    LoadPort,
    Load
}
