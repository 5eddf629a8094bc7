/*
 * Publishes messages of one type to the topic named by the derived class through a shared
 * string-keyed, string-valued Confluent producer. The key-less PublishAsync asks
 * GenerateMessageKey for a key and hands off to the keyed overload, which does all the work. That
 * overload serializes the message (JSON by default), builds trace headers, adds a fresh messageId
 * and a producedAt header, and awaits delivery. Each publish runs inside a tracing scope and
 * reports its duration and any exception to metrics, whether it succeeds or fails; errors are
 * logged and rethrown to the caller.
 */
using Microsoft.Extensions.Logging;
using Confluent.Kafka;
using Mitevex.Core.Tracing;
using System.Diagnostics;
using System.Text;

namespace Mitevex.Kafka.Infrastructure.Core;

public abstract class BaseKafkaProducer<TMessage> : IKafkaProducer<TMessage>, IDisposable
{
    private readonly IProducer<string, string> _producer;
    private readonly ILogger _logger;
    private readonly IMessageSerializer<TMessage> _serializer;
    private bool _disposed;

    public abstract string Topic { get; }

    protected BaseKafkaProducer(
        IProducer<string, string> producer,
        ILogger logger,
        IMessageSerializer<TMessage>? serializer = null)
    {
        _producer = producer ?? throw new ArgumentNullException(nameof(producer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // With no serializer injected, messages are written as camelCase JSON by
        // JsonMessageSerializer.
        _serializer = serializer ?? new JsonMessageSerializer<TMessage>();
    }

    protected virtual string GenerateMessageKey(TMessage message)
    {
        // A random key per message ties no two messages to the same partition, so Kafka gives no
        // ordering between them; override to return a stable key when related messages must stay
        // in order.
        return Guid.NewGuid().ToString();
    }

    public virtual Task PublishAsync(TMessage message, Headers? headers = null, CancellationToken cancellationToken = default)
    {
        var key = GenerateMessageKey(message);
        return PublishAsync(message, key, headers, cancellationToken);
    }

    public virtual async Task PublishAsync(
        TMessage message,
        string key,
        Headers? headers = null,
        CancellationToken cancellationToken = default)
    {
        using var scope = KafkaOperationTracing.Start("produce", Topic, out _);
        // Taken before serialization, so the recorded duration covers serializing, header building
        // and waiting for the broker's acknowledgement.
        long publishStartedAt = Stopwatch.GetTimestamp();
        Exception? publishException = null;
        try
        {
            var value = _serializer.Serialize(message);
            // The id is independent of the key, so publishing the same message again yields a new
            // messageId.
            var messageId = Guid.NewGuid().ToString();
            // One timestamp feeds both the Kafka message timestamp and the producedAt header, so
            // the two always agree.
            var timestamp = DateTimeOffset.UtcNow;

            var kafkaMessage = new Message<string, string>
            {
                Key = key,
                Value = value,
                Timestamp = new Timestamp(timestamp),
                Headers = KafkaTraceContext.CreateHeaders(headers)
            };

            // The entries go into a copy of the caller's Headers, so that object stays unchanged.
            kafkaMessage.Headers.Add("messageId", Encoding.UTF8.GetBytes(messageId));
            // The "O" round-trip format keeps the UTC offset and fractional seconds, e.g.
            // 2000-01-01T00:00:00.0000000+00:00.
            kafkaMessage.Headers.Add("producedAt", Encoding.UTF8.GetBytes(timestamp.ToString("O")));

            // Completes only after the broker's delivery report; a failed delivery throws
            // ProduceException, which derives from KafkaException.
            var deliveryResult = await _producer.ProduceAsync(Topic, kafkaMessage, cancellationToken);

            _logger.LogInformation(
                "Message published: topic={Topic}, key={Key}, partition={Partition}, offset={Offset}",
                deliveryResult.Topic, deliveryResult.Key, deliveryResult.Partition, deliveryResult.Offset);
        }
        catch (KafkaException ex)
        {
            // Delivery and broker errors land here, with the broker's reason in the log.
            publishException = ex;
            _logger.LogError(ex, "Kafka publish error: topic={Topic}, reason={Reason}", Topic, ex.Error.Reason);
            throw;
        }
        catch (Exception ex)
        {
            publishException = ex;
            // Serializer exceptions and cancellation (OperationCanceledException) are logged here
            // as unexpected.
            _logger.LogError(ex, "Unexpected error publishing message to topic={Topic}", Topic);
            throw;
        }
        finally
        {
            // Runs on success and on failure; a null exception marks the publish as successful.
            KafkaMetrics.RecordPublish(Topic, Stopwatch.GetElapsedTime(publishStartedAt), publishException);
        }
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
