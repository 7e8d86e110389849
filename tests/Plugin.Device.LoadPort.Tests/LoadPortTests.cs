/*
 * Drives the load port nodes through LoadPortRig against a simulated port SIM and a Rorze SMIF
 * port SMIF, then checks the SMIF protocol helpers directly. The node tests follow a carrier
 * through connect, open, map, read carrier id, close and disconnect. Mapping before open and
 * opening without a carrier must fail. The static tests cover SmifMessage parsing, picking one
 * reply frame out of a receive buffer, the ACK built for an INF event, map-string decoding and the
 * state bits.
 */
using Plugin.Device.LoadPort.Devices;
using Plugin.Device.LoadPort.Nodes;
using Plugin.Device.LoadPort.Protocols;
using Plugin.Device.LoadPort.Services;
using SDM.EqpSemi.Devices;

namespace Plugin.Device.LoadPort.Tests;

public class LoadPortTests
{
    [Fact]
    public async Task Module_RegistersRegistryAndParticipant_StopDisconnects()
    {
        using var rig = await LoadPortRig.StartAsync();

        // Resolving the concrete registry type returns the same instance as the interface, so both
        // resolve to one object.
        Assert.Same(rig.Registry, rig.Container.Resolve(typeof(LoadPortRegistry)));
        Assert.Contains(rig.Log.Lines, l => l.Contains("2 台设备"));
        Assert.True((await rig.RunAsync<LoadPortConnectNode>("SIM")).Success);
        Assert.True((await rig.RunAsync<LoadPortConnectNode>("SMIF")).Success);

        await rig.StopAsync();

        Assert.All(rig.Registry.LoadPorts, lp => Assert.False(lp.IsConnected));
    }

    [Theory]
    [InlineData("SIM", "11001", "SIM-CST")]
    [InlineData("SMIF", "102X1", "CST-0001")]
    public async Task Nodes_ConnectOpenMapReadIdClose(string deviceId, string map, string carrierId)
    {
        using var rig = await LoadPortRig.StartAsync();

        Assert.Equal("Out", (await rig.RunAsync<LoadPortConnectNode>(deviceId)).BranchKey);
        Assert.True((await rig.RunAsync<LoadPortOpenNode>(deviceId)).Success);
        Assert.True(rig.Registry.Get(deviceId).IsOpened);
        var mapped = await rig.RunAsync<LoadPortMapNode>(deviceId);
        // SIM reports its configured SimMapPattern unchanged, while SMIF decodes the device's
        // "10EW1" into "102X1".
        Assert.Equal(map, mapped.Output);
        Assert.Equal(carrierId, (await rig.RunAsync<LoadPortReadCarrierIdNode>(deviceId)).Output);
        Assert.True((await rig.RunAsync<LoadPortCloseNode>(deviceId)).Success);
        Assert.False(rig.Registry.Get(deviceId).IsOpened);
        Assert.True((await rig.RunAsync<LoadPortConnectNode>(deviceId, n => n.Mode = "Disconnect")).Success);
        Assert.False(rig.Registry.Get(deviceId).IsConnected);
    }

    [Fact]
    public async Task UnknownDeviceId_FailBranch()
    {
        using var rig = await LoadPortRig.StartAsync();

        var result = await rig.RunAsync<LoadPortOpenNode>("LP9");

        Assert.Equal("Fail", result.BranchKey);
        Assert.Contains("LP9", result.Message);
    }

    [Theory]
    [InlineData("SIM")]
    [InlineData("SMIF")]
    public async Task MapBeforeOpen_Fails(string deviceId)
    {
        using var rig = await LoadPortRig.StartAsync();
        await rig.RunAsync<LoadPortConnectNode>(deviceId);

        var result = await rig.RunAsync<LoadPortMapNode>(deviceId);

        Assert.False(result.Success);
        Assert.Equal("Fail", result.BranchKey);
    }

    [Fact]
    public async Task OpenWithNoCarrier_Simulated_FailsAndRaisesError()
    {
        using var rig = await LoadPortRig.StartAsync();
        await rig.RunAsync<LoadPortConnectNode>("SIM");
        // SetCarrierPresent exists only on the concrete SimLoadPort, so the registry entry is cast
        // to reach it. The carrier is removed after connecting.
        var sim = (SimLoadPort)rig.Registry.Get("SIM");
        sim.SetCarrierPresent(false);
        SemiDeviceErrorEventArgs? error = null;
        sim.ErrorOccurred += (_, e) => error = e;

        var result = await rig.RunAsync<LoadPortOpenNode>("SIM");

        Assert.False(result.Success);
        Assert.NotNull(error);
        // After the failed open, the carrier id node still runs but yields no output.
        Assert.Null((await rig.RunAsync<LoadPortReadCarrierIdNode>("SIM")).Output);
    }

    [Fact]
    public async Task OpenWithNoCarrier_Smif_RefusedWithNak()
    {
        using var rig = await LoadPortRig.StartAsync(carrierPresent: false);
        await rig.RunAsync<LoadPortConnectNode>("SMIF");
        var port = rig.Registry.Get("SMIF");
        SemiDeviceErrorEventArgs? error = null;
        port.ErrorOccurred += (_, e) => error = e;

        var result = await rig.RunAsync<LoadPortOpenNode>("SMIF");

        Assert.Equal("Fail", result.BranchKey);
        // The device's NAK surfaces as an ErrorOccurred event whose code is the Rejected status
        // name.
        Assert.Equal(nameof(SmifProtocolStatus.Rejected), error?.ErrorCode);
        Assert.False(port.IsCarrierPresent);
        Assert.False(port.IsOpened);
        // On SMIF, reading the carrier id with no carrier fails outright, whereas SIM gave a null
        // output.
        Assert.False((await rig.RunAsync<LoadPortReadCarrierIdNode>("SMIF")).Success);
    }

    [Fact]
    public async Task SmifNodeBeforeConnect_Throws()
    {
        using var rig = await LoadPortRig.StartAsync();

        // A node on an unconnected SMIF port throws instead of taking the Fail branch.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.RunAsync<LoadPortOpenNode>("SMIF"));
    }

    [Theory]
    [InlineData("s00ACK:STATE/000000110", "ACK", "STATE", new[] { "000000110" })]
    [InlineData("sF8INF:LD/1", "INF", "LD", new[] { "1" })]
    [InlineData("s00ACK:STS|00200", "ACK", "STS", new[] { "00200" })]
    [InlineData("s07ACK:CSTID/P1/CST-9", "ACK", "CSTID", new[] { "P1", "CST-9" })]
    [InlineData("s00NAK:CLDMP", "NAK", "CLDMP", new string[0])]
    public void SmifMessage_Parse(string frame, string type, string command, string[] parameters)
    {
        // Take "s07ACK:CSTID/P1/CST-9": after "s" and the address "07", ACK is the type and CSTID
        // the command. The parameters are then split on "/", and "|" splits "STS|00200" the same
        // way.
        var msg = SmifMessage.Parse(frame)!;

        Assert.Equal(type, msg.Type);
        Assert.Equal(command, msg.CommandBase);
        Assert.Equal(parameters, msg.Parameters);
    }

    /// <summary>
    /// A frame must start with "s" and carry a type and a command, so "CLDMP", "x" and an "a" start
    /// all give null.
    /// </summary>
    [Theory]
    [InlineData("CLDMP")]
    [InlineData("x")]
    [InlineData("a00ACK:STATE")]
    public void SmifMessage_Parse_RejectsWhatIsNoFrame(string frame) => Assert.Null(SmifMessage.Parse(frame));

    /// <summary>
    /// Frames end in ";" plus a line end, and the terminator is dropped from the result. The first
    /// frame matching the type wins, and the command must match too unless it is null. A lone
    /// unterminated frame is still found, a cut-off "s00ACK:STA" does not match STATE, and a buffer
    /// with no match gives null.
    /// </summary>
    [Theory]
    [InlineData("s00ACK:STATE/1;\r\ns00INF:CLDMP;\r", "INF", "CLDMP", "s00INF:CLDMP")]
    [InlineData("s00INF:CUDMP;\rs00INF:CLDMP;\r", "INF", "CLDMP", "s00INF:CLDMP")]
    [InlineData("s00INF:CLDMP", "INF", "CLDMP", "s00INF:CLDMP")]
    [InlineData("x;\rs00NAK:ORGSH/BUSY;\r", "NAK", null, "s00NAK:ORGSH/BUSY")]
    [InlineData("s00INF:CUDMP;\r", "INF", "CLDMP", null)]
    [InlineData("s00ACK:STA", "ACK", "STATE", null)]
    public void FindFrame_PicksTheMatchingFrameFromTheBuffer(string buffer, string type, string? command, string? expected) =>
        Assert.Equal(expected, RorzeSmifProtocol.FindFrame(buffer, type, command));

    /// <summary>
    /// Only the type changes from INF to ACK; the address F8 and the command LD are kept.
    /// </summary>
    [Fact]
    public void BuildAckReply_KeepsAddressAndCommand() =>
        Assert.Equal("sF8ACK:LD", RorzeSmifProtocol.BuildAckReply("sF8INF:LD"));

    /// <summary>
    /// Each map character becomes a slot digit: in "10EW1", "E" becomes "2" and "W" becomes "X". A
    /// seven-character map is cut to the five requested slots.
    /// </summary>
    [Theory]
    [InlineData("10EW1", "102X1")]
    [InlineData("0101011", "01010")]
    public void ParseMapString_SlotCodes(string map, string digits) =>
        Assert.Equal(digits, RorzeSmifProtocol.ParseMapString(map, 5).ToDigitString());

    /// <summary>
    /// A map shorter than the slot count throws, and so does one holding an unknown character such
    /// as "?".
    /// </summary>
    [Theory]
    [InlineData("1010")]
    [InlineData("10?01")]
    public void ParseMapString_ShortOrUnknown_Throws(string map) =>
        Assert.Throws<InvalidOperationException>(() => RorzeSmifProtocol.ParseMapString(map, 5));

    /// <summary>
    /// Positions 6, 7 and 8 of the raw string give pod, clamp and door, so "000000011" reads as pod
    /// absent, clamped, door open. In the seven-character "0000001" the clamp and door positions
    /// are missing and read as false.
    /// </summary>
    [Theory]
    [InlineData("000000110", true, true, false)]
    [InlineData("000000011", false, true, true)]
    [InlineData("0000001", true, false, false)]
    public void StateSnapshot_ReadsPodClampDoorBits(string raw, bool pod, bool clamped, bool door)
    {
        var state = SmifStateSnapshot.Parse(raw);

        Assert.Equal((pod, clamped, door), (state.PodPresent, state.Clamped, state.DoorOpen));
    }
}
