/*
 * Holds the Kafka connection, producer, consumer and topic settings as properties with defaults,
 * and checks them with DataAnnotations attributes plus IValidatableObject.Validate. Validate is an
 * iterator that yields one result per broken rule, each naming the members involved, so a caller
 * sees every problem at once rather than only the first. Several rules tie members together:
 * idempotence with Acks and MaxInFlight, heartbeat with session timeout, and the pause threshold
 * in milliseconds with the poll age in seconds.
 */
using System.ComponentModel.DataAnnotations;
using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Configuration;

/// <summary>
/// Класс конфигурации основных компонентов libmitevexKafka
/// </summary>
public class KafkaOptions : IValidatableObject
{
    /// <summary>
    /// Required also rejects empty and whitespace strings, so it fails only when configuration
    /// replaces the default with such a value.
    /// </summary>
    [Required(ErrorMessage = "BootstrapServers обязателен")]
    public string BootstrapServers { get; set; } = "localhost:9092";

    /// <summary>
    /// With no initializer the default is the enum's zero value; Validate requires both non-empty
    /// SASL credentials for every value except Plaintext.
    /// </summary>
    public SecurityProtocol SecurityProtocol { get; set; }
    public SaslMechanism SaslMechanism { get; set; } = SaslMechanism.Plain;
    public string SaslUsername { get; set; } = "";
    public string SaslPassword { get; set; } = "";
    public int MessageTimeoutMs { get; set; } = 5000;
    /// <summary>
    /// With idempotence on, Validate accepts only Acks.All and a MaxInFlight of at most 5, and the
    /// defaults below meet both.
    /// </summary>
    public bool EnableIdempotence { get; set; } = true;
    public Acks Acks { get; set; } = Acks.All;
    public int BatchSize { get; set; } = 1000000;
    public int LingerMs { get; set; } = 5; // Настройки для высокой производительности (5-3 так как 5-2 выделять оперативную память под 1000000 сообщений как то глупо)
    public int MaxInFlight { get; set; } = 5; // максимально допустимое для идемпотентного продюсера - 5
    public CompressionType CompressionType { get; set; }
    public int SendBufferBytes { get; set; } = 0;   
    public int ReceiveBufferBytes { get; set; } = 0;      
    public int RetryBackoffMs { get; set; } = 100;
    public int MessageSendMaxRetries { get; set; } = int.MaxValue;
    public int MaxPollIntervalMs { get; set; } = 300000; // 5 минут
    /// <summary>
    /// Validate requires these three to be positive and HeartbeatIntervalMs to stay below
    /// SessionTimeoutMs; the defaults give 3000 &lt; 30000.
    /// </summary>
    public int SessionTimeoutMs { get; set; } = 30000;
    public int HeartbeatIntervalMs { get; set; } = 3000;
    public PartitionAssignmentStrategy PartitionAssignmentStrategy { get; set; } = PartitionAssignmentStrategy.CooperativeSticky;
    public bool UseStaticMembership { get; set; } = false;
    public int AutoCommitIntervalMs { get; set; } = 5000; //5 seconds
    /// <summary>
    /// Measured in seconds, unlike the millisecond settings around it; Validate multiplies it by
    /// 1000 before comparing it with ConsumerPauseThresholdMs.
    /// </summary>
    public int ConsumerMaxPollAgeSeconds { get; set; } = 60;
    public int ConsumerLongProcessingWarningSeconds { get; set; } = 300;

    /// <summary>
    /// Zero is allowed, but the value must stay below ConsumerMaxPollAgeSeconds in milliseconds:
    /// the defaults give 30000 &lt; 60 * 1000 = 60000.
    /// </summary>
    public int ConsumerPauseThresholdMs { get; set; } = 30000;

    public string ClientId { get; set; } = "";

    /// <summary>
    /// KafkaTopicBootstrapService works through these entries and skips any with a blank Name or
    /// with Partitions of zero or less.
    /// </summary>
    public List<KafkaTopicOptions> Topics { get; set; } = [];
    public Dictionary<string, string> AdditionalConfig { get; set; } = [];

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // A single result covers all three members, whichever credential is missing.
        if (SecurityProtocol != SecurityProtocol.Plaintext &&
            (string.IsNullOrEmpty(SaslUsername) || string.IsNullOrEmpty(SaslPassword)))
        {
            yield return new ValidationResult(
                "SaslUsername и SaslPassword обязательны при использовании безопасного подключения",
                new[] { nameof(SecurityProtocol), nameof(SaslUsername), nameof(SaslPassword) });
        }

        if (MessageTimeoutMs <= 0)
        {
            yield return new ValidationResult(
                "MessageTimeoutMs должен быть больше 0",
                new[] { nameof(MessageTimeoutMs) });
        }

        if (BatchSize <= 0)
        {
            yield return new ValidationResult(
                "BatchSize должен быть больше 0",
                new[] { nameof(BatchSize) });
        }

        if (SendBufferBytes < 0 || ReceiveBufferBytes < 0)
        {
            yield return new ValidationResult(
                "SendBufferBytes и ReceiveBufferBytes не могут быть отрицательными",
                new[] { nameof(SendBufferBytes), nameof(ReceiveBufferBytes) });
        }

        // Example: EnableIdempotence true with Acks.Leader yields this result; with idempotence
        // off, any Acks value passes.
        if (EnableIdempotence && Acks != Acks.All)
        {
            yield return new ValidationResult(
                "EnableIdempotence требует Acks = All",
                new[] { nameof(EnableIdempotence), nameof(Acks) });
        }

        if (EnableIdempotence && MaxInFlight > 5)
        {
            yield return new ValidationResult(
                "EnableIdempotence требует MaxInFlight не больше 5",
                new[] { nameof(EnableIdempotence), nameof(MaxInFlight) });
        }

        if (MaxPollIntervalMs <= 0 || SessionTimeoutMs <= 0 || HeartbeatIntervalMs <= 0)
        {
            yield return new ValidationResult(
                "MaxPollIntervalMs, SessionTimeoutMs и HeartbeatIntervalMs должны быть больше 0",
                new[] { nameof(MaxPollIntervalMs), nameof(SessionTimeoutMs), nameof(HeartbeatIntervalMs) });
        }

        // This check also runs when a value is non-positive. SessionTimeoutMs 0 with
        // HeartbeatIntervalMs 3000 therefore yields this result as well as the positivity one
        // above.
        if (HeartbeatIntervalMs >= SessionTimeoutMs)
        {
            yield return new ValidationResult(
                "HeartbeatIntervalMs должен быть меньше SessionTimeoutMs",
                new[] { nameof(HeartbeatIntervalMs), nameof(SessionTimeoutMs) });
        }

        if (AutoCommitIntervalMs <= 0)
        {
            yield return new ValidationResult(
                "AutoCommitIntervalMs должен быть больше 0",
                new[] { nameof(AutoCommitIntervalMs) });
        }

        if (ConsumerMaxPollAgeSeconds <= 0 || ConsumerLongProcessingWarningSeconds <= 0)
        {
            yield return new ValidationResult(
                "ConsumerMaxPollAgeSeconds и ConsumerLongProcessingWarningSeconds должны быть больше 0",
                new[] { nameof(ConsumerMaxPollAgeSeconds), nameof(ConsumerLongProcessingWarningSeconds) });
        }

        if (ConsumerPauseThresholdMs < 0)
        {
            yield return new ValidationResult(
                "ConsumerPauseThresholdMs не может быть отрицательным",
                new[] { nameof(ConsumerPauseThresholdMs) });
        }

        // The long cast keeps seconds * 1000 from overflowing int for large second counts. The > 0
        // guard skips this check when the poll age has already been reported as invalid.
        if (ConsumerMaxPollAgeSeconds > 0 &&
            ConsumerPauseThresholdMs >= (long)ConsumerMaxPollAgeSeconds * 1000)
        {
            yield return new ValidationResult(
                "ConsumerPauseThresholdMs должен быть меньше ConsumerMaxPollAgeSeconds: " +
                "пока поток опроса ждёт обработчик, брокер не опрашивается, и health check " +
                "счёл бы worker неисправным",
                new[] { nameof(ConsumerPauseThresholdMs), nameof(ConsumerMaxPollAgeSeconds) });
        }
    }
}

/// <summary>
/// Класс для конфигурации топиков
/// </summary>
public class KafkaTopicOptions
{
    [Required(ErrorMessage = "Name обязателен")]
    public string Name { get; set; } = "";

    /// <summary>
    /// The Range attribute takes effect only through the DataAnnotations validator;
    /// KafkaTopicBootstrapService by itself skips only entries with Partitions of zero or less.
    /// </summary>
    [Range(1, 1024, ErrorMessage = "Partitions должно быть от 1 до 1024")]
    public int Partitions { get; set; } = 1;

    [Range(1, short.MaxValue, ErrorMessage = "ReplicationFactor должно быть от 1 до 32767")]
    public short ReplicationFactor { get; set; } = 1;

    /// <summary>
    /// When false, a topic that exists with fewer partitions than configured only produces a
    /// warning; when true, its count is raised to Partitions.
    /// </summary>
    public bool IncreasePartitionsIfNeeded { get; set; }
}
