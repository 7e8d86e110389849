// Stands in for the SDM plug-in SDK's runtime participant contract (SDM.Plugin.SDK): the host
// initializes and starts every participant, tells it when the application is ready, and stops it at exit.
namespace SDM.Plugin.SDK;

public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);

    Task StartAsync(CancellationToken ct);

    Task OnApplicationReadyAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}

/// <summary>How much the runtime depends on a participant.</summary>
public enum RuntimeCriticality
{
    Required,
    Optional
}

public sealed record RuntimeParticipantDescriptor(
    string Id,
    string DisplayName,
    RuntimeCriticality Criticality = RuntimeCriticality.Required);
