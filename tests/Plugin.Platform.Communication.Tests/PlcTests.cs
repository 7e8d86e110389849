/*
 * Sets up the communication module as the host does and checks its PLC path. PlcHost writes a
 * temporary machine file with PLC1 aimed at a PlcListener and PLC2 at a closed port, then
 * registers a log and the machine definition before the module's own registrations. PlcTests gets
 * a new PlcHost for each test through its field and disposes it afterwards. The tests check the
 * registrations, typed reads and writes through IPlcNodeService, session reuse and replacement in
 * PlcSessionManager, the client factory's drivers, and the editor's channels surviving a restart.
 */
using System.Text.Json;
using Devices;
using Plugin.Platform.Communication;
using Plugin.Platform.Communication.Models;
using Plugin.Platform.Communication.Services;
using Plugin.Platform.Communication.Wpf.ViewModels;
using Prism.Ioc;
using SDM.Communication.Abstractions;
using SDM.Communication.Plc;
using SDM.Core.Abstractions;
using SDM.Core.Cfg.Options;
using SDM.Flow.Abstractions;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;

namespace Plugin.Platform.Communication.Tests;

/// <summary>The communication plug-in as the host loads it: a machine file with PLC channels, the module's
/// registrations in a container, a PLC listener on a free port.</summary>
public sealed class PlcHost : IDisposable
{
    /// <summary>
    /// The listener starts first so its port can go into PLC1's connection string. The file is
    /// finished before the container is built over it.
    /// </summary>
    public PlcHost()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"machine-{Guid.NewGuid():N}.json");
        Plc = new PlcListener();
        var port = Plc.Start();
        // PLC2 points at a port nothing listens on (a free one, closed again).
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var deadPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The anonymous object's only property, Communication, becomes the file's top-level key.
        File.WriteAllText(Path, JsonSerializer.Serialize(new
        {
            Communication = new CommOptions
            {
                Channels =
                [
                    PlcDef("PLC1", port, "siemens-s7-1200", "siemens", "s7-1200"),
                    PlcDef("PLC2", deadPort, "mitsubishi-mc-net", "mitsubishi", "mc-qna-3e"),
                ],
            },
        }));
        Container = Start(Path);
    }

    public string Path { get; }

    public PlcListener Plc { get; }

    public ContainerExtension Container { get; }

    public T Get<T>() => Container.Resolve<T>();

    /// <summary>
    /// The driver key goes into the connection string's query. Brand, model, the Plc protocol type
    /// and 3000 ms connect and receive timeouts go into Metadata.
    /// </summary>
    public static CommChannelDef PlcDef(string key, int port, string driver, string brand, string model) => new()
    {
        Key = key,
        Name = key,
        ConnectionString = $"plc://127.0.0.1:{port}?driver={driver}",
        Metadata = new() { ["ProtocolType"] = "Plc", ["BrandKey"] = brand, ["ModelKey"] = model, ["ConnectTimeoutMs"] = "3000", ["ReceiveTimeoutMs"] = "3000" },
    };

    /// <summary>What the host does: its services, then the module's registrations.</summary>
    public static ContainerExtension Start(string path)
    {
        var container = new ContainerExtension();
        var definition = new MachineDefinitionFile(path);
        container.RegisterInstance(typeof(ILogService), new NullLog());
        container.RegisterInstance(typeof(IActiveMachineDefinition), definition);
        container.RegisterInstance(typeof(IMachineDocument), definition);
        new CommunicationModule().RegisterTypes(container);
        return container;
    }

    /// <summary>
    /// The container goes first, so nothing still holds a PLC session when the listener and file
    /// go.
    /// </summary>
    public void Dispose()
    {
        Container.Dispose();
        Plc.Dispose();
        File.Delete(Path);
    }

    /// <summary>
    /// Discards every message, for tests that only need an ILogService.
    /// </summary>
    internal sealed class NullLog : ILogService
    {
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception? exception = null) { }
    }
}

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own PlcHost, listener and
/// machine file.
/// </summary>
public sealed class PlcTests : IDisposable
{
    private readonly PlcHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Module_registers_services_and_runtime_participant()
    {
        // The concrete service and its interface must resolve to one instance.
        Assert.Same(_host.Get<CommService>(), _host.Get<ICommService>());
        Assert.IsType<CommunicationSystem>(_host.Get<ICommunicationSystem>());
        var participant = Assert.Single(_host.Get<IEnumerable<ISdmRuntimeParticipant>>());
        Assert.Equal("Plugin.Platform.Communication", participant.Descriptor.Id);

        var channels = _host.Get<IPlcNodeService>().GetChannels();
        // Channels come back in the order the machine file lists them.
        Assert.Equal(["PLC1", "PLC2"], channels.Select(c => c.ChannelKey));
        Assert.Equal("siemens-s7-1200", channels[0].DriverKey);
        Assert.Equal("s7-1200", channels[0].ModelKey);
    }

    /// <summary>
    /// Each value is written as text and read back typed: Int as short, DInt as int, Real as float.
    /// </summary>
    [Theory]
    [InlineData("Bool", "M0.1", "true", true)]
    [InlineData("Int", "D100", "-1234", (short)-1234)]
    [InlineData("DInt", "D200", "70000", 70000)]
    [InlineData("Real", "D300", "1.5", 1.5f)]
    [InlineData("String", "DB1.10", "HELLO", "HELLO")]
    public void Node_service_writes_and_reads_back_each_data_type(string dataType, string address, string value, object expected)
    {
        var plc = _host.Get<IPlcNodeService>();

        // Nobody connected PLC1: the write connects on demand.
        plc.Write("PLC1", new PlcWriteItemDef { DataType = dataType, Address = address }, value);

        // The lower-case key still finds PLC1, so channel keys are matched without regard to case.
        Assert.True(plc.IsConnected("plc1"));
        Assert.Equal(expected, plc.Read("PLC1", new PlcReadItemDef { DataType = dataType, Address = address, Length = 8 }));
    }

    [Fact]
    public async Task Sessions_are_reused_while_healthy_and_replaced_when_not()
    {
        var plc = _host.Get<IPlcNodeService>();
        var sessions = _host.Get<PlcSessionManager>();
        var item = new PlcReadItemDef { DataType = "Int", Address = "D1" };
        await plc.ConnectAsync("PLC1");
        // GetRequiredChannel returns the current session object, which the test keeps to compare
        // identity.
        var first = sessions.GetRequiredChannel("PLC1");
        plc.Write("PLC1", new PlcWriteItemDef { DataType = "Int", Address = "D1" }, 7);

        // A second connect while the session is healthy keeps the same object.
        await plc.ConnectAsync("PLC1");
        Assert.Same(first, sessions.GetRequiredChannel("PLC1"));

        // The PLC drops the session: it is no longer healthy, and the next read opens a new one.
        _host.Plc.CloseSessions();
        // The session notices the drop asynchronously, so its health is polled for up to 2 s.
        Assert.True(SpinWait.SpinUntil(() => !first.IsHealthy, 2000));
        Assert.False(plc.IsConnected("PLC1"));
        // The read reconnects on demand and still gets 7, because the value lives in the listener,
        // not in the session.
        Assert.Equal((short)7, plc.Read("PLC1", item));
        Assert.NotSame(first, sessions.GetRequiredChannel("PLC1"));

        await plc.DisconnectAsync("PLC1");
        Assert.False(plc.IsConnected("PLC1"));
        // After the disconnect no session remains, and GetRequiredChannel throws instead of
        // opening one.
        Assert.Throws<InvalidOperationException>(() => sessions.GetRequiredChannel("PLC1"));
    }

    [Fact]
    public async Task Concurrent_connects_keep_one_session_and_release_the_others()
    {
        // A PLC that only counts connections: after the disconnect, every one it accepted is closed.
        var peer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // The listener never accepts during the test, so connections wait in its backlog.
        peer.Start();
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"machine-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Communication = new CommOptions { Channels = [PlcHost.PlcDef("PLC9", ((System.Net.IPEndPoint)peer.LocalEndpoint).Port, "siemens-s7-1200", "siemens", "s7-1200")] },
        }));
        using (var container = PlcHost.Start(path))
        {
            var sessions = container.Resolve<PlcSessionManager>();
            // Eight connects start at once. The session manager keeps one session and must close
            // every surplus connection.
            await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => sessions.ConnectAsync("PLC9")).ToList());
            await sessions.DisconnectAsync("PLC9");
        }

        File.Delete(path);
        // Pending reports the queued connections, and each is accepted and checked.
        while (peer.Pending())
        {
            // Closed: readable within 2 s with nothing to read.
            using var accepted = peer.AcceptTcpClient();
            Assert.True(accepted.Client.Poll(2_000_000, System.Net.Sockets.SelectMode.SelectRead) && accepted.Available == 0);
        }
        peer.Stop();
    }

    [Theory]
    [InlineData("NOPE", "Int", "does not exist")]
    [InlineData("PLC1", "LReal", "LReal")]
    [InlineData("PLC2", "Int", "127.0.0.1")]
    public void Node_service_mistakes_throw_and_leave_no_session(string channel, string dataType, string message)
    {
        var plc = _host.Get<IPlcNodeService>();

        var read = Assert.Throws<InvalidOperationException>(() => plc.Read(channel, new PlcReadItemDef { DataType = dataType, Address = "D100" }));
        var write = Assert.Throws<InvalidOperationException>(() => plc.Write(channel, new PlcWriteItemDef { DataType = dataType, Address = "D100" }, 1));

        Assert.Contains(message, read.Message);
        Assert.Contains(message, write.Message);
        // For PLC1 the connection is made before LReal is rejected, and it stays open. The unknown
        // channel and the unreachable PLC2 leave no session.
        Assert.Equal(channel == "PLC1", plc.IsConnected(channel));
    }

    [Fact]
    public void Client_factory_serves_every_registered_driver_and_refuses_others()
    {
        var factory = _host.Get<PlcClientFactory>();
        // No PLC answers on port 1, so no created channel may report itself healthy.
        var options = new PlcConnectionOptions { Host = "127.0.0.1", Port = 1 };

        foreach (var model in _host.Get<PlcDriverRegistry>().Models)
        {
            using var channel = factory.CreateChannel(model.DriverKey, options);
            Assert.False(channel.IsHealthy);
        }

        // A driver key outside the registry is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => factory.CreateChannel("acme-plc", options));
    }

    [Fact]
    public async Task Channels_the_editor_saved_are_loaded_after_a_restart()
    {
        var participant = _host.Get<ISdmRuntimeParticipant>();
        await participant.InitializeAsync(default);

        // The settings editor: a PLC channel whose brand, model and driver follow each other, saved
        // to the machine document the way the channel catalog writes it.
        var item = new ChannelCfgItem { Key = "PLC3", Name = "Press PLC", ProtocolType = ProtocolType.Plc, Port = 5001 };
        var editor = new ChannelEditViewModel(item, _host.Get<PlcDriverRegistry>(), _host.Get<PlcChannelResolver>(), _host.Get<ICommService>(), _host.Get<ILogService>());
        // Setting the brand makes the item choose a model and driver for it: fins-tcp and
        // omron-fins-tcp for omron.
        item.BrandKey = "omron";
        Assert.Equal(("fins-tcp", "omron-fins-tcp"), (item.ModelKey, item.DriverKey));
        // Picking the cip model in the editor moves the item's driver to omron-cip.
        editor.SelectedPlcModel = editor.PlcModels.Single(m => m.ModelKey == "cip");
        Assert.Equal("omron-cip", item.DriverKey);
        // A TCP channel (which keeps the default brand and model keys) switched to PLC gets the
        // brand's models, with its model selected.
        var switched = new ChannelCfgItem { Key = "PLC4" };
        var switchedEditor = new ChannelEditViewModel(switched, _host.Get<PlcDriverRegistry>(), _host.Get<PlcChannelResolver>(), _host.Get<ICommService>(), _host.Get<ILogService>());
        switched.ProtocolType = ProtocolType.Plc;
        Assert.Equal("s7-1200", switchedEditor.SelectedPlcModel?.ModelKey);
        // The editor lists the siemens models, the brand the switched channel kept.
        Assert.Equal(_host.Get<PlcDriverRegistry>().GetModels("siemens"), switchedEditor.PlcModels);

        var document = _host.Get<IMachineDocument>();
        var edit = document.BeginEdit();
        var comm = edit.Definition.Communication;
        // Station 3 travels in Metadata and comes back below as Options.Station.
        comm.Channels!.Add(new CommChannelDef
        {
            Key = item.Key,
            Name = item.Name,
            ConnectionString = item.BuildConnectionString(),
            Metadata = new() { ["BrandKey"] = item.BrandKey, ["ModelKey"] = item.ModelKey, ["Station"] = "3" },
        });
        edit.Definition.Communication = comm;
        document.Save(edit);
        await participant.StopAsync(default);

        // A second container is built over the same file while the first host is still alive.
        using var restarted = PlcHost.Start(_host.Path);
        var saved = restarted.Resolve<PlcChannelResolver>().GetChannel("plc3");
        Assert.Equal(("Press PLC", "omron", "cip", "omron-cip"), (saved.Name, saved.BrandKey, saved.ModelKey, saved.DriverKey));
        Assert.Equal(("127.0.0.1", 5001, 3), (saved.Options.Host, saved.Options.Port, saved.Options.Station));
        Assert.Equal("CIP EtherNet/IP", saved.Model!.DisplayName);
        // The count of three is PLC1, PLC2 and the saved PLC3; PLC4 was never saved.
        Assert.Equal(3, restarted.Resolve<IPlcNodeService>().GetChannels().Count);
    }
}
