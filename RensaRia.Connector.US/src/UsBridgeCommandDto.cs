/*
 * Carries one bridge operation with an optional limit and JSON payload.
 */
using System.Text.Json;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

internal sealed record UsBridgeCommandDto(
    UsBridgeOperation Operation,
    int? Limit = null,
    JsonElement? Payload = null);
