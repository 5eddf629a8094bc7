/*
 * Publishes messaging metrics under the Mitevex.Kafka meter, using OpenTelemetry
 * semantic-convention names. Each Record method builds a tag set of system, operation name and
 * topic, adds the consumer group when one is given and adds error.type when an exception is
 * passed. It then records to a static instrument. Consumer lag is pulled rather than pushed: the
 * gauge calls whatever provider is set at the moment a collector observes it.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Метрики размеров событий обмена сообщениями, экспортируемые через OpenTelemetry.
/// </summary>
public static class KafkaMetrics
{
    public const string MeterName = "Mitevex.Kafka";

    private static readonly Meter Meter = new(MeterName);

    private static readonly Histogram<double> OperationDuration = Meter.CreateHistogram<double>(
        "messaging.client.operation.duration",
        unit: "s");

    private static readonly Counter<long> SentMessages = Meter.CreateCounter<long>(
        "messaging.client.sent.messages",
        unit: "{message}");

    private static readonly Counter<long> ConsumedMessages = Meter.CreateCounter<long>(
        "messaging.client.consumed.messages",
        unit: "{message}");

    private static readonly Histogram<double> ProcessDuration = Meter.CreateHistogram<double>(
        "messaging.process.duration",
        unit: "s");

    /// <summary>
    /// Read on every gauge observation, so setting it later, or to null, takes effect at the next
    /// collection; null yields no measurements.
    /// </summary>
    private static Func<IEnumerable<Measurement<long>>>? _consumerLagProvider;

    private static readonly ObservableGauge<long> ConsumerLag = Meter.CreateObservableGauge(
        "messaging.kafka.consumer.lag",
        () => _consumerLagProvider?.Invoke() ?? [],
        unit: "{message}",
        description: "Сколько сообщений партиции ещё не прочитано консьюмером");

    internal static void RecordPublish(string topic, TimeSpan duration, Exception? exception)
    {
        var tags = CreateTags("send", topic);
        AddErrorTag(ref tags, exception);
        OperationDuration.Record(duration.TotalSeconds, in tags);
        // Counts every publish, failed ones included; failures differ only by their error.type
        // tag.
        SentMessages.Add(1, in tags);
    }

    internal static void RecordReceive(string topic, string? consumerGroup, TimeSpan duration, Exception? exception = null)
    {
        var tags = CreateTags("receive", topic, consumerGroup);
        AddErrorTag(ref tags, exception);
        // Only the duration is recorded here; consumed-message counts come from RecordConsumed.
        OperationDuration.Record(duration.TotalSeconds, in tags);
    }

    internal static void RecordConsumed(string topic, string? consumerGroup)
    {
        var tags = CreateTags("receive", topic, consumerGroup);
        // Shares the receive tags but never gets an error.type tag.
        ConsumedMessages.Add(1, in tags);
    }

    internal static void RecordProcess(string topic, string? consumerGroup, TimeSpan duration, Exception? exception)
    {
        var tags = CreateTags("process", topic, consumerGroup);
        AddErrorTag(ref tags, exception);
        ProcessDuration.Record(duration.TotalSeconds, in tags);
    }

    internal static void SetConsumerLagProvider(Func<IEnumerable<Measurement<long>>>? provider)
    {
        _consumerLagProvider = provider;
    }

    private static TagList CreateTags(string operationName, string topic, string? consumerGroup = null)
    {
        var tags = new TagList
        {
            new KeyValuePair<string, object?>("messaging.system", "kafka"),
            new KeyValuePair<string, object?>("messaging.operation.name", operationName),
            new KeyValuePair<string, object?>("messaging.destination.name", topic),
        };

        // A null, empty or whitespace group adds no tag rather than an empty value.
        if (!string.IsNullOrWhiteSpace(consumerGroup))
        {
            tags.Add("messaging.consumer.group.name", consumerGroup);
        }

        return tags;
    }

    private static void AddErrorTag(ref TagList tags, Exception? exception)
    {
        if (exception is not null)
        {
            // FullName can be null for some types, so the short name is the fallback.
            tags.Add("error.type", exception.GetType().FullName ?? exception.GetType().Name);
        }
    }
}
