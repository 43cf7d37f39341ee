/*
 * Collects the connection details for a Sage company: edition, company folder, Sage version, and
 * either a username and password or an application ID. The details are checked locally, then
 * passed to a supplied check-and-save callback. The constructor builds the layout, reads the Sage
 * inventory and wires the events. Its local functions ApplyEdition and ResolveRuntime share the
 * captured inventory and saved company. Changing the edition refills the company list and switches
 * which fields are visible, and any change to the company folder picks the matching Sage version.
 * TestAndSave locks the inputs while the callback runs, and raises Saved only when every result
 * passes.
 */
using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Inputs for the page. When Inventory is null, the constructor calls SageInventory.Detect instead.
/// </summary>
internal sealed record CompanySetupPageDto(
    SavedCompany? Company,
    Func<CompanyCheckRequestDto, Task<IReadOnlyList<DiagnosticResult>>> CheckAndSave,
    SageInventory? Inventory = null);

internal sealed class CompanySetupPage : ConnectorPage
{
    readonly ComboBox _company = NativeControls.Companies();
    readonly ComboBox _runtime = NativeControls.Combo();
    readonly ComboBox _edition = NativeControls.Combo();
    readonly TextBox _applicationId = NativeControls.Text();
    readonly TextBox _username = NativeControls.Text();
    readonly TextBox _password = NativeControls.Text(password: true);
    readonly Label _message = NativeLayout.Message();
    readonly Button _save = NativeLayout.Button("&Save");
    readonly Button _browse = NativeLayout.Secondary("Browse...", 120);
    readonly LinkLabel _advanced = new() { AutoSize = true, Text = "Advanced settings" };
    readonly TableLayoutPanel _advancedOptions = NativeLayout.Stack();
    readonly ProgressBar _progress = NativeLayout.Progress();
    /// <summary>
    /// Supplied by the host. The page stores a company only when this returns exactly three results
    /// and every one of them is Passed.
    /// </summary>
    readonly Func<CompanyCheckRequestDto, Task<IReadOnlyList<DiagnosticResult>>> _checkAndSave;
    public event EventHandler? Saved;
    /// <summary>
    /// Set only after a fully passing check, just before Saved is raised.
    /// </summary>
    public SavedCompany? Company { get; private set; }
    public IReadOnlyList<DiagnosticResult> Results { get; private set; } = [];

    public CompanySetupPage(CompanySetupPageDto request)
    {
        SuspendLayout();
        var saved = request.Company;
        SageInventory? inventory = null;
        _checkAndSave = request.CheckAndSave;
        Text = saved is null ? "Set up Sage" : "Company details";
        var page = NativeLayout.Stack();
        NativeLayout.Add(page, NativeLayout.Text("Company", 12, FontStyle.Bold));
        _edition.DataSource = Enum.GetValues<ConnectorEdition>();
        _edition.FormattingEnabled = true;
        // The US value shows as "Sage 50 US", and every other edition value shows as "Sage 50 UK".
        _edition.Format += (object? _, ListControlConvertEventArgs e)
            => e.Value = e.ListItem is ConnectorEdition edition && edition == ConnectorEdition.US
                ? "Sage 50 US" : "Sage 50 UK";
        // For UK, shows the folder's parent and grandparent names; for example,
        // C:\Sage\Shop\Year\ACCDATA shows as "Year · Shop". For US, shows the folder's own name.
        void formatCompany(object? _, ListControlConvertEventArgs e)
        {
            if (e.ListItem is not string path) return;
            // Trailing separators are trimmed so that DirectoryInfo takes its name from the last
            // folder rather than an empty segment.
            var folder = new DirectoryInfo(path.TrimEnd('\\', '/'));
            e.Value = SelectedEdition == ConnectorEdition.UK
                ? $"{folder.Parent?.Name} · {folder.Parent?.Parent?.Name}" : folder.Name;
        }
        var compactCompany = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Padding.Empty };
        compactCompany.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        compactCompany.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _company.AccessibleName = "Company folder"; _company.Margin = new Padding(0, 0, 8, 0);
        _browse.Margin = Padding.Empty;
        _company.FormattingEnabled = true;
        _company.Format += formatCompany;
        _browse.Click += delegate { Browse(); };
        compactCompany.Controls.Add(_company, 0, 0); compactCompany.Controls.Add(_browse, 1, 0);
        NativeLayout.AddField(page, "Company", compactCompany);
        var credentials = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Padding.Empty };
        credentials.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        credentials.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var username = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0,0,12,0) };
        username.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var password = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        password.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        NativeLayout.AddField(username, "Sage username", _username);
        NativeLayout.AddField(password, "Sage password", _password);
        credentials.Controls.Add(username, 0, 0); credentials.Controls.Add(password, 1, 0);
        NativeLayout.Add(page, credentials);
        var applicationIdLabel = NativeLayout.AddField(page, "Sage application ID", _applicationId);
        NativeLayout.Add(page, _advanced);
        _advancedOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Grows to its fields, as the page does, instead of filling a row as a small scrolled box.
        _advancedOptions.AutoScroll = false; _advancedOptions.AutoSize = true;
        // Hidden until the link or a needed choice shows it, so the link text matches it.
        ShowAdvanced(false);
        NativeLayout.AddField(_advancedOptions, "Sage edition", _edition);
        var runtimeLabel = NativeLayout.AddField(_advancedOptions, "Sage version", _runtime);
        NativeLayout.Add(page, _advancedOptions);
        _advanced.LinkClicked += delegate { ShowAdvanced(!_advancedOptions.Visible); };
        _password.AccessibleDescription = "Saved securely for this Windows user after a successful check.";
        _message.AccessibleRole = AccessibleRole.Alert;
        _message.Visible = false;
        // The message hides whenever its text is cleared, so setting it to "" is how every path
        // removes a notice.
        _message.TextChanged += delegate { _message.Visible = _message.Text.Length > 0; };
        NativeLayout.Add(page, _message);
        NativeLayout.Add(page, _progress);
        NativeLayout.Primary(_save);
        NativeLayout.Add(page, NativeLayout.Actions(_save));
        Controls.Add(NativeLayout.Scroll(page));
        // Any failure from the check is caught inside TestAndSave, so nothing escapes this async
        // handler.
        _save.Click += async delegate { await TestAndSave(); };
        PrimaryButton = _save;
        try
        {
            // Detection can throw. The catch below then leaves Save disabled.
            inventory = request.Inventory ?? SageInventory.Detect();
            _runtime.DisplayMember = nameof(SdoInstallation.Version);
            // Only runtimes built for this process's architecture are offered.
            _runtime.DataSource = inventory.Runtimes.Where(item => item.Architecture == RuntimeInformation.ProcessArchitecture).ToArray();
            // Both picking a listed folder and typing a path re-run the version match.
            _company.SelectedIndexChanged += delegate { ResolveRuntime(); };
            _company.TextUpdate += delegate { ResolveRuntime(); };
            _runtime.SelectedIndexChanged += delegate { if (_runtime.SelectedItem is not null) _message.Text = ""; };
            _edition.SelectedIndexChanged += delegate { ApplyEdition(); };
            // A saved edition wins. Otherwise US is chosen only when US products exist and no UK
            // product does; with no products, or with both regions, the default is UK.
            _edition.SelectedItem = saved?.Edition ??
                                    (inventory.Products.Any(item => item.Region == SageRegion.US) && !inventory.Products.Any(item => item.Region == SageRegion.UK)
                                        ? ConnectorEdition.US : ConnectorEdition.UK);
            // Runs directly so the fields and company list reflect the chosen edition. The saved
            // path is loaded after this because ApplyEdition clears the list.
            ApplyEdition();
            if (saved is not null)
            {
                // Selecting the saved path raises SelectedIndexChanged, which resolves its Sage
                // version.
                if (!_company.Items.Contains(saved.DataPath)) _company.Items.Add(saved.DataPath);
                _company.SelectedItem = saved.DataPath;
                _username.Text = saved.Username; _password.Text = saved.Password;
                _applicationId.Text = saved.ApplicationId;
            }
            else if (inventory.Products.Select(item => item.Region).Distinct().Count() != 1)
            {
                ShowAdvanced(true);
            }
        }
        catch (Exception)
        {
            // Any failure while detecting or applying the inventory leaves the page showing this
            // notice with Save disabled.
            _message.Text = "Sage detection failed. Restart the connector or open Troubleshooting in Settings.";
            _save.Enabled = false;
        }
        AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; ResumeLayout(true);

        void ResolveRuntime()
        {
            // Only UK picks a runtime from the company folder.
            // Leaving UK also drops its install hint, which only ApplyEdition would set again.
            if (SelectedEdition != ConnectorEdition.UK) { _message.Text = ""; return; }
            // Prefers the selected list item and falls back to typed text. This uses the same
            // trimming as TestAndSave, so both see the same path.
            var path = (_company.SelectedItem as string ?? _company.Text).Trim().TrimEnd('\\', '/');
            _runtime.SelectedItem = CompanySetupSelection.ResolveRuntime(new CompanyRuntimeSelectionDto(
                inventory!, saved, path, RuntimeInformation.ProcessArchitecture));
            // An empty path stays silent. Only a non-empty path with no matching version reveals
            // the version choice and asks for one.
            if (path.Length > 0 && _runtime.SelectedItem is null)
            {
                ShowAdvanced(true); _message.Text = "Choose the Sage version for this company.";
            }
            else _message.Text = "";
        }
        // Clearing the company list and text on every edition change drops any folder picked for
        // the other edition.
        void ApplyEdition()
        {
            var uk = SelectedEdition == ConnectorEdition.UK;
            _company.Items.Clear();
            _company.Text = "";
            if (uk) _company.Items.AddRange(inventory!.CompanyPaths.ToArray());
            credentials.Visible = uk; runtimeLabel.Visible = _runtime.Visible = uk;
            applicationIdLabel.Visible = _applicationId.Visible = !uk;
            // UK can only be saved when at least one runtime of this architecture was found. US
            // needs no runtime.
            _save.Enabled = !uk || _runtime.Items.Count > 0;
            ResolveRuntime();
            // Set after ResolveRuntime because ResolveRuntime clears the message.
            if (!_save.Enabled) _message.Text = "Install Sage 50 UK and its matching Data Objects runtime, then reopen setup.";
        }
    }
    /// <summary>
    /// The edition list is bound to the enum values, so a selection is expected once the list is
    /// loaded.
    /// </summary>
    ConnectorEdition SelectedEdition => (ConnectorEdition)_edition.SelectedItem!;
    /// <summary>
    /// Keeps the link text in step with whether the advanced fields are shown.
    /// </summary>
    void ShowAdvanced(bool visible)
    {
        _advancedOptions.Visible = visible;
        _advanced.Text = visible ? "Hide advanced settings" : "Advanced settings";
    }
    /// <summary>
    /// Opens at the current path. A new choice is added to the list, and selecting it triggers the
    /// version match.
    /// </summary>
    void Browse()
    {
        using var dialogue = new FolderBrowserDialog
        {
            Description = SelectedEdition == ConnectorEdition.UK
                ? "Choose the Sage company ACCDATA folder" : "Choose the Sage 50 US company folder",
            SelectedPath = _company.SelectedItem as string ?? _company.Text
        };
        if (dialogue.ShowDialog(this) != DialogResult.OK) return;
        if (!_company.Items.Contains(dialogue.SelectedPath)) _company.Items.Add(dialogue.SelectedPath);
        _company.SelectedItem = dialogue.SelectedPath;
    }
    async Task TestAndSave()
    {
        // Ignores further clicks while a check is already running.
        if (IsBusy) return;
        var path = (_company.SelectedItem as string ?? _company.Text).Trim().TrimEnd('\\', '/');
        var uk = SelectedEdition == ConnectorEdition.UK;
        var runtime = _runtime.SelectedItem as SdoInstallation;
        // Every edition needs an existing folder. UK also needs a chosen version, a folder named
        // ACCDATA in any letter case, and a non-blank username. The US application ID may be
        // empty.
        if (!Directory.Exists(path) || uk && (runtime is null ||
            !string.Equals(Path.GetFileName(path), "ACCDATA", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(_username.Text)))
        {
            if (uk && runtime is null) ShowAdvanced(true);
            // A missing UK version is reported ahead of the folder and username rules.
            _message.Text = uk && runtime is null
                ? "Choose the Sage version for this company."
                : uk ? "Choose an existing ACCDATA folder and enter your Sage username."
                     : "Choose an existing Sage 50 US company folder.";
            return;
        }
        // UK stores the trimmed username, the password as typed and the runtime's major version.
        // US stores empty credentials, version 0 and the trimmed application ID.
        var saved = new SavedCompany(path,
            uk ? _username.Text.Trim() : "",
            uk ? _password.Text : "", uk ? runtime!.MajorVersion : 0)
            { Edition = SelectedEdition, ApplicationId = uk ? "" : _applicationId.Text.Trim() };
        SetBusy(true);
        // Locks every input so that the values being checked cannot change mid-check.
        foreach (Control control in new Control[] { _edition, _company, _runtime, _username, _password, _applicationId, _save, _browse, _advanced })
            control.Enabled = false;
        _save.Text = "Checking"; _progress.Visible = true;
        _message.Text = "Checking Sage access";
        try
        {
            // The page's lifetime token cancels the check, and that cancellation is caught below
            // without any message.
            Results = await _checkAndSave(new CompanyCheckRequestDto(saved, Lifetime.Token));
            // The page may have closed while the check was awaited.
            if (IsDisposed) return;
            // For example, two Passed results and one that is neither Passed nor Failed contain no
            // Failed detail, so the generic text is shown.
            if (Results.Count != 3 || Results.Any(result => result.Status != DiagnosticStatus.Passed))
            {
                _message.Text = Results.FirstOrDefault(result => result.Status == DiagnosticStatus.Failed)?.Detail
                                ?? "Sage checks failed. Review the connection details and try again.";
                return;
            }
            Company = saved; Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Timeout and invalid-operation messages are shown as-is, and any other error gets the
            // generic advice.
            if (!IsDisposed) _message.Text = error is TimeoutException or InvalidOperationException
                ? error.Message : "Could not check Sage. Review the company folder and credentials, then try again.";
        }
        finally
        {
            // Also runs after the early return on failed checks, so a failed check leaves the form
            // editable again.
            if (!IsDisposed) SetBusy(false);
            if (!IsDisposed)
            {
                foreach (Control control in new Control[] { _edition, _company, _runtime, _username, _password, _applicationId, _save, _browse, _advanced })
                    control.Enabled = true;
                _save.Text = "&Save"; _progress.Visible = false;
            }
        }
    }
}
