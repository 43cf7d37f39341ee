/*
 * Immutable record of one object's success flag, with an error defaulting to null.
 */
namespace RensaRia.Connector.US;

internal sealed record UsRuntimeDiagnostic(string ObjectName, bool Success, string? Error = null);
