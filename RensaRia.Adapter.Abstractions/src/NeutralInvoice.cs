/*
 * Immutable records that hold an invoice and its create lines in a neutral shape, with nearly
 * every field nullable.
 */
using System.Text.Json;

namespace RensaRia.Adapter.Abstractions;

/// <summary>
/// Lines is the only required collection, and Diagnostics is null when omitted. Dates and the
/// revision number stay as unparsed strings.
/// </summary>
public sealed record NeutralInvoice(
    string? Id,
    string? ObjectType,
    string? CreatedAt,
    string? UpdatedAt,
    string? RevisionNumber,
    NeutralResourceSource? Source,
    string? DocumentNumber,
    string? Status,
    string? TransactionDate,
    string? DueDate,
    string? Currency,
    decimal? Subtotal,
    decimal? TaxAmount,
    decimal? TotalAmount,
    string? CustomerId,
    string? InvoiceNumber,
    IReadOnlyList<NeutralInvoiceLine> Lines,
    IReadOnlyList<NeutralAdapterDiagnostic>? Diagnostics = null);

/// <summary>
/// Amount is stored beside Quantity and UnitPrice and is not computed from them here.
/// </summary>
public sealed record NeutralInvoiceCreateLine(
    string? LineId,
    string? ItemId,
    string? AccountId,
    string? Description,
    decimal? Quantity,
    decimal? UnitPrice,
    decimal? Amount);
