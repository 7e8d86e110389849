// Stand-in for a JEL wafer transfer robot controller on TCP (127.0.0.1), not the device itself. It
// runs what the wafer robot plug-in (007, JelAsciiWaferRobotProtocol) sends, each line ending in CR:
// "$<unit>BC<band>" selects a band, "$<unit>I<line>" makes the next line the program of that line,
// "$<unit>G<line>" runs it ("$<unit>SS" stop and "$<unit>RD" reset are taken and do nothing here).
// A program is '/'-separated steps (JelProgramComposer): axis moves "[axis]PM<point>", vacuum
// "DS<arm><0|1>", sensor read "?<reg>CS<arm>" with "JZ*<label>"/"JNZ*<label>" jumps to "*<label>",
// cassette and slot select "WCP<n>"/"WCD<nn>", mapping "WFK" (answers ">$<unit>" and the slot
// contents, comma-separated), message "!M <text>" (sent back) and end "!E"; timers, speeds and the
// other tokens are taken without effect. A lift move (M4 or Z) with the arm's vacuum on takes the
// wafer from the selected slot; with the vacuum off it leaves the held wafer there, if the slot is
// free. The arm sensors read whether an arm holds a wafer, so the program's own checks answer VAC
// when a pick finds no wafer or a place finds the slot taken. Programs without "WCP" reach cassette
// 0, a one-slot stage.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Devices;

public sealed class JelWaferRobot : IDeviceMode, IDisposable
{
    private static readonly Regex Move = new(@"^(M\d|[XYZ])?PM(\d+)$");
    private static readonly Regex Vacuum = new(@"^DS([12])([01])$");
    private static readonly Regex Sensor = new(@"^\?[A-Z]\dCS([12])$");
    private readonly object _gate = new();
    private readonly Dictionary<int, char[]> _cassettes = new() { [0] = new[] { '0' } };
    private readonly bool[] _holds = new bool[2];
    private readonly bool[] _vacuum = new bool[2];
    private readonly Dictionary<string, string> _programs = new();
    private readonly TcpDeviceServer _tcp = new();

    public string Name => "jel-robot";
    public string Usage => "[--port 10007] [--unit 1] [--cassette N=CONTENTS]... [--move-ms 200]  (CONTENTS: one 0/1/E a slot)";

    public int UnitId { get; set; } = 1;
    public int MoveMs { get; set; } = 200;
    public int Band { get; private set; } = -1;

    /// <summary>Sets a cassette's slots, slot 1 first ('0' empty, '1' wafer, 'E' error).</summary>
    public void SetCassette(int number, string contents)
    {
        lock (_gate) _cassettes[number] = contents.ToCharArray();
    }

    public string Cassette(int number)
    {
        lock (_gate) return _cassettes.TryGetValue(number, out var slots) ? new string(slots) : string.Empty;
    }

    public async Task RunAsync(string[] args, CancellationToken ct)
    {
        var port = 10007;
        var cassettes = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--unit": UnitId = int.Parse(args[++i]); break;
                case "--cassette": cassettes.Add(args[++i]); break;
                case "--move-ms": MoveMs = int.Parse(args[++i]); break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }
        if (cassettes.Count == 0) cassettes.AddRange(new[] { "1=1111111111111111111111100", "2=0000000000000000000000000" });
        foreach (var c in cassettes)
        {
            var parts = c.Split('=', 2);
            SetCassette(int.Parse(parts[0]), parts[1]);
        }
        var bound = Start(port);
        Console.WriteLine($"JEL robot unit {UnitId} on 127.0.0.1:{bound}, cassettes {string.Join(' ', _cassettes.Select(k => $"{k.Key}={new string(k.Value)}"))}");
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        Dispose();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int Start(int port = 0) => _tcp.Start(port, (client, ct) =>
    {
        var stream = client.GetStream();
        string? loadLine = null;
        return TcpDeviceServer.ReadFramesAsync(stream, '\r', ['\n', ' '], async line =>
        {
            Console.WriteLine($"<- {line}");
            if (!line.StartsWith('$'))
            {
                // A program line is taken only right after the preset command.
                if (loadLine is not null) lock (_gate) _programs[loadLine] = line;
                loadLine = null;
                return;
            }
            var digits = line.Skip(1).TakeWhile(char.IsDigit).Count();
            if (digits == 0 || int.Parse(line.AsSpan(1, digits), CultureInfo.InvariantCulture) != UnitId) return;
            var command = line[(1 + digits)..];
            if (command.StartsWith("BC") && int.TryParse(command[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var band))
                Band = band;
            else if (command.StartsWith('I'))
                loadLine = command[1..];
            else if (command.StartsWith('G'))
            {
                string? program;
                lock (_gate) _programs.TryGetValue(command[1..], out program);
                if (program is null) return;
                await Task.Delay(MoveMs, ct);
                foreach (var reply in Run(program))
                {
                    Console.WriteLine($"-> {reply}");
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r"), ct);
                }
            }
        }, ct);
    });

    /// <summary>Runs one program on the robot's state and returns the lines it sends back.</summary>
    private List<string> Run(string program)
    {
        var steps = program.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var replies = new List<string>();
        int cassette = 0, slot = 1, arm = 0;
        var flag = false;
        lock (_gate)
        {
            for (var pc = 0; pc < steps.Length; pc++)
            {
                var step = steps[pc];
                Match m;
                if (step == "!E") break;
                if (step.StartsWith("!M ")) replies.Add(step[3..]);
                else if (step.StartsWith("JZ*") || step.StartsWith("JNZ*"))
                {
                    if (flag == step.StartsWith("JNZ*"))
                    {
                        var label = Array.IndexOf(steps, step[step.IndexOf('*')..]);
                        if (label < 0) break;
                        pc = label;
                    }
                }
                else if ((m = Sensor.Match(step)).Success) flag = _holds[m.Groups[1].Value[0] - '1'];
                else if ((m = Vacuum.Match(step)).Success)
                {
                    arm = m.Groups[1].Value[0] - '1';
                    _vacuum[arm] = m.Groups[2].Value == "1";
                }
                else if (step.StartsWith("WCP")) cassette = int.Parse(step[3..], CultureInfo.InvariantCulture);
                else if (step.StartsWith("WCD")) slot = int.Parse(step[3..], CultureInfo.InvariantCulture);
                else if (step == "WFK" && _cassettes.TryGetValue(cassette, out var map))
                    replies.Add($">${UnitId}" + string.Join(',', map));
                else if ((m = Move.Match(step)).Success && m.Groups[1].Value is "M4" or "Z"
                         && _cassettes.TryGetValue(cassette, out var slots) && slot >= 1 && slot <= slots.Length)
                {
                    // Lift through the slot: the vacuum decides whether the wafer goes up or stays down.
                    if (_vacuum[arm] && !_holds[arm] && slots[slot - 1] == '1')
                    {
                        _holds[arm] = true;
                        slots[slot - 1] = '0';
                    }
                    else if (!_vacuum[arm] && _holds[arm] && slots[slot - 1] == '0')
                    {
                        _holds[arm] = false;
                        slots[slot - 1] = '1';
                    }
                }
            }
        }
        return replies;
    }

    public void Dispose() => _tcp.Dispose();
}
