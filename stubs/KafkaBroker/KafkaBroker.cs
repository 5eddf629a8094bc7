// Stand-in for a Kafka broker, for running and testing this library on a machine without Kafka.
// One in-memory node (id 0 on 127.0.0.1) that is controller and group coordinator, written from the
// Kafka protocol's public specification and from what the library's clients send.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace KafkaBrokerStandIn;

public sealed partial class KafkaBroker : IDisposable
{
    private const short ApiVersionsKey = 18;
    private const short UnknownTopicOrPartition = 3;

    /// <summary>The only APIs served: key, lowest and highest version.</summary>
    private static readonly Dictionary<short, (short Min, short Max)> Apis = new()
    {
        [0] = (3, 8),   // Produce
        [1] = (4, 6),   // Fetch
        [2] = (1, 5),   // ListOffsets
        [3] = (1, 8),   // Metadata
        [8] = (2, 7),   // OffsetCommit
        [9] = (1, 5),   // OffsetFetch
        [10] = (0, 2),  // FindCoordinator
        [11] = (0, 5),  // JoinGroup
        [12] = (0, 3),  // Heartbeat
        [13] = (0, 1),  // LeaveGroup
        [14] = (0, 3),  // SyncGroup
        [18] = (0, 3),  // ApiVersions
        [19] = (0, 4),  // CreateTopics
        [22] = (0, 1),  // InitProducerId
        [37] = (0, 1),  // CreatePartitions
    };

    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<TcpClient> _connections = [];
    private readonly Dictionary<string, List<PartitionLog>> _topics = [];
    private TcpListener? _listener;
    private long _nextProducerId;

    public int Port { get; private set; }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0 = a free port) and returns the bound port.</summary>
    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop(_listener);
        _ = SweepGroupsLoop();
        return Port;
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _listener?.Stop();
        lock (_connections)
        {
            foreach (var connection in _connections) connection.Dispose();
            _connections.Clear();
        }
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }

            lock (_connections) _connections.Add(client);
            _ = Serve(client);
        }
    }

    /// <summary>Answers one connection's requests in order; an unsupported key or version closes it.</summary>
    private async Task Serve(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var size = new byte[4];
            while (true)
            {
                await stream.ReadExactlyAsync(size, _stop.Token);
                // The frame size is not bounded. Kafka refuses requests larger than
                // socket.request.max.bytes.
                var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(size)];
                await stream.ReadExactlyAsync(frame, _stop.Token);

                var request = new WireReader(frame);
                var key = request.I16();
                var version = request.I16();
                var correlationId = request.I32();
                var clientId = request.Str() ?? "";
                // An unsupported ApiVersions version closes the connection here. Kafka answers it
                // with UNSUPPORTED_VERSION and its version ranges, so the client can retry with a
                // lower version.
                if (!Apis.TryGetValue(key, out var range) || version < range.Min || version > range.Max) return;
                // Only ApiVersions v3 is flexible here: its request header v2 ends with tagged fields.
                if (key == ApiVersionsKey && version >= 3) request.SkipTags();

                var body = await Handle(key, version, clientId, request);
                if (body == null) continue;
                var response = new byte[8 + body.Length];
                BinaryPrimitives.WriteInt32BigEndian(response, 4 + body.Length);
                BinaryPrimitives.WriteInt32BigEndian(response.AsSpan(4), correlationId);
                body.CopyTo(response, 8);
                await stream.WriteAsync(response, _stop.Token);
            }
        }
        catch (Exception)
        {
            // The client went away or the broker stopped.
        }
        finally
        {
            lock (_connections) _connections.Remove(client);
            client.Dispose();
        }
    }

    private Task<byte[]?> Handle(short key, short version, string clientId, WireReader r) => key switch
    {
        0 => Task.FromResult(Produce(r, version)),
        1 => Fetch(r, version),
        2 => Task.FromResult<byte[]?>(ListOffsets(r, version)),
        3 => Task.FromResult<byte[]?>(Metadata(r, version)),
        8 => Task.FromResult<byte[]?>(OffsetCommit(r, version)),
        9 => Task.FromResult<byte[]?>(OffsetFetch(r, version)),
        10 => Task.FromResult<byte[]?>(FindCoordinator(r, version)),
        11 => JoinGroup(r, version, clientId),
        12 => Task.FromResult<byte[]?>(Heartbeat(r, version)),
        13 => Task.FromResult<byte[]?>(LeaveGroup(r, version)),
        14 => SyncGroup(r, version),
        18 => Task.FromResult<byte[]?>(ApiVersions(version)),
        19 => Task.FromResult<byte[]?>(CreateTopics(r, version)),
        22 => Task.FromResult<byte[]?>(InitProducerId(r)),
        _ => Task.FromResult<byte[]?>(CreatePartitions(r)),
    };

    private static byte[] ApiVersions(short version)
    {
        var w = new WireWriter().I16(0);
        if (version >= 3)
        {
            // Flexible body: compact array (count + 1) and empty tagged fields.
            w.UVarint((uint)Apis.Count + 1);
            foreach (var (key, range) in Apis) w.I16(key).I16(range.Min).I16(range.Max).UVarint(0);
            return w.I32(0).UVarint(0).ToArray();
        }

        w.Array(Apis, api => w.I16(api.Key).I16(api.Value.Min).I16(api.Value.Max));
        if (version >= 1) w.I32(0);
        return w.ToArray();
    }

    private byte[] Metadata(WireReader r, short version)
    {
        var requested = r.Array(() => r.Str()!);
        var w = new WireWriter();
        if (version >= 3) w.I32(0);
        w.Array(new[] { 0 }, _ =>
        {
            w.I32(0).Str("127.0.0.1").I32(Port);
            w.Str(null);
        });
        if (version >= 2) w.Str("kafka-broker-stand-in");
        w.I32(0);
        lock (_lock)
        {
            // A null list asks for every topic; Metadata never creates one.
            var names = requested ?? _topics.Keys.ToList();
            w.Array(names, name =>
            {
                // A named topic that does not exist gets UnknownTopicOrPartition and no
                // partitions. Kafka with auto.create.topics.enable, which is on by default, would
                // create it.
                var partitions = _topics.GetValueOrDefault(name) ?? [];
                w.I16(_topics.ContainsKey(name) ? (short)0 : UnknownTopicOrPartition).Str(name).Bool(false);
                w.Array(Enumerable.Range(0, partitions.Count).ToList(), index =>
                {
                    w.I16(0).I32(index).I32(0);
                    if (version >= 7) w.I32(-1);
                    w.Array(new[] { 0 }, node => w.I32(node));
                    w.Array(new[] { 0 }, node => w.I32(node));
                    if (version >= 5) w.I32(0);
                });
                if (version >= 8) w.I32(int.MinValue);
            });
        }
        if (version >= 8) w.I32(int.MinValue);
        return w.ToArray();
    }

    private byte[] CreateTopics(WireReader r, short version)
    {
        var topics = r.Array(() =>
        {
            var name = r.Str()!;
            var partitions = r.I32();
            var replicationFactor = r.I16();
            // Replica assignments and topic configs are read and dropped. Kafka applies them to
            // the new topic.
            r.Array(() => { r.I32(); return r.Array(r.I32); });
            r.Array(() => (r.Str(), r.Str()));
            return (Name: name, Partitions: partitions == -1 ? 1 : partitions, ReplicationFactor: replicationFactor);
        })!;
        r.I32();
        var validateOnly = version >= 1 && r.Bool();

        var w = new WireWriter();
        if (version >= 2) w.I32(0);
        lock (_lock)
        {
            w.Array(topics, topic =>
            {
                // Topic names are not validated. Kafka refuses empty names, over-long names and
                // names with illegal characters with INVALID_TOPIC_EXCEPTION.
                var (error, message) =
                    _topics.ContainsKey(topic.Name) ? ((short)36, "Topic already exists")
                    : topic.Partitions < 1 ? ((short)37, "Number of partitions must be at least 1")
                    : topic.ReplicationFactor > 1 ? ((short)38, "Replication factor is above the 1 broker available")
                    : ((short)0, (string?)null);
                if (error == 0 && !validateOnly) _topics[topic.Name] = NewPartitions(topic.Partitions);
                w.Str(topic.Name).I16(error);
                if (version >= 1) w.Str(message);
            });
        }
        return w.ToArray();
    }

    private byte[] CreatePartitions(WireReader r)
    {
        var topics = r.Array(() =>
        {
            var name = r.Str()!;
            var count = r.I32();
            r.Array(() => r.Array(r.I32));
            return (Name: name, Count: count);
        })!;
        r.I32();
        var validateOnly = r.Bool();

        var w = new WireWriter().I32(0);
        lock (_lock)
        {
            w.Array(topics, topic =>
            {
                var partitions = _topics.GetValueOrDefault(topic.Name);
                var (error, message) =
                    partitions == null ? (UnknownTopicOrPartition, "Unknown topic")
                    : topic.Count <= partitions.Count ? ((short)37, $"Topic already has {partitions.Count} partitions")
                    : ((short)0, (string?)null);
                if (error == 0 && !validateOnly) partitions!.AddRange(NewPartitions(topic.Count - partitions.Count));
                w.Str(topic.Name).I16(error).Str(message);
            });
        }
        return w.ToArray();
    }

    private byte[] InitProducerId(WireReader r)
    {
        r.Str();
        r.I32();
        // The transactional id and timeout are ignored, and each call gets a new producer id with
        // epoch 0. For a known transactional id, Kafka returns the same id with a bumped epoch.
        return new WireWriter().I32(0).I16(0).I64(Interlocked.Increment(ref _nextProducerId)).I16(0).ToArray();
    }

    private byte[] FindCoordinator(WireReader r, short version)
    {
        r.Str();
        if (version >= 1) r.I8();
        var w = new WireWriter();
        if (version >= 1) w.I32(0);
        w.I16(0);
        if (version >= 1) w.Str(null);
        return w.I32(0).Str("127.0.0.1").I32(Port).ToArray();
    }
}
