/*
 * Checks the telemetry around one publish and one consume. A MeterListener collects measurements
 * from the library's meter for a single topic, and an ActivityListener collects finished
 * activities. The metric test asserts which operation names each instrument reports, that the
 * successful run carries no error.type, and that the partition lag reaches zero. The tracing test
 * asserts that the consume activity is a child of the produce activity and that the traceparent
 * header carries the producer's id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Text;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class ObservabilityTests
{
    private sealed class MeteredConsumer() : TestConsumer("metrics-orders", "metrics-group");

    private sealed class TracedConsumer() : TestConsumer("tracing-orders", "tracing-group");

    [Fact]
    public async Task Publishing_and_consuming_record_the_messaging_metrics_and_the_lag_of_each_partition()
    {
        const string topic = "metrics-orders";
        var recorded = new ConcurrentQueue<(string Instrument, Dictionary<string, object?> Tags, double Value)>();
        using var listener = new MeterListener();
        listener.InstrumentPublished = (instrument, l) =>
        {
            // Only instruments of the library's meter are enabled, so other meters in the process
            // add nothing.
            if (instrument.Meter.Name == KafkaMetrics.MeterName) l.EnableMeasurementEvents(instrument);
        };
        void Record(Instrument instrument, double value, ReadOnlySpan<KeyValuePair<string, object?>> tags)
        {
            var tagMap = tags.ToArray().ToDictionary(t => t.Key, t => t.Value);
            // Filtering on the destination tag keeps measurements for other topics out of the
            // queue.
            if ((string?)tagMap["messaging.destination.name"] == topic) recorded.Enqueue((instrument.Name, tagMap, value));
        }
        // Instruments measure either long or double values, and each callback fires only for its
        // own type, so both are set; values are widened to double.
        listener.SetMeasurementEventCallback<long>((i, v, t, _) => Record(i, v, t));
        listener.SetMeasurementEventCallback<double>((i, v, t, _) => Record(i, v, t));
        listener.Start();

        using var host = await FailurePolicyTests.StartWith(s => s.AddKafkaConsumer<MeteredConsumer>(TestKafka.Configuration), (topic, ["measured"]));
        await TestKafka.Eventually(() => !host.Consumer<MeteredConsumer>().Handled.IsEmpty);
        await TestKafka.Eventually(() =>
        {
            // Observable instruments such as the lag gauge report only when polled, so each check
            // polls them before looking.
            listener.RecordObservableInstruments();
            return recorded.Any(r => r.Instrument == "messaging.kafka.consumer.lag");
        });
        await host.StopAsync();

        string[] Operations(string instrument) => recorded.Where(r => r.Instrument == instrument)
            .Select(r => (string)r.Tags["messaging.operation.name"]!).Distinct().Order().ToArray();
        Assert.Equal(["send"], Operations("messaging.client.sent.messages"));
        Assert.Equal(["receive", "send"], Operations("messaging.client.operation.duration"));
        Assert.Equal(["receive"], Operations("messaging.client.consumed.messages"));
        Assert.Equal(["process"], Operations("messaging.process.duration"));
        // No measurement from this successful run has an error.type tag.
        Assert.All(recorded.Where(r => r.Tags.ContainsKey("messaging.operation.name")), r => Assert.DoesNotContain("error.type", r.Tags.Keys));
        var lag = recorded.First(r => r.Instrument == "messaging.kafka.consumer.lag");
        Assert.Equal(0, lag.Tags["messaging.destination.partition.id"]);
        Assert.Equal("metrics-group", lag.Tags["messaging.consumer.group.name"]);
        // Once the one message is handled, partition 0 of the group has nothing left to read.
        Assert.Equal(0, lag.Value);
    }

    [Fact]
    public async Task The_consumers_activity_continues_the_trace_of_the_producers_activity()
    {
        var stopped = new ConcurrentQueue<Activity>();
        using var listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "Mitevex",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStopped = stopped.Enqueue,
        };
        // Registering a listener that samples with AllDataAndRecorded makes the source create and
        // record activities; with no listener it creates none.
        ActivitySource.AddActivityListener(listener);

        using var host = await FailurePolicyTests.StartWith(s => s.AddKafkaConsumer<TracedConsumer>(TestKafka.Configuration), ("tracing-orders", ["traced"]));
        var consumer = host.Consumer<TracedConsumer>();
        await TestKafka.Eventually(() => stopped.Any(a => a.DisplayName == "kafka consume tracing-orders"));
        await host.StopAsync();

        var produce = Assert.Single(stopped, a => a.DisplayName == "kafka produce tracing-orders");
        var consume = Assert.Single(stopped, a => a.DisplayName == "kafka consume tracing-orders");
        Assert.Equal(ActivityKind.Producer, produce.Kind);
        Assert.Equal("kafka", produce.GetTagItem("messaging.system"));
        Assert.Equal(ActivityKind.Consumer, consume.Kind);
        Assert.Equal(produce.TraceId, consume.TraceId);
        // Same trace, with the producer's span as parent: the consumer's activity continues the
        // context carried by the message.
        Assert.Equal(produce.SpanId, consume.ParentSpanId);
        var traceParent = Encoding.UTF8.GetString(Assert.Single(consumer.Handled).Message.Headers.GetLastBytes("traceparent"));
        // The W3C id string of the produce activity is exactly the traceparent header value sent
        // with the message.
        Assert.Equal(produce.Id, traceParent);
    }
}
