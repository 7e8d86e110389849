// Comm service jobs through the communication module's own wiring (CommunicationModule.RegisterTypes
// into the container, CommService resolved from it): TCP and serial channels against the echo
// stand-in, Modbus TCP and RTU against the Modbus slave stand-in, the connection-string rules, the
// settings editor's test connection and saves, and the Modbus RTU debug screen's view model.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Devices;
using Tests.Shared;
using Plugin.Platform.Communication.Services;
using Plugin.Platform.Communication.Wpf.ViewModels;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Cfg.Options;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using ProtocolType = Plugin.Platform.Communication.Wpf.ViewModels.ProtocolType;

namespace Plugin.Platform.Communication.Tests;

public sealed class CommChannelTests
{
    [Fact]
    public async Task TcpChannel_ConnectSendReceiveDisconnect_RaisesStateEvents()
    {
        using var echo = new Echo();
        // StartTcp returns the port the echo listens on, and that port goes into the channel's
        // connection string.
        using var rig = CommRig.Create(("tcp1", $"tcp://127.0.0.1:{echo.StartTcp()}?timeoutMs=2000"));
        var states = new List<bool>();
        rig.Comm.ConnectionStateChanged += e => { lock (states) states.Add(e.IsConnected); };

        await rig.Comm.ConnectAsync("tcp1");
        await rig.Comm.SendAsync("tcp1", "ping"u8.ToArray());
        var reply = await rig.Comm.ReceiveAsync("tcp1");
        // A listen without a token, still waiting, ends when the channel is disconnected.
        var listen = rig.Comm.ListenAsync("tcp1");
        await rig.Comm.DisconnectAsync("tcp1");

        Assert.Equal("ping", Encoding.ASCII.GetString(reply));
        // WaitAsync caps the wait at 3 s. A listen that never ends then fails with
        // TimeoutException, which is not an OperationCanceledException, instead of hanging the
        // test.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listen.WaitAsync(TimeSpan.FromSeconds(3)));
        Assert.False(rig.Comm.IsChannelConnected("tcp1"));
        lock (states)
        {
            // The handler can run on a thread other than the test's, so the list is locked both
            // here and where it is checked.
            Assert.True(states[0]);
            Assert.False(states[^1]);
        }
    }

    [Fact]
    public async Task TcpChannel_PeerCloses_ChannelReportsDisconnected()
    {
        // The echo is not in a using block because the test disposes it itself to close the far
        // end of the connection.
        var echo = new Echo();
        using var rig = CommRig.Create(("tcp1", $"tcp://127.0.0.1:{echo.StartTcp()}"));
        var down = new TaskCompletionSource();
        // TrySetResult tolerates more than one disconnected event.
        rig.Comm.ConnectionStateChanged += e => { if (!e.IsConnected) down.TrySetResult(); };
        await rig.Comm.ConnectAsync("tcp1");

        // The channel has to notice the closed peer on its own; the test makes no call on it
        // before waiting.
        echo.Dispose();
        await down.Task.WaitAsync(TimeSpan.FromSeconds(3));

        Assert.False(rig.Comm.IsChannelConnected("tcp1"));
        // Once the peer has gone, a send throws instead of reconnecting.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Comm.SendAsync("tcp1", [1]));
        Assert.Contains("未连接", ex.Message);
    }

    [Fact]
    public async Task SerialChannel_SendAndListen_OverPtyPair()
    {
        using var pty = PtyPair.Start();
        using var echo = new Echo();
        // The echo serves the B end of the pair and the channel opens the A end, so bytes sent on
        // the channel come back to it.
        echo.StartSerial(pty.B);
        using var rig = CommRig.Create(("com1", $"serial://{pty.A}?baud=19200&timeoutMs=2000"));

        await rig.Comm.ConnectAsync("com1");
        await rig.Comm.SendAsync("com1", "hello"u8.ToArray());
        using var cts = new CancellationTokenSource(3000);
        var received = new List<byte>();
        // Serial data can arrive in several pieces, so ListenAsync is called until all five bytes
        // of "hello" have been collected. The one 3 s token ends the loop with a cancellation if
        // they never come.
        while (received.Count < 5)
        {
            received.AddRange(await rig.Comm.ListenAsync("com1", cts.Token));
        }

        await rig.Comm.DisconnectAsync("com1");
        Assert.Equal("hello", Encoding.ASCII.GetString(received.ToArray()));
    }

    [Fact]
    public async Task TestConnection_SucceedsForEachKind()
    {
        using var echo = new Echo();
        using var slave = new ModbusSlave();
        using var pty = PtyPair.Start();
        using var rig = CommRig.Create();

        // TestConnectionAsync throws on failure, so getting through all four calls, one per
        // scheme, is the assertion. The serial and Modbus RTU calls both open the same A end of
        // the pair.
        await rig.Comm.TestConnectionAsync($"tcp://127.0.0.1:{echo.StartTcp()}");
        await rig.Comm.TestConnectionAsync($"modbus-tcp://127.0.0.1:{slave.StartTcp()}?slave=1");
        await rig.Comm.TestConnectionAsync($"serial://{pty.A}?baud=9600");
        await rig.Comm.TestConnectionAsync($"modbus-rtu://{pty.A}?baud=9600&rtsEnable=false");
    }

    /// <summary>
    /// The cases are a refused connection, an unknown scheme, an unparsable string, a query
    /// parameter the scheme does not know (for tcp and modbus-tcp), a slave id of 300 and an
    /// unknown parity value.
    /// </summary>
    [Theory]
    [InlineData("tcp://127.0.0.1:{closed}?connectTimeoutMs=1000", "连接测试失败")]
    [InlineData("ftp://127.0.0.1:21", "不支持的协议: ftp")]
    [InlineData("not a connection string", "连接串格式无效")]
    [InlineData("tcp://127.0.0.1:5000?retries=3", "不支持的参数: retries")]
    [InlineData("modbus-tcp://127.0.0.1:502?byteOrder=BigEndian", "不支持的参数: byteOrder")]
    [InlineData("modbus-tcp://127.0.0.1:502?slave=300", "超出范围")]
    [InlineData("serial://COM1?parity=sometimes", "parity 的值无效")]
    public async Task TestConnection_BadConnectionString_FailsWithServiceMessage(string connectionString, string message)
    {
        // Listening on port 0 takes a free port from the OS. Stopping at once leaves a port that
        // refuses connections, and it replaces {closed} in the first case.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var rig = CommRig.Create();

        // ThrowsAnyAsync accepts any exception type, because parse errors and connection failures
        // need not share one; only the message is compared.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => rig.Comm.TestConnectionAsync(connectionString.Replace("{closed}", closedPort.ToString())));

        Assert.Contains(message, ex.Message);
    }

    [Theory]
    [InlineData(ProtocolType.Tcp)]
    [InlineData(ProtocolType.Com)]
    [InlineData(ProtocolType.ModbusTcp)]
    [InlineData(ProtocolType.ModbusRtu)]
    public async Task EditorConnectionString_IsAcceptedByTheService(ProtocolType protocol)
    {
        using var rig = CommRig.Create();
        await rig.Participant.InitializeAsync(CancellationToken.None);
        var item = new ChannelCfgItem { Key = "Comm1", Name = "editor channel", ProtocolType = protocol };

        // The connection string that a fresh editor item builds for its default settings must pass
        // the service's rules. Reading it back shows it is stored unchanged.
        rig.Comm.UpsertChannelDef(new CommChannelDef { Key = item.Key, Name = item.Name, ConnectionString = item.BuildConnectionString() });

        // The rig starts with no channels, so the upserted one is the only definition.
        Assert.Equal(item.BuildConnectionString(), rig.Comm.GetChannelDefinitions().Single().ConnectionString);
    }

    [Fact]
    public async Task ModbusTcp_RawAndTypedReadWrite_ExceptionReplyIsAnError()
    {
        using var slave = new ModbusSlave();
        using var rig = CommRig.Create(("mb1", $"modbus-tcp://127.0.0.1:{slave.StartTcp()}?slave=1&timeoutMs=2000"));
        await rig.Comm.ConnectAsync("mb1");

        // Four raw bytes fill two registers from address 0. Reading a length of 2 with x=4 below
        // returns the same four bytes.
        rig.Comm.WriteModbus("mb1", "0", [0x12, 0x34, 0xAB, 0xCD]);
        // Typed writes take a comma-separated list. Two Float values go from address 10 and are
        // read back below under the type name Real.
        rig.Comm.WriteModbusTyped("mb1", "10", "Float", "1.5,-2");
        // The x= prefix selects the function code. Writing with 5 and reading with 2 at address 20
        // must reach the same bit.
        rig.Comm.WriteModbusTyped("mb1", "x=5;20", "Bool", true);

        Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, rig.Comm.ReadModbus("mb1", "x=4;0", 2));
        Assert.Equal(new[] { 1.5f, -2f }, rig.Comm.ReadModbusTyped("mb1", "10", "Real", 2));
        Assert.Equal(true, rig.Comm.ReadModbusTyped("mb1", "x=2;20", "Bool", 1));
        // Address 9999 is outside what the slave serves. Its Modbus exception reply, code 02
        // (illegal data address), surfaces as InvalidOperationException.
        var ex = Assert.Throws<InvalidOperationException>(() => rig.Comm.ReadModbus("mb1", "9999", 2));
        Assert.Contains("异常码 02", ex.Message);
    }

    /// <summary>The connection-string flags, seen in the slave's registers 0 and 1.</summary>
    [Theory]
    [InlineData("dataFormat=ABCD", "0", "DInt", "287454020", "11223344")]
    [InlineData("dataFormat=BADC", "0", "DInt", "287454020", "22114433")]
    [InlineData("dataFormat=CDAB", "0", "DInt", "287454020", "33441122")]
    [InlineData("dataFormat=DCBA", "0", "DInt", "287454020", "44332211")]
    [InlineData("addressStartWithZero=false", "1", "Int16", "-2", "FFFE0000")]
    [InlineData("isStringReverse=true", "0", "String", "ABCD", "42414443")]
    [InlineData("isCheckMessageId=true", "s=1;0", "UInt16", "4660", "12340000")]
    public async Task ModbusTcp_ConnectionStringFlags_ShapeTheRegisters(string option, string address, string type, string value, string registers)
    {
        using var slave = new ModbusSlave();
        using var rig = CommRig.Create(("mb1", $"modbus-tcp://127.0.0.1:{slave.StartTcp()}?{option}"));
        await rig.Comm.ConnectAsync("mb1");

        // 287454020 is 0x11223344. ABCD keeps bytes 11 22 33 44, BADC swaps the bytes within each
        // register, CDAB swaps the two registers, and DCBA reverses all four. With
        // addressStartWithZero=false, address 1 means register 0, and -2 there is FFFE.
        rig.Comm.WriteModbusTyped("mb1", address, type, value);

        // Handle is given a raw request PDU: function 3, start 0, count 2 as big-endian 16-bit
        // fields. Skipping the reply's function and byte-count bytes leaves the four register
        // bytes, shown as hex.
        Assert.Equal(registers, Convert.ToHexString(slave.Handle([3, 0, 0, 0, 2]).AsSpan(2)));
        // The string type is read with length 4 and the others with 1. Comparing text forms lets
        // one check cover every type.
        Assert.Equal(value, Convert.ToString(rig.Comm.ReadModbusTyped("mb1", address, type, type == "String" ? 4 : 1)));
    }

    [Fact]
    public async Task ModbusRtu_TypedReadWrite_ExceptionReplyIsAnError()
    {
        using var pty = PtyPair.Start();
        using var slave = new ModbusSlave();
        slave.StartSerial(pty.B);
        using var rig = CommRig.Create(("rtu1", $"modbus-rtu://{pty.A}?slave=1&timeoutMs=2000&rtsEnable=false"));
        await rig.Comm.ConnectAsync("rtu1");

        // The two Int16 values -7 and 8 land in registers 5 and 6.
        rig.Comm.WriteModbusTyped("rtu1", "5", "Int16", "-7,8");
        rig.Comm.WriteModbus("rtu1", "x=6;7", [0x00, 0x2A]);

        Assert.Equal(new short[] { -7, 8 }, rig.Comm.ReadModbusTyped("rtu1", "5", "Int16", 2));
        // Here the length 1 counts one register, which returns two bytes.
        Assert.Equal(new byte[] { 0x00, 0x2A }, rig.Comm.ReadModbus("rtu1", "x=4;7", 1));
        // A read of 126 registers is above the Modbus limit of 125, so the slave answers with
        // exception code 03 (illegal data value).
        var ex = Assert.Throws<InvalidOperationException>(() => rig.Comm.ReadModbus("rtu1", "0", 126));
        Assert.Contains("异常码 03", ex.Message);
    }

    [Fact]
    public async Task ModbusRtuDebugViewModel_EachFunctionCode_AgainstTheSlave()
    {
        using var pty = PtyPair.Start();
        using var slave = new ModbusSlave();
        slave.StartSerial(pty.B);
        // The view model is built directly with a log and a port name, outside the rig's
        // container.
        var vm = new ModbusRtuDebugViewModel(new PlcHost.NullLog()) { PortName = pty.A, SlaveId = 1 };

        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);
        // Codes 5, 6, 15 and 16 go through the write command and every other code through the read
        // command. The result joins the newest debug entry's Detail and RequestFrame with a colon,
        // so each assert checks both the outcome and the values.
        async Task<string> Run(int code, string address, string valueOrLength, string type = "Int")
        {
            vm.Address = address;
            vm.SelectedDataType = type;
            if (code is 5 or 6 or 15 or 16)
            {
                vm.SelectedWriteFunctionCodeItem = vm.WriteFunctionCodeItems.Single(i => (int)i.Code == code);
                vm.WriteValue = valueOrLength;
                await vm.WriteCommand.ExecuteAsync(null);
            }
            else
            {
                vm.SelectedReadFunctionCodeItem = vm.ReadFunctionCodeItems.Single(i => (int)i.Code == code);
                vm.ReadLength = valueOrLength;
                await vm.ReadCommand.ExecuteAsync(null);
            }

            var entry = vm.DebugEntries[^1];
            return $"{entry.Detail}:{entry.RequestFrame}";
        }

        Assert.Equal("写入成功:-5", await Run(6, "0", "-5"));
        // Bad input is reported and not written (register 0 still reads -5 below).
        Assert.Equal("写入失败:地址无效: abc", await Run(6, "abc", "7"));
        // 7,x fails parsing as a list of register values, so nothing is sent.
        Assert.Equal("值无效:寄存器值必须为整数", await Run(16, "0", "7,x"));
        // Coil writes accept only true/false words, so 1,0,1 is rejected before sending.
        Assert.Equal("值无效:线圈值必须为 true/false", await Run(15, "4", "1,0,1"));
        Assert.Equal("写入成功:1,2,3,4", await Run(16, "1", "1,2,3,4"));
        Assert.Equal("读取成功:-5,1", await Run(3, "0", "2"));
        // Registers 2 and 3 hold 2 and 3 from the multi-register write. 196610 is 3×65536+2, so
        // the view model's DInt takes the second register as the high word.
        Assert.Equal("读取成功:196610", await Run(3, "x=3;2", "1", "DInt"));
        // Function 4 from address 1 returns the values written to holding registers 1 and 2, so
        // the slave serves both from one table.
        Assert.Equal("读取成功:1,2", await Run(4, "1", "2"));
        Assert.Equal("写入成功:true", await Run(5, "3", "true"));
        Assert.Equal("写入成功:true,false,true", await Run(15, "4", "true,false,true"));
        // Coil 3 comes from the single write and coils 4 to 6 from true,false,true. Coils 0 to 6
        // therefore read F,F,F,T,T,F,T; the rejected 1,0,1 write changed nothing.
        Assert.Equal("读取成功:False,False,False,True,True,False,True", await Run(1, "0", "7"));
        // Discrete inputs 3 and 4 read the same bits as coils 3 and 4.
        Assert.Equal("读取成功:True,True", await Run(2, "3", "2"));
        Assert.Equal("读取失败:Modbus 异常响应: 功能码 03, 异常码 02 (非法数据地址)", await Run(3, "9999", "2"));

        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
    }

    [Fact]
    public async Task EditorSave_ThenStop_ModbusChannelSurvivesRestart()
    {
        using var rig = CommRig.Create(("tcp1", "tcp://127.0.0.1:5000"));
        var participant = rig.Participant;
        await participant.InitializeAsync(CancellationToken.None);
        // What the editor's catalog saves (its WPF part does not load here): every channel with its
        // connection string built by the channel item.
        var added = new ChannelCfgItem { Key = "Comm2", Name = "rtu", ProtocolType = ProtocolType.ModbusRtu };
        var edit = rig.Document.BeginEdit();
        // CommOptions is replaced whole, keeping the existing channels and appending the editor's
        // one.
        edit.Definition.Communication = new CommOptions
        {
            Channels = [.. edit.Definition.Communication.Channels!, new CommChannelDef { Key = added.Key, Name = added.Name, ConnectionString = added.BuildConnectionString() }]
        };
        rig.Document.Save(edit);

        // The service was initialized with tcp1 only. If stopping wrote back a list without Comm2,
        // the assertion below would fail.
        await participant.StopAsync(CancellationToken.None);
        // Reopen builds a new container over the same file without rewriting it.
        using var restarted = CommRig.Reopen(rig.Path);
        await restarted.Participant.InitializeAsync(CancellationToken.None);

        // Sorting makes the check independent of the order in the file.
        Assert.Equal(new[] { added.Key, "tcp1" }, restarted.Comm.GetChannelDefinitions().Select(d => d.Key).OrderBy(k => k));
    }

    [Fact]
    public async Task Stop_SavesChannelsChangedThroughTheService()
    {
        using var rig = CommRig.Create(("tcp1", "tcp://127.0.0.1:5000"));
        var edit = rig.Document.BeginEdit();
        // The file's default channel is set to tcp1 before the service starts.
        edit.Definition.Communication = new CommOptions { Channels = edit.Definition.Communication.Channels, DefaultChannel = "tcp1" };
        rig.Document.Save(edit);
        await rig.Participant.InitializeAsync(CancellationToken.None);
        // These changes are made only through the service; the document is not touched.
        rig.Comm.UpsertChannelDef(new CommChannelDef { Key = "tcp2", ConnectionString = "tcp://127.0.0.1:5001" });
        await rig.Comm.RemoveChannelDefAsync("tcp1");

        await rig.Participant.StopAsync(CancellationToken.None);

        // A new MachineDefinitionFile reads what is on disk, not the rig's document in memory.
        var saved = new MachineDefinitionFile(rig.Path).Capture().Communication;
        Assert.Equal("tcp2", saved.Channels!.Single().Key);
        // The saved default named the removed channel; the service's current default replaces it.
        Assert.Equal("tcp2", saved.DefaultChannel);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task EditorTestConnection_PlcChannel_GoesThroughThePlcFactory(bool listening)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // With listening false the port is closed again, so the test connection is refused.
        if (!listening) listener.Stop();
        using var rig = CommRig.Create();
        var channel = new ChannelCfgItem { Key = "Comm1", ProtocolType = ProtocolType.Plc, Host = "127.0.0.1", Port = port };
        var vm = new ChannelEditViewModel(channel, new PlcDriverRegistry(), rig.Container.Resolve<PlcChannelResolver>(), rig.Comm, new PlcHost.NullLog());

        // The command finishes asynchronously. The loop polls TestResult, null until a result is
        // set, every 20 ms for up to 5 s.
        vm.TestConnectionCommand.Execute(null);
        var clock = Stopwatch.StartNew();
        while (vm.TestResult is null && clock.ElapsedMilliseconds < 5000) await Task.Delay(20);
        // The listener is stopped only after the result, so the attempt could still be accepted.
        listener.Stop();

        // TestResult must be true exactly when something listened on the port.
        Assert.Equal(listening, vm.TestResult);
    }

    /// <summary>The module registered into a fresh container over a machine file of its own.</summary>
    private sealed class CommRig : IDisposable
    {
        /// <summary>
        /// The container reads the machine file at the given path, so Create writes that file
        /// before calling here.
        /// </summary>
        private CommRig(string path)
        {
            Path = path;
            Container = PlcHost.Start(path);
            Document = Container.Resolve<IMachineDocument>();
            Comm = Container.Resolve<CommService>();
            // Single requires the module to register exactly one runtime participant.
            Participant = Container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().Single();
        }

        public string Path { get; }
        public ContainerExtension Container { get; }
        public IMachineDocument Document { get; }
        public CommService Comm { get; }
        public ISdmRuntimeParticipant Participant { get; }

        /// <summary>
        /// The machine JSON is built by string formatting, with keys and connection strings
        /// inserted unescaped, so they must not contain quotes or backslashes. With no channels it
        /// writes an empty Channels array.
        /// </summary>
        public static CommRig Create(params (string Key, string ConnectionString)[] channels)
        {
            // A new GUID name gives each rig its own file.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"comm-{Guid.NewGuid():N}.json");
            var entries = channels.Select(c => $"{{\"Key\":\"{c.Key}\",\"Name\":\"{c.Key}\",\"ConnectionString\":\"{c.ConnectionString}\"}}");
            File.WriteAllText(path, $"{{\"Communication\":{{\"Channels\":[{string.Join(',', entries)}]}}}}");
            return new CommRig(path);
        }

        public static CommRig Reopen(string path) => new(path);

        /// <summary>
        /// The container is disposed before its file is deleted.
        /// </summary>
        public void Dispose()
        {
            Container.Dispose();
            File.Delete(Path);
        }
    }
}
