/*
 * Defines the JSON shape of a command request as an immutable record whose properties map to
 * camelCase JSON names through System.Text.Json attributes, so reading and writing it needs no
 * naming policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Adapter.Abstractions.Generated;

/// <summary>
/// Payload stays a raw JsonElement, so an operation-specific body passes through without a typed
/// model; Region, Payload and IdempotencyKey are the only nullable members.
/// </summary>
public sealed record CommandRequestEnvelope(
        [property: JsonPropertyName("type")]
        string Type,
        [property: JsonPropertyName("schemaVersion")]
        string SchemaVersion,
        [property: JsonPropertyName("messageId")]
        string MessageId,
        [property: JsonPropertyName("correlationId")]
        string CorrelationId,
        [property: JsonPropertyName("accountId")]
        string AccountId,
        [property: JsonPropertyName("connectionId")]
        string ConnectionId,
        [property: JsonPropertyName("region")]
        string? Region,
        [property: JsonPropertyName("connectorType")]
        string ConnectorType,
        [property: JsonPropertyName("operation")]
        string Operation,
        [property: JsonPropertyName("payload")]
        JsonElement? Payload,
        [property: JsonPropertyName("timeoutMs")]
        int TimeoutMs,
        [property: JsonPropertyName("idempotencyKey")]
        string? IdempotencyKey,
        [property: JsonPropertyName("sentAt")]
        DateTimeOffset SentAt);
