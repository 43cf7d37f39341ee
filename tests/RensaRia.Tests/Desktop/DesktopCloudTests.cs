/*
 * Runs the desktop connector's cloud path end to end against the DesktopCloud collection fixture.
 * Each test first signs in or pairs to get a SavedLogin, starts a worker for it with cloud.Start
 * and waits with worker.Until for a connection state before acting. Queued commands and change
 * batches are read back from the fixture by connection id, and CloudAndUsService.Until polls for
 * them. Tokens reads the login's stored token record, and ProviderAsync posts raw forms to the
 * issuer so a test can revoke or refresh a token behind the worker's back. Each worker is disposed
 * by its test through await using.
 */
using System.Net;
using RensaRia.Connector.Common;
using RensaRia.Connector.Diagnostics;
using RensaRia.Tests.Us;
using Xunit;

namespace RensaRia.Tests.Desktop;

/// <summary>
/// The desktop app's cloud jobs against the cloud stand-in: sign-in through the browser stand-in,
/// code pairing, the worker (DurableConnectorClient) with LocalSageProcess running its commands,
/// change batches, revocation and sign-out.
/// </summary>
[Collection(DesktopCloudCollection.Name)]
public sealed class DesktopCloudTests(DesktopCloud cloud)
{
    /// <summary>
    /// A null result is what the sign-out tests take as proof that the login's tokens were removed.
    /// </summary>
    private static NativeTokensDto? Tokens(SavedLogin login) => NativeTokenProvider.Store(login.Id).Read<NativeTokensDto>();

    /// <summary>
    /// Talks to the issuer directly rather than through the app and returns only the status code;
    /// the body is never read. For example, endpoint "revoke" posts to
    /// {Issuer}/protocol/openid-connect/revoke.
    /// </summary>
    private static async Task<HttpStatusCode> ProviderAsync(string endpoint, params (string, string)[] form)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsync($"{DesktopEndpoints.Issuer}/protocol/openid-connect/{endpoint}",
            new FormUrlEncodedContent(form.Select(pair => new KeyValuePair<string, string>(pair.Item1, pair.Item2))));
        return response.StatusCode;
    }

    [Fact]
    public async Task Sign_in_stores_the_tokens_and_the_worker_connects()
    {
        var login = await cloud.SignInAsync();
        // Browser sign-in must yield a Keycloak login whose display name is the fixture's test
        // user.
        Assert.Equal((NativeAuthentication.Keycloak, "user@example.test"), (login.Authentication, login.DisplayName));
        Assert.NotNull(Tokens(login));
        // Starting the worker from the login is the only link between sign-in and the cloud
        // connection; the test passes once Connected is reported.
        await using var worker = cloud.Start(login);
        worker.Until(CloudConnectionState.Connected);
    }

    [Fact]
    public async Task Code_pairing_shows_the_app_and_its_access_then_saves_the_login_and_connection()
    {
        // The pairing code carries the project name and the requested operations as JSON, and the
        // preview must give them back as DurableOperation values in the same order.
        var code = cloud.NewCode("""{"projectName":"Books","operations":["company.get","us.list"]}""");
        var preview = await NativePairing.InspectAsync(code, CancellationToken.None);
        Assert.Equal("Books", preview.ProjectName);
        Assert.Equal([DurableOperation.CompanyGet, DurableOperation.UsList], preview.Operations);
        // The preview from InspectAsync is passed into the claim together with the fixture's
        // company.
        var pairing = await NativePairing.ClaimAsync(new(code, cloud.Company, preview), CancellationToken.None);
        // A paired login is marked Pairing rather than Keycloak, and its connection is bound to
        // the fixture's company id.
        Assert.Equal((NativeAuthentication.Pairing, cloud.Company.Id), (pairing.Login.Authentication, pairing.Connection.CompanyId));
        Assert.NotNull(Tokens(pairing.Login));
        await using var worker = cloud.Start(pairing.Login);
        worker.Until(CloudConnectionState.Connected);
        // A worker started from the pairing login must hold exactly one binding, and it must be
        // the connection the claim created.
        Assert.Equal(pairing.Connection.ConnectionId, Assert.Single(worker.Bindings).ConnectionId);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_queued_command_runs_in_LocalSageProcess_and_its_result_is_delivered_and_acknowledged(bool exchangeOnly)
    {
        var pairing = await cloud.PairAsync();
        var connection = pairing.Connection.ConnectionId;
        await using var worker = cloud.Start(pairing.Login, exchangeOnly);
        worker.Until(CloudConnectionState.Connected);
        // Queue returns the job id, which is then matched against the jobId of the command.result
        // frames the cloud received on this connection.
        var job = cloud.Queue(connection, """{"operation":"company.get"}""");
        var result = CloudAndUsService.Until(() => cloud.Frames(connection, "command.result").FirstOrDefault(frame => (string?)frame!["jobId"] == job), "the result")!;
        // On this machine the US runtime refuses anything but a Windows x86 process.
        Assert.Equal(("false", "\"CONNECTOR_COMMAND_FAILED\""), (result["success"]!.ToJsonString(), result["error"]!["code"]!.ToJsonString()));
        // The Failed outcome is awaited separately from the result frame, because the worker
        // records it only after the cloud's acknowledgement.
        CloudAndUsService.Until(() => worker.Activity.Any(activity => activity.Id == job && activity.Outcome == ActivityOutcome.Failed), "the acknowledgement");
        var activity = worker.Activity.Where(item => item.Id == job).ToArray();
        // The job's history must be Running, then DeliveryPending, then Failed, so the result is
        // held as undelivered until it is acknowledged.
        Assert.Equal([ActivityOutcome.Running, ActivityOutcome.DeliveryPending, ActivityOutcome.Failed], activity.Select(item => item.Outcome));
        // FromConnector must map a failed company.get job to CompanyRead with the Failed result;
        // the is var pattern only names the mapped value inside the expression.
        Assert.Equal((DesktopActivityKind.CompanyRead, DesktopActivityResult.Failed), DesktopActivity.FromConnector(activity[^1]) is var shown ? (shown.Kind, shown.Result) : default);
    }

    [Fact]
    public async Task Successive_snapshots_send_created_updated_and_deleted_records_and_the_ack_clears_them()
    {
        // Pairs with change polling of customers every 60 seconds, which is why each snapshot
        // needs a fresh worker.
        var pairing = await cloud.PairAsync("""{"changePolling":{"resources":["customers"],"intervalSeconds":60}}""");
        var connection = pairing.Connection.ConnectionId;
        // A fresh inbox folder keeps journal state from earlier runs out of this test.
        var inbox = Path.Combine(DesktopTestEnvironment.Folder, "inbox-" + Guid.NewGuid().ToString("N"));
        // Opens the journal file under the worker's inbox at changes/{connection}-customers.bin so
        // the test can watch the worker's progress.
        var journal = new ProtectedFileStore(Path.Combine(inbox, "changes", connection + "-customers.bin"));
        // Trace: snapshot 0 gives a reset (1 batch); in snapshot 1 a changes and c appears (2); in
        // snapshot 2 b is missing only once, so no batch (still 2); snapshot 3 repeats it and b is
        // deleted (3).
        Dictionary<string, string>[] snapshots = [new() { ["a"] = "1", ["b"] = "1" }, new() { ["a"] = "2", ["b"] = "1", ["c"] = "1" }, new() { ["a"] = "2", ["c"] = "1" }, new() { ["a"] = "2", ["c"] = "1" }];
        int[] batches = [1, 2, 2, 3];
        // Each resource is scanned once per 60 s, so every snapshot is taken by a new worker on the same inbox.
        for (var run = 0; run < snapshots.Length; run++)
        {
            // Copies into locals because a for loop shares one variable across iterations, and the
            // scan lambda must see this run's values.
            var (records, sequence) = (snapshots[run], run);
            // Every scan returns identity acme, schema 1 and a sequence equal to the run, so
            // sequences rise from 0 to 3.
            await using var worker = cloud.Start(pairing.Login, scan: (_, _) => Task.FromResult(new ResourceSnapshotDto("acme", "1", records, sequence)), inbox: inbox);
            // All three conditions must hold before the next worker starts: nothing pending, this
            // sequence recorded, and the expected number of batches at the cloud.
            CloudAndUsService.Until(() => journal.Read<ChangeJournalStateDto>() is { Pending.Count: 0 } state && state.Snapshot.Sequence == sequence
                && cloud.Frames(connection, "resource.changes").Count == batches[sequence], $"snapshot {sequence} to be sent and acknowledged");
        }

        // Each batch is rendered as its events' type and record id; the reset uses the record id
        // *.
        Assert.Equal(["resource.reset *", "resource.updated a, resource.created c", "resource.deleted b"],
            cloud.Frames(connection, "resource.changes").Select(batch => string.Join(", ", batch!["events"]!.AsArray().Select(change => $"{change!["type"]} {change["recordId"]}"))));
    }

    [Fact]
    public async Task A_revoked_sign_in_ends_in_sign_in_required()
    {
        var login = await cloud.SignInAsync();
        await using var worker = cloud.Start(login);
        worker.Until(CloudConnectionState.Connected);
        // The refresh token is revoked at the provider itself, and the provider must answer 200.
        Assert.Equal(HttpStatusCode.OK, await ProviderAsync("revoke", ("client_id", DesktopEndpoints.ClientId), ("token", Tokens(login)!.RefreshToken)));
        worker.Until(CloudConnectionState.SignInRequired);
        // The refused socket handshake says so itself; the exchange fallback is not tried first.
        Assert.DoesNotContain(CloudConnectionState.Reconnecting, worker.States);
    }

    [Fact]
    public async Task Sign_out_revokes_the_sign_in_and_removes_its_tokens()
    {
        var login = await cloud.SignInAsync();
        // The refresh token is kept before sign-out, because Tokens returns null afterwards.
        var refresh = Tokens(login)!.RefreshToken;
        using (var provider = new NativeTokenProvider(login))
        {
            await provider.SignOutAsync(CancellationToken.None);
        }

        Assert.Null(Tokens(login));
        // Refreshing with the old token must be refused with 400, so sign-out revoked it at the
        // provider rather than only deleting the local copy.
        Assert.Equal(HttpStatusCode.BadRequest, await ProviderAsync("token", ("grant_type", "refresh_token"), ("client_id", DesktopEndpoints.ClientId), ("refresh_token", refresh)));
    }

    [Fact]
    public async Task Disconnecting_a_paired_app_revokes_its_installation_and_stops_the_worker()
    {
        var pairing = await cloud.PairAsync();
        await using var worker = cloud.Start(pairing.Login);
        worker.Until(CloudConnectionState.Connected);
        using (var provider = new NativeTokenProvider(pairing.Login))
        {
            await provider.SignOutAsync(CancellationToken.None);
        }

        // A paired login that signs out must end in Disconnected, not SignInRequired as after a
        // revocation.
        worker.Until(CloudConnectionState.Disconnected);
        Assert.Null(Tokens(pairing.Login));
        // The admin listing must show this connection's binding as revoked.
        Assert.Contains(cloud.Cloud.Get("/admin/v2/connections").AsArray(), item => (string?)item!["binding"]!["connectionId"] == pairing.Connection.ConnectionId && (bool)item["revoked"]!);
    }
}
