/*
 * Defines the shapes passed between the connector and a session: result records for listing,
 * fetching and creating invoices, mutable request classes for an invoice and its lines, and an
 * exception that carries a failure code. Every result record pairs its payload with a list of
 * runtime diagnostics, so one call can return both data and warnings.
 */
namespace RensaRia.Connector.US;

internal sealed record UsInvoiceListResult(string SourceObject, IReadOnlyList<UsRuntimeDiagnostic> Diagnostics, IReadOnlyList<UsInvoice> Invoices);
/// <summary>
/// Invoice is nullable while Lines is a separate list, so a lookup that finds no invoice can still
/// return its diagnostics.
/// </summary>
internal sealed record UsInvoiceGetResult(string SourceObject, IReadOnlyList<UsRuntimeDiagnostic> Diagnostics, UsInvoice? Invoice, IReadOnlyList<UsInvoiceLine> Lines);
internal sealed record UsInvoiceCreateResult(string ObjectName, string? InvoiceReference, string? AccountRef, int ItemCount, IReadOnlyList<UsRuntimeDiagnostic> Diagnostics);
/// <summary>
/// Every property is nullable, so a request carries only what the caller set, and checking required
/// fields is left to the code that consumes it.
/// </summary>
internal sealed class UsInvoiceCreateRequest
{
    public string? AccountRef { get; set; }
    public DateTime? Date { get; set; }
    public string? Reference { get; set; }
    public string? ExternalReference { get; set; }
    public string? Details { get; set; }
    public string? NominalCode { get; set; }
    public short? TaxCode { get; set; }
    public string? ContactName { get; set; }
    public List<UsInvoiceCreateLine>? Items { get; set; }
}
internal sealed class UsInvoiceCreateLine
{
    public string? StockCode { get; set; }
    public string? Description { get; set; }
    public string? NominalCode { get; set; }
    public short? TaxCode { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? NetAmount { get; set; }
    public decimal? FullNetAmount { get; set; }
    public decimal? TaxAmount { get; set; }
    public decimal? TaxRate { get; set; }
    public string? UnitOfSale { get; set; }
    public string? Comment1 { get; set; }
    public string? Comment2 { get; set; }
}
internal sealed class UsConnectorException : Exception
{
    /// <summary>
    /// The detail becomes the exception's Message and is also kept in Detail; when it is null,
    /// Exception supplies its default message.
    /// </summary>
    public UsConnectorException(UsFailureCode code, string? detail = null) : base(detail) { Code = code; Detail = detail; }
    public UsFailureCode Code { get; }
    public string? Detail { get; }
}
