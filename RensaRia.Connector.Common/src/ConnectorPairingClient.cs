/*
 * Pairs a connector with an account over HTTP by claiming a pairing code and then polling the
 * claim's status until it is confirmed, ends or is cancelled. CompletePairingAsync runs ClaimAsync
 * and then GetStatusAsync in a loop. On confirmation, ApplyConfirmedPairing writes the returned
 * credentials into the same ConnectorOptions instance the caller passed in, so later socket
 * connections use them. Bodies use web JSON defaults, and any non-success HTTP status throws.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RensaRia.Connector.Common;

public sealed class ConnectorPairingClient
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Creates its own HttpClient; the other constructor lets the caller supply one.
    /// </summary>
    public ConnectorPairingClient()
        : this(new HttpClient())
    {
    }

    public ConnectorPairingClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Uri BuildClaimUri(ConnectorOptions options)
    {
        return new Uri(new Uri(options.BaseUrl, UriKind.Absolute), "/connector/v1/pairings/claim");
    }

    public Uri BuildStatusUri(ConnectorOptions options, string claimId)
    {
        // The claim id is escaped as a single path segment, so a/b becomes a%2Fb.
        return new Uri(new Uri(options.BaseUrl, UriKind.Absolute), $"/connector/v1/pairings/{Uri.EscapeDataString(claimId)}");
    }

    public async Task<ConnectorPairingClaimResponse> ClaimAsync(
        ConnectorOptions options,
        string pairingCode,
        IReadOnlyCollection<string> capabilities,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace-only MachineId falls back to the machine name; SdkVersion may be
        // null.
        var request = new ConnectorPairingClaimRequest(
            pairingCode,
            options.Region,
            options.ConnectorType,
            string.IsNullOrWhiteSpace(options.MachineId) ? Environment.MachineName : options.MachineId,
            options.AppVersion,
            options.SdkVersion,
            capabilities);

        using var response = await _httpClient.PostAsJsonAsync(
            BuildClaimUri(options),
            request,
            _serializerOptions,
            cancellationToken);

        response.EnsureSuccessStatusCode();

        return await ReadJsonAsync<ConnectorPairingClaimResponse>(response, cancellationToken);
    }

    public async Task<ConnectorPairingStatusResponse> GetStatusAsync(
        ConnectorOptions options,
        string claimId,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(
            BuildStatusUri(options, claimId),
            cancellationToken);

        response.EnsureSuccessStatusCode();

        return await ReadJsonAsync<ConnectorPairingStatusResponse>(response, cancellationToken);
    }

    public async Task<ConnectorPairingStatusResponse> CompletePairingAsync(
        ConnectorOptions options,
        string pairingCode,
        IReadOnlyCollection<string> capabilities,
        TimeSpan pollInterval,
        CancellationToken cancellationToken)
    {
        var claim = await ClaimAsync(options, pairingCode, capabilities, cancellationToken);

        while (!cancellationToken.IsCancellationRequested)
        {
            var status = await GetStatusAsync(options, claim.ClaimId, cancellationToken);

            // Status strings are compared ordinally and case-sensitively; any value other than
            // confirmed, expired or canceled waits pollInterval and asks again.
            if (string.Equals(status.Status, "confirmed", StringComparison.Ordinal))
            {
                ApplyConfirmedPairing(options, status);
                return status;
            }

            if (string.Equals(status.Status, "expired", StringComparison.Ordinal) ||
                string.Equals(status.Status, "canceled", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Connector pairing ended with status '{status.Status}'.");
            }

            // Cancellation during the delay throws at once; the throw after the loop covers a
            // token that is cancelled between checks.
            await Task.Delay(pollInterval, cancellationToken);
        }

        throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Needs both a connection and a non-blank token and throws before touching options otherwise,
    /// so options are never left half updated.
    /// </summary>
    public static void ApplyConfirmedPairing(ConnectorOptions options, ConnectorPairingStatusResponse status)
    {
        if (status.Connection is null || string.IsNullOrWhiteSpace(status.ConnectorToken))
        {
            throw new InvalidOperationException("Confirmed pairing response did not include connector credentials.");
        }

        options.AccountId = status.Connection.AccountId;
        options.ConnectionId = status.Connection.ConnectionId;
        options.ConnectorToken = status.ConnectorToken;
        options.Region = status.Connection.Region;
        options.ConnectorType = status.Connection.ConnectorType;
        options.DisplayName = status.Connection.DisplayName;
    }

    /// <summary>
    /// A JSON null body becomes an InvalidOperationException naming the expected type; malformed
    /// JSON surfaces as the serializer's own exception.
    /// </summary>
    private async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        return await response.Content.ReadFromJsonAsync<T>(_serializerOptions, cancellationToken)
            ?? throw new InvalidOperationException($"Response body was not a valid {typeof(T).Name} payload.");
    }
}

public sealed record ConnectorPairingClaimRequest(
    string PairingCode,
    string Region,
    string ConnectorType,
    string MachineId,
    string AppVersion,
    string? SdkVersion,
    IReadOnlyCollection<string> Capabilities);

public sealed record ConnectorPairingClaimResponse(
    string PairingId,
    string ClaimId,
    string Status,
    string DisplayName,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Connection and ConnectorToken are only required once Status is confirmed.
/// </summary>
public sealed record ConnectorPairingStatusResponse(
    string Status,
    DateTimeOffset ExpiresAt,
    ConnectorPairingConnection? Connection,
    string? ConnectorToken);
