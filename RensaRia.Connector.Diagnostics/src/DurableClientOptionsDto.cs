
/*
 * Immutable record that holds a saved login, an installation id and an inbox directory.
 */
namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// HttpOnly is optional and stays false unless a caller passes true.
/// </summary>
internal sealed record DurableClientOptionsDto(
    SavedLogin Login,
    string InstallationId,
    string InboxDirectory,
    bool HttpOnly = false);
