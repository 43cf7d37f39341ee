/*
 * Holds the fields of an invoice to create; every member is nullable, so any value, the line list
 * included, may be left out.
 */
namespace RensaRia.Adapter.Abstractions;

public sealed record NeutralInvoiceCreateRequest(
    string? ExternalId,
    string? RevisionNumber,
    string? DocumentNumber,
    string? Status,
    string? TransactionDate,
    string? DueDate,
    string? Currency,
    decimal? Subtotal,
    decimal? TaxAmount,
    decimal? TotalAmount,
    string? CustomerId,
    IReadOnlyList<NeutralInvoiceCreateLine>? Lines);
