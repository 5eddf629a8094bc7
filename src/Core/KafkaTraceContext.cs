/*
 * Carries trace context in Kafka message headers. CreateHeaders copies any caller headers into a
 * new collection and appends traceparent and tracestate from the current Activity.
 * StartConsumerActivity reads them back and starts a consumer activity with that parent context,
 * or without an explicit parent when the header is absent or does not parse.
 */
using System.Diagnostics;
using Confluent.Kafka;
using Mitevex.Core.Tracing;

namespace Mitevex.Kafka.Infrastructure.Core;

internal static class KafkaTraceContext
{
    private const string TraceParentHeader = "traceparent";
    private const string TraceStateHeader = "tracestate";

    public static Headers CreateHeaders(Headers? sourceHeaders = null)
    {
        // A new collection, so the caller's Headers object is only read, never changed.
        var headers = new Headers();
        if (sourceHeaders != null)
        {
            foreach (var header in sourceHeaders)
            {
                headers.Add(header.Key, header.GetValueBytes());
            }
        }

        var activity = Activity.Current;
        var traceParent = activity is null ? null : MitevexTracing.FormatTraceParent(activity.Context);

        if (traceParent is not null)
        {
            headers.Add(TraceParentHeader, System.Text.Encoding.UTF8.GetBytes(traceParent));
        }

        if (!string.IsNullOrWhiteSpace(activity?.TraceStateString))
        {
            headers.Add(TraceStateHeader, System.Text.Encoding.UTF8.GetBytes(activity.TraceStateString));
        }

        return headers;
    }

    public static Activity? StartConsumerActivity(ConsumeResult<string, string> message)
    {
        var traceParent = GetHeaderValue(message.Message.Headers, TraceParentHeader);
        var traceState = GetHeaderValue(message.Message.Headers, TraceStateHeader);
        var name = $"kafka consume {message.Topic}";

        if (traceParent is not null &&
            ActivityContext.TryParse(traceParent, traceState, out var parentContext))
        {
            return MitevexTracing.StartActivity(
                name,
                ActivityKind.Consumer,
                parentContext);
        }

        return MitevexTracing.StartActivity(name, ActivityKind.Consumer);
    }

    private static string? GetHeaderValue(Headers? headers, string key)
    {
        // The match ignores case and the last one wins: if a caller-supplied traceparent was
        // copied and a fresh one appended, the appended one is read.
        var header = headers?.LastOrDefault(candidate =>
            string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
        var value = header?.GetValueBytes();

        // An empty value is treated like a missing header.
        return value is { Length: > 0 }
            ? System.Text.Encoding.UTF8.GetString(value)
            : null;
    }
}
