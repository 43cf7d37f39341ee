/*
 * Checks DurableProtocol.Parse and Serialize against version-2 connector frames. Request and Ready
 * build valid frames from fixed identifiers, and each test breaks one field at a time so that each
 * failure isolates a single rule. Every rejection is a JsonException whose message names the rule
 * group, such as identity, UK payload, US payload, pagination or connection permissions.
 */
using System.Text.Json;
using RensaRia.Connector.Common;
using Xunit;

namespace RensaRia.Tests;

public class DurableProtocolTests
{
    /// <summary>
    /// Valid GUID strings, because the identity rule rejects a connectionId that is not a GUID, and
    /// Job doubles as a US resource id that must be a GUID.
    /// </summary>
    private const string Connection = "6f9619ff-8b86-d011-b42d-00cf4fc964ff";
    private const string Job = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private const string Attempt = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>
    /// The payload is inserted raw, so tests can pass objects, arrays or shapes that break a rule.
    /// </summary>
    private static string Request(string operation, string edition, string payload) =>
        $$"""{"v":2,"type":"command.request","connectionId":"{{Connection}}","jobId":"{{Job}}","attemptId":"{{Attempt}}","companyId":"demo","edition":"{{edition}}","operation":"{{operation}}","deadlineUnixMs":1900000000000,"payload":{{payload}}}""";

    /// <summary>
    /// Bindings are inserted raw into the connections array, so an empty string yields an empty
    /// list.
    /// </summary>
    private static string Ready(string bindings) => $$"""{"v":2,"type":"connector.ready","heartbeatMs":20000,"connections":[{{bindings}}]}""";

    [Fact]
    public void Parse_accepts_every_server_frame()
    {
        // A UK binding that lists uk.list may poll customers; the edition and operation strings
        // are parsed into enums.
        var ready = Assert.IsType<ReadyMessageDto>(DurableProtocol.Parse(Ready(
            $$$"""{"connectionId":"{{{Connection}}}","companyId":"demo","edition":"sage50-uk","operations":["company.get","uk.list"],"changePolling":{"resources":["customers"],"intervalSeconds":300}}""")));
        Assert.Equal(ConnectorEdition.UK, ready.Connections[0].Edition);
        Assert.Equal(DurableOperation.UkList, ready.Connections[0].Operations[1]);

        var command = Assert.IsType<DurableCommandDto>(DurableProtocol.Parse(Request("uk.get", "sage50-uk", """{"resource":"customers","id":"A1"}""")));
        Assert.Equal(DurableOperation.UkGet, command.Operation);

        Assert.IsType<ResultAckMessageDto>(DurableProtocol.Parse($$"""{"v":2,"type":"command.result_ack","connectionId":"{{Connection}}","jobId":"{{Job}}","attemptId":"{{Attempt}}"}"""));
        Assert.IsType<ResourceChangesAckDto>(DurableProtocol.Parse($$"""{"v":2,"type":"resource.changes_ack","connectionId":"{{Connection}}","batchId":"b1"}"""));
        // The error frame comes from Serialize, so this line also checks that Serialize and Parse
        // agree on that type.
        Assert.IsType<ProtocolErrorMessageDto>(DurableProtocol.Parse(
            DurableProtocol.Serialize(new ProtocolErrorMessageDto(DurableProtocolError.Unauthorized, "no"))));
        Assert.IsType<HeartbeatMessageDto>(DurableProtocol.Parse("""{"v":2,"type":"connector.heartbeat"}"""));
    }

    /// <summary>
    /// The rows are version 1, a missing version, an unknown type, a type Parse does not accept as
    /// input, and an unknown extra property.
    /// </summary>
    [Theory]
    [InlineData("""{"v":1,"type":"connector.heartbeat"}""")]
    [InlineData("""{"type":"connector.heartbeat"}""")]
    [InlineData("""{"v":2,"type":"connector.nope"}""")]
    [InlineData("""{"v":2,"type":"connector.hello","connectorVersion":"1"}""")]
    [InlineData("""{"v":2,"type":"connector.heartbeat","extra":1}""")]
    public void Parse_rejects_wrong_version_unknown_or_unexpected_type(string frame) =>
        Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(frame));

    [Fact]
    public void Parse_rejects_an_oversized_frame()
    {
        // Each é takes two bytes in UTF-8, so MaxMessageBytes/2 of them fill the limit before the
        // wrapper is added; counted in characters, the frame would be about half the limit, so the
        // rejection proves the limit counts bytes.
        var frame = "{\"v\":2,\"type\":\"connector.heartbeat\",\"pad\":\"" + new string('é', DurableProtocol.MaxMessageBytes / 2) + "\"}";
        var error = Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(frame));
        Assert.Equal("Message is too large.", error.Message);
    }

    [Theory]
    [InlineData("not-a-guid", "sage50-uk", "company.get", "{}")]
    [InlineData(Connection, "sage50-us", "uk.list", """{"resource":"customers"}""")]
    [InlineData(Connection, "sage50-uk", "company.get", "[]")]
    public void Parse_rejects_a_bad_request_identity(string connection, string edition, string operation, string payload)
    {
        // Replace changes only connectionId, because that GUID appears nowhere else in the frame.
        var frame = Request(operation, edition, payload).Replace(Connection, connection);
        Assert.Equal("Invalid command identity.", Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(frame)).Message);
    }

    [Theory]
    [InlineData("uk.list", """{"id":"A1","resource":"customers"}""")]
    [InlineData("uk.get", """{"resource":"customers"}""")]
    [InlineData("uk.get", """{"resource":"customers","id":""}""")]
    [InlineData("uk.get", """{"resource":"customers","id":"A1","limit":5}""")]
    [InlineData("uk.create", """{"resource":"customers"}""")]
    [InlineData("uk.create", """{"resource":"customers","data":{}}""")]
    [InlineData("uk.delete", """{"resource":"customers","id":"A1","data":{"x":1}}""")]
    [InlineData("uk.list", """{"resource":"customers","limit":101}""")]
    [InlineData("uk.list", """{"limit":5}""")]
    public void Parse_applies_the_uk_payload_rules(string operation, string payload) =>
        Assert.Equal("Invalid UK resource command.",
            Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(Request(operation, "sage50-uk", payload))).Message);

    [Theory]
    [InlineData("us.get", """{"resource":"customers","id":"A1"}""")]
    [InlineData("us.get", """{"resource":"customers"}""")]
    [InlineData("us.update", """{"resource":"customers","id":"0f8fad5b-d9cb-469f-a165-70867728950e"}""")]
    [InlineData("us.list", """{"resource":"customers","offset":-1}""")]
    [InlineData("us.create", """{"resource":"customers","data":{"a":1},"limit":1}""")]
    public void Parse_applies_the_us_payload_rules(string operation, string payload) =>
        Assert.Equal("Invalid US resource command.",
            Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(Request(operation, "sage50-us", payload))).Message);

    [Theory]
    [InlineData("info.get", """{"limit":1}""")]
    [InlineData("customers.list", """{"limit":1001}""")]
    [InlineData("items.list", """{"limit":"5"}""")]
    [InlineData("company.get", """{"filter":1}""")]
    public void Parse_applies_the_shared_paging_rules(string operation, string payload) =>
        Assert.Equal("Invalid pagination.",
            Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(Request(operation, "sage50-us", payload))).Message);

    [Fact]
    public void Parse_accepts_the_payloads_each_rule_allows()
    {
        // These sit on the accepting side of the same rules: UK update with data, US delete with a
        // GUID id, and customers.list at exactly limit 1000 and offset 0.
        DurableProtocol.Parse(Request("uk.update", "sage50-uk", """{"resource":"customers","id":"A1","data":{"NAME":"x"}}"""));
        DurableProtocol.Parse(Request("us.delete", "sage50-us", $$"""{"resource":"items","id":"{{Job}}"}"""));
        DurableProtocol.Parse(Request("customers.list", "sage50-us", """{"limit":1000,"offset":0}"""));
    }

    [Fact]
    public void Serialize_writes_the_version_and_the_wire_type()
    {
        using var document = JsonDocument.Parse(DurableProtocol.Serialize(new HeartbeatMessageDto()));
        Assert.Equal(2, document.RootElement.GetProperty("v").GetInt32());
        Assert.Equal("connector.heartbeat", document.RootElement.GetProperty("type").GetString());

        using var ack = JsonDocument.Parse(DurableProtocol.Serialize(new ResultAckMessageDto(Connection, Job, Attempt)));
        Assert.Equal("command.result_ack", ack.RootElement.GetProperty("type").GetString());
        Assert.Equal(Job, ack.RootElement.GetProperty("jobId").GetString());
    }

    [Theory]
    [InlineData("""{"v":2,"type":"connector.ready","heartbeatMs":30000,"connections":[]}""")]
    [InlineData("""{"v":2,"type":"connector.ready","heartbeatMs":20000,"connections":null}""")]
    [InlineData("bad-guid")]
    [InlineData("no-operations")]
    [InlineData("polling-without-list")]
    [InlineData("polling-interval")]
    [InlineData("polling-resource-of-other-edition")]
    public void Parse_refuses_a_ready_breaking_the_binding_rules(string frame)
    {
        // Builds a UK binding; the polling text is appended raw after operations, so it has to
        // bring its own leading comma.
        var binding = (string id, string ops, string polling) =>
            Ready($$"""{"connectionId":"{{id}}","companyId":"demo","edition":"sage50-uk","operations":[{{ops}}]{{polling}}}""");
        var json = frame switch
        {
            "bad-guid" => binding("x", "\"company.get\"", ""),
            "no-operations" => binding(Connection, "", ""),
            "polling-without-list" => binding(Connection, "\"company.get\"", ""","changePolling":{"resources":["customers"],"intervalSeconds":60}"""),
            "polling-interval" => binding(Connection, "\"uk.list\"", ""","changePolling":{"resources":["customers"],"intervalSeconds":61}"""),
            "polling-resource-of-other-edition" => binding(Connection, "\"uk.list\"", ""","changePolling":{"resources":["budgets"],"intervalSeconds":60}"""),
            _ => frame
        };
        // Every one of these breaches produces the same message.
        Assert.Equal("Invalid connection permissions.", Assert.ThrowsAny<JsonException>(() => DurableProtocol.Parse(json)).Message);
    }
}
