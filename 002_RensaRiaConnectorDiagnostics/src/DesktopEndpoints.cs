using System.Security.Cryptography;
using System.Text;

namespace RensaRia.Connector.Diagnostics;

internal static class DesktopEndpoints
{
    public const string Issuer = "https://auth.connector.example/realms/desktop-connect";
    public const string DeviceIssuer = "urn:boost:sage:installation";
    public const string ClientId = "your-client-id";
    public const string Api = "https://connector-api.example";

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
    /// A redirect is returned rather than followed, so EnsureSuccessStatusCode treats it as a
    /// failure.
    /// </summary>
    public static HttpClient CreateHttpClient() => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
}
