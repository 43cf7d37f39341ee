/*
 * Drives the UK adapter through its command names against a new company folder for each test and
 * reads the JSON payload that each command returns. Each write is followed by a read, so creates,
 * updates and deletes are checked end to end. Refused commands are checked for their error code,
 * HTTP status and correlation id, and the customer data file is compared as raw text before and
 * after to prove nothing was written. Snapshots must give one hash per record, and only the hash
 * of a changed record may move. A command sent to another region and connector must fail.
 */
using System.Text.Json.Nodes;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;
using Xunit;

namespace RensaRia.Tests.Uk;

public class UkSage50AdapterTests
{
    [Fact]
    public void Company_get_reads_the_company_record()
    {
        using var company = new UkCompanyFolder();
        var payload = company.Ok("company.get");
        Assert.Equal("Hill Farm Ltd", (string?)payload["name"]);
        Assert.Equal("GB", (string?)payload["country"]);
        Assert.Equal("2026-04-01", (string?)payload["fiscalYearStart"]);
    }

    [Fact]
    public void Customers_and_items_list_keep_to_the_limit()
    {
        using var company = new UkCompanyFolder();
        // The limit caps the rows returned. With limits of two and three, the test expects the
        // lowest codes of the seeded set in ascending order, so the seeded rows and the sort order
        // must stay as they are.
        var customers = company.Ok("customers.list", """{"limit":2}""")["customers"]!.AsArray();
        var items = company.Ok("items.list", """{"limit":3}""")["items"]!.AsArray();
        Assert.Equal(["ABB001", "BRO002"], customers.Select(row => (string?)row!["code"]));
        Assert.Equal(120.5m, (decimal?)customers[0]!["balance"]);
        Assert.Equal(["BOLT-10", "NUT-10", "WASH-10"], items.Select(row => (string?)row!["sku"]));
    }

    [Fact]
    public void Info_get_reports_the_engine_and_each_resource_with_its_actions()
    {
        using var company = new UkCompanyFolder();
        var info = company.Ok("info.get");
        Assert.Equal("sage50-uk", (string?)info["edition"]);
        Assert.Equal("32.1", (string?)info["sageVersion"]);
        Assert.Equal("32.1.0.0", (string?)info["sdoVersion"]);
        Assert.Equal(2, (int?)info["programType"]);
        // Maps each resource name to its operation names so that the count and the operation lists
        // can be checked. ToDictionary throws if two entries share a resource name, so a
        // duplicated resource also fails here.
        var resources = info["resources"]!.AsArray().ToDictionary(item => (string)item!["resource"]!, item => item!["operations"]!.AsArray().Select(action => (string?)action).ToArray());
        Assert.Equal(13, resources.Count);
        // The operations must come back in this order: customers support full create, read, update
        // and delete, while invoices are read-only.
        Assert.Equal(["list", "get", "create", "update", "delete"], resources["customers"]);
        Assert.Equal(["list", "get"], resources["invoices"]);
    }

    /// <summary>
    /// Paging trace with a limit of 2: the first page holds rows 0 and 1 and nextOffset is 2, and
    /// the page from offset 2 returns the rest with a null nextOffset. Customers have four seeded
    /// rows, so the second page is exactly full and still reports no next offset. Accounts have
    /// three rows, so their second page holds one.
    /// </summary>
    [Theory]
    [InlineData("customers", "accountRef", new[] { "ABB001", "BRO002" }, 2, new[] { "CAS003", "DAL004" })]
    [InlineData("accounts", "accountRef", new[] { "1200", "4000" }, 2, new[] { "7500" })]
    public void Uk_list_pages_with_next_offset(string resource, string key, string[] firstPage, int nextOffset, string[] secondPage)
    {
        using var company = new UkCompanyFolder();
        var first = company.Ok("uk.list", $$"""{"resource":"{{resource}}","limit":2}""");
        Assert.Equal(firstPage, first["data"]!.AsArray().Select(row => (string?)row![key]));
        Assert.Equal(nextOffset, (int?)first["nextOffset"]);
        var second = company.Ok("uk.list", $$"""{"resource":"{{resource}}","limit":2,"offset":{{nextOffset}}}""");
        Assert.Equal(secondPage, second["data"]!.AsArray().Select(row => (string?)row![key]));
        Assert.Null(second["nextOffset"]);
    }

    [Fact]
    public void Uk_get_returns_the_record_with_native_values_normalized()
    {
        using var company = new UkCompanyFolder();
        // A read by id returns native values as JSON types: the balance as an exact decimal, the
        // on-hold flag as a boolean, and the invoice date as a yyyy-MM-dd string.
        var row = company.Ok("uk.get", """{"resource":"customers","id":"CAS003"}""");
        Assert.Equal("Castle Bakery", (string?)row["name"]);
        Assert.Equal(75.25m, (decimal?)row["balance"]);
        Assert.True((bool?)row["onHold"]);
        var invoice = company.Ok("uk.get", """{"resource":"invoices","id":"1"}""");
        Assert.Equal("2026-05-01", (string?)invoice["documentDate"]);
    }

    [Fact]
    public void Uk_create_saves_a_record_that_uk_get_then_returns()
    {
        using var company = new UkCompanyFolder();
        // The create echoes the stored key, and the following read proves the description and the
        // 12.5 price were saved, not just returned.
        var created = company.Ok("uk.create", """{"resource":"items","data":{"stockCode":"SAW","description":"Saw","salesPrice":12.5,"inactive":false}}""");
        Assert.Equal("SAW", (string?)created["stockCode"]);
        var read = company.Ok("uk.get", """{"resource":"items","id":"SAW"}""");
        Assert.Equal("Saw", (string?)read["description"]);
        Assert.Equal(12.5m, (decimal?)read["salesPrice"]);
    }

    [Fact]
    public void Uk_update_changes_only_the_given_fields()
    {
        using var company = new UkCompanyFolder();
        // Only name and creditLimit are sent. The read afterwards still shows balance as zero, so
        // fields missing from data keep their stored values instead of being cleared.
        var updated = company.Ok("uk.update", """{"resource":"customers","id":"BRO002","data":{"name":"Brook Motors","creditLimit":500}}""");
        Assert.Equal("Brook Motors", (string?)updated["name"]);
        var read = company.Ok("uk.get", """{"resource":"customers","id":"BRO002"}""");
        Assert.Equal("Brook Motors", (string?)read["name"]);
        Assert.Equal(500m, (decimal?)read["creditLimit"]);
        Assert.Equal(0m, (decimal?)read["balance"]);
    }

    [Fact]
    public void Uk_delete_removes_the_record_named_by_the_id()
    {
        using var company = new UkCompanyFolder();
        // Delete answers with the id and a deleted flag. Afterwards a read gives 404 and the
        // customer list drops from four rows to three.
        var deleted = company.Ok("uk.delete", """{"resource":"customers","id":"DAL004"}""");
        Assert.Equal("DAL004", (string?)deleted["id"]);
        Assert.True((bool?)deleted["deleted"]);
        Assert.Equal(404, company.Run("uk.get", """{"resource":"customers","id":"DAL004"}""").Error!.HttpStatusCode);
        Assert.Equal(3, company.Ok("uk.list", """{"resource":"customers"}""")["data"]!.AsArray().Count);
    }

    /// <summary>
    /// One refusal per row: create on a read-only resource, a change to the key or to balance, an
    /// over-long account reference, a non-boolean flag, a price with three decimal places, a
    /// duplicate key, and an unknown id for get, update and delete. Validation errors and
    /// unsupported operations map to 400, a duplicate to 409 and a missing record to 404.
    /// </summary>
    [Theory]
    [InlineData("uk.create", """{"resource":"invoices","data":{"documentNumber":2}}""", "OPERATION_NOT_SUPPORTED", 400)]
    [InlineData("uk.update", """{"resource":"customers","id":"ABB001","data":{"accountRef":"ABB009"}}""", "VALIDATION_ERROR", 400)]
    [InlineData("uk.update", """{"resource":"customers","id":"ABB001","data":{"balance":1}}""", "VALIDATION_ERROR", 400)]
    [InlineData("uk.create", """{"resource":"customers","data":{"accountRef":"TOO-LONG-REF","name":"X"}}""", "VALIDATION_ERROR", 400)]
    [InlineData("uk.create", """{"resource":"items","data":{"stockCode":"X","inactive":1}}""", "VALIDATION_ERROR", 400)]
    [InlineData("uk.create", """{"resource":"items","data":{"stockCode":"X","salesPrice":1.005}}""", "VALIDATION_ERROR", 400)]
    [InlineData("uk.create", """{"resource":"customers","data":{"accountRef":"ABB001","name":"Again"}}""", "RESOURCE_EXISTS", 409)]
    [InlineData("uk.get", """{"resource":"customers","id":"ZZZ999"}""", "RESOURCE_NOT_FOUND", 404)]
    [InlineData("uk.update", """{"resource":"customers","id":"ZZZ999","data":{"name":"Nobody"}}""", "RESOURCE_NOT_FOUND", 404)]
    [InlineData("uk.delete", """{"resource":"customers","id":"ZZZ999"}""", "RESOURCE_NOT_FOUND", 404)]
    public void Refused_commands_map_to_integration_errors_and_change_nothing(string operation, string payload, string code, int status)
    {
        using var company = new UkCompanyFolder();
        // The customer file is read as raw text, so any change to it fails the test, even when the
        // refused command targeted items or invoices.
        var before = File.ReadAllText(Path.Combine(company.DataPath, "CustomerRecord.json"));
        var result = company.Run(operation, payload);
        Assert.False(result.Success);
        Assert.Equal(code, result.Error!.Code);
        Assert.Equal(status, result.Error.HttpStatusCode);
        Assert.Equal("correlation-1", result.Error.CorrelationId);
        Assert.Equal(before, File.ReadAllText(Path.Combine(company.DataPath, "CustomerRecord.json")));
    }

    [Fact]
    public void Read_snapshot_hashes_each_record_and_a_changed_record_changes_its_hash()
    {
        using var company = new UkCompanyFolder();
        // The snapshot identity joins the edition with the company name, and its records are keyed
        // by account reference.
        var before = company.Adapter.ReadSnapshot(new UkSnapshotRequestDto(UkResource.Customers, CancellationToken.None));
        Assert.Equal("sage50-uk:Hill Farm Ltd", before.Identity);
        Assert.Equal(["ABB001", "BRO002", "CAS003", "DAL004"], before.Records.Keys);
        // Only the telephone of one customer changes between the two snapshots.
        company.Ok("uk.update", """{"resource":"customers","id":"CAS003","data":{"telephone":"01632 960003"}}""");
        var after = company.Adapter.ReadSnapshot(new UkSnapshotRequestDto(UkResource.Customers, CancellationToken.None));
        // The schema version must stay the same across data edits. Only CAS003's hash may differ,
        // and every other key/hash pair must match exactly and in the same order.
        Assert.Equal(before.SchemaVersion, after.SchemaVersion);
        Assert.NotEqual(before.Records["CAS003"], after.Records["CAS003"]);
        Assert.Equal(before.Records.Where(record => record.Key != "CAS003"), after.Records.Where(record => record.Key != "CAS003"));
    }

    [Fact]
    public async Task Commands_for_another_region_or_connector_are_refused()
    {
        using var company = new UkCompanyFolder();
        // The envelope names the US region and connector type, so the UK adapter must refuse it
        // with CONNECTOR_COMMAND_FAILED before running company.get.
        var result = await company.Adapter.ExecuteAsync(
            new("command.request", "2026-04-17", "m", "c", "a", "n", "us", "sage50-us", "company.get", null, 60000, null, DateTimeOffset.UtcNow),
            CancellationToken.None);
        Assert.Equal("CONNECTOR_COMMAND_FAILED", result.Error!.Code);
    }
}
