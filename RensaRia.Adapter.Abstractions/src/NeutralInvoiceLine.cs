/*
 * Holds one invoice line as an immutable record in a neutral shape. Every field is optional. A
 * constructor and a matching Deconstruct let it be built and taken apart by position.
 */
namespace RensaRia.Adapter.Abstractions;

public sealed record NeutralInvoiceLine
{
    public string? LineId { get; init; }
    public string? ItemId { get; init; }
    public string? AccountId { get; init; }
    public string? Description { get; init; }
    public decimal? Quantity { get; init; }
    public decimal? UnitPrice { get; init; }
    public decimal? Amount { get; init; }

    /// <summary>
    /// Stores each argument as given, without checks, so Amount is never derived from Quantity
    /// times UnitPrice. For example, 2 and 5.00 may sit beside any Amount, including null.
    /// </summary>
    public NeutralInvoiceLine(string? LineId, string? ItemId, string? AccountId, string? Description, decimal? Quantity, decimal? UnitPrice, decimal? Amount)
    {
        this.LineId = LineId;
        this.ItemId = ItemId;
        this.AccountId = AccountId;
        this.Description = Description;
        this.Quantity = Quantity;
        this.UnitPrice = UnitPrice;
        this.Amount = Amount;
    }

    public void Deconstruct(out string? LineId, out string? ItemId, out string? AccountId, out string? Description, out decimal? Quantity, out decimal? UnitPrice, out decimal? Amount)
    {
        LineId = this.LineId;
        ItemId = this.ItemId;
        AccountId = this.AccountId;
        Description = this.Description;
        Quantity = this.Quantity;
        UnitPrice = this.UnitPrice;
        Amount = this.Amount;
    }
}
