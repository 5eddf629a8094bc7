/*
 * Round-trips an Order through JsonMessageSerializer, pinning the camelCase JSON shape, and checks
 * that a JSON null payload makes Deserialize throw instead of returning null.
 */
namespace Mitevex.Kafka.Infrastructure.Tests;

public class SerializerTests
{
    [Fact]
    public void Serialize_and_Deserialize_round_trip_and_a_json_null_throws()
    {
        var serializer = new JsonMessageSerializer<Order>();

        var json = serializer.Serialize(new Order(5, "five"));

        Assert.Equal("""{"id":5,"text":"five"}""", json);
        Assert.Equal(new Order(5, "five"), serializer.Deserialize(json));
        Assert.Throws<InvalidOperationException>(() => serializer.Deserialize("null"));
    }
}
