/*
 * Shared connector vocabulary: enums for editions, features, connection states, activity outcomes
 * and message types, many members tagged with a WireValue string, plus immutable data records for
 * UK and US resources, commands and info, kept as parallel shapes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RensaRia.Connector.Common;

public enum ConnectorEdition
{
    [WireValue("sage50-uk")]
    UK,

    [WireValue("sage50-us")]
    US,
}

/// <summary>
/// Unlike the edition, feature and message-type enums, these members carry no WireValue attribute.
/// </summary>
public enum ActivityOutcome
{
    Running,
    Completed,
    Failed,
    DeliveryPending,
}

public enum ConnectorFeature
{
    [WireValue("changes.v1")]
    Changes,

    [WireValue("changes.us.v1")]
    UsChanges,
}

public enum CloudConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    SignInRequired,
}

/// <summary>
/// WireValue strings group by prefix (connector, command, resource, protocol); ResultAck and
/// ChangesAck answer Result and Changes.
/// </summary>
public enum DurableMessageType
{
    [WireValue("connector.hello")]
    Hello,

    [WireValue("connector.ready")]
    Ready,

    [WireValue("connector.heartbeat")]
    Heartbeat,

    [WireValue("command.request")]
    Request,

    [WireValue("command.accepted")]
    Accepted,

    [WireValue("command.result")]
    Result,

    [WireValue("command.result_ack")]
    ResultAck,

    [WireValue("resource.changes")]
    Changes,

    [WireValue("resource.changes_ack")]
    ChangesAck,

    [WireValue("protocol.error")]
    Error,
}

//
// DTOs
//

#region UK

public sealed record UkDeletedRecordDto(
    string Id,
    bool Deleted = true);

public sealed record UkResourceCapabilityDto(
    UkResource Resource,
    IReadOnlyList<UkAction> Operations);

/// <summary>
/// Unlike UsInfoDto, this carries SdoVersion and an integer ProgramType instead of ApiVersion.
/// </summary>
public sealed record UkInfoDto(
    string Edition,
    string SageVersion,
    string SdoVersion,
    string SchemaVersion,
    int ProgramType,
    IReadOnlyList<UkResourceCapabilityDto> Resources);

#endregion UK

#region US

/// <summary>
/// When omitted, Limit is 25, Offset 0, and Id and Data null; Data maps field names to raw JSON
/// values.
/// </summary>
public sealed record UsResourceCommandDto(
    UsResource Resource,
    string? Id = null,
    Dictionary<string, JsonElement>? Data = null,
    int Limit = 25,
    int Offset = 0);

public sealed record UsResourceExecutionDto(
    UsAction Action,
    UsResourceCommandDto Command);

public sealed record UsResourceCapabilityDto(
    UsResource Resource,
    IReadOnlyList<UsAction> Operations);

public sealed record UsInfoDto(
    string Edition,
    string SageVersion,
    string ApiVersion,
    string SchemaVersion,
    IReadOnlyList<UsResourceCapabilityDto> Resources);
#endregion US
