/*
 * Picks the one installed SDO runtime to use for a company data path, or null when the choice is
 * not unique. Runtimes are first limited to the requested architecture. A major version then comes
 * from the saved UK company, if its path matches ignoring case and trailing separators, or else
 * from a known company path's grandparent folder name. Without a major version, the architecture
 * filter alone must leave exactly one runtime.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using RensaRia.Connector.Common;
using RensaRia.Connector.UK;

namespace RensaRia.Connector.Diagnostics;

internal sealed record CompanyRuntimeSelectionDto(SageInventory Inventory, SavedCompany? Saved, string DataPath,
                                                  System.Runtime.InteropServices.Architecture Architecture);

internal static class CompanySetupSelection
{
    public static SdoInstallation? ResolveRuntime(CompanyRuntimeSelectionDto request)
    {
        SdoInstallation[] compatible = request.Inventory.Runtimes.Where(item => item.Architecture == request.Architecture).ToArray();
        int? major = null;
        SavedCompany? saved = request.Saved;

        if (saved is not null &&
            saved.Edition == ConnectorEdition.UK &&
            string.Equals(saved.DataPath.TrimEnd('\\', '/'), request.DataPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            major = saved.SdoMajorVersion;
        }
        else if (request.Inventory.CompanyPaths.Contains(request.DataPath, StringComparer.OrdinalIgnoreCase))
        {
            // For C:\Data\V28\Co\ACCDATA this yields "V28".
            string? versionText = Directory.GetParent(request.DataPath)?.Parent?.Name;

            // NumberStyles.None rejects signs and spaces, so "V28" gives 28 while "V+28" leaves
            // major null.
            if (versionText?.StartsWith("V", StringComparison.OrdinalIgnoreCase) == true &&
                int.TryParse(versionText.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int discovered))
            {
                major = discovered;
            }
        }

        // A saved or discovered major with no installed runtime ends in an empty array and a null
        // result.
        SdoInstallation[] exact = major is null ? compatible : compatible.Where(item => item.MajorVersion == major.Value).ToArray();
        return exact.Length == 1 ? exact[0] : null;
    }
}
