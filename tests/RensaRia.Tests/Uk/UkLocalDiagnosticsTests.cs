/*
 * Runs the local diagnostics against a fresh company folder for each test. The results are
 * compared as whole sequences, so the order Connection, Customers, Items is checked along with
 * each status. With a wrong password the connection check fails first and both record reads report
 * Skipped, not Failed.
 */
using RensaRia.Connector.UK;
using Xunit;

namespace RensaRia.Tests.Uk;

public class UkLocalDiagnosticsTests
{
    [Fact]
    public void Run_passes_all_three_checks_on_the_company()
    {
        using var company = new UkCompanyFolder();
        var results = new UkLocalDiagnostics(company.Connection, company.Adapter).Run();
        Assert.Equal([DiagnosticCheck.Connection, DiagnosticCheck.Customers, DiagnosticCheck.Items], results.Select(result => result.Check));
        Assert.All(results, result => Assert.Equal(DiagnosticStatus.Passed, result.Status));
        // The connection detail must carry the SDK version string that info.get also reports as
        // sdoVersion.
        Assert.Contains("32.1.0.0", results[0].Detail);
        Assert.Equal("Read 3 records; code mapping verified.", results[1].Detail);
    }

    [Fact]
    public void Run_fails_the_connection_and_skips_the_reads_on_a_bad_password()
    {
        using var company = new UkCompanyFolder(password: "wrong");
        var results = new UkLocalDiagnostics(company.Connection, company.Adapter).Run();
        Assert.Equal([DiagnosticStatus.Failed, DiagnosticStatus.Skipped, DiagnosticStatus.Skipped], results.Select(result => result.Status));
        Assert.StartsWith("Sage SDO rejected the connection.", results[0].Detail);
    }
}
