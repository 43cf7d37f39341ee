/*
 * Runs a local health check against Sage 50 UK: a connection probe through ISdoConnectionManager,
 * then customer and item list reads through the region adapter, each capped at three records. Run
 * returns three DiagnosticResult entries in the order Connection, Customers, Items, and failures
 * are recorded as Failed results instead of being thrown.
 */
using System.Text.Json;
using RensaRia.Adapter.Abstractions;
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Connector.UK;

public enum DiagnosticCheck
{
    Connection,
    Customers,
    Items,
}

public enum DiagnosticStatus
{
    Passed,
    Failed,
    Skipped,
}

public sealed record DiagnosticResult(DiagnosticCheck Check, DiagnosticStatus Status, string Detail);
public sealed record DiagnosticConnection(string DataPath, string Username, string Password, int SdoMajorVersion)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including
    /// Password, so only the SDO major version appears.
    /// </summary>
    public override string ToString() => $"SDO {SdoMajorVersion}; credentials redacted";
}

public sealed class UkLocalDiagnostics
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ISdoConnectionManager Connection;
    private readonly ISageRegionAdapter Adapter;

    public UkLocalDiagnostics(ISdoConnectionManager connection, ISageRegionAdapter adapter)
    {
        Connection = connection;
        Adapter = adapter;
    }

    public IReadOnlyList<DiagnosticResult> Run()
    {
        var results = new List<DiagnosticResult>();
        try
        {
            var version = Connection.UseWorkspace(workspace => (string)workspace.Version);
            results.Add(new(DiagnosticCheck.Connection, DiagnosticStatus.Passed, $"Connected. Workspace version: {version}"));
        }
        catch (Exception exception)
        {
            // If opening the workspace or reading its version throws, both reads are marked
            // Skipped and the list still holds three results.
            results.Add(new(DiagnosticCheck.Connection, DiagnosticStatus.Failed, exception.Message));
            results.Add(new(DiagnosticCheck.Customers, DiagnosticStatus.Skipped, "Connection failed."));
            results.Add(new(DiagnosticCheck.Items, DiagnosticStatus.Skipped, "Connection failed."));
            return results;
        }

        results.Add(Read(DiagnosticCheck.Customers));
        results.Add(Read(DiagnosticCheck.Items));
        return results;
    }

    private DiagnosticResult Read(DiagnosticCheck check)
    {
        // Customers are checked by their code field and items by sku; the capability name is both
        // the command prefix and the payload property expected to hold the rows.
        var capability = check == DiagnosticCheck.Customers ? "customers" : "items";
        var key = check == DiagnosticCheck.Customers ? "code" : "sku";
        // The envelope asks for "customers.list" or "items.list" with a body of {"limit":3},
        // because the web serializer defaults camel-case the record property.
        var request = new CommandRequestEnvelope(
            "command.request",
            ConnectorProtocolConstants.SchemaVersion,
            "local-check",
            "local-check",
            "local",
            "local",
            "uk",
            "sage50-uk",
            $"{capability}.list",
            JsonSerializer.SerializeToElement(new ReadRequest(3), JsonOptions),
            60000,
            "local-check",
            DateTimeOffset.UtcNow);
        try
        {
            // Blocks on the adapter's async call; any exception it raises becomes a Failed result
            // in the catch below.
            var result = Adapter.ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
            if (!result.Success) return new(check, DiagnosticStatus.Failed, result.Error?.Message ?? "Sage read failed.");
            if (result.Payload is not { } payload ||
                !payload.TryGetProperty(capability, out var rows) ||
                rows.ValueKind != JsonValueKind.Array)
            {
                return new(check, DiagnosticStatus.Failed, "Adapter returned no record array.");
            }
            // More than three rows means the limit was not honoured, so the check fails even if
            // the rows look valid.
            if (rows.GetArrayLength() > 3) return new(check, DiagnosticStatus.Failed, "Adapter exceeded the three-record read limit.");
            // Every row needs its key as a non-blank string, and one missing or empty key fails
            // the whole check.
            if (rows.EnumerateArray().Any(row => !row.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())))
            {
                return new(check, DiagnosticStatus.Failed, $"Records returned without {key}; field mapping is not verified.");
            }
            // An empty array still passes, but the detail notes that the field mapping could not
            // be verified.
            return new(check, DiagnosticStatus.Passed, rows.GetArrayLength() == 0
                ? "Read succeeded; no records available to verify field mapping."
                : $"Read {rows.GetArrayLength()} records; {key} mapping verified.");
        }
        catch (Exception exception)
        {
            return new(check, DiagnosticStatus.Failed, exception.Message);
        }
    }

    private sealed record ReadRequest(int Limit);
}
