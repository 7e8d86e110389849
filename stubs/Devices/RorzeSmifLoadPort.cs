// Stand-in for a Rorze SMIF load port on TCP (127.0.0.1), not the device itself. It answers the
// frames the load port plug-in (006, RorzeSmifProtocol) sends, "s{addr}{type}:{cmd}[/{param}];\r":
// GET (STATE, MAPRD, CSTID) gets an ACK frame from its own state; a MOV (CLDMP, CUDMP, ORGSH, RESET,
// STOP_) gets an INF frame when the move is done, and the host's ACK to that INF is absorbed;
// whatever it refuses (unknown command, load without a carrier or with the door already open) gets
// a NAK frame. Loading clamps the carrier, opens the door and maps the slots; unloading and homing
// close the door, unclamp and forget the map.
using System.Text;

namespace Devices;

public sealed class RorzeSmifLoadPort : IDeviceMode, IDisposable
{
    private readonly object _gate = new();
    private readonly TcpDeviceServer _tcp = new();

    public string Name => "rorze-smif";
    public string Usage => "[--port 10006] [--map 1111111111111111111111110] [--carrier-id CST-0001] [--no-carrier] [--move-ms 300]";

    /// <summary>Slot map the carrier holds, one character a slot ('0', '1', 'E' double, 'W' cross).</summary>
    public string MapPattern { get; set; } = "1111111111111111111111110";
    public string CarrierId { get; set; } = "CST-0001";
    public bool CarrierPresent { get; set; } = true;
    public bool Clamped { get; private set; }
    public bool DoorOpen { get; private set; }
    public int MoveMs { get; set; } = 300;
    private string? _mapped;

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        var port = 10006;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--map": MapPattern = args[++i]; break;
                case "--carrier-id": CarrierId = args[++i]; break;
                case "--no-carrier": CarrierPresent = false; break;
                case "--move-ms": MoveMs = int.Parse(args[++i]); break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }
        var bound = Start(port);
        Console.WriteLine($"RorzeSmif load port on 127.0.0.1:{bound}, carrier {(CarrierPresent ? CarrierId : "absent")}, map {MapPattern}");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int Start(int port = 0) => _tcp.Start(port, (client, ct) =>
    {
        var stream = client.GetStream();
        return TcpDeviceServer.ReadFramesAsync(stream, ';', ['\r', '\n', ' '], async frame =>
        {
            Console.WriteLine($"<- {frame}");
            var reply = await AnswerAsync(frame, ct);
            if (reply is null) return;
            Console.WriteLine($"-> {reply}");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + ";\r"), ct);
        }, ct);
    });

    /// <summary>Answers one frame (without ';'); null when nothing is sent back (the host's ACK).</summary>
    private async Task<string?> AnswerAsync(string frame, CancellationToken ct)
    {
        // s + two-character address + three-letter type + ':' + command [ '/' parameter ]
        if (frame.Length < 8 || frame[0] != 's' || frame[6] != ':') return $"s00NAK:{frame}";
        var prefix = frame[..3];
        var type = frame[3..6];
        var parts = frame[7..].Split('/');
        var command = parts[0];
        var nak = $"{prefix}NAK:{command}";
        switch (type)
        {
            case "ACK":
                return null;
            case "GET":
                lock (_gate)
                {
                    return command switch
                    {
                        "STATE" => $"{prefix}ACK:STATE/000000{Bit(CarrierPresent)}{Bit(Clamped)}{Bit(DoorOpen)}",
                        "MAPRD" => _mapped is null ? $"{prefix}ACK:MAPRD" : $"{prefix}ACK:MAPRD/{_mapped}",
                        "CSTID" => CarrierPresent
                            ? $"{prefix}ACK:CSTID/{string.Join('/', parts[1..])}/{CarrierId}"
                            : $"{prefix}ACK:CSTID/{string.Join('/', parts[1..])}",
                        _ => nak,
                    };
                }
            case "MOV":
                Action? move;
                lock (_gate)
                {
                    move = command switch
                    {
                        "CLDMP" when CarrierPresent && !DoorOpen => () => { Clamped = true; DoorOpen = true; _mapped = MapPattern; },
                        "CUDMP" or "ORGSH" => () => { DoorOpen = false; Clamped = false; _mapped = null; },
                        "RESET" or "STOP_" => () => { },
                        _ => null,
                    };
                }
                if (move is null) return nak;
                await Task.Delay(MoveMs, ct);
                lock (_gate) move();
                return $"{prefix}INF:{command}";
            default:
                return nak;
        }
    }

    private static char Bit(bool value) => value ? '1' : '0';

    public void Dispose() => _tcp.Dispose();
}
