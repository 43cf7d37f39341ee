/*
 * Pairs a saved login with a list of connection bindings.
 */
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

internal sealed record DesktopConnectionsUpdateDto(
    SavedLogin Login,
    IReadOnlyList<ConnectionBindingDto> Bindings);
