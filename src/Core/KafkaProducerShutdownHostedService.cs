/*
 * Flushes and disposes the shared string/string producer when the host stops, and does nothing on
 * start. Flush and Dispose each sit in their own try block, so a failed flush still leads to
 * disposal. Neither error stops host shutdown.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mitevex.Kafka.Infrastructure.Core
{
    /// <summary>
    /// Hosted-сервис для безопасной остановки Kafka Producer при завершении приложения.
    /// Выполняет flush и освобождение ресурсов producer-а без зависимости от порядка
    /// остановки других сервисов в DI-контейнере.
    /// </summary>
    public sealed class KafkaProducerShutdownHostedService : IHostedService
    {
        private readonly IProducer<string, string> _producer;
        private readonly ILogger<KafkaProducerShutdownHostedService> _logger;

        public KafkaProducerShutdownHostedService(IProducer<string, string> producer, ILogger<KafkaProducerShutdownHostedService> logger)
        {
            _producer = producer;
            _logger = logger;
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Blocks the stopping thread for up to 10 seconds while queued messages are
                // delivered; the host's cancellation token is not consulted, and Flush's count of
                // remaining messages is not used.
                _producer.Flush(TimeSpan.FromSeconds(10));
                _logger.LogInformation("Kafka producer: flush при остановке приложения выполнен");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kafka producer: ошибка flush при остановке приложения");
            }

            try
            {
                // Runs even when Flush threw, because the earlier catch does not return.
                _producer.Dispose();
                _logger.LogInformation("Kafka producer: освобождён при остановке приложения");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kafka producer: ошибка dispose при остановке приложения");
            }

            return Task.CompletedTask;
        }
    }
}
