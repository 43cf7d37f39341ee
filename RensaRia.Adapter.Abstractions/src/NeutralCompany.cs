using System.Collections.Generic;

namespace RensaRia.Adapter.Abstractions;

/// <summary>
/// Connector-neutral Company object that adapter contracts exchange.
/// Carries the company fields plus a Source block surfacing the native
/// provenance.
/// </summary>
public sealed record NeutralCompany(
    string Id,
    string ObjectType,
    string CreatedAt,
    string UpdatedAt,
    string RevisionNumber,
    NeutralResourceSource Source,
    string Name,
    string LegalName,
    string Country,
    string Currency,
    string FiscalYearStart,
    IReadOnlyList<NeutralAdapterDiagnostic>? Diagnostics = null);

/// <summary>Adapter-neutral source of a resource: connector type and native id.</summary>
public sealed record NeutralResourceSource(string ConnectorType, string NativeId);

/// <summary>
/// Adapter-neutral diagnostic carried on a neutral object.
/// </summary>
public sealed record NeutralAdapterDiagnostic(
    string Source,
    string Code,
    string Message,
    string Severity);
