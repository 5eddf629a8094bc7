using System.Diagnostics;

namespace Mitevex.Core.Tracing;

/// <summary>
/// Активности операций Kafka на стороне producer-а.
/// </summary>
internal static class KafkaOperationTracing
{
    /// <summary>
    /// Starts "kafka {operation} {topic}" as the current activity; the returned scope is the same
    /// activity, null when nobody listens.
    /// </summary>
    public static Activity? Start(string operation, string topic, out Activity? activity)
    {
        activity = MitevexTracing.StartActivity($"kafka {operation} {topic}", ActivityKind.Producer);
        activity?.SetTag("messaging.system", "kafka");
        activity?.SetTag("messaging.destination.name", topic);
        return activity;
    }
}
