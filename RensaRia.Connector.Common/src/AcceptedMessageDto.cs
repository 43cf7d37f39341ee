namespace RensaRia.Connector.Common;



/// <summary>

/// Connector → server: "I received your Request, I'm starting execution."

/// Transport-level acknowledgement — NOT a business result.

/// <para>

/// Lets the cloud switch from the short transport-level timeout to the

/// long business-level one before the in-flight call completes.

/// </para>

/// <para>

/// No <see cref="ResultMessageDto"/> is issued at the Accepted

/// stage — the Result to the same <c>AttemptId</c> arrives later.

/// </para>

/// <para>

/// All three correlation fields must match the triggering Request —

/// the receiver uses <c>(JobId, AttemptId)</c> as the lookup key.

/// </para>

/// </summary>

public sealed record AcceptedMessageDto(

    string ConnectionId,

    string JobId,

    string AttemptId)

    : DurableMessageDto

{

    /// <summary>
    /// A retry gets a new AttemptId, so its Accepted is keyed apart from earlier attempts of the
    /// same JobId. This frame carries no outcome.
    /// </summary>
    public override DurableMessageType Type => DurableMessageType.Accepted;

}
