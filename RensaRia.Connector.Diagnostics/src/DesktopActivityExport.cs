/*
 * Turns desktop activity into a three-column CSV and supplies the display names for its Action and
 * Result columns. CreateCsv keeps only entries from the 24 hours up to Now, sorts them, and writes
 * one CRLF-terminated row per entry under a fixed header.
 */
using System.Globalization;
using System.Text;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

internal sealed record DesktopActivityExportDto(
    IReadOnlyList<DesktopActivity> Activity,
    DateTimeOffset Now);

internal static class DesktopActivityExport
{
    /// <summary>Metadata only: no payload, product key, header, credential or secret.</summary>
    public static string CreateCsv(DesktopActivityExportDto request)
    {
        var csv = new StringBuilder("Time (UTC),Action,Result\r\n");
        // Both bounds are inclusive. With Now at 12:00, an entry at 12:00 the previous day is
        // kept, and one timed after Now is dropped.
        var from = request.Now.AddHours(-24);
        foreach (var item in request.Activity
            .Where(item => item.At >= from && item.At <= request.Now)
            .OrderBy(item => item.At)
            .ThenBy(item => item.Id, StringComparer.Ordinal))
        {
            // Each time is converted to UTC and written in round-trip format under the invariant
            // culture.
            csv.Append(item.At.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)).Append(',')
                .Append(ActionName(item)).Append(',').Append(ResultName(item.Result)).Append("\r\n");
        }
        return csv.ToString();
    }
    public static string ActionName(DesktopActivity activity) => activity.Kind switch
    {
        DesktopActivityKind.ConnectionCheck => "Sage connection",
        DesktopActivityKind.CustomersRead => "Read customers",
        DesktopActivityKind.ItemsRead => "Read items",
        DesktopActivityKind.CompanyRead => "Read company",
        DesktopActivityKind.CloudConnection => "App connection",
        DesktopActivityKind.InfoRead => "Read Sage details",
        DesktopActivityKind.RecordsRead => "Read " + ResourceName(activity.Resource),
        DesktopActivityKind.RecordsCreated => "Create " + ResourceName(activity.Resource),
        DesktopActivityKind.RecordsUpdated => "Update " + ResourceName(activity.Resource),
        DesktopActivityKind.RecordsDeleted => "Delete " + ResourceName(activity.Resource),
        _ => "Sage operation",
    };

    private static string ResourceName(SageResource? resource)
        => resource is { } value ? WireEnumConverter<SageResource>.Name(value).Replace('-', ' ') : "records";

    public static string ResultName(DesktopActivityResult result) => result switch
    {
        DesktopActivityResult.Completed => "Completed",
        DesktopActivityResult.Running => "Running",
        DesktopActivityResult.NotDelivered => "Sending",
        DesktopActivityResult.Interrupted => "Interrupted",
        _ => "Failed",
    };
}
