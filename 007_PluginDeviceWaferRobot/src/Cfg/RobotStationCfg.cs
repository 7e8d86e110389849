/*
 * Mutable per-station settings for a wafer robot: the station's identity, slot layout, motion
 * points for each arm, and text templates for pick, place and map commands, each with a default
 * for fields left unset.
 */
using System.Text.Json.Serialization;

namespace Plugin.Device.WaferRobot.Cfg;

public sealed class RobotStationCfg
{
    /// <summary>Contract StationId, producer'daki Module.Name degeriyle eslesmeli.</summary>
    public string StationId { get; set; } = string.Empty;

    /// <summary>
    /// -1 (varsayilan): band acikca verilmemis.
    /// </summary>
    public int Band { get; set; } = -1;
    public int SlotCount { get; set; } = 1;
    public int CassetteNumber { get; set; }
    public int MapPoint { get; set; }
    public bool Centered { get; set; } = true;
    public bool CheckVac { get; set; } = true;

    /// <summary>
    /// Both point lists start empty rather than null, so a new instance can be enumerated without a
    /// null check.
    /// </summary>
    public List<int> UpperPoints { get; set; } = new();
    public List<int> LowerPoints { get; set; } = new();

    public string PickTemplate { get; set; } = string.Empty;

    public string PlaceTemplate { get; set; } = string.Empty;

    public string MapTemplate { get; set; } = string.Empty;
}
