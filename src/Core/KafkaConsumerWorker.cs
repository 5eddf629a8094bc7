/*
 * Runs one Kafka consumer worker on its own thread. Run creates a client, subscribes it and hands
 * it to RunPollLoop, which polls, gathers a single record or a batch, and processes it on the
 * thread pool. While work runs, partitions are paused but polling continues so the member stays in
 * the group. CompleteProcessing turns the outcome into stored offsets, which the periodic auto
 * commit sends, or into a rewind plus a delayed resume. Client callbacks and the poll thread share
 * state only through volatile flags and Status. Polling failures and fatal client errors rebuild
 * the client after a delay; cancellation finishes in-flight work, commits and meets the other
 * workers at a shared shutdown gate.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Confluent.Kafka;
using Microsoft.Extensions.Logging;
using Mitevex.Kafka.Infrastructure.Configuration;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Status is written by the worker thread and by client callbacks. Completion finishes when Run
/// exits, whether through cancellation or through an error that escapes the reconnect loop.
/// </summary>
internal sealed class KafkaConsumerWorker
{
    /// <summary>
    /// Upper bound applied to the handler's MaxBatchSize in ResolveMaxBatchSize: a handler asking
    /// for 50 000 gets 10 000, and one asking for 0 gets 1.
    /// </summary>
    internal const int MaxBatchSizeLimit = 10_000;

    /// <summary>
    /// Upper bound for the batch gathering window in ResolveMaxBatchWait: 30 s becomes 10 s and a
    /// negative wait becomes zero, so collecting one batch keeps the poll thread out of its normal
    /// loop for about this long at most.
    /// </summary>
    internal static readonly TimeSpan MaxBatchWaitLimit = TimeSpan.FromSeconds(10);

    private readonly IKafkaConsumer _consumer;
    /// <summary>
    /// Non-null when the handler also implements the batch interface; this one check selects
    /// CollectBatch and ProcessBatch over single-message processing throughout the worker.
    /// </summary>
    private readonly IKafkaBatchConsumer? _batchConsumer;
    private readonly int _workerIndex;
    private readonly int _workerCount;
    private readonly KafkaOptions _options;
    private readonly KafkaConsumerClientFactory _clientFactory;
    private readonly ILogger _logger;
    private readonly KafkaConsumerWorkerSettings _settings;
    private readonly LogThrottle _logThrottle;
    /// <summary>
    /// How long StartProcessing blocks the poll thread waiting for the handler before it pauses all
    /// partitions and leaves the work in the background; handlers that finish within it need no
    /// pause/resume round trip.
    /// </summary>
    private readonly TimeSpan _pauseThreshold;
    private readonly string _clientId;
    private readonly string _consumerType;
    private readonly AutoOffsetReset _autoOffsetReset;
    private readonly KafkaConsumerShutdownGate? _shutdownGate;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline on the
    /// worker thread inside Run's finally block.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds 0 until this worker has arrived at the shutdown gate, then 1. It is swapped with
    /// Interlocked so the two call sites in Run arrive only once between them.
    /// </summary>
    private int _gateArrived;
    /// <summary>
    /// Set by ProbeBrokerOnShutdown and reset for every new client. Either probe flag overrides the
    /// connectivity-error time window in IsBrokerUnreachable.
    /// </summary>
    private volatile bool _brokerProbeFailed;
    private volatile bool _brokerProbeSucceeded;
    private volatile bool _started;
    /// <summary>
    /// Written by the error callback and read on the poll thread by RunPollLoop and CollectBatch. A
    /// non-null value makes the poll loop throw, and Run then recreates the client.
    /// </summary>
    private volatile Error? _fatalError;
    /// <summary>
    /// Set by the rebalance callbacks, which fire while Consume runs. The poll loop clears it after
    /// Consume returns and then calls RefreshAssignment.
    /// </summary>
    private volatile bool _assignmentChanged;
    /// <summary>
    /// Cleared on every assignment change, so the committed offsets of the new assignment are
    /// compared with the partition watermarks once before further polling.
    /// </summary>
    private volatile bool _offsetsValidated;

    public KafkaConsumerWorker(
        IKafkaConsumer consumer,
        int workerIndex,
        int workerCount,
        KafkaOptions options,
        KafkaConsumerClientFactory clientFactory,
        ILogger logger,
        KafkaConsumerWorkerSettings? settings = null,
        KafkaConsumerShutdownGate? shutdownGate = null)
    {
        _consumer = consumer;
        _batchConsumer = consumer as IKafkaBatchConsumer;
        _workerIndex = workerIndex;
        _workerCount = workerCount;
        _options = options;
        _clientFactory = clientFactory;
        _logger = logger;
        _settings = settings ?? KafkaConsumerWorkerSettings.Default;
        _shutdownGate = shutdownGate;
        // One throttle serves error, commit and consume logs. Its keys include the error code, so
        // different codes are throttled independently.
        _logThrottle = new LogThrottle(_settings.ErrorLogThrottle);
        // An explicit FastCompletionWait wins. Otherwise the threshold comes from options, capped
        // at half of max.poll.interval.ms by ResolvePauseThreshold.
        _pauseThreshold = _settings.FastCompletionWait ?? ResolvePauseThreshold(options);

        // This is the runtime type name of the handler, so workers of the same handler class share
        // it and differ only by index.
        _consumerType = consumer.GetType().Name;
        // A handler without its own setting starts from the earliest offset when its group has no
        // committed offset for a partition.
        _autoOffsetReset = consumer.AutoOffsetReset ?? AutoOffsetReset.Earliest;
        // Example: with no ClientId in options, group "orders", handler type OrderHandler and
        // worker 2 give "orders-OrderHandler-w2"; with ClientId "svc" the result is
        // "svc-OrderHandler-w2".
        _clientId = string.IsNullOrWhiteSpace(options.ClientId)
            ? $"{consumer.ConsumerGroup}-{_consumerType}-w{workerIndex}"
            : $"{options.ClientId}-{_consumerType}-w{workerIndex}";
        Status = new KafkaConsumerWorkerStatus(
            _consumerType,
            consumer.Topic,
            consumer.ConsumerGroup,
            workerIndex,
            workerCount,
            _clientId);
    }

    public KafkaConsumerWorkerStatus Status { get; }

    /// <summary>
    /// A worker that was never started reports a finished task, so awaiting the Completion of all
    /// workers cannot hang on one that did not run.
    /// </summary>
    public Task Completion => _started ? _completion.Task : Task.CompletedTask;

    /// <summary>
    /// Runs Run on a dedicated thread because the poll loop blocks in Consume and in waits for its
    /// whole lifetime.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        _started = true;
        // Registering before the thread starts means the gate already counts this worker when any
        // worker reaches WaitAll.
        _shutdownGate?.Register();
        new Thread(() => Run(cancellationToken))
        {
            // A background thread does not keep the process alive if shutdown does not wait for
            // Completion.
            IsBackground = true,
            Name = $"kafka-{_consumer.ConsumerGroup}-w{_workerIndex}"
        }.Start();
    }

    /// <summary>
    /// The outer loop owns the client's lifetime: each pass builds a fresh client, subscribes and
    /// runs RunPollLoop until it throws. Cancellation leaves the loop after the shutdown steps; any
    /// other exception closes the client and retries after ReconnectDelay. Because it is internal
    /// and marks itself started, it can also run directly on the calling thread.
    /// </summary>
    internal void Run(CancellationToken cancellationToken)
    {
        _started = true;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                IConsumer<string, string>? client = null;
                try
                {
                    Status.SetState(KafkaConsumerWorkerState.Connecting);
                    // The per-client flags are reset before the client exists, so nothing the
                    // previous client's callbacks or probe recorded carries over into the new
                    // session.
                    _fatalError = null;
                    _brokerProbeFailed = false;
                    _brokerProbeSucceeded = false;
                    _assignmentChanged = false;
                    _offsetsValidated = false;
                    // The callbacks close over this worker, which is how client events reach the
                    // volatile fields read by the poll loop.
                    client = _clientFactory(CreateConsumerConfig(), CreateCallbacks());
                    client.Subscribe(_consumer.Topic);

                    _logger.LogInformation(
                        "Консьюмер {ConsumerType} worker {WorkerIndex}/{WorkerCount} подключен к топику {Topic}, group {ConsumerGroup}, ClientId={ClientId}, AutoOffsetReset={AutoOffsetReset}",
                        _consumerType, _workerIndex, _workerCount, _consumer.Topic, _consumer.ConsumerGroup, _clientId, _autoOffsetReset);
                    Status.SetState(KafkaConsumerWorkerState.Running);

                    RunPollLoop(client, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Order matters here. The probe runs first so CommitOnShutdown can skip a
                    // commit that would block on an unreachable broker. The gate is reached before
                    // waiting so this worker counts toward WaitAll. The client stays open until
                    // the finally block closes it after break.
                    ProbeBrokerOnShutdown(client);
                    CommitOnShutdown(client);
                    ArriveAtShutdownGate();
                    // WaitAll with ShutdownGateWait keeps this client open while the other workers
                    // on the gate finish their own commits; a timeout only logs, and shutdown
                    // carries on.
                    if (_shutdownGate != null && !_shutdownGate.WaitAll(_settings.ShutdownGateWait))
                    {
                        _logger.LogWarning(
                            "Не дождались фиксации offset'ов остальными worker'ами за {Wait} ({ConsumerGroup} w{WorkerIndex}), консьюмер закрывается",
                            _settings.ShutdownGateWait, _consumer.ConsumerGroup, _workerIndex);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, including the KafkaException thrown for a fatal client
                    // error, goes through restart. The client is closed here and set to null so
                    // the finally block does not close it a second time.
                    Status.SetState(KafkaConsumerWorkerState.Reconnecting);
                    Status.RecordError(ex.Message);
                    Status.IncrementRestarts();
                    CloseClient(client);
                    client = null;

                    _logger.LogError(
                        ex,
                        "Критическая ошибка консьюмера {ConsumerType} worker {WorkerIndex}/{WorkerCount}, переподключение через {Delay}",
                        _consumerType, _workerIndex, _workerCount, _settings.ReconnectDelay);
                    // Waiting on the cancellation handle instead of sleeping lets shutdown cut the
                    // reconnect delay short; the while condition then ends the loop.
                    cancellationToken.WaitHandle.WaitOne(_settings.ReconnectDelay);
                }
                finally
                {
                    // Closes the client when the try block exits without an exception caught
                    // above, including after the cancellation branch's break.
                    CloseClient(client);
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only when an exception escapes the loop's catch or finally blocks, for
            // example from the shutdown branch. The worker then stops reading the topic for good.
            Status.RecordError(ex.Message);
            _logger.LogCritical(
                ex,
                "Worker консьюмера {ConsumerType} {WorkerIndex}/{WorkerCount} завершился с необработанной ошибкой и больше не читает топик {Topic}",
                _consumerType, _workerIndex, _workerCount, _consumer.Topic);
        }
        finally
        {
            Status.SetProcessing(false);
            Status.SetState(KafkaConsumerWorkerState.Stopped);
            _logger.LogInformation(
                "Консьюмер {ConsumerType} worker {WorkerIndex}/{WorkerCount} остановлен",
                _consumerType, _workerIndex, _workerCount);
            // A repeated arrival does nothing. A worker that ended through the critical-error path
            // still releases the gate here, so the other workers do not wait out ShutdownGateWait
            // for it.
            ArriveAtShutdownGate();
            // Completion finishes successfully even after a critical error; the error is visible
            // only through Status and the logs.
            _completion.TrySetResult();
        }
    }

    /// <summary>
    /// Commit without arguments synchronously commits the offsets stored through StoreOffset that
    /// the periodic auto commit has not yet sent, so the last processed messages are not
    /// redelivered after a restart.
    /// </summary>
    private void CommitOnShutdown(IConsumer<string, string>? client)
    {
        if (client == null)
        {
            return;
        }

        if (IsBrokerUnreachable())
        {
            _logger.LogWarning(
                "Kafka недоступна, фиксация offset'ов при остановке пропущена ({ConsumerGroup} w{WorkerIndex}): последние обработанные сообщения могут прийти повторно после перезапуска",
                _consumer.ConsumerGroup, _workerIndex);
            return;
        }

        try
        {
            // Local_NoOffset from this call only means nothing new was stored since the last
            // commit, so it is ignored without a log line.
            client.Commit();
        }
        catch (KafkaException ex) when (ex.Error.Code == ErrorCode.Local_NoOffset)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Не удалось зафиксировать offset'ы при остановке ({ConsumerGroup} w{WorkerIndex}): последние обработанные сообщения могут прийти повторно после перезапуска",
                _consumer.ConsumerGroup, _workerIndex);
        }
    }

    private void ArriveAtShutdownGate()
    {
        // Exchange returns the previous value: the first caller sees 0 and arrives, and every
        // later caller sees 1 and skips.
        if (_shutdownGate != null && Interlocked.Exchange(ref _gateArrived, 1) == 0)
        {
            _shutdownGate.Arrive();
        }
    }

    private ConsumerConfig CreateConsumerConfig()
    {
        // Auto commit is on but automatic offset storing is off. The client periodically commits
        // only offsets handed to StoreOffset, so a message counts as done only after
        // CompleteProcessing stores it.
        ConsumerConfig config = new()
        {
            BootstrapServers = _options.BootstrapServers,
            GroupId = _consumer.ConsumerGroup,
            ClientId = _clientId,
            AutoOffsetReset = _autoOffsetReset,
            EnableAutoCommit = true,
            EnableAutoOffsetStore = false,
            AutoCommitIntervalMs = _options.AutoCommitIntervalMs,
            SecurityProtocol = _options.SecurityProtocol,
            SaslMechanism = _options.SaslMechanism,
            SaslUsername = _options.SaslUsername,
            SaslPassword = _options.SaslPassword,
            EnablePartitionEof = false,
            AllowAutoCreateTopics = false,
            MaxPollIntervalMs = _options.MaxPollIntervalMs,
            SessionTimeoutMs = _options.SessionTimeoutMs,
            HeartbeatIntervalMs = _options.HeartbeatIntervalMs,
            PartitionAssignmentStrategy = _options.PartitionAssignmentStrategy
        };

        if (_options.UseStaticMembership)
        {
            // With static membership the instance id combines host name, handler type and worker
            // index, so a worker restarted on the same host rejoins under the same identity.
            config.GroupInstanceId = $"{Environment.MachineName}-{_consumerType}-w{_workerIndex}";
        }

        // AdditionalConfig is applied last and so overrides any typed setting above that uses the
        // same key.
        foreach (KeyValuePair<string, string> item in _options.AdditionalConfig)
        {
            config.Set(item.Key, item.Value);
        }

        return config;
    }

    private KafkaConsumerCallbacks CreateCallbacks()
    {
        return new KafkaConsumerCallbacks
        {
            OnError = OnKafkaError,
            OnPartitionsAssigned = (_, partitions) =>
            {
                // All three rebalance callbacks set the same two flags; the poll loop then
                // refreshes assignment state and checks committed offsets again.
                _assignmentChanged = true;
                _offsetsValidated = false;
                // A completed assignment shows that the broker answered, which Status records as
                // reachability.
                Status.MarkBrokerReachable();
                _logger.LogInformation(
                    "Назначены партиции ({ConsumerGroup} w{WorkerIndex}): {Partitions}",
                    _consumer.ConsumerGroup, _workerIndex, string.Join(", ", partitions));
            },
            OnPartitionsRevoked = (_, partitions) =>
            {
                _assignmentChanged = true;
                _offsetsValidated = false;
                _logger.LogInformation(
                    "Отозваны партиции ({ConsumerGroup} w{WorkerIndex}): {Partitions}",
                    _consumer.ConsumerGroup, _workerIndex, string.Join(", ", partitions.Select(x => x.TopicPartition)));
            },
            OnPartitionsLost = (_, partitions) =>
            {
                _assignmentChanged = true;
                _offsetsValidated = false;
                // Lost partitions are recorded as an error, unlike an ordinary revoke.
                Status.RecordError("Партиции потеряны: member исключён из группы");
                _logger.LogWarning(
                    "Потеряны партиции ({ConsumerGroup} w{WorkerIndex}), member исключён из группы: {Partitions}",
                    _consumer.ConsumerGroup, _workerIndex, string.Join(", ", partitions.Select(x => x.TopicPartition)));
            },
            OnOffsetsCommitted = OnOffsetsCommitted
        };
    }

    private void OnOffsetsCommitted(IConsumer<string, string> _, CommittedOffsets committed)
    {
        // Local_NoOffset means the commit found nothing stored, so it is neither an error nor
        // proof of reachability.
        if (committed.Error.Code == ErrorCode.Local_NoOffset)
        {
            return;
        }

        if (committed.Error.IsError)
        {
            Status.RecordError("Коммит offset'ов: " + committed.Error.Reason);
            // Repeats are logged through the throttle with the key "commit:" plus the error code;
            // the suppressed count is included in the line that does get written.
            if (_logThrottle.ShouldLog($"commit:{committed.Error.Code}", out int suppressed))
            {
                _logger.LogWarning(
                    "Не удалось зафиксировать offset'ы ({ConsumerGroup} w{WorkerIndex}): {Code} {Reason}; подавлено повторов: {Suppressed}",
                    _consumer.ConsumerGroup, _workerIndex, committed.Error.Code, committed.Error.Reason, suppressed);
            }

            return;
        }

        // A commit response without a top-level error proves the broker is reachable.
        // Per-partition errors are still checked below and logged without throttling.
        Status.MarkBrokerReachable();

        foreach (TopicPartitionOffsetError offset in committed.Offsets)
        {
            if (offset.Error.IsError && offset.Error.Code != ErrorCode.Local_NoOffset)
            {
                _logger.LogWarning(
                    "Не удалось зафиксировать offset {TopicPartitionOffset} ({ConsumerGroup} w{WorkerIndex}): {Code} {Reason}",
                    offset.TopicPartitionOffset, _consumer.ConsumerGroup, _workerIndex, offset.Error.Code, offset.Error.Reason);
            }
        }
    }

    /// <summary>
    /// Errors are sorted into four groups, checked in this order. Fatal errors are stored for the
    /// poll loop, which throws so that Run rebuilds the client. Exceeding max.poll.interval.ms is
    /// logged as critical. Connectivity codes go to a separate Status record and are throttled.
    /// Everything else is recorded and logged as an error.
    /// </summary>
    private void OnKafkaError(IConsumer<string, string> _, Error error)
    {
        if (error.IsFatal)
        {
            Status.RecordError($"{error.Code}: {error.Reason}");
            // The error is only stored here; the poll loop and CollectBatch read it on their next
            // pass.
            _fatalError = error;
            _logger.LogCritical(
                "Фатальная ошибка клиента Kafka ({ConsumerGroup} w{WorkerIndex}): {Code} {Reason}. Консьюмер будет пересоздан",
                _consumer.ConsumerGroup, _workerIndex, error.Code, error.Reason);
            return;
        }

        if (error.Code == ErrorCode.Local_MaxPollExceeded)
        {
            Status.RecordError($"{error.Code}: {error.Reason}");
            _logger.LogCritical(
                "Опрос брокера не выполнялся дольше max.poll.interval.ms ({ConsumerGroup} w{WorkerIndex}): {Reason}. Member исключён из группы и вернётся при следующем опросе; поток опроса был заблокирован",
                _consumer.ConsumerGroup, _workerIndex, error.Reason);
            return;
        }

        if (IsConnectivityError(error.Code))
        {
            // Connectivity errors go through their own Status record; IsBrokerUnreachable judges
            // reachability from Status.LastConnectivityErrorAt.
            Status.RecordConnectivityError($"{error.Code}: {error.Reason}");
            if (_logThrottle.ShouldLog($"error:{error.Code}", out int suppressed))
            {
                _logger.LogWarning(
                    "Kafka недоступна ({ConsumerGroup} w{WorkerIndex}): {Code} {Reason}; подавлено повторов: {Suppressed}",
                    _consumer.ConsumerGroup, _workerIndex, error.Code, error.Reason, suppressed);
            }

            return;
        }

        Status.RecordError($"{error.Code}: {error.Reason}");
        _logger.LogError(
            "Ошибка Kafka ({ConsumerGroup}, worker {WorkerIndex}/{WorkerCount}): {Code} {Reason}",
            _consumer.ConsumerGroup, _workerIndex, _workerCount, error.Code, error.Reason);
    }

    /// <summary>
    /// Probe results from shutdown decide first. Without them, a connectivity error younger than
    /// BrokerUnreachableWindow counts as unreachable. Example: with a 30 s window, an error 10 s
    /// ago yields true, while one 45 s ago, or none at all, yields false.
    /// </summary>
    private bool IsBrokerUnreachable()
    {
        if (_brokerProbeFailed)
        {
            return true;
        }

        if (_brokerProbeSucceeded)
        {
            return false;
        }

        DateTimeOffset? lastConnectivityError = Status.LastConnectivityErrorAt;
        return lastConnectivityError.HasValue &&
               DateTimeOffset.UtcNow - lastConnectivityError.Value < _settings.BrokerUnreachableWindow;
    }

    /// <summary>
    /// Queries the committed offsets of the current assignment with a short timeout as a round trip
    /// to the broker. With no assigned partitions neither flag is set, and IsBrokerUnreachable
    /// falls back to the error window.
    /// </summary>
    private void ProbeBrokerOnShutdown(IConsumer<string, string>? client)
    {
        if (client == null)
        {
            return;
        }

        try
        {
            IReadOnlyList<TopicPartition> partitions = client.Assignment;
            if (partitions.Count > 0)
            {
                client.Committed(partitions, _settings.ShutdownBrokerProbeTimeout);
                _brokerProbeSucceeded = true;
            }
        }
        catch (Exception ex)
        {
            _brokerProbeFailed = true;
            Status.RecordError("Проверка связи при остановке: " + ex.Message);
        }
    }

    private static bool IsConnectivityError(ErrorCode code)
    {
        // Only these four local codes count as the broker being unreachable; other codes are
        // reported through RecordError.
        return code is ErrorCode.Local_Transport
            or ErrorCode.Local_Resolve
            or ErrorCode.Local_AllBrokersDown
            or ErrorCode.Local_TimedOut;
    }

    /// <summary>
    /// Each pass runs the same steps in order: shutdown check, fatal-error check, one-time
    /// committed-offset check, due resumes, finishing background work, one Consume, assignment
    /// refresh, lag sampling, and then starting work for a new record.
    /// </summary>
    private void RunPollLoop(IConsumer<string, string> client, CancellationToken cancellationToken)
    {
        // The context lives for one client session, so pending retry delays and in-flight work do
        // not carry over a reconnect.
        PollContext context = new();
        try
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Начатую обработку остановка подождёт (от этого зависит, успеет ли
                    // выполниться DLQ-публикация или бизнес-операция): иначе offset не сохранится и
                    // сообщение придёт повторно
                    FinishInFlightOnShutdown(client, context);
                    // The exception reaches the cancellation branch in Run, which probes the
                    // broker, commits and meets the shutdown gate.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Error? fatalError = _fatalError;
                if (fatalError != null)
                {
                    // Фатальная ошибка оставляет клиент непригодным: пересоздаём
                    // консьюмер тем же путём, что и при исключении опроса
                    throw new KafkaException(fatalError);
                }

                // The check waits until partitions are assigned and is attempted on each pass
                // until then. The flag is set afterwards even if the check failed and only logged.
                if (!_offsetsValidated && client.Assignment.Count > 0)
                {
                    FixInvalidCommittedOffsetsIfNeeded(client);
                    _offsetsValidated = true;
                }

                // Runs before Consume, so a partition whose retry delay has passed can deliver in
                // this same poll.
                ResumeDuePartitions(client, context);

                InFlightMessage? pending = context.InFlight;
                if (pending != null && pending.Work.IsCompleted)
                {
                    // paused: true because StartProcessing paused every assigned partition before
                    // leaving the work in the background.
                    CompleteProcessing(client, context, pending, paused: true);
                }

                // Пока обработка в фоне, опрос короткий: закончившаяся обработка фиксируется сразу;
                // пауза нужна лишь затянувшейся обработке, чтобы не упереться в max.poll.interval.ms
                TimeSpan pollInterval = context.InFlight == null ? _settings.PollInterval : _settings.InFlightPollInterval;
                // The timestamp is taken before Consume, so receive metrics include the time spent
                // waiting in the poll.
                long consumeStartedAt = Stopwatch.GetTimestamp();
                ConsumeResult<string, string> record;
                try
                {
                    record = client.Consume(pollInterval);
                    Status.MarkPolled();
                }
                catch (ConsumeException ex)
                {
                    HandleConsumeError(client, ex, consumeStartedAt);
                    // After OffsetOutOfRange, HandleConsumeError has already moved the position to
                    // a valid offset, so polling resumes at once; other errors wait
                    // ConsumeErrorDelay, which cancellation cuts short.
                    if (ex.Error.Code != ErrorCode.OffsetOutOfRange)
                    {
                        cancellationToken.WaitHandle.WaitOne(_settings.ConsumeErrorDelay);
                    }

                    continue;
                }

                // Rebalance callbacks fire during Consume, so the flag is checked right after it,
                // before the record is handled.
                if (_assignmentChanged)
                {
                    _assignmentChanged = false;
                    RefreshAssignment(client, context);
                }

                SampleLagIfDue(client, context);

                // A null record means the poll timed out with nothing to deliver.
                if (record == null || record.IsPartitionEOF)
                {
                    continue;
                }

                // Partitions are paused while work runs, yet a record can still arrive, for
                // example from a partition assigned during this Consume before RefreshAssignment
                // paused it. ReturnMessage pauses that partition and seeks back so the record is
                // delivered again after resume.
                if (context.InFlight != null)
                {
                    // Сообщение получено во время обработки другого: оно возвращается в партицию
                    ReturnMessage(client, record);
                    continue;
                }

                // Metrics and Status count the first record here; CollectBatch counts the rest
                // itself.
                KafkaMetrics.RecordReceive(record.Topic, _consumer.ConsumerGroup, Stopwatch.GetElapsedTime(consumeStartedAt));
                KafkaMetrics.RecordConsumed(record.Topic, _consumer.ConsumerGroup);
                Status.MarkMessage();

                // A batch begins with the record already consumed; single-message handlers get a
                // one-element list.
                List<ConsumeResult<string, string>> messages =
                    _batchConsumer != null ? CollectBatch(client, record, cancellationToken) : [record];
                StartProcessing(client, context, messages, cancellationToken);
            }
        }
        finally
        {
            // При пересоздании консьюмера обработка могла остаться незавершённой: её токен отменяется,
            // а завершение ожидается в пределах ShutdownProcessingWait
            InFlightMessage? pending = context.InFlight;
            // Any exit from the loop ends up here. On cancellation, FinishInFlightOnShutdown has
            // normally already cleared InFlight, so AbandonInFlight mostly sees work left behind
            // by a fatal error or another exception.
            if (pending != null)
            {
                context.InFlight = null;
                AbandonInFlight(client, context, pending);
            }

            Status.SetProcessing(false);
        }
    }

    /// <summary>
    /// Every consume error goes into the receive metric with its exception. OffsetOutOfRange is
    /// corrected instead of being recorded as an error; other errors go to Status and a throttled
    /// log.
    /// </summary>
    private void HandleConsumeError(IConsumer<string, string> client, ConsumeException ex, long consumeStartedAt)
    {
        KafkaMetrics.RecordReceive(_consumer.Topic, _consumer.ConsumerGroup, Stopwatch.GetElapsedTime(consumeStartedAt), ex);
        if (ex.Error.Code == ErrorCode.OffsetOutOfRange)
        {
            _logger.LogWarning(
                ex,
                "Сохранённый offset вне диапазона партиции ({ConsumerGroup} w{WorkerIndex}), партиция {TopicPartition}",
                _consumer.ConsumerGroup, _workerIndex, ex.ConsumerRecord?.TopicPartition);
            // The committed-offset check runs at once instead of waiting for an assignment change;
            // the flag is set so the poll loop does not repeat it.
            FixInvalidCommittedOffsetsIfNeeded(client);
            _offsetsValidated = true;
            return;
        }

        Status.RecordError(ex.Message);
        if (_logThrottle.ShouldLog($"consume:{ex.Error.Code}", out int suppressed))
        {
            _logger.LogError(
                ex,
                "Ошибка при получении сообщения ({ConsumerGroup} w{WorkerIndex}), топик {Topic}; подавлено повторов: {Suppressed}",
                _consumer.ConsumerGroup, _workerIndex, _consumer.Topic, suppressed);
        }
    }

    /// <summary>
    /// Добирает пачку до MaxBatchSize в пределах окна добора, которое выставляет владелец обработчика
    /// (<see cref="IKafkaBatchConsumer.MaxBatchWait"/>)
    /// </summary>
    private List<ConsumeResult<string, string>> CollectBatch(
        IConsumer<string, string> client,
        ConsumeResult<string, string> first,
        CancellationToken cancellationToken)
    {
        // Both limits are read from the handler for every batch, so they can change between
        // batches.
        int maxBatchSize = ResolveMaxBatchSize();
        TimeSpan maxWait = ResolveMaxBatchWait();

        List<ConsumeResult<string, string>> messages = new(Math.Min(maxBatchSize, 1024)) { first };
        // The deadline is fixed once, when collection starts. Example: a 200 ms window with 150 ms
        // already spent leaves a 50 ms Consume timeout for the next message, and once the deadline
        // passes the timeout is zero.
        long stopDeadline = Stopwatch.GetTimestamp() + (long)(maxWait.TotalSeconds * Stopwatch.Frequency);

        // Collection also ends on cancellation or a fatal client error; the poll loop handles both
        // after the gathered batch has been started.
        while (messages.Count < maxBatchSize && !cancellationToken.IsCancellationRequested && _fatalError == null)
        {
            TimeSpan remaining = TimeSpan.FromSeconds(
                Math.Max(0, stopDeadline - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency);
            long consumeStartedAt = Stopwatch.GetTimestamp();
            ConsumeResult<string, string>? message;
            try
            {
                message = client.Consume(remaining);
                Status.MarkPolled();
            }
            catch (ConsumeException ex)
            {
                // A consume error ends collection early, but the messages already gathered are
                // still processed as a batch.
                HandleConsumeError(client, ex, consumeStartedAt);
                break;
            }

            // A timed-out poll returns null, which ends the batch with whatever has been gathered
            // so far.
            if (message == null || message.IsPartitionEOF)
            {
                break;
            }

            KafkaMetrics.RecordReceive(message.Topic, _consumer.ConsumerGroup, Stopwatch.GetElapsedTime(consumeStartedAt));
            KafkaMetrics.RecordConsumed(message.Topic, _consumer.ConsumerGroup);
            Status.MarkMessage();
            messages.Add(message);
        }

        return messages;
    }

    private int ResolveMaxBatchSize()
    {
        try
        {
            // Examples: 0 becomes 1 and 20 000 becomes MaxBatchSizeLimit; a throwing getter falls
            // back to 500.
            return Math.Clamp(_batchConsumer!.MaxBatchSize, 1, MaxBatchSizeLimit);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Ошибка в MaxBatchSize ({ConsumerGroup} w{WorkerIndex}), используется 500",
                _consumer.ConsumerGroup, _workerIndex);
            return 500;
        }
    }

    private TimeSpan ResolveMaxBatchWait()
    {
        try
        {
            TimeSpan wait = _batchConsumer!.MaxBatchWait;
            // Examples: -5 ms becomes zero and one minute becomes MaxBatchWaitLimit; a throwing
            // getter falls back to 200 ms.
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait > MaxBatchWaitLimit ? MaxBatchWaitLimit : wait;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Ошибка в MaxBatchWait ({ConsumerGroup} w{WorkerIndex}), используется 200 мс",
                _consumer.ConsumerGroup, _workerIndex);
            return TimeSpan.FromMilliseconds(200);
        }
    }

    /// <summary>
    /// Обработка не ждётся: опрос брокера продолжается в паузе, и долгая пачка не досчитывается до
    /// max.poll.interval.ms, из-за чего раньше член группы исключался, а перебалансировка ломала обработку.
    /// Пока пачка в работе опрос идёт короткими интервалами (InFlightPollInterval) - закончившаяся
    /// обработка фиксируется сразу, а не ждёт окончания паузы
    /// </summary>
    private void StartProcessing(
        IConsumer<string, string> client,
        PollContext context,
        IReadOnlyList<ConsumeResult<string, string>> messages,
        CancellationToken cancellationToken)
    {
        // The linked source lets AbandonInFlight cancel this work on its own, while application
        // shutdown still cancels it through the parent token. InFlightMessage owns the source and
        // disposes it.
        CancellationTokenSource processingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken processingToken = processingCts.Token;

        // CancellationToken.None makes Task.Run start the work even after shutdown has begun, so
        // the handler's own cancellation handling produces the outcome.
        Task<ProcessingOutcome> work = _batchConsumer == null
            ? Task.Run(() => ProcessMessage(messages[0], processingToken), CancellationToken.None)
            : Task.Run(() => ProcessBatch(messages, processingToken), CancellationToken.None);

        InFlightMessage inFlight = new(messages, processingCts, work);
        Status.SetProcessing(true);

        // Fast path: the poll thread blocks for up to _pauseThreshold. If shutdown cancels the
        // wait, WaitWork reports whether the task had finished, and unfinished work falls through
        // to the paused path, where the poll loop's shutdown check picks it up.
        if (WaitWork(inFlight, _pauseThreshold, cancellationToken))
        {
            CompleteProcessing(client, context, inFlight, paused: false);
            return;
        }

        // Pausing every assigned partition lets the loop keep calling Consume, which keeps the
        // member in the group, without receiving records while processing lasts.
        PauseAssigned(client);
        context.InFlight = inFlight;
        Status.SetState(KafkaConsumerWorkerState.Processing);
    }

    private void CompleteProcessing(
        IConsumer<string, string> client,
        PollContext context,
        InFlightMessage inFlight,
        bool paused)
    {
        // State is reset before the outcome is acted on, so a failing store or seek below does not
        // leave the worker marked as processing.
        context.InFlight = null;
        Status.SetProcessing(false);
        Status.SetState(KafkaConsumerWorkerState.Running);

        ProcessingOutcome outcome = ReadOutcome(inFlight);
        // The source is disposed once the outcome is known; InFlightMessage.Cancel tolerates being
        // called on it afterwards.
        inFlight.Dispose();

        switch (outcome.Kind)
        {
            case OutcomeKind.Processed:
                // Stores the highest offset per partition; the periodic auto commit then sends it.
                StoreOffsets(client, inFlight.Results);
                break;
            // With SkipAndCommit a failed message is stored like a processed one and is not tried
            // again. A Faulted outcome never takes this path.
            case OutcomeKind.Failed when ResolveFailurePolicy() == ConsumerFailurePolicy.SkipAndCommit:
                StoreOffsets(client, inFlight.Results);
                break;
            case OutcomeKind.Failed:
            case OutcomeKind.Faulted:
                // One resume time, taken from the handler's RetryDelay, applies to every partition
                // of the failed work.
                DateTime retryAfter = DateTime.UtcNow + ResolveRetryDelay();
                // For each partition, the lowest offset among the failed messages is the seek
                // target, so the whole failed part is read again. Example: a failed batch of p0
                // o10, p0 o11 and p1 o5 seeks p0 to 10 and p1 to 5.
                foreach (ConsumeResult<string, string> representative in inFlight.Results
                             .GroupBy(r => r.TopicPartition)
                             .Select(g => g.MinBy(r => r.Offset.Value)!))
                {
                    // On the fast path nothing was paused, so only the affected partitions are
                    // paused. When everything is already paused, ResumeAssigned below skips these
                    // partitions because they are listed in DelayedResume.
                    if (!paused)
                    {
                        PausePartition(client, representative.TopicPartition);
                    }

                    SeekBack(client, representative);
                    // Партиция остаётся на паузе до истечения задержки: возобновление выполняется
                    // в цикле опроса
                    context.DelayedResume[representative.TopicPartition] = retryAfter;
                }

                break;
            case OutcomeKind.Cancelled:
                // Cancellation stores nothing and seeks nowhere; the committed position stays
                // before these messages, so they come again after a restart.
                LogProcessing(LogLevel.Debug, null, inFlight.Results,
                    "Обработка сообщения {Topic} p{Partition} o{Offset} отменена остановкой приложения, offset не сохранён",
                    "Обработка {Messages} отменена остановкой приложения, offset'ы не сохранены");
                break;
        }

        if (paused)
        {
            // Resumes what StartProcessing paused, except partitions still waiting out a retry
            // delay.
            ResumeAssigned(client, context);
        }
    }

    private ProcessingOutcome ReadOutcome(InFlightMessage inFlight)
    {
        // A task that ran to completion carries the handler's own outcome. A faulted or cancelled
        // task becomes Faulted, which CompleteProcessing rewinds and delays whatever the failure
        // policy is.
        if (inFlight.Work.Status == TaskStatus.RanToCompletion)
        {
            return inFlight.Work.Result;
        }

        // Задача обработки завершилась ошибкой вне обработчика: исход считается сбойным,
        // offset не сохраняется, и сообщение остаётся в партиции
        Exception error = inFlight.Work.Exception?.GetBaseException()
                          ?? new InvalidOperationException("Задача обработки завершилась без результата");
        LogProcessing(
            LogLevel.Error,
            error,
            inFlight.Results,
            "Задача обработки сообщения {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}) завершилась ошибкой вне обработчика; сообщение остаётся в партиции",
            "Задача обработки {Messages} ({ConsumerGroup} w{WorkerIndex}) завершилась ошибкой вне обработчика; сообщения остаются в партиции",
            _consumer.ConsumerGroup, _workerIndex);
        return new ProcessingOutcome(OutcomeKind.Faulted, error);
    }

    /// <summary>
    /// Завершается дождавшись обработки в пределах окна закрытия: начатую обработку нельзя
    /// бросать на середине - так выполняется DLQ-публикация или бизнес-операция, и сообщение не приходит заново
    /// </summary>
    private void FinishInFlightOnShutdown(IConsumer<string, string> client, PollContext context)
    {
        // Waits up to ShutdownProcessingWait without a cancellation token, because the shutdown
        // token is already cancelled and would end the wait at once.
        InFlightMessage? inFlight = context.InFlight;
        if (inFlight == null)
        {
            return;
        }

        if (WaitWork(inFlight, _settings.ShutdownProcessingWait))
        {
            CompleteProcessing(client, context, inFlight, paused: true);
            return;
        }

        // On timeout the work is dropped from the context, so RunPollLoop's finally block does not
        // wait for it a second time; no offset is stored for these messages.
        context.InFlight = null;
        LogProcessing(
            LogLevel.Warning,
            null,
            inFlight.Results,
            "При остановке обработка сообщения {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}) не завершилась за {Wait}, offset не сохранён",
            "При остановке обработка {Messages} ({ConsumerGroup} w{WorkerIndex}) не завершилась за {Wait}, offset'ы не сохранены",
            _consumer.ConsumerGroup, _workerIndex, _settings.ShutdownProcessingWait);
    }

    /// <summary>
    /// Незавершённую обработку нельзя сразу отбрасывать: как и при остановке, её завершение ожидается,
    /// чтобы DLQ-публикация или бизнес-операция не прервались на середине
    /// </summary>
    private void AbandonInFlight(IConsumer<string, string> client, PollContext context, InFlightMessage inFlight)
    {
        // The catch-all keeps this cleanup, which runs in RunPollLoop's finally block, from
        // replacing the exception that ended the loop; failures reach only the debug log.
        try
        {
            if (!inFlight.Work.IsCompleted)
            {
                // Only unfinished work is cancelled; work that has already finished goes straight
                // to CompleteProcessing.
                inFlight.Cancel();
                LogProcessing(
                    LogLevel.Warning,
                    null,
                    inFlight.Results,
                    "Обработка сообщения {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}) прервана пересозданием консьюмера, ожидание завершения до {Wait}",
                    "Обработка {Messages} ({ConsumerGroup} w{WorkerIndex}) прервана пересозданием консьюмера, ожидание завершения до {Wait}",
                    _consumer.ConsumerGroup, _workerIndex, _settings.ShutdownProcessingWait);
            }

            // Work that stops in time is completed normally, so a successful outcome still stores
            // its offsets before the client is closed.
            if (WaitWork(inFlight, _settings.ShutdownProcessingWait))
            {
                CompleteProcessing(client, context, inFlight, paused: true);
                return;
            }

            LogProcessing(
                LogLevel.Warning,
                null,
                inFlight.Results,
                "Обработчик сообщения {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}) не остановился: сообщение будет доставлено повторно и может обрабатываться параллельно",
                "Обработчик {Messages} ({ConsumerGroup} w{WorkerIndex}) не остановился: сообщения будут доставлены повторно и могут обрабатываться параллельно",
                _consumer.ConsumerGroup, _workerIndex);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "Не удалось разобрать незавершённую обработку при пересоздании консьюмера ({ConsumerGroup} w{WorkerIndex})",
                _consumer.ConsumerGroup, _workerIndex);
        }
    }

    /// <summary>
    /// Returns true when the task has finished in time. A faulted or cancelled task makes Wait
    /// throw AggregateException, which also counts as finished so ReadOutcome can report it. A
    /// cancelled wait returns whether the task finished anyway. The timeout is capped at
    /// int.MaxValue milliseconds, about 24.8 days.
    /// </summary>
    private static bool WaitWork(InFlightMessage inFlight, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            return inFlight.Work.Wait((int)Math.Min(timeout.TotalMilliseconds, int.MaxValue), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return inFlight.Work.IsCompleted;
        }
        catch (AggregateException)
        {
            return true;
        }
    }

    /// <summary>
    /// Порог, в пределах которого обработка ждётся без паузы партиций: не выше половины max.poll.interval.ms
    /// </summary>
    internal static TimeSpan ResolvePauseThreshold(KafkaOptions options)
    {
        // Examples: a threshold of 5 000 ms with max.poll.interval.ms at 300 000 gives 5 s, and a
        // threshold of 200 000 gives 150 s. A negative result becomes zero, so any handler that
        // does not finish at once pauses the partitions.
        int ms = Math.Min(options.ConsumerPauseThresholdMs, options.MaxPollIntervalMs / 2);
        return TimeSpan.FromMilliseconds(Math.Max(0, ms));
    }

    /// <summary>
    /// Carries the handler result from the background task to CompleteProcessing.
    /// </summary>
    private sealed record ProcessingOutcome(OutcomeKind Kind, Exception? Error);

    /// <summary>
    /// Bundles the messages, their cancellation source and the background task, so the poll thread
    /// can finish, cancel or abandon the work as one unit.
    /// </summary>
    private sealed class InFlightMessage(
        IReadOnlyList<ConsumeResult<string, string>> results,
        CancellationTokenSource cts,
        Task<ProcessingOutcome> work) : IDisposable
    {
        public IReadOnlyList<ConsumeResult<string, string>> Results { get; } = results;
        public Task<ProcessingOutcome> Work { get; } = work;

        public void Cancel()
        {
            // ObjectDisposedException is ignored because CompleteProcessing may already have
            // disposed the source.
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            cts.Dispose();
        }
    }

    /// <summary>Состояние опроса, которое методам нужно менять: создаётся в RunPollLoop</summary>
    private sealed class PollContext
    {
        /// <summary>
        /// Non-null exactly while background work runs with partitions paused. The poll loop uses
        /// it to choose the poll interval, to decide whether to return records, and to decide
        /// whether resumes must wait.
        /// </summary>
        public InFlightMessage? InFlight { get; set; }

        /// <summary>Партиции с отложенным возобновлением и моментом, когда его допустимо совершить</summary>
        public Dictionary<TopicPartition, DateTime> DelayedResume { get; } = [];

        /// <summary>
        /// MinValue makes the first SampleLagIfDue call take a sample at once.
        /// </summary>
        public DateTime LastLagSampleAt { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Failed means the handler kept failing and HandleFailed was called. Faulted means the
    /// background task itself ended without an outcome. Only Failed can fall under SkipAndCommit.
    /// </summary>
    private enum OutcomeKind
    {
        Processed,
        Failed,
        Faulted,
        Cancelled
    }

    /// <summary>
    /// Runs on the thread pool. It opens a tracing activity, makes up to RetryCount attempts with
    /// growing delays, and calls HandleFailed on final failure; the returned kind drives
    /// CompleteProcessing.
    /// </summary>
    private async Task<ProcessingOutcome> ProcessMessage(ConsumeResult<string, string> result, CancellationToken cancellationToken)
    {
        using Activity? activity = KafkaTraceContext.StartConsumerActivity(result);
        activity?.SetTag("messaging.destination.name", result.Topic);
        activity?.SetTag("messaging.kafka.consumer.group", _consumer.ConsumerGroup);
        activity?.SetTag("messaging.kafka.destination.partition", result.Partition.Value);
        activity?.SetTag("messaging.kafka.message.offset", result.Offset.Value);
        long processingStartedAt = Stopwatch.GetTimestamp();
        Exception? processingException = null;

        try
        {
            // RetryCount is the total number of attempts: 3 gives attempts 1 to 3 with delays
            // after the first two, and 0 or a negative value still makes one attempt.
            int maxAttempts = Math.Max(1, _consumer.RetryCount);
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await InvokeHandler(result, cancellationToken);
                    // Успех отменяет ошибку предыдущей неудачной попытки: метрика фиксирует итоговый исход
                    processingException = null;
                    _logger.LogDebug(
                        "Обработано сообщение ({ConsumerGroup} w{WorkerIndex}): {Topic} p{Partition} o{Offset}",
                        _consumer.ConsumerGroup, _workerIndex, result.Topic, result.Partition.Value, result.Offset.Value);
                    return new ProcessingOutcome(OutcomeKind.Processed, null);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return new ProcessingOutcome(OutcomeKind.Cancelled, null);
                }
                catch (Exception ex)
                {
                    processingException = ex;
                    // The final attempt, or an exception the handler declines to retry, ends the
                    // loop with the failure kept for the report below.
                    if (attempt >= maxAttempts || !ShouldRetry(ex))
                    {
                        break;
                    }

                    // The delay doubles with each attempt, capped as ResolveAttemptDelay shows.
                    TimeSpan delay = ResolveAttemptDelay(attempt);
                    _logger.LogWarning(
                        ex,
                        "Ошибка обработки сообщения ({ConsumerGroup} w{WorkerIndex}), попытка {Attempt} из {MaxAttempts}, повтор через {Delay}. {Topic} p{Partition} o{Offset}",
                        _consumer.ConsumerGroup, _workerIndex, attempt, maxAttempts, delay, result.Topic, result.Partition.Value, result.Offset.Value);

                    try
                    {
                        // Shutdown during a retry pause ends processing as Cancelled, so no offset
                        // is stored.
                        await Task.Delay(delay, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return new ProcessingOutcome(OutcomeKind.Cancelled, null);
                    }
                }
            }

            activity?.SetStatus(ActivityStatusCode.Error, processingException?.Message);
            Exception error = processingException ?? new InvalidOperationException("Ошибка обработки сообщения не определена");
            _logger.LogError(
                error,
                "Сообщение не обработано ({ConsumerGroup} w{WorkerIndex}), политика {FailurePolicy}. {Topic} p{Partition} o{Offset}",
                _consumer.ConsumerGroup, _workerIndex, _consumer.FailurePolicy, result.Topic, result.Partition.Value, result.Offset.Value);

            // HandleFailed runs before Failed is returned. CompleteProcessing then uses
            // FailurePolicy to decide whether the offset is stored or the partition is rewound and
            // delayed.
            await InvokeHandleFailed(result, error);
            return new ProcessingOutcome(OutcomeKind.Failed, error);
        }
        catch (Exception ex)
        {
            // Reached by exceptions raised outside the attempt handling, for example when
            // FailurePolicy is read for the log line above; they also count as Failed and go to
            // HandleFailed.
            processingException = ex;
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(
                ex,
                "Ошибка при обработке сообщения вне обработчика ({ConsumerGroup} w{WorkerIndex}). {Topic} p{Partition} o{Offset}",
                _consumer.ConsumerGroup, _workerIndex, result.Topic, result.Partition.Value, result.Offset.Value);
            await InvokeHandleFailed(result, ex);
            return new ProcessingOutcome(OutcomeKind.Failed, ex);
        }
        finally
        {
            // Повторы учитываются внутри: длительность - всех попыток, ошибка - итоговый исход
            KafkaMetrics.RecordProcess(result.Topic, _consumer.ConsumerGroup, Stopwatch.GetElapsedTime(processingStartedAt), processingException);
        }
    }

    /// <summary>
    /// Пачка обрабатывается как единица: целиком повторяется и целиком переходит в политику неудачи, а offset сохраняется
    /// по хвосту пачки. Обработчик не должен глотать ошибки: иначе исход пачки ложный и дефектные сообщения
    /// выкидываются без следа.
    /// </summary>
    private async Task<ProcessingOutcome> ProcessBatch(IReadOnlyList<ConsumeResult<string, string>> messages, CancellationToken cancellationToken)
    {
        // CollectBatch puts at least one message in the list, so messages[0] exists; the tracing
        // activity is built from the first message only.
        ConsumeResult<string, string> first = messages[0];
        using Activity? activity = KafkaTraceContext.StartConsumerActivity(first);
        activity?.SetTag("messaging.destination.name", first.Topic);
        activity?.SetTag("messaging.kafka.consumer.group", _consumer.ConsumerGroup);
        activity?.SetTag("messaging.batch.message_count", messages.Count);
        long processingStartedAt = Stopwatch.GetTimestamp();
        string description = Describe(messages);
        Exception? processingException = null;

        try
        {
            int maxAttempts = Math.Max(1, _consumer.RetryCount);
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Every retry passes the full batch to HandleBatch again; there is no partial
                    // acknowledgement.
                    await InvokeWithTimeout(
                        token => _batchConsumer!.HandleBatch(messages, token),
                        messages,
                        cancellationToken);
                    // Успех отменяет ошибку предыдущей неудачной попытки: метрика фиксирует итоговый исход
                    processingException = null;
                    _logger.LogDebug(
                        "Обработка {Messages} завершена ({ConsumerGroup} w{WorkerIndex})",
                        description, _consumer.ConsumerGroup, _workerIndex);
                    return new ProcessingOutcome(OutcomeKind.Processed, null);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return new ProcessingOutcome(OutcomeKind.Cancelled, null);
                }
                catch (Exception ex)
                {
                    processingException = ex;
                    if (attempt >= maxAttempts || !ShouldRetry(ex))
                    {
                        break;
                    }

                    TimeSpan delay = ResolveAttemptDelay(attempt);
                    _logger.LogWarning(
                        ex,
                        "Ошибка обработки {Messages} ({ConsumerGroup} w{WorkerIndex}), попытка {Attempt} из {MaxAttempts}, повтор через {Delay}",
                        description, _consumer.ConsumerGroup, _workerIndex, attempt, maxAttempts, delay);
                    try
                    {
                        await Task.Delay(delay, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return new ProcessingOutcome(OutcomeKind.Cancelled, null);
                    }
                }
            }

            activity?.SetStatus(ActivityStatusCode.Error, processingException?.Message);
            Exception error = processingException ?? new InvalidOperationException("Ошибка обработки пачки не определена");
            _logger.LogError(
                error,
                "Обработка {Messages} не удалась ({ConsumerGroup} w{WorkerIndex}), политика {FailurePolicy}",
                description, _consumer.ConsumerGroup, _workerIndex, _consumer.FailurePolicy);

            // Each message of the batch goes to HandleFailed with the same exception, one after
            // another.
            foreach (ConsumeResult<string, string> result in messages)
            {
                await InvokeHandleFailed(result, error);
            }

            return new ProcessingOutcome(OutcomeKind.Failed, error);
        }
        catch (Exception ex)
        {
            processingException = ex;
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(
                ex,
                "Ошибка при обработке {Messages} вне обработчика ({ConsumerGroup} w{WorkerIndex})",
                description, _consumer.ConsumerGroup, _workerIndex);
            foreach (ConsumeResult<string, string> result in messages)
            {
                await InvokeHandleFailed(result, ex);
            }

            return new ProcessingOutcome(OutcomeKind.Failed, ex);
        }
        finally
        {
            // One processing metric is recorded per batch, under the first message's topic.
            KafkaMetrics.RecordProcess(first.Topic, _consumer.ConsumerGroup, Stopwatch.GetElapsedTime(processingStartedAt), processingException);
        }
    }

    private Task InvokeHandler(ConsumeResult<string, string> result, CancellationToken cancellationToken)
    {
        // Single messages use the same timeout path as batches.
        return InvokeWithTimeout(token => _consumer.HandleAsync(result, token), [result], cancellationToken);
    }

    private async Task InvokeWithTimeout(Func<CancellationToken, Task> handle, IReadOnlyList<ConsumeResult<string, string>> messages, CancellationToken cancellationToken)
    {
        // With no timeout, or a zero or negative one, the handler is called directly with the
        // caller's token.
        if (_consumer.HandleTimeout is not { } timeout || timeout <= TimeSpan.Zero)
        {
            await handle(cancellationToken);
            return;
        }

        // A fresh linked source for each attempt lets a timed-out attempt be cancelled without
        // cancelling the processing token, so the next attempt runs with an uncancelled token.
        CancellationTokenSource attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task handlerTask;
        try
        {
            handlerTask = handle(attemptCts.Token);
        }
        catch
        {
            // If the delegate throws before returning a task, no continuation will ever dispose
            // the source, so it is disposed here.
            attemptCts.Dispose();
            throw;
        }

        // The source is disposed when the handler task ends, not when the wait times out, so a
        // handler still running after a timeout does not find its token's source disposed
        // underneath it.
        handlerTask.ContinueWith(
            (_, state) => ((CancellationTokenSource)state!).Dispose(),
            attemptCts,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            // WaitAsync stops waiting but does not stop the handler. Shutdown makes it throw
            // OperationCanceledException, which ProcessMessage and ProcessBatch turn into
            // Cancelled.
            await handlerTask.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            TryCancel(attemptCts);
            ObserveAbandonedHandler(handlerTask, messages, timeout);
            // The TimeoutException is handled like any other handler failure, so it is retried if
            // ShouldRetry allows.
            throw new TimeoutException($"Обработка {Describe(messages)} не завершилась за {timeout}");
        }
    }

    private static string Describe(IReadOnlyList<ConsumeResult<string, string>> messages)
    {
        ConsumeResult<string, string> first = messages[0];
        string location = $"{first.Topic} p{first.Partition.Value} o{first.Offset.Value}";
        // Example: topic orders, partition 3 and offset 42 as the first of 5 messages give the
        // batch form with the count 5 and "orders p3 o42"; a single message gives only the
        // location.
        return messages.Count == 1 ? $"сообщения {location}" : $"пачки из {messages.Count} сообщений, первое {location}";
    }

    private static void TryCancel(CancellationTokenSource cts)
    {
        try
        {
            // The source may already have been disposed by the continuation if the handler
            // finished just after the timeout.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Обработчик, брошенный по таймауту, может по-прежнему работать (вызывается с токеном отмены, который он
    /// не проверяет): общего механизма прерывания задач нет, и оставалось бы молчание
    /// </summary>
    private void ObserveAbandonedHandler(Task handlerTask, IReadOnlyList<ConsumeResult<string, string>> messages, TimeSpan timeout)
    {
        // The warning is written at once. The continuation below adds an error only if the
        // abandoned handler later faults, and in doing so it also observes that exception.
        LogProcessing(
            LogLevel.Warning,
            null,
            messages,
            "Обработчик сообщения {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}) не завершился за {Timeout}: отмена запрошена. Если обработчик не проверяет токен отмены, он продолжит работать в фоне",
            "Обработчик {Messages} ({ConsumerGroup} w{WorkerIndex}) не завершился за {Timeout}: отмена запрошена. Если обработчик не проверяет токен отмены, он продолжит работать в фоне",
            _consumer.ConsumerGroup, _workerIndex, timeout);

        // NotOnRanToCompletion together with NotOnCanceled leaves only the faulted case.
        handlerTask.ContinueWith(task =>
        {
            LogProcessing(
                LogLevel.Error,
                task.Exception?.GetBaseException(),
                messages,
                "Обработчик сообщения {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}), превысивший таймаут, завершился с ошибкой",
                "Обработчик {Messages} ({ConsumerGroup} w{WorkerIndex}), превысивший таймаут, завершился с ошибкой",
                _consumer.ConsumerGroup, _workerIndex);
        }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Для одного сообщения пишется шаблон с топиком, партицией и offset'ом, для пачки - шаблон с её описанием;
    /// остальные значения добавляются следом
    /// </summary>
    private void LogProcessing(LogLevel level, Exception? exception, IReadOnlyList<ConsumeResult<string, string>> messages, string singleTemplate, string batchTemplate, params object[] details)
    {
        // The argument order must match the templates: for one message, topic, partition and
        // offset come first; for a batch, its description does; details follow in both cases.
        if (messages.Count == 1)
        {
            ConsumeResult<string, string> result = messages[0];
            _logger.Log(level, exception, singleTemplate, [result.Topic, result.Partition.Value, result.Offset.Value, .. details]);
            return;
        }

        _logger.Log(level, exception, batchTemplate, [Describe(messages), .. details]);
    }

    /// <summary>
    /// Errors from HandleFailed are logged and dropped. They do not change the outcome and, for a
    /// batch, do not stop HandleFailed for the remaining messages.
    /// </summary>
    private async Task InvokeHandleFailed(ConsumeResult<string, string> result, Exception error)
    {
        try
        {
            await _consumer.HandleFailed(result, error);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Ошибка в HandleFailed ({ConsumerGroup} w{WorkerIndex}). {Topic} p{Partition} o{Offset}",
                _consumer.ConsumerGroup, _workerIndex, result.Topic, result.Partition.Value, result.Offset.Value);
        }
    }

    private bool ShouldRetry(Exception exception)
    {
        try
        {
            // A throwing ShouldRetry is treated as a refusal to retry.
            return _consumer.ShouldRetry(exception);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка в ShouldRetry ({ConsumerGroup} w{WorkerIndex}), повтор не выполняется", _consumer.ConsumerGroup, _workerIndex);
            return false;
        }
    }

    private TimeSpan ResolveRetryDelay()
    {
        try
        {
            // Negative delays become zero and a throwing getter gives 1 s. The value serves as the
            // base for attempt delays and as the pause before a failed partition resumes.
            TimeSpan delay = _consumer.RetryDelay;
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка в RetryDelay ({ConsumerGroup} w{WorkerIndex}), используется задержка 1 с", _consumer.ConsumerGroup, _workerIndex);
            return TimeSpan.FromSeconds(1);
        }
    }

    private ConsumerFailurePolicy ResolveFailurePolicy()
    {
        try
        {
            // A throwing getter falls back to BlockPartition, so the failed message is not stored
            // and its partition is rewound.
            return _consumer.FailurePolicy;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка в FailurePolicy ({ConsumerGroup} w{WorkerIndex}), сообщение остаётся в партиции", _consumer.ConsumerGroup, _workerIndex);
            return ConsumerFailurePolicy.BlockPartition;
        }
    }

    private TimeSpan ResolveAttemptDelay(int attempt)
    {
        // Exponential delay capped by MaxRetryDelay. Example: a 1 s base and a 30 s cap give 1 s,
        // 2 s and 4 s for attempts 1 to 3, while attempt 6 would be 32 s and is cut to 30 s.
        double baseMs = ResolveRetryDelay().TotalMilliseconds;
        double delayMs = Math.Min(baseMs * Math.Pow(2, attempt - 1), _settings.MaxRetryDelay.TotalMilliseconds);
        return TimeSpan.FromMilliseconds(delayMs);
    }

    /// <summary>
    /// Последнее сообщение пачки из разных партиций вполне может иметь меньший offset в своей партиции, чем
    /// более раннее сообщение той же партиции - сохранение по последнему сообщению пачки откатило бы
    /// партицию назад и при rebalance вытянуло сообщения заново. Каждой партиции сохраняется максимум
    /// </summary>
    private void StoreOffsets(IConsumer<string, string> client, IReadOnlyList<ConsumeResult<string, string>> results)
    {
        if (results.Count == 1)
        {
            // A single message needs no grouping and is stored directly.
            StoreOffset(client, results[0]);
            return;
        }

        // Example: a batch of p0 o7, p1 o3 and p0 o9 stores p0 at o9 and p1 at o3.
        foreach (ConsumeResult<string, string> highest in results
                     .GroupBy(r => r.TopicPartition)
                     .Select(g => g.MaxBy(r => r.Offset.Value)!))
        {
            StoreOffset(client, highest);
        }
    }

    /// <summary>
    /// StoreOffset can throw when the partition is no longer assigned. The failure is logged and
    /// nothing is stored, so the message is redelivered.
    /// </summary>
    private void StoreOffset(IConsumer<string, string> client, ConsumeResult<string, string> result)
    {
        try
        {
            client.StoreOffset(result);
        }
        catch (KafkaException ex)
        {
            _logger.LogWarning(
                ex,
                "Не удалось сохранить offset ({ConsumerGroup} w{WorkerIndex}): партиция, вероятно, отозвана во время обработки, сообщение будет доставлено повторно. {Topic} p{Partition} o{Offset}",
                _consumer.ConsumerGroup, _workerIndex, result.Topic, result.Partition.Value, result.Offset.Value);
        }
    }

    /// <summary>
    /// Seek moves the fetch position back to the failed message, so it is read again once its
    /// partition resumes; a failed seek is only logged.
    /// </summary>
    private void SeekBack(IConsumer<string, string> client, ConsumeResult<string, string> result)
    {
        try
        {
            client.Seek(result.TopicPartitionOffset);
        }
        catch (KafkaException ex)
        {
            _logger.LogWarning(
                ex,
                "Не удалось вернуть позицию на необработанное сообщение ({ConsumerGroup} w{WorkerIndex}). {Topic} p{Partition} o{Offset}",
                _consumer.ConsumerGroup, _workerIndex, result.Topic, result.Partition.Value, result.Offset.Value);
        }
    }

    /// <summary>
    /// The partition is paused before the seek, so no further records from it arrive while other
    /// work runs; it resumes with the rest in ResumeAssigned. If either call throws, the position
    /// stays past the record and it is skipped, as the warning says.
    /// </summary>
    private void ReturnMessage(IConsumer<string, string> client, ConsumeResult<string, string> result)
    {
        try
        {
            client.Pause([result.TopicPartition]);
            client.Seek(result.TopicPartitionOffset);
            _logger.LogDebug(
                "Сообщение {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}) получено во время обработки другого, возвращено в партицию",
                result.Topic, result.Partition.Value, result.Offset.Value, _consumer.ConsumerGroup, _workerIndex);
        }
        catch (KafkaException ex)
        {
            _logger.LogWarning(
                ex,
                "Не удалось вернуть в партицию сообщение {Topic} p{Partition} o{Offset} ({ConsumerGroup} w{WorkerIndex}), оно будет пропущено без обработки",
                result.Topic, result.Partition.Value, result.Offset.Value, _consumer.ConsumerGroup, _workerIndex);
        }
    }

    private void PausePartition(IConsumer<string, string> client, TopicPartition partition)
    {
        try
        {
            // A pause failure is logged only at debug level; the retry delay is still recorded by
            // the caller.
            client.Pause([partition]);
        }
        catch (KafkaException ex)
        {
            _logger.LogDebug(ex, "Не удалось приостановить партицию {TopicPartition} ({ConsumerGroup} w{WorkerIndex})", partition, _consumer.ConsumerGroup, _workerIndex);
        }
    }

    private void PauseAssigned(IConsumer<string, string> client)
    {
        try
        {
            // The whole current assignment is paused; an empty assignment is skipped.
            List<TopicPartition> partitions = client.Assignment;
            if (partitions.Count > 0)
            {
                client.Pause(partitions);
            }
        }
        catch (KafkaException ex)
        {
            _logger.LogDebug(ex, "Не удалось приостановить партиции ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
        }
    }

    private void ResumeAssigned(IConsumer<string, string> client, PollContext context)
    {
        try
        {
            // Партиции с отложенной задержкой продолжают паузу до истечения: возобновить раньше - и
            // неудачное сообщение обработается сразу, а задержка станет фактически нулевой
            List<TopicPartition> partitions = client
                .Assignment
                .Where(partition => !context.DelayedResume.ContainsKey(partition))
                .ToList();
            // Only partitions without a pending retry delay are resumed; an empty list skips the
            // call.
            if (partitions.Count > 0)
            {
                client.Resume(partitions);
            }
        }
        catch (KafkaException ex)
        {
            _logger.LogDebug(ex, "Не удалось возобновить партиции ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
        }
    }

    /// <summary>
    /// Возобновление после истечения задержки: совершается в цикле опроса, потому что опрос короткий -
    /// отложенные повторы не ждут дольше задержки
    /// </summary>
    private void ResumeDuePartitions(IConsumer<string, string> client, PollContext context)
    {
        // Delays live only in the context; an empty map means there is nothing to check.
        if (context.DelayedResume.Count == 0)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        List<TopicPartition> due = context.DelayedResume
            .Where(pair => pair.Value <= now)
            .Select(pair => pair.Key)
            .ToList();
        if (due.Count == 0)
        {
            return;
        }

        foreach (TopicPartition partition in due)
        {
            // Due entries are removed even while work is in flight, so the later ResumeAssigned in
            // CompleteProcessing no longer skips them and resumes them with the rest.
            context.DelayedResume.Remove(partition);
        }

        // Пока обработка в фоне, партиции возобновляются после её окончания
        if (context.InFlight != null)
        {
            return;
        }

        IReadOnlyList<TopicPartition> assigned = client.Assignment;
        // Partitions revoked during the delay are not resumed.
        List<TopicPartition> partitions = due.Where(assigned.Contains).ToList();
        if (partitions.Count == 0)
        {
            return;
        }

        try
        {
            client.Resume(partitions);
        }
        catch (KafkaException ex)
        {
            _logger.LogDebug(ex, "Не удалось возобновить партиции после задержки ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
        }
    }

    /// <summary>
    /// Updates the assigned count, drops retry delays for partitions no longer assigned, and
    /// re-pauses during in-flight work, because newly assigned partitions arrive unpaused.
    /// </summary>
    private void RefreshAssignment(IConsumer<string, string> client, PollContext context)
    {
        IReadOnlyList<TopicPartition> assigned = client.Assignment;
        Status.SetAssignedPartitions(assigned.Count);

        foreach (TopicPartition partition in context.DelayedResume.Keys.ToList())
        {
            if (!assigned.Contains(partition))
            {
                context.DelayedResume.Remove(partition);
            }
        }

        if (context.InFlight != null)
        {
            PauseAssigned(client);
        }
    }

    /// <summary>
    /// Limited by LagSampleInterval. Lag per partition is the high watermark minus the consumer's
    /// position: a high watermark of 120 and a position of 100 give 20, and a position past the
    /// watermark gives 0.
    /// </summary>
    private void SampleLagIfDue(IConsumer<string, string> client, PollContext context)
    {
        DateTime now = DateTime.UtcNow;
        if (now - context.LastLagSampleAt < _settings.LagSampleInterval)
        {
            return;
        }

        context.LastLagSampleAt = now;

        Dictionary<TopicPartition, long> lag = new();
        foreach (TopicPartition partition in client.Assignment)
        {
            // A partition that cannot be read is left out of the sample instead of failing the
            // poll loop.
            try
            {
                WatermarkOffsets watermarks = client.GetWatermarkOffsets(partition);
                Offset position = client.Position(partition);
                // Special offsets, such as the position before the first fetch, have no numeric
                // value to subtract, so the partition is skipped.
                if (watermarks.High.IsSpecial || position.IsSpecial)
                {
                    continue;
                }

                lag[partition] = Math.Max(0, watermarks.High.Value - position.Value);
            }
            catch (Exception)
            {
            }
        }

        // The whole map replaces the previous sample in Status.
        Status.SetLag(lag);
    }

    /// <summary>
    /// Compares every assigned partition's committed offset with the broker's low and high
    /// watermarks, and moves any offset outside them to the nearest bound by seeking and
    /// committing. Example: with low 500 and high 900, a committed 100 becomes 500 and a committed
    /// 1200 becomes 900, while 700 or no committed offset is left alone.
    /// </summary>
    private void FixInvalidCommittedOffsetsIfNeeded(IConsumer<string, string> client)
    {
        try
        {
            List<TopicPartition> assigned = client.Assignment.ToList();
            if (assigned.Count == 0)
            {
                return;
            }

            List<TopicPartitionOffset> committed = client.Committed(assigned, TimeSpan.FromSeconds(10));
            List<TopicPartitionOffset> reset = [];

            foreach (TopicPartition partition in assigned)
            {
                // Each query has its own 10 s timeout and partitions are checked one after
                // another, so a slow broker can hold the poll thread here for that long per
                // partition.
                WatermarkOffsets watermarks = client.QueryWatermarkOffsets(partition, TimeSpan.FromSeconds(10));
                Offset committedOffset = committed
                    .Where(x => x.TopicPartition == partition)
                    .Select(x => x.Offset)
                    .FirstOrDefault(Offset.Unset);

                // Unset means the group has no committed offset, which auto.offset.reset handles.
                if (committedOffset == Offset.Unset)
                {
                    continue;
                }

                // The bounds are inclusive: an offset equal to the high watermark points at the
                // next message to be written and is valid.
                if (committedOffset >= watermarks.Low && committedOffset <= watermarks.High)
                {
                    continue;
                }

                Offset target = committedOffset > watermarks.High ? watermarks.High : watermarks.Low;
                client.Seek(new TopicPartitionOffset(partition, target));
                reset.Add(new TopicPartitionOffset(partition, target));
                _logger.LogWarning(
                    "Committed offset {CommittedOffset} для {TopicPartition} вышел {OutOfRangeSide} диапазона [{Low}, {High}], сброс на {Target}",
                    committedOffset, partition, committedOffset > watermarks.High ? "выше" : "ниже", watermarks.Low, watermarks.High, target);
            }

            if (reset.Count == 0)
            {
                return;
            }

            // The corrected offsets are committed at once, so the group keeps them even if this
            // client closes before anything is processed.
            client.Commit(reset);
            _logger.LogInformation(
                "Зафиксированы offsets ({ConsumerGroup} w{WorkerIndex}): {Offsets}",
                _consumer.ConsumerGroup, _workerIndex, string.Join(", ", reset.Select(x => $"{x.TopicPartition}:{x.Offset}")));
        }
        catch (Exception ex)
        {
            // Errors are only logged. Callers still set _offsetsValidated, so the check is not
            // repeated until the next assignment change or OffsetOutOfRange.
            _logger.LogWarning(ex, "Не удалось скорректировать committed offsets ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
        }
    }

    // Закрытие на недоступном брокере способно зависнуть надолго, поэтому в этом случае
    // консьюмер освобождается в фоне без выхода из группы
    private void CloseClient(IConsumer<string, string>? client)
    {
        if (client == null)
        {
            return;
        }

        // Uses the same probe flags and error window as CommitOnShutdown.
        if (IsBrokerUnreachable())
        {
            _logger.LogWarning(
                "Kafka недоступна, консьюмер закрывается без выхода из группы ({ConsumerGroup} w{WorkerIndex})",
                _consumer.ConsumerGroup, _workerIndex);
            // Dispose moves to a long-running thread so that Run can go on to reconnect or finish;
            // Close is not called first, as the warning says.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    client.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Ошибка при освобождении консьюмера ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return;
        }

        try
        {
            // Close runs before Dispose, and Dispose runs even if Close throws.
            client.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при закрытии консьюмера ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
        }
        finally
        {
            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ошибка при освобождении консьюмера ({ConsumerGroup} w{WorkerIndex})", _consumer.ConsumerGroup, _workerIndex);
            }
        }
    }
}
