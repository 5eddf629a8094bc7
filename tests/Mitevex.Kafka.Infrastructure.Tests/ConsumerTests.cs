/*
 * Runs consumers on a shared topic to check how workers share partitions, that each message is
 * handled once per group, that a restart resumes from committed offsets, that a new group with
 * Latest skips old messages, and that stopping waits for a handler in flight. StartHost returns
 * only once every group owns all partitions. Publish sends orders one at a time through the host's
 * producer. Values sorts message values, so results from different partitions compare regardless
 * of arrival order.
 */
using System.Collections.Concurrent;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class ConsumerTests
{
    private const string SharedTopic = "consume-orders";

    private sealed class OrdersConsumer() : TestConsumer(SharedTopic, "consume-group"), IKafkaConsumer
    {
        /// <summary>
        /// Two workers in one group over a four-partition topic; StartHost requires each of them to
        /// own at least one partition.
        /// </summary>
        public int? WorkerCount => 2;
    }

    private sealed class LatestConsumer() : TestConsumer(SharedTopic, "consume-latest-group"), IKafkaConsumer
    {
        /// <summary>
        /// A separate group on the same topic, so it has no committed offsets and starts where
        /// Latest places it.
        /// </summary>
        public AutoOffsetReset? AutoOffsetReset => Confluent.Kafka.AutoOffsetReset.Latest;
    }

    private sealed class SlowConsumer() : TestConsumer("stop-orders", "stop-group")
    {
        /// <summary>
        /// Completed on the first delivery, so the test can stop the host while the handler is
        /// still in its one-second delay. Asynchronous continuations keep the test's await from
        /// running inline on the handler's thread.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override async Task HandleAsync(ConsumeResult<string, string> message)
        {
            Started.TrySetResult();
            await Task.Delay(TimeSpan.FromSeconds(1));
            await base.HandleAsync(message);
        }
    }

    private static async Task<IHost> StartHost(string topic, int partitions, Action<IServiceCollection> consumers)
    {
        var host = TestKafka.BuildHost(o => o.Topics.Add(TestKafka.Topic(topic, partitions)), consumers);
        await host.StartAsync();
        var monitor = host.Services.GetRequiredService<IKafkaConsumerMonitor>();
        // Both conditions matter: every worker owns a partition, and per group the counts add up
        // to the topic's partition count. This way assignment is finished before the test
        // publishes.
        await TestKafka.Eventually(() => monitor.Workers.All(w => w.AssignedPartitions > 0) &&
                                         monitor.Workers.GroupBy(w => w.ConsumerGroup).All(g => g.Sum(w => w.AssignedPartitions) == partitions));
        return host;
    }

    private static async Task Publish(IHost host, string topic, IEnumerable<int> ids)
    {
        foreach (var id in ids) await host.Producer(topic).PublishAsync(new Order(id, $"order {id}"));
    }

    private static string[] Values(IEnumerable<ConsumeResult<string, string>> messages) => messages.Select(m => m.Message.Value).Order().ToArray();

    [Fact]
    public async Task Workers_share_the_partitions_handle_each_message_once_and_a_restart_continues_after_the_commit()
    {
        using (var host = await StartHost(SharedTopic, 4, s => s.AddKafkaConsumer<OrdersConsumer>(TestKafka.Configuration)))
        {
            await Publish(host, SharedTopic, Enumerable.Range(0, 12));
            var consumer = host.Consumer<OrdersConsumer>();
            await TestKafka.Eventually(() => consumer.Handled.Count >= 12);
            await host.StopAsync();
            // Twelve distinct values plus twelve handled entries together mean no order was lost
            // and none was handled twice across the two workers.
            Assert.Equal(12, Values(consumer.Handled).Distinct().Count());
            Assert.Equal(12, consumer.Handled.Count);
        }

        // A partition that got none of the random keys has no committed offset (-1001).
        Assert.Equal(12, TestKafka.Committed("consume-group", SharedTopic, 4).Sum(offset => Math.Max(offset, 0)));

        // The same group again, so OrdersConsumer resumes after the committed offsets and should
        // see only the two new orders.
        using (var host = await StartHost(SharedTopic, 4, s => s.AddKafkaConsumer<OrdersConsumer>(TestKafka.Configuration).AddKafkaConsumer<LatestConsumer>(TestKafka.Configuration)))
        {
            await Publish(host, SharedTopic, [100, 101]);
            var consumer = host.Consumer<OrdersConsumer>();
            await TestKafka.Eventually(() => consumer.Handled.Count >= 2);
            await host.StopAsync();
            // Exact equality confirms that none of orders 0 to 11 came back. Values are the
            // camelCase JSON of Order.
            Assert.Equal([@"{""id"":100,""text"":""order 100""}", @"{""id"":101,""text"":""order 101""}"], Values(consumer.Handled));
            // A new group with Latest starts at the end: none of the earlier orders reach it.
            var serializer = new JsonMessageSerializer<Order>();
            // Assert.All passes on an empty list, so this only rules out earlier orders; it does
            // not require 100 or 101 to reach the new group.
            Assert.All(host.Consumer<LatestConsumer>().Handled, m => Assert.True(serializer.Deserialize(m.Message.Value).Id >= 100));
        }
    }

    [Fact]
    public async Task Stopping_awaits_the_handler_commits_its_offset_then_flushes_and_disposes_the_producer()
    {
        using var host = await FailurePolicyTests.StartWith(s => s.AddKafkaConsumer<SlowConsumer>(TestKafka.Configuration), ("stop-orders", ["in flight"]));
        var consumer = host.Consumer<SlowConsumer>();
        // Waiting for the handler to start makes StopAsync run while the message is in flight. The
        // 30-second limit keeps a hang from stalling the test.
        await consumer.Started.Task.WaitAsync(TimeSpan.FromSeconds(30));

        await host.StopAsync();

        // The handler finished its delay before stop returned, and its offset 0 was committed as
        // 1.
        Assert.Single(consumer.Handled);
        Assert.Equal([1L], TestKafka.Committed("stop-group", "stop-orders", 1));
        var messages = host.Services.GetRequiredService<LogCapture>().Entries.Select(e => e.Message).ToList();
        Assert.Contains("Консьюмеры Kafka остановлены", messages);
        // The producer's release entry must come after the consumers' stop entry, so the producer
        // outlives the consumers.
        Assert.True(messages.IndexOf("Консьюмеры Kafka остановлены") < messages.IndexOf("Kafka producer: освобождён при остановке приложения"));
    }
}
