/*
 * Opens the connector's WebSocket to the backend, turns a refused handshake into an HTTP status,
 * reads whole text messages and sends JSON. BuildSocketUri derives the socket address from
 * ConnectorOptions, and ConnectAsync connects to it with the credential headers. If the connection
 * fails, HandshakeStatusAsync decides whether the server refused authorization. Once connected,
 * callers run ReceiveLoopAsync to pass each complete message to a callback. SendJsonAsync may be
 * called from several tasks, because a shared semaphore lets only one send run at a time.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Connector.Common;

public sealed class CloudflareSocketClient
{
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Held across each socket send so that concurrent callers never overlap, since ClientWebSocket
    /// permits only one outstanding send at a time; it is per instance, so it only orders sends
    /// made through this same client.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public Uri BuildSocketUri(ConnectorOptions options)
    {
        var baseUri = new Uri(options.BaseUrl, UriKind.Absolute);
        var wsBuilder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme switch
            {
                "https" => "wss",
                "http" => "ws",
                "wss" => "wss",
                "ws" => "ws",
                _ => throw new InvalidOperationException($"Unsupported connector base URL scheme '{baseUri.Scheme}'.")
            },
            Path = $"/internal/accounts/{options.AccountId}/connections/{options.ConnectionId}/socket"
        };

        return wsBuilder.Uri;
    }

    public async Task<ClientWebSocket> ConnectAsync(ConnectorOptions options, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol(ConnectorProtocolConstants.WebSocketSubprotocol);
        socket.Options.SetRequestHeader("x-connector-token", options.ConnectorToken);
        socket.Options.SetRequestHeader("x-connector-type", options.ConnectorType);
        socket.Options.SetRequestHeader("x-connector-region", options.Region);
        // MachineId defaults to the machine name but can be set to null, hence the fallback here.
        socket.Options.SetRequestHeader("x-connector-machine-id", options.MachineId ?? Environment.MachineName);

        try
        {
            await socket.ConnectAsync(BuildSocketUri(options), cancellationToken);
            return socket;
        }
        catch (Exception exception)
        {
            // A socket that failed to connect can't be reused, so it is released before the probe,
            // which gets a short-lived HttpClient of its own.
            socket.Dispose();
            using var http = new HttpClient();
            // Only 401 and 403 become UnauthorizedAccessException, which asks the user to sign in
            // again; any other status, or none, rethrows the original exception with its stack
            // intact.
            if (await HandshakeStatusAsync(exception, BuildSocketUri(options), "x-connector-token", options.ConnectorToken, http, cancellationToken)
                is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Sign in again to reconnect this PC.", exception);
            }

            throw;
        }
    }

    /// <summary>
    /// net48 has no status on ClientWebSocket. A refused handshake's status travels on the inner
    /// WebException's response where the runtime gives one; Mono gives none, so the same request
    /// is then asked once more over plain HTTP, with the same credential header, to learn it. The
    /// desktop app's v2 socket uses the same rule.
    /// </summary>
    public static async Task<HttpStatusCode?> HandshakeStatusAsync(Exception exception, Uri socketUri, string header, string value,
        HttpClient http, CancellationToken cancellationToken)
    {
        // Walks the whole InnerException chain, so a WebException nested at any depth is found,
        // and the first one carrying an HttpWebResponse wins.
        for (var inner = exception; inner is not null; inner = inner.InnerException)
        {
            if (inner is WebException { Response: HttpWebResponse response })
            {
                return response.StatusCode;
            }
        }

        // Without a response and outside a WebSocket failure, such as on cancellation, no probe
        // request is made.
        if (exception is not WebSocketException)
        {
            return null;
        }

        try
        {
            // Maps wss to https and any other scheme to http while keeping host, path and query,
            // so the probe reaches the same endpoint.
            var uri = new UriBuilder(socketUri) { Scheme = socketUri.Scheme == "wss" ? "https" : "http" }.Uri;
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation(header, value);
            using var response = await http.SendAsync(request, cancellationToken);
            return response.StatusCode;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reassembles fragmented frames into one UTF-8 string per message and awaits onMessage before
    /// reading again, so messages are handled one at a time in arrival order; it returns on a Close
    /// frame, on cancellation or once the socket leaves the Open state.
    /// </summary>
    public async Task ReceiveLoopAsync(
        ClientWebSocket socket,
        Func<string, CancellationToken, Task> onMessage,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var messageBuffer = new MemoryStream();

        while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            // Binary frames are rejected, and a message is capped at 2 MiB (2,097,152 bytes)
            // before each fragment is appended: with 2,090,000 bytes buffered, a 16,384-byte
            // fragment makes 2,106,384 and throws.
            if (result.MessageType != WebSocketMessageType.Text || messageBuffer.Length + result.Count > 2 * 1024 * 1024)
            {
                throw new InvalidOperationException("Invalid or oversized connector message.");
            }

            messageBuffer.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            var payload = Encoding.UTF8.GetString(messageBuffer.ToArray());
            // Cleared before the callback runs so that the next message starts from an empty
            // buffer; ToArray has already copied the bytes that were decoded.
            messageBuffer.SetLength(0);
            await onMessage(payload, cancellationToken);
        }
    }

    /// <summary>
    /// Serializes with web defaults (camelCase names) before taking the lock, so only the network
    /// write is serialized, and each payload goes out as one final text frame.
    /// </summary>
    public async Task SendJsonAsync<T>(ClientWebSocket socket, T payload, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, _serializerOptions);
        // A cancelled wait throws before the try block, so Release runs only after a successful
        // wait.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

}
