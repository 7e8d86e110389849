// Stand-in for a four-port UHF RFID reader module on TCP (127.0.0.1) or on one end of a socat pty
// pair, not the reader itself. It answers the frames the TalsaZa client (002, UHFreader) sends,
// "AA 55 len cmd payload xor 0D", with "BB DD len cmd status data xor 0D" (the XOR runs from the
// length byte to the last data byte). It keeps what it is set (antennas, power, frequencies, region,
// Gen2, GPIO), reports its identity and temperature, and holds a small field of Gen2 tags, each with
// reserved, EPC, TID and user memory, seen on one antenna: it inventories them (with a select mask),
// reads, writes, block-writes and erases their memory, locks them (Gen2 lock mask and action) and
// kills them. Continuous inventories stream tag frames until stopped. What it refuses gets the
// status the client's StatusCodeTranslate names.
using System.Net;
using System.Net.Sockets;

namespace Devices;

public sealed class UhfReader : IDeviceMode, IDisposable
{
    private readonly object _gate = new();
    private TcpListener? _listener;
    private FileStream? _serialStream;
    private volatile bool _stopped;

    public string Name => "uhf-reader";
    public string Usage => "[--port 6100] [--serial /tmp/uhfB]";

    /// <summary>Inventory round period of the streamed and timed inventories.</summary>
    public int RoundMs { get; set; } = 50;

    private static readonly (int Min, int Max)[] Bands =
    [
        (840000, 960000), (840125, 844875), (920125, 924875), (865100, 867900), (865700, 867500),
        (915000, 921000), (902750, 927250), (902000, 928000), (917100, 923300), (917000, 920800),
        (916800, 920800), (920000, 926000), (865000, 867000),
    ];

    private List<byte> _antennas = [1];
    private readonly int[] _power = [3000, 3000, 3000, 3000, 3000, 3000, 3000, 3000];
    private byte _region = 6;
    private List<int> _frequencies = [915250];
    private readonly byte[] _gen2 = [0x15, 0x00, 0x20, 0x20, 0, 0, 0, 0];
    private byte _gpioDir = 0x03, _gpioLevel = 0x01;
    private bool _carrier, _streaming;
    private readonly List<Tag> _tags =
    [
        new("E20000172210012345600001", 1, -52, 0),
        new("E20000172210012345600002", 2, -61, 1),
        new("300833B2DDD9014000000003", 1, -67, 2),
    ];

    private sealed class Tag
    {
        /// <summary>Reserved (kill and access password), EPC (CRC, PC, EPC), TID, user.</summary>
        public readonly byte[][] Banks = [new byte[8], new byte[32], new byte[12], new byte[32]];
        public readonly int Antenna, Rssi;
        /// <summary>Gen2 lock bits, action layout: kill, access, EPC, TID, user; each write-lock then permalock.</summary>
        public int Locks = 0x0C;
        public bool Killed;

        public Tag(string epc, int antenna, int rssi, int serial)
        {
            var bytes = Convert.FromHexString(epc);
            Banks[1][2] = (byte)(bytes.Length / 2 << 3);
            bytes.CopyTo(Banks[1], 4);
            Convert.FromHexString("E2801105200000000000").CopyTo(Banks[2], 0);
            Banks[2][11] = (byte)(serial + 1);
            Antenna = antenna;
            Rssi = rssi;
        }

        public byte[] Epc => Banks[1][4..Math.Min(32, 4 + (Banks[1][2] >> 3) * 2)];
        public uint Password(int at) => (uint)(Banks[0][at] << 24 | Banks[0][at + 1] << 16 | Banks[0][at + 2] << 8 | Banks[0][at + 3]);
    }

    /// <summary>A refused command: the reply carries this status and no data.</summary>
    private sealed class Fault(byte code) : Exception
    {
        public byte Code { get; } = code;
    }

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        var port = 6100;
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
        if (serial is null) Console.WriteLine($"UHF reader on 127.0.0.1:{Start(port)}, {_tags.Count} tags in the field");
        else
        {
            StartSerial(serial);
            Console.WriteLine($"UHF reader on {serial}, {_tags.Count} tags in the field");
        }
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        var listener = _listener;
        Spawn(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                Spawn(() => { using (client) Serve(client.GetStream()); });
            }
        });
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>Serves the serial device at path (one end of a pty pair that socat keeps raw).</summary>
    public void StartSerial(string path)
    {
        _serialStream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
        var stream = _serialStream;
        Spawn(() => Serve(stream));
    }

    // Blocking I/O on threads of its own: the client polls for each reply in a window of about
    // 100 ms, which a busy thread pool would miss.
    private static void Spawn(Action body) => new Thread(() => body()) { IsBackground = true }.Start();

    private void Serve(Stream stream)
    {
        var link = new Link(stream);
        var pending = new List<byte>();
        var buffer = new byte[1024];
        try
        {
            while (!_stopped)
            {
                var n = stream.Read(buffer);
                if (n == 0) return;
                pending.AddRange(buffer.AsSpan(0, n));
                while (pending.Count >= 6)
                {
                    var len = pending[2] + 6;
                    if (pending[0] != 0xAA || pending[1] != 0x55) { pending.RemoveAt(0); continue; }
                    if (pending.Count < len) break;
                    byte xor = 0;
                    for (var i = 2; i < len - 2; i++) xor ^= pending[i];
                    if (pending[len - 1] != 0x0D || pending[len - 2] != xor) { pending.RemoveAt(0); continue; }
                    var frame = pending.GetRange(0, len).ToArray();
                    pending.RemoveRange(0, len);
                    Answer(link, frame[3], frame[4..^2]);
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        finally { link.Stop(); }
    }

    /// <summary>One connection: writes are serialized, and at most one inventory runs on it.</summary>
    private sealed class Link(Stream stream)
    {
        private readonly object _write = new();
        private CancellationTokenSource? _run;
        private Thread? _thread;

        public void Send(byte cmd, byte status, byte[]? data = null)
        {
            data ??= [];
            var f = new byte[data.Length + 7];
            f[0] = 0xBB; f[1] = 0xDD; f[2] = (byte)data.Length; f[3] = cmd; f[4] = status;
            data.CopyTo(f, 5);
            for (var i = 2; i < f.Length - 2; i++) f[^2] ^= f[i];
            f[^1] = 0x0D;
            lock (_write) stream.Write(f);
        }

        public void Run(Action<CancellationToken> body)
        {
            _run = new CancellationTokenSource();
            var token = _run.Token;
            _thread = new Thread(() =>
            {
                try { body(token); }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            }) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _run?.Cancel();
            _thread?.Join();
        }
    }

    private void Answer(Link link, byte cmd, byte[] p)
    {
        try
        {
            switch (cmd)
            {
                case 0x12:
                    link.Stop();
                    link.Send(cmd, 0);
                    return;
                case 0x02 or 0xA2 or 0xA4:
                    link.Stop();
                    StartInventory(link, cmd, p, Time(p), timed: true);
                    return;
                case 0x11 or 0xA1 or 0xA3:
                    link.Stop();
                    StartInventory(link, cmd, p, Time(p), timed: false);
                    link.Send(cmd, 0);
                    return;
            }
            byte[] data;
            lock (_gate) data = Answer(cmd, p);
            link.Send(cmd, 0, data);
        }
        catch (Fault f)
        {
            link.Send(cmd, f.Code);
        }
    }

    private static int Time(byte[] p) => p.Length < 2 ? throw new Fault(0x10) : p[0] << 8 | p[1];

    /// <summary>Settings and single tag operations; the reply data for status 0.</summary>
    private byte[] Answer(byte cmd, byte[] p)
    {
        switch (cmd)
        {
            case 0x70:
                return [0x04, 1, 2, 0, 2, 3, 10];
            case 0x91:
                // Serial number bytes, then a zero terminator.
                return [20, 26, 12, 14, 0];
            case 0x41:
                if (p.Length < 2 || p[0] is not (1 or 2) || (p[0] == 1 && p.Length != 2)) throw new Fault(0x10);
                if (p[1..].Any(a => a is < 1 or > 4)) throw new Fault(0x77);
                _antennas = p[1..].ToList();
                return [];
            case 0x71:
                if (p.Length != 1 || p[0] is not (1 or 2)) throw new Fault(0x10);
                return p[0] == 1 ? [1, _antennas[0]] : [2, .. _antennas];
            case 0x42:
                if (p.Length != 20) throw new Fault(0x10);
                var power = new int[8];
                for (var a = 0; a < 4; a++)
                {
                    if (p[a * 5] != a + 1) throw new Fault(0x77);
                    power[a * 2] = p[a * 5 + 1] << 8 | p[a * 5 + 2];
                    power[a * 2 + 1] = p[a * 5 + 3] << 8 | p[a * 5 + 4];
                }
                if (power.Any(v => v > 3300)) throw new Fault(0x13);
                if (power.Any(v => v < 500)) throw new Fault(0x16);
                power.CopyTo(_power, 0);
                return [];
            case 0x72:
                var reply = new byte[20];
                for (var a = 0; a < 4; a++)
                {
                    reply[a * 5] = (byte)(a + 1);
                    reply[a * 5 + 1] = (byte)(_power[a * 2] >> 8); reply[a * 5 + 2] = (byte)_power[a * 2];
                    reply[a * 5 + 3] = (byte)(_power[a * 2 + 1] >> 8); reply[a * 5 + 4] = (byte)_power[a * 2 + 1];
                }
                return reply;
            case 0x43:
                if (p.Length == 0 || p.Length % 3 != 0) throw new Fault(0x10);
                var freqs = p.Chunk(3).Select(c => c[0] << 16 | c[1] << 8 | c[2]).ToList();
                if (freqs.Any(f => f < Bands[_region].Min || f > Bands[_region].Max)) throw new Fault(0x14);
                _frequencies = freqs;
                return [];
            case 0x73:
                return _frequencies.SelectMany(f => new[] { (byte)(f >> 16), (byte)(f >> 8), (byte)f }).ToArray();
            case 0x44:
                if (p.Length != 1) throw new Fault(0x10);
                if (p[0] >= Bands.Length) throw new Fault(0x15);
                _region = p[0];
                _frequencies = _frequencies.Where(f => f >= Bands[_region].Min && f <= Bands[_region].Max).ToList();
                if (_frequencies.Count == 0) _frequencies.Add(Bands[_region].Min);
                return [];
            case 0x74:
                return [_region];
            case 0x45:
                if (p.Length != 8) throw new Fault(0x10);
                // Session 0..3, target A/B, Miller 0..3 (FM0, M2, M4, M8).
                if (p[1] >> 4 > 3 || (p[1] & 0x0F) > 1 || p[2] >> 4 > 3) throw new Fault(0x15);
                p.CopyTo(_gen2, 0);
                return [];
            case 0x75:
                return (byte[])_gen2.Clone();
            case 0x51:
                if (p.Length != 3) throw new Fault(0x10);
                if (p[0] > 1 || p[1] is < 1 or > 4 || p[2] > 1) throw new Fault(0x15);
                var bit = (byte)(1 << (p[1] - 1));
                _gpioDir = (byte)(p[0] == 1 ? _gpioDir | bit : _gpioDir & ~bit);
                _gpioLevel = (byte)(p[2] == 1 ? _gpioLevel | bit : _gpioLevel & ~bit);
                return [];
            case 0x81:
                return [_gpioDir, _gpioLevel];
            case 0x5F:
                if (!p.AsSpan().SequenceEqual("GENRACE\0"u8)) throw new Fault(0x15);
                return [];
            case 0x90:
                var t = 31 + _power.Max() / 1000 + (_carrier || _streaming ? 6 : 0);
                return [(byte)t];
            case 0x20:
                if (p.Length != 3) throw new Fault(0x10);
                if (p[2] > 1) throw new Fault(0x15);
                _carrier = p[2] == 1;
                return [];
            case >= 0x03 and <= 0x08:
                return TagOperation(cmd, p);
            default:
                throw new Fault(0x11);
        }
    }

    /// <summary>Write, read, lock, kill, block write, erase on the first tag the select picks.</summary>
    private byte[] TagOperation(byte cmd, byte[] p)
    {
        if (p.Length < 12) throw new Fault(0x10);
        var password = (uint)(p[2] << 24 | p[3] << 16 | p[4] << 8 | p[5]);
        var o = 6;
        var tag = Select(p, ref o, false).FirstOrDefault() ?? throw new Fault(0x40);
        var secured = tag.Password(4) == 0 || tag.Password(4) == password;
        switch (cmd)
        {
            case 0x05:
                if (p.Length != o + 3) throw new Fault(0x10);
                var v = p[o] << 16 | p[o + 1] << 8 | p[o + 2];
                int mask = v >> 10 & 0x3FF, next = tag.Locks & ~mask | v & mask;
                if (!secured) throw new Fault(0x53);
                for (var f = 0; f < 5; f++)
                {
                    var perma = 1 << (8 - 2 * f);
                    if ((tag.Locks & perma) != 0 && ((tag.Locks ^ next) & (perma | perma << 1)) != 0) throw new Fault(0x53);
                }
                tag.Locks = next;
                return [];
            case 0x06:
                if (p.Length != o) throw new Fault(0x10);
                if (tag.Password(0) == 0 || tag.Password(0) != password) throw new Fault(0x4A);
                tag.Killed = true;
                return [];
            case 0x04:
                return ReadMemory(tag, p, ref o, secured);
            default:
                WriteMemory(tag, p, ref o, secured, cmd == 0x08);
                return [];
        }
    }

    /// <summary>Parses a select block at o (bank, bit address, bit length, mask) and gives the tags it picks.</summary>
    private IEnumerable<Tag> Select(byte[] p, ref int o, bool absent)
    {
        var visible = _tags.Where(t => !t.Killed && _antennas.Contains((byte)t.Antenna)).ToList();
        if (absent) return visible;
        if (p.Length < o + 6) throw new Fault(0x10);
        var bank = p[o] & 3;
        var address = (long)(uint)(p[o + 1] << 24 | p[o + 2] << 16 | p[o + 3] << 8 | p[o + 4]);
        int bits = p[o + 5], start = o + 6;
        o = start + (bits + 7) / 8;
        if (p.Length < o) throw new Fault(0x10);
        return visible.Where(t =>
        {
            var memory = t.Banks[bank];
            for (var b = 0; b < bits; b++)
            {
                var at = address + b;
                if (at >= memory.Length * 8) return false;
                if ((memory[at >> 3] >> (int)(7 - (at & 7)) & 1) != (p[start + (b >> 3)] >> (7 - (b & 7)) & 1)) return false;
            }
            return true;
        }).ToList();
    }

    private static int Field(int bank, int word) => bank == 0 ? (word < 2 ? 0 : 1) : bank + 1;

    /// <summary>Gen2: a write-locked field opens only in the secured state and never when permalocked.</summary>
    private static bool Open(Tag tag, int field, bool secured)
    {
        var locked = 1 << (9 - 2 * field);
        return (tag.Locks & locked) == 0 || (secured && (tag.Locks & locked >> 1) == 0);
    }

    private static (int Bank, int Word, int Words) Area(byte[] p, ref int o)
    {
        if (p.Length < o + 6) throw new Fault(0x10);
        var area = (p[o] & 3, p[o + 1] << 24 | p[o + 2] << 16 | p[o + 3] << 8 | p[o + 4], (int)p[o + 5]);
        o += 6;
        return area;
    }

    private static byte[] ReadMemory(Tag tag, byte[] p, ref int o, bool secured)
    {
        var (bank, word, words) = Area(p, ref o);
        var memory = tag.Banks[bank];
        if (words == 0) words = memory.Length / 2 - word;
        if (word < 0 || words <= 0 || (word + words) * 2 > memory.Length) throw new Fault(0x52);
        if (bank == 0 && Enumerable.Range(word, words).Any(w => !Open(tag, Field(0, w), secured))) throw new Fault(0x53);
        return memory[(word * 2)..((word + words) * 2)];
    }

    private static void WriteMemory(Tag tag, byte[] p, ref int o, bool secured, bool erase)
    {
        var (bank, word, words) = Area(p, ref o);
        var data = erase ? new byte[words * 2] : p[o..];
        if (data.Length != words * 2 || words == 0) throw new Fault(0x10);
        var memory = tag.Banks[bank];
        if (word < 0 || (word + words) * 2 > memory.Length) throw new Fault(0x52);
        if (Enumerable.Range(word, words).Any(w => !Open(tag, Field(bank, w), secured))) throw new Fault(0x53);
        data.CopyTo(memory, word * 2);
    }

    /// <summary>
    /// Inventory rounds every RoundMs: timed ones (02, A2, A4) for time ms, reporting each round's
    /// tags in one frame and FAULT_NO_TAGS_FOUND if none was seen; started ones (11, A1, A3) one
    /// frame a tag, for time ms or (time 0) until stopped.
    /// </summary>
    private void StartInventory(Link link, byte cmd, byte[] p, int time, bool timed)
    {
        var o = 2;
        bool access = cmd >= 0xA1, write = cmd is 0xA3 or 0xA4;
        var password = 0u;
        if (access)
        {
            if (p.Length < 12) throw new Fault(0x10);
            password = (uint)(p[2] << 24 | p[3] << 16 | p[4] << 8 | p[5]);
            o = 6;
        }
        // The select block is left out when the frame is just long enough for what follows it.
        var absent = !access ? p.Length == 2 : write ? p.Length == 12 + 2 * p[11] : p.Length == 12;
        lock (_gate) Select(p, ref o, absent);
        var area = o;
        if (access) lock (_gate) Area(p, ref area);
        lock (_gate) _streaming = true;
        link.Run(ct =>
        {
            var start = Environment.TickCount64;
            var seen = false;
            try
            {
                do
                {
                    var records = new List<byte[]>();
                    lock (_gate)
                    {
                        var at = access ? 6 : 2;
                        foreach (var tag in Select(p, ref at, absent))
                        {
                            var record = Record(tag);
                            try
                            {
                                var secured = tag.Password(4) == 0 || tag.Password(4) == password;
                                var o2 = at;
                                if (write) WriteMemory(tag, p, ref o2, secured, false);
                                else if (access)
                                {
                                    var data = ReadMemory(tag, p, ref o2, secured);
                                    record = [.. record, (byte)(data.Length * 8 >> 8), (byte)(data.Length * 8), .. data];
                                }
                            }
                            catch (Fault) { continue; }
                            records.Add(record);
                        }
                    }
                    seen |= records.Count > 0;
                    if (timed)
                    {
                        if (records.Count > 0) link.Send(cmd, 0, [(byte)records.Count, .. records.SelectMany(r => r)]);
                    }
                    else foreach (var record in records) link.Send(cmd == 0x11 ? (byte)0x01 : cmd, 0, record);
                    if (ct.WaitHandle.WaitOne(RoundMs)) return;
                } while ((time == 0 && !timed) || Environment.TickCount64 - start < time);
                if (timed && !seen) link.Send(cmd, 0x40);
            }
            finally { lock (_gate) _streaming = false; }
        });
    }

    /// <summary>Count, RSSI, antenna, PC, EPC. The RSSI follows the antenna's read power.</summary>
    private byte[] Record(Tag tag)
    {
        var rssi = Math.Clamp(tag.Rssi + (_power[(tag.Antenna - 1) * 2] - 3000) / 100, -99, -20);
        return [1, (byte)(sbyte)rssi, (byte)tag.Antenna, tag.Banks[1][2], tag.Banks[1][3], .. tag.Epc];
    }

    public void Dispose()
    {
        _stopped = true;
        _listener?.Stop();
        _serialStream?.Dispose();
    }
}
