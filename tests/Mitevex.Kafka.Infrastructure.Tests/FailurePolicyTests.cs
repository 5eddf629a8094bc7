/*
 * Checks how consumers react to failing handlers: retry with a growing delay and then skip,
 * blocking a partition until the message succeeds, a ShouldRetry veto, and a handler timeout.
 * StartWith creates each topic, publishes the texts and only then starts the host, so consumers
 * find their messages already waiting. ScriptedConsumer decides from each message's text how many
 * deliveries fail and timestamps every attempt. That lets the tests count attempts and measure the
 * gaps between them.
 */
using System.Collections.Concurrent;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class FailurePolicyTests
{
    /// <summary>Fails a message while its text says so: "fail N" fails the first N deliveries, "poison" always.</summary>
    public abstract class ScriptedConsumer(string topic) : TestConsumer(topic, topic + "-group")
    {
        public ConcurrentQueue<(string Text, DateTime At)> Attempts { get; } = new();

        public override Task HandleAsync(ConsumeResult<string, string> message)
        {
            var text = new JsonMessageSerializer<Order>().Deserialize(message.Message.Value).Text;
            Attempts.Enqueue((text, DateTime.UtcNow));
            // For example, "fail 2" parses the text after the five-character prefix to 2. "poison"
            // gets int.MaxValue, so it never succeeds. Any other text gets 0.
            var failures = text == "poison" ? int.MaxValue : text.StartsWith("fail ") ? int.Parse(text[5..]) : 0;
            // The count includes the attempt just enqueued and is keyed by text. With "fail 2",
            // attempts 1 and 2 throw (1 ≤ 2, 2 ≤ 2) and attempt 3 passes (3 > 2).
            if (Attempts.Count(a => a.Text == text) <= failures) throw new InvalidOperationException($"{text} failed");
            return base.HandleAsync(message);
        }

        public string[] HandledTexts() => Handled.Select(m => new JsonMessageSerializer<Order>().Deserialize(m.Message.Value).Text).ToArray();
    }

    private sealed class RetryingConsumer() : ScriptedConsumer("retry-orders"), IKafkaConsumer
    {
        public TimeSpan RetryDelay => TimeSpan.FromMilliseconds(100);
    }

    private sealed class BlockingConsumer() : ScriptedConsumer("block-orders"), IKafkaConsumer
    {
        public int RetryCount => 1;
        public TimeSpan RetryDelay => TimeSpan.FromMilliseconds(300);
        public ConsumerFailurePolicy FailurePolicy => ConsumerFailurePolicy.BlockPartition;
    }

    private sealed class NoRetryConsumer() : ScriptedConsumer("noretry-orders"), IKafkaConsumer
    {
        public int RetryCount => 5;
        /// <summary>
        /// Answering false ends retries at the first failure, so the test expects a single attempt
        /// despite RetryCount 5.
        /// </summary>
        public bool ShouldRetry(Exception exception) => false;
    }

    private sealed class SlowConsumer() : ScriptedConsumer("slow-orders"), IKafkaConsumer
    {
        public int RetryCount => 1;
        public TimeSpan? HandleTimeout => TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// This token-taking overload waits 30 seconds unless cancelled, far past the 200 ms
        /// HandleTimeout, so the test expects a TimeoutException. It does not record Attempts.
        /// </summary>
        public Task HandleAsync(ConsumeResult<string, string> message, CancellationToken cancellationToken)
            => Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
    }

    /// <summary>Publishes the texts to each consumer's topic, then starts the host.</summary>
    internal static async Task<IHost> StartWith(Action<IServiceCollection> consumers, params (string Topic, string[] Texts)[] messages)
    {
        var host = TestKafka.BuildHost(o => o.Topics.AddRange(messages.Select(m => TestKafka.Topic(m.Topic))), consumers);
        // Topics are created here because publishing comes before StartAsync.
        await KafkaTopicBootstrapRunner.EnsureTopicsAsync(host.Services);
        // Every order gets Id 0; only its text steers ScriptedConsumer.
        foreach (var (topic, texts) in messages)
        foreach (var text in texts)
            await host.Producer(topic).PublishAsync(new Order(0, text));
        await host.StartAsync();
        return host;
    }

    [Fact]
    public async Task A_failing_handler_is_retried_with_a_doubling_delay_then_failed_and_skipped()
    {
        using var host = await StartWith(s => s.AddKafkaConsumer<RetryingConsumer>(TestKafka.Configuration),
            ("retry-orders", ["fail 2", "poison", "after"]));
        var consumer = host.Consumer<RetryingConsumer>();
        await TestKafka.Eventually(() => consumer.Handled.Count == 2);
        await host.StopAsync();

        Assert.Equal(["fail 2", "after"], consumer.HandledTexts());
        // Three attempts of "fail 2": two failures and then the success. The gaps between them
        // show the delay doubling from RetryDelay.
        var flaky = consumer.Attempts.Where(a => a.Text == "fail 2").Select(a => a.At).ToList();
        Assert.Equal(3, flaky.Count);
        // Timers may fire a clock tick early: 100 ms, then 200 ms, within 20 ms.
        Assert.True((flaky[1] - flaky[0]).TotalMilliseconds >= 80);
        Assert.True((flaky[2] - flaky[1]).TotalMilliseconds >= 180);
        // Poison also gets three attempts before it is failed and skipped, so "after" is still
        // handled.
        Assert.Equal(3, consumer.Attempts.Count(a => a.Text == "poison"));
        var (failed, error) = Assert.Single(consumer.Failed);
        Assert.Equal(1, failed.Offset.Value);
        Assert.Equal("poison failed", error.Message);
        // Offsets 0, 1 and 2 are all done, including the skipped poison at offset 1, so the
        // committed offset is 3.
        Assert.Equal([3L], TestKafka.Committed("retry-orders-group", "retry-orders", 1));
    }

    [Fact]
    public async Task BlockPartition_redelivers_the_failed_message_ShouldRetry_stops_attempts_HandleTimeout_fails_slow_handlers()
    {
        using var host = await StartWith(s => s
                .AddKafkaConsumer<BlockingConsumer>(TestKafka.Configuration)
                .AddKafkaConsumer<NoRetryConsumer>(TestKafka.Configuration)
                .AddKafkaConsumer<SlowConsumer>(TestKafka.Configuration),
            ("block-orders", ["fail 2", "next"]), ("noretry-orders", ["poison"]), ("slow-orders", ["slow"]));
        var blocking = host.Consumer<BlockingConsumer>();
        var noRetry = host.Consumer<NoRetryConsumer>();
        var slow = host.Consumer<SlowConsumer>();
        await TestKafka.Eventually(() => blocking.Handled.Count == 2 && !noRetry.Failed.IsEmpty && !slow.Failed.IsEmpty);
        await host.StopAsync();

        Assert.Equal(["fail 2", "next"], blocking.HandledTexts());
        // "next" is not attempted until "fail 2" succeeds. Under BlockPartition the failed message
        // is delivered again instead of being skipped, so the partition stalls on it.
        Assert.Equal(["fail 2", "fail 2", "fail 2", "next"], blocking.Attempts.Select(a => a.Text));
        // With RetryCount 1, each of the two failing deliveries is reported as failed, and both
        // are the message at offset 0.
        Assert.All(blocking.Failed, f => Assert.Equal(0, f.Message.Offset.Value));
        Assert.Single(noRetry.Attempts);
        Assert.IsType<TimeoutException>(Assert.Single(slow.Failed).Error);
    }
}
