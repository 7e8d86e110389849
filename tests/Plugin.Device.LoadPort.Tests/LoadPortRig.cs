using Plugin.Device.LoadPort.Services;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SmifStandIn = Devices.RorzeSmifLoadPort;

namespace Plugin.Device.LoadPort.Tests;

/// <summary>
/// The load port module wired as the host wires it: a machine file with a simulated load port (SIM)
/// and a Rorze SMIF load port (SMIF) on a SMIF stand-in listening on a free port, the module's
/// registrations, and its runtime participant initialized.
/// </summary>
internal sealed class LoadPortRig : IDisposable
{
    private readonly string _machineFile = Path.GetTempFileName();

    private LoadPortRig(bool carrierPresent)
    {
        Device = new SmifStandIn { CarrierPresent = carrierPresent, MoveMs = 20, MapPattern = "10EW1" };
        var port = Device.Start();
        File.WriteAllText(_machineFile, $$"""
            { "Device": { "LoadPort": { "LoadPorts": [
              { "DeviceId": "SIM", "Protocol": "Simulated", "SlotCount": 5, "SimActionDelayMs": 5,
                "SimMapPattern": "11001", "SimCarrierId": "SIM-CST" },
              { "DeviceId": "SMIF", "Protocol": "RorzeSmif", "SlotCount": 5, "CommandTimeoutMs": 3000,
                "Transport": { "Host": "127.0.0.1", "Port": {{port}} },
                "Smif": { "Address": "07", "QueryTimeoutMs": 2000 } } ] } } }
            """);
        Container.RegisterInstance(typeof(ILogService), Log);
        Container.RegisterInstance(typeof(IActiveMachineDefinition), new MachineDefinitionFile(_machineFile));
        new LoadPortModule().RegisterTypes(Container);
    }

    public SmifStandIn Device { get; }

    public ContainerExtension Container { get; } = new();

    public ListLog Log { get; } = new();

    public ILoadPortRegistry Registry => Container.Resolve<ILoadPortRegistry>();

    public static async Task<LoadPortRig> StartAsync(bool carrierPresent = true)
    {
        var rig = new LoadPortRig(carrierPresent);
        foreach (var participant in rig.Participants)
        {
            await participant.InitializeAsync(CancellationToken.None);
        }
        return rig;
    }

    public IEnumerable<ISdmRuntimeParticipant> Participants => Container.Resolve<IEnumerable<ISdmRuntimeParticipant>>();

    /// <summary>Creates the node through the container, as the host does, sets it up and runs it.</summary>
    public Task<FlowNodeResult> RunAsync<TNode>(string deviceId, Action<TNode>? setUp = null) where TNode : FlowNodeBase
    {
        var node = Container.Resolve<TNode>();
        typeof(TNode).GetProperty("DeviceId")!.SetValue(node, deviceId);
        setUp?.Invoke(node);
        return node.ExecuteAsync(new Context());
    }

    public void Dispose()
    {
        Container.Dispose();
        Device.Dispose();
        File.Delete(_machineFile);
    }

    private sealed class Context : IFlowContext
    {
    }
}

internal sealed class ListLog : ILogService
{
    public List<string> Lines { get; } = new();

    public void Debug(string message) => Add(message);

    public void Info(string message) => Add(message);

    public void Warn(string message) => Add(message);

    public void Error(string message, Exception? exception = null) => Add(message);

    private void Add(string message)
    {
        lock (Lines)
        {
            Lines.Add(message);
        }
    }
}
