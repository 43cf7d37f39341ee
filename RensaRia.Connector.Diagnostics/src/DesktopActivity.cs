/*
 * Desktop-side activity entry built from a connector activity. FromConnector maps the operation
 * name to a display kind and the outcome to a result, and copies the id, time and resource
 * unchanged.
 */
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
        // An operation name that fails to parse, and a parsed operation with no case here, both
        // fall back to SageOperation. For example, UkGet and UsList both become RecordsRead, and
        // the resource tells which records were read.
        var kind = WireEnumConverter<DurableOperation>.TryParse(activity.Operation, out var operation)
            ? operation switch
            {
                DurableOperation.CompanyGet => DesktopActivityKind.CompanyRead,
                DurableOperation.CustomersList => DesktopActivityKind.CustomersRead,
                DurableOperation.ItemsList => DesktopActivityKind.ItemsRead,
                DurableOperation.InfoGet => DesktopActivityKind.InfoRead,
                DurableOperation.UkList or DurableOperation.UkGet
                    or DurableOperation.UsList or DurableOperation.UsGet => DesktopActivityKind.RecordsRead,
                DurableOperation.UkCreate or DurableOperation.UsCreate => DesktopActivityKind.RecordsCreated,
                DurableOperation.UkUpdate or DurableOperation.UsUpdate => DesktopActivityKind.RecordsUpdated,
                DurableOperation.UkDelete or DurableOperation.UsDelete => DesktopActivityKind.RecordsDeleted,
                _ => DesktopActivityKind.SageOperation
            }
            : DesktopActivityKind.SageOperation;
        // DeliveryPending becomes NotDelivered, and any other outcome not listed here, including
        // unknown values, is reported as Failed.
        var result = activity.Outcome switch
        {
            ActivityOutcome.Completed => DesktopActivityResult.Completed,
            ActivityOutcome.Running => DesktopActivityResult.Running,
            ActivityOutcome.DeliveryPending => DesktopActivityResult.NotDelivered,
            _ => DesktopActivityResult.Failed
        };
        return new DesktopActivity(activity.Id, kind, result, activity.At)
        {
            Resource = activity.Resource
        };
    }
}
