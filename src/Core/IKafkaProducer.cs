using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Интерфейс для Kafka Producer'а
/// </summary>
public interface IKafkaProducer<in TMessage> : IDisposable
{
    /// <summary>
    /// Публикует сообщение в топик Kafka с автоматической генерацией ключа
    /// </summary>
    /// <param name="message">Сообщение для отправки</param>
    /// <param name="headers">Заголовки Kafka</param>
    Task PublishAsync(TMessage message, Headers? headers = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Публикует сообщение в топик Kafka с указанным ключом
    /// </summary>
    /// <param name="message">Сообщение для отправки</param>
    /// <param name="key">Ключ сообщения</param>
    /// <param name="headers">Заголовки Kafka</param>
    Task PublishAsync(TMessage message, string key, Headers? headers = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Название топика, в который отправляются сообщения
    /// </summary>
    string Topic { get; }
}
