/*
 * Converts messages to and from JSON text with System.Text.Json, camelCase and unindented unless
 * other options are given.
 */
using System.Text.Json;

namespace Mitevex.Kafka.Infrastructure.Core;

public class JsonMessageSerializer<TMessage> : IMessageSerializer<TMessage>
{
    private readonly JsonSerializerOptions _options;

    public JsonMessageSerializer(JsonSerializerOptions? options = null)
    {
        _options = options ?? new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    public string Serialize(TMessage message)
    {
        // Uses the runtime type rather than TMessage, so properties declared only on a derived
        // type are also written.
        return JsonSerializer.Serialize(message, message.GetType(), _options);
    }

    public TMessage Deserialize(string data)
    {
        var result = JsonSerializer.Deserialize<TMessage>(data, _options);
        // JSON that yields null, such as the literal null, becomes an InvalidOperationException,
        // so callers never receive null.
        return result ?? throw new InvalidOperationException("Deserialization returned null");
    }
}
