/*
 * Turns one plc command line into a call on the IPlcNodeService from the host's container,
 * choosing the call by the verb and its word count. It returns true when the call completes; any
 * failure, including a wrong word count, prints an error line and returns false, while
 * cancellation of the caller's token propagates. Read and write items carry the data type and
 * address as typed text, leaving their interpretation to the service.
 */
using System.Globalization;
using Prism.Ioc;
using SDM.Flow.Abstractions;

namespace PluginHost;

/// <summary>The plc command: reaches the communication plug-in's PLC node service (IPlcNodeService) the
/// way a flow node does: list the configured PLC channels, connect, read and write one item by data
/// type, disconnect. A read or write on a channel nobody connected connects it first.</summary>
internal static class PlcCommands
{
    private const string Usage =
        "plc channels | plc connect CHANNEL | plc disconnect CHANNEL | " +
        "plc read CHANNEL TYPE ADDRESS [LENGTH] | plc write CHANNEL TYPE ADDRESS VALUE   (TYPE: Bool, Int, DInt, Real, String)";

    public static async Task<bool> RunAsync(HostContext host, string[] args, CancellationToken ct)
    {
        Console.WriteLine($"> plc {string.Join(' ', args)}");
        try
        {
            // Resolved inside the try, so a missing registration is printed as an error instead of
            // being thrown.
            var plc = host.Container.Resolve<IPlcNodeService>();
            // No words give null, which falls to the usage branch like any unknown verb.
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case "channels" when args.Length == 1:
                    foreach (var channel in plc.GetChannels())
                    {
                        var state = plc.IsConnected(channel.ChannelKey) ? "connected" : "not connected";
                        Console.WriteLine($"  {channel.ChannelKey,-10} {channel.Name,-22} {channel.BrandKey}/{channel.ModelKey} driver {channel.DriverKey}, {state}");
                    }
                    return true;
                case "connect" when args.Length == 2:
                    await plc.ConnectAsync(args[1], ct);
                    Console.WriteLine($"  {args[1]} connected");
                    return true;
                case "disconnect" when args.Length == 2:
                    await plc.DisconnectAsync(args[1], ct);
                    Console.WriteLine($"  {args[1]} disconnected");
                    return true;
                case "read" when args.Length is 4 or 5:
                    var item = new PlcReadItemDef
                    {
                        DataType = args[2],
                        Address = args[3],
                        Length = args.Length == 5 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 0
                    };
                    var value = plc.Read(args[1], item);
                    Console.WriteLine($"  {item.Address} ({item.DataType}) = {Convert.ToString(value, CultureInfo.InvariantCulture)}");
                    return true;
                case "write" when args.Length == 5:
                    // The value goes to the service as the unconverted typed text, e.g. "12.5".
                    plc.Write(args[1], new PlcWriteItemDef { DataType = args[2], Address = args[3] }, args[4]);
                    Console.WriteLine($"  {args[3]} ({args[2]}) <= {args[4]}");
                    return true;
                default:
                    // Usage is reported through the exception path, so the output reads "Error:
                    // ArgumentException: usage: ..." and the result is false.
                    throw new ArgumentException($"usage: {Usage}");
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Console.WriteLine($"  Error: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
