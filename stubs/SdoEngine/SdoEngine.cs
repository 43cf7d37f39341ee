// Stands in for the UK edition's data-objects engine: the COM object the UK connector creates by
// ProgID, its workspace collection and the workspace it connects to a company's ACCDATA folder.
// Mono cannot activate COM, so this managed engine is handed to SdoConnectionManager's engine
// constructor instead. Company data lives in JSON files in the ACCDATA folder (see SdoRecord.cs);
// SETUP.json there holds the users: {"users": {"manager": "password"}}.
using System.Reflection;
using System.Text.Json;

namespace SdoStandIn;

public sealed class SdoEngine
{
    public SdoWorkspaces Workspaces { get; } = new();
}

public sealed class SdoWorkspaces
{
    private readonly List<SdoWorkspace> _items = [];

    public SdoWorkspace Add(string name)
    {
        var workspace = new SdoWorkspace(name);
        _items.Add(workspace);
        return workspace;
    }
}

public sealed class SdoWorkspace(string name)
{
    private string? _dataPath;

    public string Name { get; } = name;

    /// <summary>
    /// The engine's release, which is this assembly's version.
    /// </summary>
    public string Version => typeof(SdoWorkspace).Assembly.GetName().Version!.ToString();

    /// <summary>
    /// Connects only when the folder holds SETUP.json and it lists the user with this password.
    /// </summary>
    public bool Connect(string dataPath, string username, string password, string applicationName)
    {
        var setup = Path.Combine(dataPath, "SETUP.json");
        if (!File.Exists(setup))
        {
            return false;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(setup));
        if (!document.RootElement.TryGetProperty("users", out var users) ||
            !users.TryGetProperty(username, out var stored) ||
            stored.GetString() != password)
        {
            return false;
        }

        _dataPath = dataPath;
        return true;
    }

    public void Disconnect() => _dataPath = null;

    /// <summary>
    /// Opens the record object whose data file is OBJECTNAME.json in the connected folder.
    /// </summary>
    public SdoRecord CreateObject(string objectName)
    {
        var dataPath = _dataPath ?? throw new InvalidOperationException("The workspace is not connected.");
        var file = Path.Combine(dataPath, objectName + ".json");
        return File.Exists(file) ? new SdoRecord(file) : throw new ArgumentException($"Unknown object: {objectName}");
    }
}
