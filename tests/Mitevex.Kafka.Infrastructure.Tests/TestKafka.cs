/*
 * Shared test plumbing: a broker started once per run and reached through Servers, and a BuildHost
 * that wires the library into a generic host with fast group timings and captured logs. Helpers
 * fetch a consumer, build a producer, poll for a condition and read committed offsets.
 * TestConsumer records every message it handles or fails, and LogCapture keeps every log entry for
 * assertions.
 */
using System.Collections.Concurrent;
using KafkaBrokerStandIn;
using Microsoft.Extensions.Configuration;

namespace Mitevex.Kafka.Infrastructure.Tests;

/// <summary>
/// The broker stand-in shared by the test run, and hosts joined the way an application joins the
/// library. Topic and group names are unique per test, so tests share the broker.
/// </summary>
internal static class TestKafka
{
    /// <summary>
    /// Lazy starts the broker on the first read of Servers and only once, even when tests run in
    /// parallel.
    /// </summary>
    private static readonly Lazy<KafkaBroker> SharedBroker = new(() =>
    {
        var broker = new KafkaBroker();
        broker.Start(0);
        return broker;
    });

    public static string Servers => $"127.0.0.1:{SharedBroker.Value.Port}";

    /// <summary>What an application hands AddKafkaConsumer; the consumers here need no settings.</summary>
    public static IConfiguration Configuration { get; } = new ConfigurationBuilder().Build();

    public static IHost BuildHost(Action<KafkaOptions> configure, Action<IServiceCollection>? services = null)
    {
        var builder = Host.CreateApplicationBuilder();
        var logs = new LogCapture();
        // Other providers are cleared so only LogCapture receives entries, from Information level
        // upward.
        builder.Logging.ClearProviders().AddProvider(logs).SetMinimumLevel(LogLevel.Information);
        // Registered as a singleton so tests can fetch this same instance from the container and
        // read its entries.
        builder.Services.AddSingleton(logs);
        // The test timings are set first and the caller's configure runs last, so a test can
        // override any of them, BootstrapServers included.
        builder.Services.Configure<KafkaOptions>(o =>
        {
            o.BootstrapServers = Servers;
            o.HeartbeatIntervalMs = 300;
            o.SessionTimeoutMs = 6000;
            o.AutoCommitIntervalMs = 200;
            configure(o);
        });
        builder.Services.AddKafkaInfrastructure();
        // Extra registrations run after AddKafkaInfrastructure, in the order an application uses.
        services?.Invoke(builder.Services);
        return builder.Build();
    }

    public static KafkaTopicOptions Topic(string name, int partitions = 1) => new() { Name = name, Partitions = partitions };

    /// <summary>
    /// Single throws if none or more than one registered consumer is of type T.
    /// </summary>
    public static T Consumer<T>(this IHost host) => host.Services.GetServices<IKafkaConsumer>().OfType<T>().Single();

    /// <summary>
    /// Each call builds a new OrderProducer over the host's shared IProducer, so one host can write
    /// to several topics.
    /// </summary>
    public static OrderProducer Producer(this IHost host, string topic) => new(
        host.Services.GetRequiredService<IProducer<string, string>>(),
        host.Services.GetRequiredService<ILogger<OrderProducer>>(),
        topic);

    /// <summary>
    /// Polls every 50 ms and checks the condition before the deadline, so a condition that turns
    /// true at the deadline still passes. With the default of 30, it gives up after about 30
    /// seconds with a TimeoutException.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time");
            await Task.Delay(50);
        }
    }

    /// <summary>The group's committed offsets, read without joining it.</summary>
    public static List<long> Committed(string group, string topic, int partitions)
    {
        using var consumer = new ConsumerBuilder<string, string>(new ConsumerConfig { BootstrapServers = Servers, GroupId = group }).Build();
        // Results are sorted by partition, so index i of the list holds the offset of partition i.
        return consumer.Committed(Enumerable.Range(0, partitions).Select(p => new TopicPartition(topic, p)), TimeSpan.FromSeconds(10))
            .OrderBy(o => o.Partition.Value)
            .Select(o => o.Offset.Value)
            .ToList();
    }
}

public record Order(int Id, string Text);

/// <summary>
/// PriorityOrder derives from Order, so it can go through a producer typed for Order.
/// </summary>
public record PriorityOrder(int Id, string Text, int Priority) : Order(Id, Text);

/// <summary>
/// The topic is fixed per instance from the constructor argument.
/// </summary>
public class OrderProducer(IProducer<string, string> producer, ILogger logger, string topic)
    : BaseKafkaProducer<Order>(producer, logger)
{
    public override string Topic => topic;
}

/// <summary>Records what the worker hands it; subclasses set the topic, group and policies.</summary>
public abstract class TestConsumer(string topic, string group) : IKafkaConsumer
{
    public string Topic => topic;
    public string ConsumerGroup => group;
    public ConcurrentQueue<ConsumeResult<string, string>> Handled { get; } = new();
    public ConcurrentQueue<(ConsumeResult<string, string> Message, Exception Error)> Failed { get; } = new();

    /// <summary>
    /// Virtual so a subclass can replace the recording with its own handling.
    /// </summary>
    public virtual Task HandleAsync(ConsumeResult<string, string> message)
    {
        Handled.Enqueue(message);
        return Task.CompletedTask;
    }

    public Task HandleFailed(ConsumeResult<string, string> message, Exception exception)
    {
        Failed.Enqueue((message, exception));
        return Task.CompletedTask;
    }
}

public sealed class LogCapture : ILoggerProvider
{
    public ConcurrentQueue<(LogLevel Level, string Message, Exception? Error)> Entries { get; } = new();

    /// <summary>
    /// Each category gets its own logger, but all of them write to this provider's one queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this);

    public void Dispose()
    {
    }

    private sealed class Logger(LogCapture capture) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Always enabled; filtering is left to the minimum level set in BuildHost.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// The message is formatted when logged, so tests match on the final text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => capture.Entries.Enqueue((logLevel, formatter(state, exception), exception));
    }
}
