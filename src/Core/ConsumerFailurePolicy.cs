namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Behaviour the consumer worker applies when <c>IKafkaMessageHandler.HandleMessageAsync</c>
/// throws and retries are exhausted.
/// </summary>
public enum ConsumerFailurePolicy
{
    /// <summary>
    /// Log the failure, commit the offset, and move on to the next message. Fails "open":
    /// the record is lost, but the consumer keeps draining the topic. Suitable when a bad
    /// message is recoverable out of band or ordering matters less than throughput.
    /// </summary>
    SkipAndCommit = 0,

    /// <summary>
    /// Pause exactly the failing topic-partition (<c>Consumer.Pause</c>), keep polling so
    /// Kafka's session heartbeat to the coordinator is not interrupted (a blocking handler
    /// would otherwise trigger a Kafka rebalance), and resume that same partition only after
    /// its next commit succeeds. Fails "closed": this partition stalls, but the commit offset
    /// is never advanced past the failed message, so ordering survives and the failure is not
    /// silently skipped.
    /// </summary>
    BlockPartition = 1,
}
