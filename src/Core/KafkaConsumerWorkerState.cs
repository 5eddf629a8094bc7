namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>Состояние жизненного цикла consumer worker-а.</summary>
public enum KafkaConsumerWorkerState
{
    /// <summary>Создан, платформенный цикл ещё не вызывался.</summary>
    Created,
    /// <summary>Создаётся Kafka-клиент и выполняется Subscribe.</summary>
    Connecting,
    /// <summary>Consume/poll цикл выполняется.</summary>
    Running,
    /// <summary>Сообщение принято handler-ом или delivery-gate`ом.</summary>
    Processing,
    /// <summary>Worker ждёт повторную попытку подключения.</summary>
    Reconnecting,
    /// <summary>Worker остановлен или исчерпал повторные попытки.</summary>
    Stopped,
}
