/*
 * Tests the desktop pieces that run without a window, each against inputs built in memory and a
 * temp folder that Dispose deletes. Settings go through DesktopSettingsStore and must round-trip
 * encrypted, and ProtectedFileStore must refuse bytes it cannot decrypt. DesktopActivityExport
 * must render a 24-hour CSV. WindowsStartup writes and removes a real current-user Run value.
 * CompanySetupSelection.ResolveRuntime picks an SDO runtime from a fixed inventory.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using RensaRia.Connector.Common;
using RensaRia.Connector.Diagnostics;
using RensaRia.Connector.UK;
using Xunit;

namespace RensaRia.Tests.Diagnostics;

/// <summary>
/// The desktop app's local jobs that need no window: saved settings, protected files, the
/// activity export, the startup value and the company page's runtime choice.
/// </summary>
public class DesktopLocalTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void Settings_round_trip_encrypted_and_recover_interrupted_activity()
    {
        var now = DateTimeOffset.UtcNow;
        // The password is a marker that the test later looks for in the raw file bytes.
        var company = new SavedCompany(Path.Combine(_root, "Acme", "ACCDATA"), "manager", "pw-91c2", 32) { Edition = ConnectorEdition.UK };
        var login = new SavedLogin(new string('a', 64), "urn:boost:sage:installation", "s1", "Hill Farm", "http://127.0.0.1:5080")
            { Authentication = NativeAuthentication.Pairing, InstallationId = "i1" };
        var settings = new DesktopSettings { Company = company, Logins = [login], SelectedLoginId = login.Id, TrayNoticeShown = true };
        // The entry 25 hours old must be gone after loading, and the Running one must come back as
        // Interrupted with its resource kept.
        settings.Activity.Add(new("old", DesktopActivityKind.ItemsRead, DesktopActivityResult.Completed, now.AddHours(-25)));
        settings.Activity.Add(new("run", DesktopActivityKind.RecordsRead, DesktopActivityResult.Running, now.AddMinutes(-5)) { Resource = SageResource.Customers });

        new DesktopSettingsStore(_root).Save(settings);
        var loaded = new DesktopSettingsStore(_root).Load();

        // The raw file is decoded as UTF-8 and must not contain the password in plain text.
        Assert.DoesNotContain("pw-91c2", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_root, "settings.bin"))));
        Assert.Equal(company, loaded.Company);
        // Saving a single Company must also list it in Companies.
        Assert.Equal([company], loaded.Companies);
        Assert.Equal([login], loaded.Logins);
        Assert.Equal(login.Id, loaded.SelectedLoginId);
        // The test never sets InstallationId, so whatever DesktopSettings holds must survive the
        // round trip unchanged.
        Assert.Equal(settings.InstallationId, loaded.InstallationId);
        Assert.True(loaded.TrayNoticeShown);
        var activity = Assert.Single(loaded.Activity);
        Assert.Equal(("run", DesktopActivityResult.Interrupted, SageResource.Customers), (activity.Id, activity.Result, activity.Resource));
    }

    [Fact]
    public void Protected_file_round_trips_and_refuses_what_it_cannot_decrypt()
    {
        var path = Path.Combine(_root, "tokens", "login.bin");
        var store = new ProtectedFileStore(path);
        // A file that does not exist reads as null rather than throwing.
        Assert.Null(store.Read<SavedLogin>());

        var login = new SavedLogin(new string('b', 64), "https://issuer", "secret-subject", "Dale", "http://127.0.0.1:5080");
        store.Write(login);

        Assert.DoesNotContain("secret-subject", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal(login, new ProtectedFileStore(path).Read<SavedLogin>());
        // Plain JSON written over the file must make Read throw LocalStorageException rather than
        // return the object.
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes("{\"id\":\"plain\"}"));
        Assert.Throws<LocalStorageException>(() => store.Read<SavedLogin>());
        store.Delete();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Activity_export_writes_the_last_24_hours_in_time_order()
    {
        // Trace with now at 12:00: "late" is one second in the future and "gone" is one second
        // past the 24-hour window, so both are dropped, while "edge", exactly 24 hours old, is
        // kept.
        var now = new DateTimeOffset(2026, 5, 2, 12, 0, 0, TimeSpan.Zero);
        DesktopActivity[] activity =
        [
            new("late", DesktopActivityKind.ConnectionCheck, DesktopActivityResult.Completed, now.AddSeconds(1)),
            new("b", DesktopActivityKind.RecordsRead, DesktopActivityResult.NotDelivered, now.AddHours(-1)) { Resource = SageResource.CustomerAddresses },
            new("a", DesktopActivityKind.RecordsDeleted, DesktopActivityResult.Failed, now.AddHours(-1)),
            new("edge", DesktopActivityKind.CustomersRead, DesktopActivityResult.Interrupted, now.AddHours(-24)),
            new("gone", DesktopActivityKind.ItemsRead, DesktopActivityResult.Completed, now.AddHours(-24).AddSeconds(-1)),
        ];

        var csv = DesktopActivityExport.CreateCsv(new(activity, now));

        // Rows are in time order, and at the 11:00 tie a comes out before b, unlike the input.
        // NotDelivered shows as Sending, and times use seven fraction digits and Z.
        Assert.Equal(
            "Time (UTC),Action,Result\r\n" +
            "2026-05-01T12:00:00.0000000Z,Read customers,Interrupted\r\n" +
            "2026-05-02T11:00:00.0000000Z,Delete records,Failed\r\n" +
            "2026-05-02T11:00:00.0000000Z,Read customer addresses,Sending\r\n", csv);
    }

    /// <summary>
    /// Mono keeps the current user's registry under ~/.mono/registry (MONO_REGISTRY_PATH moves only
    /// the machine part), so this writes the app's own Run value there and removes it again.
    /// </summary>
    [Fact]
    public void Startup_writes_and_removes_the_run_value_with_this_program_and_tray()
    {
        // The finally block removes the Run value even if an assertion fails, so the user's
        // registry is not left changed.
        try
        {
            WindowsStartup.SetEnabled(true);
            Assert.True(WindowsStartup.IsEnabled());
            // The expected value is the quoted executable path followed by --tray, stored under
            // the branding's startup name.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal($"\"{System.Windows.Forms.Application.ExecutablePath}\" --tray", key!.GetValue(DesktopBranding.Current.StartupName));
        }
        finally
        {
            WindowsStartup.SetEnabled(false);
        }
        Assert.False(WindowsStartup.IsEnabled());
    }

    /// <summary>
    /// Runtimes 29 and 32 for this process's architecture and 32 for the other one; two detected
    /// company folders, one per version.
    /// </summary>
    [Theory]
    [InlineData("/sage/V29/Acme/ACCDATA", null, null, 29)]
    [InlineData("/sage/V32/Acme/ACCDATA", null, null, 32)]
    [InlineData("/other/ACCDATA", null, null, null)]
    [InlineData("/OTHER/ACCDATA", "/other/ACCDATA/", ConnectorEdition.UK, 32)]
    [InlineData("/other/ACCDATA", "/other/ACCDATA", ConnectorEdition.US, null)]
    public void Company_page_picks_the_runtime_for_the_folder(string dataPath, string? savedPath, ConnectorEdition? savedEdition, int? expectedMajor)
    {
        var here = RuntimeInformation.ProcessArchitecture;
        var other = here == Architecture.X86 ? Architecture.X64 : Architecture.X86;
        // Every runtime from this helper is named SDOEngine.{major} with version major.0.0.0.
        SdoInstallation Runtime(int major, Architecture architecture) =>
            new($"SDOEngine.{major}", major, new Version(major, 0, 0, 0), architecture, $"/sdo{major}.dll", true);
        // The inventory has 32 and 29 for this architecture and 32 for the other, plus two
        // detected folders, V29 and V32.
        var inventory = new SageInventory([], [Runtime(32, here), Runtime(29, here), Runtime(32, other)],
            ["/sage/V29/Acme/ACCDATA", "/sage/V32/Acme/ACCDATA"]);
        // The saved company is built with 32, and its edition is set only when a saved path is
        // given.
        var saved = savedPath is null ? null
            : new SavedCompany(savedPath, "manager", "", 32) { Edition = savedEdition!.Value };

        // Trace: the V29 and V32 folders give 29 and 32; an unknown folder with nothing saved
        // gives null; a UK saved path differing only in case and trailing slash gives 32; a US
        // saved company gives null.
        var runtime = CompanySetupSelection.ResolveRuntime(new(inventory, saved, dataPath, here));

        Assert.Equal(expectedMajor, runtime?.MajorVersion);
        // A runtime for the other architecture must never be chosen, even though 32 exists there.
        if (runtime is not null) Assert.Equal(here, runtime.Architecture);
    }
}
