/*
 * Each test writes one JSON request and reads one JSON reply that holds a success flag and either
 * a payload or an error code. The request names an operation, a record limit, an application id, a
 * company path, an API folder and a payload. Each test gets its own copy, so writes never leak
 * between tests, and Dispose deletes it. Named operations cover info, company, customers, items
 * and invoices. Generic us.* commands take a resource name and cover the whole record lifecycle,
 * field-discovery operations probe the SDK, and failure rows pin the error code for each kind of
 * refusal.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RensaRia.Connector.Common;
using Xunit;

namespace RensaRia.Tests.Us;

/// <summary>
/// Runs the built Connector.US.Bridge.exe under mono, one request on stdin, against the stand-in
/// SDK and a copy of its sample company in a temp folder (so runs never touch the repository).
/// </summary>
public sealed class UsBridgeTests : IDisposable
{
    /// <summary>
    /// This application id is sent by default and is granted access. The failure rows swap in other
    /// ids to get the denied and pending answers.
    /// </summary>
    private const string App = "rensaria-connector";
    /// <summary>
    /// Used as the customerReference id when an invoice is created through us.create.
    /// </summary>
    private const string Harbor = "2b9e4c61-0d7a-4f3e-8c52-91a6e3f0d417";
    /// <summary>
    /// This is the folder of the test assembly, taken from its CodeBase URI as a local path. The
    /// bridge executable and the Sage50UsApi folder are expected beside it.
    /// </summary>
    internal static readonly string Output = Path.GetDirectoryName(new Uri(typeof(UsBridgeTests).Assembly.CodeBase).LocalPath)!;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder, named
    /// with a fresh GUID.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rensaria-us-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// UsLiveModeTests reuses CopyStandIn for the same layout.
    /// </summary>
    public UsBridgeTests() => CopyStandIn(_root);

    /// <summary>Copies the built stand-in SDK and its sample company into root.</summary>
    internal static void CopyStandIn(string root)
    {
        var source = Path.Combine(Output, "Sage50UsApi");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative path is found by cutting the source prefix and its separator. File.Copy
            // does not overwrite, so the target folder must start out empty, which the fresh GUID
            // name ensures.
            var target = Path.Combine(root, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// The default company path inside the copy. The API folder sits beside Company, at the root.
    /// </summary>
    private string CompanyPath => Path.Combine(_root, "Company", "Sample");

    public void Dispose() => Directory.Delete(_root, true);

    private JsonElement Run(string operation, string payload = "null", string application = App, int? limit = null, string? companyPath = null)
    {
        // The JSON is built by hand. Strings pass through JsonSerializer.Serialize, so paths and
        // ids are quoted and escaped. The payload is spliced in raw, so it must already be valid
        // JSON or the literal null. A null limit is written as JSON null, and CompanyName is
        // always empty.
        var request = "{\"Operation\":" + JsonSerializer.Serialize(operation) + ",\"Limit\":" + (limit?.ToString() ?? "null")
            + ",\"ApplicationId\":" + JsonSerializer.Serialize(application) + ",\"CompanyPath\":" + JsonSerializer.Serialize(companyPath ?? CompanyPath)
            + ",\"CompanyName\":\"\",\"ApiDirectory\":" + JsonSerializer.Serialize(Path.Combine(_root, "API")) + ",\"Payload\":" + payload + "}";
        // Stdout is decoded as UTF-8 so that non-ASCII text in a reply parses correctly.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "Connector.US.Bridge.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        using var process = Process.Start(start)!;
        // Both output streams start draining before anything is written to stdin, so a bridge that
        // fills a pipe buffer cannot stall while the test waits for it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(request);
        // Closing stdin gives the bridge end-of-file after the one request.
        process.StandardInput.Close();
        // WaitForExit returns false only after 60 s. The bridge is then killed and the test fails
        // with a timeout instead of hanging.
        if (!process.WaitForExit(60000))
        {
            process.Kill();
            throw new TimeoutException("The bridge did not answer within 60 seconds.");
        }
        // An empty stdout fails with the stderr text attached, because that is where a crash
        // report would appear.
        Assert.True(output.Result.Length > 0, "The bridge wrote nothing. " + error.Result);
        // Clone detaches the root element from its JsonDocument, so the element stays valid on its
        // own.
        return JsonDocument.Parse(output.Result).RootElement.Clone();
    }

    private JsonElement Payload(string operation, string payload = "null", int? limit = null)
    {
        // Asserts success before giving back the payload, with the whole reply as the failure
        // message. Refusals therefore go through Run instead.
        var reply = Run(operation, payload, limit: limit);
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        return reply.GetProperty("payload");
    }

    /// <summary>
    /// Reads one required string property from each array element. GetProperty throws
    /// KeyNotFoundException when a row lacks it.
    /// </summary>
    private static string[] Strings(JsonElement array, string property) => array.EnumerateArray().Select(row => row.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public void Info_get_names_the_sdk_and_every_us_resource()
    {
        var info = Payload("info.get");
        Assert.Equal("sage50-us", info.GetProperty("edition").GetString());
        Assert.Equal("2026.1.0.0", info.GetProperty("apiVersion").GetString());
        // Reads the WireValueAttribute of every public static field of UsResource, so a resource
        // missing from info.get fails here. A field without the attribute throws. Both lists are
        // sorted because their order is not part of the check.
        var wireNames = typeof(UsResource).GetFields(BindingFlags.Public | BindingFlags.Static).Select(field => field.GetCustomAttribute<WireValueAttribute>()!.Value);
        Assert.Equal(wireNames.OrderBy(name => name), Strings(info.GetProperty("resources"), "resource").OrderBy(name => name));
    }

    [Fact]
    public void Company_get_carries_the_company_identity()
    {
        var company = Payload("company.get");
        Assert.Equal("Sample Company", company.GetProperty("CompanyName").GetString());
        Assert.Equal("6f1c2a4e-8b3d-4e55-9a10-2c7d5e0b9f31", company.GetProperty("CompanyGuid").GetString());
        Assert.Equal("31.0", company.GetProperty("CompanySchemaVersion").GetString());
    }

    [Fact]
    public void Customers_list_honours_the_limit()
    {
        var customers = Payload("customers.list", limit: 1).GetProperty("customers");
        Assert.Equal(new[] { "HARBOR" }, Strings(customers, "accountRef"));
        // 62.40 invoiced less a receipt of 40.
        Assert.Equal(22.4m, customers[0].GetProperty("balance").GetDecimal());
    }

    [Fact]
    public void Customers_get_reads_the_credit_limit_from_the_terms()
    {
        // The lowercase id finds the uppercase account, so customer lookups ignore case.
        var customer = Payload("customers.get", "{\"id\":\"harbor\"}");
        Assert.Equal("Harbor Books", customer.GetProperty("name").GetString());
        Assert.Equal(5000m, customer.GetProperty("creditLimit").GetDecimal());
        Assert.Equal("Portland", customer.GetProperty("address").GetProperty("line3").GetString());
    }

    [Fact]
    public void Customers_create_saves_a_customer_that_can_be_read_back()
    {
        // The address is nested, and the create reports its outcome as a diagnostics array whose
        // first entry must show success.
        var created = Payload("customers.create", "{\"accountRef\":\"NEWCO\",\"customerNumber\":\"N-1\",\"name\":\"New Co\",\"telephone\":\"555-0199\",\"address\":{\"line1\":\"1 Elm St\",\"postcode\":\"12345\"}}");
        Assert.True(created.GetProperty("diagnostics")[0].GetProperty("success").GetBoolean());
        var customer = Payload("customers.get", "{\"id\":\"NEWCO\"}");
        Assert.Equal("N-1", customer.GetProperty("customerNumber").GetString());
        Assert.Equal("555-0199", customer.GetProperty("telephone").GetString());
        Assert.Equal("1 Elm St", customer.GetProperty("address").GetProperty("line1").GetString());
    }

    [Fact]
    public void Items_list_returns_price_and_quantity_in_stock()
    {
        var items = Payload("items.list").GetProperty("items");
        // List replies use PascalCase names, and get replies use camelCase. GetProperty is
        // case-sensitive, so these tests fix the casing of each operation's reply.
        Assert.Equal(new[] { "WIDGET", "SETUP" }, Strings(items, "StockCode"));
        Assert.Equal(20m, items[0].GetProperty("SalesPrice").GetDecimal());
        Assert.Equal(97m, items[0].GetProperty("QuantityInStock").GetDecimal());
    }

    [Fact]
    public void Items_get_finds_an_item_by_code()
    {
        // The lowercase code finds SETUP, so item lookups ignore case as well.
        var item = Payload("items.get", "{\"id\":\"setup\"}");
        Assert.Equal("Setup service", item.GetProperty("description").GetString());
        Assert.Equal("Hour", item.GetProperty("unitOfSale").GetString());
    }

    [Fact]
    public void Invoices_list_carries_the_purchase_order_number_as_reference()
    {
        var result = Payload("invoices.list");
        var invoice = result.GetProperty("Invoices")[0];
        Assert.Equal("1001", invoice.GetProperty("TransactionNumber").GetString());
        Assert.Equal("HARBOR", invoice.GetProperty("AccountRef").GetString());
        Assert.Equal("PO-77", invoice.GetProperty("Reference").GetString());
        Assert.Equal(60m, invoice.GetProperty("NetAmount").GetDecimal());
        Assert.True(result.GetProperty("Diagnostics")[0].GetProperty("Success").GetBoolean());
    }

    [Fact]
    public void Invoices_get_finds_an_invoice_by_purchase_order_number_with_its_lines()
    {
        // The id matches the invoice's purchase-order reference without regard to case and returns
        // transaction 1001 together with its lines.
        var result = Payload("invoices.get", "{\"id\":\"po-77\"}");
        Assert.Equal("1001", result.GetProperty("invoice").GetProperty("transactionNumber").GetString());
        var line = result.GetProperty("lines")[0];
        Assert.Equal("WIDGET", line.GetProperty("stockCode").GetString());
        Assert.Equal(3m, line.GetProperty("quantity").GetDecimal());
    }

    [Fact]
    public void Invoices_create_saves_the_invoice_and_reports_success()
    {
        // Trace: the seeded invoice is 1001, so this one becomes 1002. The request has one line,
        // so itemCount is 1. WIDGET starts with 97 in stock, and selling 2 leaves 95, which the
        // final items.get checks.
        var created = Payload("invoices.create", "{\"accountRef\":\"MAPLE\",\"date\":\"2026-12-01T00:00:00\",\"reference\":\"PO-9\",\"items\":[{\"stockCode\":\"WIDGET\",\"quantity\":2,\"unitPrice\":20}]}");
        Assert.Equal("1002", created.GetProperty("invoiceReference").GetString());
        Assert.Equal(1, created.GetProperty("itemCount").GetInt32());
        Assert.True(created.GetProperty("diagnostics")[0].GetProperty("success").GetBoolean());
        Assert.Equal("MAPLE", Payload("invoices.get", "{\"id\":\"PO-9\"}").GetProperty("invoice").GetProperty("accountRef").GetString());
        Assert.Equal(95m, Payload("items.get", "{\"id\":\"WIDGET\"}").GetProperty("quantityInStock").GetDecimal());
    }

    /// <summary>
    /// Each row gives a resource, a create body, an update body and the field that the update
    /// changes. The invoice row refers to a customer by its id rather than its code.
    /// </summary>
    [Theory]
    [InlineData("customers", "{\"code\":\"ZED\",\"name\":\"Zed Ltd\",\"billToContact\":{\"address\":{\"city\":\"Reno\"}}}", "{\"email\":\"zed@example.com\"}", "email")]
    [InlineData("suppliers", "{\"code\":\"ACME\",\"name\":\"Acme Parts\"}", "{\"isInactive\":true}", "isInactive")]
    [InlineData("invoices", "{\"customerReference\":{\"id\":\"" + Harbor + "\"},\"lines\":[{\"description\":\"Labour\",\"quantity\":1,\"unitPrice\":50,\"amount\":50}]}", "{\"customerNote\":\"Paid on delivery\"}", "customerNote")]
    public void Us_resources_are_created_listed_read_updated_and_deleted(string resource, string create, string update, string field)
    {
        // The id returned by the create drives every later command, and the steps must run in this
        // order: list, update, get, delete, then a failed get.
        var id = Payload("us.create", "{\"resource\":\"" + resource + "\",\"data\":" + create + "}").GetProperty("id").GetString();
        var command = "{\"resource\":\"" + resource + "\",\"id\":\"" + id + "\"";
        // A limit of 100 keeps the new record within the first page.
        Assert.Contains(id, Strings(Payload("us.list", "{\"resource\":\"" + resource + "\",\"limit\":100}").GetProperty("records"), "id"));
        var updated = Payload("us.update", command + ",\"data\":" + update + "}");
        // Both sides go through JsonElement.ToString, so strings compare by their text and
        // booleans as True or False.
        Assert.Equal(JsonDocument.Parse(update).RootElement.GetProperty(field).ToString(), updated.GetProperty(field).ToString());
        // The get reply must match the update reply as whole JSON text, so the property order
        // counts as well as the values.
        Assert.Equal(updated.ToString(), Payload("us.get", command + "}").ToString());
        Assert.True(Payload("us.delete", command + "}").GetProperty("deleted").GetBoolean());
        Assert.Equal("ResourceNotFound", Run("us.get", command + "}").GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Us_snapshot_returns_every_record_under_data()
    {
        // An accounts snapshot returns every row under data, and each row carries both its code
        // and its id.
        var rows = Payload("us.snapshot", "{\"resource\":\"accounts\"}").GetProperty("data");
        Assert.Equal(new[] { "1100", "4000" }, Strings(rows, "code"));
        Assert.Equal("0e4b7a19-9c62-4d85-a3f0-6b1d8e2c5f97", rows[0].GetProperty("id").GetString());
    }

    /// <summary>
    /// Each row gives an operation, a payload, a property and its expected text, read through
    /// ToString. The totalCount rows match the seeded data: two customers, two items and one
    /// invoice.
    /// </summary>
    [Theory]
    [InlineData("field-discovery.customers", "null", "totalCount", "2")]
    [InlineData("field-discovery.items", "null", "totalCount", "2")]
    [InlineData("field-discovery.invoices", "null", "totalCount", "1")]
    [InlineData("field-discovery.customer-create-surface", "null", "createSucceeded", "True")]
    [InlineData("field-discovery.item-create-surface", "null", "createSucceeded", "True")]
    [InlineData("field-discovery.invoice-create-surface", "null", "createSucceeded", "True")]
    [InlineData("field-discovery.invoice-create-assignment-probe", "{\"accountRef\":\"HARBOR\",\"stockCode\":\"WIDGET\",\"reference\":\"PO-1\"}", "validateError", "Validate() succeeded.")]
    public void Field_discovery_reports_on_the_sdk(string operation, string payload, string property, string expected)
    {
        Assert.Equal(expected, Payload(operation, payload).GetProperty(property).ToString());
    }

    /// <summary>
    /// One row per error code: a missing company folder, unknown ids for a named and for a generic
    /// get, a refused and an unknown application id, and an invoice for an unknown customer.
    /// Further rows cover a duplicate code given in lowercase, a customer without a name, a create
    /// on read-only tax codes, and a journal entry create that reports OutcomeUnknown.
    /// </summary>
    [Theory]
    [InlineData("company.get", "null", App, "/no/such/company", "CompanyNotFound")]
    [InlineData("customers.get", "{\"id\":\"NOBODY\"}", App, null, "ResourceNotFound")]
    [InlineData("invoices.get", "{\"id\":\"9999\"}", App, null, "ResourceNotFound")]
    [InlineData("us.get", "{\"resource\":\"items\",\"id\":\"11111111-1111-1111-1111-111111111111\"}", App, null, "ResourceNotFound")]
    [InlineData("company.get", "null", "refused-app", null, "AuthorizationDenied")]
    [InlineData("company.get", "null", "unknown-app", null, "AuthorizationPending")]
    [InlineData("invoices.create", "{\"accountRef\":\"NOBODY\"}", App, null, "CustomerNotFound")]
    [InlineData("us.create", "{\"resource\":\"customers\",\"data\":{\"code\":\"harbor\",\"name\":\"Again\"}}", App, null, "ResourceExists")]
    [InlineData("us.create", "{\"resource\":\"customers\",\"data\":{\"code\":\"NONAME\"}}", App, null, "InvalidResourceData")]
    [InlineData("us.create", "{\"resource\":\"tax-codes\",\"data\":{\"code\":\"T1\"}}", App, null, "ReadOnlyResource")]
    [InlineData("us.create", "{\"resource\":\"journal-entries\",\"data\":{\"lines\":[{\"amount\":5}]}}", App, null, "OutcomeUnknown")]
    public void Failures_come_back_as_bridge_error_codes(string operation, string payload, string application, string? companyPath, string code)
    {
        // Run is used instead of Payload, because Payload would fail the assertion on success.
        var reply = Run(operation, payload, application, companyPath: companyPath);
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.Equal(code, reply.GetProperty("error").GetProperty("code").GetString());
    }
}
