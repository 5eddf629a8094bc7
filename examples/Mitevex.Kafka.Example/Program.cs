/*
 * Runs a console host that binds KafkaOptions to the "Kafka" configuration section, registers the
 * Kafka infrastructure, OrderConsumer, an OrderProducer singleton and health checks, ensures the
 * topics and then starts the host. Each non-blank line typed on standard input becomes an Order
 * with the next id and is published to "orders". OrderConsumer, in group "orders-example", reads
 * it back and prints its partition, offset, key, order and messageId header. Typing "health" runs
 * every registered check and prints each status, description and data entry. End of input stops
 * the host.
 */
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mitevex.Kafka.Infrastructure.Configuration;
using Mitevex.Kafka.Infrastructure.Core;
using Mitevex.Kafka.Infrastructure.Extensions;
using System.Text;

// appsettings.json is read from the output folder, so the example runs from any directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.Configure<KafkaOptions>(builder.Configuration.GetSection("Kafka"));
builder.Services.AddKafkaInfrastructure();
builder.Services.AddKafkaConsumer<OrderConsumer>(builder.Configuration);
builder.Services.AddSingleton<OrderProducer>();
builder.Services.AddHealthChecks()
    .AddKafkaConsumerHealthCheck()
    .AddCheck<KafkaHealthCheck>("kafka");
using var host = builder.Build();

await KafkaTopicBootstrapRunner.EnsureTopicsAsync(host.Services);
await host.StartAsync();

var producer = host.Services.GetRequiredService<OrderProducer>();
var health = host.Services.GetRequiredService<HealthCheckService>();
var nextId = 1;
while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "health")
    {
        var report = await health.CheckHealthAsync();
        foreach (var (name, entry) in report.Entries)
        {
            Console.WriteLine($"{name}: {entry.Status} - {entry.Description}");
            foreach (var (key, value) in entry.Data) Console.WriteLine($"  {key}: {value}");
        }
    }
    else if (!string.IsNullOrWhiteSpace(line))
    {
        // Ids count only published lines: the input "a", "health", "b" publishes ids 1 and 2.
        await producer.PublishAsync(new Order(nextId++, line));
    }
}

await host.StopAsync();

public record Order(int Id, string Text);

public class OrderProducer(IProducer<string, string> producer, ILogger<OrderProducer> logger)
    : BaseKafkaProducer<Order>(producer, logger)
{
    public override string Topic => "orders";
}

public class OrderConsumer : IKafkaConsumer
{
    private readonly JsonMessageSerializer<Order> _serializer = new();

    public string Topic => "orders";
    public string ConsumerGroup => "orders-example";

    public Task HandleAsync(ConsumeResult<string, string> message)
    {
        var order = _serializer.Deserialize(message.Message.Value);
        // GetLastBytes throws when the message has no messageId header, and takes the last one
        // when there are several.
        var messageId = Encoding.UTF8.GetString(message.Message.Headers.GetLastBytes("messageId"));
        Console.WriteLine($"received p{message.Partition.Value} o{message.Offset.Value} key={message.Message.Key}: {order} messageId={messageId}");
        return Task.CompletedTask;
    }
}
