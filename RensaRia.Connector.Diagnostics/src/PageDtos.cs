namespace RensaRia.Connector.Diagnostics;

internal sealed record AppConnectionsPageDto(
    DesktopSettings Settings,
    SavedLogin Login,
    Func<bool> Save);

/// <summary>
/// Login is null when the page pairs by code instead of using a signed-in account.
/// </summary>
internal sealed record ConnectAppPageDto(
    DesktopSettings Settings,
    SavedLogin? Login,
    Func<ConnectAppResultDto, Task> Connected);
