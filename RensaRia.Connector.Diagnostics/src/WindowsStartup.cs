/*
 * Turns launching at sign-in on or off for the current user, using the per-user Run registry key.
 * The value name comes from the branding.
 */
using Microsoft.Win32;

namespace RensaRia.Connector.Diagnostics;

internal static class WindowsStartup
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static string ValueName => DesktopBranding.Current.StartupName;

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (enabled)
        {
            // The executable path is quoted so spaces survive, and --tray is added.
            key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --tray");
        }
        else
        {
            // Passing false means no error when the value is already absent.
            key.DeleteValue(ValueName, false);
        }
    }
}
