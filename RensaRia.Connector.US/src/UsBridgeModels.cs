/*
 * Immutable records for bridge messages: an id, a snapshot request for one resource, and an
 * operation request with an optional limit, company fields and a raw JSON payload.
 */
using System.Text.Json;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

internal sealed record UsBridgeIdDto(string Id);

internal sealed record UsBridgeSnapshotRequestDto(UsResource Resource);

internal sealed record UsBridgeRequestDto(
    UsBridgeOperation Operation,
    int? Limit,
    string? ApplicationId,
    string? CompanyPath,
    string? CompanyName,
    string? ApiDirectory,
    JsonElement? Payload);
