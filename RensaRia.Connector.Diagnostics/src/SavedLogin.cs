namespace RensaRia.Connector.Diagnostics;

internal enum NativeAuthentication
{
    Keycloak,
    Pairing
}

/// <summary>
/// One signed-in account or paired app. Id names its token store, so it is the 64-hex form
/// NativeTokenProvider.Store accepts.
/// </summary>
internal sealed record SavedLogin(
    string Id,
    string Issuer,
    string Subject,
    string DisplayName,
    string BaseUrl)
{
    public NativeAuthentication Authentication { get; init; } = NativeAuthentication.Keycloak;

    /// <summary>
    /// Set for pairing logins; others use the settings-wide installation id.
    /// </summary>
    public string? InstallationId { get; init; }

    public override string ToString() => DisplayName;
}

/// <summary>
/// A cloud connection of one login, bound to one saved company.
/// </summary>
internal sealed record SavedAppConnection(
    string LoginId,
    string ConnectionId,
    string CompanyId,
    string DisplayName);
