using System.Collections.Generic;



using System.Text.Json.Serialization;



namespace RensaRia.Connector.Common;



/// <summary>

/// Change-feed configuration sent by the cloud (server → connector).

/// Top-level field inside <see cref="ConnectionBindingDto"/>; optional

/// (null when change-feed is not enabled for this connection).

/// </summary>

public sealed record ChangePollingDto(

    IReadOnlyList<SageResource> Resources,

    int IntervalSeconds);



/// <summary>

/// One Sage environment exposed through this connector to the cloud.

/// A connector can host multiple bindings — each with its own

/// operations and (optionally) change-feed configuration.

/// </summary>

/// <param name="ConnectionId">Cloud-issued unique id for this environment.</param>

/// <param name="CompanyId">Logical company identifier.</param>

/// <param name="Edition">Sage edition matching the translation profile.</param>

/// <param name="Operations">Operations the cloud may invoke on this environment.</param>

/// <param name="ChangePolling">Change-feed config (null when disabled).</param>

public sealed record ConnectionBindingDto(

    string ConnectionId,

    string CompanyId,

    ConnectorEdition Edition,

    IReadOnlyList<DurableOperation> Operations,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ChangePollingDto ChangePolling = null)

;



/// <summary>

/// Server → connector reply to the hello frame: heartbeat interval and

/// the environments bound to this connector.

/// </summary>

public sealed record ReadyMessageDto(

    int HeartbeatMs,

    IReadOnlyList<ConnectionBindingDto> Connections)

    : DurableMessageDto

{

    /// <summary>
    /// HeartbeatMs is in milliseconds while ChangePollingDto.IntervalSeconds is in seconds, so a
    /// 30-second beat is 30000 here but 30 there. A ChangePolling of null is omitted from each
    /// binding's JSON rather than written. Commands are matched to a binding by ConnectionId.
    /// </summary>
    public override DurableMessageType Type => DurableMessageType.Ready;

}
