// Stands in for the SDM core SDK's communication options (SDM.Core.Cfg.Options): the machine
// definition's "Communication" section, a list of channel definitions and the default channel key.
namespace SDM.Core.Cfg.Options;

public sealed class CommOptions
{
    public List<CommChannelDef>? Channels { get; set; }

    public string? DefaultChannel { get; set; }
}

/// <summary>One channel: its key, display name, connection string (e.g. "tcp://127.0.0.1:5000") and editor metadata.</summary>
public sealed class CommChannelDef
{
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string ConnectionString { get; set; } = string.Empty;

    public bool IsDefault { get; set; }

    public Dictionary<string, string>? Metadata { get; set; }
}
