/*
 * A single UHFreader object carries every step, and after each call the program prints that
 * reader's StatusCode through StatusCodeTranslate, so each status shown belongs to the call just
 * before it. The power and inventory-time arguments are parsed only after the connection has
 * succeeded, and the tag write and read-back run only when the inventory found at least one tag.
 */
using TalsaZa;

// Connects to a UHF reader, prints its information, sets and reads back the power, runs a timed
// inventory and prints each tag, then writes and reads back the user memory of the first tag.
// Usage: TalsaZa.Example HOST:PORT | SERIAL-PATH [power-dBm] [inventory-ms]
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: TalsaZa.Example HOST:PORT | SERIAL-PATH [power-dBm] [inventory-ms]");
            return 2;
        }
        var reader = new UHFreader();
        var colon = args[0].LastIndexOf(':');
        bool connected;
        try
        {
            // An argument with a colon after its first character that does not start with '/' is
            // taken as HOST:PORT and split at its last colon, so "host:4001" gives host "host" and
            // port 4001. Anything else, such as "/dev/ttyUSB0" or "COM3", goes to ComConnect.
            connected = colon > 0 && !args[0].StartsWith('/')
                ? reader.NetConnect(args[0][..colon], int.Parse(args[0][(colon + 1)..]))
                : reader.ComConnect(args[0]);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            // ComConnect lets a serial port that cannot be opened throw.
            connected = false;
        }
        if (!connected)
        {
            Console.Error.WriteLine($"cannot connect to {args[0]}");
            return 1;
        }
        // With no extra arguments, the power is 26.5 dBm and the inventory lasts 300 ms.
        // float.Parse follows the current culture, so the decimal separator in the power argument
        // depends on the system's settings.
        var power = args.Length > 1 ? float.Parse(args[1]) : 26.5f;
        var time = args.Length > 2 ? int.Parse(args[2]) : 300;

        var info = reader.getReaderMessage();
        Console.WriteLine($"reader: {info.ModuleName} SN {info.ModuleSN} hardware {info.HardwareVersion} firmware {info.FirmwareVersion} ({reader.StatusCodeTranslate(reader.StatusCode)})");

        Console.WriteLine($"set power {power} dBm: {reader.SetPower(power, power)} ({reader.StatusCodeTranslate(reader.StatusCode)})");
        var rp = reader.GetPower();
        Console.WriteLine($"power: ant1 {rp.Ant1_ReadPower}/{rp.Ant1_WritePower} ant2 {rp.Ant2_ReadPower}/{rp.Ant2_WritePower} ant3 {rp.Ant3_ReadPower}/{rp.Ant3_WritePower} ant4 {rp.Ant4_ReadPower}/{rp.Ant4_WritePower} dBm");

        var tags = reader.TagTimeSpanInventory(time);
        Console.WriteLine($"inventory {time} ms: {tags.Count} tag(s)");
        foreach (var t in tags) Console.WriteLine($"  EPC {t.EPCstring} PC {t.PCstring} antenna {t.Antana} RSSI {t.RSSI} count {t.Count}");

        // The write and the read-back both use the same password, built from 0, and the same
        // select plan, built from the first tag's EPC string. Both start at user-memory address 0,
        // so the read shows what the write just stored.
        if (tags.Count > 0)
        {
            var password = DataConvert.PasswordBuild(0);
            var select = DataConvert.SelectPlanBuild(tags[0].EPCstring);
            var data = DataConvert.HexStringToByte("CAFE 0001 1234 5678");
            var wrote = reader.TagWrite(password, select, DataConvert.WritePlanBuild(TagBank.User, DataConvert.AddressBuild(0), data), 100);
            Console.WriteLine($"write user memory of {tags[0].EPCstring}: {wrote} ({reader.StatusCodeTranslate(reader.StatusCode)})");
            var read = reader.TagRead(password, select, DataConvert.ReadPlanBuild(TagBank.User, DataConvert.AddressBuild(0), 4), 100);
            Console.WriteLine($"read user memory: {DataConvert.ByteToHexStringAddSpan(read)} ({reader.StatusCodeTranslate(reader.StatusCode)})");
        }
        reader.Disconnect();
        return 0;
    }
}
