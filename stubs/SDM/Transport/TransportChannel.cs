// Stands in for the SDM SDK's device transport channels (SDM.Communication): the channel settings of a
// device, the factory that opens a channel from them, and the TCP channel.
using System.Net.Sockets;

namespace SDM.Communication;

/// <summary>Where a device's byte channel goes (TCP host and port).</summary>
public sealed class TransportChannelCfg
{
    public string Host { get; set; } = "127.0.0.1";

    public int Port { get; set; }
}

/// <summary>A byte stream to a device.</summary>
public interface ITransportChannel : IDisposable
{
    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken ct);

    void Disconnect();

    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct);

    /// <summary>Reads what has arrived; 0 when the peer closed.</summary>
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct);
}

public static class TransportChannelFactory
{
    /// <summary>Creates an unconnected channel for the settings.</summary>
    public static ITransportChannel Create(TransportChannelCfg cfg)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        return new TcpTransportChannel(cfg.Host, cfg.Port);
    }
}

/// <summary>A TCP client channel; each connect opens a new socket.</summary>
public sealed class TcpTransportChannel : ITransportChannel
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;

    public TcpTransportChannel(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public bool IsConnected => _client?.Connected == true;

    public async Task ConnectAsync(CancellationToken ct)
    {
        Disconnect();
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _client = client;
        _stream = client.GetStream();
    }

    public void Disconnect()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct) =>
        (_stream ?? throw new InvalidOperationException("Channel is not connected.")).WriteAsync(data, ct).AsTask();

    public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) =>
        (_stream ?? throw new InvalidOperationException("Channel is not connected.")).ReadAsync(buffer, ct).AsTask();

    public void Dispose() => Disconnect();
}
