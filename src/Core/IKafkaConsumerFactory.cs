namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Фабрика для создания Kafka консьюмеров на основе конфигурации.
/// </summary>
public interface IKafkaConsumerFactory
{
    /// <summary>
    /// Создает Kafka консьюмеры по конфигурации.
    /// </summary>
    IEnumerable<IKafkaConsumer> CreateConsumers();
}
