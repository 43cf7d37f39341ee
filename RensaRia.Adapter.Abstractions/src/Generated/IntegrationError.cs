/*
 * Describes an integration failure as an immutable record mapped to camelCase JSON names, carrying
 * a Message beside a separate UserFacingMessage and a Retryable flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Adapter.Abstractions.Generated;

/// <summary>
/// HttpStatusCode is a plain int, unlike the nullable Code and RequestId; Details keeps any extra
/// values as raw JsonElement entries keyed by name.
/// </summary>
public sealed record IntegrationError(
        [property: JsonPropertyName("message")]
        string Message,
        [property: JsonPropertyName("userFacingMessage")]
        string UserFacingMessage,
        [property: JsonPropertyName("type")]
        string Type,
        [property: JsonPropertyName("code")]
        string? Code,
        [property: JsonPropertyName("httpStatusCode")]
        int HttpStatusCode,
        [property: JsonPropertyName("requestId")]
        string? RequestId,
        [property: JsonPropertyName("integrationCode")]
        string? IntegrationCode,
        [property: JsonPropertyName("retryable")]
        bool Retryable,
        [property: JsonPropertyName("correlationId")]
        string? CorrelationId,
        [property: JsonPropertyName("details")]
        IReadOnlyDictionary<string, JsonElement>? Details);
