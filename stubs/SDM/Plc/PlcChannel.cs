// Stands in for the SDM communication SDK's PLC channel contract and its protocol drivers
// (SDM.Communication.Plc): no PLC driver package is served, so every driver key is served by one
// plain channel (TcpPlcChannel) that keeps a TCP session to the channel's host and port and asks the
// other end to store and return the bytes of an address.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SDM.Communication.Plc;

/// <summary>Connection settings of one PLC channel.</summary>
public sealed class PlcConnectionOptions
{
    public string DriverKey { get; set; } = string.Empty;

    public string Host { get; set; } = "127.0.0.1";

    public int Port { get; set; }

    public int ConnectTimeoutMs { get; set; } = 5000;

    public int ReceiveTimeoutMs { get; set; } = 5000;

    public int Station { get; set; } = 1;

    public int Rack { get; set; }

    public int Slot { get; set; }

    public string CpuType { get; set; } = string.Empty;
}

/// <summary>One live PLC session: connect, typed reads and writes by address, health.</summary>
public interface IPlcChannel : IDisposable
{
    /// <summary>Connected, and the session has not failed or been closed by the PLC.</summary>
    bool IsHealthy { get; }

    OperateResult Connect();

    void Disconnect();

    OperateResult<byte[]> Read(string address, ushort length);

    OperateResult<bool> ReadBool(string address);

    OperateResult<short> ReadInt16(string address);

    OperateResult<ushort> ReadUInt16(string address);

    OperateResult<int> ReadInt32(string address);

    OperateResult<uint> ReadUInt32(string address);

    OperateResult<float> ReadFloat(string address);

    OperateResult<double> ReadDouble(string address);

    OperateResult<string> ReadString(string address, ushort length);

    OperateResult Write(string address, byte[] value);

    OperateResult Write(string address, bool value);

    OperateResult Write(string address, short value);

    OperateResult Write(string address, ushort value);

    OperateResult Write(string address, int value);

    OperateResult Write(string address, uint value);

    OperateResult Write(string address, float value);

    OperateResult Write(string address, double value);

    OperateResult Write(string address, string value);
}

/// <summary>
/// The stand-in driver. One request line per operation, one reply line back:
/// "R &lt;address&gt; &lt;length&gt;" gives "OK &lt;hex&gt;", "W &lt;address&gt; &lt;hex&gt;" gives "OK";
/// anything else "ERR &lt;message&gt;". Lines are UTF-8; numbers are big-endian, strings ASCII.
/// </summary>
public sealed class TcpPlcChannel : IPlcChannel
{
    private readonly PlcConnectionOptions _options;
    private readonly object _sync = new();
    private TcpClient? _client;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private bool _faulted;

    public TcpPlcChannel(PlcConnectionOptions options) => _options = options;

    public bool IsHealthy
    {
        get
        {
            lock (_sync)
            {
                if (_client?.Client is not { Connected: true } socket || _faulted) return false;
                // Readable with nothing to read means the PLC closed the session.
                return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
        }
    }

    public OperateResult Connect()
    {
        lock (_sync)
        {
            Close();
            // A blocking connect on its own thread, so the timeout holds even when the thread pool is busy.
            var client = new TcpClient();
            Exception? error = null;
            var connect = new Thread(() =>
            {
                try { client.Connect(_options.Host, _options.Port); }
                catch (Exception ex) { error = ex; }
            }) { IsBackground = true };
            connect.Start();
            if (!connect.Join(_options.ConnectTimeoutMs) || error != null)
            {
                client.Dispose();
                return new OperateResult(error == null
                    ? $"连接 {_options.Host}:{_options.Port} 超时"
                    : $"连接 {_options.Host}:{_options.Port} 失败: {error.Message}");
            }

            client.ReceiveTimeout = _options.ReceiveTimeoutMs;
            var stream = client.GetStream();
            _client = client;
            _reader = new StreamReader(stream, Encoding.UTF8);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            _faulted = false;
            return OperateResult.CreateSuccessResult();
        }
    }

    public void Disconnect()
    {
        lock (_sync) Close();
    }

    public void Dispose() => Disconnect();

    public OperateResult<byte[]> Read(string address, ushort length)
    {
        var reply = Request($"R {address} {length}");
        if (!reply.IsSuccess) return OperateResult.CreateFailedResult<byte[]>(reply);
        return OperateResult.CreateSuccessResult(Convert.FromHexString(reply.Content!));
    }

    public OperateResult<bool> ReadBool(string address) => ReadAs(address, 1, b => b[0] != 0);

    public OperateResult<short> ReadInt16(string address) => ReadAs(address, 2, b => BinaryPrimitives.ReadInt16BigEndian(b));

    public OperateResult<ushort> ReadUInt16(string address) => ReadAs(address, 2, b => BinaryPrimitives.ReadUInt16BigEndian(b));

    public OperateResult<int> ReadInt32(string address) => ReadAs(address, 4, b => BinaryPrimitives.ReadInt32BigEndian(b));

    public OperateResult<uint> ReadUInt32(string address) => ReadAs(address, 4, b => BinaryPrimitives.ReadUInt32BigEndian(b));

    public OperateResult<float> ReadFloat(string address) => ReadAs(address, 4, b => BinaryPrimitives.ReadSingleBigEndian(b));

    public OperateResult<double> ReadDouble(string address) => ReadAs(address, 8, b => BinaryPrimitives.ReadDoubleBigEndian(b));

    public OperateResult<string> ReadString(string address, ushort length) =>
        ReadAs(address, length, b => Encoding.ASCII.GetString(b).TrimEnd('\0'));

    public OperateResult Write(string address, byte[] value) => Request($"W {address} {Convert.ToHexString(value)}");

    public OperateResult Write(string address, bool value) => Write(address, new[] { value ? (byte)1 : (byte)0 });

    public OperateResult Write(string address, short value) => WriteAs(address, 2, b => BinaryPrimitives.WriteInt16BigEndian(b, value));

    public OperateResult Write(string address, ushort value) => WriteAs(address, 2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value));

    public OperateResult Write(string address, int value) => WriteAs(address, 4, b => BinaryPrimitives.WriteInt32BigEndian(b, value));

    public OperateResult Write(string address, uint value) => WriteAs(address, 4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value));

    public OperateResult Write(string address, float value) => WriteAs(address, 4, b => BinaryPrimitives.WriteSingleBigEndian(b, value));

    public OperateResult Write(string address, double value) => WriteAs(address, 8, b => BinaryPrimitives.WriteDoubleBigEndian(b, value));

    public OperateResult Write(string address, string value) => Write(address, Encoding.ASCII.GetBytes(value));

    private OperateResult<T> ReadAs<T>(string address, ushort length, Func<byte[], T> decode)
    {
        var bytes = Read(address, length);
        return bytes.IsSuccess ? OperateResult.CreateSuccessResult(decode(bytes.Content!)) : OperateResult.CreateFailedResult<T>(bytes);
    }

    private OperateResult WriteAs(string address, int length, Action<Span<byte>> encode)
    {
        var bytes = new byte[length];
        encode(bytes);
        return Write(address, bytes);
    }

    private OperateResult<string> Request(string line)
    {
        lock (_sync)
        {
            if (_writer is null || _reader is null) return new OperateResult<string>("PLC 未连接");
            string? reply;
            try
            {
                _writer.WriteLine(line);
                reply = _reader.ReadLine();
            }
            catch (Exception ex)
            {
                _faulted = true;
                return new OperateResult<string>($"PLC 通讯失败: {ex.GetBaseException().Message}");
            }

            if (reply is null)
            {
                _faulted = true;
                return new OperateResult<string>("PLC 已断开连接");
            }

            if (reply == "OK") return OperateResult.CreateSuccessResult(string.Empty);
            if (reply.StartsWith("OK ", StringComparison.Ordinal)) return OperateResult.CreateSuccessResult(reply[3..]);
            return new OperateResult<string>(reply.StartsWith("ERR ", StringComparison.Ordinal) ? reply[4..] : $"PLC 应答无效: {reply}");
        }
    }

    private void Close()
    {
        _reader?.Dispose();
        _writer = null;
        _reader = null;
        _client?.Dispose();
        _client = null;
    }
}
