// Stands in for the SDM flow SDK's PLC node service contract (SDM.Flow.Abstractions): what flow nodes
// of any plug-in call to list PLC channels and read or write one item by data type.
namespace SDM.Flow.Abstractions;

public interface IPlcNodeService
{
    IReadOnlyList<PlcChannelDescriptor> GetChannels();

    Task ConnectAsync(string channelName, CancellationToken ct = default);

    Task DisconnectAsync(string channelName, CancellationToken ct = default);

    bool IsConnected(string channelName);

    object? Read(string channelName, PlcReadItemDef item);

    void Write(string channelName, PlcWriteItemDef item, object? value);
}

public sealed class PlcChannelDescriptor
{
    public string ChannelKey { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string BrandKey { get; set; } = string.Empty;

    public string ModelKey { get; set; } = string.Empty;

    public string DriverKey { get; set; } = string.Empty;
}

/// <summary>One item to read: its address, data type name ("Bool", "Int", "DInt", "Real", "String") and string length.</summary>
public sealed class PlcReadItemDef
{
    public string Address { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;

    public int Length { get; set; }
}

/// <summary>One item to write: its address and data type name.</summary>
public sealed class PlcWriteItemDef
{
    public string Address { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;
}
