/*
 * Drives DurableInbox and ChangeJournal directly on disk with no worker, in a folder unique to
 * each test instance that Dispose deletes. Command builds a US command for a fixed connection with
 * fresh job and attempt ids, Done builds a successful result for that same attempt, and Delivery
 * builds the identity an acknowledgement names. A restart is simulated by opening a new store on
 * the same folder. Snapshot turns text such as "a=1 b=1" into a customer snapshot, and Batch
 * renders a pending batch as text so the change events can be compared as strings.
 */
using System.Text.Json;
using RensaRia.Connector.Common;
using RensaRia.Connector.Diagnostics;
using Xunit;

namespace RensaRia.Tests.Desktop;

/// <summary>The desktop worker's stores on disk: the command inbox and the change journal.</summary>
public sealed class DurableInboxAndJournalTests : IDisposable
{
    private const string Connection = "6f1c2a4e-8b3d-4f5a-9c7e-1d2b3a4c5e6f";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(DesktopTestEnvironment.Folder, "stores-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The last argument is the current time plus five minutes in Unix milliseconds.
    /// </summary>
    private static DurableCommandDto Command(DurableOperation operation) => new(Connection, Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"),
        "company-1", ConnectorEdition.US, operation, JsonDocument.Parse("""{"resource":"customers"}""").RootElement, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds());

    private static ResultMessageDto Done(DurableCommandDto command) => new(command.ConnectionId, command.JobId, command.AttemptId, true, null, null, 1);

    private static DeliveryIdentityDto Delivery(DurableCommandDto command) => new(command.ConnectionId, command.JobId, command.AttemptId);

    [Fact]
    public void A_redelivered_job_gets_its_stored_result_and_an_acknowledged_write_is_kept_but_a_read_is_not()
    {
        var inbox = new DurableInbox(_folder);
        var write = Command(DurableOperation.UsCreate);
        var read = Command(DurableOperation.UsList);
        foreach (var command in new[] { write, read })
        {
            inbox.Receive(command);
            inbox.Complete(command, Done(command));
        }

        // Same job and operation as the write, with a new attempt id, as a redelivery would have.
        var again = write with { AttemptId = Guid.NewGuid().ToString("D") };
        // A redelivered completed job is answered from the stored result, rewritten to carry the
        // new attempt id.
        Assert.Equal(again.AttemptId, inbox.Receive(again).Result?.AttemptId);
        // Once the job has moved to a new attempt, acknowledging the old attempt returns null, and
        // each attempt can be acknowledged only once.
        Assert.Null(inbox.Acknowledge(Delivery(write)));
        Assert.NotNull(inbox.Acknowledge(Delivery(again)));
        Assert.NotNull(inbox.Acknowledge(Delivery(read)));
        Assert.Null(inbox.Acknowledge(Delivery(again)));
        // After its acknowledgement a write is still answered from the inbox; a read runs again.
        Assert.NotNull(inbox.Receive(write).Result);
        Assert.Null(inbox.Receive(read).Result);
        // Reusing a job id with a different operation is refused with InvalidDataException rather
        // than taken as a redelivery.
        Assert.Throws<InvalidDataException>(() => inbox.Receive(read with { Operation = DurableOperation.UsDelete }));
    }

    [Fact]
    public void After_a_restart_a_write_left_running_is_outcome_unknown_and_a_read_runs_again()
    {
        var inbox = new DurableInbox(_folder);
        var write = Command(DurableOperation.UsUpdate);
        var read = Command(DurableOperation.UsGet);
        var done = Command(DurableOperation.UsDelete);
        foreach (var command in new[] { write, read, done })
        {
            inbox.Receive(command);
            // All three commands are marked running, but only the delete completes and is
            // acknowledged before the restart.
            inbox.MarkRunning(command);
        }

        inbox.Complete(done, Done(done));
        inbox.Acknowledge(Delivery(done));

        var restarted = new DurableInbox(_folder);
        // The write left running comes back completed with an OUTCOME_UNKNOWN error instead of
        // being queued to run again.
        Assert.Equal((InboxPhase.Completed, "OUTCOME_UNKNOWN"), restarted.Get(write) is { } entry ? (entry.Phase, entry.Result?.Error?.Code) : default);
        // The read stays Running with no result, so it will run again.
        Assert.Equal((InboxPhase.Running, null), restarted.Get(read) is { } running ? (running.Phase, running.Result) : default);
        Assert.True(restarted.Get(done)?.Acknowledged);
        // The acknowledged delete adds no message; what remains is one result message followed by
        // one accepted message.
        Assert.Equal([typeof(ResultMessageDto), typeof(AcceptedMessageDto)], restarted.PendingMessages().Select(message => message.GetType()));
    }

    /// <summary>
    /// For example, "a=1 b=1" becomes {a: 1, b: 1}, and extra spaces are ignored; the sequence is
    /// written both inside the snapshot and on the outer message.
    /// </summary>
    private static RecordSnapshotDto Snapshot(string records, long sequence = 0, string identity = "acme", string schema = "1") => new(Connection, SageResource.Customers,
        new ResourceSnapshotDto(identity, schema, records.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]), sequence), sequence);

    /// <summary>
    /// Produces text such as "resource.updated a, resource.created c" from the wire names of the
    /// event types.
    /// </summary>
    private static string Batch(ResourceChangesDto batch) => string.Join(", ", batch.Events.Select(change => $"{WireEnumConverter<ResourceChangeType>.Name(change.Type)} {change.RecordId}"));

    [Fact]
    public void Successive_snapshots_give_created_updated_then_deleted_after_two_absences_and_the_ack_clears_a_batch()
    {
        var journal = new ChangeJournal(_folder);
        journal.Record(Snapshot("a=1 b=1 d=1"));
        // The first snapshot always gives a single reset with record id *.
        Assert.Equal("resource.reset *", Batch(Assert.Single(journal.Pending())));
        journal.Acknowledge(new(Connection, journal.Pending()[0].BatchId));
        // Trace: at sequence 1 a changes and c appears; at 2 b and d are missing; at 3 d returns
        // unchanged and b is missing a second time; 4 repeats 3.
        journal.Record(Snapshot("a=2 b=1 c=1 d=1", 1));
        journal.Record(Snapshot("a=2 c=1", 2));
        // A record missing once is kept; back unchanged it raises nothing, missing twice it is deleted.
        journal.Record(Snapshot("a=2 c=1 d=1", 3));
        journal.Record(Snapshot("a=2 c=1 d=1", 4));
        // Reloading from the folder shows that unacknowledged batches persist, and that they come
        // back as separate batches in order.
        var reloaded = new ChangeJournal(_folder);
        Assert.Equal("resource.updated a, resource.created c", Batch(Assert.Single(reloaded.Pending())));
        reloaded.Acknowledge(new(Connection, reloaded.Pending()[0].BatchId));
        // A batch only shows once the batch before it has been acknowledged.
        Assert.Equal("resource.deleted b", Batch(Assert.Single(reloaded.Pending())));
        reloaded.Acknowledge(new(Connection, reloaded.Pending()[0].BatchId));
        Assert.Empty(reloaded.Pending());
    }

    [Theory]
    [InlineData("other", "1", 5)]
    [InlineData("acme", "2", 5)]
    [InlineData("acme", "1", 0)]
    public void A_new_identity_schema_or_an_older_sequence_resets_and_drops_undelivered_batches(string identity, string schema, long sequence)
    {
        var journal = new ChangeJournal(_folder);
        journal.Record(Snapshot("a=1", 1));
        journal.Record(Snapshot("a=2", 2));
        // Cases: another identity, schema 2, or sequence 0, which is not above the last recorded
        // 2. Each must replace the unsent reset and update with a single new reset.
        journal.Record(Snapshot("a=2", sequence, identity, schema));
        Assert.Equal("resource.reset *", Batch(Assert.Single(journal.Pending())));
    }
}
