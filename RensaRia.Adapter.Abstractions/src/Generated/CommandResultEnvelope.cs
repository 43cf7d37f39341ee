/*
 * Immutable positional record for a finished command: identifiers, a string Outcome, an optional
 * raw JSON Payload kept as JsonElement, an optional IntegrationError, queue depth, and completion
 * and send times.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Adapter.Abstractions.Generated;

public sealed record CommandResultEnvelope(
    string Type,
    string SchemaVersion,
    string MessageId,
    string CorrelationId,
    string AccountId,
    string ConnectionId,
    string Outcome,
    JsonElement? Payload,
    IntegrationError? Error,
    int QueueDepth,
    DateTimeOffset CompletedAt,
    DateTimeOffset SentAt);
