/*
 * Reports consumer health from the shared monitor. The startup state is checked first, and
 * per-worker checks run only once startup has moved past the states it lists. A worker fails when
 * it has not polled, or has not connected, for longer than ConsumerMaxPollAgeSeconds; recent
 * connectivity errors, a shorter unconnected stretch and long message handling only produce
 * warnings. Failures outrank warnings, and each worker's one-line description is attached as
 * result data.
 */
using Mitevex.Kafka.Infrastructure.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Проверка жизни потоков опроса брокера.
/// </summary>
public class KafkaConsumerHealthCheck : IHealthCheck
{
    private readonly IKafkaConsumerMonitor _monitor;
    private readonly KafkaOptions _options;

    public KafkaConsumerHealthCheck(IKafkaConsumerMonitor monitor, IOptions<KafkaOptions> options)
    {
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // No registered consumers counts as healthy because nothing is expected to poll; TrimEnd
        // drops the trailing space when StartupError adds no text.
        var result = _monitor.StartupState switch
        {
            KafkaConsumerStartupState.NotStarted => HealthCheckResult.Degraded(
                "Консьюмеры Kafka ещё не запускались"),
            KafkaConsumerStartupState.NoConsumers => HealthCheckResult.Healthy(
                "Консьюмеры Kafka не зарегистрированы"),
            KafkaConsumerStartupState.WaitingForKafka => HealthCheckResult.Unhealthy(
                $"Консьюмеры Kafka не запущены: ожидание Kafka. {_monitor.StartupError}".TrimEnd()),
            KafkaConsumerStartupState.Failed => HealthCheckResult.Unhealthy(
                $"Консьюмеры Kafka не созданы. {_monitor.StartupError}".TrimEnd()),
            KafkaConsumerStartupState.Stopping => HealthCheckResult.Degraded(
                "Консьюмеры Kafka останавливаются"),
            _ => CheckWorkers()
        };
        return Task.FromResult(result);
    }

    private HealthCheckResult CheckWorkers()
    {
        var now = DateTimeOffset.UtcNow;
        // Both thresholds come from options in seconds; with ConsumerMaxPollAgeSeconds = 30,
        // silence of 31 s fails a worker.
        var maxPollAge = TimeSpan.FromSeconds(_options.ConsumerMaxPollAgeSeconds);
        var longProcessing = TimeSpan.FromSeconds(_options.ConsumerLongProcessingWarningSeconds);
        var failures = new List<string>();
        var warnings = new List<string>();
        var data = new Dictionary<string, object>();

        foreach (var worker in _monitor.Workers)
        {
            // Key example: group "orders", type "OrderConsumer", index 2 gives
            // "orders/OrderConsumer/w2"; if two workers share a key, the later description
            // replaces the earlier one in data.
            var key = $"{worker.ConsumerGroup}/{worker.ConsumerType}/w{worker.WorkerIndex}";
            data[key] = Describe(worker, now);

            // Worker states not listed in this switch add only their data entry, with no failure
            // or warning.
            switch (worker.State)
            {
                case KafkaConsumerWorkerState.Stopped:
                    failures.Add($"{key}: worker остановлен. {worker.LastError}".TrimEnd());
                    break;

                case KafkaConsumerWorkerState.Running:
                case KafkaConsumerWorkerState.Processing:
                    // A worker that has never polled is measured from its last state change
                    // instead. Example: maxPollAge 30 s, last poll 45 s ago, so 45 > 30 and the
                    // message reads "не вызывал Consume 45 с".
                    var pollReference = worker.LastPollAt ?? worker.StateChangedAt;
                    var pollSilence = now - pollReference;
                    if (pollSilence > maxPollAge)
                        failures.Add(
                            $"{key}: поток опроса не вызывал Consume {Format(pollSilence)}. {worker.LastError}".TrimEnd());
                    // Only connectivity errors within the last maxPollAge count, and a worker that
                    // is still polling only warns about them.
                    if (worker.LastConnectivityErrorAt is { } brokerAt && now - brokerAt <= maxPollAge)
                        warnings.Add($"{key}: нет связи с брокером. {worker.LastError}".TrimEnd());
                    // Long handling warns independently of poll silence, once it exceeds
                    // ConsumerLongProcessingWarningSeconds.
                    if (worker.ProcessingSince is { } processingAt && now - processingAt > longProcessing)
                        warnings.Add($"{key}: обработка сообщения идёт {Format(now - processingAt)}");
                    break;

                case KafkaConsumerWorkerState.Created:
                case KafkaConsumerWorkerState.Connecting:
                case KafkaConsumerWorkerState.Reconnecting:
                    var elapsed = now - worker.StateChangedAt;
                    var note = $"{key}: не подключён {Format(elapsed)}. {worker.LastError}".TrimEnd();
                    // Example with maxPollAge 30 s: connecting for 10 s is a warning, while
                    // connecting for 40 s is a failure.
                    if (elapsed > maxPollAge)
                        failures.Add(note);
                    else
                        warnings.Add(note);
                    break;
            }
        }

        // Warnings are appended after failures, so the unhealthy message lists every problem
        // found.
        if (failures.Count > 0)
            return HealthCheckResult.Unhealthy(
                string.Join("; ", failures.Concat(warnings)),
                data: data);
        if (warnings.Count > 0)
            return HealthCheckResult.Degraded(string.Join("; ", warnings), data: data);

        // Also reached with zero workers, which yields a healthy count of 0.
        return HealthCheckResult.Healthy(
            $"Worker'ов: {_monitor.Workers.Count}, все опрашивают брокер",
            data);
    }

    /// <summary>
    /// Builds one line per worker for the result data; a missing timestamp shows a placeholder
    /// instead of an age.
    /// </summary>
    private static string Describe(KafkaConsumerWorkerStatus worker, DateTimeOffset now)
    {
        var lastPoll = worker.LastPollAt is { } pollAt
            ? Format(now - pollAt) + " назад"
            : "ещё не было";
        var processing = worker.ProcessingSince is { } processingAt
            ? Format(now - processingAt)
            : "нет";
        var broker = worker.LastConnectivityErrorAt is { } brokerAt
            ? Format(now - brokerAt) + " назад"
            : "нет";
        return $"state={worker.State}, partitions={worker.AssignedPartitions}, lag={worker.Lag}, " +
               $"lastPoll={lastPoll}, processing={processing}, connectivityError={broker}, restarts={worker.Restarts}";
    }

    /// <summary>
    /// Truncates to whole seconds, so 1.9 s prints as "1 с"; anything under one second, including
    /// negative spans, gets the fixed phrase.
    /// </summary>
    private static string Format(TimeSpan span) => span.TotalSeconds < 1
        ? "менее 1 с"
        : $"{(int)span.TotalSeconds} с";
}
