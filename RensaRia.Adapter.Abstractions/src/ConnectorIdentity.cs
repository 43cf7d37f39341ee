namespace RensaRia.Adapter.Abstractions;

/// <summary>Identity of a connector connection: account, connection, connector type, region and display name.</summary>
public sealed record ConnectorIdentity(
    string AccountId,
    string ConnectionId,
    string ConnectorType,
    SageRegion Region,
    string DisplayName);
