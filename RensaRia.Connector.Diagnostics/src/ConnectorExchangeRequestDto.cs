using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Wire DTO for a connector message exchange. Each element of the
/// `messages` array is carried verbatim as a `JsonElement`, so any
/// message shape deserializes without this type knowing about it.
/// </summary>
internal sealed record ConnectorExchangeRequestDto(
    [property: JsonPropertyName("messages")]
    JsonElement[] Messages);

/// <summary>
/// Same "messages" shape as the request, so each returned message stays a raw JsonElement whatever
/// its structure.
/// </summary>
internal sealed record ConnectorExchangeResponseDto(
    [property: JsonPropertyName("messages")]
    JsonElement[] Messages);
