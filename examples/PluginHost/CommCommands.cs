// PluginHost's comm commands: the communication plug-in's CommService, as its module registers it,
// driven by typed words (channels of the machine definition, connect, send, listen, Modbus).
using System.Globalization;
using System.Text;
using Plugin.Platform.Communication.Services;
using Prism.Ioc;

namespace PluginHost;

/// <summary>
/// Static dispatcher for "comm" words: it resolves CommService from the host container on each
/// call, maps each verb to one service call and prints the outcome.
/// </summary>
internal static class CommCommands
{
    /// <summary>
    /// Printed after "comm: unknown or incomplete command" whenever no verb with the right word
    /// count matches.
    /// </summary>
    public const string Usage =
        "  comm channels                       list the channel definitions (key, connection string, state)\n" +
        "  comm test URI                       test a connection string (tcp://, serial://, modbus-tcp://, modbus-rtu://)\n" +
        "  comm connect|disconnect KEY         connect or disconnect a channel\n" +
        "  comm send KEY TEXT...               send text (UTF-8); comm sendhex KEY 48 65 6C ... sends bytes\n" +
        "  comm receive KEY                    wait for the next data (the channel's receive timeout)\n" +
        "  comm listen KEY SECONDS             print what arrives for that long\n" +
        "  comm read KEY ADDRESS LENGTH [TYPE] Modbus: registers as hex, or LENGTH values of TYPE\n" +
        "                                      (Bool, Int16, UInt16, Int32, UInt32, Float, Double, String)\n" +
        "  comm write KEY ADDRESS HEX...       Modbus: raw register bytes; comm write KEY ADDRESS TYPE VALUE[,VALUE]\n" +
        "                                      ADDRESS: 100, x=4;100 (input registers), s=2;100 (station 2)";

    /// <summary>
    /// Static, so the state-change handler is attached on the first comm command only and not once
    /// per command.
    /// </summary>
    private static bool _watching;

    /// <summary>
    /// Returns true when the command completed and false for an unknown verb or a failed call; args
    /// holds the words after "comm".
    /// </summary>
    public static async Task<bool> RunAsync(HostContext host, string[] args, CancellationToken ct)
    {
        var comm = host.Container.Resolve<CommService>();
        if (!_watching)
        {
            _watching = true;
            comm.ConnectionStateChanged += e => Console.WriteLine($"[state] {e.ChannelKey}: {(e.IsConnected ? "connected" : "disconnected")}");
        }

        // Lowercased so verbs match in any case; no words at all gives an empty verb, which falls
        // to the usage branch.
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
        try
        {
            // The when clauses check word counts, so a known verb with too few or too many words
            // also lands on the usage branch.
            switch (verb)
            {
                case "channels":
                    foreach (var def in comm.GetChannelDefinitions())
                    {
                        Console.WriteLine($"{def.Key}{(def.IsDefault ? " (default)" : string.Empty)}  {def.ConnectionString}  {(comm.IsChannelConnected(def.Key) ? "connected" : "not connected")}");
                    }
                    return true;
                case "test" when args.Length == 2:
                    await comm.TestConnectionAsync(args[1], ct);
                    Console.WriteLine($"test ok: {args[1]}");
                    return true;
                case "connect" when args.Length == 2:
                    await comm.ConnectAsync(args[1], ct);
                    Console.WriteLine($"connected: {args[1]}");
                    return true;
                case "disconnect" when args.Length == 2:
                    await comm.DisconnectAsync(args[1], ct);
                    Console.WriteLine($"disconnected: {args[1]}");
                    return true;
                case "send" when args.Length >= 3:
                    // The text words are rejoined with single spaces and encoded as UTF-8, e.g.
                    // "send KEY hi there" sends 8 bytes.
                    return await SendAsync(comm, args[1], Encoding.UTF8.GetBytes(string.Join(' ', args[2..])), ct);
                case "sendhex" when args.Length >= 3:
                    // All hex words are concatenated and dashes dropped, so "48 65-6C" becomes 3
                    // bytes; an odd digit count or a non-hex character throws FormatException,
                    // which the catch below reports.
                    return await SendAsync(comm, args[1], Convert.FromHexString(string.Concat(args[2..]).Replace("-", string.Empty)), ct);
                case "receive" when args.Length == 2:
                    Print(args[1], await comm.ReceiveAsync(args[1], ct));
                    return true;
                case "listen" when args.Length == 3:
                    return await ListenAsync(comm, args[1], int.Parse(args[2], CultureInfo.InvariantCulture), ct);
                case "read" when args.Length is 4 or 5:
                    var length = int.Parse(args[3], CultureInfo.InvariantCulture);
                    // Four words print the raw register bytes as hex; a fifth word names a type,
                    // and the decoded values print through Show.
                    Console.WriteLine(args.Length == 4
                        ? $"read {args[1]} {args[2]} x{length}: {Convert.ToHexString(comm.ReadModbus(args[1], args[2], length))}"
                        : $"read {args[1]} {args[2]} x{length} {args[4]}: {Show(comm.ReadModbusTyped(args[1], args[2], args[4], length))}");
                    return true;
                case "write" when args.Length >= 4:
                    // The typed form is used only with exactly five words whose fourth is not hex,
                    // e.g. "write k 100 Int16 5"; "write k 100 000A" or any longer list goes the
                    // raw way.
                    if (args.Length == 5 && !IsHex(args[3]))
                    {
                        comm.WriteModbusTyped(args[1], args[2], args[3], args[4]);
                        Console.WriteLine($"wrote {args[1]} {args[2]} {args[3]} = {args[4]}");
                    }
                    else
                    {
                        var bytes = Convert.FromHexString(string.Concat(args[3..]).Replace("-", string.Empty));
                        comm.WriteModbus(args[1], args[2], bytes);
                        Console.WriteLine($"wrote {args[1]} {args[2]} = {Convert.ToHexString(bytes)}");
                    }
                    return true;
                default:
                    Console.WriteLine("comm: unknown or incomplete command\n" + Usage);
                    return false;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Console.WriteLine($"comm {string.Join(' ', args)} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static async Task<bool> SendAsync(CommService comm, string key, byte[] data, CancellationToken ct)
    {
        await comm.SendAsync(key, data, ct);
        Console.WriteLine($"sent {key}: {data.Length} bytes ({Convert.ToHexString(data)})");
        return true;
    }

    private static async Task<bool> ListenAsync(CommService comm, string key, int seconds, CancellationToken ct)
    {
        // Linked so that either the caller's token or the elapsed window cancels the wait.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(TimeSpan.FromSeconds(seconds));
        var chunks = 0;
        try
        {
            // Only cancellation ends this loop; a window timeout is swallowed below, while a
            // cancellation of ct passes through.
            while (true)
            {
                // Each completed ListenAsync prints one chunk and counts it.
                Print(key, await comm.ListenAsync(key, window.Token));
                chunks++;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        Console.WriteLine($"listened {key} {seconds}s: {chunks} chunk(s)");
        return true;
    }

    /// <summary>
    /// Control characters show as dots in the text part, while the hex part keeps the exact bytes.
    /// </summary>
    private static void Print(string key, byte[] data) =>
        Console.WriteLine($"received {key}: {data.Length} bytes \"{new string(Encoding.UTF8.GetString(data).Select(c => char.IsControl(c) ? '.' : c).ToArray())}\" ({Convert.ToHexString(data)})");

    /// <summary>
    /// Requires an even length and only hex digits, so "0A0B" counts as hex and "Int16" or "ABC"
    /// does not.
    /// </summary>
    private static bool IsHex(string word) => word.Length % 2 == 0 && word.All(Uri.IsHexDigit);

    /// <summary>
    /// Strings are quoted, arrays are bracketed and comma-separated, and numbers use invariant
    /// culture, e.g. a double array prints as [1.5, 2].
    /// </summary>
    private static string Show(object? value) => value switch
    {
        null => "null",
        string text => $"\"{text}\"",
        Array array => "[" + string.Join(", ", array.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };
}
