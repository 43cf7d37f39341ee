using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;
using RensaRia.Connector.US;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// One edition found on this PC, with the folder it was found in.
/// </summary>
internal sealed record SageProduct(SageRegion Region, string Location);

/// <summary>
/// What is installed on this PC: the editions, the registered UK runtimes and the UK company
/// folders. --detect prints it and the Company page fills its lists from it.
/// </summary>
internal sealed record SageInventory(
    IReadOnlyList<SageProduct> Products,
    IReadOnlyList<SdoInstallation> Runtimes,
    IReadOnlyList<string> CompanyPaths)
{
    public static SageInventory Detect()
    {
        var runtimes = SdoInstallationDiscovery.Detect();
        var products = new List<SageProduct>();
        // UK counts as installed when any runtime is registered; US when its API DLL is in the
        // folder the US service would load it from.
        if (runtimes.Count > 0)
        {
            products.Add(new(SageRegion.UK, Path.GetDirectoryName(runtimes[0].EnginePath) ?? runtimes[0].EnginePath));
        }
        var apiDirectory = UsLiveRuntimeConfiguration.ResolveApiDirectory(new ConnectorOptions());
        if (File.Exists(Path.Combine(apiDirectory, UsLiveRuntimeConfiguration.ApiAssemblyFileName)))
        {
            products.Add(new(SageRegion.US, apiDirectory));
        }
        return new(products, runtimes, FindCompanyPaths(runtimes));
    }

    /// <summary>
    /// UK companies live in "...\V{major}\{company}\ACCDATA" under the shared application data
    /// folder, two levels down; CompanySetupSelection reads the major back from that form.
    /// </summary>
    private static string[] FindCompanyPaths(IReadOnlyList<SdoInstallation> runtimes)
    {
        if (runtimes.Count == 0)
        {
            return [];
        }
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var versions = runtimes.Select(runtime => "V" + runtime.MajorVersion).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        foreach (var vendor in Subfolders(root))
        foreach (var product in Subfolders(vendor))
        foreach (var version in Subfolders(product).Where(folder => versions.Contains(Path.GetFileName(folder))))
        foreach (var company in Subfolders(version))
        {
            var data = Path.Combine(company, "ACCDATA");
            if (Directory.Exists(data))
            {
                paths.Add(data);
            }
        }
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Folders this user may not list are skipped rather than failing detection.
    /// </summary>
    private static IEnumerable<string> Subfolders(string path)
    {
        try
        {
            return Directory.GetDirectories(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
