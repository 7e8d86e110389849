// Plain stand-ins for the devices the program talks to (not the devices themselves): each mode
// listens on 127.0.0.1, or on one end of a socat pty pair, and answers from its own state.
using System.Reflection;

namespace Devices;

/// <summary>One device stand-in, started as "Devices &lt;Name&gt; [options]".</summary>
public interface IDeviceMode
{
    string Name { get; }
    string Usage { get; }
    Task RunAsync(string[] args, CancellationToken ct);
}

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var modes = typeof(Program).Assembly.GetTypes()
            .Where(t => typeof(IDeviceMode).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
            .Select(t => (IDeviceMode)Activator.CreateInstance(t)!)
            .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);
        if (args.Length == 0 || !modes.TryGetValue(args[0], out var mode))
        {
            Console.Error.WriteLine("usage: Devices <mode> [options]");
            foreach (var m in modes.Values.OrderBy(m => m.Name)) Console.Error.WriteLine($"  {m.Name} {m.Usage}");
            return 2;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        await mode.RunAsync(args[1..], cts.Token);
        return 0;
    }
}
