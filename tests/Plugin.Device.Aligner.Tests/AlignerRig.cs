using Devices;
using Plugin.Device.Aligner;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;

namespace Plugin.Device.Aligner.Tests;

/// <summary>
/// The aligner module wired as the host wires it: a machine file with a simulated aligner (SIM) and a
/// JC48 aligner (JC) on a JC48 stand-in listening on a free port, the module's registrations, and its
/// runtime participant initialized.
/// </summary>
internal sealed class AlignerRig : IDisposable
{
    private readonly string _machineFile = Path.GetTempFileName();

    private AlignerRig(bool waferOnStage, string jcProtocol)
    {
        Device = new Jc48Aligner { WaferOnStage = waferOnStage, MotionMs = 30 };
        var port = Device.StartTcp();
        File.WriteAllText(_machineFile, $$"""
            { "Device": { "Aligner": { "Aligners": [
              { "DeviceId": "SIM", "Protocol": "Simulated", "SimActionDelayMs": 5 },
              { "DeviceId": "JC", "Protocol": "{{jcProtocol}}", "CommandTimeoutMs": 3000,
                "Transport": { "Host": "127.0.0.1", "Port": {{port}} },
                "Jc48": { "UnitId": 2, "StatusPollIntervalMs": 10, "StatusReplyTimeoutMs": 500 } } ] } } }
            """);
        Container.RegisterInstance(typeof(ILogService), Log);
        Container.RegisterInstance(typeof(IActiveMachineDefinition), new MachineDefinitionFile(_machineFile));
        new AlignerModule().RegisterTypes(Container);
    }

    public Jc48Aligner Device { get; }

    public ContainerExtension Container { get; } = new();

    public ListLog Log { get; } = new();

    public static async Task<AlignerRig> StartAsync(bool waferOnStage = true, string jcProtocol = "Jc48")
    {
        var rig = new AlignerRig(waferOnStage, jcProtocol);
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
        lock (Lines) Lines.Add(message);
    }
}
