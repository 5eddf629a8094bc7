/*
 * Checks the publishing side: what a published message carries, how a failed publish is reported,
 * and the producer health check. Read consumes partition 0 of a topic from the beginning with a
 * separate reader client, so the tests see exactly what was written. Header decodes the last value
 * of a header as UTF-8. HandlelessProducer supplies the IProducer used to drive the health check
 * to Unhealthy.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class ProducerTests
{
    private sealed class KeyedProducer(IProducer<string, string> producer, ILogger logger, string topic)
        : OrderProducer(producer, logger, topic)
    {
        /// <summary>
        /// Overriding the key hook gives keys such as order-3 instead of generated ones.
        /// </summary>
        protected override string GenerateMessageKey(Order message) => $"order-{message.Id}";
    }

    private static List<ConsumeResult<string, string>> Read(string topic, int count)
    {
        using var consumer = new ConsumerBuilder<string, string>(new ConsumerConfig { BootstrapServers = TestKafka.Servers, GroupId = "reader" }).Build();
        // Assign skips group rebalancing and starts at the beginning, so the reader sees every
        // message in partition 0 whatever the group "reader" has committed.
        consumer.Assign(new TopicPartitionOffset(topic, 0, Offset.Beginning));
        // Each Consume waits up to 10 seconds and a null result throws TimeoutException, so Read
        // returns exactly count messages or fails.
        var messages = new List<ConsumeResult<string, string>>();
        while (messages.Count < count) messages.Add(consumer.Consume(TimeSpan.FromSeconds(10)) ?? throw new TimeoutException());
        return messages;
    }

    private static string Header(ConsumeResult<string, string> message, string key)
        => Encoding.UTF8.GetString(message.Message.Headers.GetLastBytes(key));

    [Fact]
    public async Task PublishAsync_sends_json_with_key_and_headers_and_leaves_the_callers_headers_unchanged()
    {
        const string topic = "publish-orders";
        using var host = TestKafka.BuildHost(o => o.Topics.Add(TestKafka.Topic(topic)));
        await KafkaTopicBootstrapRunner.EnsureTopicsAsync(host.Services);
        var producer = host.Producer(topic);
        // The caller's headers hold only tenant. The final Assert.Single shows the producer's own
        // headers were not added to this instance.
        var headers = new Headers { { "tenant", "north"u8.ToArray() } };
        // A started W3C activity gives the publish an ambient trace, and the traceparent header
        // must contain its trace id.
        using var ambient = new Activity("caller").SetIdFormat(ActivityIdFormat.W3C).Start();

        // PriorityOrder's own property serializes before the inherited ones, as the expected JSON
        // shows.
        await producer.PublishAsync(new PriorityOrder(1, "first", 7), "given-key", headers);
        // No key is given, so one is generated; the test only checks that it parses as a Guid.
        await producer.PublishAsync(new Order(2, "second"));
        var keyed = new KeyedProducer(
            host.Services.GetRequiredService<IProducer<string, string>>(), host.Services.GetRequiredService<ILogger<KeyedProducer>>(), topic);
        await keyed.PublishAsync(new Order(3, "third"));

        var messages = Read(topic, 3);
        var first = messages[0];
        Assert.Equal("given-key", first.Message.Key);
        Assert.Equal("""{"priority":7,"id":1,"text":"first"}""", first.Message.Value);
        Assert.Equal("north", Header(first, "tenant"));
        Assert.True(Guid.TryParse(Header(first, "messageId"), out _));
        // The producedAt header round-trips with the O format and matches the message timestamp to
        // the millisecond.
        var producedAt = DateTimeOffset.ParseExact(Header(first, "producedAt"), "O", null);
        Assert.Equal(first.Message.Timestamp.UnixTimestampMs, producedAt.ToUnixTimeMilliseconds());
        Assert.Contains(ambient.TraceId.ToHexString(), Header(first, "traceparent"));
        Assert.Single(headers);

        Assert.True(Guid.TryParse(messages[1].Message.Key, out _));
        Assert.Equal("order-3", messages[2].Message.Key);
        // The publish log line reports topic, key, partition and offset; the first message of a
        // fresh topic sits at offset 0.
        Assert.Contains(host.Services.GetRequiredService<LogCapture>().Entries,
            e => e.Message.StartsWith($"Message published: topic={topic}, key=given-key, partition=[0], offset=0"));
    }

    [Fact]
    public async Task A_failed_publish_is_logged_rethrown_and_counted_with_its_error_type()
    {
        const string topic = "publish-missing";
        var sent = new List<KeyValuePair<string, object?>[]>();
        using var listener = new MeterListener();
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == KafkaMetrics.MeterName && instrument.Name == "messaging.client.sent.messages") l.EnableMeasurementEvents(instrument);
        };
        listener.SetMeasurementEventCallback<long>((_, _, tags, _) =>
        {
            // The callback may run on another thread, so additions are locked. Only measurements
            // tagged with this topic are kept.
            if (tags.ToArray().Any(t => t.Key == "messaging.destination.name" && (string?)t.Value == topic)) lock (sent) sent.Add(tags.ToArray());
        });
        listener.Start();
        // No topic is declared or created, and the 1000 ms MessageTimeoutMs makes the publish fail
        // after about a second.
        using var host = TestKafka.BuildHost(o => o.MessageTimeoutMs = 1000);

        var error = await Assert.ThrowsAsync<ProduceException<string, string>>(() => host.Producer(topic).PublishAsync(new Order(1, "lost")));

        // One failed send gives one sent-messages measurement, tagged with the exception's full
        // type name.
        var tags = Assert.Single(sent);
        Assert.Contains(tags, t => t.Key == "error.type" && (string?)t.Value == typeof(ProduceException<string, string>).FullName);
        // The exception instance that was rethrown is the one logged at Error level.
        Assert.Contains(host.Services.GetRequiredService<LogCapture>().Entries,
            e => e.Level == LogLevel.Error && e.Error == error && e.Message.StartsWith($"Kafka publish error: topic={topic}"));
    }

    /// <summary>A producer whose every member returns null, so its Handle is null.</summary>
    public class HandlelessProducer : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
    }

    [Fact]
    public async Task Producer_health_is_healthy_while_the_producer_handle_is_valid()
    {
        using var host = TestKafka.BuildHost(_ => { }, s => s.AddHealthChecks().AddCheck<KafkaHealthCheck>("kafka"));
        Assert.Equal(HealthStatus.Healthy, (await host.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync()).Status);

        // The proxy is registered as the IProducer singleton, so the health check resolves a
        // producer with a null handle and reports Unhealthy.
        using var broken = TestKafka.BuildHost(_ => { }, s => s
            .AddSingleton(DispatchProxy.Create<IProducer<string, string>, HandlelessProducer>())
            .AddHealthChecks().AddCheck<KafkaHealthCheck>("kafka"));
        Assert.Equal(HealthStatus.Unhealthy, (await broken.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync()).Status);
    }
}
