/*
 * Starts the registered Kafka consumers without blocking host startup. StartAsync asks the factory
 * for consumers, expands each one into one or more workers and registers every worker's status
 * with the monitor. It then hands topic bootstrap and worker start to a background task, which
 * retries until the topics are ensured or the host stops. StopAsync cancels that task and the
 * workers through one shared token source and waits for them within the host's shutdown time.
 * Progress is reported through the monitor's startup state: Failed, NoConsumers, WaitingForKafka,
 * Started or Stopping.
 */
using Confluent.Kafka;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Mitevex.Kafka.Infrastructure.Configuration;
using System.ComponentModel.DataAnnotations;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Хост-сервис для запуска Kafka consumers.
/// </summary>
public class KafkaHostedService : IHostedService
{
    /// <summary>
    /// The bootstrap retry delay starts here and doubles after each failure up to
    /// BootstrapRetryMaxDelay: 5, 10, 20, 40, 60, 60 seconds.
    /// </summary>
    private static readonly TimeSpan BootstrapRetryMinDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BootstrapRetryMaxDelay = TimeSpan.FromMinutes(1);

    private readonly IKafkaConsumerFactory _consumerFactory;
    private readonly KafkaTopicBootstrapService _topicBootstrap;
    private readonly KafkaConsumerMonitor _monitor;
    private readonly ILogger<KafkaHostedService> _logger;
    private readonly KafkaOptions _options;
    private readonly KafkaConsumerClientFactory _clientFactory;
    private readonly KafkaConsumerWorkerSettings _workerSettings;
    private readonly List<KafkaConsumerWorker> _workers = new();
    /// <summary>
    /// A single source whose token goes to the bootstrap loop and to every worker's Start;
    /// StopAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// One gate instance is shared by all workers this service creates.
    /// </summary>
    private readonly KafkaConsumerShutdownGate _shutdownGate = new();
    /// <summary>
    /// Stays completed when no background startup is launched, so StopAsync can always await it.
    /// </summary>
    private Task _startupTask = Task.CompletedTask;

    /// <summary>
    /// Uses BuildClient and the default worker settings; the internal constructor lets both be
    /// replaced.
    /// </summary>
    public KafkaHostedService(
        ILogger<KafkaHostedService> logger,
        IKafkaConsumerFactory consumerFactory,
        KafkaTopicBootstrapService topicBootstrap,
        KafkaConsumerMonitor monitor,
        IOptions<KafkaOptions> options)
        : this(logger, consumerFactory, topicBootstrap, monitor, options, BuildClient, KafkaConsumerWorkerSettings.Default)
    {
    }

    internal KafkaHostedService(
        ILogger<KafkaHostedService> logger,
        IKafkaConsumerFactory consumerFactory,
        KafkaTopicBootstrapService topicBootstrap,
        KafkaConsumerMonitor monitor,
        IOptions<KafkaOptions> options,
        KafkaConsumerClientFactory clientFactory,
        KafkaConsumerWorkerSettings workerSettings)
    {
        _logger = logger;
        _consumerFactory = consumerFactory;
        _topicBootstrap = topicBootstrap;
        _monitor = monitor;
        _options = options.Value;
        _clientFactory = clientFactory;
        _workerSettings = workerSettings;

        // Invalid options throw here, so the host fails while resolving this service, before any
        // consumer is created.
        ValidateOptions(_options);

        _logger.LogInformation("KafkaHostedService инициализирован: BootstrapServers={BootstrapServers}", _options.BootstrapServers);
    }

    /// <summary>
    /// Also called before the producer is built, which the host resolves first, so that broken
    /// settings are reported by their rules rather than by the Kafka client.
    /// </summary>
    internal static void ValidateOptions(KafkaOptions options)
    {
        var validationContext = new ValidationContext(options);
        var validationResults = new List<ValidationResult>();
        // validateAllProperties makes every data-annotation attribute count, not just Required;
        // attributes inside nested objects are not visited by this call.
        if (!Validator.TryValidateObject(options, validationContext, validationResults, validateAllProperties: true))
        {
            // All messages are joined into one exception text; for example, two failures A and B
            // give "A, B".
            var errors = string.Join(", ", validationResults.Select(r => r.ErrorMessage));
            throw new InvalidOperationException($"Некорректные настройки Kafka: {errors}");
        }
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        List<IKafkaConsumer> consumers;
        try
        {
            consumers = _consumerFactory.CreateConsumers().ToList();
        }
        catch (Exception ex)
        {
            // A factory failure marks startup as Failed and is rethrown, which makes host startup
            // fail.
            _monitor.SetStartupState(KafkaConsumerStartupState.Failed, ex.Message);
            _logger.LogCritical(ex, "Не удалось создать консьюмеры Kafka, запуск приложения прерван");
            throw;
        }

        if (consumers.Count == 0)
        {
            // With no consumers, no background task is started and _startupTask stays completed.
            _monitor.SetStartupState(KafkaConsumerStartupState.NoConsumers);
            _logger.LogInformation("Консьюмеры Kafka не зарегистрированы");
            return Task.CompletedTask;
        }

        foreach (var consumer in consumers)
        {
            var workerCount = ResolveWorkerCount(consumer);
            for (var workerIndex = 0; workerIndex < workerCount; workerIndex++)
            {
                var worker = new KafkaConsumerWorker(
                    consumer,
                    workerIndex,
                    workerCount,
                    _options,
                    _clientFactory,
                    _logger,
                    _workerSettings,
                    _shutdownGate);

                _workers.Add(worker);
                // Statuses are registered before Kafka is reached, so the monitor can list every
                // worker while startup is still waiting.
                _monitor.Register(worker.Status);
            }
        }

        // This state is set before the background task is queued, so it cannot overwrite a state
        // that task sets. The task is queued with CancellationToken.None so that it always runs,
        // and it handles cancellation itself.
        _monitor.SetStartupState(KafkaConsumerStartupState.WaitingForKafka);

        // Kafka может быть ещё не готова, поэтому создание топиков и запуск worker'ов выполняются в фоне
        // и ретраятся с экспоненциальной задержкой, не блокируя старт хоста.
        _startupTask = Task.Run(() => StartWorkersAfterBootstrap(_cancellationTokenSource.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task StartWorkersAfterBootstrap(CancellationToken cancellationToken)
    {
        var delay = BootstrapRetryMinDelay;
        while (true)
        {
            try
            {
                // Loops until EnsureTopicsAsync succeeds; workers are never started before the
                // topics are ensured.
                await _topicBootstrap.EnsureTopicsAsync(cancellationToken);
                break;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation from this token ends the loop; an OperationCanceledException
                // from elsewhere falls to the general catch and is retried.
                return;
            }
            catch (Exception ex)
            {
                // The error is reported to the monitor on each failed attempt while the loop keeps
                // retrying.
                _monitor.SetStartupError(ex.Message);
                _logger.LogError(ex, "Не удалось создать или проверить Kafka-топики, консьюмеры не запущены. Повтор через {Delay}", delay);
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Shutdown during the wait ends startup without starting any worker.
                    return;
                }

                // Doubles the delay, then caps it: 40 seconds becomes 60 rather than 80, and stays
                // 60 after that.
                delay = delay * 2 > BootstrapRetryMaxDelay ? BootstrapRetryMaxDelay : delay * 2;
            }
        }

        // Cancellation can arrive after EnsureTopicsAsync returns; this check keeps workers from
        // starting during shutdown.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        foreach (var worker in _workers)
        {
            worker.Start(cancellationToken);
        }

        // Started is requested with WaitingForKafka as the expected current state; the log line is
        // written only when the call returns true.
        if (_monitor.TrySetStartupState(KafkaConsumerStartupState.WaitingForKafka, KafkaConsumerStartupState.Started))
        {
            _logger.LogInformation("Запущено {WorkerCount} worker'ов консьюмеров Kafka", _workers.Count);
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping is set first, so the monitor reports shutdown while the workers are still
        // draining.
        _monitor.SetStartupState(KafkaConsumerStartupState.Stopping);
        await _cancellationTokenSource.CancelAsync();
        // _startupTask is included so that a bootstrap loop still in its retry delay is awaited
        // too.
        var completionTasks = _workers
            .Select(worker => worker.Completion)
            .Append(_startupTask)
            .ToList();

        try
        {
            // WaitAsync bounds the wait by the host's token; if that token fires, the tasks are
            // left running and only a warning is logged.
            await Task.WhenAll(completionTasks).WaitAsync(cancellationToken);
            _logger.LogInformation("Консьюмеры Kafka остановлены");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Не дождались остановки консьюмеров Kafka за отведённое хостом время");
        }
        catch (Exception ex)
        {
            // Faults from workers or the startup task are logged rather than rethrown, so host
            // shutdown continues.
            _logger.LogWarning(ex, "Ошибка при остановке консьюмеров Kafka");
        }
    }

    private static int ResolveWorkerCount(IKafkaConsumer consumer)
    {
        // A null count means one worker, and values are clamped to 1..64; for example, 0 gives 1
        // and 100 gives 64.
        return Math.Clamp(consumer.WorkerCount ?? 1, 1, 64);
    }

    private static IConsumer<string, string> BuildClient(ConsumerConfig config, KafkaConsumerCallbacks callbacks)
    {
        // Routes the client's error, partition assignment, revocation, loss and commit events to
        // the given callbacks object.
        return new ConsumerBuilder<string, string>(config)
            .SetErrorHandler(callbacks.OnError)
            .SetPartitionsAssignedHandler(callbacks.OnPartitionsAssigned)
            .SetPartitionsRevokedHandler(callbacks.OnPartitionsRevoked)
            .SetPartitionsLostHandler(callbacks.OnPartitionsLost)
            .SetOffsetsCommittedHandler(callbacks.OnOffsetsCommitted)
            .Build();
    }
}
