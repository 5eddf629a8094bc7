/*
 * Checks batch consumption: consumers built on TestConsumer take up to three messages per
 * HandleBatch call and record each batch size and each message. Hosts come from
 * FailurePolicyTests.StartWith, so every message is already on the topic when consumption starts.
 * One test checks how seven messages are split, the order they are handled in and the committed
 * offset. The other makes every batch throw and checks how the retries and the per-message failure
 * reports follow.
 */
using System.Collections.Concurrent;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class BatchTests
{
    public abstract class BatchConsumer(string topic) : TestConsumer(topic, topic + "-group"), IKafkaBatchConsumer
    {
        public ConcurrentQueue<int> BatchSizes { get; } = new();
        public int MaxBatchSize => 3;
        public TimeSpan MaxBatchWait => TimeSpan.FromSeconds(1);

        public virtual Task HandleBatch(IReadOnlyList<ConsumeResult<string, string>> messages, CancellationToken cancellationToken)
        {
            BatchSizes.Enqueue(messages.Count);
            foreach (var message in messages) Handled.Enqueue(message);
            return Task.CompletedTask;
        }
    }

    private sealed class OrdersBatchConsumer() : BatchConsumer("batch-orders");

    private sealed class FailingBatchConsumer() : BatchConsumer("batch-failing"), IKafkaConsumer
    {
        public int RetryCount => 2;
        public TimeSpan RetryDelay => TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// The size is recorded before throwing, so each attempt at the same batch is counted. With
        /// RetryCount 2, the test expects [3, 3]: the one three-message batch is attempted twice in
        /// total.
        /// </summary>
        public override Task HandleBatch(IReadOnlyList<ConsumeResult<string, string>> messages, CancellationToken cancellationToken)
        {
            BatchSizes.Enqueue(messages.Count);
            throw new InvalidOperationException("batch failed");
        }
    }

    [Fact]
    public async Task HandleBatch_gets_at_most_MaxBatchSize_messages_and_offsets_are_stored_at_the_highest()
    {
        using var host = await FailurePolicyTests.StartWith(s => s.AddKafkaConsumer<OrdersBatchConsumer>(TestKafka.Configuration),
            ("batch-orders", ["1", "2", "3", "4", "5", "6", "7"]));
        var consumer = host.Consumer<OrdersBatchConsumer>();
        await TestKafka.Eventually(() => consumer.Handled.Count == 7);
        await host.StopAsync();

        // Seven messages with MaxBatchSize 3 split as 3 + 3 + 1.
        Assert.Equal([3, 3, 1], consumer.BatchSizes);
        Assert.Equal(Enumerable.Range(0, 7), consumer.Handled.Select(m => (int)m.Offset.Value));
        // The committed offset is the next one to read: the highest handled offset, 6, plus 1
        // gives 7.
        Assert.Equal([7L], TestKafka.Committed("batch-orders-group", "batch-orders", 1));
    }

    [Fact]
    public async Task A_failing_batch_is_retried_whole_and_each_of_its_messages_goes_to_HandleFailed_once()
    {
        using var host = await FailurePolicyTests.StartWith(s => s.AddKafkaConsumer<FailingBatchConsumer>(TestKafka.Configuration),
            ("batch-failing", ["1", "2", "3"]));
        var consumer = host.Consumer<FailingBatchConsumer>();
        await TestKafka.Eventually(() => consumer.Failed.Count == 3);
        await host.StopAsync();

        Assert.Equal([3, 3], consumer.BatchSizes);
        // After the last attempt, each message of the batch is failed on its own, in offset order,
        // and each carries the batch's exception.
        Assert.Equal([0L, 1L, 2L], consumer.Failed.Select(f => f.Message.Offset.Value));
        Assert.All(consumer.Failed, f => Assert.Equal("batch failed", f.Error.Message));
    }
}
