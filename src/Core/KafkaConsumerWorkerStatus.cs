/*
 * Holds the live status of one consumer worker, which the worker updates and monitoring code reads
 * from other threads. Each field is written and read on its own with Volatile or Interlocked, so a
 * single value never tears. Several fields changed by one call are not published together as a
 * unit. Timestamps are kept as UTC ticks, where 0 means "not set" and reads back as null.
 */
using Confluent.Kafka;
using System.Collections.Generic;
using System.Threading;

namespace Mitevex.Kafka.Infrastructure.Core;

/// <summary>
/// Потокобезопасный снимок состояния одного worker'а consumer'а.
/// </summary>
public sealed class KafkaConsumerWorkerStatus
{
    /// <summary>
    /// Stores the KafkaConsumerWorkerState as an int so it can go through Volatile.Read and
    /// Volatile.Write; the State property casts it back.
    /// </summary>
    private int _state;

    private long _stateChangedAtTicks;

    private long _lastPollAtTicks;

    private long _lastMessageAtTicks;

    /// <summary>
    /// Non-zero only while SetProcessing(true) is in effect; SetProcessing(false) resets it to 0,
    /// so ProcessingSince reads back as null.
    /// </summary>
    private long _processingSinceTicks;

    private string? _lastError;

    private long _lastErrorAtTicks;

    /// <summary>
    /// Cleared to 0 by MarkBrokerReachable, which MarkMessage calls on every message, so
    /// LastConnectivityErrorAt becomes null once traffic resumes.
    /// </summary>
    private long _lastConnectivityErrorAtTicks;

    private long _restarts;

    private int _assignedPartitions;

    /// <summary>
    /// SetLag replaces this whole reference and the class never mutates the dictionary, so a reader
    /// keeps one stable map.
    /// </summary>
    private IReadOnlyDictionary<TopicPartition, long> _partitionLag = new Dictionary<TopicPartition, long>();

    internal KafkaConsumerWorkerStatus(
        string consumerType,
        string topic,
        string consumerGroup,
        int workerIndex,
        int workerCount,
        string clientId)
    {
        ConsumerType = consumerType;
        Topic = topic;
        ConsumerGroup = consumerGroup;
        WorkerIndex = workerIndex;
        WorkerCount = workerCount;
        ClientId = clientId;
        // Set at construction so StateChangedAt has a real value before the first SetState.
        _stateChangedAtTicks = DateTimeOffset.UtcNow.UtcTicks;
    }

    public string ConsumerType { get; }

    public string Topic { get; }

    public string ConsumerGroup { get; }

    public int WorkerIndex { get; }

    public int WorkerCount { get; }

    public string ClientId { get; }

    public KafkaConsumerWorkerState State => (KafkaConsumerWorkerState)Volatile.Read(ref _state);

    /// <summary>
    /// Falls back to the current time only when the ticks are 0, which the constructor and SetState
    /// both prevent.
    /// </summary>
    public DateTimeOffset StateChangedAt =>
        FromTicks(Volatile.Read(ref _stateChangedAtTicks)) ?? DateTimeOffset.UtcNow;

    public DateTimeOffset? LastPollAt => FromTicks(Volatile.Read(ref _lastPollAtTicks));

    public DateTimeOffset? LastMessageAt => FromTicks(Volatile.Read(ref _lastMessageAtTicks));

    public DateTimeOffset? ProcessingSince => FromTicks(Volatile.Read(ref _processingSinceTicks));

    public string? LastError => Volatile.Read(ref _lastError);

    public DateTimeOffset? LastErrorAt => FromTicks(Volatile.Read(ref _lastErrorAtTicks));

    public DateTimeOffset? LastConnectivityErrorAt => FromTicks(Volatile.Read(ref _lastConnectivityErrorAtTicks));

    public long Restarts => Volatile.Read(ref _restarts);

    public int AssignedPartitions => Volatile.Read(ref _assignedPartitions);

    public IReadOnlyDictionary<TopicPartition, long> PartitionLag => Volatile.Read(ref _partitionLag);

    public long Lag
    {
        get
        {
            var total = 0L;
            // Sums the map returned by one PartitionLag read, so a concurrent SetLag cannot mix
            // two maps; for example, lags {p0: 5, p1: 7} give 12, and an empty map gives 0.
            foreach (var lag in PartitionLag.Values)
            {
                total += lag;
            }

            return total;
        }
    }

    internal void SetState(KafkaConsumerWorkerState state)
    {
        Volatile.Write(ref _state, (int)state);
        Volatile.Write(ref _stateChangedAtTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    internal void MarkPolled()
    {
        Volatile.Write(ref _lastPollAtTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    internal void MarkMessage()
    {
        Volatile.Write(ref _lastMessageAtTicks, DateTimeOffset.UtcNow.UtcTicks);
        // A delivered message shows the broker answers, so any pending connectivity-error
        // timestamp is cleared.
        MarkBrokerReachable();
    }

    internal void MarkBrokerReachable()
    {
        Volatile.Write(ref _lastConnectivityErrorAtTicks, 0);
    }

    internal void SetProcessing(bool processing)
    {
        Volatile.Write(ref _processingSinceTicks, processing ? DateTimeOffset.UtcNow.UtcTicks : 0);
    }

    internal void RecordError(string error)
    {
        Volatile.Write(ref _lastError, error);
        Volatile.Write(ref _lastErrorAtTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    internal void RecordConnectivityError(string error)
    {
        // A connectivity error also becomes LastError with its own time; only the connectivity
        // timestamp is extra.
        RecordError(error);
        Volatile.Write(ref _lastConnectivityErrorAtTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    internal void IncrementRestarts()
    {
        // Interlocked keeps concurrent increments from being lost, which a separate read and write
        // would not.
        Interlocked.Increment(ref _restarts);
    }

    internal void SetAssignedPartitions(int count)
    {
        Volatile.Write(ref _assignedPartitions, count);
    }

    internal void SetLag(IReadOnlyDictionary<TopicPartition, long> lag)
    {
        Volatile.Write(ref _partitionLag, lag);
    }

    private static DateTimeOffset? FromTicks(long ticks)
    {
        // 0 is the unset marker, so a genuine tick value of 0 cannot be represented.
        return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
    }
}
