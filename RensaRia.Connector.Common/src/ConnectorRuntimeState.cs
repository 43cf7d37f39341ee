/*
 * Relays connector status to subscribers: callers report connection state, activity or connection
 * lists, and each report is raised at once as an event to attached handlers, with nothing stored
 * between reports.
 */
namespace RensaRia.Connector.Common;

public sealed record ConnectorPairingConnection(
    string AccountId,
    string ConnectionId,
    string Region,
    string ConnectorType,
    string DisplayName);

public sealed record ConnectorActivity(
    string Id,
    string Operation,
    ActivityOutcome Outcome,
    DateTimeOffset At)
{
    public SageResource? Resource { get; init; }
}

public sealed class ConnectorRuntimeState
{
    public event Action<CloudConnectionState>? ConnectionChanged;

    public event Action<ConnectorActivity>? ActivityChanged;

    public event Action<IReadOnlyList<ConnectionBindingDto>>? ConnectionsChanged;

    /// <summary>
    /// Every Report method does nothing when no handler is subscribed, because of the
    /// null-conditional invoke.
    /// </summary>
    public void ReportConnection(CloudConnectionState state) => ConnectionChanged?.Invoke(state);

    public void ReportActivity(ConnectorActivity activity) => ActivityChanged?.Invoke(activity);

    public void ReportActivity(DurableCommandDto command, ActivityOutcome outcome)
    {
        // Resource is read only when the payload is a JSON object with a "resource" property;
        // otherwise it stays null.
        SageResource? resource = command.Payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
            command.Payload.TryGetProperty("resource", out var element)
                ? System.Text.Json.JsonSerializer.Deserialize<SageResource>(element, DurableProtocol.Json)
                : null;
        // The job id becomes the activity id, and the time is taken in UTC when reported.
        ReportActivity(new ConnectorActivity(
            command.JobId,
            WireEnumConverter<DurableOperation>.Name(command.Operation),
            outcome,
            DateTimeOffset.UtcNow)
        {
            Resource = resource
        });
    }

    public void ReportConnections(IReadOnlyList<ConnectionBindingDto> connections) => ConnectionsChanged?.Invoke(connections);
}
