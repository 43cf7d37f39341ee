/*
 * Immutable records describe the data exchanged during native pairing: a claimed code with its
 * company and setup preview, a project preview, a registration, a claim request, device tokens,
 * and the claimed connection with those tokens.
 */
using System.Text.Json.Serialization;
using RensaRia.Connector.Common;
namespace RensaRia.Connector.Diagnostics;
internal sealed record NativePairingClaimDto(string Code, SavedCompany Company, SetupPreviewDto Preview);
internal sealed record NativePairingPreviewDto(
    string ProjectId,
    string Name,
    string? Icon,
    NativePairingState State,
    long ExpiresAt,
    IReadOnlyList<DurableOperation> Operations,
    string? ReturnUrl,
    string? DownloadUrl);
internal sealed record PairingRegistrationDto(
    string CodeHash,
    string CompanyId,
    ConnectorEdition Edition,
    string InstallationId,
    string Secret);
internal sealed record ClaimPairingRequestDto(
    string SetupCode,
    string ProjectId,
    string InstallationId,
    string CompanyId,
    ConnectorEdition Edition,
    string RegistrationSecret);
/// <summary>
/// The attributes bind each property to a snake_case JSON key, such as access_token, so
/// System.Text.Json reads and writes those names rather than the property names.
/// </summary>
internal sealed record NativeDeviceTokensDto(
    [property: JsonPropertyName("access_token")]
    string AccessToken,
    [property: JsonPropertyName("refresh_token")]
    string RefreshToken,
    [property: JsonPropertyName("expires_in")]
    int ExpiresIn,
    [property: JsonPropertyName("token_type")]
    NativeDeviceTokenType TokenType);
/// <summary>
/// Groups the claimed connection with its device tokens as one result.
/// </summary>
internal sealed record ClaimedPairingDto(
    ClaimedConnectionDto Connection,
    NativeDeviceTokensDto Tokens);
