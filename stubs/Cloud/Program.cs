// Stand-in for the RensaRia cloud service, for running and testing the connectors on one machine.
// v1 part (used by the US and UK connector services):
//   POST /connector/v1/pairings/claim, GET /connector/v1/pairings/{claimId}
//   WS   /internal/accounts/{accountId}/connections/{connectionId}/socket  (subprotocol rensaria.v1+json)
// Admin endpoints (what the portal and the cloud's callers would do):
//   POST /admin/pairings                           -> a new pairing code, confirmed when claimed
//   POST /admin/connections/{connectionId}/commands -> queue a command.request for that connection
//   GET  /admin/connections/{connectionId}/frames  -> every frame the connector sent (?type= filters)
// It relays: commands go out as queued and frames are kept as they came; nothing is answered for
// the connector. State lives in memory only.
// v2 part (the desktop app) and the sign-in provider: CloudV2.cs and SignIn.cs.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RensaRia.Adapter.Abstractions.Generated;
using RensaRia.Stubs.Cloud;

// Keeps pairing codes, claims and connections in three in-memory maps that link the pairing,
// socket and admin endpoints. Claiming removes the pairing code, matched without regard to case,
// and creates a connection with fresh ids and a token, which the socket endpoint then checks
// against the x-connector-token header. Admin commands wait in the connection's unbounded channel.
// Once a hello arrives, one background task per socket peeks each command, sends it, and removes
// it only after the send succeeds, so a failed send leaves it queued for a later socket. When the
// socket ends, that task is cancelled and awaited before the handler returns.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
// How long a pairing code lasts, and the heartbeat interval a ready asks for (settings or --Name=value).
var pairingLifetime = TimeSpan.FromMinutes(app.Configuration.GetValue("PairingMinutes", 15));
var heartbeatMs = app.Configuration.GetValue("HeartbeatIntervalMs", ConnectorProtocolConstants.HeartbeatIntervalMs);

var pairings = new ConcurrentDictionary<string, Pairing>(StringComparer.OrdinalIgnoreCase);
var claims = new ConcurrentDictionary<string, Claim>();
var connections = new ConcurrentDictionary<string, Connection>();

static string NewId(string prefix) => $"{prefix}_{Guid.NewGuid():N}";

app.MapPost("/admin/pairings", (NewPairing? request) =>
{
    var code = string.IsNullOrWhiteSpace(request?.Code) ? Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() : request!.Code!;
    var pairing = new Pairing(code, request?.DisplayName, DateTimeOffset.UtcNow + pairingLifetime);
    return pairings.TryAdd(code, pairing)
        ? Results.Ok(new { pairingCode = code, expiresAt = pairing.ExpiresAt })
        : Results.Conflict(new { error = "pairing code already exists" });
});

app.MapPost("/connector/v1/pairings/claim", (ClaimRequest request) =>
{
    if (!pairings.TryRemove(request.PairingCode ?? "", out var pairing) || pairing.ExpiresAt < DateTimeOffset.UtcNow)
    {
        return Results.NotFound(new { error = "unknown or expired pairing code" });
    }

    var displayName = pairing.DisplayName ?? $"{request.ConnectorType} on {request.MachineId}";
    var connection = new Connection(NewId("acct"), NewId("conn"), NewId("ctok"), request.Region ?? "", request.ConnectorType ?? "", displayName);
    connections[connection.ConnectionId] = connection;
    var claim = new Claim(NewId("claim"), NewId("pair"), connection, pairing.ExpiresAt);
    claims[claim.ClaimId] = claim;
    return Results.Ok(new { pairingId = claim.PairingId, claimId = claim.ClaimId, status = "pending", displayName, expiresAt = claim.ExpiresAt });
});

// The code was approved when it was made, so the first poll after a claim is confirmed.
app.MapGet("/connector/v1/pairings/{claimId}", (string claimId) =>
{
    if (!claims.TryGetValue(claimId, out var claim))
    {
        return Results.NotFound(new { error = "unknown claim" });
    }

    var c = claim.Connection;
    return Results.Ok(new
    {
        status = "confirmed",
        expiresAt = claim.ExpiresAt,
        connection = new { accountId = c.AccountId, connectionId = c.ConnectionId, region = c.Region, connectorType = c.ConnectorType, displayName = c.DisplayName },
        connectorToken = c.Token
    });
});

app.MapPost("/admin/connections/{connectionId}/commands", async (string connectionId, NewCommand request) =>
{
    if (!connections.TryGetValue(connectionId, out var c))
    {
        return Results.NotFound(new { error = "unknown connection" });
    }

    var now = DateTimeOffset.UtcNow;
    var command = new CommandRequestEnvelope("command.request", ConnectorProtocolConstants.SchemaVersion, NewId("msg"),
        request.CorrelationId ?? NewId("corr"), request.AccountId ?? c.AccountId, request.ConnectionId ?? c.ConnectionId,
        request.Region ?? c.Region, request.ConnectorType ?? c.ConnectorType, request.Operation, request.Payload,
        request.TimeoutMs ?? 30000, request.IdempotencyKey, now);
    await c.Outbox.Writer.WriteAsync(command);
    return Results.Ok(new { messageId = command.MessageId, correlationId = command.CorrelationId });
});

app.MapGet("/admin/connections/{connectionId}/frames", (string connectionId, string? type) =>
{
    if (!connections.TryGetValue(connectionId, out var c))
    {
        return Results.NotFound(new { error = "unknown connection" });
    }

    lock (c.Frames)
    {
        return Results.Ok(c.Frames.Where(frame => type is null || frame.GetProperty("type").GetString() == type).ToList());
    }
});

app.Map("/internal/accounts/{accountId}/connections/{connectionId}/socket", async (HttpContext context, string accountId, string connectionId) =>
{
    if (!connections.TryGetValue(connectionId, out var c) || c.AccountId != accountId ||
        context.Request.Headers["x-connector-token"] != c.Token)
    {
        return Results.Unauthorized();
    }

    if (!context.WebSockets.IsWebSocketRequest)
    {
        return Results.BadRequest();
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync(ConnectorProtocolConstants.WebSocketSubprotocol);
    using var sendLock = new SemaphoreSlim(1, 1);
    using var closed = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
    async Task SendAsync<T>(T message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, json);
        await sendLock.WaitAsync(closed.Token);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, closed.Token); }
        finally { sendLock.Release(); }
    }

    Task? outbox = null;
    try
    {
        await foreach (var text in CloudV2.ReceiveTextAsync(socket, closed.Token))
        {
            var frame = JsonDocument.Parse(text).RootElement.Clone();
            lock (c.Frames)
            {
                c.Frames.Add(frame);
            }

            if (frame.GetProperty("type").GetString() == "connector.hello")
            {
                var hello = frame.Deserialize<ConnectorHelloEnvelope>(json)!;
                await SendAsync(new ConnectorReadyEnvelope("connector.ready", ConnectorProtocolConstants.SchemaVersion, NewId("msg"),
                    hello.MessageId, c.AccountId, c.ConnectionId, hello.SupportedOperations, heartbeatMs,
                    ConnectorProtocolConstants.MaxMessageBytes, DateTimeOffset.UtcNow));
                // Queued commands go out once the connector has said hello on this socket.
                outbox ??= Task.Run(async () =>
                {
                    while (await c.Outbox.Reader.WaitToReadAsync(closed.Token))
                    {
                        if (c.Outbox.Reader.TryPeek(out var command))
                        {
                            await SendAsync(command);
                            c.Outbox.Reader.TryRead(out _);
                        }
                    }
                });
            }
        }
    }
    catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
    {
    }
    finally
    {
        closed.Cancel();
        await (outbox ?? Task.CompletedTask).ContinueWith(_ => { });
    }

    return Results.Empty;
});

app.MapCloudV2();
app.MapSignIn();
app.Run();

record NewPairing(string? Code, string? DisplayName);

record ClaimRequest(string? PairingCode, string? Region, string? ConnectorType, string? MachineId, string? AppVersion,
    string? SdkVersion, IReadOnlyCollection<string>? Capabilities);

record NewCommand(string Operation, JsonElement? Payload, int? TimeoutMs, string? CorrelationId, string? IdempotencyKey,
    string? AccountId, string? ConnectionId, string? Region, string? ConnectorType);

record Pairing(string Code, string? DisplayName, DateTimeOffset ExpiresAt);

record Claim(string ClaimId, string PairingId, Connection Connection, DateTimeOffset ExpiresAt);

record Connection(string AccountId, string ConnectionId, string Token, string Region, string ConnectorType, string DisplayName)
{
    public Channel<CommandRequestEnvelope> Outbox { get; } = Channel.CreateUnbounded<CommandRequestEnvelope>();

    public List<JsonElement> Frames { get; } = [];
}
