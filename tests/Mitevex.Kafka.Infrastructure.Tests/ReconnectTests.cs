/*
 * Checks how consumer workers behave when the client or the broker connection fails. The first
 * test runs a broker on a local port and stops it, then waits for the consumer health check to
 * report the loss. It then starts a new broker on the same port, creates the topic again, and
 * expects both consumption and health to recover. The second test builds KafkaHostedService by
 * hand with a client factory whose first build throws. It checks that the worker rebuilds its
 * client, counts one restart and keeps the error text.
 */
using Confluent.Kafka.Admin;
using KafkaBrokerStandIn;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class ReconnectTests
{
    private sealed class ReconnectingConsumer() : TestConsumer("reconnect-orders", "reconnect-group");

    private sealed class RebuiltConsumer() : TestConsumer("rebuild-orders", "rebuild-group");

    [Fact]
    public async Task Workers_report_the_lost_broker_and_go_on_consuming_when_it_is_back()
    {
        var broker = new KafkaBroker();
        // Start(0) yields the port in use. The second broker reuses that port, so the host's
        // bootstrap address stays valid.
        var port = broker.Start(0);
        try
        {
            using var host = TestKafka.BuildHost(
                o =>
                {
                    o.BootstrapServers = $"127.0.0.1:{port}";
                    o.Topics.Add(TestKafka.Topic("reconnect-orders"));
                },
                s => s.AddKafkaConsumer<ReconnectingConsumer>(TestKafka.Configuration).AddHealthChecks().AddKafkaConsumerHealthCheck());
            await host.StartAsync();
            var consumer = host.Consumer<ReconnectingConsumer>();
            var producer = host.Producer("reconnect-orders");
            await producer.PublishAsync(new Order(1, "before"));
            await TestKafka.Eventually(() => consumer.Handled.Count == 1);

            // Disposing the broker cuts the connection while the host keeps running.
            broker.Dispose();
            var health = host.Services.GetRequiredService<HealthCheckService>();
            // Waits until the check's description carries the lost-broker text.
            await TestKafka.Eventually(() => health.CheckHealthAsync().Result.Entries["kafka-consumers"].Description!.Contains("нет связи с брокером"));

            // The variable now holds the new broker, so the finally block disposes this one; the
            // first broker was already disposed above.
            broker = new KafkaBroker();
            broker.Start(port);
            using (var admin = new AdminClientBuilder(new AdminClientConfig { BootstrapServers = $"127.0.0.1:{port}" }).Build())
            {
                // The topic is created on the new broker before the second publish.
                await admin.CreateTopicsAsync([new TopicSpecification { Name = "reconnect-orders", NumPartitions = 1, ReplicationFactor = 1 }]);
            }
            await producer.PublishAsync(new Order(2, "after"));
            await TestKafka.Eventually(() => consumer.Handled.Count == 2);
            await TestKafka.Eventually(() => health.CheckHealthAsync().Result.Status == HealthStatus.Healthy);
            await host.StopAsync();
        }
        finally
        {
            broker.Dispose();
        }
    }

    [Fact]
    public async Task A_worker_whose_client_fails_rebuilds_it_and_counts_the_restart()
    {
        using var host = TestKafka.BuildHost(o => o.Topics.Add(TestKafka.Topic("rebuild-orders")), s => s.AddKafkaConsumer<RebuiltConsumer>(TestKafka.Configuration));
        var services = host.Services;
        // Counts factory calls and is shared with the factory lambda below; Interlocked keeps the
        // count right if a worker thread builds.
        var builds = 0;
        // The host is never started, so only this hand-built service consumes. The first build
        // throws a Local_Transport KafkaException. Later builds wire in the assignment callbacks,
        // which is how the monitor learns of the assigned partition. ReconnectDelay is 100 ms.
        var hostedService = new KafkaHostedService(
            services.GetRequiredService<ILogger<KafkaHostedService>>(),
            services.GetRequiredService<IKafkaConsumerFactory>(),
            services.GetRequiredService<KafkaTopicBootstrapService>(),
            services.GetRequiredService<KafkaConsumerMonitor>(),
            services.GetRequiredService<IOptions<KafkaOptions>>(),
            (config, callbacks) => Interlocked.Increment(ref builds) == 1
                ? throw new KafkaException(ErrorCode.Local_Transport)
                : new ConsumerBuilder<string, string>(config)
                    .SetPartitionsAssignedHandler(callbacks.OnPartitionsAssigned)
                    .SetPartitionsRevokedHandler(callbacks.OnPartitionsRevoked)
                    .Build(),
            new KafkaConsumerWorkerSettings { ReconnectDelay = TimeSpan.FromMilliseconds(100) });
        var monitor = services.GetRequiredService<IKafkaConsumerMonitor>();

        await hostedService.StartAsync(CancellationToken.None);
        // One restart plus one assigned partition show that the second build succeeded and joined
        // the group.
        await TestKafka.Eventually(() => monitor.Workers.Single().Restarts == 1 && monitor.Workers.Single().AssignedPartitions == 1);
        await host.Producer("rebuild-orders").PublishAsync(new Order(1, "after the rebuild"));
        await TestKafka.Eventually(() => host.Consumer<RebuiltConsumer>().Handled.Count == 1);
        await hostedService.StopAsync(CancellationToken.None);

        // Exactly two builds: the failing one and the rebuild.
        Assert.Equal(2, builds);
        // LastError holds the message of the Local_Transport error from the first build.
        Assert.Equal("Local: Broker transport failure", monitor.Workers.Single().LastError);
    }
}
