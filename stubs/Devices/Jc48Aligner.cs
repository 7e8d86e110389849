// Stand-in for a JC48 wafer aligner (not a real one): it takes "$<unit><command>\r" on TCP 127.0.0.1.
// A command starts a motion: the status query "$<unit>\r" answers ">$<unit>1" while it runs, then
// ">$<unit>0" when done, or ">$<unit>2" when it failed; "$<unit>ER\r" then answers ">$<unit>E<code>" with
// the error code in hex. It keeps its own state (homed, wafer size, stop angle, vacuum, wafer on the
// stage): gripping an empty stage is a vacuum error (72), aligning needs a home (31) and a held wafer (72),
// an unknown command or bad value is a command error (08). Commands for another unit get no answer.
using System.Globalization;
using System.Text;

namespace Devices;

public sealed class Jc48Aligner : IDeviceMode, IDisposable
{
    private readonly object _gate = new();
    private readonly TcpDeviceServer _tcp = new();
    private DateTime _busyUntil;
    private int _errorCode;

    public string Name => "jc48-aligner";
    public string Usage => "[--port 10000] [--unit 2] [--no-wafer] [--motion-ms 150]";

    public int UnitId { get; set; } = 2;

    /// <summary>Whether a wafer lies on the stage (gripping an empty stage is a vacuum error).</summary>
    public bool WaferOnStage { get; set; } = true;

    /// <summary>How long a motion keeps the aligner busy.</summary>
    public int MotionMs { get; set; } = 150;

    public bool Homed { get; private set; }

    public bool Vacuum { get; private set; }

    public int SizeInch { get; private set; } = 8;

    /// <summary>The stop angle in the aligner's own divisions, as the last WOP set it.</summary>
    public int Angle { get; private set; }

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        var port = 10000;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--unit": UnitId = int.Parse(args[++i]); break;
                case "--no-wafer": WaferOnStage = false; break;
                case "--motion-ms": MotionMs = int.Parse(args[++i]); break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }

        Console.WriteLine($"JC48 aligner (unit {UnitId}, wafer on stage: {WaferOnStage}) on 127.0.0.1:{StartTcp(port)}");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int StartTcp(int port = 0) => _tcp.Start(port, (client, ct) =>
    {
        var stream = client.GetStream();
        return TcpDeviceServer.ReadFramesAsync(stream, '\r', ['\n'], async line =>
        {
            if (Handle(line) is { } reply)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), ct);
            }
        }, ct);
    });

    /// <summary>Answers one command line (without its CR); null when it gives no answer.</summary>
    public string? Handle(string line)
    {
        var at = 1;
        while (at < line.Length && char.IsDigit(line[at])) at++;
        if (!line.StartsWith('$') || at == 1 || int.Parse(line[1..at], CultureInfo.InvariantCulture) != UnitId)
        {
            return null;
        }
        var command = line[at..];
        lock (_gate)
        {
            var busy = DateTime.UtcNow < _busyUntil;
            switch (command)
            {
                case "":
                    return $">${UnitId}{(busy ? '1' : _errorCode != 0 ? '2' : '0')}\r";
                case "ER":
                    return $">${UnitId}E{_errorCode:X2}\r";
                case "S":
                    _busyUntil = DateTime.UtcNow;
                    return null;
            }
            _errorCode = Run(command);
            _busyUntil = DateTime.UtcNow.AddMilliseconds(MotionMs);
            Console.WriteLine($"jc48: {command} -> {(_errorCode == 0 ? "ok" : $"error {_errorCode:X2}")} (homed {Homed}, size {SizeInch}\", angle {Angle}, vacuum {Vacuum})");
            return null;
        }
    }

    /// <summary>Carries out a motion command on the state; the error code, 0 when it succeeds.</summary>
    private int Run(string command)
    {
        const int commandError = 0x08, xAxisError = 0x11, cAxisError = 0x31, vacuumError = 0x72;
        switch (command)
        {
            case "W0": Homed = true; return 0;
            case "RD": return 0;
            case "WI11":
                if (!WaferOnStage) return vacuumError;
                Vacuum = true;
                return 0;
            case "WI10": Vacuum = false; return 0;
            case "WMC": return Homed ? 0 : cAxisError;
            case "WA":
                if (!Homed) return cAxisError;
                return Vacuum ? 0 : vacuumError;
            case "G12":
            case "G13":
                return Homed ? 0 : xAxisError;
        }
        if (command.StartsWith("WAS", StringComparison.Ordinal)
            && int.TryParse(command[3..], NumberStyles.None, CultureInfo.InvariantCulture, out var size) && size is 6 or 8 or 12)
        {
            SizeInch = size;
            return 0;
        }
        if (command.StartsWith("WOP", StringComparison.Ordinal)
            && int.TryParse(command[3..], NumberStyles.None, CultureInfo.InvariantCulture, out var angle))
        {
            Angle = angle;
            return 0;
        }
        return commandError;
    }

    public void Dispose() => _tcp.Dispose();
}
