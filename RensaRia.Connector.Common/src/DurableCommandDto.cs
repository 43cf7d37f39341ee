using System.Text.Json;



namespace RensaRia.Connector.Common;



/// <summary>

/// Per-message envelope for a command from the cloud. Binds together

/// <see cref="ConnectionId"/> (which company/environment) and the operation

/// payload.

/// </summary>

/// <param name="ConnectionId">Target environment (from the envelope, NOT from the body).</param>

/// <param name="JobId">Correlation id across the whole pipeline.</param>

/// <param name="AttemptId">New for every retry.</param>

/// <param name="CompanyId">

/// Cloud ↔ connector agreement (log correlation / backup), compared with

/// the binding registered under <see cref="ConnectionId"/> in

/// <see cref="ReadyMessageDto.Connections"/>.

/// </param>

/// <param name="Edition">From <see cref="ReadyMessageDto"/>; forwarded by the connector.</param>

/// <param name="Operation">Operation index — matches profile + inventory.</param>

/// <param name="Payload">Raw operation domain JSON. JsonElement for lazy parsing.</param>

/// <param name="DeadlineUnixMs">

/// Unix epoch ms cap for the whole job including retries.

/// </param>

public sealed record DurableCommandDto(

    string ConnectionId,

    string JobId,

    string AttemptId,

    string CompanyId,

    ConnectorEdition Edition,

    DurableOperation Operation,

    JsonElement Payload,

    long DeadlineUnixMs)

    : DurableMessageDto

{

    /// <summary>
    /// The wire type is Request, not a Command value. DeadlineUnixMs is a long because epoch
    /// milliseconds exceed the int range. It caps every attempt of the JobId, so a retry gets a new
    /// AttemptId but not a new deadline.
    /// </summary>
    public override DurableMessageType Type => DurableMessageType.Request;

}
