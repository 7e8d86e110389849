// Shared part of the stand-ins for the SDM platform SDK's Modbus TCP and RTU clients: the Modbus
// application layer (function codes 1-6, 15, 16), the "x=" (function) and "s=" (station) address
// forms, the configured data format for 32/64-bit values, string byte order, 1-based addresses, and
// exception replies turned into errors. The two clients differ only in framing.
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Text;
using SDM.Communication.Abstractions;

namespace SDM.Communication.Modbus;

public abstract class ModbusClientBase : ICommunicationChannel, IModbusChannel
{
    private readonly object _gate = new();
    private int _connected;

    protected ModbusClientBase(byte slaveId, int timeoutMs, int sleepTime, bool isStringReverse, bool addressStartWithZero, string dataFormat)
    {
        SlaveId = slaveId;
        TimeoutMs = timeoutMs;
        SleepTime = sleepTime;
        IsStringReverse = isStringReverse;
        AddressStartWithZero = addressStartWithZero;
        DataFormat = (dataFormat ?? "CDAB").Trim().ToUpperInvariant();
        if (DataFormat is not ("ABCD" or "BADC" or "CDAB" or "DCBA"))
        {
            throw new FormatException($"数据格式无效: {dataFormat}（ABCD/BADC/CDAB/DCBA）");
        }
    }

    protected byte SlaveId { get; }
    protected int TimeoutMs { get; }
    protected int SleepTime { get; }
    private bool IsStringReverse { get; }
    private bool AddressStartWithZero { get; }
    private string DataFormat { get; }

    public bool IsConnected => Volatile.Read(ref _connected) == 1;

    /// <summary>Replies go back to the request that asked; nothing arrives on its own.</summary>
    public event EventHandler<DataReceivedEventArgs>? DataReceived { add { } remove { } }

    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public event EventHandler<CommunicationErrorEventArgs>? ErrorOccurred;

    protected abstract Task OpenAsync(CancellationToken ct);

    protected abstract void Close();

    /// <summary>Throws away whatever a late reply left unread.</summary>
    protected abstract void DiscardInput();

    /// <summary>Sends one request PDU to the station and returns the reply PDU (function code first).</summary>
    protected abstract byte[] Exchange(byte station, byte[] pdu);

    /// <summary>Reads what has arrived, waiting at most waitMs; 0 when nothing came.</summary>
    protected abstract int ReadSome(byte[] buffer, int offset, int count, int waitMs);

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        if (IsConnected)
        {
            return true;
        }

        try
        {
            await OpenAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Close();
            throw;
        }
        catch (Exception ex)
        {
            Close();
            ErrorOccurred?.Invoke(this, new CommunicationErrorEventArgs($"连接失败: {ex.Message}", ex));
            return false;
        }

        Volatile.Write(ref _connected, 1);
        ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connected));
        return true;
    }

    public Task DisconnectAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            Close();
        }

        MarkDisconnected();
        return Task.CompletedTask;
    }

    /// <summary>A Modbus channel only answers requests; raw sends would break its framing.</summary>
    public Task<bool> SendAsync(byte[] data, CancellationToken ct = default) =>
        throw new NotSupportedException("Modbus 通道不支持原始字节发送，请使用 ReadModbus/WriteModbus");

    public void Dispose()
    {
        DisconnectAsync().GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    // ---- numeric addresses (offsets as sent) ----

    public Task<bool[]> ReadCoilsAsync(ushort startAddress, ushort count) =>
        Task.Run(() => ReadBits(SlaveId, 1, startAddress, count));

    public Task<bool[]> ReadInputsAsync(ushort startAddress, ushort count) =>
        Task.Run(() => ReadBits(SlaveId, 2, startAddress, count));

    public Task WriteSingleCoilAsync(ushort address, bool value) =>
        Task.Run(() => WriteSingleCoil(SlaveId, address, value));

    public Task WriteSingleRegisterAsync(ushort address, ushort value) =>
        Task.Run(() => Request(SlaveId, [6, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value]));

    public Task WriteMultipleCoilsAsync(ushort startAddress, bool[] values) =>
        Task.Run(() => WriteCoils(SlaveId, startAddress, values));

    // ---- string addresses ("x=4;s=2;100") ----

    public byte[] ReadModbus(string address, int length)
    {
        var (station, function, offset) = ParseAddress(address, 3);
        if (function is not (3 or 4))
        {
            throw new NotSupportedException($"寄存器读取不支持功能码 {function}: {address}");
        }

        var reply = Request(station, [function, (byte)(offset >> 8), (byte)offset, (byte)(length >> 8), (byte)length]);
        return reply.AsSpan(2, reply[1]).ToArray();
    }

    public void WriteModbus(string address, byte[] value)
    {
        var (station, function, offset) = ParseAddress(address, 16);
        if (value.Length % 2 == 1)
        {
            Array.Resize(ref value, value.Length + 1);
        }

        if (function == 6 && value.Length == 2)
        {
            Request(station, [6, (byte)(offset >> 8), (byte)offset, value[0], value[1]]);
            return;
        }

        if (function is not (6 or 16))
        {
            throw new NotSupportedException($"寄存器写入不支持功能码 {function}: {address}");
        }

        var count = value.Length / 2;
        var pdu = new byte[6 + value.Length];
        pdu[0] = 16;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), offset);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)count);
        pdu[5] = (byte)value.Length;
        value.CopyTo(pdu, 6);
        Request(station, pdu);
    }

    public bool[] ReadBool(string address, int length)
    {
        var (station, function, offset) = ParseAddress(address, 1);
        if (function is not (1 or 2))
        {
            throw new NotSupportedException($"位读取不支持功能码 {function}: {address}");
        }

        return ReadBits(station, function, offset, (ushort)length);
    }

    public void WriteBool(string address, bool[] values)
    {
        var (station, function, offset) = ParseAddress(address, 15);
        if (function == 5 && values.Length == 1)
        {
            WriteSingleCoil(station, offset, values[0]);
            return;
        }

        if (function is not (5 or 15))
        {
            throw new NotSupportedException($"线圈写入不支持功能码 {function}: {address}");
        }

        WriteCoils(station, offset, values);
    }

    public short[] ReadInt16(string address, int length) =>
        Decode(ReadModbus(address, length), 2, length, b => BinaryPrimitives.ReadInt16BigEndian(b));

    public int[] ReadInt32(string address, int length) =>
        Decode(ReadModbus(address, length * 2), 4, length, b => BinaryPrimitives.ReadInt32BigEndian(b));

    public float[] ReadFloat(string address, int length) =>
        Decode(ReadModbus(address, length * 2), 4, length, b => BinaryPrimitives.ReadSingleBigEndian(b));

    public void WriteInt16(string address, short[] values) =>
        WriteModbus(address, Encode(values, 2, (b, v) => BinaryPrimitives.WriteInt16BigEndian(b, v)));

    public object? ReadTyped(string address, string dataType, int length)
    {
        object values = NormalizeType(dataType) switch
        {
            "bool" => ReadBool(address, length),
            "int16" => ReadInt16(address, length),
            "uint16" => Decode(ReadModbus(address, length), 2, length, b => BinaryPrimitives.ReadUInt16BigEndian(b)),
            "int32" => ReadInt32(address, length),
            "uint32" => Decode(ReadModbus(address, length * 2), 4, length, b => BinaryPrimitives.ReadUInt32BigEndian(b)),
            "float" => ReadFloat(address, length),
            "double" => Decode(ReadModbus(address, length * 4), 8, length, b => BinaryPrimitives.ReadDoubleBigEndian(b)),
            "string" => ReadString(address, length),
            _ => throw new NotSupportedException($"不支持的数据类型: {dataType}")
        };

        // One value comes back as itself, several as an array; a string is always one value.
        return values is Array { Length: 1 } single ? single.GetValue(0) : values;
    }

    public void WriteTyped(string address, string dataType, object? rawValue)
    {
        var type = NormalizeType(dataType);
        if (type == "string")
        {
            WriteString(address, Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty);
            return;
        }

        var items = rawValue switch
        {
            null => throw new ArgumentNullException(nameof(rawValue)),
            string text => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Cast<object>().ToArray(),
            IEnumerable list => list.Cast<object>().ToArray(),
            _ => [rawValue]
        };
        if (items.Length == 0)
        {
            throw new ArgumentException("写入值不能为空", nameof(rawValue));
        }

        var ic = CultureInfo.InvariantCulture;
        switch (type)
        {
            case "bool":
                WriteBool(address, items.Select(ToBool).ToArray());
                break;
            case "int16":
                WriteInt16(address, items.Select(v => Convert.ToInt16(v, ic)).ToArray());
                break;
            case "uint16":
                WriteModbus(address, Encode(items.Select(v => Convert.ToUInt16(v, ic)).ToArray(), 2, (b, v) => BinaryPrimitives.WriteUInt16BigEndian(b, v)));
                break;
            case "int32":
                WriteModbus(address, Encode(items.Select(v => Convert.ToInt32(v, ic)).ToArray(), 4, (b, v) => BinaryPrimitives.WriteInt32BigEndian(b, v)));
                break;
            case "uint32":
                WriteModbus(address, Encode(items.Select(v => Convert.ToUInt32(v, ic)).ToArray(), 4, (b, v) => BinaryPrimitives.WriteUInt32BigEndian(b, v)));
                break;
            case "float":
                WriteModbus(address, Encode(items.Select(v => Convert.ToSingle(v, ic)).ToArray(), 4, (b, v) => BinaryPrimitives.WriteSingleBigEndian(b, v)));
                break;
            case "double":
                WriteModbus(address, Encode(items.Select(v => Convert.ToDouble(v, ic)).ToArray(), 8, (b, v) => BinaryPrimitives.WriteDoubleBigEndian(b, v)));
                break;
            default:
                throw new NotSupportedException($"不支持的数据类型: {dataType}");
        }
    }

    // ---- helpers ----

    private static string NormalizeType(string dataType) => dataType?.Trim().ToLowerInvariant() switch
    {
        "bool" or "boolean" or "bit" => "bool",
        "int" or "int16" or "short" => "int16",
        "uint16" or "ushort" or "word" => "uint16",
        "dint" or "int32" => "int32",
        "udint" or "uint32" or "dword" => "uint32",
        "real" or "float" or "single" => "float",
        "lreal" or "double" => "double",
        "string" => "string",
        _ => throw new NotSupportedException($"不支持的数据类型: {dataType}")
    };

    private static bool ToBool(object value) => value switch
    {
        bool b => b,
        string s when s.Trim() == "1" => true,
        string s when s.Trim() == "0" => false,
        string s => bool.Parse(s),
        _ => Convert.ToBoolean(value, CultureInfo.InvariantCulture)
    };

    /// <summary>"s=2;x=4;100": station and function code before the register number.</summary>
    private (byte Station, byte Function, ushort Offset) ParseAddress(string address, byte defaultFunction)
    {
        var station = SlaveId;
        var function = defaultFunction;
        string? number = null;
        foreach (var part in (address ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.StartsWith("s=", StringComparison.OrdinalIgnoreCase))
            {
                station = byte.Parse(part[2..], CultureInfo.InvariantCulture);
            }
            else if (part.StartsWith("x=", StringComparison.OrdinalIgnoreCase))
            {
                function = byte.Parse(part[2..], CultureInfo.InvariantCulture);
            }
            else
            {
                number = part;
            }
        }

        if (!ushort.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var offset))
        {
            throw new FormatException($"Modbus 地址无效: {address}");
        }

        if (!AddressStartWithZero)
        {
            // Addresses counted from 1: register 1 is offset 0.
            offset = offset > 0 ? (ushort)(offset - 1) : throw new FormatException($"地址从 1 开始: {address}");
        }

        return (station, function, offset);
    }

    private bool[] ReadBits(byte station, byte function, ushort offset, ushort count)
    {
        var reply = Request(station, [function, (byte)(offset >> 8), (byte)offset, (byte)(count >> 8), (byte)count]);
        var bits = new bool[count];
        for (var i = 0; i < count && 2 + i / 8 < reply.Length; i++)
        {
            bits[i] = (reply[2 + i / 8] & (1 << (i % 8))) != 0;
        }

        return bits;
    }

    private void WriteSingleCoil(byte station, ushort offset, bool value) =>
        Request(station, [5, (byte)(offset >> 8), (byte)offset, value ? (byte)0xFF : (byte)0x00, 0x00]);

    private void WriteCoils(byte station, ushort offset, bool[] values)
    {
        var byteCount = (values.Length + 7) / 8;
        var pdu = new byte[6 + byteCount];
        pdu[0] = 15;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), offset);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)values.Length);
        pdu[5] = (byte)byteCount;
        for (var i = 0; i < values.Length; i++)
        {
            if (values[i])
            {
                pdu[6 + i / 8] |= (byte)(1 << (i % 8));
            }
        }

        Request(station, pdu);
    }

    private string ReadString(string address, int length)
    {
        var bytes = ReadModbus(address, (length + 1) / 2);
        if (IsStringReverse)
        {
            SwapPairs(bytes);
        }

        return Encoding.ASCII.GetString(bytes, 0, Math.Min(length, bytes.Length)).TrimEnd('\0');
    }

    private void WriteString(string address, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        Array.Resize(ref bytes, (bytes.Length + 1) / 2 * 2);
        if (IsStringReverse)
        {
            SwapPairs(bytes);
        }

        WriteModbus(address, bytes);
    }

    private static void SwapPairs(byte[] bytes)
    {
        for (var i = 0; i + 1 < bytes.Length; i += 2)
        {
            (bytes[i], bytes[i + 1]) = (bytes[i + 1], bytes[i]);
        }
    }

    /// <summary>
    /// Puts the register bytes of one 32/64-bit value into big-endian order (and back: each order
    /// is its own inverse). ABCD is big-endian, BADC swaps the bytes of each register, CDAB reverses
    /// the registers, DCBA reverses every byte. 16-bit values are always big-endian.
    /// </summary>
    private void Reorder(Span<byte> value)
    {
        if (value.Length <= 2 || DataFormat == "ABCD")
        {
            return;
        }

        if (DataFormat == "DCBA")
        {
            value.Reverse();
            return;
        }

        if (DataFormat == "BADC")
        {
            for (var i = 0; i + 1 < value.Length; i += 2)
            {
                (value[i], value[i + 1]) = (value[i + 1], value[i]);
            }

            return;
        }

        // CDAB: registers in reverse order, bytes within each register kept.
        value.Reverse();
        for (var i = 0; i + 1 < value.Length; i += 2)
        {
            (value[i], value[i + 1]) = (value[i + 1], value[i]);
        }
    }

    private delegate T SpanReader<T>(ReadOnlySpan<byte> bytes);

    private delegate void SpanWriter<T>(Span<byte> bytes, T value);

    private T[] Decode<T>(byte[] bytes, int size, int count, SpanReader<T> read)
    {
        var values = new T[count];
        for (var i = 0; i < count; i++)
        {
            var value = bytes.AsSpan(i * size, size).ToArray();
            Reorder(value);
            values[i] = read(value);
        }

        return values;
    }

    private byte[] Encode<T>(T[] values, int size, SpanWriter<T> write)
    {
        var bytes = new byte[values.Length * size];
        for (var i = 0; i < values.Length; i++)
        {
            var value = bytes.AsSpan(i * size, size);
            write(value, values[i]);
            Reorder(value);
        }

        return bytes;
    }

    /// <summary>
    /// Reads exactly count bytes, waiting at most SleepTime ms at a time, until TimeoutMs has passed
    /// for the whole reply.
    /// </summary>
    protected void ReadExact(byte[] buffer, int offset, int count, long deadline)
    {
        while (count > 0)
        {
            var left = deadline - Environment.TickCount64;
            if (left <= 0)
            {
                throw new TimeoutException($"Modbus 应答超时({TimeoutMs}ms)");
            }

            var read = ReadSome(buffer, offset, count, (int)Math.Min(left, Math.Max(1, SleepTime)));
            offset += read;
            count -= read;
        }
    }

    /// <summary>One request and its reply; an exception reply is thrown with its code.</summary>
    private byte[] Request(byte station, byte[] pdu)
    {
        byte[] reply;
        lock (_gate)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Modbus 未连接");
            }

            try
            {
                DiscardInput();
                reply = Exchange(station, pdu);
            }
            catch (TimeoutException ex)
            {
                ErrorOccurred?.Invoke(this, new CommunicationErrorEventArgs(ex.Message, ex));
                throw;
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // The link itself failed: the client is down until connected again.
                ErrorOccurred?.Invoke(this, new CommunicationErrorEventArgs($"通信失败: {ex.Message}", ex));
                Close();
                MarkDisconnected();
                throw new IOException($"Modbus 通信失败: {ex.Message}", ex);
            }
        }

        if (reply[0] == (pdu[0] | 0x80))
        {
            var code = reply.Length > 1 ? reply[1] : 0;
            throw new InvalidOperationException($"Modbus 异常响应: 功能码 {pdu[0]:D2}, 异常码 {code:D2} ({ExceptionText(code)})");
        }

        if (reply[0] != pdu[0])
        {
            throw new IOException($"Modbus 应答功能码不符: {reply[0]:D2}");
        }

        return reply;
    }

    private static string ExceptionText(int code) => code switch
    {
        1 => "非法功能码",
        2 => "非法数据地址",
        3 => "非法数据值",
        4 => "从站设备故障",
        5 => "确认",
        6 => "从站设备忙",
        10 => "网关路径不可用",
        11 => "网关目标设备无响应",
        _ => "未知异常"
    };

    private void MarkDisconnected()
    {
        if (Interlocked.Exchange(ref _connected, 0) == 1)
        {
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
        }
    }
}
