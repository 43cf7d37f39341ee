/*
 * Tests start the built service process with command-line configuration overrides through the
 * CloudAndUsService fixture, which xUnit shares across every test in the class. Each test pairs
 * with a new pairing code, then checks the frames the service sent on that connection and the text
 * it wrote to its log. Commands go out as JSON text through Queue, and Result waits for the
 * matching answer. The statically imported Until polls a condition and Text reads the log captured
 * so far.
 */
using System.Text.Json.Nodes;
using Xunit;
using static RensaRia.Tests.Us.CloudAndUsService;

namespace RensaRia.Tests.Us;

/// <summary>
/// The built US service, run under mono from its output folder, against the cloud stand-in.
/// </summary>
public sealed class UsServiceTests(CloudAndUsService cloud) : IClassFixture<CloudAndUsService>
{
    /// <summary>
    /// Selects the fake runtime mode, which the tests below show answering commands from built-in
    /// data while still refusing us.list.
    /// </summary>
    private const string Fake = "--Connector:UsRuntimeMode=fake";

    [Fact]
    public void Service_pairs_says_hello_and_heartbeats()
    {
        // A one-second heartbeat interval lets two heartbeats arrive within the wait used below.
        var log = cloud.StartService($"--Connector:PairingCode={cloud.NewPairingCode()}", Fake, "--Connector:HeartbeatIntervalSeconds=1");
        var connection = cloud.PairedConnection(log);

        // Waiting for more than one heartbeat shows that they repeat, not just that one was sent
        // on connect.
        Until(() => cloud.Frames(connection, "connector.heartbeat").Count > 1, "two heartbeats", log);
        var hello = Assert.Single(cloud.Frames(connection, "connector.hello"))!;
        Assert.Equal("sage50-us", (string?)hello["connectorType"]);
        Assert.Contains("invoices.create", hello["supportedOperations"]!.AsArray().Select(operation => (string?)operation));
        Assert.Contains("Cloud ready: 15 operations accepted.", Text(log));
    }

    [Fact]
    public void Fake_mode_answers_the_commands_it_is_sent()
    {
        var log = cloud.StartService($"--Connector:PairingCode={cloud.NewPairingCode()}", Fake);
        var connection = cloud.PairedConnection(log);
        // Run returns the result whatever its outcome, while Payload also asserts success and
        // prints the whole result JSON when that fails.
        JsonNode Run(string command) => cloud.Result(connection, cloud.Queue(connection, command), log);
        JsonNode Payload(string command)
        {
            var result = Run(command);
            Assert.True((string?)result["outcome"] == "succeeded", result.ToJsonString());
            return result["payload"]!;
        }

        Assert.Equal("USD", (string?)Payload("""{"operation":"company.get"}""")["currency"]);
        Assert.Equal(2, (int)Payload("""{"operation":"customers.list","payload":{"limit":2}}""")["count"]!);
        Assert.Equal("Springfield", (string?)Payload("""{"operation":"customers.get","payload":{"id":"aldridge"}}""")["address"]!["city"]);
        Assert.Equal("NOADDR", (string?)Payload("""{"operation":"customers.create","payload":{"code":"NOADDR","name":"No Address Ltd"}}""")["id"]);
        // The id differs in case from the created code NOADDR, so this lookup succeeding shows ids
        // match without regard to case, and a customer created with no address comes back with a
        // null address.
        Assert.Null(Payload("""{"operation":"customers.get","payload":{"id":"noaddr"}}""")["address"]);
        Assert.Equal(3, (int)Payload("""{"operation":"items.list"}""")["count"]!);
        Assert.Equal(29.99m, (decimal)Payload("""{"operation":"items.get","payload":{"id":"HOSE-50"}}""")["salesPrice"]!);
        Assert.Equal(2, (int)Payload("""{"operation":"invoices.list"}""")["count"]!);
        // Two rakes at 18.5 each should give the subtotal of 37 asserted below.
        var created = (string?)Payload("""{"operation":"invoices.create","payload":{"customerId":"NOADDR","lines":[{"itemId":"RAKE-STL","quantity":2,"unitPrice":18.5}]}}""")["id"];
        // The triple-dollar raw string keeps the JSON's single braces literal and interpolates
        // only the triple-braced created id.
        var invoice = Payload($$$"""{"operation":"invoices.get","payload":{"id":"{{{created}}}"}}""");
        Assert.Equal(37m, (decimal)invoice["subtotal"]!);
        Assert.Equal("RAKE-STL", (string?)invoice["lines"]![0]!["itemId"]);

        // Even in fake mode, us.list fails with SAGE_SDK_UNAVAILABLE rather than answering from
        // built-in data.
        var refused = Run("""{"operation":"us.list","payload":{"resource":"customers"}}""");
        Assert.Equal("failed", (string?)refused["outcome"]);
        Assert.Equal("SAGE_SDK_UNAVAILABLE", (string?)refused["error"]!["code"]);
    }

    [Fact]
    public void Unknown_mode_is_refused_and_fail_mode_answers_every_command_with_its_configuration_failure()
    {
        // No pairing code is given because an unknown mode should stop the process before it tries
        // to pair.
        var refusedLog = cloud.StartService("--Connector:UsRuntimeMode=sometimes");
        Assert.True(cloud.LastStarted.Process.WaitForExit(30000), Text(refusedLog));
        cloud.LastStarted.Process.WaitForExit(); // drains the redirected output
        Assert.NotEqual(0, cloud.LastStarted.Process.ExitCode);
        Assert.Contains("Connector:UsRuntimeMode to be one of 'fail', 'fake', or 'live', but found 'sometimes'", Text(refusedLog));

        var log = cloud.StartService($"--Connector:PairingCode={cloud.NewPairingCode()}", "--Connector:UsRuntimeMode=fail");
        var connection = cloud.PairedConnection(log);
        // info.get is in the list, so the configuration failure covers that operation as well as
        // the data reads.
        foreach (var operation in new[] { "company.get", "customers.list", "invoices.list", "info.get" })
        {
            var result = cloud.Result(connection, cloud.Queue(connection, $$"""{"operation":"{{operation}}"}"""), log);
            Assert.Equal("failed", (string?)result["outcome"]);
            Assert.Equal("Sage 50 US application ID is not configured.", (string?)result["error"]!["message"]);
        }
    }

    [Fact]
    public void A_wrong_token_ends_in_the_pair_again_log_without_retrying()
    {
        // Preset account, connection and token stand for an already paired PC, and the one-second
        // reconnect delay keeps any retry inside the sleep below.
        var log = cloud.StartService(Fake, "--Connector:AccountId=acct_x", "--Connector:ConnectionId=conn_x",
            "--Connector:ConnectorToken=wrong", "--Connector:ReconnectDelaySeconds=1");

        Until(() => Text(log).Contains("Pair this PC again."), "the pair-again log", log);
        // Sleeping 2.5 seconds, longer than the 1-second reconnect delay, gives any retry time to
        // appear in the log before the checks below.
        Thread.Sleep(2500);
        Assert.DoesNotContain("Reconnecting", Text(log));
        Assert.DoesNotContain("Connection to the cloud failed", Text(log));
    }
}
