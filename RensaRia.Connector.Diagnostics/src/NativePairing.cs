/*
 * Pairs this desktop connector with an app by turning a pasted connection code into a saved login,
 * an app connection and stored tokens. NormalizeCode accepts either a bare code or an https link
 * that carries the code in its fragment, and it checks the code's shape. InspectAsync asks the
 * pairing service for a preview of the code. ClaimAsync then claims the code using that preview.
 * Both calls reject a code whose project differs from the branded project. ClaimAsync keeps a
 * pending registration on disk, keyed by a hash of the code, so a retry with the same code reuses
 * the same installation id and secret.
 */
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using RensaRia.Connector.Common;
namespace RensaRia.Connector.Diagnostics;

internal sealed record NativePairingResultDto(SavedLogin Login, SavedAppConnection Connection);
internal static class NativePairing
{
    internal static string NormalizeCode(string input)
    {
        string code = input.Trim();
        if (Uri.TryCreate(code, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            code = Uri.UnescapeDataString(uri.Fragment.TrimStart('#').Split('&').FirstOrDefault(part => part.StartsWith("code=", StringComparison.Ordinal))?[5..] ?? "");
        // The pattern is anchored: "st_sage_", then a lowercase GUID in D form, an underscore and
        // 64 lowercase hex characters. Uppercase hex is not accepted.
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^st_sage_[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}_[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Paste the connection code from your app.");
        return code;
    }
    public static async Task<SetupPreviewDto> InspectAsync(string code, CancellationToken cancellationToken)
    {
        string projectId = DesktopBranding.Current.ProjectId;
        using var http = DesktopEndpoints.CreateHttpClient();
        using var response = await http.PostAsJsonAsync(
            $"{DesktopEndpoints.PairingService}/connector/v2/pairing/inspect",
            new InspectPairingRequestDto(code, projectId),
            DurableProtocol.Json, cancellationToken);
        // A 403 is turned into a wrong-app message here, because EnsureSuccessStatusCode would
        // otherwise throw a generic error for it.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException("This code is not for this app. Open a new connection link in your app.");
        response.EnsureSuccessStatusCode();
        var value = await response.Content.ReadFromJsonAsync<NativePairingPreviewDto>(DurableProtocol.Json, cancellationToken) ?? throw new InvalidDataException();
        // The project id in the reply is checked again, even though the request already named the
        // branded project.
        ValidateProject(value.ProjectId, projectId);
        if (value.State is NativePairingState.Expired or NativePairingState.Used || string.IsNullOrWhiteSpace(value.Name))
            throw new InvalidOperationException("Get a new connection code from your app.");
        return new SetupPreviewDto(value.Name, value.Name, value.Operations, value.ProjectId);
    }
    internal static void ValidateProject(string projectId, string? brandedProjectId)
    {
        // A null branded id skips only the equality check. The id must still parse as a D-format
        // GUID such as "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
        if (!Guid.TryParseExact(projectId, "D", out _) || (brandedProjectId is not null && projectId != brandedProjectId))
            throw new InvalidOperationException("This code is not for this app. Open a new connection link in your app.");
    }
    public static async Task<NativePairingResultDto> ClaimAsync(NativePairingClaimDto request, CancellationToken cancellationToken)
    {
        var (code, company, preview) = request;
        ValidateProject(preview.ProjectId, DesktopBranding.Current.ProjectId);
        var projectId = preview.ProjectId;
        // The code itself is never written to disk. Only its lowercase SHA-256 hex is kept, so
        // that a retry with the same code can be recognised.
        var codeHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code))).ToLowerInvariant();
        var registrationStore = new ProtectedFileStore(Path.Combine(DesktopEndpoints.DataDirectory, "pending-pairing.bin"));
        var registration = registrationStore.Read<PairingRegistrationDto>();
        // A missing file or a different code gets a fresh registration: a new installation id and
        // a 64-character hex secret made from 32 random bytes. It is saved before the claim
        // request, so a retry after a failed request sends the same values.
        if (registration is null || registration.CodeHash != codeHash)
        {
            registration = new PairingRegistrationDto(codeHash, company.Id, company.Edition, Guid.NewGuid().ToString("D"), Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
            registrationStore.Write(registration);
        }
        // This check can only fail for a reused registration, meaning the same code is retried
        // with a different company or edition.
        if (registration.CompanyId != company.Id || registration.Edition != company.Edition)
            throw new InvalidOperationException("This code was used with another Sage company. Get a new code to change companies.");
        using var http = DesktopEndpoints.CreateHttpClient();
        using var response = await http.PostAsJsonAsync(
            $"{DesktopEndpoints.PairingService}/connector/v2/pairing/claim",
            new ClaimPairingRequestDto(code, projectId, registration.InstallationId, company.Id, company.Edition, registration.Secret),
            DurableProtocol.Json, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Get a new connection code from your app.");
        response.EnsureSuccessStatusCode();
        var claim = await response.Content.ReadFromJsonAsync<ClaimedPairingDto>(DurableProtocol.Json, cancellationToken) ?? throw new InvalidDataException();
        // The reply must name the same company and edition, give a positive token lifetime and
        // carry both tokens.
        if (claim.Connection.CompanyId != company.Id || claim.Connection.Edition != company.Edition || claim.Tokens.ExpiresIn <= 0 || string.IsNullOrEmpty(claim.Tokens.AccessToken) || string.IsNullOrEmpty(claim.Tokens.RefreshToken))
            throw new InvalidDataException("Connection did not match.");
        // The id is a SHA-256 hex of "<projectId>\n<installationId>". Repeated claims from one
        // installation for one project therefore give the same id.
        var connectionId = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{projectId}\n{registration.InstallationId}"))).ToLowerInvariant();
        var login = new SavedLogin(connectionId, DesktopEndpoints.DeviceIssuer, projectId, preview.ProjectName, DesktopEndpoints.PairingService)
        {
            Authentication = NativeAuthentication.Pairing,
            InstallationId = registration.InstallationId,
        };
        var provider = NativeTokenProvider.Store(connectionId);
        // Expiry is based on the local UTC clock when the reply arrives. For example, an ExpiresIn
        // of 3600 means now plus one hour.
        provider.Write(new NativeTokensDto(claim.Tokens.AccessToken, claim.Tokens.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(claim.Tokens.ExpiresIn)));
        return new NativePairingResultDto(login, new SavedAppConnection(connectionId, claim.Connection.ConnectionId, company.Id, company.DisplayName));
    }
}
