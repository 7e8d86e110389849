/*
 * Builds the program text that JelAsciiWaferRobotProtocol loads before execution. If a station has
 * its own pick, place or map template, that template replaces the generated program after slot
 * substitution. Otherwise the text is assembled from the arm profile and the station's four teach
 * points: an optional vacuum check before the move, a cassette and slot prefix, and a back-check
 * inserted after the lift step. Arm profiles and point sets are chosen per arm, and configuration
 * problems throw InvalidOperationException or ArgumentOutOfRangeException.
 */
using System.Globalization;
using Plugin.Device.WaferRobot.Cfg;
using SDM.EqpSemi.Models;

namespace Plugin.Device.WaferRobot.Protocols.Jel;

public static class JelProgramComposer
{
    private const string SlotPlaceholder = "{slot:00}";

    public static string ComposePick(JelProtocolCfg jel, RobotStationCfg station, int slotNumber, RobotArm arm)
    {
        // A non-blank template bypasses arm, point and CheckVac handling entirely; only the slot
        // placeholders are substituted.
        if (!string.IsNullOrWhiteSpace(station.PickTemplate))
            return ApplyTemplate(station.PickTemplate, slotNumber);

        var profile = GetProfile(jel, arm);
        var points = GetPoints(station, arm);
        // With CheckVac off, both checks are empty strings, so the program is just the cassette
        // prefix followed by the move body.
        var entryCheck = station.CheckVac ? ExpandArmTemplate(profile.EmptyCheckTemplate, profile) : string.Empty;
        var retryCheck = station.CheckVac ? ComposePickBackCheck(profile, points, station.Centered) : string.Empty;

        // Centered stations use the profile's CenterAxis and LiftAxis tokens; other stations use
        // MultiAxis and MultiLiftAxis. Pick walks the teach points from index 0 to 3.
        var body = station.Centered
            ? $"//PM{points[0]}//{profile.CenterAxis}PM{points[1]}//{profile.VacOn}//T30//SP1//{profile.LiftAxis}PM{points[2]}{retryCheck}//SP0//{profile.CenterAxis}PM{points[3]}//{profile.TrailingToken}//!M OK//!E//"
            : $"//PM{points[0]}//{profile.MultiAxis}PM{points[1]}//{profile.VacOn}//T30//SP1//{profile.MultiLiftAxis}PM{points[2]}{retryCheck}//SP0//{profile.MultiAxis}PM{points[3]}//{profile.TrailingToken}//!M OK//!E//";

        return entryCheck + ComposeCassettePrefix(station, slotNumber) + body;
    }

    public static string ComposePlace(JelProtocolCfg jel, RobotStationCfg station, int slotNumber, RobotArm arm)
    {
        if (!string.IsNullOrWhiteSpace(station.PlaceTemplate))
            return ApplyTemplate(station.PlaceTemplate, slotNumber);

        var profile = GetProfile(jel, arm);
        var points = GetPoints(station, arm);
        var entryCheck = station.CheckVac ? ExpandArmTemplate(profile.HasWaferCheckTemplate, profile) : string.Empty;
        var retryCheck = station.CheckVac ? ComposePlaceBackCheck(profile, points, station.Centered) : string.Empty;

        // Place walks the same four points in reverse, from 3 down to 0, and uses VacOff at the
        // step where pick uses VacOn.
        var body = station.Centered
            ? $"//PM{points[3]}//{profile.CenterAxis}PM{points[2]}//{profile.VacOff}//T30//SP1//{profile.LiftAxis}PM{points[1]}{retryCheck}//SP0//{profile.CenterAxis}PM{points[0]}//{profile.TrailingToken}//!M OK//!E//"
            : $"//PM{points[3]}//{profile.MultiAxis}PM{points[2]}//{profile.VacOff}//T30//SP1//{profile.MultiLiftAxis}PM{points[1]}{retryCheck}//SP0//{profile.MultiAxis}PM{points[0]}//{profile.TrailingToken}//!M OK//!E//";

        return entryCheck + ComposeCassettePrefix(station, slotNumber) + body;
    }

    public static string ComposeMap(RobotStationCfg station)
    {
        if (!string.IsNullOrWhiteSpace(station.MapTemplate))
            return ApplyTemplate(station.MapTemplate, 0);
        // Without a template, the generated scan program needs a cassette number. Pick and place
        // instead just omit the prefix.
        if (station.CassetteNumber <= 0)
            throw new InvalidOperationException($"工位 {station.StationId} 未配置 CassetteNumber，无法合成扫片程序。");
        return $"//WCP{station.CassetteNumber}//PM{station.MapPoint}//SP3//WS1//WSP0200//WFS//WFK////SP0//!E//*Mapping";
    }

    public static string ComposeMoveToStation(JelProtocolCfg jel, RobotStationCfg station, RobotArm arm)
    {
        // Uses only the first teach point and never looks up an arm profile, so here any arm value
        // other than Lower selects UpperPoints without throwing.
        var points = GetPoints(station, arm);
        return $"//PM{points[0]}//!M OK//!E//";
    }

    public static string ComposeHome(JelProtocolCfg jel, int speedPercent)
    {
        // Integer division followed by clamping turns a percentage into one digit: 75 gives 7, 100
        // gives 10 clamped to 9, and -25 gives -2 clamped to 0.
        var speed = Math.Clamp(speedPercent / 10, 0, 9);
        return jel.HomeTemplate.Replace("{speed}", speed.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The check is spliced in right after the lift move. Its non-jump path sends VacOff, retraces
    /// points 1 then 0, and ends with "!M VAC" and "!E". The *B1 label at its end is the target
    /// named by JNZ*B1.
    /// </summary>
    private static string ComposePickBackCheck(JelArmProfile profile, IReadOnlyList<int> p, bool centered)
    {
        return centered
            ? $"//T50//?B1{profile.VacSensor}/!A B,01//JNZ*B1//{profile.VacOff}//{profile.LiftAxis}PM{p[1]}//PM{p[0]}//!M VAC//!E//*B1"
            : $"//T50//?B1{profile.VacSensor}/!A B,01//JNZ*B1//{profile.VacOff}//{profile.MultiLiftAxis}PM{p[1]}//{profile.MultiAxis}PM{p[0]}//!M VAC//!E//*B1";
    }

    /// <summary>
    /// Mirrors the pick check but uses JZ instead of JNZ, starts with VacOn, retraces points 2 then
    /// 3, and sends VacOff again after the *B1 label.
    /// </summary>
    private static string ComposePlaceBackCheck(JelArmProfile profile, IReadOnlyList<int> p, bool centered)
    {
        return centered
            ? $"//{profile.VacOn}//T50//?B1{profile.VacSensor}/!A B,01//JZ*B1//{profile.VacOff}//{profile.LiftAxis}PM{p[2]}//PM{p[3]}//!M VAC//!E//*B1//{profile.VacOff}"
            : $"//{profile.VacOn}//T50//?B1{profile.VacSensor}/!A B,01//JZ*B1//{profile.VacOff}//{profile.MultiLiftAxis}PM{p[2]}//{profile.MultiAxis}PM{p[3]}//!M VAC//!E//*B1//{profile.VacOff}";
    }

    private static string ComposeCassettePrefix(RobotStationCfg station, int slotNumber)
    {
        if (station.CassetteNumber <= 0)
            return string.Empty;
        // Slot numbers are zero-padded to two digits, so cassette 2, slot 5 gives "//WCP2/WCD05".
        return $"//WCP{station.CassetteNumber}/WCD{slotNumber.ToString("00", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// "{slot:00}" receives the two-digit form and "{slot}" the plain one, so slot 7 yields "07"
    /// and "7" respectively.
    /// </summary>
    private static string ApplyTemplate(string template, int slotNumber)
    {
        return template
            .Replace(SlotPlaceholder, slotNumber.ToString("00", CultureInfo.InvariantCulture))
            .Replace("{slot}", slotNumber.ToString(CultureInfo.InvariantCulture));
    }

    private static string ExpandArmTemplate(string template, JelArmProfile profile)
    {
        // Substitutes the arm's VacOn, VacOff and VacSensor tokens into the entry-check templates
        // used when CheckVac is set.
        return template.Replace("{on}", profile.VacOn).Replace("{off}", profile.VacOff).Replace("{cs}", profile.VacSensor);
    }

    private static JelArmProfile GetProfile(JelProtocolCfg jel, RobotArm arm)
    {
        return arm switch
        {
            RobotArm.Upper => jel.UpperArm,
            RobotArm.Lower => jel.LowerArm,
            _ => throw new ArgumentOutOfRangeException(nameof(arm), arm, "机械手动作必须指定 Upper 或 Lower 手臂。")
        };
    }

    /// <summary>
    /// Exactly four points are required because pick and place address indices 0 through 3. Lower
    /// selects LowerPoints, and every other arm value selects UpperPoints.
    /// </summary>
    private static IReadOnlyList<int> GetPoints(RobotStationCfg station, RobotArm arm)
    {
        var points = arm == RobotArm.Lower ? station.LowerPoints : station.UpperPoints;
        if (points.Count != 4)
            throw new InvalidOperationException($"工位 {station.StationId} 的 {(arm == RobotArm.Lower ? "下臂" : "上臂")}示教点组必须配置 4 个点（当前 {points.Count} 个）。");
        return points;
    }
}
