/*
 * Resolves KafkaTopicBootstrapService, registered by AddKafkaInfrastructure, and runs
 * EnsureTopicsAsync; GetRequiredService throws if it is not registered.
 */
using Mitevex.Kafka.Infrastructure.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Mitevex.Kafka.Infrastructure.Extensions;

public static class KafkaTopicBootstrapRunner
{
    public static Task EnsureTopicsAsync(IServiceProvider services, CancellationToken cancellationToken = default)
        => services.GetRequiredService<KafkaTopicBootstrapService>().EnsureTopicsAsync(cancellationToken);
}
