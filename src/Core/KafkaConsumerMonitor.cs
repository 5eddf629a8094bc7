using System.Diagnostics.Metrics;
using Confluent.Kafka;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>Registry + live lag provider for worker health checks and observability.</summary>
public sealed class KafkaConsumerMonitor : IKafkaConsumerMonitor
{
    /// <summary>
    /// Guards both the worker list and the startup state/error pair. The volatile fields are
    /// written only while holding it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<KafkaConsumerWorkerStatus> _workers = new();
    private volatile IReadOnlyList<KafkaConsumerWorkerStatus> _snapshot = Array.Empty<KafkaConsumerWorkerStatus>();
    /// <summary>
    /// Volatile so lock-free getters see the latest write. Readers of StartupState and StartupError
    /// separately may still pair values from different updates.
    /// </summary>
    private volatile KafkaConsumerStartupState _startupState;
    private volatile string? _startupError;

    public KafkaConsumerMonitor()
    {
        // Live lag: sampled from each worker's last-polled partition positions at scrape time.
        KafkaMetrics.SetConsumerLagProvider(MeasureLag);
    }

    public KafkaConsumerStartupState StartupState => _startupState;

    public string? StartupError => _startupError;

    public IReadOnlyList<KafkaConsumerWorkerStatus> Workers => _snapshot;

    /// <summary>
    /// Records the consumer startup state and its optional error text under one lock,
    /// so a health check can never observe the new state paired with the old error.
    /// </summary>
    internal void SetStartupState(KafkaConsumerStartupState state, string? error = null)
    {
        lock (_lock)
        {
            _startupState = state;
            _startupError = error;
        }
    }

    /// <summary>
    /// Records a consumer startup failure. Never downgrades Started or Stopping — StopAsync can
    /// set Stopping between the background startup's failed attempt and this update.
    /// </summary>
    internal void SetStartupError(string? error)
    {
        lock (_lock)
        {
            // Error text is accepted only while still waiting. Once Started or Stopping is
            // reached, a late failure leaves the state's error unchanged.
            if (_startupState == KafkaConsumerStartupState.WaitingForKafka)
                _startupError = error;
        }
    }

    /// <summary>
    /// Transitions the consumer startup state only if it still holds <paramref name="expected"/>
    /// (compare-and-set). Used to publish Started without overwriting a Stopping state that
    /// StopAsync set meanwhile. A successful transition clears any startup error.
    /// </summary>
    internal bool TrySetStartupState(KafkaConsumerStartupState expected, KafkaConsumerStartupState state)
    {
        lock (_lock)
        {
            // Compare-and-set. For example, the background startup expecting WaitingForKafka that
            // finds Stopping returns false and leaves that state in place.
            if (_startupState != expected)
                return false;
            _startupState = state;
            _startupError = null;
            return true;
        }
    }

    internal void Register(KafkaConsumerWorkerStatus status)
    {
        lock (_lock)
        {
            _workers.Add(status);
            // Publishes a fresh copy on every add, so readers of Workers and the lag scrape can
            // enumerate without taking the lock or seeing a list mid-mutation.
            _snapshot = _workers.ToArray();
        }
    }

    private IEnumerable<Measurement<long>> MeasureLag()
    {
        // Reads the volatile snapshot once, so a worker registered during a scrape is picked up by
        // the next scrape, not this one.
        foreach (var worker in _snapshot)
        foreach (var (partition, lag) in worker.PartitionLag)
            yield return new Measurement<long>(lag, new KeyValuePair<string, object?>[]
            {
                new("messaging.system", "kafka"),
                new("messaging.consumer.group.name", worker.ConsumerGroup),
                new("messaging.destination.name", partition.Topic),
                new("messaging.destination.partition.id", partition.Partition.Value),
                new("messaging.client.id", worker.ClientId)
            });
    }
}

/// <summary>
/// Shutdown barrier. Workers register, then arrive when they finish, and the host waits for all of
/// them with a bounded timeout.
/// </summary>
internal sealed class KafkaConsumerShutdownGate
{
    private readonly object _lock = new();
    /// <summary>
    /// Starts unsignalled. Set only when every registered participant has arrived, and reset on
    /// each new registration so a late joiner is waited for too.
    /// </summary>
    private readonly ManualResetEventSlim _allArrived = new(false);
    private int _registered;
    private int _arrived;

    public void Register()
    {
        lock (_lock)
        {
            _registered++;
            _allArrived.Reset();
        }
    }

    public void Arrive()
    {
        lock (_lock)
        {
            _arrived++;
            // Uses >= rather than ==, so extra arrivals keep the gate open. With zero
            // registrations, the first arrival sets it.
            if (_arrived >= _registered)
                _allArrived.Set();
        }
    }

    /// <summary>
    /// Returns false on timeout. No counters change, so the caller can continue shutting down
    /// without waiting for the stragglers.
    /// </summary>
    public bool WaitAll(TimeSpan timeout) => _allArrived.Wait(timeout);
}

internal sealed class KafkaConsumerCallbacks
{
    public required Action<IConsumer<string, string>, Error> OnError { get; init; }
    public required Action<IConsumer<string, string>, List<TopicPartition>> OnPartitionsAssigned { get; init; }
    public required Action<IConsumer<string, string>, List<TopicPartitionOffset>> OnPartitionsRevoked { get; init; }
    public required Action<IConsumer<string, string>, List<TopicPartitionOffset>> OnPartitionsLost { get; init; }
    public required Action<IConsumer<string, string>, CommittedOffsets> OnOffsetsCommitted { get; init; }
}

internal sealed class KafkaConsumerWorkerSettings
{
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Shorter than PollInterval, 25 ms against 200 ms, so the loop checks back sooner while work
    /// is in flight.
    /// </summary>
    public TimeSpan InFlightPollInterval { get; init; } = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Bounded wait that lets a fast batch unlock the partition quickly.
    /// Null restores the fixed <see cref="PollInterval"/> wait.
    /// </summary>
    public TimeSpan? FastCompletionWait { get; init; }

    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ConsumeErrorDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan LagSampleInterval { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan ShutdownProcessingWait { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Defaults to slightly longer than ShutdownProcessingWait, which leaves room for workers to
    /// finish processing before the gate wait expires.
    /// </summary>
    public TimeSpan ShutdownGateWait { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>Ceiling for the handler retry backoff (<see cref="IKafkaConsumer.RetryDelay"/> doubling).</summary>
    public TimeSpan MaxRetryDelay { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Throttle window for repeated identical Kafka consume errors in the worker log.</summary>
    public TimeSpan ErrorLogThrottle { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long after the last connectivity error the broker counts as unreachable, so shutdown
    /// skips the commit and closes without leaving the group. Cleared once the broker recovers.
    /// </summary>
    public TimeSpan BrokerUnreachableWindow { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Hard cap on the shutdown <c>_all_brokers_down</c> probe.</summary>
    public TimeSpan ShutdownBrokerProbeTimeout { get; init; } = TimeSpan.FromSeconds(3);

    public static KafkaConsumerWorkerSettings Default { get; } = new();
}
