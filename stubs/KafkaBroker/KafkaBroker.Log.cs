// Stand-in for a Kafka broker, for running and testing this library on a machine without Kafka.
// Partition logs: record batches kept as the bytes that came, with only their base offset set.
using System.Buffers.Binary;

namespace KafkaBrokerStandIn;

public sealed partial class KafkaBroker
{
    private const short OffsetOutOfRange = 1;

    /// <summary>Completed and replaced on every produce, so that a waiting Fetch wakes up.</summary>
    private TaskCompletionSource _produced = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed record StoredBatch(long BaseOffset, long LastOffset, long MaxTimestamp, byte[] Bytes);

    private sealed class PartitionLog
    {
        public List<StoredBatch> Batches { get; } = [];
        public long EndOffset { get; set; }
    }

    private static List<PartitionLog> NewPartitions(int count)
        => Enumerable.Range(0, count).Select(_ => new PartitionLog()).ToList();

    private PartitionLog? FindPartition(string topic, int partition)
        => _topics.TryGetValue(topic, out var partitions) && partition >= 0 && partition < partitions.Count
            ? partitions[partition]
            : null;

    private byte[]? Produce(WireReader r, short version)
    {
        r.Str();
        var acks = r.I16();
        r.I32();
        var topics = r.Array(() => (Name: r.Str()!, Partitions: r.Array(() => (Index: r.I32(), Records: r.Bytes()))!))!;

        var w = new WireWriter();
        lock (_lock)
        {
            w.Array(topics, topic =>
            {
                w.Str(topic.Name);
                w.Array(topic.Partitions, partition =>
                {
                    var log = FindPartition(topic.Name, partition.Index);
                    w.I32(partition.Index)
                        .I16(log == null ? UnknownTopicOrPartition : (short)0)
                        .I64(log == null ? -1 : Append(log, partition.Records ?? []))
                        .I64(-1);
                    if (version >= 5) w.I64(0);
                    if (version >= 8) w.I32(0).Str(null);
                });
            });
            var produced = _produced;
            _produced = new(TaskCreationOptions.RunContinuationsAsynchronously);
            produced.SetResult();
        }
        w.I32(0);
        return acks == 0 ? null : w.ToArray();
    }

    /// <summary>
    /// Each batch's base offset (its first 8 bytes) becomes the log end offset, which then grows by
    /// lastOffsetDelta + 1 (int32 at byte 23); returns the first base offset.
    /// </summary>
    private static long Append(PartitionLog log, byte[] records)
    {
        var first = log.EndOffset;
        for (var pos = 0; pos + 12 <= records.Length;)
        {
            var size = 12 + BinaryPrimitives.ReadInt32BigEndian(records.AsSpan(pos + 8));
            // Each batch is stored without any check of its CRC, magic byte or records; a real
            // Kafka broker validates every batch and rejects a corrupt one.
            var batch = records.AsSpan(pos, size).ToArray();
            BinaryPrimitives.WriteInt64BigEndian(batch, log.EndOffset);
            var lastOffset = log.EndOffset + BinaryPrimitives.ReadInt32BigEndian(batch.AsSpan(23));
            log.Batches.Add(new StoredBatch(log.EndOffset, lastOffset, BinaryPrimitives.ReadInt64BigEndian(batch.AsSpan(35)), batch));
            log.EndOffset = lastOffset + 1;
            pos += size;
        }
        return first;
    }

    private async Task<byte[]?> Fetch(WireReader r, short version)
    {
        r.I32();
        var maxWaitMs = r.I32();
        // Min bytes is read and ignored: this stub answers as soon as any asked partition has data
        // past its offset, whereas Kafka holds the fetch until that many bytes are ready or the
        // max wait ends.
        r.I32();
        r.I32();
        r.I8();
        var topics = r.Array(() => (Name: r.Str()!, Partitions: r.Array(() =>
        {
            var index = r.I32();
            var offset = r.I64();
            if (version >= 5) r.I64();
            return (Index: index, Offset: offset, MaxBytes: r.I32());
        })!))!;

        Task produced;
        lock (_lock)
        {
            // Data or an error is answered at once; otherwise the fetch waits for a produce.
            var ready = topics.Any(topic => topic.Partitions.Any(p =>
                FindPartition(topic.Name, p.Index) is not { } log || p.Offset < 0 || p.Offset != log.EndOffset));
            if (ready) return WriteFetch(topics, version);
            produced = _produced.Task;
        }

        await Task.WhenAny(produced, Task.Delay(maxWaitMs, _stop.Token));
        lock (_lock) return WriteFetch(topics, version);
    }

    private byte[] WriteFetch(List<(string Name, List<(int Index, long Offset, int MaxBytes)> Partitions)> topics, short version)
    {
        var w = new WireWriter().I32(0);
        w.Array(topics, topic =>
        {
            w.Str(topic.Name);
            w.Array(topic.Partitions, partition =>
            {
                var log = FindPartition(topic.Name, partition.Index);
                var error = log == null ? UnknownTopicOrPartition
                    : partition.Offset < 0 || partition.Offset > log.EndOffset ? OffsetOutOfRange
                    : (short)0;
                var endOffset = log?.EndOffset ?? -1;
                w.I32(partition.Index).I16(error).I64(endOffset).I64(endOffset);
                if (version >= 5) w.I64(log == null ? -1 : 0);
                w.I32(0);

                // Whole batches from the one holding the fetch offset on, within the partition's
                // max bytes but at least one batch.
                using var records = new MemoryStream();
                if (error == 0)
                {
                    foreach (var batch in log!.Batches.Where(b => b.LastOffset >= partition.Offset))
                    {
                        if (records.Length > 0 && records.Length + batch.Bytes.Length > partition.MaxBytes) break;
                        records.Write(batch.Bytes);
                    }
                }
                w.Bytes(records.ToArray());
            });
        });
        return w.ToArray();
    }

    private byte[] ListOffsets(WireReader r, short version)
    {
        r.I32();
        if (version >= 2) r.I8();
        var topics = r.Array(() => (Name: r.Str()!, Partitions: r.Array(() =>
        {
            var index = r.I32();
            if (version >= 4) r.I32();
            return (Index: index, Timestamp: r.I64());
        })!))!;

        var w = new WireWriter();
        if (version >= 2) w.I32(0);
        lock (_lock)
        {
            w.Array(topics, topic =>
            {
                w.Str(topic.Name);
                w.Array(topic.Partitions, partition =>
                {
                    var log = FindPartition(topic.Name, partition.Index);
                    // -1: the log end offset; -2: the start; else the first batch whose max
                    // timestamp is at or after the one asked for.
                    var offset = log == null ? -1
                        : partition.Timestamp == -1 ? log.EndOffset
                        : partition.Timestamp == -2 ? 0
                        : log.Batches.FirstOrDefault(b => b.MaxTimestamp >= partition.Timestamp)?.BaseOffset ?? log.EndOffset;
                    w.I32(partition.Index).I16(log == null ? UnknownTopicOrPartition : (short)0).I64(-1).I64(offset);
                    if (version >= 4) w.I32(-1);
                });
            });
        }
        return w.ToArray();
    }
}
