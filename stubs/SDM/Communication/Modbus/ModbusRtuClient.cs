// Stands in for the SDM platform SDK's Modbus RTU client and its settings (SDM.Communication.Modbus):
// station + PDU + CRC-16 framing on a serial port; the Modbus requests themselves are in
// ModbusClientBase.
using System.IO.Ports;

namespace SDM.Communication.Modbus;

public sealed class ModbusRtuCfg
{
    public string PortName { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Parity Parity { get; set; } = Parity.None;
    public byte SlaveId { get; set; } = 1;
    public int TimeoutMs { get; set; } = 3000;
    public bool RtsEnable { get; set; }

    /// <summary>Longest single wait (ms) for more reply bytes while TimeoutMs runs.</summary>
    public int SleepTime { get; set; } = 50;

    /// <summary>Strings have the two bytes of each register swapped.</summary>
    public bool IsStringReverse { get; set; }

    /// <summary>False: string addresses count from 1 (address 1 is register 0).</summary>
    public bool AddressStartWithZero { get; set; } = true;

    /// <summary>Register order of 32/64-bit values: ABCD, BADC, CDAB or DCBA.</summary>
    public string DataFormat { get; set; } = "CDAB";
}

public sealed class ModbusRtuClient : ModbusClientBase
{
    private readonly ModbusRtuCfg _cfg;
    private SerialPort? _port;

    public ModbusRtuClient(ModbusRtuCfg cfg)
        : base(cfg.SlaveId, cfg.TimeoutMs, cfg.SleepTime, cfg.IsStringReverse, cfg.AddressStartWithZero, cfg.DataFormat)
    {
        _cfg = cfg;
    }

    protected override Task OpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var port = new SerialPort(_cfg.PortName, _cfg.BaudRate, _cfg.Parity, _cfg.DataBits, _cfg.StopBits)
        {
            WriteTimeout = _cfg.TimeoutMs,
        };
        _port = port;
        port.Open();
        try
        {
            port.RtsEnable = _cfg.RtsEnable;
        }
        catch (IOException)
        {
            // A pty, the stand-ins' serial line here, has no RTS line to raise.
        }
        return Task.CompletedTask;
    }

    protected override void Close() => Interlocked.Exchange(ref _port, null)?.Dispose();

    protected override void DiscardInput() => (_port ?? throw new ObjectDisposedException(nameof(ModbusRtuClient))).DiscardInBuffer();

    protected override byte[] Exchange(byte station, byte[] pdu)
    {
        var port = _port ?? throw new ObjectDisposedException(nameof(ModbusRtuClient));
        var frame = new byte[pdu.Length + 3];
        frame[0] = station;
        pdu.CopyTo(frame, 1);
        var crc = Crc16(frame.AsSpan(0, frame.Length - 2));
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        port.Write(frame, 0, frame.Length);

        // Reply length follows from its function code: an exception reply is 5 bytes, a read
        // reply carries its byte count, a write reply is 8 bytes.
        var deadline = Environment.TickCount64 + TimeoutMs;
        var reply = new byte[256];
        ReadExact(reply, 0, 3, deadline);
        var length = (reply[1] & 0x80) != 0 ? 5 : reply[1] <= 4 ? 5 + reply[2] : 8;
        ReadExact(reply, 3, length - 3, deadline);
        if (Crc16(reply.AsSpan(0, length - 2)) != (reply[length - 2] | reply[length - 1] << 8))
        {
            throw new IOException("Modbus RTU CRC 校验失败");
        }

        if (reply[0] != station)
        {
            throw new IOException($"Modbus RTU 站号不符: 发送 {station}, 收到 {reply[0]}");
        }

        return reply.AsSpan(1, length - 3).ToArray();
    }

    protected override int ReadSome(byte[] buffer, int offset, int count, int waitMs)
    {
        var port = _port ?? throw new ObjectDisposedException(nameof(ModbusRtuClient));
        port.ReadTimeout = waitMs;
        try
        {
            return port.Read(buffer, offset, count);
        }
        catch (TimeoutException)
        {
            return 0;
        }
    }

    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }

        return crc;
    }
}
