// Stand-in for a Kafka broker, for running and testing this library on a machine without Kafka.
// Group coordinator of the classic protocol: it never reads the members' protocol metadata or
// assignments, it passes them on. Committed offsets are kept per group, topic and partition.
namespace KafkaBrokerStandIn;

public sealed partial class KafkaBroker
{
    private const short IllegalGeneration = 22;
    private const short UnknownMemberId = 25;
    private const short RebalanceInProgress = 27;
    private const short MemberIdRequired = 79;

    private readonly Dictionary<string, Group> _groups = [];
    /// <summary>
    /// Committed offsets live only in memory for the broker's lifetime. Kafka stores them in its
    /// internal offsets topic and expires an empty group's offsets after offsets.retention.minutes.
    /// </summary>
    private readonly Dictionary<string, Dictionary<(string Topic, int Partition), (long Offset, string? Metadata)>> _offsets = [];

    private enum GroupState { Empty, PreparingRebalance, CompletingRebalance, Stable }

    private sealed record JoinResult(
        short Error, int Generation, string Protocol, string Leader, string MemberId,
        List<(string Id, string? InstanceId, byte[] Metadata)> Members);

    private static readonly JoinResult UnknownMemberJoin = new(UnknownMemberId, -1, "", "", "", []);

    private sealed class Member(string id)
    {
        public string Id { get; } = id;
        public string? InstanceId { get; set; }
        public int SessionTimeoutMs { get; set; }
        public int RebalanceTimeoutMs { get; set; }
        public List<(string Name, byte[] Metadata)> Protocols { get; set; } = [];
        public DateTime LastSeen { get; set; } = DateTime.UtcNow;
        public TaskCompletionSource<JoinResult>? PendingJoin { get; set; }
        public TaskCompletionSource<(short Error, byte[] Assignment)>? PendingSync { get; set; }
    }

    private sealed class Group
    {
        public List<Member> Members { get; } = [];
        /// <summary>Members that joined the rebalance in progress, in the order they came.</summary>
        public List<Member> Joined { get; } = [];
        public GroupState State { get; set; }
        public int Generation { get; set; }
        public string Protocol { get; set; } = "";
        public string Leader { get; set; } = "";
        public DateTime RebalanceStartedAt { get; set; }
        public Dictionary<string, byte[]> Assignments { get; set; } = [];
        /// <summary>Member ids given out but not yet brought back in a JoinGroup, with when they are forgotten.</summary>
        public Dictionary<string, DateTime> PendingIds { get; } = [];
    }

    private async Task<byte[]?> JoinGroup(WireReader r, short version, string clientId)
    {
        var groupId = r.Str()!;
        var sessionTimeoutMs = r.I32();
        var rebalanceTimeoutMs = version >= 1 ? r.I32() : sessionTimeoutMs;
        var memberId = r.Str() ?? "";
        var instanceId = version >= 5 ? r.Str() : null;
        // The protocol type is read and dropped. Kafka refuses a member whose protocol type
        // differs from the group's with INCONSISTENT_GROUP_PROTOCOL.
        r.Str();
        var protocols = r.Array(() => (Name: r.Str()!, Metadata: r.Bytes() ?? []))!;

        Task<JoinResult> joined;
        lock (_lock)
        {
            var group = GetGroup(groupId);
            var member = group.Members.Find(m => m.Id == memberId);
            // From version 4 a new member without a group instance id is first given its id, to join with.
            if (memberId == "" && instanceId == null && version >= 4)
            {
                memberId = $"{clientId}-{Guid.NewGuid()}";
                group.PendingIds[memberId] = DateTime.UtcNow.AddMilliseconds(sessionTimeoutMs);
            }
            else if (memberId == "" || group.PendingIds.Remove(memberId))
            {
                member = new Member(memberId == "" ? $"{clientId}-{Guid.NewGuid()}" : memberId);
                // A member that brings a group instance id takes the place of the one that held it.
                var previous = instanceId == null ? null : group.Members.Find(m => m.InstanceId == instanceId);
                if (previous != null)
                {
                    group.Members[group.Members.IndexOf(previous)] = member;
                    group.Joined.Remove(previous);
                    // The replaced member's waiting JoinGroup and SyncGroup get UnknownMemberId.
                    // Kafka answers a replaced static member with FENCED_INSTANCE_ID instead.
                    Abandon(previous);
                }
                else
                {
                    group.Members.Add(member);
                }
            }

            if (member == null)
            {
                joined = Task.FromResult(group.PendingIds.ContainsKey(memberId)
                    ? UnknownMemberJoin with { Error = MemberIdRequired, MemberId = memberId }
                    : UnknownMemberJoin);
            }
            else
            {
                member.InstanceId = instanceId;
                member.SessionTimeoutMs = sessionTimeoutMs;
                member.RebalanceTimeoutMs = rebalanceTimeoutMs;
                member.Protocols = protocols;
                member.LastSeen = DateTime.UtcNow;
                // Here any JoinGroup starts a rebalance. Kafka answers a non-leader member of a
                // Stable group that rejoins with unchanged protocols with the current generation,
                // and starts none.
                if (group.State != GroupState.PreparingRebalance) StartRebalance(group);
                member.PendingJoin?.TrySetResult(UnknownMemberJoin);
                member.PendingJoin = new(TaskCreationOptions.RunContinuationsAsynchronously);
                joined = member.PendingJoin.Task;
                if (!group.Joined.Contains(member)) group.Joined.Add(member);
                TryCompleteJoin(group);
            }
        }

        var result = await joined.WaitAsync(_stop.Token);
        var w = new WireWriter();
        if (version >= 2) w.I32(0);
        w.I16(result.Error).I32(result.Generation).Str(result.Protocol).Str(result.Leader).Str(result.MemberId);
        w.Array(result.Members, m =>
        {
            w.Str(m.Id);
            if (version >= 5) w.Str(m.InstanceId);
            w.Bytes(m.Metadata);
        });
        return w.ToArray();
    }

    private async Task<byte[]?> SyncGroup(WireReader r, short version)
    {
        var groupId = r.Str()!;
        var generation = r.I32();
        var memberId = r.Str();
        if (version >= 3) r.Str();
        var assignments = r.Array(() => (Id: r.Str()!, Assignment: r.Bytes() ?? []))!;

        Task<(short Error, byte[] Assignment)> synced;
        lock (_lock)
        {
            var group = GetGroup(groupId);
            var member = group.Members.Find(m => m.Id == memberId);
            var error = CheckMember(group, member, generation);
            if (error != 0)
            {
                synced = Task.FromResult((error, Array.Empty<byte>()));
            }
            else if (group.State == GroupState.Stable)
            {
                synced = Task.FromResult(((short)0, group.Assignments.GetValueOrDefault(member!.Id) ?? []));
            }
            else
            {
                member!.PendingSync = new(TaskCreationOptions.RunContinuationsAsynchronously);
                synced = member.PendingSync.Task;
                // The leader's assignments answer every member's SyncGroup, earlier or later.
                if (member.Id == group.Leader)
                {
                    group.Assignments = assignments.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.Last().Assignment);
                    group.State = GroupState.Stable;
                    foreach (var waiting in group.Members.Where(m => m.PendingSync != null))
                    {
                        waiting.PendingSync!.TrySetResult((0, group.Assignments.GetValueOrDefault(waiting.Id) ?? []));
                        waiting.PendingSync = null;
                    }
                }
            }
        }

        var (syncError, assignment) = await synced.WaitAsync(_stop.Token);
        var w = new WireWriter();
        if (version >= 1) w.I32(0);
        return w.I16(syncError).Bytes(assignment).ToArray();
    }

    private byte[] Heartbeat(WireReader r, short version)
    {
        var groupId = r.Str()!;
        var generation = r.I32();
        var memberId = r.Str();
        if (version >= 3) r.Str();
        short error;
        lock (_lock)
        {
            var group = GetGroup(groupId);
            error = CheckMember(group, group.Members.Find(m => m.Id == memberId), generation);
        }
        var w = new WireWriter();
        if (version >= 1) w.I32(0);
        return w.I16(error).ToArray();
    }

    private byte[] LeaveGroup(WireReader r, short version)
    {
        var groupId = r.Str()!;
        var memberId = r.Str();
        short error = 0;
        lock (_lock)
        {
            var group = GetGroup(groupId);
            var member = group.Members.Find(m => m.Id == memberId);
            if (member == null) error = UnknownMemberId;
            else RemoveMembers(group, [member]);
        }
        var w = new WireWriter();
        if (version >= 1) w.I32(0);
        return w.I16(error).ToArray();
    }

    private byte[] OffsetCommit(WireReader r, short version)
    {
        var groupId = r.Str()!;
        var generation = r.I32();
        var memberId = r.Str();
        if (version >= 7) r.Str();
        if (version <= 4) r.I64();
        var topics = r.Array(() => (Name: r.Str()!, Partitions: r.Array(() =>
        {
            var index = r.I32();
            var offset = r.I64();
            if (version >= 6) r.I32();
            return (Index: index, Offset: offset, Metadata: r.Str());
        })!))!;

        var w = new WireWriter();
        if (version >= 3) w.I32(0);
        lock (_lock)
        {
            short error = 0;
            // Generation -1 is a commit from outside the group, taken as it is.
            if (generation != -1)
            {
                var group = GetGroup(groupId);
                error = CheckMember(group, group.Members.Find(m => m.Id == memberId), generation, commit: true);
                if (error == 0 && group.State == GroupState.CompletingRebalance) error = RebalanceInProgress;
            }

            if (error == 0)
            {
                // Commit metadata of any length is stored. Kafka refuses metadata longer than
                // offset.metadata.max.bytes with OFFSET_METADATA_TOO_LARGE.
                if (!_offsets.TryGetValue(groupId, out var offsets)) _offsets[groupId] = offsets = [];
                foreach (var topic in topics)
                foreach (var partition in topic.Partitions)
                    offsets[(topic.Name, partition.Index)] = (partition.Offset, partition.Metadata);
            }

            w.Array(topics, topic =>
            {
                w.Str(topic.Name);
                w.Array(topic.Partitions, partition => w.I32(partition.Index).I16(error));
            });
        }
        return w.ToArray();
    }

    private byte[] OffsetFetch(WireReader r, short version)
    {
        var groupId = r.Str()!;
        var requested = r.Array(() => (Name: r.Str()!, Partitions: r.Array(r.I32)!));

        var w = new WireWriter();
        if (version >= 3) w.I32(0);
        lock (_lock)
        {
            var offsets = _offsets.GetValueOrDefault(groupId) ?? [];
            // A null list asks for every topic the group has committed.
            var topics = requested ?? offsets.Keys.GroupBy(k => k.Topic)
                .Select(g => (Name: g.Key, Partitions: g.Select(k => k.Partition).ToList())).ToList();
            w.Array(topics, topic =>
            {
                w.Str(topic.Name);
                w.Array(topic.Partitions, index =>
                {
                    var found = offsets.TryGetValue((topic.Name, index), out var committed);
                    w.I32(index).I64(found ? committed.Offset : -1);
                    if (version >= 5) w.I32(-1);
                    w.Str(found ? committed.Metadata : null).I16(0);
                });
            });
        }
        if (version >= 2) w.I16(0);
        return w.ToArray();
    }

    private Group GetGroup(string groupId)
    {
        if (!_groups.TryGetValue(groupId, out var group)) _groups[groupId] = group = new Group();
        return group;
    }

    /// <summary>
    /// Every request of a member keeps its session alive. A commit is taken while the other members
    /// join a rebalance; its caller refuses it while the rebalance completes.
    /// </summary>
    private static short CheckMember(Group group, Member? member, int generation, bool commit = false)
    {
        if (member == null) return UnknownMemberId;
        member.LastSeen = DateTime.UtcNow;
        if (group.State == GroupState.PreparingRebalance && !commit) return RebalanceInProgress;
        return generation == group.Generation ? (short)0 : IllegalGeneration;
    }

    private static void StartRebalance(Group group)
    {
        group.State = GroupState.PreparingRebalance;
        group.RebalanceStartedAt = DateTime.UtcNow;
        group.Joined.Clear();
        foreach (var member in group.Members.Where(m => m.PendingSync != null))
        {
            member.PendingSync!.TrySetResult((RebalanceInProgress, []));
            member.PendingSync = null;
        }
    }

    /// <summary>
    /// Completes the rebalance once every known member has joined again: the next generation, the
    /// first of the leader's protocols that every member names, and every waiting JoinGroup answered.
    /// </summary>
    private static void TryCompleteJoin(Group group)
    {
        // The join completes as soon as every member has joined. Kafka first waits
        // group.initial.rebalance.delay.ms when a group rebalances from empty.
        if (group.State != GroupState.PreparingRebalance || group.Members.Count == 0 ||
            !group.Members.All(group.Joined.Contains))
        {
            return;
        }

        var leader = group.Joined[0];
        group.Generation++;
        group.Leader = leader.Id;
        // When no protocol is common to all members, the protocol becomes "" and the join still
        // succeeds. Kafka refuses such a member at JoinGroup with INCONSISTENT_GROUP_PROTOCOL.
        group.Protocol = leader.Protocols
            .Select(p => p.Name)
            .FirstOrDefault(name => group.Members.All(m => m.Protocols.Any(p => p.Name == name))) ?? "";
        group.State = GroupState.CompletingRebalance;
        group.Assignments = [];
        var members = group.Members
            .Select(m => (m.Id, m.InstanceId, m.Protocols.FirstOrDefault(p => p.Name == group.Protocol).Metadata ?? []))
            .ToList();
        foreach (var member in group.Members)
        {
            member.LastSeen = DateTime.UtcNow;
            member.PendingJoin?.TrySetResult(new JoinResult(
                0, group.Generation, group.Protocol, leader.Id, member.Id, member == leader ? members : []));
            member.PendingJoin = null;
        }
    }

    private static void Abandon(Member member)
    {
        member.PendingJoin?.TrySetResult(UnknownMemberJoin);
        member.PendingSync?.TrySetResult((UnknownMemberId, []));
    }

    /// <summary>Drops members; if others remain, a rebalance starts (or the one in progress may complete).</summary>
    private static void RemoveMembers(Group group, List<Member> members)
    {
        foreach (var member in members)
        {
            group.Members.Remove(member);
            group.Joined.Remove(member);
            Abandon(member);
        }

        if (group.Members.Count == 0) group.State = GroupState.Empty;
        else if (group.State != GroupState.PreparingRebalance) StartRebalance(group);
        else TryCompleteJoin(group);
    }

    /// <summary>
    /// Drops members silent for their session timeout, and members that have not joined a
    /// rebalance within their rebalance timeout.
    /// </summary>
    private async Task SweepGroupsLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(100, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var group in _groups.Values)
                {
                    foreach (var (id, forgetAt) in group.PendingIds)
                        if (forgetAt < now) group.PendingIds.Remove(id);
                    var dropped = group.Members.Where(m =>
                            (m.PendingJoin == null && m.PendingSync == null &&
                             (now - m.LastSeen).TotalMilliseconds > m.SessionTimeoutMs) ||
                            (group.State == GroupState.PreparingRebalance && !group.Joined.Contains(m) &&
                             (now - group.RebalanceStartedAt).TotalMilliseconds > m.RebalanceTimeoutMs))
                        .ToList();
                    if (dropped.Count > 0) RemoveMembers(group, dropped);
                }
            }
        }
    }
}
