namespace RensaRia.Connector.Common;



/// <summary>

/// Periodic heartbeat sent in both directions. Receipt proves

/// the peer is alive.

/// </summary>

public sealed record HeartbeatMessageDto : DurableMessageDto

{

    /// <summary>
    /// Heartbeat carries no fields; this Type value is its whole content.
    /// </summary>
    public override DurableMessageType Type => DurableMessageType.Heartbeat;

}
