// Stand-in for the sign-in provider (an OpenID Connect realm) that the desktop app signs in
// with, served by the cloud stand-in under /realms/desktop-connect so that the issuer is
// <base>/realms/desktop-connect when RENSARIA_CLOUD_URL=<base>. There is no login page: auth
// redirects at once to the app's loopback redirect_uri with a code for the one configured user
// (setting SignInEmail). It also holds the tokens that the v2 API (CloudV2.cs) accepts.
//   GET  /realms/desktop-connect/.well-known/openid-configuration
//   GET  /realms/desktop-connect/protocol/openid-connect/certs   (the RS256 key made at start)
//   GET  /realms/desktop-connect/protocol/openid-connect/auth    (code flow, PKCE S256 required)
//   POST /realms/desktop-connect/protocol/openid-connect/token   (authorization_code, refresh_token)
//   POST /realms/desktop-connect/protocol/openid-connect/revoke  (ends the token's session)
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace RensaRia.Stubs.Cloud;

/// <summary>
/// One sign-in (a user's) or one pairing (an installation's): its refresh token and the access
/// tokens issued from it. Revoking it ends both.
/// </summary>
public sealed class TokenSession(string subject, string? installationId)
{
    public string Subject { get; } = subject;
    /// <summary>Set for device sessions made by a pairing claim; null for signed-in users.</summary>
    public string? InstallationId { get; } = installationId;
    public string RefreshToken { get; } = StubTokens.NewSecret();
    public bool Revoked { get; set; }
}

/// <summary>Opaque bearer tokens the stand-in issues and checks.</summary>
public static class StubTokens
{
    public static int AccessSeconds { get; set; } = 300;
    private static readonly ConcurrentDictionary<string, (TokenSession Session, DateTimeOffset ExpiresAt)> Access = new();
    private static readonly ConcurrentDictionary<string, TokenSession> Refresh = new();

    /// <summary>Raised after a session is revoked, so open sockets of it can be closed.</summary>
    public static event Action<TokenSession>? Revoked;

    public static string NewSecret() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    public static TokenSession Start(string subject, string? installationId = null)
    {
        var session = new TokenSession(subject, installationId);
        Refresh[session.RefreshToken] = session;
        return session;
    }

    public static string IssueAccess(TokenSession session)
    {
        var token = NewSecret();
        Access[token] = (session, DateTimeOffset.UtcNow.AddSeconds(AccessSeconds));
        return token;
    }

    /// <summary>The OAuth token response (snake_case names) for a new access token.</summary>
    public static Dictionary<string, object> Response(TokenSession session) => new()
    {
        ["access_token"] = IssueAccess(session),
        ["refresh_token"] = session.RefreshToken,
        ["expires_in"] = AccessSeconds,
        ["token_type"] = "Bearer",
    };

    public static TokenSession? FromRefresh(string? token) =>
        token is not null && Refresh.TryGetValue(token, out var session) && !session.Revoked ? session : null;

    public static TokenSession? FromAccess(string? token) =>
        token is not null && Access.TryGetValue(token, out var entry) && !entry.Session.Revoked && entry.ExpiresAt > DateTimeOffset.UtcNow
            ? entry.Session : null;

    public static TokenSession? FromBearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? FromAccess(header[7..].Trim()) : null;
    }

    public static void Revoke(TokenSession session)
    {
        session.Revoked = true;
        Refresh.TryRemove(session.RefreshToken, out _);
        Revoked?.Invoke(session);
    }

    /// <summary>Ends every device session of an installation (used when it is revoked).</summary>
    public static void RevokeInstallation(string installationId)
    {
        foreach (var session in Refresh.Values.Where(session => session.InstallationId == installationId).ToArray())
        {
            Revoke(session);
        }
    }
}

public static class SignIn
{
    private sealed record AuthCode(string ClientId, string RedirectUri, string Challenge, string? Nonce, DateTimeOffset ExpiresAt);

    public static void MapSignIn(this WebApplication app)
    {
        const string realm = "/realms/desktop-connect";
        var clientId = app.Configuration.GetValue("ClientId", "your-client-id")!;
        var email = app.Configuration.GetValue("SignInEmail", "user@example.test")!;
        // A stable subject for the configured user, in the GUID form the provider gives.
        var subject = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(email))[..16]).ToString("D");
        StubTokens.AccessSeconds = app.Configuration.GetValue("AccessTokenSeconds", 300);
        var rsa = RSA.Create(2048);
        var key = new RsaSecurityKey(rsa) { KeyId = Guid.NewGuid().ToString("N") };
        var codes = new ConcurrentDictionary<string, AuthCode>();

        // The issuer is this stand-in's own address as the caller reached it.
        static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}{realm}";

        app.MapGet(realm + "/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/protocol/openid-connect/auth",
                ["token_endpoint"] = issuer + "/protocol/openid-connect/token",
                ["revocation_endpoint"] = issuer + "/protocol/openid-connect/revoke",
                ["jwks_uri"] = issuer + "/protocol/openid-connect/certs",
                ["response_types_supported"] = new[] { "code" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access" },
            });
        });

        app.MapGet(realm + "/protocol/openid-connect/certs", () =>
        {
            var parameters = rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kid = key.KeyId, kty = "RSA", use = "sig", alg = "RS256", n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) },
                },
            });
        });

        app.MapGet(realm + "/protocol/openid-connect/auth", (HttpRequest request) =>
        {
            var query = request.Query;
            string redirect = query["redirect_uri"].ToString(), state = query["state"].ToString();
            // Only a loopback http address of the app is a place to send a code to.
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttp || !target.IsLoopback)
            {
                return Results.BadRequest("Invalid redirect_uri.");
            }

            if (query["client_id"] != clientId || query["response_type"] != "code" || string.IsNullOrEmpty(state)
                || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]))
            {
                return Results.BadRequest("Invalid authorization request.");
            }

            var code = StubTokens.NewSecret();
            codes[code] = new AuthCode(clientId, redirect, query["code_challenge"].ToString(), query["nonce"].ToString(), DateTimeOffset.UtcNow.AddMinutes(1));
            var back = new UriBuilder(target) { Query = $"state={Uri.EscapeDataString(state)}&code={Uri.EscapeDataString(code)}" };
            return Results.Redirect(back.Uri.AbsoluteUri);
        });

        app.MapPost(realm + "/protocol/openid-connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: (int)HttpStatusCode.Unauthorized);
            }

            if (form["grant_type"] == "refresh_token")
            {
                var refreshed = StubTokens.FromRefresh(form["refresh_token"]);
                return refreshed is null
                    ? Results.Json(new { error = "invalid_grant" }, statusCode: (int)HttpStatusCode.BadRequest)
                    : Results.Json(StubTokens.Response(refreshed));
            }

            // A code is good once, within a minute, for the same redirect and the verifier whose
            // SHA-256 is the challenge.
            if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var code)
                || code.ExpiresAt < DateTimeOffset.UtcNow || form["redirect_uri"] != code.RedirectUri
                || Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != code.Challenge)
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: (int)HttpStatusCode.BadRequest);
            }

            var session = StubTokens.Start(subject);
            var claims = new Dictionary<string, object> { ["sub"] = subject, ["email"] = email, ["preferred_username"] = email, ["azp"] = clientId };
            if (!string.IsNullOrEmpty(code.Nonce))
            {
                claims["nonce"] = code.Nonce;
            }

            var tokens = StubTokens.Response(session);
            tokens["id_token"] = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer(request),
                Audience = clientId,
                Claims = claims,
                IssuedAt = DateTime.UtcNow,
                Expires = DateTime.UtcNow.AddSeconds(StubTokens.AccessSeconds),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });
            tokens["scope"] = "openid profile email offline_access";
            return Results.Json(tokens);
        });

        // Either token of a session ends the whole session; an unknown token is not an error.
        app.MapPost(realm + "/protocol/openid-connect/revoke", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: (int)HttpStatusCode.Unauthorized);
            }

            var token = form["token"].ToString();
            if ((StubTokens.FromRefresh(token) ?? StubTokens.FromAccess(token)) is { } session)
            {
                StubTokens.Revoke(session);
            }

            return Results.Ok();
        });
    }
}
