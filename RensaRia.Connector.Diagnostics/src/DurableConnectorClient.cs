/*
 * Keeps one connector installation in contact with a server and runs the commands the server sends
 * it. The constructor starts three background loops: transport, command execution and change
 * polling. Transport uses a WebSocket and falls back to HTTP exchange polling, and every incoming
 * message goes through Receive. Receive stores each command in the durable inbox and queues it
 * once per JobId in a bounded channel. ExecuteCommands runs the queued commands one at a time and
 * writes results back to the inbox, and PendingMessages offers them, with change batches from the
 * journal, to both transports. The loops share _bindings and _scheduled under _gate, and
 * cancelling _stop ends all of them.
 */
using System.Net.WebSockets;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Owns the three background tasks started in its constructor; callers must dispose it to stop them
/// and to release the HTTP client, token provider and cancellation source.
/// </summary>
internal sealed class DurableConnectorClient : IAsyncDisposable
{
    private readonly DurableClientOptionsDto _options;
    private readonly NativeTokenProvider _tokens;
    private readonly DurableInbox _inbox;
    private readonly ChangeJournal _changes;
    /// <summary>
    /// Optional snapshot scanner. When null, Hello offers no features and PollChanges returns at
    /// once.
    /// </summary>
    private readonly Func<PollResourceRequestDto, CancellationToken, Task<ResourceSnapshotDto>>? _scan;
    private readonly Func<DurableCommandDto, CancellationToken, Task<ExecutionResult>> _execute;
    private readonly ConnectorRuntimeState _state;
    private readonly HttpClient _http = DesktopEndpoints.CreateHttpClient();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most 100 commands. When it is full, TryWrite in Receive fails, and the resulting
    /// LocalStorageException stops the whole client.
    /// </summary>
    private readonly Channel<DurableCommandDto> _commands = Channel.CreateBounded<DurableCommandDto>(100);
    /// <summary>
    /// JobIds that are queued or running, so a repeated delivery of the same job is not queued
    /// twice; ExecuteCommands removes each one after its run.
    /// </summary>
    private readonly HashSet<string> _scheduled = [];
    /// <summary>
    /// Guards _bindings, _scheduled and the journal calls that must agree with the current
    /// bindings.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole by each Ready message. It stays empty until the first one, so commands
    /// executed before then fail as expired.
    /// </summary>
    private IReadOnlyList<ConnectionBindingDto> _bindings = [];
    private readonly Task _transport;
    private readonly Task _execution;
    private readonly Task _polling;
    /// <summary>
    /// Set once, after the server reports UnsupportedOperation, and never reset. From then on, Hello
    /// offers only read operations and no features, and change batches are not sent.
    /// </summary>
    private bool _legacyProtocol;
    /// <summary>
    /// UTC ticks of the last received message. It is written with Interlocked by Receive and after
    /// the socket hello, and read by SendPending for its 60-second timeout.
    /// </summary>
    private long _lastReceivedTicks = DateTimeOffset.UtcNow.UtcTicks;

    public DurableConnectorClient(
        DurableClientOptionsDto options,
        Func<DurableCommandDto, CancellationToken, Task<ExecutionResult>> execute,
        ConnectorRuntimeState state,
        Func<PollResourceRequestDto, CancellationToken, Task<ResourceSnapshotDto>>? scan = null)
    {
        // The id must be a hyphenated GUID ("D" format) because it is placed into every request
        // path.
        if (!Guid.TryParseExact(options.InstallationId, "D", out _))
        {
            throw new ArgumentException("Invalid installation.");
        }

        _options = options;
        _execute = execute;
        _state = state;
        _tokens = new NativeTokenProvider(options.Login);
        _inbox = new DurableInbox(options.InboxDirectory);
        _scan = scan;
        _changes = new ChangeJournal(System.IO.Path.Combine(options.InboxDirectory, "changes"));
        // The loops start here, so every field they read must already be assigned above.
        _execution = Task.Run(ExecuteCommands);
        _transport = Task.Run(RunTransport);
        _polling = Task.Run(PollChanges);
    }

    /// <summary>
    /// The hello sent at the start of every socket session and at the head of every HTTP exchange,
    /// so a switch to legacy mode applies to the next one.
    /// </summary>
    private HelloMessageDto Hello() => _legacyProtocol
        ? new HelloMessageDto("0.4.0", DurableProtocol.ReadOperations)
        : new HelloMessageDto("0.4.0", DurableProtocol.Operations, _scan is null ? null : [ConnectorFeature.Changes, ConnectorFeature.UsChanges]);

    /// <summary>
    /// For example, suffix "socket" gives /connector/v2/{InstallationId}/socket, which callers
    /// resolve against the login base URL.
    /// </summary>
    private string Path(string suffix) => $"/connector/v2/{_options.InstallationId}/{suffix}";

    private async Task RunTransport()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A token is fetched on each pass, so every reconnect uses whatever the provider
                // currently returns.
                var token = await _tokens.GetAsync(_stop.Token);
                if (!_options.HttpOnly)
                {
                    try
                    {
                        await RunSocket(token);
                        // A normal return (lifetime reached before token expiry, or a 4401 close)
                        // reconnects at once with a new token.
                        continue;
                    }
                    catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                    {
                        // A cancellation not caused by _stop comes from the socket lifetime
                        // ending, so the client reconnects instead of stopping.
                        continue;
                    }
                    catch (WebSocketException)
                    {
                        // Some networks block WebSockets while still allowing polling.
                    }
                    catch (HttpRequestException)
                    {
                    }
                }

                // Reached in HttpOnly mode or after a WebSocket or HTTP failure: polls with HTTP
                // exchanges instead.
                _state.ReportConnection(CloudConnectionState.Reconnecting);
                // Next(0, 6) yields 0 to 5, so the socket is retried after 30 to 35 seconds of
                // polling.
                var retrySocketAt = DateTimeOffset.UtcNow.AddSeconds(30 + Random.Shared.Next(0, 6));
                do
                {
                    await Exchange();
                    await Task.Delay(TimeSpan.FromSeconds(2), _stop.Token);
                }
                while ((_options.HttpOnly || DateTimeOffset.UtcNow < retrySocketAt) && !_stop.IsCancellationRequested);
            }
            catch (UnauthorizedAccessException)
            {
                // Sign-in failure is fatal: cancelling _stop ends the execution and polling loops
                // too.
                _state.ReportConnection(CloudConnectionState.SignInRequired);
                _stop.Cancel();
                break;
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (LocalStorageException)
            {
                // Receive throws this when the command queue is full; the client reports itself
                // disconnected and stops.
                _state.ReportConnection(CloudConnectionState.Disconnected);
                _stop.Cancel();
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or WebSocketException or OperationCanceledException or JsonException or IOException)
            {
                // Transient failures, including protocol rejections raised as JsonException, wait
                // 5 to 10 seconds, then restart from the socket attempt.
                _state.ReportConnection(CloudConnectionState.Reconnecting);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5 + Random.Shared.Next(0, 6)), _stop.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task RunSocket(NativeTokensDto token)
    {
        using var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol(DurableProtocol.Subprotocol);
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token.AccessToken);
        var builder = new UriBuilder(new Uri(new Uri(_options.Login.BaseUrl), Path("socket")))
        {
            // The scheme follows the base address: http gives ws, https gives wss.
            Scheme = new Uri(_options.Login.BaseUrl).Scheme == "http" ? "ws" : "wss"
        };
        _state.ReportConnection(CloudConnectionState.Connecting);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // The session ends 30 seconds before the token expires; for example, a token valid for 10
        // minutes gives a 9.5-minute session, after which RunTransport reconnects.
        lifetime.CancelAfter(token.ExpiresAt - DateTimeOffset.UtcNow - TimeSpan.FromSeconds(30));
        using var connectionDeadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Only the connect step has the 10-second limit; being linked, it also ends when the
        // lifetime does.
        connectionDeadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await socket.ConnectAsync(builder.Uri, connectionDeadline.Token);
        }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
        {
            // A connect timeout becomes a WebSocketException so RunTransport falls back to HTTP
            // polling rather than treating it as lifetime expiry.
            throw new WebSocketException("Socket connection timed out.");
        }
        catch (WebSocketException exception)
        {
            // Mono gives no status on a refused handshake; the shared rule learns it over HTTP.
            if (await CloudflareSocketClient.HandshakeStatusAsync(exception, builder.Uri, "Authorization", "Bearer " + token.AccessToken,
                    _http, lifetime.Token) is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // A 401 or 403 from the probe becomes UnauthorizedAccessException, which
                // RunTransport handles as sign-in required.
                throw new UnauthorizedAccessException("Sign in again.");
            }
            throw;
        }
        await Send(socket, Hello(), lifetime.Token);
        // Resets the heartbeat clock so the 60-second timeout counts from this connection, not
        // from an earlier one.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTimeOffset.UtcNow.UtcTicks);
        var sender = SendPending(socket, lifetime.Token);
        var receiver = ReceiveSocket(socket, lifetime.Token);
        try
        {
            // WhenAny returns whichever loop ends first, and awaiting that task rethrows its
            // exception, so a failure of either loop ends the session.
            await await Task.WhenAny(sender, receiver);
        }
        finally
        {
            // Cancelling and aborting force the other loop to end; the errors this causes in it
            // are swallowed below.
            lifetime.Cancel();
            socket.Abort();
            try { await Task.WhenAll(sender, receiver); }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
        }
    }

    private async Task ReceiveSocket(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Frames are read into a 16 KB buffer and gathered in message until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var value = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (value.MessageType == WebSocketMessageType.Close)
            {
                if (value.CloseStatus == (WebSocketCloseStatus)4401)
                {
                    // This close status returns normally, so RunTransport reconnects straight
                    // away.
                    return;
                }

                if (value.CloseStatus == (WebSocketCloseStatus)4001)
                {
                    // This close status stops the client entirely, not just the session.
                    _state.ReportConnection(CloudConnectionState.Disconnected);
                    _stop.Cancel();
                    return;
                }

                // Any other close raises WebSocketException, which moves RunTransport to HTTP
                // polling.
                throw new WebSocketException("Socket closed.");
            }

            if (value.MessageType != WebSocketMessageType.Text || message.Length + value.Count > DurableProtocol.MaxMessageBytes)
            {
                // Binary frames, or text passing MaxMessageBytes across its fragments, raise
                // JsonException, which RunTransport handles with a 5 to 10 second backoff.
                throw new JsonException("Invalid connector message.");
            }

            message.Write(buffer, 0, value.Count);
            if (!value.EndOfMessage)
            {
                continue;
            }

            Receive(DurableProtocol.Parse(Encoding.UTF8.GetString(message.ToArray())));
            // Cleared so the next message starts empty.
            message.SetLength(0);
        }
    }

    private async Task SendPending(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // MinValue makes the first pass send a heartbeat at once.
        var heartbeatAt = DateTimeOffset.MinValue;
        while (!cancellationToken.IsCancellationRequested)
        {
            // With no message received for 60 seconds, the session is treated as dead.
            if (DateTimeOffset.UtcNow.UtcTicks - Interlocked.Read(ref _lastReceivedTicks) > TimeSpan.FromSeconds(60).Ticks)
            {
                throw new WebSocketException("Connection heartbeat timed out.");
            }

            // Each one-second pass sends whatever PendingMessages reports at that moment.
            foreach (var message in PendingMessages())
            {
                await Send(socket, message, cancellationToken);
            }

            if (DateTimeOffset.UtcNow >= heartbeatAt)
            {
                await Send(socket, new HeartbeatMessageDto(), cancellationToken);
                // After the first one, heartbeats go out at most every 20 seconds.
                heartbeatAt = DateTimeOffset.UtcNow.AddSeconds(20);
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    private static async Task Send(ClientWebSocket socket, DurableMessageDto message, CancellationToken cancellationToken)
    {
        // Each message goes out as one complete text frame.
        await socket.SendAsync(
            new ArraySegment<byte>(Encoding.UTF8.GetBytes(DurableProtocol.Serialize(message))),
            WebSocketMessageType.Text,
            true,
            cancellationToken);
    }

    private async Task Exchange()
    {
        var token = await _tokens.GetAsync(_stop.Token);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.Login.BaseUrl), Path("exchange")));
        var hello = JsonSerializer.SerializeToElement(Hello(), DurableProtocol.Json);
        var messages = new List<JsonElement> { hello };
        // Starts at 1024 bytes as an allowance for the hello and envelope. Messages are added
        // until the total would exceed MaxMessageBytes minus 512, and the first one that does not
        // fit ends the batch, even if later ones are smaller.
        var size = 1024;
        foreach (var message in PendingMessages())
        {
            var serialized = DurableProtocol.Serialize(message);
            size += Encoding.UTF8.GetByteCount(serialized);
            if (size > DurableProtocol.MaxMessageBytes - 512)
            {
                break;
            }

            // Parsed back into a JsonElement so it can share one array with the hello.
            messages.Add(JsonSerializer.Deserialize<JsonElement>(serialized));
        }
        request.Headers.Authorization = new("Bearer", token.AccessToken);
        request.Content = new StringContent(
            JsonSerializer.Serialize(new ConnectorExchangeRequestDto([.. messages]), DurableProtocol.Json),
            Encoding.UTF8,
            "application/json");
        // Reading only headers first lets the body be streamed and size-checked below.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _stop.Token);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new UnauthorizedAccessException("Sign in again.");
        }

        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(_stop.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        for (int read; (read = await body.ReadAsync(chunk, _stop.Token)) != 0;)
        {
            if (buffer.Length + read > DurableProtocol.MaxMessageBytes)
            {
                throw new JsonException("Response too large.");
            }

            buffer.Write(chunk, 0, read);
        }

        var value = JsonSerializer.Deserialize<ConnectorExchangeResponseDto>(buffer.ToArray(), DurableProtocol.Json)
            ?? throw new JsonException("Empty connector response.");
        foreach (var item in value.Messages)
        {
            // Messages are handled in order; an exception from Receive leaves the rest of this
            // response unhandled.
            Receive(DurableProtocol.Parse(item.GetRawText()));
        }
    }

    /// <summary>
    /// Handles each parsed message from both the socket receiver and the HTTP exchange. Exceptions
    /// it throws end the current session in RunTransport.
    /// </summary>
    private void Receive(DurableMessageDto message)
    {
        // Any message, heartbeat replies included, counts as a sign of life.
        Interlocked.Exchange(ref _lastReceivedTicks, DateTimeOffset.UtcNow.UtcTicks);
        if (message is ReadyMessageDto ready)
        {
            lock (_gate)
            {
                _bindings = ready.Connections;
                // The journal is pruned under the same lock, so PollChanges' check-then-record
                // sees bindings and journal agree.
                _changes.RetainBindings(ready.Connections);
            }
            _state.ReportConnections(ready.Connections);
            _state.ReportConnection(CloudConnectionState.Connected);
            return;
        }

        if (message is DurableCommandDto command)
        {
            // A command whose inbox entry already has a result is not queued again.
            if (_inbox.Receive(command).Result is not null)
            {
                return;
            }

            lock (_gate)
            {
                // A JobId already queued or running is dropped here.
                if (!_scheduled.Add(command.JobId))
                {
                    return;
                }

                if (!_commands.Writer.TryWrite(command))
                {
                    // The id is removed again so a later delivery of this job can still be queued.
                    _scheduled.Remove(command.JobId);
                    throw new LocalStorageException("Local queue is full.");
                }
            }
            return;
        }

        if (message is ResultAckMessageDto ack)
        {
            // An acknowledgement is matched by connection, job and attempt.
            var acknowledged = _inbox.Acknowledge(new DeliveryIdentityDto(ack.ConnectionId, ack.JobId, ack.AttemptId));
            if (acknowledged is not null)
            {
                _state.ReportActivity(
                    acknowledged.Command,
                    acknowledged.Result?.Success == true ? ActivityOutcome.Completed : ActivityOutcome.Failed);
            }
            return;
        }

        if (message is ResourceChangesAckDto changeAck)
        {
            _changes.Acknowledge(changeAck);
            return;
        }

        if (message is ProtocolErrorMessageDto error)
        {
            if (error.Delivery is not null)
            {
                // An error tied to one delivery settles only that delivery, as failed, and keeps
                // the session open.
                var acknowledged = _inbox.Acknowledge(error.Delivery);
                if (acknowledged is not null)
                {
                    _state.ReportActivity(acknowledged.Command, ActivityOutcome.Failed);
                }
                return;
            }

            if (error.Code == DurableProtocolError.Unauthorized)
            {
                throw new UnauthorizedAccessException("Sign in again.");
            }

            // The throw makes the transport reconnect, this time with the legacy hello. A second
            // UnsupportedOperation is treated as a plain rejection.
            if (error.Code == DurableProtocolError.UnsupportedOperation && !_legacyProtocol)
            {
                _legacyProtocol = true;
                throw new JsonException("Retry with the previous server protocol.");
            }
            throw new JsonException("Connector protocol was rejected.");
        }
    }

    private IReadOnlyList<DurableMessageDto> PendingMessages()
    {
        // Up to 4 inbox messages come first; in legacy mode nothing else is added.
        var messages = _inbox.PendingMessages().Take(4).ToList();
        if (_legacyProtocol)
        {
            return messages;
        }

        HashSet<string> connections;
        lock (_gate)
        {
            connections = _bindings
                .Where(binding => binding.ChangePolling is not null)
                .Select(binding => binding.ConnectionId)
                .ToHashSet(StringComparer.Ordinal);
        }

        // Change batches fill the rest, up to 7 in total, and only for bindings that still poll
        // changes; for example, 3 inbox messages leave room for 4 batches.
        messages.AddRange(_changes.Pending()
            .Where(batch => connections.Contains(batch.ConnectionId))
            .Take(7 - messages.Count));
        return messages;
    }

    private async Task PollChanges()
    {
        if (_scan is null)
        {
            return;
        }

        var due = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                ConnectionBindingDto[] bindings;
                lock (_gate)
                {
                    // A binding is scanned only if it has ChangePolling and allows the list
                    // operation for its edition: UsList for US, UkList otherwise.
                    bindings = _bindings.Where(binding =>
                        binding.ChangePolling is not null
                        && binding.Operations.Contains(binding.Edition == ConnectorEdition.US ? DurableOperation.UsList : DurableOperation.UkList)).ToArray();
                }

                foreach (var binding in bindings)
                {
                    foreach (var resource in binding.ChangePolling!.Resources.Distinct())
                    {
                        // Scanning yields to queued commands: this ends the current binding's
                        // resources, and each following binding checks again.
                        if (_commands.Reader.Count > 0)
                        {
                            break;
                        }
                        var key = binding.ConnectionId + ":" + resource;
                        // A missing key gives MinValue, so a resource never scanned is due at
                        // once.
                        if (due.GetValueOrDefault(key) > DateTimeOffset.UtcNow)
                        {
                            continue;
                        }

                        try
                        {
                            var snapshot = await _scan(new(binding, resource), _stop.Token);
                            lock (_gate)
                            {
                                // Bindings may change during the scan, so the snapshot is recorded
                                // only if a matching binding still lists this resource.
                                if (_bindings.Any(current =>
                                    current.ConnectionId == binding.ConnectionId
                                    && current.CompanyId == binding.CompanyId
                                    && current.Edition == binding.Edition
                                    && current.ChangePolling?.Resources.Contains(resource) == true))
                                {
                                    _changes.Record(new(binding.ConnectionId, resource, snapshot, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                                }
                            }
                        }
                        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                        {
                            return;
                        }
                        catch (Exception ex) when (ex is not LocalStorageException)
                        {
                            // A failed optional poll must not block the command feed.
                            _state.ReportActivity(new ConnectorActivity(Guid.NewGuid().ToString(), "changes.poll", ActivityOutcome.Failed, DateTimeOffset.UtcNow));
                        }
                        finally
                        {
                            // Set in finally, so failed scans also wait a full interval; with
                            // IntervalSeconds 300, the next scan is 5 minutes later.
                            due[key] = DateTimeOffset.UtcNow.AddSeconds(binding.ChangePolling.IntervalSeconds);
                        }
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (LocalStorageException)
            {
                _state.ReportConnection(CloudConnectionState.Disconnected);
                _stop.Cancel();
                break;
            }
        }
    }

    private async Task ExecuteCommands()
    {
        try
        {
            // A single reader, so commands run one at a time in queue order.
            await foreach (var queued in _commands.Reader.ReadAllAsync(_stop.Token))
            {
                try
                {
                    await ExecuteOne(queued);
                }
                finally
                {
                    lock (_gate)
                    {
                        // Removed even when execution throws, so a failed job can be queued again.
                        _scheduled.Remove(queued.JobId);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Any other exception is fatal and stops all loops.
            _state.ReportConnection(CloudConnectionState.Disconnected);
            _stop.Cancel();
        }
    }

    private async Task ExecuteOne(DurableCommandDto queued)
    {
        // The entry is reloaded from the inbox; a missing entry or one that already has a result
        // is skipped.
        var entry = _inbox.Get(queued);
        if (entry is null || entry.Result is not null)
        {
            return;
        }

        var command = entry.Command;
        var connectionExists = false;
        lock (_gate)
        {
            // The command may run only if a binding matches its connection, company and edition
            // and permits its operation.
            connectionExists = _bindings.Any(binding =>
                binding.ConnectionId == command.ConnectionId
                && binding.CompanyId == command.CompanyId
                && binding.Edition == command.Edition
                && binding.Operations.Contains(command.Operation));
        }
        var remaining = DateTimeOffset.FromUnixTimeMilliseconds(command.DeadlineUnixMs) - DateTimeOffset.UtcNow;
        ResultMessageDto result;
        if (!connectionExists || remaining <= TimeSpan.Zero)
        {
            result = Failure(command, "COMMAND_EXPIRED", "Operation expired or connection was removed.", 0);
        }
        else
        {
            _inbox.MarkRunning(command);
            _state.ReportActivity(command, ActivityOutcome.Running);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // Execution is capped at 60 seconds: a deadline 90 seconds away cancels after 60, one
            // 20 seconds away after 20.
            deadline.CancelAfter(remaining < TimeSpan.FromSeconds(60) ? remaining : TimeSpan.FromSeconds(60));
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var execution = await _execute(command, deadline.Token);
                result = execution.Success
                    ? new(command.ConnectionId, command.JobId, command.AttemptId, true, execution.Payload, null, stopwatch.Elapsed.TotalMilliseconds)
                    : Failure(command, execution.Error?.Code ?? "SDK_ERROR", "Sage could not complete this operation. Check Sage access in Boost Sage.", stopwatch.Elapsed.TotalMilliseconds);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                // Leave the running marker for crash recovery.
                return;
            }
            catch (Exception)
            {
                // A write that threw may still have taken effect, so mutations report
                // OUTCOME_UNKNOWN instead of SDK_ERROR.
                result = Failure(
                    command,
                    DurableProtocol.IsMutation(command.Operation) ? "OUTCOME_UNKNOWN" : "SDK_ERROR",
                    DurableProtocol.IsMutation(command.Operation)
                        ? "Read and reconcile the record before another write."
                        : "Sage did not finish this operation. Check Sage access in Boost Sage.",
                    stopwatch.Elapsed.TotalMilliseconds);
            }
        }
        // A serialized result over 900000 bytes is replaced by a failure that keeps the measured
        // SDK time.
        if (Encoding.UTF8.GetByteCount(DurableProtocol.Serialize(result)) > 900000)
        {
            result = DurableProtocol.IsMutation(command.Operation)
                ? Failure(command, "OUTCOME_UNKNOWN", "The write result is too large. Read and reconcile the record before another write.", result.SdkMs)
                : Failure(command, "RESULT_TOO_LARGE", "Use a smaller page size.", result.SdkMs);
        }
        // The stored result becomes pending delivery; its final activity comes when the
        // acknowledgement arrives.
        _inbox.Complete(command, result);
        _state.ReportActivity(command, ActivityOutcome.DeliveryPending);
    }

    private static ResultMessageDto Failure(DurableCommandDto command, string code, string message, double sdkMs)
        => new(command.ConnectionId, command.JobId, command.AttemptId, false, null, new(code, message), sdkMs);

    public async ValueTask DisposeAsync()
    {
        // Completing the writer ends ExecuteCommands' read loop even if it is not waiting on the
        // token.
        _stop.Cancel();
        _commands.Writer.TryComplete();
        try
        {
            // Only OperationCanceledException from the loops is swallowed; the resources below are
            // disposed either way.
            await Task.WhenAll(_transport, _execution, _polling);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _tokens.Dispose();
            _http.Dispose();
            _stop.Dispose();
        }
    }
}
