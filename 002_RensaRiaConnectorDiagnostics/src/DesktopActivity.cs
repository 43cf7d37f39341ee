using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

internal sealed record DesktopActivity(
    string Id,
    DesktopActivityKind Kind,
    DesktopActivityResult Result,
    DateTimeOffset At)
{
    public SageResource? Resource { get; init; }

    public static DesktopActivity FromConnector(ConnectorActivity activity)
    {
        // Operations that cannot be parsed or have no mapping still get recorded as a generic Sage
        // operation, not dropped.
        var kind = WireEnumConverter<DurableOperation>.TryParse(activity.Operation, out var operation)
            ? operation switch
            {
                DurableOperation.CompanyRead => DesktopActivityKind.CompanyRead,
                DurableOperation.CustomersRead => DesktopActivityKind.CustomersRead,
                DurableOperation.ItemsRead => DesktopActivityKind.ItemsRead,
                DurableOperation.InfoRead => DesktopActivityKind.InfoRead,
                DurableOperation.ResourcesRead or DurableOperation.JournalsRead
                    or DurableOperation.IctypeRead or DurableOperation.XbrlRead => DesktopActivityKind.RecordsRead,
                DurableOperation.ResourcesCreate or DurableOperation.IctypeCreate => DesktopActivityKind.RecordsCreated,
                DurableOperation.ResourcesUpdate or DurableOperation.IctypeUpdate => DesktopActivityKind.RecordsUpdated,
                DurableOperation.ResourcesDelete or DurableOperation.IctypeDelete => DesktopActivityKind.RecordsDeleted,
                _ => DesktopActivityKind.SageOperation
            }
            : DesktopActivityKind.SageOperation;
        // Any other outcome maps to Failed, so this never produces Running or Completed for an
        // unknown state.
        var result = activity.Outcome switch
        {
            ActivityOutcome.Completed => DesktopActivityResult.Completed,
            ActivityOutcome.Running => DesktopActivityResult.Running,
            ActivityOutcome.NotDelivered => DesktopActivityResult.NotDelivered,
            _ => DesktopActivityResult.Failed
        };
        // Resource is carried over so the Records* kinds can name what was read or changed. Id and
        // At are kept for export ordering and filtering.
        return new DesktopActivity(activity.Id, kind, result, activity.At)
        {
            Resource = activity.Resource
        };
    }
}
