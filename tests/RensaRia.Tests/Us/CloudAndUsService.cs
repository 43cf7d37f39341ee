/*
 * Starts real processes for end-to-end tests: one cloud stub run by dotnet, then any number of
 * service processes run by mono and pointed at its URL. Each process gets its own StringBuilder,
 * which collects both its stdout and stderr under a lock. A typical test takes a pairing code from
 * the admin endpoint and passes it as a setting. It then polls the service log for the paired
 * connection id, queues commands through the admin API, and polls the recorded frames for the
 * result with the matching correlation id. Processes are kept in start order, which LastStarted
 * relies on.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RensaRia.Tests.Us;

/// <summary>
/// Starts the built cloud stand-in on a free loopback port for one test class, and the built US
/// service under mono against it per test. Every process started here is killed on Dispose.
/// </summary>
public sealed class CloudAndUsService : IDisposable
{
    /// <summary>
    /// Root is resolved once, when the type is first used. If no solution file is found, the type
    /// initializer throws, and every later use of the class fails with TypeInitializationException.
    /// </summary>
    internal static readonly string Root = FindRoot();
    private readonly List<(Process Process, StringBuilder Output)> _processes = [];
    private readonly HttpClient _http = new();

    /// <summary>
    /// The default constructor binds the stub to a loopback port chosen at that moment. The
    /// internal overload lets the caller give the URL.
    /// </summary>
    public CloudAndUsService() : this($"http://127.0.0.1:{FreePort()}")
    {
    }

    internal CloudAndUsService(string baseUrl)
    {
        BaseUrl = baseUrl;
        // Built picks the newest Cloud.dll across the build configurations. The heartbeat interval
        // is set to 500 ms.
        Start("dotnet", $"\"{Built("stubs/Cloud", "net10.0/Cloud.dll")}\" --urls {BaseUrl} --HeartbeatIntervalMs=500", Root);
        // Readiness probe: any answer of 404 for an unknown pairing means the stub is serving.
        // Until it listens, GetAsync(...).Result throws AggregateException, which Until ignores
        // until the deadline.
        Until(() => _http.GetAsync(BaseUrl + "/connector/v1/pairings/none").Result.StatusCode == HttpStatusCode.NotFound, "the cloud stand-in to listen");
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Posting an empty JSON object to the admin endpoint creates a pairing, and only its
    /// pairingCode is kept.
    /// </summary>
    public string NewPairingCode() => Post("/admin/pairings", "{}")["pairingCode"]!.GetValue<string>();

    /// <summary>Starts RensaRia.Connector.US.exe from its own output folder, as the README does.</summary>
    public StringBuilder StartService(params string[] settings)
    {
        var exe = Built("RensaRia.Connector.US", "net48/RensaRia.Connector.US.exe");
        // Each setting is appended to the command line as given, separated by spaces. The working
        // directory is the executable's own folder, so files beside it are found relative to it.
        return Start("mono", $"\"{exe}\" --Connector:BaseUrl={BaseUrl} " + string.Join(" ", settings), Path.GetDirectoryName(exe)!).Output;
    }

    public (Process Process, StringBuilder Output) LastStarted => _processes[_processes.Count - 1];

    /// <summary>
    /// Returns the run of non-whitespace characters after the first "Paired as connection" line in
    /// the log. A null probe result keeps Until polling.
    /// </summary>
    public string PairedConnection(StringBuilder log) =>
        Until(() => Regex.Match(Text(log), @"Paired as connection (\S+)\.") is { Success: true } match ? match.Groups[1].Value : null, "pairing", log);

    public string Queue(string connectionId, string command) =>
        Post($"/admin/connections/{connectionId}/commands", command)["correlationId"]!.GetValue<string>();

    public JsonArray Frames(string connectionId, string type) =>
        JsonNode.Parse(_http.GetStringAsync($"{BaseUrl}/admin/connections/{connectionId}/frames?type={type}").Result)!.AsArray();

    /// <summary>
    /// Each poll fetches every command.result frame recorded for the connection and takes the first
    /// one whose correlationId matches. FirstOrDefault gives null until that frame arrives.
    /// </summary>
    public JsonNode Result(string connectionId, string correlationId, StringBuilder log) =>
        Until(() => Frames(connectionId, "command.result").FirstOrDefault(frame => (string?)frame!["correlationId"] == correlationId), "result " + correlationId, log)!;

    public static string Text(StringBuilder log)
    {
        // Locks the same builder that the output handlers lock, so a read never overlaps an append
        // made from the process reader threads.
        lock (log) return log.ToString();
    }

    /// <summary>
    /// Polls every 200 ms until the probe returns a value that is neither null nor a boxed false,
    /// so a bool probe keeps waiting while it is false. The default 30 seconds allows about 150
    /// tries. An AggregateException is swallowed only before the deadline, and any other exception
    /// ends the wait at once.
    /// </summary>
    public static T Until<T>(Func<T?> probe, string what, StringBuilder? log = null, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                // Equals(value, false) lets T be bool: a false result counts as "not yet", exactly
                // like null.
                if (probe() is { } value && !Equals(value, false)) return value;
            }
            catch (AggregateException) when (DateTime.UtcNow < deadline)
            {
            }

            // The timeout message includes the whole log when one is given, so the failure shows
            // what the process printed.
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Waited {seconds} s for {what}.\n{(log is null ? "" : Text(log))}");
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        // Kill runs only on processes still running, and the wait for exit is capped at 5 s each.
        // An InvalidOperationException from a process that cannot be queried is ignored, so the
        // remaining processes are still killed and disposed.
        foreach (var (process, _) in _processes)
        {
            try
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }

            process.Dispose();
        }

        _http.Dispose();
    }

    internal JsonNode Get(string path) => JsonNode.Parse(_http.GetStringAsync(BaseUrl + path).Result)!;

    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException on any non-2xx answer, so a failed admin
    /// call surfaces at the caller rather than as a JSON parse error.
    /// </summary>
    internal JsonNode Post(string path, string json) =>
        JsonNode.Parse(_http.PostAsync(BaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result
            .EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)!;

    private (Process Process, StringBuilder Output) Start(string file, string arguments, string directory)
    {
        var output = new StringBuilder();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        // One handler serves both streams, so stdout and stderr interleave in a single log in
        // arrival order. The lock is needed because the events arrive on background threads. The
        // final event of each stream carries null Data, which adds an empty line.
        DataReceivedEventHandler append = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.Start();
        // The asynchronous readers start right after Start and keep both pipes drained, so the
        // child never blocks on a full output buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The process is recorded before returning, so Dispose kills it even if the test fails
        // straight after the start.
        _processes.Add((process, output));
        return (process, output);
    }

    /// <summary>The newest build of a project's output file, whatever the configuration.</summary>
    private static string Built(string project, string file) =>
        Directory.GetDirectories(Path.Combine(Root, project, "bin"))
            .Select(configuration => Path.Combine(configuration, file))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .First();

    /// <summary>
    /// Binding to port 0 makes the OS assign a free loopback port. The listener is stopped at once
    /// so that the port can be handed to the stub.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        // Walks up from the test binary folder, and then from the working directory, until it
        // finds a folder holding RensaRia.sln.
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "RensaRia.sln"))) return directory.FullName;
            }
        }

        throw new DirectoryNotFoundException("RensaRia.sln not found above the test folder.");
    }
}
