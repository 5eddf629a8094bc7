/*
 * Contract for a handler bound to one topic and consumer group, whose default members supply three
 * retries one second apart, retry on every exception, skip-and-commit on failure and no timeout.
 * Only the token-less HandleAsync is required; the token overload drops the token unless
 * overridden.
 */
using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Core;

public interface IKafkaConsumer
{
    string Topic { get; }
    string ConsumerGroup { get; }

    int? WorkerCount => null;
    AutoOffsetReset? AutoOffsetReset => null;

    int RetryCount => 3;

    TimeSpan RetryDelay => TimeSpan.FromSeconds(1);

    ConsumerFailurePolicy FailurePolicy => ConsumerFailurePolicy.SkipAndCommit;

    TimeSpan? HandleTimeout => null;

    bool ShouldRetry(Exception exception) => true;

    Task HandleFailed(ConsumeResult<string, string> message, Exception exception) => Task.CompletedTask;

    Task HandleAsync(ConsumeResult<string, string> message);

    Task HandleAsync(ConsumeResult<string, string> message, CancellationToken cancellationToken)
        => HandleAsync(message);
}
