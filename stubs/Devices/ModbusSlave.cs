// Stand-in for a Modbus slave device (not a real one): Modbus TCP on 127.0.0.1 and/or Modbus RTU on
// one end of a socat pty pair, both serving one memory of 10000 coils and 10000 holding registers.
// Functions 1-6, 15 and 16. Its discrete inputs read back its coils and its input registers read back
// its holding registers, as a loop-back device would. It answers only its own unit id (TCP: other ids
// get exception 11, RTU: silence); an unknown function gets exception 1, an address past the end
// exception 2, a bad quantity or coil value exception 3.
using System.Buffers.Binary;
using System.IO.Ports;
using System.Net.Sockets;

namespace Devices;

public sealed class ModbusSlave : IDeviceMode, IDisposable
{
    public const int Size = 10000;
    private readonly object _gate = new();
    private readonly bool[] _coils = new bool[Size];
    private readonly ushort[] _registers = new ushort[Size];
    private readonly TcpDeviceServer _tcp = new();
    private SerialPort? _serial;

    public string Name => "modbus-slave";
    public string Usage => "[--port 1502] [--serial /tmp/mbB] [--unit 1] [--baud 9600]   (give --port, --serial or both)";

    public byte UnitId { get; set; } = 1;

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        int? port = null;
        string? serial = null;
        var baud = 9600;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--serial": serial = args[++i]; break;
                case "--unit": UnitId = byte.Parse(args[++i]); break;
                case "--baud": baud = int.Parse(args[++i]); break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }

        if (port == null && serial == null)
        {
            port = 1502;
        }

        if (port != null)
        {
            Console.WriteLine($"Modbus TCP slave (unit {UnitId}) on 127.0.0.1:{StartTcp(port.Value)}");
        }

        if (serial != null)
        {
            StartSerial(serial, baud);
            Console.WriteLine($"Modbus RTU slave (unit {UnitId}) on {serial} @ {baud}");
        }

        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int StartTcp(int port = 0) => _tcp.Start(port, ServeTcpAsync);

    /// <summary>Serves Modbus RTU on a serial device (one end of a pty pair).</summary>
    public void StartSerial(string path, int baud = 9600)
    {
        // Modbus RTU ends a frame after 3.5 character times of silence, about 4 ms at 9600 baud.
        // This stub instead uses this 20 ms ReadTimeout as the frame gap. Requests sent closer
        // together than 20 ms are therefore joined into one frame, which is most likely dropped by
        // the CRC or unit-id check.
        _serial = new SerialPort(path, baud) { ReadTimeout = 20 };
        _serial.Open();
        var serial = _serial;
        var ct = _tcp.Token;
        _ = Task.Factory.StartNew(() => SerialLoop(serial, ct), TaskCreationOptions.LongRunning);
    }

    private async Task ServeTcpAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        var header = new byte[7];
        while (!ct.IsCancellationRequested)
        {
            await stream.ReadExactlyAsync(header, ct);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            if (length < 2 || length > 254) return;
            var pdu = new byte[length - 1];
            await stream.ReadExactlyAsync(pdu, ct);
            var reply = header[6] == UnitId ? Handle(pdu) : [(byte)(pdu[0] | 0x80), 11];
            var frame = new byte[7 + reply.Length];
            header.AsSpan(0, 4).CopyTo(frame);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
            frame[6] = header[6];
            reply.CopyTo(frame, 7);
            await stream.WriteAsync(frame, ct);
        }
    }

    private void SerialLoop(SerialPort serial, CancellationToken ct)
    {
        // A frame ends where the line goes quiet (no byte for the 20 ms read timeout).
        var frame = new List<byte>();
        var buffer = new byte[256];
        while (!ct.IsCancellationRequested)
        {
            int read;
            try { read = serial.Read(buffer, 0, buffer.Length); }
            catch (TimeoutException) { read = 0; }
            catch (Exception) { return; }
            if (read > 0)
            {
                frame.AddRange(buffer.AsSpan(0, read).ToArray());
                continue;
            }

            if (frame.Count == 0) continue;
            var request = frame.ToArray();
            frame.Clear();
            if (request.Length < 4 || request[0] != UnitId) continue;
            if (Crc16(request.AsSpan(0, request.Length - 2)) != (request[^2] | request[^1] << 8)) continue;
            var reply = Handle(request[1..^2]);
            var answer = new byte[reply.Length + 3];
            answer[0] = UnitId;
            reply.CopyTo(answer, 1);
            var crc = Crc16(answer.AsSpan(0, answer.Length - 2));
            answer[^2] = (byte)crc;
            answer[^1] = (byte)(crc >> 8);
            try { serial.Write(answer, 0, answer.Length); }
            catch (Exception) { return; }
        }
    }

    /// <summary>Answers one request PDU from the memory; returns the reply PDU.</summary>
    public byte[] Handle(byte[] pdu)
    {
        var fc = pdu[0];
        if (fc is not (1 or 2 or 3 or 4 or 5 or 6 or 15 or 16)) return [(byte)(fc | 0x80), 1];
        if (pdu.Length < 5) return [(byte)(fc | 0x80), 3];
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var value = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        lock (_gate)
        {
            switch (fc)
            {
                case 1 or 2:
                {
                    if (value is < 1 or > 2000) return [(byte)(fc | 0x80), 3];
                    if (address + value > Size) return [(byte)(fc | 0x80), 2];
                    var reply = new byte[2 + (value + 7) / 8];
                    reply[0] = fc;
                    reply[1] = (byte)(reply.Length - 2);
                    for (var i = 0; i < value; i++)
                        if (_coils[address + i]) reply[2 + i / 8] |= (byte)(1 << (i % 8));
                    return reply;
                }
                case 3 or 4:
                {
                    if (value is < 1 or > 125) return [(byte)(fc | 0x80), 3];
                    if (address + value > Size) return [(byte)(fc | 0x80), 2];
                    var reply = new byte[2 + value * 2];
                    reply[0] = fc;
                    reply[1] = (byte)(value * 2);
                    for (var i = 0; i < value; i++)
                        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2), _registers[address + i]);
                    return reply;
                }
                case 5:
                    if (value is not (0xFF00 or 0x0000)) return [(byte)(fc | 0x80), 3];
                    if (address >= Size) return [(byte)(fc | 0x80), 2];
                    _coils[address] = value == 0xFF00;
                    return pdu[..5];
                case 6:
                    if (address >= Size) return [(byte)(fc | 0x80), 2];
                    _registers[address] = value;
                    return pdu[..5];
                case 15:
                    if (value is < 1 or > 1968 || pdu.Length < 6 || pdu[5] != (value + 7) / 8 || pdu.Length < 6 + pdu[5]) return [(byte)(fc | 0x80), 3];
                    if (address + value > Size) return [(byte)(fc | 0x80), 2];
                    for (var i = 0; i < value; i++)
                        _coils[address + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                    return pdu[..5];
                default:
                    if (value is < 1 or > 123 || pdu.Length < 6 || pdu[5] != value * 2 || pdu.Length < 6 + pdu[5]) return [(byte)(fc | 0x80), 3];
                    if (address + value > Size) return [(byte)(fc | 0x80), 2];
                    for (var i = 0; i < value; i++)
                        _registers[address + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                    return pdu[..5];
            }
        }
    }

    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public void Dispose()
    {
        _tcp.Dispose();
        _serial?.Dispose();
    }
}
