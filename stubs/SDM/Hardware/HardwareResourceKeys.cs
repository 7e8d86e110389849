// Stands in for the SDM core SDK's hardware resource keys (SDM.Core.Hardware.HardwareResourceKeys):
// communication channels are keyed "Comm1", "Comm2", ...
namespace SDM.Core.Hardware;

public static class HardwareResourceKeys
{
    private const string CommPrefix = "Comm";

    public static string Comm(int slot) => $"{CommPrefix}{slot}";

    /// <summary>The slot after the highest "CommN" key in use (1 when there is none).</summary>
    public static int NextCommSlot(IEnumerable<string> keys) =>
        keys.Select(key => key != null && key.StartsWith(CommPrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(key[CommPrefix.Length..], out var slot) ? slot : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
}
