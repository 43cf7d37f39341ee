/*
 * Entry point that runs either one command-line mode or the desktop tray application. The
 * --detect, --probe, --execute and --snapshot modes read their JSON request from standard input
 * where needed and write a JSON result to standard output, reporting through the exit code: 0 for
 * success, 1 for a failed result, and 2 for arguments or requests that are rejected. With no
 * arguments or only --tray, a single-instance Windows Forms application starts instead.
 * JsonOptions is the serializer setup shared by these modes and by the protected file store.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic.ApplicationServices;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;

namespace RensaRia.Connector.Diagnostics;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and enums travel as their
    /// names rather than numbers.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    [STAThread]
    private static int Main(string[] args)
    {
        // Each mode requires its flag to be the only argument; "--probe --tray", for example,
        // falls through and returns 2.
        if (args is ["--detect"])
        {
            Console.WriteLine(JsonSerializer.Serialize(SageInventory.Detect(), JsonOptions));
            return 0;
        }
        if (args is ["--probe"])
        {
            return Probe();
        }
        if (args is ["--execute"])
        {
            return Execute();
        }
        if (args is ["--snapshot"])
        {
            return Snapshot();
        }
        if (args.Length > 0 && args is not ["--tray"])
        {
            return 2;
        }
        ApplicationConfiguration.Initialize();
        new DesktopApplication().Run(args);
        return 0;
    }

    private static int Execute()
    {
        var request = JsonSerializer.Deserialize<LocalCommandRequest>(Console.In.ReadToEnd(), JsonOptions)
            ?? throw new ArgumentException("A Sage command is required.");
        // The operation, compared by its wire name, must be supported for the connection's
        // edition, and the command's connector type and region must match the connection; region
        // is compared to the lowercased enum name.
        if (!DurableProtocol.Operations.Where(operation => DurableProtocol.SupportsEdition(operation, request.Connection.Edition)).Select(WireEnumConverter<DurableOperation>.Name).Contains(request.Command.Operation)
            || request.Command.ConnectorType != request.Connection.ConnectorType || request.Command.Region != request.Connection.Region.ToString().ToLowerInvariant())
        {
            return 2;
        }
        using var session = new LocalSageSession(request.Connection);
        // The adapter call is blocked on synchronously, with no cancellation.
        var result = session.Adapter.ExecuteAsync(request.Command, CancellationToken.None).GetAwaiter().GetResult();
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        return result.Success ? 0 : 1;
    }

    private static int Snapshot()
    {
        var request = JsonSerializer.Deserialize<LocalSnapshotRequestDto>(Console.In.ReadToEnd(), JsonOptions)
            ?? throw new ArgumentException("Snapshot request required.");
        if (!DurableProtocol.SupportsResource(request.Resource, request.Connection.Edition))
        {
            return 2;
        }
        using var session = new LocalSageSession(request.Connection);
        // The adapter is cast to the edition's concrete type, and the resource is carried across
        // by enum name, so the edition's resource enum must contain a member with the same name.
        var snapshot = request.Connection.Edition == ConnectorEdition.UK
            ? ((UkSage50Adapter)session.Adapter).ReadSnapshot(new UkSnapshotRequestDto(Enum.Parse<UkResource>(request.Resource.ToString()), CancellationToken.None))
            : ((US.UsSage50Adapter)session.Adapter).ReadSnapshot(new US.UsSnapshotRequestDto(Enum.Parse<UsResource>(request.Resource.ToString()), CancellationToken.None));
        Console.WriteLine(JsonSerializer.Serialize(snapshot, JsonOptions));
        return 0;
    }

    private static int Probe()
    {
        // Declared outside the try so the password can still be redacted after a failure; if
        // deserialization itself throws, it stays null and nothing is redacted.
        SavedCompany? request = null;
        IReadOnlyList<DiagnosticResult> results;
        try
        {
            request = JsonSerializer.Deserialize<SavedCompany>(Console.In.ReadToEnd(), JsonOptions)
                ?? throw new ArgumentException("Connection details are required.");
            if (request.Edition == ConnectorEdition.UK)
            {
                if (string.IsNullOrWhiteSpace(request.Username) || request.SdoMajorVersion <= 0)
                {
                    throw new ArgumentException("Choose an SDO version and enter a Sage username.");
                }
                // The result is discarded. Any exception from this call becomes the failed
                // Connection result below.
                _ = SdoInstallationDiscovery.Select(SdoInstallationDiscovery.Detect(), System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture, request.SdoMajorVersion);
            }
            using var session = new LocalSageSession(request);
            results = session.Check();
        }
        catch (Exception exception)
        {
            // Any failure becomes a failed Connection result, with Customers and Items marked
            // skipped, so the output always has a result for each of these checks.
            results =
            [
                new(DiagnosticCheck.Connection, DiagnosticStatus.Failed, exception.Message),
                new(DiagnosticCheck.Customers, DiagnosticStatus.Skipped, "Connection failed."),
                new(DiagnosticCheck.Items, DiagnosticStatus.Skipped, "Connection failed."),
            ];
        }

        // The password is scrubbed from every detail message, including exception text, before
        // anything is printed.
        if (!string.IsNullOrEmpty(request?.Password))
        {
            results = results.Select(result => result with { Detail = result.Detail.Replace(request.Password, "[redacted]") }).ToArray();
        }
        Console.WriteLine(JsonSerializer.Serialize(results, JsonOptions));
        // Exit code 0 requires every check to have passed; a skipped check counts as not passed.
        return results.All(result => result.Status == DiagnosticStatus.Passed) ? 0 : 1;
    }

    /// <summary>
    /// Single-instance host: a second launch does not create another form but is routed to the
    /// running instance.
    /// </summary>
    private sealed class DesktopApplication : WindowsFormsApplicationBase
    {
        public DesktopApplication()
        {
            IsSingleInstance = true;
            EnableVisualStyles = true;
        }

        protected override void OnCreateMainForm()
        {
            MainForm = new ConnectorForm(CommandLineArgs.Contains("--tray"));
        }

        /// <summary>
        /// The existing window is restored and brought to the front; the second launch's arguments,
        /// including any --tray flag, do not create a new form.
        /// </summary>
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            if (MainForm is ConnectorForm form)
            {
                form.RestoreWindow();
            }
            eventArgs.BringToForeground = true;
            base.OnStartupNextInstance(eventArgs);
        }
    }
}
