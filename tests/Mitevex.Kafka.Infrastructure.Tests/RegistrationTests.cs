/*
 * Builds a real host with two consumers added through AddKafkaConsumer and checks what the library
 * puts in the container. That means a string producer, the topic bootstrap service, one monitor
 * object behind both its class and its interface, and exactly two hosted services in a fixed
 * order.
 */
namespace Mitevex.Kafka.Infrastructure.Tests;

public class RegistrationTests
{
    private sealed class FirstConsumer() : TestConsumer("registration-first", "registration-group");

    private sealed class SecondConsumer() : TestConsumer("registration-second", "registration-group");

    [Fact]
    public void AddKafkaInfrastructure_registers_every_service_and_each_AddKafkaConsumer_adds_one_consumer()
    {
        using var host = TestKafka.BuildHost(_ => { }, services => services
            .AddKafkaConsumer<FirstConsumer>(TestKafka.Configuration)
            .AddKafkaConsumer<SecondConsumer>(TestKafka.Configuration));
        var provider = host.Services;

        Assert.NotNull(provider.GetRequiredService<IProducer<string, string>>());
        Assert.NotNull(provider.GetRequiredService<KafkaTopicBootstrapService>());
        // Assert.Same proves the class and the interface resolve to one shared monitor instance.
        Assert.Same(provider.GetRequiredService<KafkaConsumerMonitor>(), provider.GetRequiredService<IKafkaConsumerMonitor>());
        var consumers = provider.GetRequiredService<IKafkaConsumerFactory>().CreateConsumers().ToList();
        // The factory must return consumers in registration order, so swapping the two
        // AddKafkaConsumer calls would fail this assertion.
        Assert.Equal([typeof(FirstConsumer), typeof(SecondConsumer)], consumers.Select(c => c.GetType()));
        Assert.Equal(
            [typeof(KafkaProducerShutdownHostedService), typeof(KafkaHostedService)],
            provider.GetServices<IHostedService>().Select(s => s.GetType()));
    }
}
