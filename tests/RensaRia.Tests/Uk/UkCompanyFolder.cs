/*
 * Test fixture that creates a UK company as JSON files in a fresh temporary ACCDATA folder, opens
 * it through SdoConnectionManager with an in-process SdoEngine, and exposes the UK adapter over
 * that connection. Run wraps an operation and payload in a command envelope and calls the adapter
 * synchronously. Ok also asserts success and returns the payload as a JsonNode. Dispose closes the
 * connection before deleting the folder.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using RensaRia.Adapter.Abstractions;
using RensaRia.Adapter.Abstractions.Generated;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;
using SdoStandIn;

namespace RensaRia.Tests.Uk;

/// <summary>
/// A company in a temporary ACCDATA folder, opened through SdoConnectionManager's engine
/// constructor with the stand-in engine, and the UK adapter over it.
/// </summary>
public sealed class UkCompanyFolder : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rensaria-uk-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// SETUP has a single user, manager, with a fixed password; passing another value lets a test
    /// open the company with credentials that do not match it.
    /// </summary>
    public UkCompanyFolder(string password = "secret")
    {
        DataPath = Path.Combine(_root, "ACCDATA");
        Directory.CreateDirectory(DataPath);
        // Each Write creates an object-name .json file, and record files name their key field; the
        // counts here (four customers, four stock items, three nominal accounts, one invoice) are
        // what list tests can rely on.
        Write("SETUP", """{"users": {"manager": "secret"}}""");
        Write("CompanyData", """{"records": [{"NAME": "Hill Farm Ltd", "COUNTRY_CODE": "GB", "CURRENCY_CODE": "GBP", "FINANCIAL_YEAR_START": "2026-04-01", "PROGRAM_TYPE": 2}]}""");
        Write("CustomerRecord", """
            {"key": "ACCOUNT_REF", "records": [
              {"ACCOUNT_REF": "ABB001", "NAME": "Abbey Stores", "TELEPHONE": "01632 960001", "BALANCE": 120.5, "ON_HOLD": false},
              {"ACCOUNT_REF": "BRO002", "NAME": "Brook Garage", "BALANCE": 0, "ON_HOLD": false},
              {"ACCOUNT_REF": "CAS003", "NAME": "Castle Bakery", "BALANCE": 75.25, "ON_HOLD": true},
              {"ACCOUNT_REF": "DAL004", "NAME": "Dale Farm", "BALANCE": 10, "ON_HOLD": false}]}
            """);
        Write("StockRecord", """
            {"key": "STOCK_CODE", "records": [
              {"STOCK_CODE": "BOLT-10", "DESCRIPTION": "Bolt 10mm", "SALES_PRICE": 0.4, "QTY_IN_STOCK": 500},
              {"STOCK_CODE": "NUT-10", "DESCRIPTION": "Nut 10mm", "SALES_PRICE": 0.1, "QTY_IN_STOCK": 800},
              {"STOCK_CODE": "WASH-10", "DESCRIPTION": "Washer 10mm", "SALES_PRICE": 0.05, "QTY_IN_STOCK": 1200},
              {"STOCK_CODE": "DRILL", "DESCRIPTION": "Drill", "SALES_PRICE": 49.99, "QTY_IN_STOCK": 3}]}
            """);
        Write("NominalRecord", """
            {"key": "ACCOUNT_REF", "records": [
              {"ACCOUNT_REF": "1200", "NAME": "Bank Current Account", "ACCOUNT_TYPE": 1, "BALANCE": 5000},
              {"ACCOUNT_REF": "4000", "NAME": "Sales", "ACCOUNT_TYPE": 3, "BALANCE": -2500},
              {"ACCOUNT_REF": "7500", "NAME": "Office Costs", "ACCOUNT_TYPE": 4, "BALANCE": 300}]}
            """);
        // The invoice refers to ABB001, a customer that exists in CustomerRecord.
        Write("InvoiceRecord", """
            {"key": "DOCUMENT_NUMBER", "records": [
              {"DOCUMENT_NUMBER": 1, "ACCOUNT_REF": "ABB001", "DOCUMENT_DATE": "2026-05-01", "NET_AMOUNT": 100, "TAX_AMOUNT": 20}]}
            """);
        // The engine instance is passed straight to the constructor, with the data path and
        // credentials supplied as options.
        Connection = new SdoConnectionManager(
            NullLogger<SdoConnectionManager>.Instance,
            new ConnectorOptions { SageDataPath = DataPath, SageUsername = "manager", SagePassword = password },
            new SdoEngine());
        Adapter = new UkSage50Adapter(Connection, NullLogger<UkSage50Adapter>.Instance);
    }

    public string DataPath { get; }

    public SdoConnectionManager Connection { get; }

    public UkSage50Adapter Adapter { get; }

    /// <summary>
    /// Blocks on the async call; the envelope carries region uk, connector type sage50-uk, a 60000
    /// ms timeout and no idempotency key.
    /// </summary>
    public ExecutionResult Run(string operation, string payload = "{}") =>
        Adapter.ExecuteAsync(
            new CommandRequestEnvelope("command.request", "2026-04-17", "message-1", "correlation-1", "account-1",
                "connection-1", "uk", "sage50-uk", operation, JsonDocument.Parse(payload).RootElement, 60000, null,
                DateTimeOffset.UtcNow),
            CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Runs the command, asserts it succeeded and returns its payload.
    /// </summary>
    public JsonNode Ok(string operation, string payload = "{}")
    {
        var result = Run(operation, payload);
        // When the command fails, its error message becomes the assertion's failure text.
        Xunit.Assert.True(result.Success, result.Error?.Message);
        // Re-parses the raw payload text into a new mutable JsonNode, separate from the result's
        // JsonElement.
        return JsonNode.Parse(result.Payload!.Value.GetRawText())!;
    }

    private void Write(string objectName, string json) => File.WriteAllText(Path.Combine(DataPath, objectName + ".json"), json);

    public void Dispose()
    {
        // The connection is disposed first, so the company is closed before its folder is deleted.
        Connection.Dispose();
        Directory.Delete(_root, true);
    }
}
