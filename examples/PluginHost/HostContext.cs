/*
 * Holds the host's container and runs the plug-in startup sequence: host services are registered,
 * plug-in assemblies from the program folder are loaded, their auto-registered modules register
 * and then initialize, and the runtime participants pass through initialize, start and ready
 * phases. StopAsync walks the same participant list that StartAsync filled, and DisposeAsync
 * disposes the container, so StartAsync must run first for anything to be stopped.
 */
using System.Reflection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace PluginHost;

/// <summary>
/// The host's runtime: the container with the host's services, the plug-in assemblies beside the
/// program, their modules and runtime participants.
/// </summary>
internal sealed class HostContext : IAsyncDisposable
{
    /// <summary>
    /// Empty until StartAsync resolves the participants, so StopAsync called before StartAsync does
    /// nothing.
    /// </summary>
    private List<ISdmRuntimeParticipant> _participants = new();

    public HostContext(string machinePath) => MachinePath = machinePath;

    public string MachinePath { get; }

    public ContainerExtension Container { get; } = new();

    public ILogService Log { get; } = new ConsoleLogService();

    public IReadOnlyList<Assembly> PluginAssemblies { get; private set; } = Array.Empty<Assembly>();

    /// <summary>Registers the host's services, creates every [AutoRegister] module, and initializes and
    /// starts the runtime participants.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        Console.WriteLine($"machine definition: {MachinePath}");
        Container.RegisterInstance(typeof(ILogService), Log);
        // Each interface gets its own MachineDefinitionFile built from the same path.
        Container.RegisterInstance(typeof(IActiveMachineDefinition), new MachineDefinitionFile(MachinePath));
        Container.RegisterInstance(typeof(IMachineDocument), new MachineDefinitionFile(MachinePath));

        // Only files named Plugin.*.dll beside the program are loaded, excluding *.Tests, in
        // ordinal name order so that modules register in the same order every run.
        PluginAssemblies = Directory.GetFiles(AppContext.BaseDirectory, "Plugin.*.dll")
            .Where(f => !Path.GetFileNameWithoutExtension(f).EndsWith(".Tests", StringComparison.Ordinal))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f)))
            .ToList();
        // Candidates are concrete classes that implement IModule and carry [AutoRegister]; each
        // needs a public parameterless constructor for Activator.CreateInstance.
        var modules = PluginAssemblies.SelectMany(LoadableTypes)
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IModule).IsAssignableFrom(t)
                        && t.GetCustomAttribute<AutoRegisterAttribute>() is not null)
            .Select(t => (IModule)Activator.CreateInstance(t)!)
            .ToList();
        foreach (var module in modules)
        {
            module.RegisterTypes(Container);
            Console.WriteLine($"module registered: {module.GetType().FullName}");
        }
        // Initialization starts only after every module has registered, so OnInitialized may
        // resolve types registered by any module.
        foreach (var module in modules)
        {
            module.OnInitialized(Container);
        }

        // Resolved after all modules ran, so every registered participant is included, in the
        // container's order.
        _participants = Container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().ToList();
        // Every participant finishes InitializeAsync before any starts, and every one starts
        // before any gets OnApplicationReadyAsync; an exception stops the sequence where it
        // occurs.
        foreach (var participant in _participants)
        {
            await participant.InitializeAsync(ct);
        }
        foreach (var participant in _participants)
        {
            await participant.StartAsync(ct);
            Console.WriteLine($"runtime participant started: {participant.Descriptor.Id}");
        }
        foreach (var participant in _participants)
        {
            await participant.OnApplicationReadyAsync(ct);
        }
    }

    /// <summary>Stops the participants in reverse order; a failing one does not keep the others from stopping.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        foreach (var participant in Enumerable.Reverse(_participants))
        {
            try
            {
                await participant.StopAsync(ct);
                Console.WriteLine($"runtime participant stopped: {participant.Descriptor.Id}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"runtime participant {participant.Descriptor.Id} stop failed: {ex.Message}");
            }
        }
        // Cleared so that a second StopAsync stops nothing again.
        _participants.Clear();
    }

    /// <summary>The types of an assembly that load here (a WPF plug-in's views do not load on Linux).</summary>
    public static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // ex.Types has null entries for the types that failed; those are left out and the rest
            // are returned.
            return ex.Types.Where(t => t is not null)!;
        }
    }

    public ValueTask DisposeAsync()
    {
        Container.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>The host's log: one line a message on standard output.</summary>
internal sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Write("DEBUG", message);

    public void Info(string message) => Write("INFO ", message);

    public void Warn(string message) => Write("WARN ", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} ({exception.GetType().Name}: {exception.Message})");

    private static void Write(string level, string message)
    {
        // Locking Console.Out keeps each log line whole against other writers that lock the same
        // object.
        lock (Console.Out)
        {
            Console.WriteLine($"  [{level}] {message}");
        }
    }
}
