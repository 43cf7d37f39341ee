/*
 * Immutable records hold item, invoice and invoice-line data as strings and nullable numbers, and
 * record equality compares every field by value.
 */
namespace RensaRia.Connector.US;

internal sealed record UsItem(string StockCode, string Description, string Category, string NominalCode, string UnitOfSale,
    decimal? SalesPrice, decimal? CostPrice, decimal? QuantityInStock, short? TaxCode);

/// <summary>
/// Date and DueDate stay unparsed strings, and both amounts may be null.
/// </summary>
internal sealed record UsInvoice(string TransactionNumber, string Type, string Date, string DueDate, string Status, string AccountRef,
    string NominalCode, string Details, string Reference, decimal? NetAmount, decimal? TaxAmount);

internal sealed record UsInvoiceLine(string LineId, string StockCode, string AccountRef, string Description,
    decimal? Quantity, decimal? UnitPrice, decimal? NetAmount);
