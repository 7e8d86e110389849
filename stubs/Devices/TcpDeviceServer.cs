// The TCP side the device stand-ins share (not a device): listens on 127.0.0.1, serves each client
// that connects until it leaves or the server is disposed, and splits ASCII frames on their end mark.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Devices;

public sealed class TcpDeviceServer : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;

    /// <summary>Cancelled when the server is disposed (a stand-in's serial side stops with it too).</summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port. Each client
    /// is served by serve and closed after it; what serve throws only ends that client.</summary>
    public int Start(int port, Func<TcpClient, CancellationToken, Task> serve)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync(_listener, serve, _cts.Token);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private static async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, CancellationToken, Task> serve, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception) { return; }
            _ = ServeAsync(client, serve, ct);
        }
    }

    private static async Task ServeAsync(TcpClient client, Func<TcpClient, CancellationToken, Task> serve, CancellationToken ct)
    {
        using var _ = client;
        try { await serve(client, ct); }
        catch (Exception) { }
    }

    /// <summary>Reads ASCII frames ending in end until the peer closes, and hands each one that is not
    /// empty once the trim characters are cut from its ends to handle, in order.</summary>
    public static async Task ReadFramesAsync(Stream stream, char end, char[] trim, Func<string, Task> handle, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var pending = new StringBuilder();
        while (!ct.IsCancellationRequested)
        {
            var n = await stream.ReadAsync(buffer, ct);
            if (n == 0) return;
            pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
            var text = pending.ToString();
            var last = text.LastIndexOf(end);
            if (last < 0) continue;
            pending.Clear().Append(text[(last + 1)..]);
            foreach (var raw in text[..last].Split(end))
            {
                var frame = raw.Trim(trim);
                if (frame.Length > 0) await handle(frame);
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener?.Stop();
    }
}
