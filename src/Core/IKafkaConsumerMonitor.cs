namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Состояние запуска consumer-ов и их worker-ов.
/// </summary>
public interface IKafkaConsumerMonitor
{
    /// <summary>
    /// Текущее состояние старта background-worker-а.
    /// </summary>
    KafkaConsumerStartupState StartupState { get; }

    /// <summary>
    /// Описание ошибки старта, если он завершился неудачно.
    /// </summary>
    string? StartupError { get; }

    /// <summary>
    /// Состояния запущенных consumer worker-ов.
    /// </summary>
    IReadOnlyList<KafkaConsumerWorkerStatus> Workers { get; }
}

/// <summary>
/// Состояние жизненного цикла background-worker-а.
/// Значения идут в порядке жизненного цикла: NotStarted → NoConsumers / WaitingForKafka → Started → Failed.
/// </summary>
public enum KafkaConsumerStartupState
{
    /// <summary>
    /// Старт ещё не инициализирован.
    /// </summary>
    NotStarted,

    /// <summary>
    /// Конфигурация не определяет ни одного потребителя.
    /// </summary>
    NoConsumers,

    /// <summary>
    /// Background-worker ещё проверяет доступность Kafka и поднимает потребителей.
    /// </summary>
    WaitingForKafka,

    /// <summary>
    /// Все настроенные потребители успешно запущены (readinessProbe → true).
    /// </summary>
    Started,

    /// <summary>
    /// Idle worker is shutting down and draining background tasks.
    /// </summary>
    Stopping,

    /// <summary>
    /// Старт был отменён или завершился ошибкой; смотри <see cref="IKafkaConsumerMonitor.StartupError"/>.
    /// </summary>
    Failed,
}
