/*
 * Gives the diagnostics tool a working adapter for one saved company, built over the engine
 * connection that matches the company's edition, plus a fixed three-row health check. For UK the
 * check is handed to UkLocalDiagnostics over the same connection. For other editions it validates
 * the runtime, runs company.get and then two limited list reads, blocking on each adapter call.
 * Dispose releases the adapter and the UK connection.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RensaRia.Adapter.Abstractions;
using RensaRia.Adapter.Abstractions.Generated;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;
using RensaRia.Connector.US;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Opens a saved company in this process with the edition's own adapter, as the connector services
/// do. The child modes of Program use one session per run.
/// </summary>
internal sealed class LocalSageSession : IDisposable
{
    private readonly SdoConnectionManager? _connection;
    private readonly IUsSdkRuntime? _usRuntime;
    private readonly SavedCompany _company;

    public LocalSageSession(SavedCompany company)
    {
        _company = company;
        var options = company.ToOptions();
        // Any edition other than UK takes the US runtime path. Only one of _connection and
        // _usRuntime is ever set, and Check relies on that to pick its branch.
        if (company.Edition == ConnectorEdition.UK)
        {
            // The engine comes from the registered runtime; SdoConnectionManager creates it on
            // first use.
            _connection = new SdoConnectionManager(NullLogger<SdoConnectionManager>.Instance, options);
            Adapter = new UkSage50Adapter(_connection, NullLogger<UkSage50Adapter>.Instance);
        }
        else
        {
            _usRuntime = UsRuntimeFactory.Create(options);
            Adapter = new UsSage50Adapter(_usRuntime, NullLogger<UsSage50Adapter>.Instance);
        }
    }

    public ISageRegionAdapter Adapter { get; }

    /// <summary>
    /// Always three rows, Connection, Customers and Items; the reads are skipped when the
    /// connection fails.
    /// </summary>
    public IReadOnlyList<DiagnosticResult> Check()
    {
        if (_connection is not null)
        {
            return new UkLocalDiagnostics(_connection, Adapter).Run();
        }

        var validation = _usRuntime!.ValidateEnvironment();
        // company.get runs only when the runtime validates. Otherwise company stays null and the
        // Connection row reports the validation failure.
        var company = validation.IsValid ? Execute("company.get", null) : null;
        if (company is not { Success: true })
        {
            // The failure text prefers the adapter's error, then the validation detail, then a
            // text built from the failure code.
            return
            [
                new(DiagnosticCheck.Connection, DiagnosticStatus.Failed, company?.Error?.Message
                    ?? validation.Detail ?? $"The US runtime is not available: {validation.FailureCode}."),
                new(DiagnosticCheck.Customers, DiagnosticStatus.Skipped, "Connection failed."),
                new(DiagnosticCheck.Items, DiagnosticStatus.Skipped, "Connection failed."),
            ];
        }
        return
        [
            new(DiagnosticCheck.Connection, DiagnosticStatus.Passed, "Connected to the company."),
            Read(DiagnosticCheck.Customers, "customers.list"),
            Read(DiagnosticCheck.Items, "items.list"),
        ];
    }

    /// <summary>
    /// The US lists answer with {data, count}.
    /// </summary>
    private DiagnosticResult Read(DiagnosticCheck check, string operation)
    {
        // Asks for at most three records, so the row count checked below shows whether the adapter
        // kept to the limit.
        var result = Execute(operation, JsonSerializer.SerializeToElement(new { limit = 3 }));
        if (!result.Success)
        {
            return new(check, DiagnosticStatus.Failed, result.Error?.Message ?? "Sage read failed.");
        }
        if (result.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !payload.TryGetProperty("data", out var rows) || rows.ValueKind != JsonValueKind.Array
            || !payload.TryGetProperty("count", out var count) || count.ValueKind != JsonValueKind.Number
            || !count.TryGetInt32(out var total))
        {
            return new(check, DiagnosticStatus.Failed, "Adapter returned no record array.");
        }
        // The reported number is the count field, not the number of rows returned: count 250 with
        // three rows gives 'Read 250 records.'.
        return rows.GetArrayLength() > 3
            ? new(check, DiagnosticStatus.Failed, "Adapter exceeded the three-record read limit.")
            : new(check, DiagnosticStatus.Passed, $"Read {total} records.");
    }

    /// <summary>
    /// Blocks on the adapter with no cancellation, using fixed id texts. The lower-cased region and
    /// the company's connector type must match what the adapter checks, e.g. 'uk' and 'sage50-uk'
    /// for UkSage50Adapter.
    /// </summary>
    private ExecutionResult Execute(string operation, JsonElement? payload) => Adapter.ExecuteAsync(
        new CommandRequestEnvelope("command.request", ConnectorProtocolConstants.SchemaVersion, "local-check",
            "local-check", "local", "local", _company.Region.ToString().ToLowerInvariant(), _company.ConnectorType,
            operation, payload, 60000, "local-check", DateTimeOffset.UtcNow),
        CancellationToken.None).GetAwaiter().GetResult();

    public void Dispose()
    {
        (Adapter as IDisposable)?.Dispose();
        // Disposed after the adapter that was built over it.
        _connection?.Dispose();
    }
}
