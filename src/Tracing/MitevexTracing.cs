using System.Diagnostics;

namespace Mitevex.Core.Tracing;

/// <summary>
/// Общий источник активностей Mitevex и формат W3C traceparent.
/// </summary>
internal static class MitevexTracing
{
    private static readonly ActivitySource Source = new("Mitevex");

    /// <summary>
    /// "00-{trace id}-{span id}-{flags}", flags 01 for a recorded context; null for a default
    /// (invalid) context.
    /// </summary>
    public static string? FormatTraceParent(ActivityContext context)
    {
        if (context.TraceId == default || context.SpanId == default)
        {
            return null;
        }

        var flags = (context.TraceFlags & ActivityTraceFlags.Recorded) != 0 ? "01" : "00";
        return $"00-{context.TraceId.ToHexString()}-{context.SpanId.ToHexString()}-{flags}";
    }

    /// <summary>
    /// Null when nobody listens to the source.
    /// </summary>
    public static Activity? StartActivity(string name, ActivityKind kind)
        => Source.StartActivity(name, kind);

    public static Activity? StartActivity(string name, ActivityKind kind, ActivityContext parent)
        => Source.StartActivity(name, kind, parent);
}
