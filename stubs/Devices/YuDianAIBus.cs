// Stand-in for a YuDian AI-series temperature controller on the AIBUS serial protocol (not the device
// itself): serves one end of a socat pty pair, answers the 8-byte read (code 82) and write (code 67)
// frames addressed to its stations with the 10-byte reply, from a parameter table per station that
// writes change. Frames with a wrong checksum or for another station get no answer, as on the bus.
using System.IO.Ports;

namespace Devices;

public sealed class YuDianAIBusDevice : IDeviceMode, IDisposable
{
    private readonly Dictionary<int, short[]> _tables = new();
    private SerialPort? _serial;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public string Name => "yudian-aibus";
    public string Usage => "--serial /tmp/ttyB [--stations 0,1]   (parameter 0 is the set value, PV is read-only 25.0)";

    /// <summary>Measured value the reply carries in its first word (tenths of a degree).</summary>
    public short ProcessValue { get; set; } = 250;

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? serial = null;
        string stations = "0,1";
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--serial": serial = args[++i]; break;
                case "--stations": stations = args[++i]; break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }
        if (serial == null) throw new ArgumentException("--serial is required");

        Start(serial, stations.Split(',').Select(int.Parse).ToArray());
        Console.WriteLine($"yudian-aibus on {serial}, stations {stations}");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Serves the given stations on a serial device (one end of a pty pair).</summary>
    public void Start(string path, params int[] stations)
    {
        foreach (var station in stations)
        {
            var table = new short[256];
            table[0] = 300;                 // set value 30.0
            _tables[station] = table;
        }
        _cts = new CancellationTokenSource();
        _serial = new SerialPort(path, 9600) { ReadTimeout = 100 };
        _serial.Open();
        _loop = Task.Run(() => Serve(_serial, _cts.Token));
    }

    /// <summary>The parameter table of a station, as writes left it.</summary>
    public short[] Table(int station) => _tables[station];

    private void Serve(SerialPort serial, CancellationToken ct)
    {
        var frame = new List<byte>();
        var buffer = new byte[64];
        while (!ct.IsCancellationRequested)
        {
            int read;
            try { read = serial.Read(buffer, 0, buffer.Length); }
            catch (TimeoutException) { frame.Clear(); continue; }   // a pause between frames resyncs
            catch (Exception) { return; }
            frame.AddRange(buffer.Take(read));

            while (frame.Count >= 8)
            {
                var request = frame.Take(8).ToArray();
                frame.RemoveRange(0, 8);
                var reply = Answer(request);
                if (reply != null) serial.Write(reply, 0, reply.Length);
            }
        }
    }

    /// <summary>The 10-byte reply to one 8-byte request, or null when the controller stays silent.</summary>
    public byte[]? Answer(byte[] request)
    {
        if (request[0] != request[1]) return null;
        foreach (var (station, table) in _tables)
        {
            var sent = station < 128 ? station + 0x80 : station;
            if (request[0] != sent) continue;

            var sum = station + BitConverter.ToUInt16(request, 2) + BitConverter.ToUInt16(request, 4);
            if (request[6] != (byte)sum || request[7] != (byte)(sum >> 8)) return null;

            var code = request[2];
            var address = request[3];
            if (code == 67) table[address] = BitConverter.ToInt16(request, 4);
            else if (code != 82) return null;

            // PV, SV, MV, status byte, the parameter's value, then the checksum of the four words plus the station.
            var reply = new byte[10];
            BitConverter.GetBytes(ProcessValue).CopyTo(reply, 0);
            BitConverter.GetBytes(table[0]).CopyTo(reply, 2);
            reply[4] = 0;                   // MV
            reply[5] = 0;                   // alarm status
            BitConverter.GetBytes(table[address]).CopyTo(reply, 6);
            var check = station;
            for (var i = 0; i < 8; i += 2) check += BitConverter.ToUInt16(reply, i);
            reply[8] = (byte)check;
            reply[9] = (byte)(check >> 8);
            return reply;
        }
        return null;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try { _loop?.Wait(1000); } catch (Exception) { }
        _serial?.Dispose();
    }
}
