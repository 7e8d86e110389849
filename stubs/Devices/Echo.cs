// Stand-in for a plain peer of the TCP and serial debug console (not a real device): every byte it
// receives, on a TCP connection to 127.0.0.1 or on one end of a socat pty pair, it sends back.
using System.IO.Ports;

namespace Devices;

public sealed class Echo : IDeviceMode, IDisposable
{
    private readonly TcpDeviceServer _tcp = new();
    private SerialPort? _serial;

    public string Name => "echo";
    public string Usage => "[--port 7000] [--serial /tmp/ttyB]   (give --port, --serial or both)";

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        int? port = null;
        string? serial = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--serial": serial = args[++i]; break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }

        if (port == null && serial == null)
        {
            port = 7000;
        }

        if (port != null)
        {
            Console.WriteLine($"echo on 127.0.0.1:{StartTcp(port.Value)}");
        }

        if (serial != null)
        {
            StartSerial(serial);
            Console.WriteLine($"echo on {serial}");
        }

        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int StartTcp(int port = 0) => _tcp.Start(port, (client, ct) => CopyAsync(client.GetStream(), ct));

    /// <summary>Echoes on a serial device (one end of a pty pair).</summary>
    public void StartSerial(string path, int baud = 9600)
    {
        _serial = new SerialPort(path, baud);
        _serial.Open();
        _ = CopyAsync(_serial.BaseStream, _tcp.Token);
    }

    private static async Task CopyAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        _tcp.Dispose();
        _serial?.Dispose();
    }
}
