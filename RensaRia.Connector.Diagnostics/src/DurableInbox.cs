/*
 * Stores each received durable command as one protected file per connection-and-job key and tracks
 * it through the received, running and completed phases until the sender acknowledges delivery. On
 * startup the constructor reloads these files, deletes acknowledged entries older than eight days,
 * and turns any mutation left running into an OUTCOME_UNKNOWN failure. Receive deduplicates
 * repeated commands, MarkRunning and Complete move an entry forward, PendingMessages reports up to
 * seven unacknowledged entries, and Acknowledge retires one. All public methods take the same
 * lock, and Write saves the file before it updates the dictionary.
 */
using System.Text.Json.Nodes;
using RensaRia.Connector.Common;
using static RensaRia.Connector.Common.DurableProtocol;

namespace RensaRia.Connector.Diagnostics;

internal enum InboxPhase
{
    Received,
    Running,
    Completed
}

/// <summary>
/// CompletedAt is in Unix milliseconds and stays zero until the entry is completed or acknowledged.
/// </summary>
internal sealed record InboxEntryDto(DurableCommandDto Command, InboxPhase Phase, ResultMessageDto? Result, bool Acknowledged = false, long CompletedAt = 0);

internal sealed class DurableInbox
{
    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<string, InboxEntryDto> _entries = new(StringComparer.Ordinal);

    public DurableInbox(string directory)
    {
        _directory = directory;
        if (!Directory.Exists(directory)) return;
        // Sorting the file names ordinally makes the load order deterministic.
        foreach (var file in Directory.GetFiles(directory, "*.bin").Order(StringComparer.Ordinal))
        {
            // A single unreadable file stops construction of the whole inbox.
            var entry = new ProtectedFileStore(file).Read<InboxEntryDto>() ?? throw new InvalidDataException("Unreadable pending operation.");
            ValidateIdentity(entry.Command);
            // This uses the same eight-day cutoff as PruneAcknowledged, measured from CompletedAt.
            if (entry.Acknowledged && entry.CompletedAt < DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeMilliseconds()) { new ProtectedFileStore(file).Delete(); continue; }
            // A write that was interrupted may or may not have been applied, so it is not run
            // again and is recorded as an OUTCOME_UNKNOWN failure instead; continue is needed
            // because Write already stored the key and Add would throw.
            if (entry.Phase == InboxPhase.Running && IsMutation(entry.Command.Operation)) { entry = entry with { Phase = InboxPhase.Completed, CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Result = new ResultMessageDto(entry.Command.ConnectionId, entry.Command.JobId, entry.Command.AttemptId, false, null, new DurableErrorDto("OUTCOME_UNKNOWN", "The connector stopped during a write. Read and reconcile the record before another write."), 0) }; Write(entry); continue; }
            _entries.Add(Key(entry.Command), entry);
        }
    }

    /// <summary>
    /// The attempt ID is not part of the key, so every retry of a job maps to the same entry.
    /// </summary>
    private static string Key(DurableCommandDto command) => $"{command.ConnectionId}-{command.JobId}";

    private static void ValidateIdentity(DurableCommandDto command)
    {
        // The "D" format requires the hyphenated 36-character form, which limits keys and file
        // names to hex digits and hyphens.
        if (!Guid.TryParseExact(command.ConnectionId, "D", out _) || !Guid.TryParseExact(command.JobId, "D", out _) || !Guid.TryParseExact(command.AttemptId, "D", out _))
            throw new InvalidDataException("Invalid operation identity.");
    }

    public InboxEntryDto Receive(DurableCommandDto command)
    {
        lock (_gate)
        {
            ValidateIdentity(command);
            PruneAcknowledged();
            _entries.TryGetValue(Key(command), out var existing);
            // Reusing a key with a different company, operation, edition or payload is rejected,
            // and the payloads are parsed before comparison so formatting differences do not
            // count.
            if (existing is not null && (existing.Command.CompanyId != command.CompanyId || existing.Command.Operation != command.Operation || existing.Command.Edition != command.Edition || !JsonNode.DeepEquals(JsonNode.Parse(existing.Command.Payload.GetRawText()), JsonNode.Parse(command.Payload.GetRawText()))))
                throw new InvalidDataException("Operation identity was reused with different data.");
            // The limit of 100 unacknowledged entries applies only to new keys, so a repeated
            // command is always accepted.
            if (existing is null && _entries.Values.Count(entry => !entry.Acknowledged) >= 100) throw new LocalStorageException("Pending operation storage is full.");
            // A repeat keeps the stored phase, result and CompletedAt but takes the new AttemptId,
            // and Acknowledged resets to false, so an acknowledged mutation that is received again
            // becomes pending again with its old result.
            var entry = new InboxEntryDto(command, existing?.Phase ?? InboxPhase.Received, existing?.Result is not null ? existing.Result with { AttemptId = command.AttemptId } : null, CompletedAt: existing?.CompletedAt ?? 0);
            Write(entry);
            return entry;
        }
    }

    private void PruneAcknowledged()
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeMilliseconds();
        foreach (var pair in _entries.Where(pair => pair.Value.Acknowledged && pair.Value.CompletedAt < cutoff).ToArray())
        {
            new ProtectedFileStore(Path.Combine(_directory, pair.Key + ".bin")).Delete();
            _entries.Remove(pair.Key);
        }
    }

    public InboxEntryDto? Get(DurableCommandDto command) { lock (_gate) return _entries.GetValueOrDefault(Key(command)); }
    /// <summary>
    /// An unknown key is ignored without any error.
    /// </summary>
    public void MarkRunning(DurableCommandDto command) { lock (_gate) if (_entries.TryGetValue(Key(command), out var entry)) Write(entry with { Phase = InboxPhase.Running }); }
    public void Complete(DurableCommandDto command, ResultMessageDto result)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(Key(command), out var entry)) return;
            // The result is restamped with the attempt from the latest Receive, so Acknowledge can
            // match it.
            result = result with { AttemptId = entry.Command.AttemptId };
            Write(entry with { Phase = InboxPhase.Completed, Result = result, CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }
    }

    public IReadOnlyList<DurableMessageDto> PendingMessages()
    {
        // Completed entries sort first, then entries sort by key, and at most seven are returned;
        // an entry that has no result is reported as accepted.
        lock (_gate) return _entries.Values.Where(entry => !entry.Acknowledged).OrderByDescending(entry => entry.Phase == InboxPhase.Completed).ThenBy(entry => Key(entry.Command), StringComparer.Ordinal).Take(7)
            .Select(entry => (DurableMessageDto)(entry.Result is null ? new AcceptedMessageDto(entry.Command.ConnectionId, entry.Command.JobId, entry.Command.AttemptId) : entry.Result)).ToArray();
    }

    public InboxEntryDto? Acknowledge(DeliveryIdentityDto delivery)
    {
        lock (_gate)
        {
            var key = delivery.ConnectionId + "-" + delivery.JobId;
            // A stale attempt or an entry that is already acknowledged yields null.
            if (!_entries.TryGetValue(key, out var entry) || entry.Command.AttemptId != delivery.AttemptId || entry.Acknowledged) return null;
            if (DurableProtocol.IsMutation(entry.Command.Operation))
            {
                // Mutations are kept as acknowledged entries with a result for eight days, so a
                // repeat returns the stored outcome instead of writing again; if no result exists,
                // one with OUTCOME_UNKNOWN is stored.
                Write(entry with { Phase = InboxPhase.Completed, Result = entry.Result ?? new ResultMessageDto(entry.Command.ConnectionId, entry.Command.JobId, entry.Command.AttemptId, false, null, new DurableErrorDto("OUTCOME_UNKNOWN", "Delivery expired during a write. Reconcile the record before another write."), 0), Acknowledged = true, CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            }
            else { new ProtectedFileStore(Path.Combine(_directory, key + ".bin")).Delete(); _entries.Remove(key); }
            // This returns the entry as it was before acknowledgment.
            return entry;
        }
    }

    /// <summary>
    /// If the file write throws, the dictionary is left unchanged.
    /// </summary>
    private void Write(InboxEntryDto entry) { var key = Key(entry.Command); new ProtectedFileStore(Path.Combine(_directory, key + ".bin")).Write(entry); _entries[key] = entry; }
}
