/*
 * Request body carrying a setup code; ProjectId is left out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace RensaRia.Connector.Diagnostics;

internal sealed record InspectPairingRequestDto(string SetupCode, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ProjectId);
