/*
 * Keeps the access and refresh tokens of one saved login in a per-login file under the data
 * directory and renews them on demand. GetAsync reads the stored tokens, returns them while they
 * stay valid, and otherwise refreshes through either the pairing service or the login's OpenID
 * Connect issuer before writing the result back. SignOutAsync revokes the session remotely and
 * then deletes the file. Refreshes and non-pairing sign-outs for one login id run one at a time
 * through a semaphore shared by all providers of that id.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace RensaRia.Connector.Diagnostics;

internal sealed record NativeTokensDto(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt);

internal sealed record NativeSignInResultDto(
    SavedLogin Login,
    NativeTokensDto Tokens);

/// <summary>
/// Mirrors the JSON token response from both refresh endpoints; any field may be missing, so
/// GetAsync checks them before use.
/// </summary>
internal sealed record OAuthTokenResponseDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("access_token")] string? AccessToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("id_token")] string? IdToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires_in")] int ExpiresIn);

internal sealed class NativeTokenProvider : IDisposable
{
    private SavedLogin login;
    /// <summary>
    /// Static and keyed by login id, so separate provider instances for the same login share one
    /// lock and never refresh at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RefreshLocks = new();
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refresh;
    private readonly ProtectedFileStore _store;

    public NativeTokenProvider(SavedLogin login)
    {
        this.login = login;
        _http = DesktopEndpoints.CreateHttpClient();
        _refresh = RefreshLocks.GetOrAdd(this.login.Id, _ => new(1, 1));
        _store = Store(this.login.Id);
    }

    internal static ProtectedFileStore Store(string id)
    {
        // Accepts only 64 hex characters, the length IdentityId yields from a SHA-256 hash, so the
        // id cannot carry separators or dots into the combined path.
        if (id.Length != 64 || id.Any(character => !Uri.IsHexDigit(character))) throw new ArgumentException("Invalid login.");
        return new(Path.Combine(DesktopEndpoints.DataDirectory, "identities", id, "tokens.bin"));
    }

    public async Task<NativeTokensDto> GetAsync(CancellationToken cancellationToken)
    {
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            // A missing token file leaves nothing to refresh with, so the caller must sign in
            // again.
            var tokens = _store.Read<NativeTokensDto>() ?? throw new UnauthorizedAccessException("Sign in again.");
            // Sixty seconds of headroom: a token expiring 30 seconds from now already counts as
            // expired and is refreshed, so it does not lapse mid-request.
            if (tokens.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(60)) return tokens;
            using var response = login.Authentication == NativeAuthentication.Pairing
                ? await _http.PostAsJsonAsync($"{login.BaseUrl.TrimEnd('/')}/connector/v2/pairing/token", new RefreshDeviceRequestDto(tokens.RefreshToken), cancellationToken)
                : await _http.PostAsync($"{login.Issuer}/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = DesktopEndpoints.ClientId,
                    ["refresh_token"] = tokens.RefreshToken,
                }), cancellationToken);
            // A 400 or 401 means the refresh token was rejected and is reported as a lost session;
            // other failures surface as HttpRequestException from EnsureSuccessStatusCode.
            if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Sign in again.");
            response.EnsureSuccessStatusCode();
            var token = await response.Content.ReadFromJsonAsync<OAuthTokenResponseDto>(cancellationToken)
                ?? throw new InvalidDataException("No token response.");
            if (string.IsNullOrEmpty(token.AccessToken) || token.ExpiresIn <= 0)
                throw new InvalidDataException("Invalid token response.");
            // Keeps the old refresh token when the response carries none; expiry is computed
            // locally, so expires_in 300 gives now plus five minutes.
            tokens = new(token.AccessToken, token.RefreshToken ?? tokens.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn));
            _store.Write(tokens);
            return tokens;
        }
        finally { _refresh.Release(); }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // Pairing sign-out first needs a valid access token to authorize the revoke call; GetAsync
        // takes the lock itself, so it is not taken here.
        if (login.Authentication == NativeAuthentication.Pairing)
        {
            // The local tokens are deleted even when the token fetch or the revoke call throws.
            try
            {
                var tokens = await GetAsync(cancellationToken);
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{login.BaseUrl.TrimEnd('/')}/connector/v2/{login.InstallationId}/revoke");
                request.Headers.Authorization = new("Bearer", tokens.AccessToken);
                using var response = await _http.SendAsync(request, cancellationToken);
                response.EnsureSuccessStatusCode();
            }
            finally { _store.Delete(); }
            return;
        }
        // Holding the lock keeps a concurrent refresh from writing tokens back around the
        // deletion.
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            var tokens = _store.Read<NativeTokensDto>();
            // With no stored tokens there is nothing to revoke, and only the deletion runs.
            if (tokens is not null)
            {
                using var response = await _http.PostAsync($"{login.Issuer}/protocol/openid-connect/revoke", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = DesktopEndpoints.ClientId,
                    ["token"] = tokens.RefreshToken,
                    ["token_type_hint"] = "refresh_token",
                }), cancellationToken);
                response.EnsureSuccessStatusCode();
            }
        }
        finally
        {
            // The nested finally releases the lock even if deleting the file throws.
            try { _store.Delete(); }
            finally { _refresh.Release(); }
        }
    }

    public void Dispose() => _http.Dispose();
}
