/*
 * Holds the tray app's saved state: companies, pairings, logins, app connections and a rolling
 * activity log. SavedCompany works out its region, connector type, names and ConnectorOptions from
 * its edition and data path. Those JsonIgnore members are computed on each read and are not
 * serialized. For editions other than UK and US, Region and EditionName throw. DesktopSettings
 * rebuilds one login's connections from a server update and keeps activity to the last 24 hours.
 */
using System.Text.Json.Serialization;
using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

internal sealed record SavedCompany(
    string DataPath,
    string Username,
    string Password,
    int SdoMajorVersion)
{
    /// <summary>
    /// A new record gets a fresh GUID here; an Id present in the saved JSON replaces it.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public ConnectorEdition Edition { get; init; }
    public string ApplicationId { get; init; } = "";
    public string? Sage50UsApiDirectory { get; init; }

    [JsonIgnore]
    public SageRegion Region => Edition switch
    {
        ConnectorEdition.UK => SageRegion.UK,
        ConnectorEdition.US => SageRegion.US,
        _ => throw new InvalidDataException("Unknown Sage edition.")
    };

    [JsonIgnore]
    public string ConnectorType => WireEnumConverter<ConnectorEdition>.Name(Edition);

    [JsonIgnore]
    public string EditionName => Edition switch
    {
        ConnectorEdition.UK => "Sage 50 UK",
        ConnectorEdition.US => "Sage 50 US",
        _ => throw new InvalidDataException("Unknown Sage edition.")
    };

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Trailing slashes are trimmed so the last real folder is used. For
            // "C:\Data\Acme\ACCDATA\", UK gives "Acme" (the parent) and US gives "ACCDATA". When
            // the lookup returns null, the fixed fallback name is used instead.
            var trimmed = DataPath.TrimEnd('\\', '/');
            return (Edition == ConnectorEdition.UK
                ? Directory.GetParent(trimmed)?.Name
                : Path.GetFileName(trimmed)) ?? "Sage company";
        }
    }

    /// <summary>
    /// Region becomes lowercase ("uk" or "us"). The company path is set only for US companies.
    /// </summary>
    public ConnectorOptions ToOptions() => new()
    {
        Region = Region.ToString().ToLowerInvariant(),
        ConnectorType = ConnectorType,
        SageDataPath = DataPath,
        SageUsername = Username,
        SagePassword = Password,
        SageSdoMajorVersion = SdoMajorVersion,
        SageApplicationId = ApplicationId,
        Sage50UsApiDirectory = Sage50UsApiDirectory,
        Sage50UsCompanyPath = Edition == ConnectorEdition.US ? DataPath : null,
        SageApplicationName = "Northwind Sage",
        // Left unset, every US company would run the "fail" runtime, which only says to set "live".
        UsRuntimeMode = "live"
    };

    public override string ToString() => $"{DisplayName} · {EditionName}";
}

internal sealed record SavedPairing(
    string AccountId,
    string ConnectionId,
    string Token,
    string DisplayName,
    string BaseUrl)
{
    public override string ToString() => DisplayName;
}

internal sealed class DesktopSettings
{
    public string InstallationId { get; set; } = Guid.NewGuid().ToString();
    public string? SelectedLoginId { get; set; }
    public List<SavedLogin> Logins { get; set; } = [];
    public List<SavedCompany> Companies { get; set; } = [];
    public List<SavedAppConnection> Connections { get; set; } = [];
    public List<DesktopActivity> Activity { get; set; } = [];
    public SavedCompany? Company { get; set; }
    public SavedPairing? Pairing { get; set; }
    public bool TrayNoticeShown { get; set; }

    /// <summary>
    /// Builds this login's wanted connections from the bindings. A binding is skipped unless a
    /// saved company matches both its Id and its edition. An existing entry with the same
    /// connection and company is reused, so its stored display name is kept. Returns false when
    /// nothing changed and true after replacing the entries.
    /// </summary>
    public bool UpdateConnections(DesktopConnectionsUpdateDto update)
    {
        var before = Connections.Where(connection => connection.LoginId == update.Login.Id).ToArray();
        var after = new List<SavedAppConnection>();
        foreach (var binding in update.Bindings)
        {
            var company = Companies.FirstOrDefault(company =>
                company.Id == binding.CompanyId && company.Edition == binding.Edition);
            if (company is null)
            {
                continue;
            }

            after.Add(
                before.FirstOrDefault(connection => connection.ConnectionId == binding.ConnectionId && connection.CompanyId == binding.CompanyId)
                ?? new SavedAppConnection(update.Login.Id, binding.ConnectionId, binding.CompanyId, company.DisplayName));
        }

        // Records compare by value, and order counts here, so bindings that only change order
        // still count as a change.
        if (before.SequenceEqual(after))
        {
            return false;
        }

        // Other logins' connections stay as they were. This login's rebuilt entries go to the end
        // of the list.
        Connections.RemoveAll(connection => connection.LoginId == update.Login.Id);
        Connections.AddRange(after);
        return true;
    }

    /// <summary>
    /// Any entry with the same Id is replaced, and the newest goes first. Entries more than 24
    /// hours older than this one are dropped. For example, an activity at 12:00 removes everything
    /// before 12:00 the day before.
    /// </summary>
    public void Record(DesktopActivity activity)
    {
        Activity.RemoveAll(item => item.Id == activity.Id);
        Activity.Insert(0, activity);
        Activity.RemoveAll(item => item.At < activity.At.AddHours(-24));
    }

    /// <summary>
    /// Load calls this with the current time. An entry still marked Running from an earlier run
    /// cannot finish, so it becomes Interrupted. Entries older than 24 hours are dropped.
    /// </summary>
    public void RecoverInterruptedActivity(DateTimeOffset now)
    {
        Activity = Activity
            .Where(item => item.At >= now.AddHours(-24))
            .Select(item => item.Result == DesktopActivityResult.Running ? item with { Result = DesktopActivityResult.Interrupted } : item)
            .ToList();
    }
}
