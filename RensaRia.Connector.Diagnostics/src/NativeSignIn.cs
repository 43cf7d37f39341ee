/*
 * Runs a browser-based OpenID Connect authorization-code sign-in with PKCE and returns the saved
 * login plus its tokens. ConnectAsync opens a one-shot HTTP listener on a loopback port, sends the
 * browser to the issuer's authorize endpoint, and waits in ReceiveCode for the redirect. ParseCode
 * checks the returned state before the code is used. The code is then exchanged for tokens, and
 * the ID token is validated against the issuer's published signing keys and the nonce. The state
 * and nonce generated at the start are the only secrets shared between these steps, and
 * FixedEquals compares both in constant time.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace RensaRia.Connector.Diagnostics;

internal static class NativeSignIn
{
    /// <summary>
    /// The listener must be started before the authorize URL is built because the redirect URI
    /// carries its port. The code exchange must reuse exactly the same redirect and verifier.
    /// Failures surface as exceptions: HTTP errors, DesktopSignInException for missing tokens,
    /// nonce or subject, and token-validation exceptions from the handler.
    /// </summary>
    public static async Task<NativeSignInResultDto> ConnectAsync(CancellationToken cancellationToken)
    {
        using var http = DesktopEndpoints.CreateHttpClient();
        // Port 0 lets the operating system pick a free port, which is then read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // net48's TcpListener is not IDisposable; disposing its socket closes it the same way.
        using var listenerSocket = listener.Server;
        var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        // Thirty-two random bytes encode to 43 unpadded base64url characters; the state is echoed
        // back on the redirect, while the nonce comes back inside the ID token.
        var state = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var nonce = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        // Forty-eight random bytes give a 64-character verifier, within the PKCE length range of
        // 43 to 128.
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(48));
        // The S256 challenge is the base64url SHA-256 of the verifier's ASCII bytes, which is
        // always 43 characters; only the verifier, sent later, proves possession.
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // FormUrlEncodedContent is used only to percent-encode the parameters into a query string.
        var query = await new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = DesktopEndpoints.ClientId,
            ["response_type"] = "code",
            ["redirect_uri"] = redirect,
            ["scope"] = "openid profile email offline_access",
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["prompt"] = "select_account",
        }).ReadAsStringAsync(cancellationToken);
        DesktopEndpoints.OpenBrowser($"{DesktopEndpoints.Issuer}/protocol/openid-connect/auth?{query}");

        var code = await ReceiveCode(listener, state, cancellationToken);
        using var response = await http.PostAsync($"{DesktopEndpoints.Issuer}/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = DesktopEndpoints.ClientId,
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["code_verifier"] = verifier,
        }), cancellationToken);
        response.EnsureSuccessStatusCode();
        var tokens = await response.Content.ReadFromJsonAsync<OAuthTokenResponseDto>(cancellationToken)
            ?? throw new InvalidDataException("No token response.");
        // All three tokens and a positive lifetime are required; without a refresh token, which
        // the offline_access scope asks for, the login could not be renewed later.
        if (string.IsNullOrEmpty(tokens.AccessToken) || string.IsNullOrEmpty(tokens.RefreshToken) || string.IsNullOrEmpty(tokens.IdToken) || tokens.ExpiresIn <= 0)
        {
            throw new DesktopSignInException("Sign-in did not return offline access.");
        }
        // The signing keys come from the issuer's discovery document through the same HttpClient;
        // HTTPS is enforced only when the issuer itself is an https URL.
        var configuration = await new ConfigurationManager<OpenIdConnectConfiguration>(
            $"{DesktopEndpoints.Issuer}/.well-known/openid-configuration",
            new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever(http) { RequireHttps = DesktopEndpoints.Issuer.StartsWith("https:", StringComparison.Ordinal) }).GetConfigurationAsync(cancellationToken);
        // MapInboundClaims is false so claims keep their raw JWT names, which the lookups of
        // nonce, sub, email and preferred_username below rely on.
        var identity = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(tokens.IdToken, new TokenValidationParameters
        {
            ValidIssuer = DesktopEndpoints.Issuer,
            ValidAudience = DesktopEndpoints.ClientId,
            IssuerSigningKeys = configuration.SigningKeys,
            ValidAlgorithms = ["RS256"],
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            RequireExpirationTime = true,
            RequireSignedTokens = true,
            ClockSkew = TimeSpan.FromSeconds(30),
        }, out _);
        // A missing nonce claim yields null, which FixedEquals treats as a mismatch.
        if (!FixedEquals(identity.FindFirst("nonce")?.Value, nonce))
        {
            throw new DesktopSignInException("Sign-in response did not match this window.");
        }
        var subject = identity.FindFirst("sub")?.Value ?? throw new DesktopSignInException("Sign-in has no user.");
        // The display name falls back from email to preferred_username to a fixed label.
        var displayName = identity.FindFirst("email")?.Value ?? identity.FindFirst("preferred_username")?.Value ?? "Ledgerbridge account";
        // Expiry is counted from now, after validation, so ExpiresIn 300 yields a time five
        // minutes after this line runs.
        return new(
            new SavedLogin(DesktopEndpoints.IdentityId(subject), DesktopEndpoints.Issuer, subject, displayName, DesktopEndpoints.Api),
            new NativeTokensDto(tokens.AccessToken, tokens.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn)));
    }

    /// <summary>
    /// Returns null for anything that is not a well-formed callback carrying the expected state.
    /// Example: "/?code=abc&amp;state=xyz" with expected state "xyz" gives "abc".
    /// </summary>
    internal static string? ParseCode(string target, string expectedState)
    {
        if (!target.StartsWith("/?", StringComparison.Ordinal) || target.Length > 4_096)
        {
            return null;
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each pair must contain '=' and each key may appear only once, so "/?state=a&state=b" or
        // a bare "/?flag" yields null.
        foreach (var pair in target[2..].Split('&'))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2 || !values.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1])))
            {
                return null;
            }
        }
        // The state check comes first, so a code is never returned from a request whose state
        // differs; codes must be 1 to 2,048 characters.
        return !values.TryGetValue("state", out var state) || !FixedEquals(state, expectedState)
            || !values.TryGetValue("code", out var code) || code.Length is < 1 or > 2_048
            ? null : code;
    }

    /// <summary>
    /// FixedTimeEquals returns false at once for different lengths and otherwise compares every
    /// byte.
    /// </summary>
    private static bool FixedEquals(string? left, string right) =>
        left is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// Serves loopback connections one at a time until one carries a valid code. Every request gets
    /// a plain-text reply, 400 for anything rejected, so stray requests are answered and the loop
    /// keeps waiting.
    /// </summary>
    private static async Task<string> ReceiveCode(TcpListener listener, string state, CancellationToken cancellationToken)
    {
        while (true)
        {
            // Waiting for a connection is outside the try, so cancellation here ends the sign-in
            // instead of being retried.
            using var client = await listener.AcceptTcpClientAsync().WaitAsync(cancellationToken);
            using var abort = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each connection gets five seconds to send its request line and receive the reply, so
            // a silent client cannot stall the sign-in.
            abort.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                using var stream = client.GetStream();
                var bytes = new List<byte>();
                var one = new byte[1];
                // Reading stops at the first line feed or 4,096 bytes; only the request line is
                // needed, and headers are never read.
                while (bytes.Count < 4_096 && await stream.ReadAsync(one, abort.Token) != 0)
                {
                    bytes.Add(one[0]);
                    if (one[0] == 10)
                    {
                        break;
                    }
                }
                // A request line such as "GET /?code=abc&state=xyz HTTP/1.1" splits into exactly
                // three parts, the target being the second.
                var request = Encoding.ASCII.GetString(bytes.ToArray()).Trim().Split(' ');
                var code = request.Length == 3 && request[0] == "GET" ? ParseCode(request[1], state) : null;
                var status = code is null ? "Sign-in could not be verified. Return to Ledgerbridge and try again." : "You can return to Ledgerbridge.";
                var body = Encoding.UTF8.GetBytes(status);
                var head = $"HTTP/1.1 {(code is null ? "400 Bad Request" : "200 OK")}\r\n" +
                    "Content-Type: text/plain; charset=utf-8\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "Referrer-Policy: no-referrer\r\n" +
                    $"Content-Length: {body.Length}\r\n" +
                    "Connection: close\r\n" +
                    "\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), abort.Token);
                await stream.WriteAsync(body, abort.Token);
                if (code is not null)
                {
                    return code;
                }
            }
            catch (Exception failure)
            {
                // A per-connection timeout or an I/O error drops that client and waits for the
                // next; cancellation of the caller's token, or any other failure, is rethrown.
                if (failure is OperationCanceledException && !cancellationToken.IsCancellationRequested || failure is IOException)
                {
                    continue;
                }
                throw;
            }
        }
    }
}
