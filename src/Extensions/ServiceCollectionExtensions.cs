/*
 * Wires Kafka into dependency injection: consumer registration, the monitor, the consumer factory,
 * hosted services, a lazily built producer, and a health check. CreateProducerConfig maps
 * KafkaOptions onto a Confluent ProducerConfig. Most registrations use TryAdd, so a service
 * registered earlier keeps its existing registration.
 */
using Mitevex.Kafka.Infrastructure.Configuration;
using Mitevex.Kafka.Infrastructure.Core;
using Confluent.Kafka;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;

namespace Mitevex.Kafka.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddKafkaConsumer<TConsumer>(
        this IServiceCollection services,
        IConfiguration configuration)
        where TConsumer : class, IKafkaConsumer
    {
        // Each call adds one more singleton descriptor, and KafkaConsumerFactory returns all of
        // them; registering the same type twice gives two instances.
        services.AddSingleton<IKafkaConsumer, TConsumer>();
        return services;
    }

    public static IServiceCollection AddKafkaInfrastructure(this IServiceCollection services)
    {
        try
        {
            services.TryAddSingleton<KafkaTopicBootstrapService>();
            services.TryAddSingleton<KafkaConsumerMonitor>();
            // Forwards the interface to the concrete singleton, so both resolve to one shared
            // monitor instance.
            services.TryAddSingleton<IKafkaConsumerMonitor>(sp => sp.GetRequiredService<KafkaConsumerMonitor>());
            services.TryAddSingleton<IKafkaConsumerFactory, KafkaConsumerFactory>();
            // TryAddEnumerable keeps repeated calls from adding a second shutdown service.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, KafkaProducerShutdownHostedService>());
            services.AddHostedService<KafkaHostedService>();

            // The factory runs at first resolution, so option validation and producer building
            // happen then, after this method has returned.
            services.TryAddSingleton<IProducer<string, string>>(sp =>
            {
                var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<KafkaOptions>>().Value;
                KafkaHostedService.ValidateOptions(options);
                var config = CreateProducerConfig(options);

                return new ProducerBuilder<string, string>(config)
                    .SetKeySerializer(Serializers.Utf8)
                    .SetValueSerializer(Serializers.Utf8)
                    .Build();
            });
        }
        catch (Exception ex)
        {
            throw new Exception("Kafka infrastructure service could not be initialized.", ex);
        }

        return services;
    }

    public static IHealthChecksBuilder AddKafkaConsumerHealthCheck(
        this IHealthChecksBuilder builder,
        string name = "kafka-consumers",
        HealthStatus? failureStatus = null,
        IEnumerable<string>? tags = null)
    {
        // Null tags become an empty array.
        return builder.AddCheck<KafkaConsumerHealthCheck>(name, failureStatus, tags ?? Array.Empty<string>());
    }

    internal static ProducerConfig CreateProducerConfig(KafkaOptions options)
    {
        var config = new ProducerConfig
        {
            BootstrapServers = options.BootstrapServers,
            MessageTimeoutMs = options.MessageTimeoutMs,
            EnableIdempotence = options.EnableIdempotence,
            CompressionType = options.CompressionType,
            Acks = options.Acks,
            BatchSize = options.BatchSize,
            LingerMs = options.LingerMs,
            MaxInFlight = options.MaxInFlight,
            RetryBackoffMs = options.RetryBackoffMs,
            MessageSendMaxRetries = options.MessageSendMaxRetries,
            SocketSendBufferBytes = options.SendBufferBytes,
            SocketReceiveBufferBytes = options.ReceiveBufferBytes,
            SecurityProtocol = options.SecurityProtocol,
            SaslMechanism = options.SaslMechanism,
            SaslUsername = options.SaslUsername,
            SaslPassword = options.SaslPassword
        };

        // Set only when non-blank; otherwise ClientId is left unset.
        if (!string.IsNullOrWhiteSpace(options.ClientId))
        {
            config.ClientId = options.ClientId;
        }

        // Applied last, so an entry whose key names a typed setting, such as "acks", replaces the
        // value set above.
        foreach (var (key, value) in options.AdditionalConfig)
        {
            config.Set(key, value);
        }

        return config;
    }
}
