/*
 * Reads connector branding from assembly metadata once. When neither key is present it uses the
 * default branding; otherwise both a GUID project id and a display name must be valid, or loading
 * throws. The project id then gives per-project storage and startup names.
 */
using System.IO;
using System.Reflection;

namespace RensaRia.Connector.Diagnostics;

internal sealed record DesktopBrandingDto(string? ProjectId, string Name)
{
    public string StorageName
        => ProjectId is null
            ? "RensaRia"
            : "RensaRia\\" + ProjectId;

    public string StartupName
        => ProjectId is null
            ? "Contoso RensaRia"
            : "RensaRia " + ProjectId;
}

internal static class DesktopBranding
{
    public static DesktopBrandingDto Current { get; } = Read(typeof(DesktopBranding).Assembly);

    internal static DesktopBrandingDto Read(Assembly assembly)
    {
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(
            item => item.Key, item => item.Value);
        return Parse(
            metadata.GetValueOrDefault("SageProjectId"),
            metadata.GetValueOrDefault("SageDisplayName"));
    }

    internal static DesktopBrandingDto Parse(string? projectId, string? name)
    {
        if (projectId is null && name is null)
        {
            return new DesktopBrandingDto(null, "Contoso Apps");
        }
        // Requires a hyphenated GUID and a non-blank name of at most 80 characters with no control
        // characters. The id is re-formatted and the name trimmed, and a key given without the
        // other also throws.
        if (!Guid.TryParseExact(projectId, "D", out var guid)
            || string.IsNullOrWhiteSpace(name)
            || name.Length > 80
            || name.Any(char.IsControl))
        {
            throw new InvalidDataException("Invalid connector branding.");
        }
        return new DesktopBrandingDto(guid.ToString("D"), name.Trim());
    }
}
