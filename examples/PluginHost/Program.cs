// PluginHost: does the SDM host's part for the plug-ins and no more. It reads the machine definition,
// creates the modules, runs the runtime participants (stopped at exit) and runs the commands given.
namespace PluginHost;

/// <summary>A command: gets the words after its name, up to the next command name; true when it succeeded.</summary>
internal delegate Task<bool> HostCommand(HostContext host, string[] args, CancellationToken ct);

internal static class Program
{
    /// <summary>Command dispatch: one line a command word.</summary>
    private static readonly Dictionary<string, HostCommand> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["node"] = NodeCommands.RunAsync,
        ["nodes"] = NodeCommands.ListAsync,
        ["plc"] = PlcCommands.RunAsync,
        ["comm"] = CommCommands.RunAsync,
    };

    public static async Task<int> Main(string[] args)
    {
        var machinePath = Path.Combine(AppContext.BaseDirectory, "machine.json");
        var words = args.ToList();
        if (words.Count >= 2 && words[0] is "--machine" or "-m")
        {
            machinePath = Path.GetFullPath(words[1]);
            words.RemoveRange(0, 2);
        }
        if (words.Count == 0 || !Commands.ContainsKey(words[0]))
        {
            Console.Error.WriteLine("usage: PluginHost [--machine FILE] COMMAND [ARGS] [COMMAND [ARGS]]...");
            Console.Error.WriteLine("  node KEY [Name=Value]...   run the flow node with this [FlowNode] key");
            Console.Error.WriteLine("  nodes                      list the node keys and their parameters");
            Console.Error.WriteLine("  commands: " + string.Join(", ", Commands.Keys));
            return 2;
        }

        // Each command word starts a new command; the words up to the next one are its arguments.
        var runs = new List<(string Name, string[] Args)>();
        foreach (var word in words)
        {
            if (Commands.ContainsKey(word)) runs.Add((word, Array.Empty<string>()));
            else runs[^1] = (runs[^1].Name, [.. runs[^1].Args, word]);
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        await using var host = new HostContext(machinePath);
        try
        {
            await host.StartAsync(cts.Token);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"start failed: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }

        var ok = true;
        foreach (var (name, commandArgs) in runs)
        {
            if (cts.IsCancellationRequested) break;
            ok &= await Commands[name](host, commandArgs, cts.Token);
        }
        await host.StopAsync(CancellationToken.None);
        return ok ? 0 : 1;
    }
}
