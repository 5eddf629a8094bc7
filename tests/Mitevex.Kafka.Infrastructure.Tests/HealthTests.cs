/*
 * Checks the consumer health check registered under "kafka-consumers": its status before start,
 * once every worker is assigned and polling, and after stop. It also checks the per-worker data
 * the check reports, and how it reports a host with no consumers and a broker that cannot be
 * reached. The tests read IKafkaConsumerMonitor as well, to confirm how out-of-range WorkerCount
 * values are clamped.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Mitevex.Kafka.Infrastructure.Tests;

public class HealthTests
{
    private sealed class PairConsumer() : TestConsumer("health-orders", "health-group"), IKafkaConsumer
    {
        public int? WorkerCount => 2;
    }

    private sealed class NoWorkerCountConsumer() : TestConsumer("health-unreachable", "health-zero"), IKafkaConsumer
    {
        public int? WorkerCount => 0;
    }

    private sealed class ManyWorkersConsumer() : TestConsumer("health-unreachable", "health-many"), IKafkaConsumer
    {
        public int? WorkerCount => 100;
    }

    private static IHost BuildHost(Action<KafkaOptions> configure, Action<IServiceCollection> consumers)
        => TestKafka.BuildHost(configure, s =>
        {
            consumers(s);
            s.AddHealthChecks().AddKafkaConsumerHealthCheck();
        });

    private static async Task<HealthReportEntry> Check(IHost host)
        => (await host.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync()).Entries["kafka-consumers"];

    [Fact]
    public async Task Consumer_health_follows_startup_and_reports_every_worker()
    {
        using var host = BuildHost(o => o.Topics.Add(TestKafka.Topic("health-orders", 2)), s => s.AddKafkaConsumer<PairConsumer>(TestKafka.Configuration));
        // Before StartAsync the check already answers, and it answers Degraded rather than
        // Unhealthy.
        Assert.Equal(HealthStatus.Degraded, (await Check(host)).Status);

        await host.StartAsync();
        var monitor = host.Services.GetRequiredService<IKafkaConsumerMonitor>();
        // Two workers on a two-partition topic get one partition each. Waiting for LastPollAt
        // ensures the poll field is filled in the reported data.
        await TestKafka.Eventually(() => monitor.StartupState == KafkaConsumerStartupState.Started && monitor.Workers.All(w => w.AssignedPartitions == 1 && w.LastPollAt != null));
        var started = await Check(host);
        Assert.Equal(HealthStatus.Healthy, started.Status);
        // One key per worker, formed as group, consumer type name and worker index.
        Assert.Equal(["health-group/PairConsumer/w0", "health-group/PairConsumer/w1"], started.Data.Keys.Order());
        Assert.All(started.Data.Values, d => Assert.StartsWith("state=Running, partitions=1, lag=0, lastPoll=", (string)d));
        Assert.All(started.Data.Values, d => Assert.EndsWith("restarts=0", (string)d));

        await host.StopAsync();
        Assert.Equal(HealthStatus.Degraded, (await Check(host)).Status);
    }

    [Fact]
    public async Task No_consumers_is_healthy_and_waiting_for_an_unreachable_broker_is_unhealthy_with_clamped_workers()
    {
        using var idle = BuildHost(_ => { }, _ => { });
        await idle.StartAsync();
        // With no consumers registered there is nothing to wait for, so the check is Healthy.
        Assert.Equal(HealthStatus.Healthy, (await Check(idle)).Status);
        await idle.StopAsync();

        using var waiting = BuildHost(o =>
            {
                // A loopback address the test treats as an unreachable broker, so startup keeps
                // waiting.
                o.BootstrapServers = "127.0.0.1:1";
                o.Topics.Add(TestKafka.Topic("health-unreachable"));
            },
            s => s.AddKafkaConsumer<NoWorkerCountConsumer>(TestKafka.Configuration).AddKafkaConsumer<ManyWorkersConsumer>(TestKafka.Configuration));
        await waiting.StartAsync();
        var entry = await Check(waiting);
        Assert.Equal(HealthStatus.Unhealthy, entry.Status);
        Assert.StartsWith("Консьюмеры Kafka не запущены: ожидание Kafka", entry.Description);
        var workers = waiting.Services.GetRequiredService<IKafkaConsumerMonitor>().Workers;
        // Workers are listed even while startup waits: WorkerCount 0 becomes 1 worker and 100
        // becomes 64.
        Assert.Equal(1, workers.Count(w => w.ConsumerGroup == "health-zero"));
        Assert.Equal(64, workers.Count(w => w.ConsumerGroup == "health-many"));
        await waiting.StopAsync();
    }
}
