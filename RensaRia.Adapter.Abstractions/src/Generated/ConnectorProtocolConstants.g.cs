namespace RensaRia.Adapter.Abstractions.Generated;

public static class ConnectorProtocolConstants
{
    public const string SchemaVersion = "2026-04-17";
    public const string WebSocketSubprotocol = "rensaria.v1+json";
    public const int HeartbeatIntervalMs = 30000;
    public const int MaxMessageBytes = 1048576;
}
