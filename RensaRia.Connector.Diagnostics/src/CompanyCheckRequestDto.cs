/*
 * Pairs a saved company with the cancellation token for its check.
 */
namespace RensaRia.Connector.Diagnostics;

internal sealed record CompanyCheckRequestDto(
    SavedCompany Company,
    CancellationToken CancellationToken);
