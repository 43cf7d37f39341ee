using System.Collections.Generic;

using System.Text.Json.Serialization;



namespace RensaRia.Connector.Common;



/// <summary>

/// First WebSocket frame sent by the connector right after connection.

/// Declares version, capabilities and startup status.

/// </summary>

public sealed record HelloMessageDto(

    string AppVersion,

    IReadOnlyList<DurableOperation> Operations,

    IReadOnlyList<ConnectorFeature> Features = null)

    : DurableMessageDto

{

    /// <summary>
    /// Redeclared so the attribute lands on the property: a null Features is left out of the JSON
    /// entirely rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public IReadOnlyList<ConnectorFeature> Features { get; init; } = Features;



    /// <summary>
    /// Fixed per record type, so every hello frame reports Hello.
    /// </summary>
    public override DurableMessageType Type => DurableMessageType.Hello;

}
