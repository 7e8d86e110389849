// Stand-in for a PLC on the network (not a real PLC protocol): the peer of the SDM PLC stand-in
// channel (SDM.Communication.Plc.TcpPlcChannel). It listens on 127.0.0.1 and keeps the bytes written
// to each address; one UTF-8 request line gives one reply line:
//   "R <address> <length>" -> "OK <hex>"  (the stored bytes, cut or zero-padded to length)
//   "W <address> <hex>"    -> "OK"
//   anything else          -> "ERR <message>"
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace Devices;

public sealed class PlcListener : IDeviceMode, IDisposable
{
    private readonly ConcurrentDictionary<string, byte[]> _memory = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<TcpClient, byte> _sessions = new();
    private readonly TcpDeviceServer _tcp = new();

    public string Name => "plc-listener";
    public string Usage => "[--port 10010]";

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        var port = 10010;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }

        Console.WriteLine($"plc-listener on 127.0.0.1:{Start(port)}");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int Start(int port = 0) => _tcp.Start(port, ServeAsync);

    /// <summary>Closes every open session (as a PLC does when it restarts); the memory is kept.</summary>
    public void CloseSessions()
    {
        foreach (var client in _sessions.Keys)
        {
            client.Dispose();
        }
    }

    /// <summary>Answers one request line.</summary>
    public string Handle(string line)
    {
        var parts = line.Split(' ');
        if (parts.Length != 3 || parts[1].Length == 0)
        {
            return $"ERR 无效请求: {line}";
        }

        switch (parts[0])
        {
            case "R" when ushort.TryParse(parts[2], out var length):
                var data = new byte[length];
                if (_memory.TryGetValue(parts[1], out var stored))
                {
                    Array.Copy(stored, data, Math.Min(stored.Length, length));
                }
                return $"OK {Convert.ToHexString(data)}";
            case "W":
                try
                {
                    _memory[parts[1]] = Convert.FromHexString(parts[2]);
                }
                catch (FormatException)
                {
                    return $"ERR 无效数据: {parts[2]}";
                }
                return "OK";
            default:
                return $"ERR 无效请求: {line}";
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        _sessions[client] = 0;
        try
        {
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            string? line;
            while ((line = await reader.ReadLineAsync(ct)) != null)
            {
                await writer.WriteLineAsync(Handle(line));
            }
        }
        finally
        {
            _sessions.TryRemove(client, out _);
        }
    }

    public void Dispose()
    {
        _tcp.Dispose();
        CloseSessions();
    }
}
