/*
 * Uses the production adapter with a test runtime. Each command travels as an envelope through the
 * adapter to a bridge session, then to a bridge process and the SDK copy, and comes back as an
 * ExecutionResult. The first test checks that named, generic and info commands and a customer
 * snapshot all answer through that chain. The second test points the session at a program that
 * exits at once without output, and checks that each create reports an outcome needing
 * reconciliation.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RensaRia.Adapter.Abstractions;
using RensaRia.Adapter.Abstractions.Generated;
using RensaRia.Connector.Common;
using RensaRia.Connector.US;
using Xunit;

namespace RensaRia.Tests.Us;

/// <summary>
/// Live mode: UsSage50Adapter over BridgeUsSdkSession, which starts the built bridge for every call,
/// against the stand-in SDK and a temp copy of its sample company. The runtime's Windows x86 check
/// cannot pass here, so the sessions are handed to the adapter directly.
/// </summary>
public sealed class UsLiveModeTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rensaria-us-live-" + Guid.NewGuid().ToString("N"));

    public UsLiveModeTests() => UsBridgeTests.CopyStandIn(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Always reports a valid environment and builds a new bridge session for every CreateSession,
    /// all sharing the same options and bridge path.
    /// </summary>
    private sealed class BridgeSessions(ConnectorOptions options, string bridgePath) : IUsSdkRuntime
    {
        public UsEnvironmentValidationResult ValidateEnvironment() => new(true);

        public IUsSdkSession CreateSession(CancellationToken cancellationToken) => new BridgeUsSdkRuntime.BridgeUsSdkSession(options, bridgePath);
    }

    /// <summary>
    /// The options point the sessions at the copied company and API folders. The application id is
    /// the one the bridge tests show as granted, and region and connector type match the envelopes
    /// that Execute builds.
    /// </summary>
    private UsSage50Adapter Adapter(string bridgePath) => new(new BridgeSessions(new ConnectorOptions
    {
        ConnectorType = "sage50-us", Region = "us", SageApplicationId = "rensaria-connector",
        Sage50UsCompanyPath = Path.Combine(_root, "Company", "Sample"), Sage50UsApiDirectory = Path.Combine(_root, "API")
    }, bridgePath), NullLogger<UsSage50Adapter>.Instance);

    /// <summary>
    /// Wraps the payload in an envelope with the protocol's schema version, fixed ids and a
    /// 60-second timeout. Blocking on .Result means an exception thrown in the adapter arrives as
    /// an AggregateException.
    /// </summary>
    private static ExecutionResult Execute(UsSage50Adapter adapter, string operation, string payload) =>
        adapter.ExecuteAsync(new CommandRequestEnvelope("command.request", ConnectorProtocolConstants.SchemaVersion, "m1", "c1",
            "a1", "n1", "us", "sage50-us", operation, JsonDocument.Parse(payload).RootElement, 60000, null, DateTimeOffset.UtcNow), default).Result;

    [Fact]
    public void Live_mode_answers_through_the_bridge_and_the_sdk_stand_in()
    {
        var adapter = Adapter(Path.Combine(UsBridgeTests.Output, "Connector.US.Bridge.exe"));
        JsonElement Run(string operation, string payload = "null")
        {
            var result = Execute(adapter, operation, payload);
            Assert.True(result.Success, result.Error?.Message);
            return result.Payload!.Value;
        }

        // The adapter reshapes bridge replies: the company name comes under name and customers
        // under data with code. The bridge itself answers with CompanyName and with customers
        // keyed by accountRef.
        Assert.Equal("Sample Company", Run("company.get").GetProperty("name").GetString());
        Assert.Contains("HARBOR", Run("customers.list").GetProperty("data").EnumerateArray().Select(customer => customer.GetProperty("code").GetString()));
        Assert.NotEmpty(Run("us.list", """{"resource":"items"}""").GetProperty("records").EnumerateArray());
        Assert.Equal("2026.1.0.0", Run("info.get").GetProperty("apiVersion").GetString());

        // The snapshot identity joins the edition with the company GUID that company.get reports,
        // not with the company name.
        var snapshot = adapter.ReadSnapshot(new UsSnapshotRequestDto(UsResource.Customers, CancellationToken.None));
        Assert.Equal("sage50-us:6f1c2a4e-8b3d-4e55-9a10-2c7d5e0b9f31", snapshot.Identity);
        Assert.NotEmpty(snapshot.Records);
    }

    /// <summary>A bridge that ends without an answer (here /bin/true) may have saved: a create must not read as retryable.</summary>
    [Theory]
    [InlineData("customers.create", """{"code":"NEWCO","name":"New Co"}""")]
    [InlineData("invoices.create", """{"customerId":"HARBOR","lines":[{"description":"Labour","quantity":1,"unitPrice":5}]}""")]
    public void A_create_whose_bridge_ends_without_an_answer_is_an_unknown_outcome(string operation, string payload)
    {
        // /bin/true exits with status 0 and writes nothing, so the session gets no reply. The
        // error message must tell the caller to reconcile the record before writing again.
        var result = Execute(Adapter("/bin/true"), operation, payload);
        Assert.False(result.Success);
        Assert.Contains("Reconcile the record before another write.", result.Error!.Message);
    }
}
