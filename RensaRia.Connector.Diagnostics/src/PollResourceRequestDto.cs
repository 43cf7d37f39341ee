using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Wire DTO for polling a resource. Carries the connection binding and
/// the resource to poll, with no behavior of its own.
/// </summary>
internal sealed record PollResourceRequestDto(
    ConnectionBindingDto Binding,
    SageResource Resource);
