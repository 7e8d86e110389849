using Devices;
using Tests.Shared;
using TalsaZa;

namespace TalsaZa.Tests;

// Every job through UHFreader against the reader stand-in on a free 127.0.0.1 port. One class, so
// the tests run one after another (the client busy-waits while it polls).
public sealed class UHFreaderTests : IDisposable
{
    private const string Epc1 = "E20000172210012345600001";
    private const string Epc3 = "300833B2DDD9014000000003";
    /// <summary>
    /// An all-zero password, used as the access password everywhere. TagKill rejects it as the kill
    /// password.
    /// </summary>
    private static readonly byte[] NoPassword = DataConvert.PasswordBuild(0);

    /// <summary>
    /// This is the per-test device, whose Start result is the port the constructor connects to.
    /// </summary>
    private readonly UhfReader _device = new() { RoundMs = 20 };
    private readonly UHFreader _reader = new();

    /// <summary>
    /// The warm-up client and device are separate from the instance fields and are disconnected and
    /// disposed here, so no test inherits this link.
    /// </summary>
    static UHFreaderTests()
    {
        // The first exchanges of the process wait on the JIT at both ends, longer than the client's
        // reply window: run them once, untimed.
        using var device = new UhfReader();
        var reader = new UHFreader();
        reader.NetConnect("127.0.0.1", device.Start());
        reader.getReaderMessage();
        reader.SetAntenna_MultOpration([1, 2]);
        reader.GetAntenna_MultOpration();
        reader.TagSingleInventory(0);
        reader.Disconnect();
    }

    /// <summary>
    /// An Assert here fails the test before its body runs if the connect does not succeed.
    /// </summary>
    public UHFreaderTests()
    {
        Assert.True(_reader.NetConnect("127.0.0.1", _device.Start()));
    }

    /// <summary>
    /// The client disconnects before the device is disposed, so the device is not torn down under
    /// an open link.
    /// </summary>
    public void Dispose()
    {
        _reader.Disconnect();
        _device.Dispose();
    }

    /// <summary>
    /// This gives the text name of the last status code and is read right after a failed call to
    /// check why it failed.
    /// </summary>
    private string Status => _reader.StatusCodeTranslate(_reader.StatusCode);

    [Fact]
    public void ReaderInformationAndTemperature()
    {
        var info = _reader.getReaderMessage();
        Assert.True(info.IsBelievable);
        Assert.Equal(("RFly-M4", "20261214", "1.2.0", "2.3.10"), (info.ModuleName, info.ModuleSN, info.HardwareVersion, info.FirmwareVersion));
        Assert.InRange(_reader.GetTemperature(), 20, 60);
    }

    [Fact]
    public void SerialLinkConnectsAsksAndDisconnects()
    {
        // Both ends of the pty pair are linked: the device listens on B and the client opens A.
        using var pty = PtyPair.Start();
        using var device = new UhfReader();
        device.StartSerial(pty.B);
        var reader = new UHFreader();
        Assert.True(reader.ComConnect(pty.A));
        reader.GetTemperature(); // untimed warm-up: the first frames of a fresh pty can miss the reply window
        // While the serial link is open, a network connect is refused.
        Assert.False(reader.NetConnect("127.0.0.1", 1));
        Assert.True(reader.SetPower(21.5f));
        // SetPower with one value sets every antenna, and the half-dBm step survives the round
        // trip.
        Assert.Equal(21.5f, reader.GetPower().Ant4_WritePower);
        Assert.Equal(Epc1, reader.TagSingleInventory(0).EPCstring);
        Assert.True(reader.Disconnect());
        // After Disconnect, Connect_Lable reads 0.
        Assert.Equal(0, reader.Connect_Lable);
    }

    [Fact]
    public void NetLinkIsExclusiveUntilDisconnected()
    {
        // A second connect of either kind is refused while the network link is up.
        Assert.False(_reader.NetConnect("127.0.0.1", 1));
        Assert.False(_reader.ComConnect("/dev/null"));
        // The reader ends the link (the stand-in closes it after its next reply): Disconnect still
        // closes the socket and frees the client for a new connect.
        _device.Dispose();
        // Socket.Connected only turns false after an exchange fails, so up to five requests are
        // sent until the closed link shows.
        for (var i = 0; i < 5 && _reader.ClientSocket.Connected; i++) _reader.GetTemperature();
        // Disconnect reports false once the peer has already dropped the link, but the client can
        // still connect again.
        Assert.False(_reader.Disconnect());
        using var device = new UhfReader();
        Assert.True(_reader.NetConnect("127.0.0.1", device.Start()));
        Assert.True(_reader.Disconnect());
        // A second Disconnect in a row reports false.
        Assert.False(_reader.Disconnect());
    }

    [Fact]
    public void CommandsWhileNotConnectedFailWithoutReply()
    {
        var reader = new UHFreader();
        Assert.False(reader.SetPower(20f));
        Assert.False(reader.GetPower().IsBelievable);
        // With no reply, GetTemperature returns 555 rather than a reading.
        Assert.Equal(555, reader.GetTemperature());
        Assert.Empty(reader.TagTimeSpanInventory(10));
        Assert.Equal("FAULT_COMMUNICATION OR PARAMETER", reader.StatusCodeTranslate(reader.StatusCode));
    }

    [Fact]
    public void AntennasSingleAndMultiple()
    {
        Assert.True(_reader.SetAntenna_SingleOpration(3));
        Assert.Equal(3, _reader.GetAntenna_SingleOpration());
        Assert.True(_reader.SetAntenna_MultOpration([1, 2]));
        Assert.Equal(new byte[] { 1, 2 }, _reader.GetAntenna_MultOpration());
        // The two tags on antennas 1 and 2 give three entries over a 50 ms window.
        Assert.Equal(3, _reader.TagTimeSpanInventory(50).Count);
        Assert.False(_reader.SetAntenna_SingleOpration(5));
        // An antenna number outside the accepted ones is refused with status code 0xFF.
        Assert.Equal(0xFF, _reader.StatusCode);
    }

    [Fact]
    public void PowerAllOverloadsAreClampedAndReadBack()
    {
        Assert.True(_reader.SetPower([10, 11, 12, 13, 14, 15, 16, 40]));
        // Eight values are read back in the same order; 40 is clamped to the upper limit of 33.
        Assert.Equal(new float[] { 10, 11, 12, 13, 14, 15, 16, 33 }, _reader.GetPower().Power);
        // The two-value overload sets one read power and one write power, which apply to every
        // antenna checked below.
        Assert.True(_reader.SetPower(25.5f, 27f));
        var power = _reader.GetPower();
        Assert.Equal((25.5f, 27f, 25.5f, 27f), (power.Ant1_ReadPower, power.Ant1_WritePower, power.Ant3_ReadPower, power.Ant4_WritePower));
        Assert.True(_reader.SetPower(1f));
        // A value of 1 is raised to the lower limit of 5.
        Assert.Equal(5f, _reader.GetPower().Ant2_ReadPower);
    }

    [Fact]
    public void RegionAndFrequencyFollowWhatWasSet()
    {
        Assert.True(_reader.SetRegion(Region.China2));
        var region = _reader.GetRegion();
        Assert.Equal((Region.China2, "China2"), (region.Num, region.Str));
        Assert.True(_reader.SetFrequency([920.625f, 924.375f]));
        Assert.Equal(new[] { 920.625f, 924.375f }, _reader.GetFrequency());
        // A new list replaces the old one completely, so after the two-channel list only 922.5
        // remains.
        Assert.True(_reader.SetFrequency([922.5f]));
        Assert.Equal(new[] { 922.5f }, _reader.GetFrequency());
        Assert.True(_reader.SetRegion(Region.US));
        Assert.Equal("US", _reader.GetRegion().Str);
    }

    [Fact]
    public void FrequencyOutsideTheRegionIsRejectedWithItsStatus()
    {
        Assert.True(_reader.SetRegion(Region.Europe));
        // A channel outside the Europe band gets a named fault.
        Assert.False(_reader.SetFrequency([915.25f]));
        Assert.Equal("FAULT_MSG_INVALID_FREQ_RECEIVED", Status);
        Assert.False(_reader.SetFrequency([800f]));
        // 800 is outside every band and gives 0xFF instead of a named fault.
        Assert.Equal(0xFF, _reader.StatusCode);
    }

    [Fact]
    public void Gen2GpioAndSave()
    {
        Assert.True(_reader.SetGen2(new Gen2 { Q = 4, Va = 1, Se = 2, T = 1, M = 3, BL = 1, Ta = 1 }));
        var gen2 = _reader.GetGen2();
        Assert.Equal((4, 1, 2, 1, 3, 1, 1), (gen2.Q, gen2.Va, gen2.Se, gen2.T, gen2.M, gen2.BL, gen2.Ta));
        Assert.True(_reader.SetGen2(new Gen2()));
        // A default Gen2 reads back with Q 1 and Se 0.
        Assert.Equal((1, 0), (_reader.GetGen2().Q, _reader.GetGen2().Se));
        Assert.False(_reader.SetGen2(new Gen2 { Se = 5 }));
        Assert.Equal("FAULT_MSG_INVALID_PARAMETER_VALUE", Status);

        // The second argument picks direction (0 gives OUT, 1 gives IN) and the third picks level
        // (1 gives High, 0 gives Low), as the assert below traces.
        Assert.True(_reader.SetGPIO(3, 0, 1));
        Assert.True(_reader.SetGPIO(1, 1, 0));
        var gpio = _reader.GetGPIO();
        Assert.Equal(("IN", "OUT", "High", "Low"), (gpio.Gpio1Dir, gpio.Gpio3Dir, gpio.Gpio3Level, gpio.Gpio1Level));
        // Pin 5 is refused.
        Assert.False(_reader.SetGPIO(5, 0, 1));
        Assert.True(_reader.SaveSetting());
    }

    [Fact]
    public void SingleAndTimedInventoryWithAndWithoutSelect()
    {
        var single = _reader.TagSingleInventory(0);
        // The single read reports antenna 1, PC 3000 and a 12-byte EPC, which is the 24 hex digits
        // of Epc1.
        Assert.Equal((Epc1, "3000", 1, 12), (single.EPCstring, single.PCstring, single.Antana, single.EPC.Length));
        Assert.InRange(single.RSSI, -99, -20);
        Assert.Equal(Epc3, _reader.TagSingleInventory(DataConvert.SelectPlanBuild(Epc3), 0).EPCstring);

        var all = _reader.TagTimeSpanInventory(100);
        Assert.Equal(new[] { Epc3, Epc1 }, all.Select(t => t.EPCstring).Order());
        // Count adds up repeated reads of the same tag, so a 100 ms window sees each tag at least
        // twice.
        Assert.All(all, t => Assert.True(t.Count >= 2));
        var selected = _reader.TagTimeSpanInventory(DataConvert.SelectPlanBuild(Epc3), 60);
        Assert.Equal(Epc3, Assert.Single(selected).EPCstring);

        // A select that matches no tag gives an empty TagInfo whose EPCstring is null.
        Assert.Null(_reader.TagSingleInventory(DataConvert.SelectPlanBuild("0123"), 0).EPCstring);
        Assert.Equal("FAULT_NO_TAGS_FOUND", Status);
    }

    [Fact]
    public void TagMemoryReadWriteBlockWriteAndErase()
    {
        var select = DataConvert.SelectPlanBuild(Epc1);
        // Addresses are in words of two bytes: a 3-word read from word 2 returns 6 bytes covering
        // words 2, 3 and 4.
        var user = DataConvert.AddressBuild(2);
        Assert.True(_reader.TagWrite(NoPassword, select, DataConvert.WritePlanBuild(TagBank.User, user, DataConvert.HexStringToByte("1122 3344")), 50));
        Assert.True(_reader.TagBlockWrite(NoPassword, select, DataConvert.WritePlanBuild(TagBank.User, DataConvert.AddressBuild(4), 1, [0x55, 0x66]), 50));
        Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 }, _reader.TagRead(NoPassword, select, DataConvert.ReadPlanBuild(TagBank.User, user, 3), 50));
        // Erasing one word at word 3 zeroes the 33 44 written there.
        Assert.True(_reader.TagBlockErase(NoPassword, select, DataConvert.ErasePlanBuild(TagBank.User, DataConvert.AddressBuild(3), 1), 50));
        Assert.Equal(new byte[] { 0x11, 0x22, 0, 0 }, _reader.TagRead(NoPassword, select, DataConvert.ReadPlanBuild(TagBank.User, user, 2), 50));
        Assert.Equal("E2801105", DataConvert.ByteToHexString(_reader.TagRead(NoPassword, select, DataConvert.ReadPlanBuild(TagBank.TID, DataConvert.AddressBuild(0), 2), 50)).ToUpper());

        // Reading 2 words from word 15 runs past the end of user memory, so the result is empty.
        Assert.Empty(_reader.TagRead(NoPassword, select, DataConvert.ReadPlanBuild(TagBank.User, DataConvert.AddressBuild(15), 2), 50));
        Assert.Equal("FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC", Status);
        // The TID bank refuses writes.
        Assert.False(_reader.TagWrite(NoPassword, select, DataConvert.WritePlanBuild(TagBank.TID, user, [1, 2]), 50));
        Assert.Equal("FAULT_GEN2_PROTOCOL_MEMORY_LOCKED", Status);
    }

    [Fact]
    public void LockNeedsTheAccessPasswordAndKillTheKillPassword()
    {
        var select = DataConvert.SelectPlanBuild(Epc3);
        var access = DataConvert.PasswordBuild("1234ABCD");
        var kill = DataConvert.PasswordBuild(0x0BADCAFE);
        // Reserved word 0 takes 8 bytes: the kill password first, then the access password.
        Assert.True(_reader.TagWrite(NoPassword, select, DataConvert.WritePlanBuild(TagBank.Reserved, DataConvert.AddressBuild(0), [.. kill, .. access]), 50));
        // Mask and action: user memory write-locked.
        Assert.False(_reader.TagLock(NoPassword, select, DataConvert.LockPlanBuild(0x00802).LockParameter, 50));
        Assert.True(_reader.TagLock(access, select, DataConvert.LockPlanBuild("00 08 02").LockParameter, 50));
        var write = DataConvert.WritePlanBuild(TagBank.User, DataConvert.AddressBuild(0), [9, 9]);
        // Once the user bank is locked, only a write that presents the access password succeeds.
        Assert.False(_reader.TagWrite(NoPassword, select, write, 50));
        Assert.True(_reader.TagWrite(access, select, write, 50));

        Assert.False(_reader.TagKill(NoPassword, select, 50));
        Assert.Equal("FAULT_PROTOCOL_INVALID_KILL_PASSWORD", Status);
        // After the kill, only Epc1 still answers.
        Assert.True(_reader.TagKill(kill, select, 50));
        Assert.Equal(Epc1, Assert.Single(_reader.TagTimeSpanInventory(40)).EPCstring);
    }

    /// <summary>
    /// This polls every 5 ms until the wall-clock deadline and keeps every report, duplicates
    /// included. It returns an empty list if no reports arrive.
    /// </summary>
    private List<TagInfo> ReceiveFor(int ms)
    {
        var tags = new List<TagInfo>();
        var until = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < until)
        {
            tags.AddRange(_reader.TagInfoReceive());
            Thread.Sleep(5);
        }
        return tags;
    }

    [Fact]
    public void InventoryAndRfSignalStartAndStop()
    {
        Assert.True(_reader.TagInventoryStart());
        var seen = ReceiveFor(120);
        Assert.Equal(new[] { Epc3, Epc1 }, seen.Select(t => t.EPCstring).Distinct().Order());
        Assert.True(_reader.TagInventoryStop());
        // After a stop, no more reports arrive.
        Assert.Empty(ReceiveFor(60));

        Assert.True(_reader.TagInventoryStart(DataConvert.SelectPlanBuild(Epc1), 0));
        // With a select active, every report is Epc1. This passes vacuously if nothing arrives.
        Assert.All(ReceiveFor(80), t => Assert.Equal(Epc1, t.EPCstring));
        Assert.True(_reader.TagInventoryStop());

        Assert.True(_reader.RFsignalStart());
        Assert.True(_reader.RFsignalStop());
    }

    [Fact]
    public void InventoryWithDataRead()
    {
        var select = DataConvert.SelectPlanBuild(Epc1);
        Assert.True(_reader.TagWrite(NoPassword, select, DataConvert.WritePlanBuild(TagBank.User, DataConvert.AddressBuild(0), [0xAB, 0xCD]), 50));
        var read = DataConvert.ReadPlanBuild(TagBank.User, DataConvert.AddressBuild(0), 2);

        var timed = _reader.TagTimeSpanInventoryAndDataRead(NoPassword, read, 100);
        // Only word 0 was written, so the second word of the 2-word read comes back as zeros.
        Assert.Equal(new byte[] { 0xAB, 0xCD, 0, 0 }, timed.Single(t => t.EPCstring == Epc1).Data);
        Assert.Equal(2, timed.Count);
        Assert.Equal(Epc1, Assert.Single(_reader.TagTimeSpanInventoryAndDataRead(NoPassword, select, read, 60)).EPCstring);

        Assert.True(_reader.TagInventoryAndDataReadStart(NoPassword, select, read));
        var seen = ReceiveFor(100);
        Assert.True(_reader.TagInventoryStop());
        Assert.NotEmpty(seen);
        // Each streamed report carries the selected tag's data as hex.
        Assert.All(seen, t => Assert.Equal((Epc1, "ABCD0000"), (t.EPCstring, DataConvert.ByteToHexString(t.Data).ToUpper())));
        Assert.True(_reader.TagInventoryAndDataReadStart(NoPassword, read));
        // This only checks that unselected streaming starts and stops.
        Assert.True(_reader.TagInventoryStop());
    }

    [Fact]
    public void InventoryWithDataWrite()
    {
        var user = DataConvert.AddressBuild(1);
        var timed = _reader.TagTimeSpanInventoryAndDataWrite(NoPassword, DataConvert.WritePlanBuild(TagBank.User, user, [0x0F, 0xF0]), 60);
        // An unselected write reaches both tags, so there are two entries.
        Assert.Equal(2, timed.Count);
        var select = DataConvert.SelectPlanBuild(Epc3);
        Assert.Equal(Epc3, Assert.Single(_reader.TagTimeSpanInventoryAndDataWrite(NoPassword, select, DataConvert.WritePlanBuild(TagBank.User, user, [7, 7]), 60)).EPCstring);

        Assert.True(_reader.TagInventoryAndDataWriteStart(NoPassword, DataConvert.SelectPlanBuild(Epc1), DataConvert.WritePlanBuild(TagBank.User, user, [1, 2])));
        Assert.All(ReceiveFor(80), t => Assert.Equal(Epc1, t.EPCstring));
        Assert.True(_reader.TagInventoryStop());
        Assert.True(_reader.TagInventoryAndDataWriteStart(NoPassword, DataConvert.WritePlanBuild(TagBank.User, user, [3, 4])));
        // This unselected streaming write also reaches Epc3, overwriting the 7 7 written above.
        Assert.NotEmpty(ReceiveFor(60));
        Assert.True(_reader.TagInventoryStop());

        var read = DataConvert.ReadPlanBuild(TagBank.User, user, 1);
        Assert.Equal(new byte[] { 3, 4 }, _reader.TagRead(NoPassword, DataConvert.SelectPlanBuild(Epc1), read, 50));
        // Both tags now hold 03 04 at word 1, from the last streaming write.
        Assert.Equal(new byte[] { 3, 4 }, _reader.TagRead(NoPassword, select, read, 50));
    }
}
