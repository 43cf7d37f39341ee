/*
 * Keeps, for each connection and resource, the last seen record snapshot and a queue of
 * change-event batches, one persisted file per key. Record diffs a new snapshot against the stored
 * one and queues batches, Pending offers them, Acknowledge removes delivered ones and
 * RetainBindings drops keys no longer polled, all under one lock.
 */
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

internal sealed record ChangeJournalStateDto(
    string ConnectionId,
    SageResource Resource,
    ResourceSnapshotDto Snapshot,
    IReadOnlyList<string> Missing,
    IReadOnlyList<ResourceChangesDto> Pending);

internal sealed record RecordSnapshotDto(
    string ConnectionId,
    SageResource Resource,
    ResourceSnapshotDto Snapshot,
    long ObservedAt);

/// <summary>
/// Thrown before anything is written, so the stored snapshot and queue stay as they were.
/// </summary>
internal sealed class ChangeBacklogFullException()
    : InvalidOperationException("Change delivery backlog is full; baseline was not advanced.");

internal sealed class ChangeJournal
{
    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<string, ChangeJournalStateDto> _states=new(StringComparer.Ordinal);

    public ChangeJournal(string directory)
    {
        _directory = directory;
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.GetFiles(directory, "*.bin"))
        {
            // Any unreadable file, or two files with one key, aborts construction.
            var state=new ProtectedFileStore(file).Read<ChangeJournalStateDto>()??throw new InvalidDataException("Unreadable change journal.");
            _states.Add(Key(state.ConnectionId,state.Resource), state);
        }
    }

    private static string Key(string connectionId,SageResource resource)
    {
        if (!Guid.TryParseExact(connectionId,"D",out _)) throw new InvalidDataException("Invalid change connection.");
        return connectionId+"-"+WireEnumConverter<SageResource>.Name(resource);
    }

    public void Record(RecordSnapshotDto input)
    {
        lock(_gate)
        {
            var key=Key(input.ConnectionId,input.Resource);
            _states.TryGetValue(key,out var old);
            List<ResourceChangeDto> events=[];
            var missing=new List<string>();
            // A new identity or schema version, or a sequence going backwards, makes the snapshots
            // incomparable, so the journal restarts here.
            var baseline=old is null||old.Snapshot.Identity!=input.Snapshot.Identity||old.Snapshot.SchemaVersion!=input.Snapshot.SchemaVersion||input.Snapshot.Sequence<old.Snapshot.Sequence;
            // A rebaseline emits one Reset event for "*" and drops undelivered batches.
            if (baseline) events.Add(Event(ResourceChangeType.Reset,"*",null));
            if (old is not null&&!baseline)
            {
                foreach (var (id,value) in input.Snapshot.Records)
                {
                    if (!old.Snapshot.Records.TryGetValue(id,out var previous)) events.Add(Event(ResourceChangeType.Created,id,value));
                    else if (previous!=value) events.Add(Event(ResourceChangeType.Updated,id,value));
                }
                // Deleted needs two absences in a row: old {a,b} and new {a} puts b in Missing and
                // keeps its old value; a next snapshot still lacking b emits Deleted, while b
                // returning unchanged emits nothing.
                foreach (var id in old.Snapshot.Records.Keys.Where(id=>!input.Snapshot.Records.ContainsKey(id)))
                    if (old.Missing.Contains(id)) events.Add(Event(ResourceChangeType.Deleted,id,null)); else missing.Add(id);
            }
            var retained=input.Snapshot.Records.ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.Ordinal);
            foreach (var id in missing) retained[id]=old!.Snapshot.Records[id];
            var pending=baseline?[]:old?.Pending.ToList()??[];
            // The 10000-event cap spans every resource of this connection, counting this key's
            // list as rebuilt above rather than as stored.
            var count=_states.Where(pair=>pair.Key!=key&&pair.Value.ConnectionId==input.ConnectionId).Sum(pair=>pair.Value.Pending.Sum(batch=>batch.Events.Count))+pending.Sum(batch=>batch.Events.Count);
            if (count+events.Count>10000) throw new ChangeBacklogFullException();
            // At most 100 events per batch, each with a fresh id: 250 events become 100, 100 and
            // 50.
            foreach (var chunk in events.Chunk(100)) pending.Add(new ResourceChangesDto(input.ConnectionId,Guid.NewGuid().ToString(),chunk));
            Write(new(input.ConnectionId,input.Resource,input.Snapshot with {Records=retained},missing,pending));

            ResourceChangeDto Event(ResourceChangeType type,string id,string? revision)=>new(Guid.NewGuid().ToString(),type,input.Resource,id,revision,input.ObservedAt);
        }
    }

    public IReadOnlyList<ResourceChangesDto> Pending()
    {
        // Only each key's head batch is offered, so its next batch waits for an acknowledgement;
        // heads are ordered by their first event's time, and Chunk never yields empty batches.
        lock(_gate)return _states.OrderBy(pair=>pair.Key,StringComparer.Ordinal).SelectMany(pair=>pair.Value.Pending.Take(1)).OrderBy(batch=>batch.Events[0].ObservedAt).ToArray();
    }
    public void RetainBindings(IReadOnlyList<ConnectionBindingDto> bindings)
    {
        lock(_gate)
        {
            // Keys come only from bindings with ChangePolling resources; a malformed connection id
            // throws.
            var retained=bindings.SelectMany(binding=>(binding.ChangePolling?.Resources??[]).Select(resource=>Key(binding.ConnectionId,resource))).ToHashSet(StringComparer.Ordinal);
            foreach (var key in _states.Keys.Where(key=>!retained.Contains(key)).ToArray())
            {
                new ProtectedFileStore(Path.Combine(_directory,key+".bin")).Delete();
                _states.Remove(key);
            }
        }
    }

    public void Acknowledge(ResourceChangesAckDto acknowledgement)
    {
        // An unknown batch id changes nothing and writes no file.
        lock(_gate)
        foreach (var state in _states.Values.Where(state=>state.ConnectionId==acknowledgement.ConnectionId).ToArray())
            if (state.Pending.Any(batch=>batch.BatchId==acknowledgement.BatchId))
                Write(state with{Pending=state.Pending.Where(batch=>batch.BatchId!=acknowledgement.BatchId).ToArray()});
    }

    private void Write(ChangeJournalStateDto state)
    {
        var key=Key(state.ConnectionId,state.Resource);
        // The file is written first, so a failed write leaves the in-memory state unchanged.
        new ProtectedFileStore(Path.Combine(_directory,key+".bin")).Write(state);
        _states[key]=state;
    }
}
