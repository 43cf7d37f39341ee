/*
 * Immutable positional record for an accepted command: message, correlation, account and
 * connection identifiers, acceptance and send times, and queue depth, compared by value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Adapter.Abstractions.Generated;

public sealed record CommandAcceptedEnvelope(
    string Type,
    string SchemaVersion,
    string MessageId,
    string CorrelationId,
    string AccountId,
    string ConnectionId,
    DateTimeOffset AcceptedAt,
    int QueueDepth,
    DateTimeOffset SentAt);
