/*
 * Immutable record types for a customer: an address, a customer as read back with its source,
 * revision and optional diagnostics, and a request to create one.
 */
using System.Collections.Generic;

namespace RensaRia.Adapter.Abstractions
{
    public sealed record NeutralAddress(
        string? Line1,
        string? Line2,
        string? City,
        string? Region,
        string? PostalCode,
        string? Country
    );

    /// <summary>
    /// Diagnostics defaults to null when omitted; record equality compares that list by reference,
    /// not by its items.
    /// </summary>
    public sealed record NeutralCustomer(
        string? Id,
        string? ObjectType,
        string? CreatedAt,
        string? UpdatedAt,
        string? RevisionNumber,
        NeutralResourceSource Source,
        string? Code,
        string? Name,
        string? DisplayName,
        string? Email,
        string? Phone,
        string? Status,
        NeutralAddress? Address,
        string? CustomerNumber,
        decimal? Balance,
        IReadOnlyList<NeutralAdapterDiagnostic>? Diagnostics = null
    );

    /// <summary>
    /// Only ExternalId, Code and CustomerNumber are declared non-nullable; every other field may be
    /// left null.
    /// </summary>
    public sealed record NeutralCustomerCreateRequest(
        string ExternalId,
        string? RevisionNumber,
        string Code,
        string? Name,
        string? DisplayName,
        string? Email,
        string? Phone,
        string? Status,
        NeutralAddress? Address,
        string CustomerNumber,
        decimal? Balance
    );
}
