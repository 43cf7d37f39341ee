/*
 * Defines the durable connector wire protocol: one shared JSON options instance, checks of which
 * operations and resources each edition supports, and a parser for incoming server messages. Parse
 * checks the UTF-8 size, requires protocol version 2 and a type field, then deserializes the root
 * into the concrete record for that type. Ready and Request messages also go through the private
 * Validate overloads, which enforce ranges and payload shapes and throw JsonException on any
 * violation. Serialize writes any message by its runtime type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RensaRia.Adapter.Abstractions;

namespace RensaRia.Connector.Common;

/// <summary>
/// Acknowledges a change batch for one connection; Parse maps the ChangesAck message type to this
/// record.
/// </summary>
public sealed record ResourceChangesAckDto(string ConnectionId, string BatchId)
    : DurableMessageDto
{
    public override DurableMessageType Type => DurableMessageType.ChangesAck;
}

public static class DurableProtocol
{
    public const string Subprotocol = "rensaria.v2+json";
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes. Parse measures the UTF-8 encoded size rather than the
    /// character count, so multi-byte characters count more than once.
    /// </summary>
    public const int MaxMessageBytes = 1024 * 1024;
    public static readonly DurableOperation[] ReadOperations =
    [
        DurableOperation.CompanyGet,
        DurableOperation.CustomersList,
        DurableOperation.ItemsList
    ];
    /// <summary>
    /// Holds every defined operation value; Validate for Ready uses its length as the upper bound
    /// on how many operations a single binding may list.
    /// </summary>
    public static readonly DurableOperation[] Operations = Enum.GetValues<DurableOperation>();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. Disallow makes any JSON
    /// property without a matching member fail deserialization, so an unexpected field in a message
    /// or payload raises JsonException.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new WireEnumConverter<DurableMessageType>(), new WireEnumConverter<DurableOperation>(),
            new WireEnumConverter<ConnectorEdition>(), new WireEnumConverter<DurableProtocolError>(),
            new WireEnumConverter<UkResource>(), new WireEnumConverter<UkAction>(),
            new WireEnumConverter<UsResource>(), new WireEnumConverter<UsAction>(),
            new WireEnumConverter<ConnectorFeature>(), new WireEnumConverter<ResourceChangeType>(),
            new WireEnumConverter<SageResource>() }
    };

    /// <summary>
    /// Only the six create, update and delete operations count as mutations; list, get and the
    /// shared read operations return false.
    /// </summary>
    public static bool IsMutation(DurableOperation operation) => operation is
        DurableOperation.UkCreate or DurableOperation.UkUpdate or DurableOperation.UkDelete or
        DurableOperation.UsCreate or DurableOperation.UsUpdate or DurableOperation.UsDelete;

    /// <summary>
    /// UK operations need the UK edition and US operations need US, so UsGet with UK returns false.
    /// The shared reads and InfoGet accept any defined edition, and any other operation returns
    /// false.
    /// </summary>
    public static bool SupportsEdition(DurableOperation operation,
        ConnectorEdition edition) => operation switch
        {
            DurableOperation.UkList or DurableOperation.UkGet or DurableOperation.UkCreate or
                DurableOperation.UkUpdate or DurableOperation.UkDelete =>
                edition == ConnectorEdition.UK,
            DurableOperation.UsList or DurableOperation.UsGet or DurableOperation.UsCreate or
                DurableOperation.UsUpdate or DurableOperation.UsDelete =>
                edition == ConnectorEdition.US,
            DurableOperation.CompanyGet or DurableOperation.CustomersList or
                DurableOperation.ItemsList or DurableOperation.InfoGet =>
                Enum.IsDefined(edition),
            _ => false
        };

    /// <summary>
    /// Maps the resource across by name through ToString. Enum.TryParse also accepts numeric text,
    /// so an undefined SageResource value that prints as digits would parse, and IsDefined rejects
    /// it.
    /// </summary>
    public static bool SupportsResource(SageResource resource,
        ConnectorEdition edition) => edition switch
        {
            ConnectorEdition.UK =>
                Enum.TryParse<UkResource>(resource.ToString(), out var item) &&
                Enum.IsDefined(item),
            ConnectorEdition.US =>
                Enum.TryParse<UsResource>(resource.ToString(), out var item) &&
                Enum.IsDefined(item),
            _ => false
        };

    /// <summary>
    /// Passing message.GetType() makes the serializer write the derived record's properties,
    /// including its overridden Type, instead of only the base type's members.
    /// </summary>
    public static string Serialize(DurableMessageDto message) =>
        JsonSerializer.Serialize(message, message.GetType(), Json);

    public static DurableMessageDto Parse(string json)
    {
        // The size check runs before JsonDocument.Parse, so an oversized message is rejected
        // without being parsed.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxMessageBytes)
        {
            throw new JsonException("Message is too large.");
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The root must be an object whose "v" is a number that fits in Int32 and equals 2, and it
        // must have a "type" property; the type value is read later through the shared options and
        // their converters.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("v", out var protocol) ||
            protocol.ValueKind != JsonValueKind.Number ||
            !protocol.TryGetInt32(out var version) || version != 2 ||
            !root.TryGetProperty("type", out var type))
        {
            throw new JsonException("Unsupported connector protocol.");
        }

        // Only Ready and Request carry extra checks. Acks, errors and heartbeats are returned after
        // shape checks alone. Any other type is not expected from the server and throws.
        return JsonSerializer.Deserialize<DurableMessageType>(type, Json) switch
        {
            DurableMessageType.Ready =>
                Validate(JsonSerializer.Deserialize<ReadyMessageDto>(root, Json)!),
            DurableMessageType.Request =>
                Validate(JsonSerializer.Deserialize<DurableCommandDto>(root, Json)!),
            DurableMessageType.ResultAck =>
                JsonSerializer.Deserialize<ResultAckMessageDto>(root, Json)!,
            DurableMessageType.ChangesAck =>
                JsonSerializer.Deserialize<ResourceChangesAckDto>(root, Json)!,
            DurableMessageType.Error =>
                JsonSerializer.Deserialize<ProtocolErrorMessageDto>(root, Json)!,
            DurableMessageType.Heartbeat =>
                JsonSerializer.Deserialize<HeartbeatMessageDto>(root, Json)!,
            _ => throw new JsonException("Unexpected server message.")
        };
    }

    /// <summary>
    /// Every ID must parse as a GUID. CompanyId must be non-blank and at most 128 characters, the
    /// payload must be a JSON object, the deadline must lie in 1..253402300799999, and the
    /// operation must match the edition. Edition-specific payload rules follow.
    /// </summary>
    private static DurableCommandDto Validate(DurableCommandDto command)
    {
        if (!Guid.TryParse(command.ConnectionId, out _) ||
            !Guid.TryParse(command.JobId, out _) ||
            !Guid.TryParse(command.AttemptId, out _) ||
            string.IsNullOrWhiteSpace(command.CompanyId) || command.CompanyId.Length > 128 ||
            command.Payload.ValueKind != JsonValueKind.Object ||
            command.DeadlineUnixMs is <= 0 or > 253402300799999L ||
            !SupportsEdition(command.Operation, command.Edition))
            throw new JsonException("Invalid command identity.");

        if (command.Operation is DurableOperation.UkList or DurableOperation.UkGet or
            DurableOperation.UkCreate or DurableOperation.UkUpdate or DurableOperation.UkDelete)
        {
            // Deserializing the payload under the shared options rejects unknown fields. Omitted
            // limit and offset take the record defaults of 25 and 0, so non-list commands still
            // pass the range checks.
            var uk = JsonSerializer.Deserialize<UkResourceCommandDto>(
                command.Payload, Json) ?? throw new JsonException("UK payload required.");
            // Each check tests for the property, not its value. "id" must appear exactly for Get,
            // Update and Delete, and "data" exactly for Create and Update. For example, UkDelete
            // with a "data" field compares false != true and throws. An "id" of null counts as
            // present and then fails the empty check.
            if (!command.Payload.TryGetProperty("resource", out _) ||
                uk.Limit is < 1 or > 100 || uk.Offset is < 0 or > 1000000 ||
                ((command.Operation == DurableOperation.UkGet ||
                  command.Operation is DurableOperation.UkUpdate
                      or DurableOperation.UkDelete) !=
                 command.Payload.TryGetProperty("id", out _)) ||
                (command.Payload.TryGetProperty("id", out _) &&
                 (string.IsNullOrEmpty(uk.Id) || uk.Id.Length > 256)) ||
                ((command.Operation is DurableOperation.UkCreate
                      or DurableOperation.UkUpdate) !=
                 command.Payload.TryGetProperty("data", out _)) ||
                (command.Payload.TryGetProperty("data", out _) &&
                 uk.Data is not { Count: > 0 }) ||
                ((command.Operation != DurableOperation.UkList) &&
                 (command.Payload.TryGetProperty("limit", out _) ||
                  command.Payload.TryGetProperty("offset", out _))))
                throw new JsonException("Invalid UK resource command.");
            return command;
        }
        if (command.Operation is DurableOperation.UsList or DurableOperation.UsGet or
            DurableOperation.UsCreate or DurableOperation.UsUpdate or DurableOperation.UsDelete)
        {
            var us = JsonSerializer.Deserialize<UsResourceCommandDto>(
                command.Payload, Json) ?? throw new JsonException("US payload required.");
            // Same rules as the UK branch, except that a present id must be a GUID in hyphenated
            // "D" form.
            if (!command.Payload.TryGetProperty("resource", out _) ||
                us.Limit is < 1 or > 100 || us.Offset is < 0 or > 1000000 ||
                ((command.Operation == DurableOperation.UsGet ||
                  command.Operation is DurableOperation.UsUpdate
                      or DurableOperation.UsDelete) !=
                 command.Payload.TryGetProperty("id", out _)) ||
                (command.Payload.TryGetProperty("id", out _) &&
                 !Guid.TryParseExact(us.Id, "D", out _)) ||
                ((command.Operation is DurableOperation.UsCreate
                      or DurableOperation.UsUpdate) !=
                 command.Payload.TryGetProperty("data", out _)) ||
                (command.Payload.TryGetProperty("data", out _) &&
                 us.Data is not { Count: > 0 }) ||
                ((command.Operation != DurableOperation.UsList) &&
                 (command.Payload.TryGetProperty("limit", out _) ||
                  command.Payload.TryGetProperty("offset", out _))))
                throw new JsonException("Invalid US resource command.");
            return command;
        }
        // The remaining operations, the shared reads and InfoGet, may carry only integer "limit"
        // (1..1000) and "offset" (0..1,000,000). InfoGet rejects both, so its payload must be
        // empty. For example, {"limit":500} passes for CustomersList but throws for InfoGet.
        foreach (var property in command.Payload.EnumerateObject())
        {
            if (property.Name is "limit" or "offset")
            {
                if (property.Value.ValueKind != JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out var value) ||
                    command.Operation is DurableOperation.InfoGet ||
                    (property.Name == "limit"
                        ? value is < 1 or > 1000
                        : value is < 0 or > 1000000))
                {
                    throw new JsonException("Invalid pagination.");
                }

                continue;
            }

            // Any property name other than limit or offset is rejected.
            throw new JsonException("Invalid pagination.");
        }
        return command;
    }

    /// <summary>
    /// Heartbeat must be exactly 20000 ms, with at most 32 connections. Each binding needs a
    /// "D"-form GUID, a non-blank CompanyId of up to 128 characters, and 1..Operations.Length
    /// operations. Change polling, when set, needs 1..24 resources and an interval of 60, 300 or
    /// 900 seconds. It also requires the edition's list operation (UsList for any edition other
    /// than UK) and only resources that edition supports.
    /// </summary>
    private static ReadyMessageDto Validate(ReadyMessageDto ready)
    {
        if (ready.HeartbeatMs != 20000 || ready.Connections is null ||
            ready.Connections.Count > 32 ||
            ready.Connections.Any(binding => binding is null ||
                !Guid.TryParseExact(binding.ConnectionId, "D", out _) ||
                string.IsNullOrWhiteSpace(binding.CompanyId) ||
                binding.CompanyId.Length > 128 || binding.Operations is null ||
                binding.Operations.Count < 1 || binding.Operations.Count > Operations.Length ||
                binding.ChangePolling is { } polling && (
                    polling.Resources is null or { Count: < 1 or > 24 } ||
                    polling.IntervalSeconds is not (60 or 300 or 900) ||
                    !binding.Operations.Contains(binding.Edition == ConnectorEdition.UK
                        ? DurableOperation.UkList
                        : DurableOperation.UsList) || polling.Resources.Any(resource =>
                        !SupportsResource(resource, binding.Edition)))))
            throw new JsonException("Invalid connection permissions.");
        return ready;
    }
}

public sealed record ResourceSnapshotDto(string Identity, string SchemaVersion,
    IReadOnlyDictionary<string, string> Records, long Sequence = 0);

/// <summary>
/// The Limit and Offset defaults apply when the payload omits them, which is what lets Get, Create,
/// Update and Delete payloads pass the 1..100 and 0..1,000,000 range checks.
/// </summary>
public sealed record UkResourceCommandDto(UkResource Resource, string? Id = null,
    Dictionary<string, JsonElement>? Data = null, int Limit = 25, int Offset = 0);

public sealed record UkResourcePageDto(
    IReadOnlyList<Dictionary<string, object?>> Data, int? NextOffset);
