using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace RensaRia.Tests.Diagnostics;

/// <summary>
/// Runs the built desktop exe's command-line modes under mono, each with its own Mono registry
/// folder so a registered runtime is seen only where a test writes one.
/// </summary>
public class DiagnosticsModesTests : IDisposable
{
    private const string Password = "pw-7f3a9c";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));

    public DiagnosticsModesTests() => Directory.CreateDirectory(Path.Combine(_root, "registry"));

    public void Dispose() => Directory.Delete(_root, true);

    private (int ExitCode, string Output) Run(string argument, string input = "")
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "RensaRia.Connector.Diagnostics.exe")}\" {argument}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(60_000))
        {
            process.Kill();
            throw new TimeoutException(argument + " did not finish.");
        }
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>
    /// Writes Mono's registry files for the stand-in engine under ProgID SDOEngine.32.
    /// </summary>
    private void RegisterEngine()
    {
        void Value(string key, string value)
        {
            var folder = Path.Combine(_root, "registry", "ClassesRoot", key);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"),
                $"<values>\n<value name=\"\"\ntype=\"string\">{value}</value>\n</values>");
        }
        Value("sdoengine.32/clsid", "{5c3a1b7e-0000-4000-8000-000000000032}");
        Value("clsid/{5c3a1b7e-0000-4000-8000-000000000032}/inprocserver32", Path.Combine(AppContext.BaseDirectory, "SdoEngine.dll"));
    }

    private static string Company(string edition, string dataPath) => JsonSerializer.Serialize(new
    {
        dataPath,
        username = "manager",
        password = Password,
        sdoMajorVersion = edition == "UK" ? 32 : 0,
        edition,
    });

    private static string Command(string company, string operation, string region, string connectorType) =>
        $$$"""{"connection":{{{company}}},"command":{"type":"command.request","schemaVersion":"2026-04-17","messageId":"m","correlationId":"c","accountId":"local","connectionId":"x","region":"{{{region}}}","connectorType":"{{{connectorType}}}","operation":"{{{operation}}}","payload":{},"timeoutMs":60000,"idempotencyKey":"k","sentAt":"2026-01-01T00:00:00Z"}}""";

    [Fact]
    public void Detect_prints_an_empty_inventory_then_a_registered_runtime()
    {
        var empty = Run("--detect");
        Assert.Equal(0, empty.ExitCode);
        using (var document = JsonDocument.Parse(empty.Output))
        {
            Assert.Equal(0, document.RootElement.GetProperty("products").GetArrayLength());
            Assert.Equal(0, document.RootElement.GetProperty("runtimes").GetArrayLength());
            Assert.Equal(0, document.RootElement.GetProperty("companyPaths").GetArrayLength());
        }

        RegisterEngine();
        var found = Run("--detect");
        Assert.Equal(0, found.ExitCode);
        using var inventory = JsonDocument.Parse(found.Output);
        Assert.Equal("UK", Assert.Single(inventory.RootElement.GetProperty("products").EnumerateArray()).GetProperty("region").GetString());
        var runtime = inventory.RootElement.GetProperty("runtimes")[0];
        Assert.Equal(32, runtime.GetProperty("majorVersion").GetInt32());
        Assert.Equal("32.1.0.0", runtime.GetProperty("version").GetString());
        Assert.True(runtime.GetProperty("engineExists").GetBoolean());
    }

    [Fact]
    public void Probe_of_a_UK_company_prints_three_rows_without_the_password()
    {
        RegisterEngine();
        // The folder does not exist and its path holds the password, so the connection failure
        // names it unless the probe scrubs it.
        var (exitCode, output) = Run("--probe", Company("UK", Path.Combine(_root, Password, "ACCDATA")));

        Assert.Equal(1, exitCode);
        Assert.DoesNotContain(Password, output);
        var rows = JsonDocument.Parse(output).RootElement;
        Assert.Equal(["Connection", "Customers", "Items"], rows.EnumerateArray().Select(row => row.GetProperty("check").GetString()));
        Assert.Equal(["Failed", "Skipped", "Skipped"], rows.EnumerateArray().Select(row => row.GetProperty("status").GetString()));
        Assert.Contains("[redacted]", rows[0].GetProperty("detail").GetString());
    }

    [Fact]
    public void Probe_of_a_US_company_reports_the_windows_x86_refusal_as_its_connection_row()
    {
        var (exitCode, output) = Run("--probe", Company("US", _root));

        Assert.Equal(1, exitCode);
        var rows = JsonDocument.Parse(output).RootElement;
        Assert.Equal("Connection", rows[0].GetProperty("check").GetString());
        Assert.Equal("Failed", rows[0].GetProperty("status").GetString());
        Assert.Contains("Windows x86", rows[0].GetProperty("detail").GetString());
        Assert.Equal(3, rows.GetArrayLength());
    }

    [Theory]
    [InlineData("UK", "us.list", "uk", "sage50-uk")]
    [InlineData("US", "company.get", "uk", "sage50-us")]
    [InlineData("US", "company.get", "us", "sage50-uk")]
    [InlineData("US", "customers.get", "us", "sage50-us")]
    public void Execute_refuses_a_command_outside_the_company_edition_with_exit_2(string edition, string operation, string region, string connectorType)
    {
        var (exitCode, output) = Run("--execute", Command(Company(edition, _root), operation, region, connectorType));

        Assert.Equal(2, exitCode);
        Assert.Equal("", output.Trim());
    }

    [Fact]
    public void Execute_runs_an_allowed_command_through_the_edition_adapter()
    {
        var (exitCode, output) = Run("--execute", Command(Company("US", _root), "company.get", "us", "sage50-us"));

        Assert.Equal(1, exitCode);
        var result = JsonDocument.Parse(output).RootElement;
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("Windows x86", result.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void Snapshot_refuses_a_resource_the_edition_lacks_with_exit_2()
    {
        var (exitCode, _) = Run("--snapshot", $$"""{"connection":{{Company("UK", _root)}},"resource":"Employees"}""");

        Assert.Equal(2, exitCode);
    }

    [Theory]
    [InlineData("--help")]
    [InlineData("--tray --detect")]
    public void An_unknown_argument_list_exits_2(string arguments)
    {
        var (exitCode, output) = Run(arguments);

        Assert.Equal(2, exitCode);
        Assert.Equal("", output);
    }
}
