// Stand-in for an Inovance PLC on its EasyNet TCP protocol (not the PLC itself): listens on
// 127.0.0.1 and answers the read (function 1) and write (function 2) frames, words and bits alike,
// from a bit memory per area (X/Y, M/S, B, D, R, W) that writes change. A frame for an unknown area,
// past the end of an area, or with an unknown function gets the error reply: function byte 0x0F and
// the error code in bytes 10-11 (1 = bad function or area, 2 = address out of range).
using System.Net.Sockets;

namespace Devices;

public sealed class InovanceEasyNetDevice : IDeviceMode, IDisposable
{
    private const int BitAreaSize = 1 << 20;        // X/Y, M/S and B: 20-bit indexes, Y and S at +0x80000
    private const int WordAreaSize = 8192 * 16;     // D, R and W: 8192 words each
    private readonly Dictionary<int, byte[]> _memory = new()
    {
        [0x00] = new byte[BitAreaSize / 8], [0x10] = new byte[BitAreaSize / 8], [0x20] = new byte[BitAreaSize / 8],
        [0x40] = new byte[WordAreaSize / 8], [0x50] = new byte[WordAreaSize / 8], [0x60] = new byte[WordAreaSize / 8],
    };
    private readonly object _lock = new();
    private readonly TcpDeviceServer _tcp = new();

    public string Name => "inovance-easynet";
    public string Usage => "[--port 502]";

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        var port = 502;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }
        Console.WriteLine($"inovance-easynet on 127.0.0.1:{Start(port)}");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int Start(int port = 0) => _tcp.Start(port, ServeAsync);

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        while (true)
        {
            var head = new byte[2];
            await stream.ReadExactlyAsync(head, ct);
            var frame = new byte[Math.Max(2, (int)BitConverter.ToUInt16(head, 0))];
            head.CopyTo(frame, 0);
            await stream.ReadExactlyAsync(frame.AsMemory(2), ct);
            var reply = Answer(frame);
            await stream.WriteAsync(reply, ct);
        }
    }

    /// <summary>The reply to one request frame.</summary>
    public byte[] Answer(byte[] frame)
    {
        if (frame.Length < 22) return Error(frame, 1);
        var function = frame[8];
        var area = frame[16] & 0xF0;
        var start = frame[14] | frame[15] << 8 | (frame[16] & 0x0F) << 16;
        var count = frame[18] | frame[19] << 8 | frame[20] << 16;
        if (!_memory.TryGetValue(area, out var memory) || (function != 1 && function != 2)) return Error(frame, 1);
        if (start + count > memory.Length * 8) return Error(frame, 2);

        lock (_lock)
        {
            if (function == 2)
            {
                if (frame.Length < 22 + (count + 7) / 8) return Error(frame, 1);
                for (var i = 0; i < count; i++) SetBit(memory, start + i, (frame[22 + i / 8] & (1 << (i % 8))) != 0);
                var ack = frame.Take(22).ToArray();
                ack[0] = 22;
                ack[1] = 0;
                return ack;
            }

            var reply = new byte[22 + (count + 7) / 8];
            Array.Copy(frame, reply, 22);
            BitConverter.GetBytes((ushort)reply.Length).CopyTo(reply, 0);
            for (var i = 0; i < count; i++)
                if ((memory[(start + i) / 8] & (1 << ((start + i) % 8))) != 0) reply[22 + i / 8] |= (byte)(1 << (i % 8));
            return reply;
        }
    }

    private static void SetBit(byte[] memory, int index, bool value)
    {
        if (value) memory[index / 8] |= (byte)(1 << (index % 8));
        else memory[index / 8] &= (byte)~(1 << (index % 8));
    }

    private static byte[] Error(byte[] frame, ushort code)
    {
        var reply = new byte[14];
        Array.Copy(frame, reply, Math.Min(frame.Length, 10));
        reply[0] = 14;
        reply[1] = 0;
        reply[8] = 0x0F;
        BitConverter.GetBytes(code).CopyTo(reply, 10);
        return reply;
    }

    public void Dispose() => _tcp.Dispose();
}
