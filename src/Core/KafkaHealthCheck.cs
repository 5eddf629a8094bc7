/*
 * Reports Kafka health from the local state of the shared string/string producer. A missing or
 * invalid native handle is Unhealthy, and anything else is Healthy. No request goes to the
 * brokers, so a Healthy result does not show that a broker is reachable.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Health check для проверки доступности Kafka.
/// </summary>
public class KafkaHealthCheck : IHealthCheck
{
    private readonly IProducer<string, string> _producer;
    private readonly ILogger<KafkaHealthCheck> _logger;

    public KafkaHealthCheck(IProducer<string, string> producer, ILogger<KafkaHealthCheck> logger)
    {
        _producer = producer ?? throw new ArgumentNullException(nameof(producer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Healthcheck общего состояния Kafka
    /// </summary>
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // Handle is checked for null first, so IsInvalid is never read on a null handle.
            if (_producer.Handle == null || _producer.Handle.IsInvalid)
            {
                _logger.LogWarning("Kafka health check: producer handle недействителен");
                return Task.FromResult(HealthCheckResult.Unhealthy("Kafka producer недоступен"));
            }

            _logger.LogDebug("Kafka health check: producer активен");
            return Task.FromResult(HealthCheckResult.Healthy("Kafka producer активен и готов к работе"));
        }
        catch (Exception ex)
        {
            // Any exception while reading the handle becomes an Unhealthy result carrying that
            // exception, rather than propagating to the health-check runner.
            _logger.LogError(ex, "Kafka health check failed: {Message}", ex.Message);
            return Task.FromResult(HealthCheckResult.Unhealthy($"Не удалось проверить Kafka: {ex.Message}", ex));
        }
    }
}
