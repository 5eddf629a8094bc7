/*
 * Runs KafkaTopicBootstrapRunner.EnsureTopicsAsync against the shared broker and checks the result
 * through admin-client metadata. One test creates a topic. The other walks one topic through
 * further runs: a smaller count leaves it alone, a larger count only warns, and
 * IncreasePartitionsIfNeeded widens it. A replication factor the broker cannot meet throws from
 * the runner, while a started host instead keeps its consumers in WaitingForKafka and logs a
 * retry.
 */
using Confluent.Kafka.Admin;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class TopicBootstrapTests
{
    private sealed class ReplicatedConsumer() : TestConsumer("bootstrap-replicated", "bootstrap-group");

    private static int PartitionCount(string topic)
    {
        using var admin = new AdminClientBuilder(new AdminClientConfig { BootstrapServers = TestKafka.Servers }).Build();
        return admin.GetMetadata(topic, TimeSpan.FromSeconds(10)).Topics.Single().Partitions.Count;
    }

    /// <summary>
    /// Each call builds a fresh host with just this one topic configured and disposes it before
    /// returning the log capture, which stays readable.
    /// </summary>
    private static async Task<LogCapture> EnsureTopics(KafkaTopicOptions topic)
    {
        using var host = TestKafka.BuildHost(o => o.Topics.Add(topic));
        await KafkaTopicBootstrapRunner.EnsureTopicsAsync(host.Services);
        return host.Services.GetRequiredService<LogCapture>();
    }

    [Fact]
    public async Task EnsureTopicsAsync_creates_each_configured_topic_with_its_partitions()
    {
        await EnsureTopics(TestKafka.Topic("bootstrap-created", 3));

        Assert.Equal(3, PartitionCount("bootstrap-created"));
    }

    [Fact]
    public async Task Existing_topics_are_left_warned_about_or_widened_and_an_impossible_replication_factor_fails()
    {
        const string topic = "bootstrap-existing";
        await EnsureTopics(TestKafka.Topic(topic, 3));

        // Asking for fewer partitions than exist changes nothing.
        await EnsureTopics(TestKafka.Topic(topic, 2));
        Assert.Equal(3, PartitionCount(topic));

        var logs = await EnsureTopics(TestKafka.Topic(topic, 5));
        Assert.Equal(3, PartitionCount(topic));
        Assert.Contains(logs.Entries, e => e.Level == LogLevel.Warning && e.Message.Contains("имеет 3 партиций, ожидалось 5"));

        await EnsureTopics(new KafkaTopicOptions { Name = topic, Partitions = 5, IncreasePartitionsIfNeeded = true });
        Assert.Equal(5, PartitionCount(topic));

        // A replication factor of 3 is expected to exceed what the broker can provide.
        var replicated = new KafkaTopicOptions { Name = "bootstrap-replicated", ReplicationFactor = 3 };
        var error = await Assert.ThrowsAsync<CreateTopicsException>(() => EnsureTopics(replicated));
        Assert.Equal(ErrorCode.InvalidReplicationFactor, error.Results.Single().Error.Code);

        // The hosted service keeps the consumers waiting and retries.
        using var host = TestKafka.BuildHost(o => o.Topics.Add(replicated), s => s.AddKafkaConsumer<ReplicatedConsumer>(TestKafka.Configuration));
        await host.StartAsync();
        var monitor = host.Services.GetRequiredService<IKafkaConsumerMonitor>();
        // The startup error appears after StartAsync returns, so the test polls for it.
        await TestKafka.Eventually(() => monitor.StartupError != null);
        Assert.Equal(KafkaConsumerStartupState.WaitingForKafka, monitor.StartupState);
        Assert.Contains(host.Services.GetRequiredService<LogCapture>().Entries, e => e.Message.Contains("Повтор через 00:00:05"));
        await host.StopAsync();
    }
}
