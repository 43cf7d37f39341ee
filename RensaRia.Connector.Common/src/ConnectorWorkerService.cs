/*
 * Runs the connector's long-lived cloud session. Pairing happens first if needed. After that the
 * service keeps opening a socket, talking over it until it closes, waiting and opening a new one.
 * Commands that pass the account, connection and operation checks go into the shared queue. A
 * single consumer task starts once and lives across reconnects; it runs those commands and sends
 * each result over whichever socket is current. _socket is the handoff between the two sides,
 * while _acceptedOperations and _heartbeatInterval hold what the cloud's ready message set.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RensaRia.Adapter.Abstractions;
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Connector.Common;

/// <summary>
/// The v1 connector loop of the Windows services: pairs when the PC has no credentials yet, keeps
/// one socket to the cloud open (hello, ready, heartbeats), queues the commands it is sent and runs
/// them one at a time through the region adapter, sending each result back.
/// </summary>
public sealed class ConnectorWorkerService(
    ConnectorOptions options,
    ConnectorMessageQueue queue,
    CloudflareSocketClient socketClient,
    ConnectorPairingClient pairingClient,
    ISageRegionAdapter adapter,
    ILogger<ConnectorWorkerService> logger) : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when the ready and
    /// command envelopes are deserialized here.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The socket of the current connection, or null between connections. Only RunConnectionAsync
    /// sets and clears it; ConsumeAsync reads it to deliver results.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Operations the cloud accepted in its last ready message. It stays null until one arrives,
    /// and while it is null every operation the adapter supports is let through.
    /// </summary>
    private IReadOnlyCollection<string>? _acceptedOperations;
    /// <summary>
    /// Starts from the configured seconds. A positive HeartbeatIntervalMs from a ready message
    /// replaces it, e.g. 15000 gives 15 s.
    /// </summary>
    private TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(options.HeartbeatIntervalSeconds);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A missing value in any of the three credentials makes the PC count as unpaired, even
            // if the others are set.
            if (string.IsNullOrWhiteSpace(options.ConnectorToken) || string.IsNullOrWhiteSpace(options.AccountId) ||
                string.IsNullOrWhiteSpace(options.ConnectionId))
            {
                if (string.IsNullOrWhiteSpace(options.PairingCode))
                {
                    logger.LogError("This PC is not paired. Set Connector:PairingCode to pair it.");
                    return;
                }

                logger.LogInformation("Pairing this PC with code {PairingCode}.", options.PairingCode);
                // Pairing runs before any socket is opened and polls at the configured interval.
                await pairingClient.CompletePairingAsync(options, options.PairingCode, adapter.Capabilities,
                    TimeSpan.FromSeconds(options.PairingPollIntervalSeconds), stoppingToken);
                logger.LogInformation("Paired as connection {ConnectionId}.", options.ConnectionId);
            }

            // Started once, before the first connection, so the queue keeps draining across
            // reconnects. It is awaited only after the reconnect loop ends at shutdown.
            var consumer = ConsumeAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunConnectionAsync(stoppingToken);
                }
                catch (UnauthorizedAccessException exception)
                {
                    // A credentials refusal is not retried: the service stops here until the PC is
                    // paired again.
                    logger.LogError(exception, "The cloud refused this PC's credentials. Pair this PC again.");
                    return;
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // The filter above lets failures during shutdown reach the outer catch instead
                    // of being logged as connection errors.
                    logger.LogWarning(exception, "Connection to the cloud failed.");
                }

                logger.LogInformation("Reconnecting in {Delay} seconds.", options.ReconnectDelaySeconds);
                // Every exit from a connection, whether a clean close or a failure, waits the same
                // fixed delay. A cancellation here throws and ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(options.ReconnectDelaySeconds), stoppingToken);
            }

            await consumer;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunConnectionAsync(CancellationToken stoppingToken)
    {
        // Both usings dispose only after the finally blocks below run, so the heartbeat task has
        // stopped before the socket goes away.
        using var socket = await socketClient.ConnectAsync(options, stoppingToken);
        // A per-connection token: cancelling it stops this connection's heartbeats without
        // touching the service token.
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        _socket = socket;
        logger.LogInformation("Connected to {Uri}.", socketClient.BuildSocketUri(options));
        try
        {
            // The hello is the first message on every new socket. It repeats the adapter's
            // capabilities and supported operations on each reconnect.
            await socketClient.SendJsonAsync(socket, new ConnectorHelloEnvelope(
                "connector.hello", ConnectorProtocolConstants.SchemaVersion, NewId(), options.AccountId,
                options.ConnectionId, options.ConnectorType, options.Region, options.MachineId, options.AppVersion,
                options.SdkVersion ?? string.Empty, adapter.Capabilities, adapter.SupportedOperations,
                DateTimeOffset.UtcNow), stoppingToken);
            var heartbeats = HeartbeatAsync(socket, connection.Token);
            try
            {
                // The receive loop runs on the service token, not the connection token. Each
                // message is handled by ReceiveAsync with this same socket.
                await socketClient.ReceiveLoopAsync(socket, (message, token) => ReceiveAsync(socket, message, token),
                    stoppingToken);
                logger.LogInformation("The cloud closed the connection.");
            }
            finally
            {
                // Cancel and then await, so no heartbeat is sent after the receive loop has
                // returned.
                connection.Cancel();
                await heartbeats;
            }
        }
        finally
        {
            // Cleared even when the connection fails. A result finishing after this is logged as
            // undelivered instead of sent.
            _socket = null;
        }
    }

    /// <summary>
    /// Waits before each send, so the first heartbeat goes out one interval after the hello. The
    /// interval field is read again on each pass, so a ready message changes the next wait but not
    /// the one already running.
    /// </summary>
    private async Task HeartbeatAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // A cancellation or a failed send ends the heartbeat task without raising an error.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(_heartbeatInterval, cancellationToken);
                await socketClient.SendJsonAsync(socket, new ConnectorHeartbeatEnvelope(
                    "connector.heartbeat", ConnectorProtocolConstants.SchemaVersion, NewId(), options.AccountId,
                    options.ConnectionId, DateTimeOffset.UtcNow, queue.PendingCount, options.SdkVersion,
                    options.AppVersion, options.MachineId, adapter.Capabilities), cancellationToken);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
        }
    }

    /// <summary>
    /// Handles one text message. A ready message updates state, and a matching command is queued
    /// and acknowledged. Everything else, including malformed JSON, ends in a single protocol.error
    /// reply.
    /// </summary>
    private async Task ReceiveAsync(ClientWebSocket socket, string message, CancellationToken cancellationToken)
    {
        string? type = null;
        string? messageId = null;
        try
        {
            using var document = JsonDocument.Parse(message);
            // type and messageId are read before any typed parse, so the error reply can still
            // echo them when the typed deserialization then throws.
            type = document.RootElement.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
            messageId = document.RootElement.TryGetProperty("messageId", out var idElement) ? idElement.GetString() : null;
            if (type == "connector.ready")
            {
                var ready = document.RootElement.Deserialize<ConnectorReadyEnvelope>(SerializerOptions)!;
                _acceptedOperations = ready.AcceptedOperations;
                // A zero or negative interval keeps the current heartbeat interval.
                if (ready.HeartbeatIntervalMs > 0)
                {
                    _heartbeatInterval = TimeSpan.FromMilliseconds(ready.HeartbeatIntervalMs);
                }

                logger.LogInformation("Cloud ready: {Count} operations accepted.", ready.AcceptedOperations.Count);
                return;
            }

            if (type == "command.request")
            {
                var command = document.RootElement.Deserialize<CommandRequestEnvelope>(SerializerOptions)!;
                // A command is accepted only if all of these hold: it names this account and
                // connection, the adapter supports the operation, and the cloud accepted the
                // operation once a ready message has set a list. Any mismatch falls through to the
                // error reply.
                if (command.AccountId == options.AccountId && command.ConnectionId == options.ConnectionId &&
                    adapter.SupportedOperations.Contains(command.Operation) &&
                    (_acceptedOperations is null || _acceptedOperations.Contains(command.Operation)))
                {
                    // The command is queued before command.accepted is sent, so the
                    // acknowledgement never goes out for a command that failed to queue.
                    await queue.EnqueueAsync(command, cancellationToken);
                    await socketClient.SendJsonAsync(socket, new CommandAcceptedEnvelope(
                        "command.accepted", ConnectorProtocolConstants.SchemaVersion, NewId(), command.CorrelationId,
                        options.AccountId, options.ConnectionId, DateTimeOffset.UtcNow, queue.PendingCount,
                        DateTimeOffset.UtcNow), cancellationToken);
                    return;
                }
            }
        }
        catch (JsonException)
        {
        }

        // Reached for unknown types, refused commands and JSON errors. type may be null here, and
        // the reply text then shows ''.
        logger.LogWarning("Refused a '{Type}' message from the cloud.", type);
        await socketClient.SendJsonAsync(socket, new ProtocolErrorEnvelope(
            "protocol.error", ConnectorProtocolConstants.SchemaVersion, NewId(), options.AccountId, options.ConnectionId,
            DateTimeOffset.UtcNow, messageId,
            Error($"The connector cannot handle a '{type}' message for this connection.", "UNSUPPORTED_MESSAGE", 400, null)),
            cancellationToken);
    }

    /// <summary>
    /// The single consumer: commands run strictly one after another in queue order, each under its
    /// own timeout.
    /// </summary>
    private async Task ConsumeAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var command = await queue.DequeueAsync(stoppingToken);
            ExecutionResult result;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
                // A TimeoutMs of zero or less sets no timeout of its own, so only service shutdown
                // can cancel the command.
                if (command.TimeoutMs > 0)
                {
                    timeout.CancelAfter(command.TimeoutMs);
                }

                try
                {
                    result = await adapter.ExecuteAsync(command, timeout.Token);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Reached when the command's own timeout cancelled it, not shutdown. E.g.
                    // TimeoutMs 30000 gives 'did not finish within 30000 ms.' with status 504.
                    result = new ExecutionResult(false, null, Error(
                        $"The command did not finish within {command.TimeoutMs} ms.", "CONNECTOR_TIMEOUT", 504,
                        command.CorrelationId));
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(exception, "Command {Operation} failed.", command.Operation);
                    // Any other adapter exception becomes a failed result with status 500, so the
                    // cloud still gets an answer for the correlation id.
                    result = new ExecutionResult(false, null, Error(exception.Message, "CONNECTOR_COMMAND_FAILED", 500,
                        command.CorrelationId));
                }
            }

            // Read once into a local, because RunConnectionAsync may clear the field at any
            // moment.
            var socket = _socket;
            if (socket is null)
            {
                logger.LogWarning("The result of {Operation} was not delivered: the cloud is not connected.", command.Operation);
                // The result is dropped, not requeued: the command was already taken off the
                // queue.
                continue;
            }

            try
            {
                // Sent under the service token only, not under the connection's token.
                await socketClient.SendJsonAsync(socket, new CommandResultEnvelope(
                    "command.result", ConnectorProtocolConstants.SchemaVersion, NewId(), command.CorrelationId,
                    options.AccountId, options.ConnectionId, result.Success ? "succeeded" : "failed",
                    result.Payload, result.Error, queue.PendingCount, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
                    stoppingToken);
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
            {
                // A socket disposed or broken after it was read above lands here, and the loop
                // goes on to the next command.
                logger.LogWarning(exception, "The result of {Operation} was not delivered.", command.Operation);
            }
        }
    }

    /// <summary>
    /// Puts the message into both of the first two text fields, with type
    /// integration_execution_error and an empty extra-data dictionary.
    /// </summary>
    private static IntegrationError Error(string message, string code, int status, string? correlationId) =>
        new(message, message, "integration_execution_error", code, status, null, null, false, correlationId,
            new Dictionary<string, JsonElement>());

    private static string NewId() => Guid.NewGuid().ToString();
}
