/*
 * Exercises the in-memory US store directly, with no processes involved. Lookups ignore case and
 * return null for unknown customers and items. Refusals throw UsConnectorException with a specific
 * code and leave the two seeded invoices as they were. Created invoices are numbered on from the
 * highest seeded number, and an invoice without items comes back with an empty line list.
 */
using RensaRia.Connector.US;
using Xunit;

namespace RensaRia.Tests.Us;

public class LocalFakeUsStoreTests
{
    /// <summary>
    /// Builds a one-line invoice request for the given account and stock code, at quantity 1 and
    /// unit price 5.
    /// </summary>
    private static UsInvoiceCreateRequest Invoice(string account, string stockCode) =>
        new() { AccountRef = account, Items = [new UsInvoiceCreateLine { StockCode = stockCode, Quantity = 1, UnitPrice = 5 }] };

    [Fact]
    public void Lookups_ignore_case_and_unknown_customers_or_items_are_null()
    {
        var store = new LocalFakeUsStore();

        Assert.Equal("ALDRIDGE", store.GetCustomer("aldridge")!.AccountRef);
        Assert.Equal("HOSE-50", store.GetItem("hose-50")!.StockCode);
        // The first invoice number is lowercased before the lookup, so invoice numbers must also
        // match without regard to case.
        Assert.Equal("ALDRIDGE", store.GetInvoice(store.ListInvoices(1).Invoices[0].TransactionNumber.ToLowerInvariant()).Invoice!.AccountRef);
        Assert.Null(store.GetCustomer("NOBODY"));
        Assert.Null(store.GetItem("NOTHING"));
    }

    [Theory]
    [InlineData("unknown invoice", "ResourceNotFound")]
    [InlineData("duplicate customer", "CustomerSaveFailed")]
    [InlineData("invoice for unknown customer", "CustomerNotFound")]
    [InlineData("unknown stock code", "InvoiceSaveFailed")]
    public void Refusals_carry_their_failure_code(string refusal, string expected)
    {
        var store = new LocalFakeUsStore();
        // Unlike customers and items, an unknown invoice throws ResourceNotFound instead of
        // returning null. A duplicate account reference is caught even though the request gives it
        // in lowercase.
        Action call = refusal switch
        {
            "unknown invoice" => () => store.GetInvoice("NO-SUCH-INVOICE"),
            "duplicate customer" => () => store.CreateCustomer(new UsCustomerCreateRequest { AccountRef = "brookside", Name = "Again" }),
            "invoice for unknown customer" => () => store.CreateInvoice(Invoice("NOBODY", "HOSE-50")),
            _ => () => store.CreateInvoice(Invoice("ALDRIDGE", "NO-SUCH-ITEM"))
        };

        Assert.Equal(expected, Assert.Throws<UsConnectorException>(call).Code.ToString());
        // After every refusal exactly the two seeded invoices remain, so a failed invoice create
        // adds nothing to the store.
        Assert.Equal(2, store.ListInvoices(null).Invoices.Count);
    }

    [Fact]
    public void Created_invoices_take_the_next_numbers_and_no_list_is_null()
    {
        var store = new LocalFakeUsStore();
        // Invoice numbers are parsed as integers. With a highest seeded number n, the two creates
        // must get n + 1 and n + 2; for example 1001 leads to 1002 and then 1003.
        var seeded = store.ListInvoices(null).Invoices.Max(invoice => int.Parse(invoice.TransactionNumber));

        var first = store.CreateInvoice(Invoice("aldridge", "seed-grs"));
        // A request with no Items is accepted, and reading the invoice back gives an empty Lines
        // list, not null.
        var second = store.CreateInvoice(new UsInvoiceCreateRequest { AccountRef = "CEDARWOOD" });

        Assert.Equal((seeded + 1).ToString(), first.InvoiceReference);
        Assert.Equal((seeded + 2).ToString(), second.InvoiceReference);
        Assert.Equal("ALDRIDGE", store.GetInvoice(first.InvoiceReference!).Invoice!.AccountRef);
        Assert.Empty(store.GetInvoice(second.InvoiceReference!).Lines);
        Assert.Equal(4, store.ListInvoices(null).Invoices.Count);
    }
}
