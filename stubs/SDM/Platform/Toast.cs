// Stands in for the SDM core SDK's toast notifications (SDM.Core.Events): a short message for the
// shell to show, published through the event aggregator.
using Prism.Events;

namespace SDM.Core.Events;

public enum ToastLevel
{
    Success
}

public sealed record ToastMessage(string Message, ToastLevel Level, int DurationMs);

public sealed class ToastEvent : PubSubEvent<ToastMessage>
{
}

public static class ToastNotificationPublisher
{
    public static void PublishToast(IEventAggregator aggregator, string message, ToastLevel level, int durationMs) =>
        aggregator.GetEvent<ToastEvent>().Publish(new ToastMessage(message, level, durationMs));
}
