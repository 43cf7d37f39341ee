/*
 * Immutable positional record for an error message with no correlation id: ReplyToMessageId may be
 * null, while Error is declared non-nullable.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Adapter.Abstractions.Generated;

public sealed record ProtocolErrorEnvelope(
    string Type,
    string SchemaVersion,
    string MessageId,
    string AccountId,
    string ConnectionId,
    DateTimeOffset SentAt,
    string? ReplyToMessageId,
    IntegrationError Error);
