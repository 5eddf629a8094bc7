using System.Text.Json;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Интерфейс для сериализации/десериализации сообщений Kafka.
/// </summary>
public interface IMessageSerializer<TMessage>
{
    /// <summary>
    /// Сериализует сообщение в JSON-строку.
    /// </summary>
    string Serialize(TMessage message);

    /// <summary>
    /// Десериализует JSON-строку в объект сообщения.
    /// </summary>
    TMessage Deserialize(string data);
}
