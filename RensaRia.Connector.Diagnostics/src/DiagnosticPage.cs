/*
 * Builds a read-only, scrollable troubleshooting page once, in the constructor. There is a titled
 * section for each list found by SageInventory.Detect and one for LocalSageProcess.LastCheck. Each
 * row shows a name beside its detail, and an empty section says so.
 */
namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Troubleshooting: what SageInventory finds on this PC and the rows of the last Sage check.
/// </summary>
internal sealed class DiagnosticPage : ConnectorPage
{
    public DiagnosticPage()
    {
        SuspendLayout();
        Text = "Troubleshooting";
        var page = NativeLayout.Stack();
        NativeLayout.Add(page, NativeLayout.Text(Text, 12, FontStyle.Bold));
        // Only detection is guarded. If it throws, its message replaces all three inventory
        // sections, but the last-check section still appears.
        try
        {
            var inventory = SageInventory.Detect();
            Section(page, "Editions", inventory.Products.Select(product => (product.Region.ToString(), product.Location)));
            Section(page, "Runtimes", inventory.Runtimes.Select(runtime => ($"{runtime.ProgId} {runtime.Version} ({runtime.Architecture})",
                runtime.EngineExists ? runtime.EnginePath : "Missing: " + runtime.EnginePath)));
            // The label is the name of the folder holding the entry, e.g. C:\Books\Shop\ACCDATA
            // shows Shop. When there is no such folder, the full path is used.
            Section(page, "Company folders", inventory.CompanyPaths.Select(path => (Path.GetFileName(Path.GetDirectoryName(path)) ?? path, path)));
        }
        catch (Exception exception)
        {
            NativeLayout.Add(page, NativeLayout.Text("Sage detection failed: " + exception.Message));
        }
        // With no check yet, the sequence is empty and the section shows None found.
        Section(page, "Last check", (LocalSageProcess.LastCheck ?? []).Select(result => ($"{result.Check}: {result.Status}", result.Detail)));
        Controls.Add(NativeLayout.Scroll(page));
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(true);
    }

    private static void Section(TableLayoutPanel page, string title, IEnumerable<(string Name, string Detail)> rows)
    {
        NativeLayout.Add(page, NativeLayout.Text(title, 10, FontStyle.Bold));
        var any = false;
        foreach (var (name, detail) in rows)
        {
            var value = NativeLayout.Text(detail);
            // A height of 0 sets no height limit, so long details wrap at 320 pixels instead of
            // widening the page.
            value.MaximumSize = new(320, 0);
            NativeLayout.Add(page, NativeLayout.Row(name, value));
            any = true;
        }
        if (!any)
        {
            NativeLayout.Add(page, NativeLayout.Text("None found"));
        }
    }
}
