/*
 * Executes UK commands against the engine's object model. Each operation borrows the workspace
 * from the connection manager, creates a record object for the resource, walks it record by record
 * and turns the rows into JSON payloads. Lists page by position. Gets and writes find their record
 * by a linear scan on the first key. Writes are validated against the catalog before any field is
 * set. ExecuteAsync turns every exception into a failed ExecutionResult with a code and status,
 * while ReadSnapshot lets exceptions propagate.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RensaRia.Adapter.Abstractions;
using RensaRia.Adapter.Abstractions.Generated;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.UK;

/// <summary>
/// The request carries its own cancellation token alongside the resource.
/// </summary>
public sealed record UkSnapshotRequestDto(
    UkResource Resource,
    CancellationToken CancellationToken);

/// <summary>
/// Runs every UK command inside one workspace call. Records are read with one SdoFieldReader per
/// record object, moved from first to last; fields come from the catalog of the workspace's major.
/// </summary>
public sealed class UkSage50Adapter : ISageRegionAdapter
{
    /// <summary>
    /// Name of the engine object that holds the company record, read by company.get, info.get and
    /// the snapshot stamp.
    /// </summary>
    private const string CompanyObject = "CompanyData";
    private readonly ISdoConnectionManager _connection;
    private readonly ILogger<UkSage50Adapter> _logger;

    /// <summary>
    /// Used for every success payload and for snapshot hashing, so UkResource and UkAction always
    /// appear as their wire texts.
    /// </summary>
    private static readonly JsonSerializerOptions ResultJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new WireEnumConverter<UkResource>(), new WireEnumConverter<UkAction>() }
    };

    /// <summary>
    /// Unknown properties are rejected, so a misspelled field fails as a validation error instead
    /// of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions ResourceJson = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        Converters = { new WireEnumConverter<UkResource>() }
    };

    public UkSage50Adapter(ISdoConnectionManager connection, ILogger<UkSage50Adapter> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public string ConnectorType => "sage50-uk";

    public SageRegion Region => SageRegion.UK;

    /// <summary>
    /// These are announced in hello and heartbeats. The worker checks incoming commands against
    /// SupportedOperations below.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } = ["company:read", "customers:read", "items:read"];

    public IReadOnlyCollection<string> SupportedOperations { get; } =
    [
        "company.get",
        "customers.list",
        "items.list",
        "info.get",
        "uk.list",
        "uk.get",
        "uk.create",
        "uk.update",
        "uk.delete"
    ];

    /// <summary>
    /// Runs the whole operation before returning, so the returned Task is always already complete
    /// and the caller's thread is blocked meanwhile.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(CommandRequestEnvelope command, CancellationToken cancellationToken)
    {
        try
        {
            // Both checks ignore case, so region 'UK' and type 'SAGE50-UK' pass.
            if (!string.Equals(command.Region, "uk", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(command.ConnectorType, ConnectorType, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(Failure(
                    $"Connector.UK cannot handle commands for region '{command.Region}' and connector type '{command.ConnectorType}'.", null));
            }

            // The uk.* operations need a resource command payload. A missing one throws
            // JsonException, which ResourceFailure turns into VALIDATION_ERROR.
            ExecutionResult result = command.Operation switch
            {
                "company.get" => Success(Use(GetCompany)),
                "customers.list" => ListRows(UkResource.Customers, "customers", row => new
                {
                    code = row["accountRef"],
                    name = row["name"],
                    email = row["eMail"],
                    phone = row["telephone"],
                    balance = row["balance"]
                }, command.Payload, cancellationToken),
                "items.list" => ListRows(UkResource.Items, "items", row => new
                {
                    sku = row["stockCode"],
                    description = row["description"],
                    salesPrice = row["salesPrice"],
                    quantityInStock = row["qtyInStock"],
                    unitOfSale = row["unitOfSale"]
                }, command.Payload, cancellationToken),
                "info.get" => Success(Use(GetInfo)),
                "uk.list" => Success(List(ReadResourceCommand(command.Payload), cancellationToken)),
                "uk.get" => Success(Get(ReadResourceCommand(command.Payload), cancellationToken)),
                "uk.create" => Success(Write(ReadResourceCommand(command.Payload), DurableOperation.UkCreate, cancellationToken)),
                "uk.update" => Success(Write(ReadResourceCommand(command.Payload), DurableOperation.UkUpdate, cancellationToken)),
                "uk.delete" => Success(Write(ReadResourceCommand(command.Payload), DurableOperation.UkDelete, cancellationToken)),
                _ => Failure($"Unknown operation: {command.Operation}", null)
            };
            return Task.FromResult(result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this command's own token is treated as cancellation. An
            // OperationCanceledException from elsewhere falls through to the general handler.
            return Task.FromResult(Failure("Operation canceled.", command.CorrelationId));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UK adapter operation {Operation} failed.", command.Operation);
            // Typed resource operations and info.get get specific codes and statuses. The other
            // operations only distinguish not-found (404) from everything else (400).
            if (command.Operation.StartsWith("uk.", StringComparison.Ordinal) || command.Operation == "info.get")
            {
                return Task.FromResult(ResourceFailure(ex, command.CorrelationId));
            }

            // For company.get and the two shared lists, a bad offset or a missing record is an
            // ordinary 400 unless the exception is KeyNotFoundException.
            return Task.FromResult(ex is KeyNotFoundException
                ? Error(ex.Message, "RESOURCE_NOT_FOUND", 404, command.CorrelationId)
                : Failure(ex.Message, command.CorrelationId));
        }
    }

    /// <summary>
    /// The shared lists answer {name: [row, ...]}, each row projected to the list's own fields.
    /// </summary>
    private ExecutionResult ListRows(UkResource resource, string name, Func<Dictionary<string, object?>, object> project,
        JsonElement? payload, CancellationToken cancellationToken)
    {
        // Only the page rows are kept and the next offset is dropped, so the shared lists do not
        // report whether more records follow.
        var rows = Use(workspace =>
            ReadPage(workspace, Definition(resource), ReadOffset(payload), ReadLimit(payload), cancellationToken).Data);
        return Success(new Dictionary<string, object> { [name] = rows.Select(project).ToList() });
    }

    /// <summary>
    /// A blank company name falls back to a fixed id text. The other values are taken from the
    /// company row as text, and a value that is not text becomes null.
    /// </summary>
    private static NeutralCompany GetCompany(object workspace)
    {
        var company = ReadCompany(workspace);
        var name = company["name"] as string;
        return new NeutralCompany(
            string.IsNullOrWhiteSpace(name) ? "sage50-uk-company" : name!,
            "sage50_company",
            null!,
            null!,
            null!,
            new NeutralResourceSource("sage50-uk", null!),
            name!,
            null!,
            (company["countryCode"] as string)!,
            (company["currencyCode"] as string)!,
            (company["financialYearStart"] as string)!);
    }

    private static UkInfoDto GetInfo(object workspace)
    {
        // The engine's version text, e.g. '28.0.1', selects both the catalog release and the major
        // used for field lists.
        string version = ((dynamic)workspace).Version;
        var major = Major(version);
        var company = ReadCompany(workspace);
        // A resource with no writable fields offers only list and get; any writable field offers
        // all five actions.
        return new UkInfoDto(
            "sage50-uk",
            SdoModelCatalog.Release(major),
            version,
            major.ToString(CultureInfo.InvariantCulture),
            Convert.ToInt32(company["programType"], CultureInfo.InvariantCulture),
            SdoModelCatalog.Resources.Select(resource => new UkResourceCapabilityDto(
                resource.Resource,
                resource.Writable.Length == 0
                    ? [UkAction.List, UkAction.Get]
                    : [UkAction.List, UkAction.Get, UkAction.Create, UkAction.Update, UkAction.Delete])).ToList());
    }

    private UkResourcePageDto List(UkResourceCommandDto command, CancellationToken cancellationToken) =>
        Use(workspace =>
            ReadPage(workspace, Definition(command.Resource), command.Offset, command.Limit, cancellationToken));

    private Dictionary<string, object?> Get(UkResourceCommandDto command, CancellationToken cancellationToken)
    {
        // The id is checked before the workspace is taken, so a missing id costs no engine call.
        var id = RequireId(command);
        return Use(workspace =>
            WithRecord(workspace, Definition(command.Resource), (record, reader) =>
            {
                Find((object)record, reader, Definition(command.Resource), id, cancellationToken);
                return reader.Read();
            }));
    }

    /// <summary>
    /// Create adds a record; update and delete first move to the record whose key is the id. A
    /// delete carries no data, so its key data is built from the id for ValidateWrite.
    /// </summary>
    private object Write(UkResourceCommandDto command, DurableOperation operation, CancellationToken cancellationToken)
    {
        var definition = Definition(command.Resource);
        // Delete gets Data with every key field set to the id as a JSON string, e.g. {key: "C001"}
        // for a one-key resource. That way ValidateWrite sees the same shape as for other writes.
        if (operation == DurableOperation.UkDelete)
        {
            command = command with
            {
                Data = definition.Keys.ToDictionary(
                    SdoModelCatalog.FieldName,
                    _ => JsonSerializer.SerializeToElement(RequireId(command)))
            };
        }

        return Use(workspace =>
        {
            // Validation uses the field list for the workspace's major, i.e. the fields this
            // engine version has.
            var fields = SdoModelCatalog.Fields(Major(workspace), definition.Object);
            Dictionary<string, object?> values;
            try
            {
                values = SdoModelCatalog.ValidateWrite(new SdoWriteValidationDto(definition, fields, operation, command));
            }
            catch (InvalidOperationException ex)
            {
                // A validation refusal surfaces as OPERATION_NOT_SUPPORTED with status 400.
                throw new NotSupportedException(ex.Message, ex);
            }

            return WithRecord(workspace, definition, (record, reader) =>
            {
                if (operation != DurableOperation.UkCreate)
                {
                    // Update and delete act on the record the scan stops at. A missing id throws
                    // KeyNotFoundException before anything is changed.
                    Find((object)record, reader, definition, RequireId(command), cancellationToken);
                }

                // Last cancellation point. After this, the change is made and nothing here undoes
                // it.
                cancellationToken.ThrowIfCancellationRequested();
                if (operation == DurableOperation.UkDelete)
                {
                    if (!(bool)record.Remove())
                    {
                        throw new SdoRefusedException("DELETE_NOT_ALLOWED", "Sage refused to delete the record.");
                    }

                    // Delete answers with the id only, not with the removed record.
                    return (object)new UkDeletedRecordDto(command.Id!);
                }

                if (operation == DurableOperation.UkCreate)
                {
                    record.AddNew();
                }
                else
                {
                    record.Edit();
                }

                // Each field is fetched by name and released right after its value is set. The
                // collection is released in finally, even when a set throws.
                var sdoFields = (ISdoFields)record.Fields;
                try
                {
                    foreach (var value in values)
                    {
                        object name = value.Key;
                        var field = sdoFields.Item(ref name);
                        field.Value = value.Value!;
                        SdoComObject.Release(field);
                    }
                }
                finally
                {
                    SdoComObject.Release(sdoFields);
                }

                // A false save maps to status 409: RESOURCE_EXISTS for a create and
                // SAVE_NOT_ALLOWED otherwise.
                if (!(bool)record.Update())
                {
                    throw new SdoRefusedException(
                        operation == DurableOperation.UkCreate ? "RESOURCE_EXISTS" : "SAVE_NOT_ALLOWED",
                        "Sage refused to save the record.");
                }

                // Answers with the row as read back from the record object after the save.
                return reader.Read();
            });
        });
    }

    /// <summary>
    /// Returns a snapshot only when two complete scans of the resource match and the company stamp
    /// is the same before and after them. Any difference throws instead of returning partial data.
    /// Every failure here surfaces as an exception and never as an ExecutionResult.
    /// </summary>
    public ResourceSnapshotDto ReadSnapshot(UkSnapshotRequestDto request)
    {
        // Rejects numbers cast to UkResource that name no member, before the workspace is taken.
        if (!Enum.IsDefined(request.Resource))
        {
            throw new ArgumentException("Unknown UK resource.");
        }

        request.CancellationToken.ThrowIfCancellationRequested();
        var definition = Definition(request.Resource);
        return Use(workspace =>
        {
            (string Identity, string SchemaVersion) ReadStamp()
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                var company = ReadCompany(workspace);
                var info = GetInfo(workspace);
                if (company["name"] is not string name || string.IsNullOrWhiteSpace(name) ||
                    string.IsNullOrWhiteSpace(info.SdoVersion) || string.IsNullOrWhiteSpace(info.SchemaVersion))
                {
                    throw new InvalidDataException("Sage returned no company identity or schema.");
                }

                // Identity is the prefix plus the company name, e.g. 'sage50-uk:Shop'. The schema
                // text joins three versions with '|', so a change in any of them changes the
                // stamp.
                return ($"sage50-uk:{name}", string.Join("|", info.SageVersion, info.SdoVersion, info.SchemaVersion));
            }

            SortedDictionary<string, string> Scan()
            {
                SortedDictionary<string, string> values = new(StringComparer.Ordinal);
                // Rows are keyed by the first key field read as text; any other key fields are not
                // part of the identity.
                var key = SdoModelCatalog.FieldName(definition.Keys[0]);
                WithRecord(workspace, definition, (record, reader) =>
                {
                    for (var more = (bool)record.MoveFirst(); more; more = (bool)record.MoveNext())
                    {
                        request.CancellationToken.ThrowIfCancellationRequested();
                        var row = reader.Read();
                        var id = Convert.ToString(row[key], CultureInfo.InvariantCulture);
                        // Throws at 100,000 records and on a blank or repeated id. Each row is
                        // hashed as it would be serialized in a result.
                        if (values.Count >= 100_000 || string.IsNullOrWhiteSpace(id) || !values.TryAdd(id!, RecordHash.Of(JsonSerializer.SerializeToElement(row, ResultJson))))
                        {
                            throw new InvalidDataException("Snapshot contains an invalid, duplicate or oversized record identity.");
                        }
                    }

                    // values is filled in place, so the outer return gives the same map after
                    // WithRecord has released the record object.
                    return values;
                });
                return values;
            }

            var stamp = ReadStamp();
            // Scans twice on purpose: a record that changes between the passes gives different
            // hashes, so a torn read is detected rather than returned.
            var first = Scan();
            var second = Scan();
            // Both maps are sorted ordinally, so SequenceEqual compares ids and hashes pair by
            // pair. A different stamp after the scans also counts as a change.
            if (!first.SequenceEqual(second) || ReadStamp() != stamp)
            {
                throw new InvalidDataException("Sage changed during the scan; retry the complete scan.");
            }

            return new ResourceSnapshotDto(stamp.Identity, stamp.SchemaVersion, second, 0L);
        });
    }

    /// <summary>
    /// The inverse of SdoModelCatalog.ValidateValue: text stays text, whole-number types become
    /// int, Double and Float become a decimal rounded to the field's places, Bit becomes bool and
    /// Date an ISO date. Equal native values always give equal results, since snapshots hash them.
    /// </summary>
    internal static object? NormalizeNativeValue(SdoFieldDto field, object? value)
    {
        // Null and DBNull both become null, whatever the field type.
        if (value is null || value is DBNull)
        {
            return null;
        }

        // E.g. DecimalPlaces 2 turns 12.345 into 12.34, because decimal.Round rounds halves to
        // even. Places outside 0 to 6 leave the value unrounded.
        return field.Type switch
        {
            SdoFieldType.String or SdoFieldType.Char => Convert.ToString(value, CultureInfo.InvariantCulture),
            SdoFieldType.TinyInt or SdoFieldType.SmallInt or SdoFieldType.Integer => Convert.ToInt32(value, CultureInfo.InvariantCulture),
            SdoFieldType.Double or SdoFieldType.Float => field.DecimalPlaces is >= 0 and <= 6
                ? decimal.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), field.DecimalPlaces)
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            SdoFieldType.Bit => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
            SdoFieldType.Date => Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => throw new InvalidDataException($"Unsupported field type for {SdoModelCatalog.FieldName(field.Name)}.")
        };
    }

    /// <summary>
    /// A resource with no catalog entry throws ArgumentException, which ResourceFailure maps to
    /// VALIDATION_ERROR.
    /// </summary>
    private static UkResourceDefinitionDto Definition(UkResource resource) =>
        SdoModelCatalog.Resources.SingleOrDefault(item => item.Resource == resource)
        ?? throw new ArgumentException("Unknown UK resource.");

    /// <summary>
    /// Needs at least major and minor, e.g. '28.0' gives 28; a lone '28' throws.
    /// </summary>
    private static int Major(string version) => Version.Parse(version).Major;

    private static int Major(object workspace) => Major((string)((dynamic)workspace).Version);

    /// <summary>
    /// Hands the workspace on as a plain object, so the helpers bind statically and reach the
    /// engine's members through dynamic only where they call them.
    /// </summary>
    private T Use<T>(Func<object, T> action) => _connection.UseWorkspace<T>(workspace => action((object)workspace));

    /// <summary>
    /// Creates the resource's record object and one reader over its catalog fields, and releases
    /// both when the action returns.
    /// </summary>
    private static T WithRecord<T>(object workspace, UkResourceDefinitionDto definition, Func<dynamic, SdoFieldReader, T> action) =>
        WithRecord(workspace, definition.Object, action);

    private static T WithRecord<T>(object workspace, string objectName, Func<dynamic, SdoFieldReader, T> action)
    {
        // Fields are chosen by the workspace's major, so one object name can read different
        // columns on different engine versions.
        var fields = SdoModelCatalog.Fields(Major(workspace), objectName);
        object record = ((dynamic)workspace).CreateObject(objectName);
        try
        {
            // The reader is disposed before the record object is released, and the record is
            // released even when the action throws.
            using var reader = new SdoFieldReader(new SdoReadRowDto(record, fields));
            return action(record, reader);
        }
        finally
        {
            SdoComObject.Release(record);
        }
    }

    /// <summary>
    /// Positions on the first record. An empty company object throws instead of returning empty
    /// data.
    /// </summary>
    private static Dictionary<string, object?> ReadCompany(object workspace) =>
        WithRecord(workspace, CompanyObject, (record, reader) =>
            (bool)record.MoveFirst() ? reader.Read() : throw new InvalidDataException("Sage returned no company record."));

    /// <summary>
    /// Moves from the first record, keeps the rows from offset up to limit, and gives the next
    /// offset only when another record follows. A null limit reads to the end.
    /// </summary>
    private static UkResourcePageDto ReadPage(object workspace, UkResourceDefinitionDto definition, int offset, int? limit, CancellationToken cancellationToken) =>
        WithRecord(workspace, definition, (record, reader) =>
        {
            var rows = new List<Dictionary<string, object?>>();
            var index = 0;
            // The index advances on every move, skipped records included.
            for (var more = (bool)record.MoveFirst(); more; more = (bool)record.MoveNext(), index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (index < offset)
                {
                    continue;
                }

                // The limit is checked before adding, so a full page returns only when another
                // record exists. Offset 2 and limit 2 over five records keep indexes 2 and 3 and
                // return next offset 4. Over four records the loop ends instead, and the next
                // offset is null.
                if (limit is { } size && rows.Count == size)
                {
                    return new UkResourcePageDto(rows, index);
                }

                rows.Add(reader.Read());
            }

            return new UkResourcePageDto(rows, null);
        });

    /// <summary>
    /// Leaves the record object on the record whose first key, read as text, equals the id.
    /// </summary>
    private static void Find(object record, SdoFieldReader reader, UkResourceDefinitionDto definition, string id, CancellationToken cancellationToken)
    {
        // Compares only the first key, as text and case-sensitively, and reads each record in full
        // to get it.
        var key = SdoModelCatalog.FieldName(definition.Keys[0]);
        for (var more = (bool)((dynamic)record).MoveFirst(); more; more = (bool)((dynamic)record).MoveNext())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Convert.ToString(reader.Read()[key], CultureInfo.InvariantCulture) == id)
            {
                return;
            }
        }

        // Becomes 404 RESOURCE_NOT_FOUND in both error paths of ExecuteAsync.
        throw new KeyNotFoundException($"Record not found: {id}");
    }

    private static string RequireId(UkResourceCommandDto command) =>
        string.IsNullOrWhiteSpace(command.Id) ? throw new ArgumentException("A record id is required.") : command.Id!;

    /// <summary>
    /// A payload that is absent or JSON null throws, and ResourceJson refuses unknown properties.
    /// </summary>
    private static UkResourceCommandDto ReadResourceCommand(JsonElement? payload) =>
        (payload.HasValue ? JsonSerializer.Deserialize<UkResourceCommandDto>(payload.Value, ResourceJson) : null)
        ?? throw new JsonException("A resource command is required.");

    private static int? ReadLimit(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty("limit", out var limit))
        {
            // With no payload object or no limit property, the page reads every record.
            return null;
        }

        // Only a positive whole number becomes a limit; anything else means no limit.
        return limit.TryGetInt32(out var parsed) && parsed > 0 ? parsed : null;
    }

    private static int ReadOffset(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty("offset", out var offset))
        {
            return 0;
        }

        // A value outside 0 to 1000000, e.g. -1, throws ArgumentException.
        return offset.TryGetInt32(out var parsed) && parsed is >= 0 and <= 1_000_000
            ? parsed
            : throw new ArgumentException("offset must be an integer between 0 and 1000000.");
    }

    /// <summary>
    /// Serializes with the runtime type, so anonymous projections and DTOs keep all their
    /// properties.
    /// </summary>
    private static ExecutionResult Success(object payload) =>
        new(true, JsonSerializer.SerializeToElement(payload, payload.GetType(), ResultJson), null);

    /// <summary>
    /// Ordinary failures are always 400 CONNECTOR_COMMAND_FAILED and never marked retryable.
    /// </summary>
    private static ExecutionResult Failure(string error, string? correlationId) =>
        Error(error, "CONNECTOR_COMMAND_FAILED", 400, correlationId);

    /// <summary>
    /// Any failure not listed, such as a workspace that cannot connect, becomes
    /// SAGE_SDK_UNAVAILABLE with 503.
    /// </summary>
    private static ExecutionResult ResourceFailure(Exception exception, string? correlationId)
    {
        // A subclass matches its base case, so ArgumentOutOfRangeException is a VALIDATION_ERROR.
        var mapped = exception switch
        {
            KeyNotFoundException => ("RESOURCE_NOT_FOUND", 404),
            ArgumentException or JsonException => ("VALIDATION_ERROR", 400),
            NotSupportedException => ("OPERATION_NOT_SUPPORTED", 400),
            SdoRefusedException refused => (refused.Code, 409),
            _ => ("SAGE_SDK_UNAVAILABLE", 503)
        };
        return Error(exception.Message, mapped.Item1, mapped.Item2, correlationId);
    }

    /// <summary>
    /// Only the first text field carries the message; the second is null.
    /// </summary>
    private static ExecutionResult Error(string message, string code, int status, string? correlationId) =>
        new(false, null, new IntegrationError(
            message, null!, "integration_execution_error", code, status,
            null, null, false, correlationId, new Dictionary<string, JsonElement>()));

    /// <summary>
    /// The engine answered false to a save or delete.
    /// </summary>
    private sealed class SdoRefusedException(string code, string message) : Exception(message)
    {
        /// <summary>
        /// Becomes the error code of a 409 failure.
        /// </summary>
        public string Code { get; } = code;
    }
}
