using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace RensaRia.Connector.Common;

public sealed class CloudflareSocketClient
{
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);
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
        socket.Options.AddSubProtocol("rensaria.v1+json");
        socket.Options.SetRequestHeader("x-connector-token", options.ConnectorToken);
        socket.Options.SetRequestHeader("x-connector-type", options.ConnectorType);
        socket.Options.SetRequestHeader("x-connector-region", options.Region);
        socket.Options.SetRequestHeader("x-connector-machine-id", options.MachineId ?? Environment.MachineName);

        try
        {
            await socket.ConnectAsync(BuildSocketUri(options), cancellationToken);
            return socket;
        }
        catch (Exception exception) when (HandshakeStatus(exception) is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // The socket is disposed on any failure because the caller owns it only when
            // ConnectAsync returns it.
            socket.Dispose();
            throw new UnauthorizedAccessException("Sign in again to reconnect this PC.", exception);
        }
        catch (WebSocketException exception) when (HandshakeStatus(exception) is null)
        {
            socket.Dispose();
            if (await RefusalStatusAsync(options, cancellationToken) is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Sign in again to reconnect this PC.", exception);
            }

            throw;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Mono's ClientWebSocket keeps no status of a refused handshake: the same address is asked
    /// over HTTP with the same token. Null when that cannot be had either.
    /// </summary>
    private async Task<HttpStatusCode?> RefusalStatusAsync(ConnectorOptions options, CancellationToken cancellationToken)
    {
        var uri = BuildSocketUri(options);
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(uri) { Scheme = uri.Scheme == "wss" ? "https" : "http" }.Uri);
        request.Headers.Add("x-connector-token", options.ConnectorToken);
        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
            return response.StatusCode;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// net48 has no status on ClientWebSocket: a refused handshake's status travels on the inner
    /// WebException's response, where the runtime gives one.
    /// </summary>
    private static HttpStatusCode? HandshakeStatus(Exception? exception)
    {
        for (; exception is not null; exception = exception.InnerException)
        {
            if (exception is WebException { Response: HttpWebResponse response })
            {
                return response.StatusCode;
            }
        }

        return null;
    }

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

            // Checked before writing, so the assembled message never exceeds 2 MiB (2,097,152
            // bytes), however many 16 KiB reads it spans. Binary frames are rejected.
            if (result.MessageType != WebSocketMessageType.Text || messageBuffer.Length + result.Count > 2 * 1024 * 1024)
            {
                throw new InvalidOperationException("Invalid or oversized connector message.");
            }

            messageBuffer.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            // Decoded only after EndOfMessage, so a multi-byte UTF-8 character split across reads
            // still decodes correctly.
            var payload = Encoding.UTF8.GetString(messageBuffer.ToArray());
            messageBuffer.SetLength(0);
            // Awaited before the next read, so messages are handled one at a time in arrival
            // order. A slow handler stalls receiving.
            await onMessage(payload, cancellationToken);
        }
    }

    public async Task SendJsonAsync<T>(ClientWebSocket socket, T payload, CancellationToken cancellationToken)
    {
        // Serialized outside the lock so the lock covers only the send.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, _serializerOptions);
        // ClientWebSocket allows one send at a time; this serializes concurrent callers.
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
