/*
 * Finds flow-node types by reflecting over the host's loaded plug-in assemblies, so a node is
 * found by its attribute key, created through the container and configured from text words
 * converted to each property's type. RunAsync executes one node with an empty flow context and
 * returns its Success flag, and ListAsync prints every key with its parameters.
 */
using System.Globalization;
using System.Reflection;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;

namespace PluginHost;

/// <summary>The node commands: create a flow node by its [FlowNode] key through the container, set its
/// [Param] properties from Name=Value words, run it and print its result and branch.</summary>
internal static class NodeCommands
{
    public static async Task<bool> RunAsync(HostContext host, string[] args, CancellationToken ct)
    {
        Console.WriteLine($"> node {string.Join(' ', args)}");
        try
        {
            if (args.Length == 0)
            {
                throw new ArgumentException("node needs a node key (see: nodes)");
            }
            // The key map is rebuilt on each call and matches keys ignoring case.
            if (!NodeTypes(host).TryGetValue(args[0], out var type))
            {
                throw new ArgumentException($"no node with key {args[0]} (see: nodes)");
            }
            // Resolving through the container lets the node's constructor receive registered
            // services.
            var node = (FlowNodeBase)host.Container.Resolve(type);
            // Assignments apply left to right, so a name given twice keeps its last value.
            foreach (var assignment in args[1..])
            {
                SetParam(node, assignment);
            }
            var result = await node.ExecuteAsync(new HostFlowContext(), ct);
            var output = result.Output is null ? "" : $", output {result.Output}";
            var message = result.Message is null ? "" : $": {result.Message}";
            Console.WriteLine($"  {(result.Success ? "Success" : "Failure")}, branch {result.BranchKey}{output}{message}");
            return result.Success;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Console.WriteLine($"  Error: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    public static Task<bool> ListAsync(HostContext host, string[] args, CancellationToken ct)
    {
        foreach (var (key, type) in NodeTypes(host).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var parameters = type.GetProperties()
                .Where(p => p.GetCustomAttribute<ParamAttribute>() is not null)
                .OrderBy(p => p.GetCustomAttribute<ParamAttribute>()!.Order)
                .Select(p => $"{p.Name}={ParamValues(p)}");
            Console.WriteLine($"{key,-28} {string.Join(' ', parameters)}");
        }
        return Task.FromResult(true);
    }

    private static Dictionary<string, Type> NodeTypes(HostContext host) =>
        host.PluginAssemblies.SelectMany(HostContext.LoadableTypes)
            .Where(t => t is { IsAbstract: false } && typeof(FlowNodeBase).IsAssignableFrom(t))
            .Select(t => (Type: t, Attribute: t.GetCustomAttribute<FlowNodeAttribute>()))
            .Where(p => p.Attribute is not null)
            .ToDictionary(p => p.Attribute!.Key, p => p.Type, StringComparer.OrdinalIgnoreCase);

    private static string ParamValues(PropertyInfo property)
    {
        var options = property.GetCustomAttributes<ParamOptionAttribute>().Select(o => o.Value).ToList();
        // Gives the listed options joined by '|' if the property has any, otherwise the short name
        // of the property type, such as Int32.
        return options.Count > 0 ? string.Join('|', options) : property.PropertyType.Name;
    }

    private static void SetParam(FlowNodeBase node, string assignment)
    {
        var at = assignment.IndexOf('=');
        // The split is at the first '=', so "Text=a=b" sets "a=b"; a word with no '=' or starting
        // with '=' is rejected, while "Name=" gives an empty value.
        if (at <= 0)
        {
            throw new ArgumentException($"expected Name=Value, got {assignment}");
        }
        var name = assignment[..at];
        var text = assignment[(at + 1)..];
        var property = node.GetType().GetProperties()
            .FirstOrDefault(p => p.GetCustomAttribute<ParamAttribute>() is not null
                                 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"node {node.GetType().Name} has no parameter {name}");
        object value;
        if (property.PropertyType.IsEnum)
        {
            // Enum.Parse also accepts numbers, so IsDefined rejects a number with no named member,
            // e.g. "99" for an enum without that value.
            value = Enum.Parse(property.PropertyType, text, ignoreCase: true);
            if (!Enum.IsDefined(property.PropertyType, value))
            {
                throw new ArgumentException($"{text} is not a {property.PropertyType.Name} ({string.Join('|', Enum.GetNames(property.PropertyType))})");
            }
        }
        else
        {
            // Invariant culture makes "1.5" convert to a double the same way on any locale; text
            // that cannot be converted throws, and RunAsync prints the error.
            value = Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture);
        }
        property.SetValue(node, value);
    }

    private sealed class HostFlowContext : IFlowContext
    {
    }
}
