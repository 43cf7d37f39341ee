/*
 * Registers two engines in the class registry, one pointing at SdoEngine's own assembly and one at
 * the runtime's core library, then checks that Detect finds them and that Select takes the
 * version-32 entry and refuses the other. Registration deletes its keys on dispose, so the keys
 * live only within the using scope.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RensaRia.Connector.UK;
using SdoStandIn;
using Xunit;

namespace RensaRia.Tests.Uk;

/// <summary>
/// Writes engine registrations to the registry (Mono keeps it in files) and removes them again.
/// </summary>
public class SdoInstallationDiscoveryTests
{
    [Fact]
    public void Detect_finds_a_registered_engine_and_select_takes_it_or_refuses_an_unsupported_release()
    {
        var supported = typeof(SdoEngine).Assembly.Location;      // file version 32.1.0.0
        var unsupported = typeof(object).Assembly.Location;       // the runtime's own library, not an SDO release
        // The second ProgID is numbered after the core library's own major version, so a
        // registration exists for the requested major and the refusal cannot come from a missing
        // entry.
        var unsupportedMajor = System.Diagnostics.FileVersionInfo.GetVersionInfo(unsupported).FileMajorPart;
        using var registration = new Registration(("SDOEngine.32", supported), ($"SDOEngine.{unsupportedMajor}", unsupported));

        var found = SdoInstallationDiscovery.Detect();
        var architecture = RuntimeInformation.ProcessArchitecture;
        // The current process architecture is passed in, so registrations are matched against the
        // bitness the test runs as.
        var selected = SdoInstallationDiscovery.Select(found, architecture, 32);
        Assert.Equal("SDOEngine.32", selected.ProgId, ignoreCase: true);
        Assert.Equal(new Version(32, 1, 0, 0), selected.Version);
        Assert.Equal(supported, selected.EnginePath);
        var refused = Assert.Throws<InvalidOperationException>(() => SdoInstallationDiscovery.Select(found, architecture, unsupportedMajor));
        Assert.Contains("outside", refused.Message);
    }

    private sealed class Registration : IDisposable
    {
        private readonly List<string> _keys = [];

        public Registration(params (string ProgId, string Path)[] engines)
        {
            foreach (var (progId, path) in engines)
            {
                // A fresh upper-case CLSID per engine keeps each run from touching keys registered
                // elsewhere.
                var clsid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                using (var key = Registry.ClassesRoot.CreateSubKey(progId + @"\CLSID")) key.SetValue(null, clsid);
                using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32")) key.SetValue(null, path);
                // Both the ProgID key and the CLSID key are recorded, so dispose removes each side
                // of the chain.
                _keys.Add(progId);
                _keys.Add(@"CLSID\" + clsid);
            }
        }

        public void Dispose()
        {
            foreach (var key in _keys)
            {
                // With false, a key that is already gone is skipped without an exception.
                Registry.ClassesRoot.DeleteSubKeyTree(key, false);
            }
        }
    }
}
