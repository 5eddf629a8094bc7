/*
 * Makes sure each usable topic in KafkaOptions.Topics exists with at least its configured
 * partitions, using one admin client per pass. EnsureTopicsAsync lets one caller in at a time and
 * checks the completed flag both before and after waiting, so concurrent callers share a single
 * pass and later calls return at once. For each topic, a metadata lookup picks the branch: create
 * it, accept it, warn, or add partitions. Any exception ends the pass without marking it complete,
 * so the next call starts over.
 */
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Mitevex.Kafka.Infrastructure.Configuration;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Создаёт Kafka-топики из конфигурации, если брокер разрешает автосоздание.
/// </summary>
public class KafkaTopicBootstrapService
{
    private readonly KafkaOptions _options;
    private readonly ILogger<KafkaTopicBootstrapService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile because the first check reads it without holding the semaphore.
    /// </summary>
    private volatile bool _completed;

    /// <summary>
    /// Создаёт сервис подготовки Kafka-топиков.
    /// </summary>
    public KafkaTopicBootstrapService(
        IOptions<KafkaOptions> options,
        ILogger<KafkaTopicBootstrapService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Проверяет наличие настроенных топиков и создаёт отсутствующие перед запуском consumer-ов.
    /// </summary>
    /// <param name="cancellationToken">Токен остановки.</param>
    public virtual async Task EnsureTopicsAsync(CancellationToken cancellationToken = default)
    {
        // Fast path: after a completed pass, or when no topics are configured, there is no
        // semaphore wait and no broker connection.
        if (_completed || _options.Topics.Count == 0)
        {
            return;
        }

        // Taken before the try block, so a wait cancelled by the token throws without reaching the
        // Release in finally.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again because another caller may have finished the pass while this one was
            // waiting.
            if (_completed || _options.Topics.Count == 0)
            {
                return;
            }

            using var admin = new AdminClientBuilder(CreateAdminConfig()).Build();
            foreach (var topic in _options.Topics.Where(IsConfiguredTopic))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await EnsureTopicAsync(admin, topic, cancellationToken);
            }

            // Reached only when every topic was handled without an exception; topics already
            // created remain, and a retried pass finds them through metadata.
            _completed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureTopicAsync(
        IAdminClient admin,
        KafkaTopicOptions topic,
        CancellationToken cancellationToken)
    {
        var partitions = TryGetPartitionCount(admin, topic.Name);
        if (partitions is null)
        {
            await CreateTopicAsync(admin, topic, cancellationToken);
            return;
        }

        // A count at or above the target is accepted as is: configured 3 with 6 existing only
        // logs, and this class never lowers a partition count.
        if (partitions >= topic.Partitions)
        {
            _logger.LogInformation(
                "Kafka-топик {Topic} уже существует с {Partitions} партициями (ожидалось >= {ExpectedPartitions})",
                topic.Name,
                partitions,
                topic.Partitions);
            return;
        }

        // Example: 2 existing, 4 configured and the flag off gives this warning and no change.
        if (!topic.IncreasePartitionsIfNeeded)
        {
            _logger.LogWarning(
                "Kafka-топик {Topic} имеет {CurrentPartitions} партиций, ожидалось {ExpectedPartitions}. " +
                "Увеличьте партиции вручную (kafka-topics --alter --partitions {ExpectedPartitions}) " +
                "или включите IncreasePartitionsIfNeeded в конфигурации.",
                topic.Name,
                partitions,
                topic.Partitions,
                topic.Partitions);
            return;
        }

        await IncreasePartitionsAsync(admin, topic, cancellationToken);
    }

    private async Task CreateTopicAsync(
        IAdminClient admin,
        KafkaTopicOptions topic,
        CancellationToken cancellationToken)
    {
        // CreateTopicsAsync gets no token here, so cancellation is checked only before the request
        // is sent.
        cancellationToken.ThrowIfCancellationRequested();

        var topicSpecification = new TopicSpecification
        {
            Name = topic.Name,
            NumPartitions = topic.Partitions,
            ReplicationFactor = topic.ReplicationFactor
        };

        // Another process may create the same topic between the metadata lookup and this request.
        // Only a TopicAlreadyExists result for this name is caught; any other error propagates and
        // aborts the pass.
        try
        {
            await admin.CreateTopicsAsync(
                [topicSpecification],
                new CreateTopicsOptions
                {
                    RequestTimeout = TimeSpan.FromSeconds(30)
                });

            _logger.LogInformation(
                "Kafka-топик {Topic} создан: Partitions={Partitions}, ReplicationFactor={ReplicationFactor}",
                topic.Name,
                topic.Partitions,
                topic.ReplicationFactor);
        }
        catch (CreateTopicsException ex) when (IsTopicAlreadyExists(ex, topic.Name))
        {
            _logger.LogInformation("Kafka-топик {Topic} уже был создан параллельно", topic.Name);
        }
    }

    private async Task IncreasePartitionsAsync(
        IAdminClient admin,
        KafkaTopicOptions topic,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // IncreaseTo is the new total, not a delta: going from 2 to 4 partitions sends 4.
        await admin.CreatePartitionsAsync(
            [
                new PartitionsSpecification
                {
                    Topic = topic.Name,
                    IncreaseTo = topic.Partitions
                }
            ],
            new CreatePartitionsOptions
            {
                RequestTimeout = TimeSpan.FromSeconds(30)
            });

        _logger.LogInformation(
            "Kafka-топик {Topic}: число партиций увеличено до {Partitions}",
            topic.Name,
            topic.Partitions);
    }

    private static bool IsConfiguredTopic(KafkaTopicOptions topic)
    {
        return !string.IsNullOrWhiteSpace(topic.Name) && topic.Partitions > 0;
    }

    private static int? TryGetPartitionCount(IAdminClient admin, string topicName)
    {
        var topic = admin.GetMetadata(topicName, TimeSpan.FromSeconds(10))
            .Topics
            .FirstOrDefault(t => t.Topic == topicName);

        // Either a missing entry or UnknownTopicOrPart counts as absent, which sends the caller to
        // creation rather than to an error.
        if (topic is null || topic.Error.Code == ErrorCode.UnknownTopicOrPart)
        {
            return null;
        }

        // Any other topic-level error becomes a KafkaException that ends the whole pass.
        if (topic.Error.IsError)
        {
            throw new KafkaException(topic.Error);
        }

        return topic.Partitions.Count;
    }

    private static bool IsTopicAlreadyExists(CreateTopicsException ex, string topicName)
    {
        // Only this topic's result is checked; if it carries another error code, the filter is
        // false and the exception is not caught.
        var result = ex.Results.FirstOrDefault(r => r.Topic == topicName);
        return result?.Error.Code == ErrorCode.TopicAlreadyExists;
    }

    private AdminClientConfig CreateAdminConfig()
    {
        // Only connection and SASL settings are passed; AdditionalConfig is not applied to the
        // admin client. Its metadata request must not let the broker create a missing topic with
        // the broker's defaults, so that the topic is created here with its own settings.
        return new AdminClientConfig
        {
            BootstrapServers = _options.BootstrapServers,
            SecurityProtocol = _options.SecurityProtocol,
            SaslMechanism = _options.SaslMechanism,
            SaslUsername = _options.SaslUsername,
            SaslPassword = _options.SaslPassword,
            AllowAutoCreateTopics = false
        };
    }
}
