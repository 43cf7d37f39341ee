/*
 * Drives LocalSageProcess, which runs the built exe as a child process and turns its JSON output
 * and exit code into typed results. The US company needs no engine or credentials, because on this
 * platform its connection fails with the Windows x86 refusal, which gives a predictable result
 * without any company data.
 */
using System.Text.Json;
using RensaRia.Connector.Common;
using RensaRia.Connector.Diagnostics;
using RensaRia.Connector.UK;
using Xunit;

namespace RensaRia.Tests.Diagnostics;

/// <summary>
/// The desktop app's Sage work in a child copy of the built exe (beside the tests), as the window
/// runs it.
/// </summary>
public class LocalSageProcessTests
{
    /// <summary>
    /// Edition is set after construction; the path exists, but no company data is read from it.
    /// </summary>
    private static readonly SavedCompany UsCompany = new(Path.GetTempPath(), "", "", 0) { Edition = ConnectorEdition.US };

    [Fact]
    public async Task Check_reads_the_child_rows_and_keeps_them_for_troubleshooting()
    {
        var results = await LocalSageProcess.CheckAsync(UsCompany, CancellationToken.None);

        Assert.Equal([DiagnosticCheck.Connection, DiagnosticCheck.Customers, DiagnosticCheck.Items], results.Select(result => result.Check));
        Assert.Equal(DiagnosticStatus.Failed, results[0].Status);
        Assert.Contains("Windows x86", results[0].Detail);
        // LastCheck holds the very list instance that was returned.
        Assert.Same(results, LocalSageProcess.LastCheck);
    }

    [Fact]
    public async Task A_child_past_the_timeout_is_stopped_with_a_readable_message()
    {
        // Timeout is static and shared by every test, so it is restored in finally; at 1 ms the
        // child cannot answer in time.
        var timeout = LocalSageProcess.Timeout;
        LocalSageProcess.Timeout = TimeSpan.FromMilliseconds(1);
        try
        {
            var error = await Assert.ThrowsAsync<TimeoutException>(() => LocalSageProcess.CheckAsync(UsCompany, CancellationToken.None));
            Assert.StartsWith("Sage did not answer within", error.Message);
        }
        finally
        {
            LocalSageProcess.Timeout = timeout;
        }
    }

    [Fact]
    public async Task Exit_2_refusals_become_a_failed_result_and_a_snapshot_error()
    {
        using var payload = JsonDocument.Parse("{}");
        // UkList sent for a US company is refused by the child with exit 2; the deadline is a
        // minute ahead, so expiry is not what fails it.
        var command = new DurableCommandDto("conn", "job-1", "attempt-1", UsCompany.Id, ConnectorEdition.US, DurableOperation.UkList,
            payload.RootElement.Clone(), DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());

        var result = await LocalSageProcess.ExecuteDurableAsync(UsCompany, command, CancellationToken.None);

        Assert.False(result.Success);
        // The refusal maps to UNSUPPORTED_OPERATION and carries the job id as its correlation id.
        Assert.Equal(("UNSUPPORTED_OPERATION", "job-1"), (result.Error!.Code, result.Error.CorrelationId));
        var ukCompany = new SavedCompany(Path.GetTempPath(), "manager", "", 32) { Edition = ConnectorEdition.UK };
        // For snapshots, the same exit-2 refusal surfaces as an exception rather than a result.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LocalSageProcess.ReadSnapshotAsync(new(ukCompany, SageResource.Employees), CancellationToken.None));
        Assert.Equal("This company's edition has no such resource.", error.Message);
    }
}
