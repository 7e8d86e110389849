// Stands in for the SDM core SDK's communication service contract (SDM.Core.Abstractions.ICommService,
// ICommChannel, CommChnChangedEventArgs): named channels built from connection strings, which any
// plug-in reaches through the container. The communication plug-in implements it.
namespace SDM.Core.Abstractions;

public interface ICommService
{
    /// <summary>Raised with the channel key and whether it is now connected.</summary>
    event Action<CommChnChangedEventArgs>? ConnectionStateChanged;

    ICommChannel GetChannel(string key);

    bool TryGetChannel(string key, out ICommChannel? channel);

    Task LoadChannelDefinitionsAsync(CancellationToken ct = default);

    Task SaveChannelDefinitionsAsync(CancellationToken ct = default);

    Task ConnectAsync(string name, CancellationToken ct = default);

    /// <summary>Opens and closes a throw-away channel from the connection string; throws when it fails.</summary>
    Task TestConnectionAsync(string connectionString, CancellationToken ct = default);

    Task DisconnectAsync(string name, CancellationToken ct = default);

    bool IsChannelConnected(string name);

    Task SendAsync(string name, byte[] data, CancellationToken ct = default);

    /// <summary>The next received chunk, waiting at most the channel's receive timeout.</summary>
    Task<byte[]> ReceiveAsync(string name, CancellationToken ct = default);

    /// <summary>The next received chunk, waiting until it comes or ct is cancelled.</summary>
    Task<byte[]> ListenAsync(string name, CancellationToken ct = default);

    byte[] ReadModbus(string name, string address, int length);

    object? ReadModbusTyped(string name, string address, string dataType, int length);

    void WriteModbus(string name, string address, byte[] value);

    void WriteModbusTyped(string name, string address, string dataType, object? rawValue);
}

/// <summary>One configured channel, reached by its key.</summary>
public interface ICommChannel
{
    string Key { get; }

    string Name { get; }

    /// <summary>The connection string's scheme, e.g. "tcp" or "modbus-rtu".</summary>
    string Protocol { get; }

    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken ct = default);

    Task DisconnectAsync(CancellationToken ct = default);

    Task SendAsync(byte[] data, CancellationToken ct = default);

    Task<byte[]> ReceiveAsync(CancellationToken ct = default);

    Task<byte[]> ListenAsync(CancellationToken ct = default);
}

public sealed class CommChnChangedEventArgs : EventArgs
{
    public CommChnChangedEventArgs(string channelKey, bool isConnected)
    {
        ChannelKey = channelKey;
        IsConnected = isConnected;
    }

    public string ChannelKey { get; }

    public bool IsConnected { get; }
}
