/*
 * Reads and writes DesktopSettings as JSON, encrypted with Windows data protection for the current
 * user, in settings.bin. Load returns defaults when there is no file. It then repairs activity and
 * makes sure the single Company also appears in Companies. Save writes a temporary file and moves
 * it over the old one, so a failed write leaves the old file in place. Decrypted bytes are zeroed
 * after use. BackUpUnreadableSettings renames the file so the next Load starts fresh.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RensaRia.Connector.Diagnostics;

/// <summary>The tray app's saved state. It is encrypted because it can hold logins, tokens, passwords, and Sage data paths.</summary>
internal sealed class DesktopSettingsStore
{
    private readonly string directory;
    private string FilePath => Path.Combine(directory, "settings.bin");
    public DesktopSettingsStore(string directory) => this.directory = directory;
    public static DesktopSettingsStore ForCurrentUser() => new(DesktopEndpoints.DataDirectory);

    public DesktopSettings Load()
    {
        if (!File.Exists(FilePath))
        {
            return new DesktopSettings();
        }

        var protectedBytes = File.ReadAllBytes(FilePath);
        // Decryption fails with a CryptographicException when the data cannot be opened for this
        // user. That happens before the try, so no plaintext exists yet to zero.
        var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        try
        {
            var settings = JsonSerializer.Deserialize<DesktopSettings>(plainBytes, Program.JsonOptions)
                ?? throw new InvalidDataException("Saved settings could not be read.");
            settings.RecoverInterruptedActivity(DateTimeOffset.UtcNow);
            // The single Company is added only when no entry already has its Id.
            if (settings.Company is not null && settings.Companies.All(item => item.Id != settings.Company.Id))
            {
                settings.Companies.Add(settings.Company);
            }
            return settings;
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }

    public void Save(DesktopSettings settings)
    {
        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(settings, Program.JsonOptions);
        try
        {
            Directory.CreateDirectory(directory);
            var protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            var temporaryFile = FilePath + ".tmp";
            File.WriteAllBytes(temporaryFile, protectedBytes);
            File.Move(temporaryFile, FilePath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }

    public void BackUpUnreadableSettings()
    {
        if (File.Exists(FilePath))
        {
            // A random suffix keeps repeated backups from clashing.
            File.Move(FilePath, $"{FilePath}.{Guid.NewGuid():N}.bak");
        }
    }
}
