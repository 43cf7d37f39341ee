// Stand-in for the cloud's v2 connector service that the desktop app pairs with, connects
// apps through and takes commands from. It speaks DurableProtocol (every frame it sends is a
// RensaRia.Connector.Common record written by DurableProtocol.Serialize) and relays: commands go out as the admin queued
// them, and what the app sends back is kept for the admin to read. Tokens come from StubTokens
// (SignIn.cs): a signed-in user's, or an installation's from a pairing claim. State is in memory.
//   POST /connector/v2/pairing/inspect | claim | token          (no sign-in: code pairing)
//   POST /connector/v2/{installationId}/setup/inspect | claim    (signed in: connect an app)
//   POST /connector/v2/{installationId}/connections/{connectionId}/revoke
//   POST /connector/v2/{installationId}/revoke                   (the installation and its tokens)
//   POST /connector/v2/{installationId}/exchange                 (HTTP fallback of the socket)
//   WS   /connector/v2/{installationId}/socket                   (subprotocol rensaria.v2+json, Bearer)
// Admin endpoints (what the apps and the cloud's callers would do):
//   POST /admin/v2/codes                                  -> a connection code (pairing or setup)
//   GET  /admin/v2/connections                            -> every connection claimed so far
//   POST /admin/v2/connections/{connectionId}/commands    -> queue a command.request for it
//   GET  /admin/v2/connections/{connectionId}/frames      -> accepted/result/changes frames it sent (?type=)
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RensaRia.Connector.Common;

namespace RensaRia.Stubs.Cloud;

/// <summary>A connection code: claimed once, by a pairing claim or by a signed-in setup claim.</summary>
public sealed record V2Code(string Code, string ProjectId, string ProjectName, IReadOnlyList<DurableOperation> Operations,
    ChangePollingDto? ChangePolling, DateTimeOffset ExpiresAt)
{
    public string? UsedBy { get; set; }
    public string? ConnectionId { get; set; }
}

/// <summary>One desktop installation. Owner is "user:{sub}" or, when paired, "installation:{id}".</summary>
public sealed class V2Installation(string id, string owner, string? secret)
{
    public string Id { get; } = id;
    public string Owner { get; } = owner;
    public string? Secret { get; } = secret;
    public List<V2Connection> Connections { get; } = [];
    public List<V2Socket> Sockets { get; } = [];
}

public sealed class V2Connection(string installationId, ConnectionBindingDto binding)
{
    public string InstallationId { get; } = installationId;
    public ConnectionBindingDto Binding { get; } = binding;
    public bool Revoked { get; set; }
    /// <summary>Commands queued and not yet accepted (or answered) by the app.</summary>
    public List<DurableCommandDto> Pending { get; } = [];
    public List<JsonElement> Frames { get; } = [];
    /// <summary>Keys of the frames kept, so a frame the app repeats until acknowledged is kept once.</summary>
    public HashSet<string> Seen { get; } = [];
}

/// <summary>An open v2 socket. Frames are posted under CloudV2's lock and sent in that order.</summary>
public sealed class V2Socket(WebSocket socket, TokenSession session)
{
    private readonly Channel<DurableMessageDto> _outbox = Channel.CreateUnbounded<DurableMessageDto>();
    private int? _closeCode;
    public TokenSession Session { get; } = session;
    /// <summary>Set once the app said hello; only then are commands and new bindings sent.</summary>
    public bool Hello { get; set; }

    public void Post(IEnumerable<DurableMessageDto> messages)
    {
        foreach (var message in messages)
        {
            _outbox.Writer.TryWrite(message);
        }
    }

    /// <summary>Sends what is posted, then closes with the code (4401: new token, 4001: removed).</summary>
    public void Close(int code)
    {
        _closeCode ??= code;
        _outbox.Writer.TryComplete();
    }

    public async Task PumpAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in _outbox.Reader.ReadAllAsync(cancellationToken))
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(DurableProtocol.Serialize(message)), WebSocketMessageType.Text, true, cancellationToken);
            }

            if (_closeCode is { } code && socket.State == WebSocketState.Open)
            {
                await socket.CloseOutputAsync((WebSocketCloseStatus)code, null, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException)
        {
        }
    }
}

/// <summary>Every request body the app sends to the v2 API, read with DurableProtocol.Json.</summary>
public sealed record V2Request(string? SetupCode = null, string? ProjectId = null, string? InstallationId = null,
    string? CompanyId = null, ConnectorEdition? Edition = null, string? RegistrationSecret = null, string? RefreshToken = null);

public sealed record V2NewCode(string? ProjectId = null, string? ProjectName = null, IReadOnlyList<DurableOperation>? Operations = null,
    ChangePollingDto? ChangePolling = null, int? Minutes = null);

public sealed record V2NewCommand(DurableOperation Operation, JsonElement? Payload = null, int? DeadlineSeconds = null);

public static class CloudV2
{
    private const int HeartbeatMs = 20000;

    /// <summary>
    /// Each whole text message a socket receives, until it closes; both socket parts read with it.
    /// </summary>
    public static async IAsyncEnumerable<string> ReceiveTextAsync(WebSocket socket,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                yield break;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                yield return Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
            }
        }
    }

    public static void MapCloudV2(this WebApplication app)
    {
        var gate = new object();
        var codes = new Dictionary<string, V2Code>(StringComparer.Ordinal);
        var installations = new Dictionary<string, V2Installation>(StringComparer.Ordinal);
        var connections = new Dictionary<string, V2Connection>(StringComparer.Ordinal);

        // A revoked session's sockets close with 4401; the app reconnects and its token is refused.
        StubTokens.Revoked += session =>
        {
            lock (gate)
            {
                foreach (var socket in installations.Values.SelectMany(installation => installation.Sockets).Where(socket => socket.Session == session))
                {
                    socket.Close(4401);
                }
            }
        };

        static async Task<T?> ReadAsync<T>(HttpRequest request) where T : class
        {
            try
            {
                return await request.ReadFromJsonAsync<T>(DurableProtocol.Json);
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException)
            {
                return null;
            }
        }

        static bool Passes(DurableMessageDto message)
        {
            try
            {
                DurableProtocol.Parse(DurableProtocol.Serialize(message));
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        static object Claimed(V2Connection connection) =>
            new { connectionId = connection.Binding.ConnectionId, companyId = connection.Binding.CompanyId, edition = connection.Binding.Edition };

        ReadyMessageDto Ready(V2Installation installation) =>
            new(HeartbeatMs, installation.Connections.Select(connection => connection.Binding).ToArray());

        IEnumerable<DurableMessageDto> Pending(V2Installation installation) =>
            installation.Connections.SelectMany(connection => connection.Pending).ToArray();

        void PostReady(V2Installation installation)
        {
            foreach (var socket in installation.Sockets.Where(socket => socket.Hello))
            {
                socket.Post([Ready(installation)]);
            }
        }

        // The bearer token must be a live one for this installation. A signed-in user's first call
        // for a new installation id makes it theirs.
        IResult? Authorize(HttpRequest request, string installationId, out V2Installation installation, out TokenSession session)
        {
            installation = null!;
            session = StubTokens.FromBearer(request)!;
            if (!Guid.TryParseExact(installationId, "D", out _))
            {
                return Results.NotFound();
            }

            if (session is null)
            {
                return Results.Unauthorized();
            }

            var owner = session.InstallationId is null ? "user:" + session.Subject : "installation:" + session.InstallationId;
            lock (gate)
            {
                if (session.InstallationId is null && !installations.ContainsKey(installationId))
                {
                    installations[installationId] = new V2Installation(installationId, owner, null);
                }

                return installations.TryGetValue(installationId, out installation!) && installation.Owner == owner
                    ? null : Results.StatusCode(StatusCodes.Status403Forbidden);
            }
        }

        // Called under the lock: 404 for an unknown code, 403 for a used or expired one.
        IResult? Usable(string? text, out V2Code code)
        {
            if (!codes.TryGetValue(text ?? "", out code!))
            {
                return Results.NotFound();
            }

            return code.UsedBy is not null || code.ExpiresAt < DateTimeOffset.UtcNow ? Results.StatusCode(StatusCodes.Status403Forbidden) : null;
        }

        // Called under the lock: binds the company to the installation with the code's access.
        IResult? Connect(V2Installation installation, V2Code code, V2Request request, out V2Connection connection)
        {
            connection = null!;
            if (string.IsNullOrWhiteSpace(request.CompanyId) || request.Edition is not { } edition)
            {
                return Results.BadRequest("companyId and edition are required.");
            }

            if (installation.Connections.Count >= 32)
            {
                return Results.Conflict();
            }

            var operations = code.Operations.Where(operation => DurableProtocol.SupportsEdition(operation, edition)).ToArray();
            var binding = new ConnectionBindingDto(Guid.NewGuid().ToString("D"), request.CompanyId, edition, operations, code.ChangePolling!);
            if (!Passes(new ReadyMessageDto(HeartbeatMs, [binding])))
            {
                return Results.BadRequest("The code's operations or change polling do not fit this company.");
            }

            connection = new V2Connection(installation.Id, binding);
            installation.Connections.Add(connection);
            connections[binding.ConnectionId] = connection;
            code.UsedBy = installation.Id;
            code.ConnectionId = binding.ConnectionId;
            PostReady(installation);
            return null;
        }

        // Called under the lock with one frame from the app; returns the replies. Hello gets the
        // installation's bindings, results and change batches are kept and acknowledged.
        List<DurableMessageDto> Receive(V2Installation installation, string text, out bool hello)
        {
            hello = false;
            try
            {
                using var document = JsonDocument.Parse(text);
                var frame = document.RootElement;
                if (frame.GetProperty("v").GetInt32() != 2 || !WireEnumConverter<DurableMessageType>.TryParse(frame.GetProperty("type").GetString(), out var type))
                {
                    throw new JsonException("Unsupported connector protocol.");
                }

                void Keep(string connectionId, string key)
                {
                    if (connections.TryGetValue(connectionId, out var connection) && connection.InstallationId == installation.Id && connection.Seen.Add(key))
                    {
                        connection.Frames.Add(frame.Clone());
                    }
                }

                switch (type)
                {
                    case DurableMessageType.Hello:
                        hello = true;
                        return [Ready(installation)];
                    case DurableMessageType.Heartbeat:
                        return [new HeartbeatMessageDto()];
                    case DurableMessageType.Accepted:
                        var accepted = frame.Deserialize<AcceptedMessageDto>(DurableProtocol.Json)!;
                        Keep(accepted.ConnectionId, $"accepted:{accepted.JobId}:{accepted.AttemptId}");
                        installation.Connections.ForEach(connection => connection.Pending.RemoveAll(command => command.JobId == accepted.JobId));
                        return [];
                    case DurableMessageType.Result:
                        var result = frame.Deserialize<ResultMessageDto>(DurableProtocol.Json)!;
                        Keep(result.ConnectionId, $"result:{result.JobId}:{result.AttemptId}");
                        installation.Connections.ForEach(connection => connection.Pending.RemoveAll(command => command.JobId == result.JobId));
                        return [new ResultAckMessageDto(result.ConnectionId, result.JobId, result.AttemptId)];
                    case DurableMessageType.Changes:
                        var changes = frame.Deserialize<ResourceChangesDto>(DurableProtocol.Json)!;
                        Keep(changes.ConnectionId, $"changes:{changes.BatchId}");
                        return [new ResourceChangesAckDto(changes.ConnectionId, changes.BatchId)];
                    default:
                        throw new JsonException("Unexpected connector message.");
                }
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
            {
                return [new ProtocolErrorMessageDto(DurableProtocolError.InvalidMessage, exception.Message)];
            }
        }

        app.MapPost("/connector/v2/pairing/inspect", async (HttpRequest request) =>
        {
            var body = await ReadAsync<V2Request>(request);
            lock (gate)
            {
                if (!codes.TryGetValue(body?.SetupCode ?? "", out var code))
                {
                    return Results.NotFound();
                }

                if (body!.ProjectId is not null && body.ProjectId != code.ProjectId)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                var state = code.UsedBy is not null ? "used" : code.ExpiresAt < DateTimeOffset.UtcNow ? "expired" : "pending";
                return Results.Json(new
                {
                    projectId = code.ProjectId, name = code.ProjectName, icon = (string?)null, state,
                    expiresAt = code.ExpiresAt.ToUnixTimeMilliseconds(), operations = code.Operations,
                    returnUrl = (string?)null, downloadUrl = (string?)null,
                }, DurableProtocol.Json);
            }
        });

        // The app keeps its installation id and secret for a code, so a retried claim gets the
        // same connection back with new tokens.
        app.MapPost("/connector/v2/pairing/claim", async (HttpRequest request) =>
        {
            var body = await ReadAsync<V2Request>(request);
            if (body is null || !Guid.TryParseExact(body.InstallationId, "D", out _) || string.IsNullOrEmpty(body.RegistrationSecret))
            {
                return Results.BadRequest();
            }

            lock (gate)
            {
                if (!codes.TryGetValue(body.SetupCode ?? "", out var code))
                {
                    return Results.NotFound();
                }

                installations.TryGetValue(body.InstallationId!, out var installation);
                if (code.ProjectId != body.ProjectId || installation is not null && installation.Secret != body.RegistrationSecret)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                V2Connection connection;
                if (code.UsedBy is not null)
                {
                    if (code.UsedBy != installation?.Id || !connections.TryGetValue(code.ConnectionId!, out connection!) || connection.Revoked)
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }
                }
                else
                {
                    if (code.ExpiresAt < DateTimeOffset.UtcNow)
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }

                    installation ??= installations[body.InstallationId!] = new V2Installation(body.InstallationId!, "installation:" + body.InstallationId, body.RegistrationSecret);
                    if (Connect(installation, code, body, out connection) is { } refused)
                    {
                        return refused;
                    }
                }

                var session = StubTokens.Start(code.ProjectId, installation.Id);
                return Results.Json(new { connection = Claimed(connection), tokens = StubTokens.Response(session) }, DurableProtocol.Json);
            }
        });

        app.MapPost("/connector/v2/pairing/token", async (HttpRequest request) =>
        {
            var session = StubTokens.FromRefresh((await ReadAsync<V2Request>(request))?.RefreshToken);
            return session?.InstallationId is null
                ? Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest)
                : Results.Json(StubTokens.Response(session));
        });

        app.MapPost("/connector/v2/{installationId}/setup/inspect", async (HttpContext context, string installationId) =>
        {
            if (Authorize(context.Request, installationId, out _, out _) is { } refused)
            {
                return refused;
            }

            var body = await ReadAsync<V2Request>(context.Request);
            lock (gate)
            {
                return Usable(body?.SetupCode, out var code) ?? Results.Json(
                    new { projectName = code.ProjectName, name = code.ProjectName, operations = code.Operations, projectId = code.ProjectId },
                    DurableProtocol.Json);
            }
        });

        app.MapPost("/connector/v2/{installationId}/claim", async (HttpContext context, string installationId) =>
        {
            if (Authorize(context.Request, installationId, out var installation, out _) is { } refused)
            {
                return refused;
            }

            var body = await ReadAsync<V2Request>(context.Request);
            if (body is null)
            {
                return Results.BadRequest();
            }

            lock (gate)
            {
                return Usable(body.SetupCode, out var code) ?? Connect(installation, code, body, out var connection)
                    ?? Results.Json(Claimed(connection), DurableProtocol.Json);
            }
        });

        app.MapPost("/connector/v2/{installationId}/connections/{connectionId}/revoke", (HttpContext context, string installationId, string connectionId) =>
        {
            if (Authorize(context.Request, installationId, out var installation, out _) is { } refused)
            {
                return refused;
            }

            lock (gate)
            {
                var connection = installation.Connections.FirstOrDefault(item => item.Binding.ConnectionId == connectionId);
                if (connection is null)
                {
                    return Results.NotFound();
                }

                connection.Revoked = true;
                installation.Connections.Remove(connection);
                PostReady(installation);
                return Results.NoContent();
            }
        });

        // Removes the installation with its connections, closes its sockets with 4001 and ends
        // the installation's own (paired) tokens.
        app.MapPost("/connector/v2/{installationId}/revoke", (HttpContext context, string installationId) =>
        {
            if (Authorize(context.Request, installationId, out var installation, out _) is { } refused)
            {
                return refused;
            }

            lock (gate)
            {
                installations.Remove(installationId);
                installation.Connections.ForEach(connection => connection.Revoked = true);
                installation.Sockets.ForEach(socket => socket.Close(4001));
            }

            StubTokens.RevokeInstallation(installationId);
            return Results.NoContent();
        });

        app.MapPost("/connector/v2/{installationId}/exchange", async (HttpContext context, string installationId) =>
        {
            if (Authorize(context.Request, installationId, out var installation, out _) is { } refused)
            {
                return refused;
            }

            JsonElement[] messages;
            try
            {
                using var document = await JsonDocument.ParseAsync(context.Request.Body);
                messages = document.RootElement.GetProperty("messages").EnumerateArray().Select(message => message.Clone()).ToArray();
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                return Results.BadRequest();
            }

            var replies = new List<DurableMessageDto>();
            lock (gate)
            {
                var helloSeen = false;
                foreach (var message in messages)
                {
                    replies.AddRange(Receive(installation, message.GetRawText(), out var hello));
                    helloSeen |= hello;
                }

                if (helloSeen)
                {
                    replies.AddRange(Pending(installation));
                }
            }

            return Results.Text("{\"messages\":[" + string.Join(",", replies.Select(DurableProtocol.Serialize)) + "]}", "application/json");
        });

        app.Map("/connector/v2/{installationId}/socket", async (HttpContext context, string installationId) =>
        {
            if (Authorize(context.Request, installationId, out var installation, out var session) is { } refused)
            {
                return refused;
            }

            if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(DurableProtocol.Subprotocol))
            {
                return Results.BadRequest();
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync(DurableProtocol.Subprotocol);
            using var closed = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            var peer = new V2Socket(socket, session);
            lock (gate)
            {
                installation.Sockets.Add(peer);
            }

            var pump = peer.PumpAsync(closed.Token);
            try
            {
                await foreach (var text in ReceiveTextAsync(socket, closed.Token))
                {
                    lock (gate)
                    {
                        var replies = Receive(installation, text, out var hello);
                        if (hello)
                        {
                            replies.AddRange(Pending(installation));
                            peer.Hello = true;
                        }

                        peer.Post(replies);
                    }
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException)
            {
            }
            finally
            {
                lock (gate)
                {
                    installation.Sockets.Remove(peer);
                }

                closed.Cancel();
                await pump;
            }

            return Results.Empty;
        });

        app.MapPost("/admin/v2/codes", async (HttpRequest request) =>
        {
            var body = await ReadAsync<V2NewCode>(request);
            if (body is null || body.ProjectId is not null && !Guid.TryParseExact(body.ProjectId, "D", out _))
            {
                return Results.BadRequest("Send a JSON object: projectId (GUID), projectName, operations, changePolling, minutes; all optional.");
            }

            var code = new V2Code(
                $"st_sage_{Guid.NewGuid():D}_{Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()}",
                body.ProjectId ?? Guid.NewGuid().ToString("D"),
                body.ProjectName ?? "Test app",
                body.Operations ?? DurableProtocol.Operations,
                body.ChangePolling,
                DateTimeOffset.UtcNow.AddMinutes(body.Minutes ?? 15));
            lock (gate)
            {
                codes[code.Code] = code;
            }

            return Results.Json(code, DurableProtocol.Json);
        });

        app.MapGet("/admin/v2/connections", () =>
        {
            lock (gate)
            {
                return Results.Json(connections.Values.Select(connection => new
                {
                    installationId = connection.InstallationId, binding = connection.Binding, connection.Revoked, pending = connection.Pending.Count,
                }).ToArray(), DurableProtocol.Json);
            }
        });

        app.MapPost("/admin/v2/connections/{connectionId}/commands", async (HttpRequest request, string connectionId) =>
        {
            var body = await ReadAsync<V2NewCommand>(request);
            if (body is null)
            {
                return Results.BadRequest("Send a JSON object: operation (wire text), payload, deadlineSeconds.");
            }

            lock (gate)
            {
                if (!connections.TryGetValue(connectionId, out var connection) || connection.Revoked)
                {
                    return Results.NotFound();
                }

                var binding = connection.Binding;
                var command = new DurableCommandDto(binding.ConnectionId, Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"),
                    binding.CompanyId, binding.Edition, body.Operation, body.Payload ?? JsonDocument.Parse("{}").RootElement,
                    DateTimeOffset.UtcNow.AddSeconds(body.DeadlineSeconds ?? 300).ToUnixTimeMilliseconds());
                if (!Passes(command))
                {
                    return Results.BadRequest("This command does not pass DurableProtocol's checks for this connection.");
                }

                connection.Pending.Add(command);
                foreach (var socket in installations.GetValueOrDefault(connection.InstallationId)?.Sockets.Where(socket => socket.Hello) ?? [])
                {
                    socket.Post([command]);
                }

                return Results.Json(new { command.JobId, command.AttemptId, command.DeadlineUnixMs }, DurableProtocol.Json);
            }
        });

        app.MapGet("/admin/v2/connections/{connectionId}/frames", (string connectionId, string? type) =>
        {
            lock (gate)
            {
                return connections.TryGetValue(connectionId, out var connection)
                    ? Results.Json(connection.Frames.Where(frame => type is null || frame.GetProperty("type").GetString() == type).ToArray())
                    : Results.NotFound();
            }
        });
    }
}
