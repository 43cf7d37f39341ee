using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;
using RensaRia.Connector.Diagnostics;
using RensaRia.Tests.Us;
using Xunit;

namespace RensaRia.Tests.Desktop;

/// <summary>
/// The desktop app reads RENSARIA_CLOUD_URL once, when DesktopEndpoints is first used, and keeps
/// its data under LocalApplicationData; so before any test runs, its cloud is a free loopback port
/// (DesktopCloud starts the stand-in there), its data and Mono's user keys go to a temp folder
/// instead of the user's, and stubs/bin (the browser stand-in) comes first on PATH.
/// </summary>
internal static class DesktopTestEnvironment
{
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("RENSARIA_CLOUD_URL", $"http://127.0.0.1:{CloudAndUsService.FreePort()}");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(CloudAndUsService.Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}

[CollectionDefinition(Name)]
public sealed class DesktopCloudCollection : ICollectionFixture<DesktopCloud>
{
    public const string Name = "Desktop cloud";
}

/// <summary>The cloud stand-in at RENSARIA_CLOUD_URL, with its v2 admin calls.</summary>
public sealed class DesktopCloud : IDisposable
{
    internal CloudAndUsService Cloud { get; } = new(Environment.GetEnvironmentVariable("RENSARIA_CLOUD_URL")!);

    /// <summary>A US company; on this machine its live runtime refuses anything but Windows x86.</summary>
    internal SavedCompany Company { get; } = new(Path.Combine(DesktopTestEnvironment.Folder, "Acme"), "", "", 0) { Edition = ConnectorEdition.US };

    internal string NewCode(string json = "{}") => Cloud.Post("/admin/v2/codes", json)["code"]!.GetValue<string>();

    internal string Queue(string connectionId, string json) => Cloud.Post($"/admin/v2/connections/{connectionId}/commands", json)["jobId"]!.GetValue<string>();

    internal JsonArray Frames(string connectionId, string type) => Cloud.Get($"/admin/v2/connections/{connectionId}/frames?type={type}").AsArray();

    /// <summary>Signs in through the browser stand-in and stores the tokens, as ConnectorForm.SignIn does.</summary>
    internal async Task<SavedLogin> SignInAsync()
    {
        var signedIn = await NativeSignIn.ConnectAsync(CancellationToken.None);
        NativeTokenProvider.Store(signedIn.Login.Id).Write(signedIn.Tokens);
        return signedIn.Login;
    }

    /// <summary>Pairs with a new code, as the Pairing page's two clicks do.</summary>
    internal async Task<NativePairingResultDto> PairAsync(string json = "{}")
    {
        var code = NewCode(json);
        var preview = await NativePairing.InspectAsync(code, CancellationToken.None);
        return await NativePairing.ClaimAsync(new(code, Company, preview), CancellationToken.None);
    }

    /// <summary>Starts a worker for a login as ConnectorForm.StartWorker does, recording what it reports.</summary>
    internal Worker Start(SavedLogin login, bool httpOnly = false, Func<PollResourceRequestDto, CancellationToken, Task<ResourceSnapshotDto>>? scan = null, string? inbox = null)
    {
        var worker = new Worker(login, inbox ?? Path.Combine(DesktopTestEnvironment.Folder, "inbox-" + Guid.NewGuid().ToString("N")));
        worker.Client = new DurableConnectorClient(
            new(login, login.InstallationId ?? worker.InstallationId, worker.Inbox, httpOnly),
            (command, cancellationToken) => LocalSageProcess.ExecuteDurableAsync(Company, command, cancellationToken),
            worker.State,
            scan);
        return worker;
    }

    public void Dispose() => Cloud.Dispose();

    internal sealed class Worker : IAsyncDisposable
    {
        public Worker(SavedLogin login, string inbox)
        {
            (Login, Inbox) = (login, inbox);
            State.ConnectionChanged += States.Enqueue;
            State.ActivityChanged += Activity.Enqueue;
            State.ConnectionsChanged += bindings => Bindings = bindings;
        }

        public SavedLogin Login { get; }
        public string Inbox { get; }
        public string InstallationId { get; } = Guid.NewGuid().ToString("D");
        public ConnectorRuntimeState State { get; } = new();
        public DurableConnectorClient Client { get; set; } = null!;
        public ConcurrentQueue<CloudConnectionState> States { get; } = new();
        public ConcurrentQueue<ConnectorActivity> Activity { get; } = new();
        public IReadOnlyList<ConnectionBindingDto> Bindings { get; private set; } = [];

        public void Until(CloudConnectionState state) =>
            CloudAndUsService.Until(() => States.Contains(state), $"{state} (seen: {string.Join(", ", States)})");

        public ValueTask DisposeAsync() => Client.DisposeAsync();
    }
}
