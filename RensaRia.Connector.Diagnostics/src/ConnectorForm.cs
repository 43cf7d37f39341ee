/*
 * This form is the connector's main window and tray presence. It loads DesktopSettings once from a
 * DesktopSettingsStore and shows the connection status and recent activity. Company setup,
 * connections, pairing, settings and diagnostics pages are hosted in one content panel. Render is
 * the one place that turns _storageFailed, _sage, _cloud, _busy, _signInCancellation and the
 * selected login into headline, button, menu and navigation state, so handlers change fields and
 * then call Render. Checks, sign-in and disconnect stop the per-login DurableConnectorClient
 * workers first and call StartWorker afterwards, which only starts them once _sage is Ready.
 * Worker events reach the UI through OnUi, and a user close hides to the tray unless
 * ExitApplication set _exit.
 */
using System.Text;
using RensaRia.Connector.Common;
using RensaRia.Connector.UK;

namespace RensaRia.Connector.Diagnostics;

internal sealed class ConnectorForm : Form
{
    /// <summary>
    /// Falls back to a fixed address when DesktopEndpoints.CloudUrl is null. Both the tray menu and
    /// the settings page open this same value.
    /// </summary>
    internal static readonly string PortalUrl = DesktopEndpoints.CloudUrl ?? "https://portal.example";
    /// <summary>
    /// Kept so Save and ResetUnreadableSettings can write to, or back up, the same store the
    /// settings were loaded from.
    /// </summary>
    private readonly DesktopSettingsStore _store;
    /// <summary>
    /// Loaded once in the constructor; every handler changes this single instance in place and
    /// persists it through Save.
    /// </summary>
    private readonly DesktopSettings _settings;
    /// <summary>
    /// Cancelled on a real close or on disposal. Its token reaches checks and sign-out, is linked
    /// into sign-in, and is tested by OnUi, ShowView and StartWorker so late work is dropped.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Spring lets the label take the strip's spare width. Its text is set only in Render and is
    /// also copied into the tray tooltip.
    /// </summary>
    private readonly ToolStripStatusLabel _headline = new()
    {
        Spring = true,
        TextAlign = ContentAlignment.MiddleLeft,
        AccessibleName = "Connection status"
    };
    /// <summary>
    /// One shared message line above the content. Render hides it whenever its text is empty, so
    /// assigning "" is how a message is cleared.
    /// </summary>
    private readonly Label _message = NativeLayout.Text("");
    /// <summary>
    /// Sits in the same panel as _activity; Render shows exactly one of the two, depending on
    /// whether any activity is recorded.
    /// </summary>
    private readonly Label _emptyActivity = NativeLayout.Text("No activity yet");
    private readonly ListView _activity = new()
    {
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HeaderStyle = ColumnHeaderStyle.None,
        BorderStyle = BorderStyle.None,
        HideSelection = false,
        AccessibleName = "Recent activity",
        Dock = DockStyle.Fill
    };
    /// <summary>
    /// The label is chosen in Render and the action in PrimaryAction, using the same order of
    /// conditions, so the two chains must change together.
    /// </summary>
    private readonly Button _primary = NativeLayout.Button("");
    private readonly ToolStripMenuItem _companyDetails = new("Company details");
    private readonly ToolStripMenuItem _connections = new();
    /// <summary>
    /// Row holding the primary button. Render hides it once setup is complete and apps are
    /// connected.
    /// </summary>
    private readonly TableLayoutPanel _actions;
    /// <summary>
    /// Marquee bar shown while _busy is set or a sign-in is pending.
    /// </summary>
    private readonly ProgressBar _progress = new() { Style = ProgressBarStyle.Marquee, Height = 4, Visible = false };
    /// <summary>
    /// Visible from construction so the connector stays reachable while the window is hidden. It is
    /// hidden on a real close and disposed in Dispose.
    /// </summary>
    private readonly NotifyIcon _tray = new()
    {
        Text = "Cyvovio Sage",
        Icon = SystemIcons.Application,
        Visible = true
    };
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _startup = new("Start when I sign into Windows");
    private readonly ToolStripMenuItem _check = new("Check Sage connection");
    private readonly ToolStripMenuItem _disconnect = new("Sign out of this account");
    private readonly ToolStripMenuItem _cancelSignIn = new("Cancel sign-in");
    /// <summary>
    /// One client per login Id; StartWorker only creates clients for Ids missing here, and
    /// StopWorker removes them.
    /// </summary>
    private readonly Dictionary<string, DurableConnectorClient> _workers = [];
    /// <summary>
    /// Holds the state object each worker reports through. Its event handlers compare against this
    /// entry and drop events from a worker that was stopped or replaced.
    /// </summary>
    private readonly Dictionary<string, ConnectorRuntimeState> _runtimeStates = [];
    /// <summary>
    /// Last connection state each worker reported, keyed by login Id; Render reads it to derive
    /// _cloud.
    /// </summary>
    private readonly Dictionary<string, CloudConnectionState> _loginStates = [];
    /// <summary>
    /// Bound to an array copy of the logins; a user selection persists SelectedLoginId.
    /// </summary>
    private readonly ComboBox _logins = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
        AccessibleName = "Cyvovio account"
    };
    /// <summary>
    /// Recomputed at the top of every Render from _loginStates; StopWorker resets it to
    /// Disconnected.
    /// </summary>
    private CloudConnectionState _cloud;
    /// <summary>
    /// Missing with no company, Unchecked when a company is saved but not yet checked. It becomes
    /// Ready only through ApplyCheckResults, and StartWorker refuses to run otherwise.
    /// </summary>
    private SageAccessState _sage = SageAccessState.Missing;
    /// <summary>
    /// Non-null only while SignIn runs. Render, PrimaryAction and CanNavigate use it as the
    /// sign-in-in-progress flag.
    /// </summary>
    private CancellationTokenSource? _signInCancellation;
    /// <summary>
    /// Set around checks, company saves and disconnects. It disables the primary button and the
    /// active page and blocks navigation.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by ExitApplication, so HandleFormClosing lets the close go through instead of
    /// hiding to the tray.
    /// </summary>
    private bool _exit;
    /// <summary>
    /// Set when loading throws. While it is true, Save writes nothing, and only
    /// ResetUnreadableSettings clears it after a successful backup.
    /// </summary>
    private bool _storageFailed;
    /// <summary>
    /// True while RefreshLogins rebinds the combo, so the selection events that rebinding raises
    /// are not saved as user choices.
    /// </summary>
    private bool _refreshingLogins;
    private readonly ToolStrip _navigation = new()
    {
        GripStyle = ToolStripGripStyle.Hidden,
        RenderMode = ToolStripRenderMode.System,
        Padding = new Padding(16, 8, 16, 8),
        CanOverflow = false,
        TabStop = true,
        AccessibleName = "Navigation",
        Dock = DockStyle.Top
    };
    /// <summary>
    /// Filled once in InitializeNavigation. Only Activity, Company, Connections and Settings have
    /// buttons; Pairing and Diagnostics highlight their parent view.
    /// </summary>
    private readonly Dictionary<ConnectorView, ToolStripButton> _navigationItems = [];
    /// <summary>
    /// Holds one control at a time: the active page or _home.
    /// </summary>
    private readonly Panel _content = new()
    {
        Dock = DockStyle.Fill,
        Margin = Padding.Empty
    };
    /// <summary>
    /// The activity panel. It is assigned in the constructor before InitializeNavigation, whose
    /// ShowView call places it in _content.
    /// </summary>
    private Control _home = null!;
    /// <summary>
    /// Null while the activity view is showing.
    /// </summary>
    private ConnectorPage? _activePage;
    /// <summary>
    /// Reused across visits to the Company view, and ShowView skips disposing it. Its Saved handler
    /// clears it so the next visit builds a page from the newly saved company.
    /// </summary>
    private CompanySetupPage? _companyPage;
    private ConnectorView _view = ConnectorView.Activity;
    /// <summary>
    /// Set by BeginCodeConnection when the company must be set up first; once the company page
    /// saves, pairing opens instead of activity. Any user Navigate clears it.
    /// </summary>
    private bool _connectAfterSetup;
    /// <summary>
    /// Makes the resource cleanup in Dispose run at most once.
    /// </summary>
    private bool _resourcesDisposed;

    /// <summary>
    /// Uses the current user's settings store; the internal constructor takes the store from the
    /// request instead.
    /// </summary>
    public ConnectorForm(bool startInTray)
        : this(new ConnectorFormRequestDto(startInTray, DesktopSettingsStore.ForCurrentUser()))
    {
    }

    internal ConnectorForm(ConnectorFormRequestDto request)
    {
        // Paired with ResumeLayout(true) at the end so the many control additions lay out once.
        SuspendLayout();
        _store = request.SettingsStore;
        Text = DesktopBranding.Current.Name;
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        _tray.Icon = Icon;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        ClientSize = new Size(560, 440);
        MinimumSize = new Size(496, 399);
        StartPosition = FormStartPosition.CenterScreen;
        // A load failure does not stop startup: empty settings are shown in storage-failed mode,
        // and Render then offers Reset setup.
        try { _settings = _store.Load(); }
        catch (Exception)
        {
            _settings = new DesktopSettings();
            _storageFailed = true;
            _message.Text = "Saved settings could not be opened. Reset setup to reconnect; your existing settings will be kept as a backup.";
        }
        // A saved company starts as Unchecked rather than Ready, so workers wait for the first
        // check.
        _sage = _settings.Company is null ? SageAccessState.Missing : SageAccessState.Unchecked;
        var activityPanel = NativeLayout.Stack();
        // The list scrolls itself. Mono's scrolling layout keeps the list row's earlier height when
        // the message above it appears, which pushes the primary button out of view.
        activityPanel.AutoScroll = false;
        var export = NativeLayout.Button("&Export last 24 hours");
        export.Click += (_, _) => ExportActivity();
        NativeLayout.Add(activityPanel, NativeLayout.Header("Activity", export));
        NativeLayout.Add(activityPanel, _logins);
        _message.AccessibleRole = AccessibleRole.Alert;
        NativeLayout.Add(activityPanel, _progress);
        // Keeps at least 80 pixels for the list when the window is short.
        var activityContent = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, MinimumSize = new(0, 80) };
        _activity.Columns.Add("Time", 56);
        _activity.Columns.Add("Action", 205);
        _activity.Columns.Add("Result", 115);
        activityContent.Controls.Add(_activity);
        activityContent.Controls.Add(_emptyActivity);
        NativeLayout.Add(activityPanel, activityContent);
        activityContent.Dock = DockStyle.Fill;
        // Gives the last row style present at this point (added with the activity content, before
        // the action row) all spare height, so the list grows with the window.
        activityPanel.RowStyles[^1].SizeType = SizeType.Percent;
        activityPanel.RowStyles[^1].Height = 100F;
        NativeLayout.Primary(_primary);
        _actions = NativeLayout.Actions(_primary);
        NativeLayout.Add(activityPanel, _actions);
        _home = activityPanel;
        InitializeNavigation();
        // Tray menu entries; items built with a handler here have no field, while the fields below
        // are enabled and disabled by RefreshNavigation.
        _menu.Items.Add($"Open {DesktopBranding.Current.Name}", null, (_, _) => RestoreWindow());
        // A null ProjectId gates the browser link, the Add another account entry and the visible
        // login selector.
        if (DesktopBranding.Current.ProjectId is null)
            _menu.Items.Add("Open Cyvovio in browser", null, (_, _) => OpenBrowser(PortalUrl));
        _connections.Text = DesktopBranding.Current.ProjectId is null
            ? "Connected apps"
            : "Connected companies";
        _menu.Items.Add(_companyDetails);
        _menu.Items.Add(_connections);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_check);
        _menu.Items.Add("Settings", null, (_, _) =>
        {
            RestoreWindow();
            Navigate(ConnectorView.Settings);
        });
        _menu.Items.Add(_startup);
        _menu.Items.Add(_cancelSignIn);
        if (DesktopBranding.Current.ProjectId is null)
            _menu.Items.Add("Add another account", null, async (_, _) =>
            {
                if (!CanNavigate) return;
                RestoreWindow();
                ShowView(ConnectorView.Activity);
                await SignIn();
            });
        _disconnect.Text = "Disconnect";
        _menu.Items.Add(_disconnect);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => ExitApplication());
        _tray.ContextMenuStrip = _menu;
        _tray.DoubleClick += (_, _) => RestoreWindow();
        _check.Click += async (_, _) => await CheckSage();
        _startup.Click += (_, _) => UpdateStartup();
        // Only cancels the token; SignIn's catch and finally reset the message and the sign-in
        // state.
        _cancelSignIn.Click += (_, _) => _signInCancellation?.Cancel();
        _disconnect.Click += async (_, _) => await Disconnect();
        _companyDetails.Click += (_, _) =>
        {
            RestoreWindow();
            Navigate(ConnectorView.Company);
        };
        _connections.Click += (_, _) =>
        {
            RestoreWindow();
            Navigate(ConnectorView.Connections);
        };
        _primary.Click += async (_, _) => await PrimaryAction();
        // Goes through OnUi, so the resize is queued with BeginInvoke rather than run inside the
        // event, and is skipped once the form is shutting down.
        _activity.Resize += (_, _) => OnUi(ResizeActivityColumns);
        FormClosing += HandleFormClosing;
        // Starting in the tray hides the window right after it is first shown. A readable saved
        // company is checked at once, and a passing check starts the workers.
        Shown += async (_, _) =>
        {
            if (request.StartInTray) Hide();
            if (_settings.Company is not null && !_storageFailed) await CheckSage();
        };
        // Ignores selection events raised by rebinding and any item that is not a SavedLogin.
        _logins.SelectedIndexChanged += (_, _) =>
        {
            if (_refreshingLogins || _logins.SelectedItem is not SavedLogin selected)
                return;
            _settings.SelectedLoginId = selected.Id;
            Save();
            Render();
        };
        // Binds the combo before the first Render so the selection shown matches SelectedLogin.
        RefreshLogins();
        // Control sizes above are written for 96 DPI; Dpi scaling enlarges them on higher-DPI
        // screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(true);
        Render();
    }

    /// <summary>
    /// Show together with Normal undoes both a hidden and a minimized window.
    /// </summary>
    internal void RestoreWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Falls back to the first login when SelectedLoginId is null or names no saved login. For
    /// example, with logins A and B and a stale Id, A is used. It is null only when there are no
    /// logins.
    /// </summary>
    private SavedLogin? SelectedLogin =>
        _settings.Logins.FirstOrDefault(login => login.Id == _settings.SelectedLoginId)
            ?? _settings.Logins.FirstOrDefault();

    /// <summary>
    /// Reads the selection before rebinding, because replacing DataSource changes the combo's
    /// selection.
    /// </summary>
    private void RefreshLogins()
    {
        var selected = SelectedLogin;
        _refreshingLogins = true;
        _logins.DataSource = _settings.Logins.ToArray();
        _logins.SelectedItem = selected;
        _logins.Visible = DesktopBranding.Current.ProjectId is null && _settings.Logins.Count > 0;
        _refreshingLogins = false;
    }

    /// <summary>
    /// The first matching condition wins in each chain. For example, with a company saved, the
    /// worker Connected, _sage Ready and no connection for this login, the headline reads "Connect
    /// an app" and so does the button.
    /// </summary>
    private void Render()
    {
        var account = SelectedLogin;
        bool isCyvovio = DesktopBranding.Current.ProjectId is null;
        // NativeAuthentication.Keycloak logins need an interactive sign-in. Other logins and no
        // login show "Not connected" and lead to code pairing.
        bool requiresSignIn = SelectedLogin?.Authentication == NativeAuthentication.Keycloak;
        string cloudLabel = requiresSignIn ? "Sign-in required" : "Not connected";
        // True when at least one saved connection belongs to the selected login.
        bool canConnectApps = account is not null
            && _settings.Connections.Any(connection => connection.LoginId == account.Id);
        // A login whose worker never reported, or was stopped, counts as Disconnected.
        _cloud = SelectedLogin is null
            ? CloudConnectionState.SignInRequired
            : _loginStates.GetValueOrDefault(SelectedLogin.Id, CloudConnectionState.Disconnected);
        _headline.Text = _storageFailed ? "Settings need attention"
            : _activePage is CompanySetupPage { IsBusy: true } ? "Checking Sage"
            : _sage == SageAccessState.NeedsAttention ? "Check Sage access"
            : _signInCancellation is not null ? "Finish signing in"
            : SelectedLogin is null || _cloud == CloudConnectionState.SignInRequired
                ? cloudLabel
            : _settings.Company is null ? "Connect your Sage company"
            : _sage == SageAccessState.Checking ? "Checking Sage"
            : _cloud == CloudConnectionState.Connected && _sage == SageAccessState.Ready
                ? (canConnectApps ? "Connected" : "Connect an app")
            : _cloud == CloudConnectionState.Reconnecting ? "Reconnecting"
            : _cloud == CloudConnectionState.Disconnected ? "Disconnected"
            : "Connecting";
        _primary.Text = _signInCancellation is not null ? "&Cancel sign-in"
            : _storageFailed ? "&Reset setup"
            : _sage == SageAccessState.NeedsAttention ? "&Check Sage"
            : SelectedLogin is null || _cloud == CloudConnectionState.SignInRequired
                ? requiresSignIn ? "&Sign in" : "&Connect"
            : _settings.Company is null ? "Set up &Sage"
            : canConnectApps ? (
                isCyvovio ? "&Connected apps" : "&Connected companies"
            ) : "&Connect an app";
        _primary.Enabled = !_busy;
        // True when setup is complete and apps are connected. The button would then only open
        // connections, which navigation already offers, so the row is hidden and Enter is not
        // bound to it.
        var currentPrimary = !_storageFailed
            && _sage != SageAccessState.NeedsAttention
            && _signInCancellation is null
            && SelectedLogin is not null
            && _cloud != CloudConnectionState.SignInRequired
            && _settings.Company is not null
            && canConnectApps;
        _actions.Visible = !currentPrimary;
        // A page's own primary button takes Enter first. Otherwise _primary takes it only on the
        // activity view.
        AcceptButton = _activePage?.PrimaryButton
            ?? (_view == ConnectorView.Activity && !currentPrimary ? _primary : null);
        _cancelSignIn.Visible = _signInCancellation is not null;
        _progress.Visible = _busy || _signInCancellation is not null;
        RefreshNavigation();
        _message.Visible = _message.Text.Length > 0;
        var tray = $"{DesktopBranding.Current.Name} · {_headline.Text}";
        // Tooltip text is cut to 63 characters. For example, a 70-character headline loses its
        // last 7.
        _tray.Text = tray.Length <= 63 ? tray : tray[..63];
        // If the startup setting cannot be read, the menu item is disabled instead of aborting the
        // render.
        try { _startup.Checked = WindowsStartup.IsEnabled(); }
        catch { _startup.Enabled = false; }
        _activity.BeginUpdate();
        _activity.Items.Clear();
        // Shows the first ten entries in the order Activity stores them.
        foreach (var activity in _settings.Activity.Take(10))
        {
            var localTime = activity.At.ToLocalTime();
            var item = new ListViewItem(localTime.ToString("HH:mm"));
            item.SubItems.Add(DesktopActivityExport.ActionName(activity));
            item.SubItems.Add(DesktopActivityExport.ResultName(activity.Result));
            _activity.Items.Add(item);
        }
        _activity.EndUpdate();
        ResizeActivityColumns();
        // BringToFront puts the label over the hidden list in the shared panel.
        var empty = _settings.Activity.Count == 0;
        _emptyActivity.Visible = empty;
        _activity.Visible = !empty;
        if (empty) _emptyActivity.BringToFront();
    }

    private void ResizeActivityColumns()
    {
        // Widths scale from 96 DPI. At 144 DPI the factor is 1.5, giving Time 78 and Result 150.
        // Action takes the rest after the scrollbar and a 12-pixel margin, but never less than
        // 150.
        // Mono's WinForms has no DeviceDpi: the screen's DPI comes from a desktop Graphics.
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        // Ratio against 96 DPI. At 120 DPI it is 1.25, giving Time 65 and Result 125.
        var dpi = screen.DpiX / 96F;
        _activity.Columns[0].Width = (int)(52 * dpi);
        _activity.Columns[2].Width = (int)(100 * dpi);
        // At 96 DPI, with a 500-pixel client width and a 17-pixel scrollbar: 500 - 52 - 100 - 17 -
        // 8 = 323. A width below the floor is raised to 100 times the ratio.
        _activity.Columns[1].Width = Math.Max(
            (int)(100 * dpi),
            _activity.ClientSize.Width - _activity.Columns[0].Width - _activity.Columns[2].Width
                - SystemInformation.VerticalScrollBarWidth - (int)(8 * dpi));
    }

    private void ExportActivity()
    {
        // Captured once so the file name and the time passed to CreateCsv share one instant.
        var now = DateTimeOffset.UtcNow;
        using var dialog = new SaveFileDialog
        {
            Title = "Export last 24 hours",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = $"sage-activity-{now:yyyyMMdd-HHmm}.csv",
            DefaultExt = "csv",
            AddExtension = true,
            OverwritePrompt = true
        };
        // Cancelling the dialog returns without a message.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var csv = DesktopActivityExport.CreateCsv(new DesktopActivityExportDto(
                _settings.Activity,
                now));
            // The encoding writes a UTF-8 byte order mark at the start of the file.
            File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(true));
        }
        catch (Exception)
        {
            _message.Text = "Could not export activity. Choose a writable folder and try again.";
            Render();
        }
    }

    /// <summary>
    /// Returns false without writing in storage-failed mode, or after a write error. It sets the
    /// message but does not Render, so callers redraw, roll back or stop.
    /// </summary>
    private bool Save()
    {
        if (_storageFailed)
            return false;
        try
        {
            _store.Save(_settings);
            return true;
        }
        catch (Exception)
        {
            _message.Text = "Could not save settings. Check your Windows profile has free space and write access, then try again.";
            return false;
        }
    }

    /// <summary>
    /// Toggles from the menu item's current Checked value. Render then rereads
    /// WindowsStartup.IsEnabled, so the check mark shows what the system reports.
    /// </summary>
    private void UpdateStartup()
    {
        try { WindowsStartup.SetEnabled(!_startup.Checked); }
        catch (Exception) { _message.Text = "Windows could not update startup settings. Try again from this Windows account."; }
        Render();
    }

    private void OpenBrowser(string url)
    {
        try { DesktopEndpoints.OpenBrowser(url); }
        catch (Exception)
        {
            _message.Text = "Could not open your browser. Set a default browser in Windows Settings, then try again.";
            Render();
        }
    }

    /// <summary>
    /// Only a user close without _exit is turned into hiding. Other close reasons, and
    /// ExitApplication, fall through to the shutdown steps below.
    /// </summary>
    private void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_exit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!_settings.TrayNoticeShown)
            {
                // Shown once per settings file; the flag is persisted so later closes hide
                // silently.
                _tray.ShowBalloonTip(4000,
                    DesktopBranding.Current.Name + " is still running",
                    "Open the connector from the taskbar tray. Choose Exit in Settings to stop it.",
                    ToolTipIcon.Info);
                _settings.TrayNoticeShown = true;
                Save();
            }
            return;
        }
        // Cancelling here stops a pending sign-in and makes OnUi, ShowView and StartWorker ignore
        // later callbacks.
        _signInCancellation?.Cancel();
        _lifetime.Cancel();
        _tray.Visible = false;
    }

    /// <summary>
    /// Follows the same order of conditions as the _primary label in Render; the last branch covers
    /// the fully connected state.
    /// </summary>
    private async Task PrimaryAction()
    {
        if (_signInCancellation is not null)
            _signInCancellation.Cancel();
        else if (_storageFailed)
            ResetUnreadableSettings();
        else if (_sage == SageAccessState.NeedsAttention)
            await CheckSage();
        else if (SelectedLogin is null || _cloud == CloudConnectionState.SignInRequired)
            await SignIn();
        else if (_settings.Company is null)
            Navigate(ConnectorView.Company);
        else Navigate(ConnectorView.Connections);
    }

    /// <summary>
    /// Callback handed to CompanySetupPage. It stops all workers, runs the check, and returns the
    /// results for the page to show. It saves the company only when all checks pass.
    /// </summary>
    private async Task<IReadOnlyList<DiagnosticResult>?> CheckAndSaveCompany(CompanyCheckRequestDto request)
    {
        _busy = true;
        Render();
        try
        {
            await StopWorker();
            var results = await LocalSageProcess.CheckAsync(request.Company, request.CancellationToken);
            // A cancel that arrives after the check finished still throws here, so nothing is
            // saved.
            request.CancellationToken.ThrowIfCancellationRequested();
            // A check passes only with exactly three results, all Passed. Anything else returns the
            // results to the page without saving. ApplyCheckResults uses the same rule.
            if (results.Count != 3 || results.Any(result => result.Status != DiagnosticStatus.Passed))
                return results;
            // Snapshots kept so a failed save can restore the previous company and list.
            var previous = _settings.Company;
            var previousCompanies = _settings.Companies.ToList();
            var companyToSave = request.Company;
            // Same Edition and DataPath, compared ignoring case, means the same company. The old
            // Id is kept because commands and snapshot reads look companies up by Id.
            if (previous is not null
                && previous.Edition == companyToSave.Edition
                && string.Equals(
                    previous.DataPath,
                    companyToSave.DataPath,
                    StringComparison.OrdinalIgnoreCase))
                companyToSave = companyToSave with { Id = previous.Id };
            _settings.Company = companyToSave;
            // Removes any entry with this Id before adding, so Companies holds one entry per Id;
            // StartWorker's ToDictionary relies on that.
            _settings.Companies.RemoveAll(item => item.Id == companyToSave.Id);
            _settings.Companies.Add(companyToSave);
            var saved = Save();
            if (!saved)
            {
                _settings.Company = previous;
                _settings.Companies = previousCompanies;
                // Thrown after the rollback, so the caller sees the failure and the settings match
                // what is stored.
                throw new InvalidOperationException(
                    "Could not save company settings. Check disk space and try again.");
            }
            // Sets _sage and records activity; the second Save persists those records, and its
            // result is not checked.
            ApplyCheckResults(results);
            Save();
            return results;
        }
        finally
        {
            _busy = false;
            // Workers restart on success, failure and cancel alike. StartWorker starts none unless
            // _sage is Ready.
            if (!IsDisposed)
            {
                await StartWorker();
                Render();
            }
        }
    }

    /// <summary>
    /// Does nothing while navigation is blocked or no company is saved. The check runs with workers
    /// stopped and _sage set to Checking, and on completion ApplyCheckResults sets the final state.
    /// </summary>
    private async Task CheckSage()
    {
        if (!CanNavigate || _settings.Company is not { } company)
            return;
        _busy = true;
        await StopWorker();
        _sage = SageAccessState.Checking;
        _message.Text = "";
        Render();
        try
        {
            // Only _lifetime can cancel this check, so an OperationCanceledException means the
            // form is closing and is ignored.
            var results = await LocalSageProcess.CheckAsync(company, _lifetime.Token);
            if (IsDisposed)
                return;
            ApplyCheckResults(results);
            Save();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (IsDisposed)
                return;
            _sage = SageAccessState.NeedsAttention;
            // A TimeoutException's own message is shown; every other error gets the generic text.
            _message.Text = exception is TimeoutException
                ? exception.Message
                : "Sage check failed. Open Company to verify the folder and credentials.";
            // A thrown check leaves no per-check results, so a single failed ConnectionCheck is
            // recorded instead.
            _settings.Record(new DesktopActivity(
                Guid.NewGuid().ToString("N"),
                DesktopActivityKind.ConnectionCheck,
                DesktopActivityResult.Failed,
                DateTimeOffset.UtcNow));
            Save();
        }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                await StartWorker();
                Render();
            }
        }
    }

    /// <summary>
    /// Success needs exactly three results, all Passed. For example, Customers Passed, Items Failed
    /// and one other Passed gives NeedsAttention and records CustomersRead Completed, ItemsRead
    /// Failed and ConnectionCheck Completed.
    /// </summary>
    private void ApplyCheckResults(IReadOnlyList<DiagnosticResult> results)
    {
        var success = results.Count == 3 && results.All(result => result.Status == DiagnosticStatus.Passed);
        _sage = success ? SageAccessState.Ready : SageAccessState.NeedsAttention;
        _message.Text = success ? ""
            : "Sage access failed. Open Company to check the folder and credentials, or use Troubleshooting.";
        // Skipped checks leave no record. Customers and Items map to read activities, and every
        // other check counts as a connection check.
        foreach (var result in results.Where(result => result.Status != DiagnosticStatus.Skipped))
            _settings.Record(new(
                Guid.NewGuid().ToString("N"),
                result.Check switch
                {
                    DiagnosticCheck.Customers => DesktopActivityKind.CustomersRead,
                    DiagnosticCheck.Items => DesktopActivityKind.ItemsRead,
                    _ => DesktopActivityKind.ConnectionCheck
                },
                result.Status == DiagnosticStatus.Passed
                    ? DesktopActivityResult.Completed
                    : DesktopActivityResult.Failed,
                DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Runs only when _sage is Ready and the form is not shutting down. Logins that already have a
    /// client keep it.
    /// </summary>
    private Task StartWorker()
    {
        if (IsDisposed || _lifetime.IsCancellationRequested || _sage != SageAccessState.Ready)
            return Task.CompletedTask;
        // Snapshot taken now; the handlers below use it, so company changes only take effect after
        // a stop and restart, as the check paths do.
        var companies = _settings.Companies.ToDictionary(company => company.Id);
        foreach (var login in _settings.Logins.Where(login => !_workers.ContainsKey(login.Id)))
        {
            // A fresh state per start. The Id lookup plus reference comparison in each handler
            // drops events once StopWorker removed the entry or a newer state replaced it.
            var state = new ConnectorRuntimeState();
            _runtimeStates[login.Id] = state;
            state.ConnectionChanged += connection => OnUi(() =>
            {
                if (!_runtimeStates.TryGetValue(login.Id, out var current) || current != state)
                    return;
                _loginStates[login.Id] = connection;
                Render();
            });
            state.ConnectionsChanged += bindings => OnUi(() =>
            {
                if (!_runtimeStates.TryGetValue(login.Id, out var current) || current != state)
                    return;
                ApplyConnections(new DesktopConnectionsUpdateDto(login, bindings));
            });
            state.ActivityChanged += activity => OnUi(() =>
            {
                if (!_runtimeStates.TryGetValue(login.Id, out var current) || current != state)
                    return;
                _settings.Record(DesktopActivity.FromConnector(activity));
                Save();
                Render();
            });
            try
            {
                // Each login gets its own inbox directory under identities. A login without its
                // own InstallationId uses the settings-wide one.
                _workers[login.Id] = new DurableConnectorClient(
                    new DurableClientOptionsDto(
                        login,
                        login.InstallationId ?? _settings.InstallationId,
                        Path.Combine(DesktopEndpoints.DataDirectory, "identities", login.Id, "inbox"),
                        false),
                    async (command, cancellationToken) =>
                    {
                        // Commands for a company Id missing from the snapshot fail with a message
                        // instead of touching another company.
                        if (!companies.TryGetValue(command.CompanyId, out var company))
                            throw new InvalidOperationException("Sage company is not configured on this PC.");
                        return await LocalSageProcess.ExecuteDurableAsync(company, command, cancellationToken);
                    },
                    state,
                    (request, cancellationToken) =>
                    {
                        // Snapshot reads also require the binding's Edition to match the saved
                        // company.
                        if (!companies.TryGetValue(request.Binding.CompanyId, out var company)
                            || company.Edition != request.Binding.Edition)
                            throw new InvalidOperationException("Sage company is not configured on this PC.");
                        return LocalSageProcess.ReadSnapshotAsync(new(company, request.Resource),
                            cancellationToken);
                    });
            }
            catch (Exception)
            {
                // The loop continues with the other logins. This login has no entry in _workers,
                // so the next StartWorker tries it again.
                _message.Text = "Pending connector data could not be opened. Check disk space and your Windows profile.";
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// When UpdateConnections returns false, nothing is saved or redrawn. The connections page
    /// refreshes only if it is showing the login that changed.
    /// </summary>
    internal void ApplyConnections(DesktopConnectionsUpdateDto update)
    {
        if (!_settings.UpdateConnections(update))
            return;
        Save();
        if (SelectedLogin?.Id == update.Login.Id
            && _activePage is AppConnectionsPage page)
            page.RefreshConnections();
        Render();
    }

    /// <summary>
    /// A null loginId stops every worker. ToArray copies the pairs so the dictionary can be changed
    /// inside the loop.
    /// </summary>
    private async Task StopWorker(string? loginId = null)
    {
        foreach (var pair in _workers
            .Where(pair => loginId is null || pair.Key == loginId)
            .ToArray())
        {
            _workers.Remove(pair.Key);
            // Removing the state before awaiting disposal makes events already queued for this
            // worker fail the handlers' check.
            _runtimeStates.Remove(pair.Key);
            _loginStates.Remove(pair.Key);
            await pair.Value.DisposeAsync();
        }
        // Reset even when only one login stops; the next Render recomputes it from _loginStates
        // anyway.
        _cloud = CloudConnectionState.Disconnected;
    }

    /// <summary>
    /// Marshals worker callbacks onto the UI thread with BeginInvoke. The state is checked before
    /// posting and again when the queued action runs, because the form may close in between.
    /// </summary>
    private void OnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated || _lifetime.IsCancellationRequested)
            return;
        try
        {
            BeginInvoke(() =>
            {
                if (!IsDisposed && !_lifetime.IsCancellationRequested)
                    action();
            });
        }
        catch (InvalidOperationException)
        {
            // The handle was destroyed after the callback passed the check. Later work is discarded.
        }
    }

    private async Task Disconnect()
    {
        // Ignored while navigation is blocked or no login exists. Confirmation text differs for
        // Pairing logins, which need a new code to reconnect.
        if (!CanNavigate || SelectedLogin is not { } login)
            return;
        var message = login.Authentication == NativeAuthentication.Pairing
            ? "Disconnect " + login.DisplayName + " on this PC? Reconnect with a new code when ready."
            : "Sign out " + login.DisplayName + " on this PC? Its connected apps will pause.";
        if (MessageBox.Show(this, message, "Disconnect", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question) != DialogResult.OK)
            return;
        _busy = true;
        Render();
        try
        {
            // Only this login's worker stops; other logins keep running.
            await StopWorker(login.Id);
            using var tokenProvider = new NativeTokenProvider(login);
            // A failed online sign-out still removes the login locally, with a message saying
            // revocation was not confirmed.
            try { await tokenProvider.SignOutAsync(_lifetime.Token); }
            catch (Exception)
            {
                if (!IsDisposed)
                    _message.Text = "Signed out on this PC. Online session revocation could not be confirmed.";
            }
            if (IsDisposed)
                return;
            _settings.Logins.RemoveAll(item => item.Id == login.Id);
            // Selection moves to the first remaining login, or to null when none remain, which
            // sends Render back to the "Not connected" state.
            _settings.SelectedLoginId = _settings.Logins.FirstOrDefault()?.Id;
            Save();
            RefreshLogins();
            ShowView(ConnectorView.Activity);
        }
        finally
        {
            _busy = false;
            if (!IsDisposed)
                Render();
        }
    }

    /// <summary>
    /// Any login not using NativeAuthentication.Keycloak, including no login at all (null is not
    /// equal to Keycloak), goes to code pairing instead.
    /// </summary>
    private async Task SignIn()
    {
        if (!CanNavigate || _storageFailed)
            return;
        if (SelectedLogin?.Authentication != NativeAuthentication.Keycloak)
        {
            BeginCodeConnection();
            return;
        }
        // Linked to _lifetime, so closing the form, Cancel sign-in, or ten minutes passing all end
        // the wait.
        _signInCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _signInCancellation.CancelAfter(TimeSpan.FromMinutes(10));
        _message.Text = "";
        Render();
        try
        {
            var signedIn = await NativeSignIn.ConnectAsync(_signInCancellation.Token);
            if (IsDisposed)
                return;
            // Stops any worker for this login Id before new tokens are written, so a running
            // worker is not left on the old session.
            await StopWorker(signedIn.Login.Id);
            NativeTokenProvider.Store(signedIn.Login.Id).Write(signedIn.Tokens);
            _settings.Logins.RemoveAll(item => item.Id == signedIn.Login.Id);
            _settings.Logins.Add(signedIn.Login);
            _settings.SelectedLoginId = signedIn.Login.Id;
            // A failed save returns with the message Save set; finally still clears the sign-in
            // state and redraws.
            if (!Save())
                return;
            RefreshLogins();
            // Starts the new login's worker only if _sage is already Ready.
            await StartWorker();
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
                _message.Text = "Sign-in canceled or expired. Try again when ready.";
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
                _message.Text = exception is DesktopSignInException
                    ? exception.Message
                    : "Could not finish sign-in. Check your internet connection and try again.";
        }
        finally
        {
            // Clearing the field is what takes Render, CanNavigate and PrimaryAction out of
            // sign-in mode.
            _signInCancellation.Dispose();
            _signInCancellation = null;
            if (!IsDisposed)
                Render();
        }
    }

    /// <summary>
    /// Callback handed to ConnectAppPage. A pairing result replaces all logins and connections with
    /// the paired one, after stopping every worker. Otherwise the connection is replaced by
    /// ConnectionId or added.
    /// </summary>
    private async Task CompleteAppConnection(ConnectAppResultDto result)
    {
        if (result.Pairing is { } pairing)
        {
            await StopWorker();
            _settings.Logins = [pairing.Login];
            _settings.Connections = [pairing.Connection];
            _settings.SelectedLoginId = pairing.Login.Id;
        }
        else
        {
            _settings.Connections.RemoveAll(item => item.ConnectionId == result.Connection.ConnectionId);
            _settings.Connections.Add(result.Connection);
        }
        if (!Save())
            throw new InvalidOperationException("Connected online, but local settings could not be saved. Check disk space and try again.");
        RefreshLogins();
        await StartWorker();
        ShowView(ConnectorView.Connections);
        Render();
    }

    /// <summary>
    /// After a successful backup, _settings is still the empty defaults created in the constructor,
    /// and the next Save writes them. If the backup fails, the storage-failed mode stays on.
    /// </summary>
    private void ResetUnreadableSettings()
    {
        if (MessageBox.Show(
                this,
                "Start setup again? The unreadable settings will be kept as a backup. Sage data will stay unchanged.",
                "Reset connector setup",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question) != DialogResult.OK)
            return;
        try
        {
            _store.BackUpUnreadableSettings();
            _storageFailed = false;
            _message.Text = "";
        }
        catch (Exception)
        {
            _message.Text = "Could not back up settings. Check your Windows profile has free space and write access, then try again.";
        }
        Render();
    }

    /// <summary>
    /// Builds a four-row shell: navigation, message and status strip size to content, and the
    /// content row takes the rest. Labels carry &amp; mnemonics for Alt-key access.
    /// </summary>
    private void InitializeNavigation()
    {
        _navigation.Font = Font;
        foreach (var (view, label) in new[]
                 {
                     (ConnectorView.Activity, "&Activity"),
                     (ConnectorView.Company, "&Company"),
                     (ConnectorView.Connections, "C&onnections"),
                     (ConnectorView.Settings, "&Settings")
                 })
        {
            var item = new ToolStripButton(label)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                AutoToolTip = false,
                Padding = new Padding(8, 4, 8, 4),
                Tag = view
            };
            item.Click += (_, _) => Navigate(view);
            _navigationItems.Add(view, item);
            _navigation.Items.Add(item);
        }
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _navigation.Margin = Padding.Empty;
        _message.Margin = new Padding(24, 8, 24, 8);
        _message.Dock = DockStyle.Top;
        shell.Controls.Add(_navigation, 0, 0);
        shell.Controls.Add(_message, 0, 1);
        shell.Controls.Add(_content, 0, 2);
        var status = new StatusStrip
        {
            Dock = DockStyle.Fill,
            Font = Font,
            SizingGrip = true,
            BackColor = SystemColors.Control,
            AccessibleName = "Connection status",
            Margin = Padding.Empty,
            Padding = new Padding(16, 4, 16, 4)
        };
        status.Items.Add(_headline);
        shell.Controls.Add(status, 0, 3);
        Controls.Add(shell);
        ShowView(ConnectorView.Activity);
    }

    /// <summary>
    /// Entry point for user navigation. It is ignored while blocked or already on the view, and it
    /// cancels a pending connect-after-setup. Internal flows call ShowView directly and bypass
    /// these checks.
    /// </summary>
    private void Navigate(ConnectorView view)
    {
        if (!CanNavigate || _view == view)
            return;
        _connectAfterSetup = false;
        ShowView(view);
    }

    /// <summary>
    /// The Connections view without a login falls back to Activity. The old page is taken out of
    /// _content before it is disposed; the cached company page is kept.
    /// </summary>
    private void ShowView(ConnectorView view)
    {
        if (IsDisposed || _lifetime.IsCancellationRequested)
            return;
        if (view == ConnectorView.Connections && SelectedLogin is null)
            view = ConnectorView.Activity;
        var old = _activePage;
        _activePage = null;
        _content.Controls.Clear();
        if (!ReferenceEquals(old, _companyPage))
            old?.Dispose();
        _view = view;
        _activePage = view switch
        {
            ConnectorView.Company => _companyPage ??= CreateCompanyPage(),
            ConnectorView.Connections => CreateConnectionsPage(),
            ConnectorView.Pairing => CreatePairingPage(),
            ConnectorView.Settings => CreateSettingsPage(),
            ConnectorView.Diagnostics => new DiagnosticPage(),
            _ => null
        };
        if (_activePage is { } activePage)
        {
            // Unsubscribing first keeps the reused company page from getting a second handler each
            // time it is shown.
            activePage.BusyChanged -= PageBusyChanged;
            activePage.BusyChanged += PageBusyChanged;
            _content.Controls.Add(activePage);
        }
        else
        {
            _content.Controls.Add(_home);
        }
        Render();
    }

    private void PageBusyChanged(object? sender, EventArgs e)
    {
        // Render also refreshes navigation; the headline shows "Checking Sage" only while the page is busy.
        Render();
    }

    /// <summary>
    /// Pairing highlights Connections and Diagnostics highlights Settings. The whole strip is
    /// disabled while navigation is blocked, and single items also depend on storage state and a
    /// selected login.
    /// </summary>
    private void RefreshNavigation()
    {
        var canNavigate = CanNavigate;
        _navigation.Enabled = canNavigate;
        var activeNavigation = _view switch
        {
            ConnectorView.Pairing => ConnectorView.Connections,
            ConnectorView.Diagnostics => ConnectorView.Settings,
            _ => _view
        };
        foreach (var (view, item) in _navigationItems)
        {
            item.Checked = activeNavigation == view;
            item.Enabled = view switch
            {
                ConnectorView.Company => !_storageFailed,
                ConnectorView.Connections => SelectedLogin is not null && !_storageFailed,
                _ => true
            };
        }
        if (_activePage is not null)
            _activePage.Enabled = !_busy;
        _companyDetails.Enabled = canNavigate && !_storageFailed;
        _connections.Enabled = canNavigate && SelectedLogin is not null && !_storageFailed;
        _check.Enabled = canNavigate && _settings.Company is not null;
        _disconnect.Enabled = canNavigate && SelectedLogin is not null;
    }

    /// <summary>
    /// False while the form is busy, the active page reports busy, or a sign-in is pending.
    /// </summary>
    private bool CanNavigate => !_busy && _activePage?.IsBusy != true && _signInCancellation is null;

    /// <summary>
    /// The page is built from the company saved at creation time and saves through
    /// CheckAndSaveCompany.
    /// </summary>
    private CompanySetupPage CreateCompanyPage()
    {
        var page = new CompanySetupPage(new(_settings.Company, CheckAndSaveCompany, null));
        page.Saved += (_, _) =>
        {
            _companyPage = null;
            var next = _connectAfterSetup ? ConnectorView.Pairing : ConnectorView.Activity;
            _connectAfterSetup = false;
            ShowView(next);
        };
        return page;
    }

    private AppConnectionsPage CreateConnectionsPage()
    {
        // The page gets the Save method, so its edits to the shared settings are persisted the
        // same way.
        var page = new AppConnectionsPage(new(_settings, SelectedLogin, Save));
        page.ConnectRequested += (_, _) => ShowView(ConnectorView.Pairing);
        return page;
    }

    /// <summary>
    /// For example, with a company saved but _sage still Unchecked, the company page opens with
    /// _connectAfterSetup set, and a successful save then opens pairing.
    /// </summary>
    private void BeginCodeConnection()
    {
        if (_settings.Company is null || _sage != SageAccessState.Ready)
        {
            _connectAfterSetup = true;
            ShowView(ConnectorView.Company);
            return;
        }
        ShowView(ConnectorView.Pairing);
    }

    private ConnectAppPage CreatePairingPage()
    {
        // Only NativeAuthentication.Keycloak logins are passed as the account; otherwise the page
        // gets null.
        var accountSignIn = SelectedLogin?.Authentication == NativeAuthentication.Keycloak
            ? SelectedLogin
            : null;
        var page = new ConnectAppPage(new(_settings, accountSignIn, CompleteAppConnection));
        page.BackRequested += (_, _) => ShowView(SelectedLogin is null
            ? ConnectorView.Activity
            : ConnectorView.Connections);
        return page;
    }

    /// <summary>
    /// Built fresh on each visit, so its button states reflect the settings at that moment.
    /// </summary>
    private ConnectorPage CreateSettingsPage()
    {
        var page = new ConnectorPage();
        page.SuspendLayout();
        var panel = NativeLayout.Stack();
        NativeLayout.Add(panel, NativeLayout.Text("Settings", 12F, FontStyle.Bold));
        var startup = new CheckBox
        {
            AutoSize = true,
            Checked = _startup.Checked,
            Enabled = _startup.Enabled,
            AccessibleName = "Start when I sign into Windows"
        };
        // After UpdateStartup and Render, the checkbox copies the menu item's state, which shows
        // what the system reports.
        startup.Click += (_, _) =>
        {
            UpdateStartup();
            startup.Checked = _startup.Checked;
            startup.Enabled = _startup.Enabled;
        };
        NativeLayout.Add(panel, NativeLayout.Row("Start with Windows", startup));
        var check = NativeLayout.Button("Check");
        check.AccessibleName = "Check Sage connection";
        check.Enabled = _settings.Company is not null;
        // Restores the label in finally unless the page was disposed while the check ran.
        check.Click += async (_, _) =>
        {
            check.Text = "Checking";
            try { await CheckSage(); }
            finally { if (!page.IsDisposed) check.Text = "Check"; }
        };
        NativeLayout.Add(panel, NativeLayout.Row("Sage connection", check));
        var troubleshooting = NativeLayout.Button("Open");
        troubleshooting.AccessibleName = "Open troubleshooting";
        troubleshooting.Click += (_, _) => ShowView(ConnectorView.Diagnostics);
        NativeLayout.Add(panel, NativeLayout.Row("Troubleshooting", troubleshooting));
        if (DesktopBranding.Current.ProjectId is null)
        {
            var connect = NativeLayout.Button("Connect app");
            connect.Click += (_, _) => BeginCodeConnection();
            NativeLayout.Add(panel, NativeLayout.Row("Connections", connect));
            var portal = NativeLayout.Button("Open");
            portal.AccessibleName = "Open Cyvovio in browser";
            portal.Click += (_, _) => OpenBrowser(PortalUrl);
            NativeLayout.Add(panel, NativeLayout.Row("Portal", portal));
        }
        var disconnect = NativeLayout.Button(
            SelectedLogin?.Authentication == NativeAuthentication.Keycloak ? "Sign out" : "Disconnect");
        disconnect.Enabled = SelectedLogin is not null;
        disconnect.Click += async (_, _) => await Disconnect();
        NativeLayout.Add(panel, NativeLayout.Row(SelectedLogin?.DisplayName ?? "Account", disconnect));
        var exit = NativeLayout.Button("Exit");
        exit.Click += (_, _) => ExitApplication();
        NativeLayout.Add(panel, NativeLayout.Actions(exit));
        page.Controls.Add(NativeLayout.Scroll(panel));
        page.AutoScaleDimensions = new SizeF(96F, 96F);
        page.ResumeLayout(true);
        return page;
    }

    /// <summary>
    /// _exit must be set before Close so HandleFormClosing does not turn the close into hiding.
    /// </summary>
    private void ExitApplication()
    {
        _exit = true;
        Close();
    }

    /// <summary>
    /// Runs the cleanup once. Worker disposals are started without awaiting. The cached company
    /// page, active page and _home are disposed explicitly, because one of them may be outside
    /// Controls at this point.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_resourcesDisposed)
        {
            _resourcesDisposed = true;
            _signInCancellation?.Cancel();
            _lifetime.Cancel();
            foreach (var worker in _workers.Values)
                _ = worker.DisposeAsync();
            _companyPage?.Dispose();
            _activePage?.Dispose();
            _home?.Dispose();
            _tray.Dispose();
            _menu.Dispose();
            _lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
