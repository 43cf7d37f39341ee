/*
 * Finds SDO engine registrations under HKEY_CLASSES_ROOT in both the 32-bit and 64-bit registry
 * views, resolves each one's in-process COM server path and reads that DLL's file version. Detect
 * builds the sorted list of installations. Select then narrows it to the process architecture and
 * an optional major version, and throws a user-facing message unless exactly one existing,
 * consistent and supported engine remains. IsSupported checks a version against SupportedReleases
 * by major and minor only. The records at the end carry catalog and write-validation data.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.UK;

public static class SdoInstallationDiscovery
{
    public static bool IsSupported(Version version) =>
        SupportedReleases.Any(release =>
            release.Major == version.Major && release.Minor == version.Minor);

    public static IReadOnlyList<SdoInstallation> Detect()
    {
        var installations = new List<SdoInstallation>();
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
            foreach (var name in classesRoot.GetSubKeyNames().Where(name =>
                         name.StartsWith("SDOEngine.", StringComparison.OrdinalIgnoreCase)))
            {
                // The range skips the 10-character "SDOEngine." prefix. NumberStyles.None rejects
                // signs, spaces and separators, so "SDOEngine.30" yields 30, while "SDOEngine.30a"
                // is skipped.
                if (!int.TryParse(name[10..], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var major))
                    continue;
                using var classKey = classesRoot.OpenSubKey($@"{name}\CLSID");
                // The CLSID default value under the ProgID names the class whose InprocServer32
                // default value holds the engine DLL path.
                if (classKey?.GetValue(null) is not string className) continue;
                using var serverKey = classesRoot.OpenSubKey($@"CLSID\{className}\InprocServer32");
                if (serverKey?.GetValue(null) is not string enginePath) continue;
                // Surrounding quotes are trimmed and environment variables are expanded before the
                // file check, so a registered path like "%ProgramFiles%\..." resolves to a real
                // location.
                var expandedPath = Environment.ExpandEnvironmentVariables(enginePath.Trim('"'));
                var exists = File.Exists(expandedPath);
                // If the DLL is missing, the version falls back to major.0 from the ProgID. Select
                // later rejects such an entry through EngineExists.
                var version = new Version(major, 0);
                if (exists)
                {
                    var info = FileVersionInfo.GetVersionInfo(expandedPath);
                    version = new Version(
                        info.FileMajorPart,
                        info.FileMinorPart,
                        info.FileBuildPart,
                        info.FilePrivatePart);
                }
                installations.Add(new(
                    name,
                    major,
                    version,
                    view == RegistryView.Registry32 ? Architecture.X86 : Architecture.X64,
                    expandedPath,
                    exists));
            }
        }

        // The newest file version comes first, and equal versions are ordered by architecture.
        return installations
            .OrderByDescending(item => item.Version)
            .ThenBy(item => item.Architecture)
            .ToArray();
    }

    public static SdoInstallation Select(
        IEnumerable<SdoInstallation> installations,
        Architecture processArchitecture,
        int? majorVersion = null)
    {
        // Without majorVersion, every installation of the architecture counts. Two different
        // majors therefore raise the multiple-versions error rather than picking the newest.
        var matches = installations
            .Where(item => item.Architecture == processArchitecture &&
                           (!majorVersion.HasValue || item.MajorVersion == majorVersion.Value))
            .ToArray();
        if (matches.Length == 0)
            throw new InvalidOperationException(
                $"No matching {processArchitecture} Sage SDO runtime found. Install SDO for your Sage 50 UK version.");
        if (matches.Length > 1)
            throw new InvalidOperationException(
                "Multiple SDO versions found. Select the version matching this company before connecting.");
        if (!matches[0].EngineExists)
            throw new InvalidOperationException("SDO registration points to a missing engine. Repair SDO: " + matches[0].EnginePath);
        // This compares the ProgID major with the DLL's file major. For example, SDOEngine.30
        // registered against a 29.x DLL fails here.
        if (matches[0].Version.Major != matches[0].MajorVersion)
            throw new InvalidOperationException("SDO registration and engine versions disagree. Repair the matching Sage SDO installation.");
        if (!IsSupported(matches[0].Version))
            throw new InvalidOperationException(
                $"Sage SDO {matches[0].Version} is outside Boost's supported releases: {string.Join(", ", SupportedReleases)}. Install the matching Sage and SDO release before connecting.");
        return matches[0];
    }

    /// <summary>
    /// Each entry is a major.minor pair, and each major has exactly one accepted minor.
    /// </summary>
    public static IReadOnlyList<Version> SupportedReleases { get; } = Array.AsReadOnly(new[]
    {
        new Version(26, 3),
        new Version(27, 2),
        new Version(28, 1),
        new Version(29, 2),
        new Version(30, 1),
        new Version(31, 1),
        new Version(32, 1),
        new Version(33, 1),
        new Version(34, 1)
    });
}

internal sealed record SdoFieldDto(string Name, SdoFieldType Type, int Length, int DecimalPlaces);
internal sealed record SdoObjectDto(string Fields);
internal sealed record SdoVersionDto(string Release, Dictionary<string, SdoObjectDto> Objects);
internal sealed record SdoCatalogDto(Dictionary<string, SdoVersionDto> Versions,
    Dictionary<string, SdoFieldDto[]> Fields);
internal sealed record UkResourceDefinitionDto(UkResource Resource, string Object, string[] Keys,
    string[] Writable, string ChildObject);
/// <summary>
/// Pairs a resource definition with its resolved field list, the durable operation and the command
/// being validated.
/// </summary>
internal sealed record SdoWriteValidationDto(UkResourceDefinitionDto Definition,
    IReadOnlyList<SdoFieldDto> Fields, DurableOperation Operation, UkResourceCommandDto Command);
