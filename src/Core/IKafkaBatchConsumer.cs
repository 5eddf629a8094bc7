/*
 * Batch form of the consumer contract, declaring defaults of 500 messages and a 200 ms wait per
 * batch. Both single-message HandleAsync overloads wrap the message in a one-item batch, so
 * implementers only write HandleBatch.
 */
using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Core;

public interface IKafkaBatchConsumer : IKafkaConsumer
{
    Task HandleBatch(IReadOnlyList<ConsumeResult<string, string>> messages, CancellationToken cancellationToken);

    int MaxBatchSize => 500;

    TimeSpan MaxBatchWait => TimeSpan.FromMilliseconds(200);

    Task IKafkaConsumer.HandleAsync(ConsumeResult<string, string> message)
        => HandleBatch([message], CancellationToken.None);

    Task IKafkaConsumer.HandleAsync(ConsumeResult<string, string> message, CancellationToken cancellationToken)
        => HandleBatch([message], cancellationToken);
}
