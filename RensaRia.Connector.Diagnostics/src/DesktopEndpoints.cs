using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace RensaRia.Connector.Diagnostics;

internal static class DesktopEndpoints
{
    /// <summary>
    /// The environment variable RENSARIA_CLOUD_URL, when set, replaces the .example hosts of the
    /// issuer, the API, the pairing service and the portal; unset, they stay as they are.
    /// </summary>
    public static readonly string? CloudUrl = Environment.GetEnvironmentVariable("RENSARIA_CLOUD_URL") is { Length: > 0 } url
        ? url.TrimEnd('/')
        : null;
    public static readonly string Issuer = (CloudUrl ?? "https://auth.connector.example") + "/realms/desktop-connect";
    public const string DeviceIssuer = "urn:boost:sage:installation";
    public const string ClientId = "your-client-id";
    public static readonly string Api = CloudUrl ?? "https://connector-api.example";
    public static readonly string PairingService = CloudUrl ?? "https://pairing-service.example";

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Boost",
        DesktopBranding.Current.StorageName);

    /// <summary>
    /// Always 64 lowercase hex characters, the form Store accepts; the same subject gives a
    /// different id under another Issuer or Api.
    /// </summary>
    public static string IdentityId(string subject) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{Issuer}\n{subject}\n{Api}")))
        .ToLowerInvariant();

    /// <summary>
    /// Opens an address in the desktop browser. Mono cannot open one through the shell, so off
    /// Windows the desktop's opener is run.
    /// </summary>
    public static void OpenBrowser(string url) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", $"\"{url}\"") { UseShellExecute = false }
        : new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// A redirect is returned rather than followed, so EnsureSuccessStatusCode treats it as a
    /// failure.
    /// </summary>
    public static HttpClient CreateHttpClient() => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
}
