/*
 * Declares immutable positional records for three connector messages: a hello carrying identity,
 * capabilities and operations, a ready reply pointing back to an earlier message, and a heartbeat
 * reporting queue depth.
 */
using System;
using System.Collections.Generic;

namespace RensaRia.Adapter.Abstractions.Generated;

/// <summary>
/// Account and connection ids are nullable only here. Record equality compares the collection
/// members by reference, not by content.
/// </summary>
public sealed record ConnectorHelloEnvelope(
    string Type,
    string SchemaVersion,
    string MessageId,
    string? AccountId,
    string? ConnectionId,
    string ConnectorType,
    string Region,
    string MachineId,
    string AppVersion,
    string SdkVersion,
    IReadOnlyCollection<string> Capabilities,
    IReadOnlyCollection<string> SupportedOperations,
    DateTimeOffset SentAt);

/// <summary>
/// ReplyToMessageId carries the MessageId of the message being answered.
/// </summary>
public sealed record ConnectorReadyEnvelope(
    string Type,
    string SchemaVersion,
    string MessageId,
    string ReplyToMessageId,
    string AccountId,
    string ConnectionId,
    IReadOnlyCollection<string> AcceptedOperations,
    int HeartbeatIntervalMs,
    int MaxMessageBytes,
    DateTimeOffset SentAt);

public sealed record ConnectorHeartbeatEnvelope(
    string Type,
    string SchemaVersion,
    string MessageId,
    string AccountId,
    string ConnectionId,
    DateTimeOffset SentAt,
    int QueueDepth,
    string? SdkVersion,
    string? AppVersion,
    string MachineId,
    IReadOnlyCollection<string> Capabilities);
