// Stands in for the SDM semiconductor equipment models (SDM.EqpSemi.Models): wafer size, robot arm
// and a carrier's slot map.
namespace SDM.EqpSemi.Models;

/// <summary>Wafer diameter; the inch names are the same sizes as the millimetre ones.</summary>
public enum WaferSize
{
    Inch150 = 150,
    Inch200 = 200,
    Inch300 = 300,
    Inch6 = Inch150,
    Inch8 = Inch200,
    Inch12 = Inch300
}

public enum RobotArm
{
    None,
    Upper,
    Lower
}

/// <summary>
/// Occupancy of a carrier's slots, slot 1 first, as the mapping device reported it: 0 empty,
/// 1 one wafer, other codes as the device gives them (e.g. 2 double, -1 error).
/// </summary>
public sealed class SlotMap
{
    private readonly int[] _codes;

    private SlotMap(int[] codes) => _codes = codes;

    /// <summary>Builds the map from the per-slot codes of a mapping run.</summary>
    public static SlotMap FromRobotMapResult(IReadOnlyList<int> codes) => new(codes.ToArray());

    /// <summary>One character a slot: the code's digit, or 'X' for a negative (error) code.</summary>
    public string ToDigitString() =>
        new(_codes.Select(c => c is >= 0 and <= 9 ? (char)('0' + c) : 'X').ToArray());

    public override string ToString() => ToDigitString();
}
