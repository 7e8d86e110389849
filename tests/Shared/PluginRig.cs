using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;

namespace Plugin.Device.Tests;

/// <summary>
/// A device plug-in's module wired as the host wires it: a machine file, the module's registrations,
/// and its runtime participant initialized; the device stand-in it talks to goes with it.
/// </summary>
internal abstract class PluginRig<TDevice> : IDisposable where TDevice : IDisposable
{
    private readonly string _machineFile = Path.GetTempFileName();

    protected PluginRig(TDevice device)
    {
        Device = device;
    }

    public TDevice Device { get; }

    public ContainerExtension Container { get; } = new();

    public ListLog Log { get; } = new();

    private IEnumerable<ISdmRuntimeParticipant> Participants => Container.Resolve<IEnumerable<ISdmRuntimeParticipant>>();

    /// <summary>Writes the machine file and registers the log, the machine definition and the module.</summary>
    protected void Wire(string machineJson, IModule module)
    {
        File.WriteAllText(_machineFile, machineJson);
        Container.RegisterInstance(typeof(ILogService), Log);
        Container.RegisterInstance(typeof(IActiveMachineDefinition), new MachineDefinitionFile(_machineFile));
        module.RegisterTypes(Container);
    }

    protected static async Task<TRig> InitializeAsync<TRig>(TRig rig) where TRig : PluginRig<TDevice>
    {
        foreach (var participant in rig.Participants)
        {
            await participant.InitializeAsync(CancellationToken.None);
        }
        return rig;
    }

    /// <summary>Stops every runtime participant, as the host does at exit.</summary>
    public async Task StopAsync()
    {
        foreach (var participant in Participants)
        {
            await participant.StopAsync(CancellationToken.None);
        }
    }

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
