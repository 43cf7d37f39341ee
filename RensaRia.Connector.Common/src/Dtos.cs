/*
 * Immutable records for a durable messaging protocol: job results with a success flag, optional
 * JSON payload and error, acknowledgements keyed by connection, job and attempt IDs, protocol
 * errors that can name a delivery, and batches of resource changes. Each message record derives
 * from DurableMessageDto and overrides Type with its own fixed discriminator.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace RensaRia.Connector.Common;

public sealed record DurableErrorDto(string Code, string Message);

public sealed record ResultMessageDto(
    string ConnectionId,
    string JobId,
    string AttemptId,
    bool Success,
    JsonElement? Payload,
    DurableErrorDto Error,
    double SdkMs) : DurableMessageDto
{
    public override DurableMessageType Type => DurableMessageType.Result;
}

/// <summary>
/// Carries the same three identifiers as ResultMessageDto but no outcome data.
/// </summary>
public sealed record ResultAckMessageDto(
    string ConnectionId,
    string JobId,
    string AttemptId) : DurableMessageDto
{
    public override DurableMessageType Type => DurableMessageType.ResultAck;
}

public sealed record DeliveryIdentityDto(string ConnectionId, string JobId, string AttemptId);

/// <summary>
/// Delivery defaults to null, so an error need not refer to a specific delivery.
/// </summary>
public sealed record ProtocolErrorMessageDto(
    DurableProtocolError Code,
    string Message,
    DeliveryIdentityDto Delivery = null) : DurableMessageDto
{
    public override DurableMessageType Type => DurableMessageType.Error;
}

/// <summary>
/// Not a message by itself; it appears as an element of ResourceChangesDto.Events.
/// </summary>
public sealed record ResourceChangeDto(
    string Id,
    ResourceChangeType Type,
    SageResource Resource,
    string RecordId,
    string Revision,
    long ObservedAt);

public sealed record ResourceChangesDto(
    string ConnectionId,
    string BatchId,
    IReadOnlyList<ResourceChangeDto> Events) : DurableMessageDto
{
    public override DurableMessageType Type => DurableMessageType.Changes;
}
