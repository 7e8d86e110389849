/*
 * Exercises the wafer robot nodes through WaferRobotRig on a simulated robot SIM and a JEL robot
 * JEL, then calls the JEL program composer and mapping-reply parser directly. The rig gives the
 * JEL device cassette 1 as "11111" and cassette 2 as "1E000". Picks, places and maps on JEL can
 * therefore be checked against the device's own cassette strings. Wafer presence on each arm, and
 * in each JEL slot, decides which moves succeed.
 */
using Plugin.Device.WaferRobot.Cfg;
using Plugin.Device.WaferRobot.Nodes;
using Plugin.Device.WaferRobot.Protocols.Jel;
using Plugin.Device.WaferRobot.Services;
using SDM.EqpSemi.Models;

namespace Plugin.Device.WaferRobot.Tests;

public class WaferRobotTests
{
    [Fact]
    public async Task Module_RegistersRegistryAndParticipant_StopDisconnects()
    {
        using var rig = await WaferRobotRig.StartAsync();

        Assert.Same(rig.Registry, rig.Container.Resolve(typeof(WaferRobotRegistry)));
        Assert.Contains(rig.Log.Lines, l => l.Contains("2 台设备"));
        Assert.True((await rig.RunAsync<WaferRobotConnectNode>("SIM")).Success);
        Assert.True((await rig.RunAsync<WaferRobotConnectNode>("JEL")).Success);

        await rig.StopAsync();

        Assert.All(rig.Registry.Robots, r => Assert.False(r.IsConnected));
    }

    [Theory]
    [InlineData("SIM", "11111")]
    [InlineData("JEL", "10011")]
    public async Task Nodes_ConnectSpeedHomePickPlaceMap(string deviceId, string mapAfter)
    {
        using var rig = await WaferRobotRig.StartAsync();
        var robot = rig.Registry.Get(deviceId);

        Assert.Equal("Out", (await rig.RunAsync<WaferRobotConnectNode>(deviceId)).BranchKey);
        // Speed is set through a node and read back from the robot as 55.
        Assert.True((await rig.RunAsync<WaferRobotSpeedNode>(deviceId, n => n.SpeedPercent = 55)).Success);
        Assert.Equal(55, robot.SpeedPercent);
        Assert.True((await rig.RunAsync<WaferRobotHomeNode>(deviceId)).Success);
        // Slot 2 goes onto the upper arm and slot 3 onto the lower, so both arms end up holding a
        // wafer.
        Assert.True((await rig.RunAsync<WaferRobotPickNode>(deviceId, n => (n.StationId, n.SlotNumber, n.Arm) = ("LP1", 2, RobotArm.Upper))).Success);
        Assert.True((await rig.RunAsync<WaferRobotPickNode>(deviceId, n => (n.StationId, n.SlotNumber, n.Arm) = ("LP1", 3, RobotArm.Lower))).Success);
        Assert.True(robot.HasWafer(RobotArm.Upper) && robot.HasWafer(RobotArm.Lower));
        Assert.True((await rig.RunAsync<WaferRobotPlaceNode>(deviceId, n => (n.StationId, n.SlotNumber, n.Arm) = ("LP2", 3, RobotArm.Upper))).Success);
        // AL1 has a single slot, so the place sets no slot number.
        Assert.True((await rig.RunAsync<WaferRobotPlaceNode>(deviceId, n => (n.StationId, n.Arm) = ("AL1", RobotArm.Lower))).Success);
        Assert.False(robot.HasWafer(RobotArm.Upper) || robot.HasWafer(RobotArm.Lower));

        var map = await rig.RunAsync<WaferRobotMapNode>(deviceId, n => n.StationId = "LP1");

        // On JEL the two picks emptied slots 2 and 3 of cassette 1, giving "10011". The
        // simulator's map of LP1 still reads "11111".
        Assert.Equal(mapAfter, map.Output);
    }

    [Fact]
    public async Task Map_Jel_ReadsTheRobotsSlotsAndErrorSlot()
    {
        using var rig = await WaferRobotRig.StartAsync();
        await rig.RunAsync<WaferRobotConnectNode>("JEL");
        // Only the station is set for the pick, and the place then puts the wafer in LP2 slot 5.
        await rig.RunAsync<WaferRobotPickNode>("JEL", n => n.StationId = "LP1");
        await rig.RunAsync<WaferRobotPlaceNode>("JEL", n => (n.StationId, n.SlotNumber) = ("LP2", 5));

        var map = await rig.RunAsync<WaferRobotMapNode>("JEL", n => n.StationId = "LP2");

        // The device's cassette 2 becomes "1E001", and its "E" slot comes back as "X" in the map
        // output. The robot was also switched to band 11, the band configured for LP2.
        Assert.Equal("1X001", map.Output);
        Assert.Equal("1E001", rig.Device.Cassette(2));
        Assert.Equal(11, rig.Device.Band);
    }

    [Fact]
    public async Task UnknownDeviceId_FailBranch()
    {
        using var rig = await WaferRobotRig.StartAsync();

        var result = await rig.RunAsync<WaferRobotHomeNode>("TR9");

        Assert.Equal("Fail", result.BranchKey);
        Assert.Contains("TR9", result.Message);
    }

    [Fact]
    public async Task UnknownStation_Jel_PickThrowsAndMapFails()
    {
        using var rig = await WaferRobotRig.StartAsync();
        await rig.RunAsync<WaferRobotConnectNode>("JEL");

        // An unknown station makes the pick throw, while the map node takes the Fail branch and
        // names the station.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.RunAsync<WaferRobotPickNode>("JEL", n => n.StationId = "LP9"));
        var map = await rig.RunAsync<WaferRobotMapNode>("JEL", n => n.StationId = "LP9");

        Assert.Equal("Fail", map.BranchKey);
        Assert.Contains("LP9", map.Message);
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("JEL")]
    public async Task PickOntoOccupiedArm_PlaceFromEmptyArm_Fail(string deviceId)
    {
        using var rig = await WaferRobotRig.StartAsync();
        await rig.RunAsync<WaferRobotConnectNode>(deviceId);
        // This pick sets no arm and lands on the upper arm, as the checks at the end show.
        await rig.RunAsync<WaferRobotPickNode>(deviceId, n => (n.StationId, n.SlotNumber) = ("LP1", 1));

        // A second pick onto the occupied upper arm fails, and so does a place from the empty
        // lower arm; neither moves a wafer.
        var pick = await rig.RunAsync<WaferRobotPickNode>(deviceId, n => (n.StationId, n.SlotNumber) = ("LP1", 2));
        var place = await rig.RunAsync<WaferRobotPlaceNode>(deviceId, n => (n.StationId, n.SlotNumber, n.Arm) = ("LP2", 3, RobotArm.Lower));

        Assert.Equal("Fail", pick.BranchKey);
        Assert.Equal("Fail", place.BranchKey);
        Assert.True(rig.Registry.Get(deviceId).HasWafer(RobotArm.Upper));
        Assert.False(rig.Registry.Get(deviceId).HasWafer(RobotArm.Lower));
    }

    [Fact]
    public async Task Jel_PickFromEmptySlot_PlaceOntoTakenSlot_AnswerVac()
    {
        using var rig = await WaferRobotRig.StartAsync();
        var robot = rig.Registry.Get("JEL");
        var errors = new List<string>();
        robot.ErrorOccurred += (_, e) => errors.Add(e.ErrorCode);
        await rig.RunAsync<WaferRobotConnectNode>("JEL");

        // Slot 3 of cassette 2 is empty in "1E000", so this pick finds nothing.
        var pick = await rig.RunAsync<WaferRobotPickNode>("JEL", n => (n.StationId, n.SlotNumber) = ("LP2", 3));
        await rig.RunAsync<WaferRobotPickNode>("JEL", n => (n.StationId, n.SlotNumber) = ("LP1", 1));
        // Slot 2 of cassette 1 still holds a wafer, so the place is refused too. Both failures
        // raise VacError.
        var place = await rig.RunAsync<WaferRobotPlaceNode>("JEL", n => (n.StationId, n.SlotNumber) = ("LP1", 2));

        Assert.False(pick.Success);
        Assert.False(place.Success);
        Assert.Equal(new[] { "VacError", "VacError" }, errors);
        Assert.True(robot.HasWafer(RobotArm.Upper));
        // Only slot 1 left cassette 1, so it reads "01111".
        Assert.Equal("01111", rig.Device.Cassette(1));
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("JEL")]
    public async Task LowerArmOnOneArmRobot_Throws(string deviceId)
    {
        using var rig = await WaferRobotRig.StartAsync(armCount: 1);
        await rig.RunAsync<WaferRobotConnectNode>(deviceId);

        // With one arm configured, asking for the lower arm throws ArgumentException on both
        // robots.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            rig.RunAsync<WaferRobotPickNode>(deviceId, n => (n.StationId, n.Arm) = ("LP1", RobotArm.Lower)));
    }

    [Fact]
    public void ComposePick_CenteredUpper_CheckThenCassetteThenMotion()
    {
        var station = new RobotStationCfg { StationId = "LP1", CassetteNumber = 2, UpperPoints = { 1, 2, 3, 4 } };

        // Slot 7 is written zero-padded as WCD07 and cassette 2 as WCP2, the upper points 1 to 4
        // are the motion targets, and the program ends with "11" and an OK message. Centered and
        // CheckVac are left unset here and the program carries VAC check blocks; the place test
        // below turns both off and has none.
        var program = JelProgramComposer.ComposePick(new JelProtocolCfg(), station, 7, RobotArm.Upper);

        Assert.Equal(
            "//DS11//T10//?A1CS1/!A A,01//JZ*A1//DS10//!M VAC//!E//*A1//DS10" +
            "//WCP2/WCD07//PM1//M1PM2//DS11//T30//SP1//M4PM3" +
            "//T50//?B1CS1/!A B,01//JNZ*B1//DS10//M4PM2//PM1//!M VAC//!E//*B1" +
            "//SP0//M1PM4//11//!M OK//!E//", program);
    }

    [Fact]
    public void ComposePlace_MultiLowerWithoutChecks_WalksPointsBackward()
    {
        var station = new RobotStationCfg { Centered = false, CheckVac = false, LowerPoints = { 5, 6, 7, 8 } };

        var program = JelProgramComposer.ComposePlace(new JelProtocolCfg(), station, 1, RobotArm.Lower);

        // The lower points are visited as 8, 7, 6, 5, and the program ends with "13" where the
        // upper-arm pick ended with "11".
        Assert.Equal("//PM8//YPM7//DS20//T30//SP1//ZPM6//SP0//YPM5//13//!M OK//!E//", program);
    }

    /// <summary>
    /// The percent is cut to one digit: 75 gives SP7, 5 gives SP0, and 100 is held at SP9.
    /// </summary>
    [Theory]
    [InlineData(75, "//MP40//11/13//12/14//SP7//!M OK//!E//")]
    [InlineData(100, "//MP40//11/13//12/14//SP9//!M OK//!E//")]
    [InlineData(5, "//MP40//11/13//12/14//SP0//!M OK//!E//")]
    public void ComposeHome_SpeedToOneDigit(int percent, string expected)
    {
        Assert.Equal(expected, JelProgramComposer.ComposeHome(new JelProtocolCfg(), percent));
    }

    [Fact]
    public void Compose_TemplatesAndMissingSettings()
    {
        var station = new RobotStationCfg { StationId = "X", PickTemplate = "//WCD{slot:00}/S{slot}//!M OK", UpperPoints = { 1, 2, 3 } };

        // A PickTemplate replaces the composed program, so for slot 4 {slot:00} becomes "04" and
        // {slot} becomes "4".
        Assert.Equal("//WCD04/S4//!M OK", JelProgramComposer.ComposePick(new JelProtocolCfg(), station, 4, RobotArm.Upper));
        // This station has no place template and only three upper points, so ComposePlace throws.
        Assert.Throws<InvalidOperationException>(() => JelProgramComposer.ComposePlace(new JelProtocolCfg(), station, 4, RobotArm.Upper));
        // This station sets no cassette number or map point, so ComposeMap throws. The next call
        // sets cassette 3 and map point 9, which appear as WCP3 and PM9.
        Assert.Throws<InvalidOperationException>(() => JelProgramComposer.ComposeMap(station));
        Assert.Equal("//WCP3//PM9//SP3//WS1//WSP0200//WFS//WFK////SP0//!E//*Mapping",
            JelProgramComposer.ComposeMap(new RobotStationCfg { CassetteNumber = 3, MapPoint = 9 }));
    }

    [Theory]
    [InlineData(">$11,0,E,1\r\n", 1, "10E1")]
    [InlineData("$1210E1\r", 12, "10E1")]
    [InlineData(">1,1\r>0\r", 3, "110")]
    public void CleanMappingResponse_DropsUnitPromptsAndSeparators(string raw, int unit, string digits)
    {
        // For unit 12, "$1210E1\r" loses "$12" and the line end, leaving "10E1". In
        // ">$11,0,E,1\r\n" the commas are dropped as well. ">1,1\r>0\r" loses each ">" prompt and
        // joins into "110".
        Assert.Equal(digits, JelAsciiWaferRobotProtocol.CleanMappingResponse(raw, unit));
    }
}
