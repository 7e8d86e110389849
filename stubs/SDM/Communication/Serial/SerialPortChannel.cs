// Stands in for the SDM platform SDK's serial port channel and its settings (SDM.Communication.Serial).
using System.IO.Ports;

namespace SDM.Communication.Serial;

public sealed class SerialPortCfg
{
    public string PortName { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Parity Parity { get; set; } = Parity.None;
    public Handshake Handshake { get; set; } = Handshake.None;
    public int ReadTimeoutMs { get; set; } = 1000;
    public int WriteTimeoutMs { get; set; } = 1000;
}

/// <summary>Serial port channel: opens the port and raises what it receives.</summary>
public sealed class SerialPortChannel : StreamChannel
{
    private readonly SerialPortCfg _cfg;
    private SerialPort? _port;

    public SerialPortChannel(SerialPortCfg cfg) => _cfg = cfg;

    protected override int SendTimeoutMs => _cfg.WriteTimeoutMs;

    protected override Task<Stream> OpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var port = new SerialPort(_cfg.PortName, _cfg.BaudRate, _cfg.Parity, _cfg.DataBits, _cfg.StopBits)
        {
            Handshake = _cfg.Handshake,
            WriteTimeout = _cfg.WriteTimeoutMs,
        };
        _port = port;
        port.Open();
        return Task.FromResult(port.BaseStream);
    }

    protected override void Close()
    {
        Interlocked.Exchange(ref _port, null)?.Dispose();
    }
}
