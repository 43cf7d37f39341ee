namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Newer SDKs generate this class for WinForms apps; net48 gets none, so it is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
