/*
 * Runs the aligner nodes through AlignerRig, which wires a simulated aligner SIM and a JC48
 * aligner JC behind the module's registry. The tests check both the node results and the JC48
 * device's own fields. A node run takes a device id and an optional action that sets node
 * properties, and yields a branch key, a success flag and a message. The SIM aligner changes only
 * its own flags, so device fields such as Homed, Angle and Vacuum move only in JC cases.
 * AlignerRuleTests covers the failure paths and the JC48 status-reply parser.
 */
using Plugin.Device.Aligner.Nodes;
using Plugin.Device.Aligner.Protocols;
using Plugin.Device.Aligner.Services;
using Prism.Ioc;
using SDM.EqpSemi.Models;

namespace Plugin.Device.Aligner.Tests;

/// <summary>Each node through the module's wiring, on the simulated (SIM) and the JC48 (JC) aligner.</summary>
public class AlignerNodeTests
{
    [Theory]
    [InlineData("SIM")]
    [InlineData("JC")]
    public async Task Connect_then_disconnect(string id)
    {
        using var rig = await AlignerRig.StartAsync();
        var aligner = rig.Container.Resolve<IAlignerRegistry>().Get(id);

        // A connect node with no mode set connects and leaves by the "Out" branch.
        var connected = await rig.RunAsync<AlignerConnectNode>(id);
        Assert.Equal(("Out", true), (connected.BranchKey, aligner.IsConnected));

        // The same node with Mode set to "Disconnect" drops the connection and still leaves by
        // "Out".
        var disconnected = await rig.RunAsync<AlignerConnectNode>(id, n => n.Mode = "Disconnect");
        Assert.Equal(("Out", false), (disconnected.BranchKey, aligner.IsConnected));
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("JC")]
    public async Task Home(string id)
    {
        using var rig = await AlignerRig.StartAsync();
        await rig.RunAsync<AlignerConnectNode>(id);

        Assert.True((await rig.RunAsync<AlignerHomeNode>(id)).Success);
        // Homed turns true only for JC, because SIM homing never reaches the device.
        Assert.Equal(id == "JC", rig.Device.Homed);
    }

    [Theory]
    [InlineData("SIM", WaferSize.Inch12, 8)]
    [InlineData("JC", WaferSize.Inch6, 6)]
    [InlineData("JC", WaferSize.Inch8, 8)]
    [InlineData("JC", WaferSize.Inch12, 12)]
    public async Task SetSize(string id, WaferSize size, int standInInch)
    {
        using var rig = await AlignerRig.StartAsync();
        await rig.RunAsync<AlignerConnectNode>(id);

        Assert.True((await rig.RunAsync<AlignerSetSizeNode>(id, n => n.Size = size)).Success);
        // The SIM case never touches the device, which still reports 8 inches after an Inch12
        // request. Each JC case writes the requested size.
        Assert.Equal(standInInch, rig.Device.SizeInch);
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("JC")]
    public async Task Align_to_an_angle(string id)
    {
        using var rig = await AlignerRig.StartAsync();
        await rig.RunAsync<AlignerConnectNode>(id);
        await rig.RunAsync<AlignerHomeNode>(id);
        await rig.RunAsync<AlignerGripNode>(id);

        Assert.True((await rig.RunAsync<AlignerAlignNode>(id, n => n.TargetAngleDeg = 90)).Success);
        // 90 of 360 degrees on the default full scale of 20000 divisions.
        Assert.Equal(id == "JC" ? 5000 : 0, rig.Device.Angle);
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("JC")]
    public async Task Grip_then_release(string id)
    {
        using var rig = await AlignerRig.StartAsync();
        var aligner = rig.Container.Resolve<IAlignerRegistry>().Get(id);
        await rig.RunAsync<AlignerConnectNode>(id);

        Assert.True((await rig.RunAsync<AlignerGripNode>(id)).Success);
        // Both aligners report a wafer held, but only JC switches the device's vacuum on.
        Assert.Equal((true, id == "JC"), (aligner.HasWafer, rig.Device.Vacuum));

        Assert.True((await rig.RunAsync<AlignerGripNode>(id, n => n.Mode = "Release")).Success);
        Assert.Equal((false, false), (aligner.HasWafer, rig.Device.Vacuum));
    }
}

public class AlignerRuleTests
{
    [Fact]
    public async Task Runtime_participant_logs_the_device_count_and_stop_disconnects_every_device()
    {
        using var rig = await AlignerRig.StartAsync();
        // The runtime participant logs the number of configured aligners, two here.
        Assert.Contains(rig.Log.Lines, l => l.Contains("2 台设备"));
        await rig.RunAsync<AlignerConnectNode>("SIM");
        await rig.RunAsync<AlignerConnectNode>("JC");

        // Stopping the rig runs the participant's stop, which leaves both aligners disconnected.
        await rig.StopAsync();

        Assert.All(rig.Container.Resolve<IAlignerRegistry>().Aligners, a => Assert.False(a.IsConnected));
    }

    [Fact]
    public async Task Unknown_device_id_takes_the_fail_branch()
    {
        using var rig = await AlignerRig.StartAsync();

        var result = await rig.RunAsync<AlignerHomeNode>("NOPE");

        // An id missing from the registry gives a Fail result, not an exception, and the message
        // names the id.
        Assert.Equal(("Fail", "未找到对中台 NOPE"), (result.BranchKey, result.Message));
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("JC")]
    public async Task A_node_before_connect_is_refused(string id)
    {
        using var rig = await AlignerRig.StartAsync();

        // Unlike an unknown id, a known but unconnected aligner makes the node throw
        // InvalidOperationException.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.RunAsync<AlignerHomeNode>(id));
        Assert.Contains("未连接", ex.Message);
    }

    [Fact]
    public async Task Unsupported_protocol_in_the_machine_file_stops_the_registry()
    {
        // The registry refuses the machine file while the rig starts, and the message names the
        // unknown protocol.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AlignerRig.StartAsync(jcProtocol: "Jc99"));
        Assert.Contains("Jc99", ex.Message);
    }

    [Fact]
    public async Task Grip_with_a_wafer_already_held_fails_on_the_simulator()
    {
        using var rig = await AlignerRig.StartAsync();
        await rig.RunAsync<AlignerConnectNode>("SIM");
        await rig.RunAsync<AlignerGripNode>("SIM");

        // While holding a wafer, the simulator refuses a second grip, and its held flag stays set.
        var result = await rig.RunAsync<AlignerGripNode>("SIM");

        Assert.Equal("Fail", result.BranchKey);
        Assert.True(rig.Container.Resolve<IAlignerRegistry>().Get("SIM").HasWafer);
    }

    [Fact]
    public async Task Jc48_device_error_is_read_through_the_error_query_in_hex()
    {
        using var rig = await AlignerRig.StartAsync(waferOnStage: false);
        var aligner = rig.Container.Resolve<IAlignerRegistry>().Get("JC");
        await rig.RunAsync<AlignerConnectNode>("JC");

        // With no wafer on the stage, the JC48 device reports an error on grip. The node fails and
        // HasWafer stays false.
        var result = await rig.RunAsync<AlignerGripNode>("JC");

        Assert.Equal("Fail", result.BranchKey);
        Assert.False(aligner.HasWafer);
        // The device error code is fetched with the error query and logged in hex, 0x72 here.
        Assert.Contains(rig.Log.Lines, l => l.Contains("真空吸附异常（0x72）"));
    }

    [Theory]
    [InlineData(">$21\r", 2, "1")]
    [InlineData(">$20\r\n", 2, "0")]
    [InlineData(">$19\r", 1, "9")]
    [InlineData("$2\r", 2, "")]
    public void Jc48_status_reply_is_stripped_to_its_code(string raw, int unitId, string code)
    {
        // For unit 2, ">$21\r" loses the prompt, "$2" and the line end, leaving "1". In "$2\r"
        // nothing follows the unit id, so the code is empty.
        Assert.Equal(code, Jc48AlignerProtocol.CleanStatusResponse(raw, unitId));
    }
}
