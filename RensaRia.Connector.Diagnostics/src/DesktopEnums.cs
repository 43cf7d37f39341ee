namespace RensaRia.Connector.Diagnostics;

internal enum ConnectorView
{
    Activity,
    Company,
    Connections,
    Pairing,
    Settings,
    Diagnostics
}

internal enum SageAccessState
{
    Missing,
    Unchecked,
    Checking,
    Ready,
    NeedsAttention
}

internal enum DesktopActivityKind
{
    ConnectionCheck,
    CustomersRead,
    ItemsRead,
    CompanyRead,
    CloudConnection,
    InfoRead,
    RecordsRead,
    RecordsCreated,
    RecordsUpdated,
    RecordsDeleted,
    SageOperation
}

/// <summary>
/// Saved by name in the settings file (Program.JsonOptions writes enums as strings).
/// </summary>
internal enum DesktopActivityResult
{
    Running,
    Completed,
    Failed,
    NotDelivered,
    Interrupted
}
