/*
 * Builds a page that links an app to one of the saved companies using a pasted connection code, in
 * two clicks of the same button. The first click inspects the code and shows which access the app
 * asks for. The second click claims it for the chosen company. When there is no login, both steps
 * go through NativePairing; otherwise they are HTTP calls to the connector API with a bearer
 * token. Changing the code or the company discards the preview, so the next click inspects again.
 * A successful claim sets Connection and awaits the request's connected callback.
 */
using RensaRia.Connector.Common;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Builds the whole page in its constructor; all behaviour lives in the Continue/Connect click
/// handler below.
/// </summary>
internal sealed class ConnectAppPage : ConnectorPage
{
    /// <summary>
    /// Masked like a password and capped at 2048 characters.
    /// </summary>
    private readonly TextBox _code = new()
    {
        UseSystemPasswordChar = true,
        MaxLength = 2048,
        Dock = DockStyle.Top,
        AccessibleName = "App connection code",
    };
    /// <summary>
    /// DropDownList limits the choice to the listed companies, so the click handler only has to
    /// check that the selected item is a SavedCompany.
    /// </summary>
    private readonly ComboBox _company = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
        AccessibleName = "Sage company",
    };
    private readonly Label _details = NativeLayout.Text("", 10);
    private readonly Button _connect = NativeLayout.Button("&Continue");
    /// <summary>
    /// Null means the next click inspects the code; non-null means the next click claims it with
    /// exactly this preview.
    /// </summary>
    private SetupPreviewDto? _preview;

    public ConnectAppPage(ConnectAppPageDto request)
    {
        SuspendLayout();
        // Branding with a ProjectId names its app in the title; without one, the title stays
        // generic.
        Text = DesktopBranding.Current.ProjectId is null
            ? "Connect your app"
            : "Connect to " + DesktopBranding.Current.Name;
        // A null login selects the NativePairing path; a non-null login selects the HTTP API path.
        var (settings, login, connected) = request;
        var panel = NativeLayout.Stack();
        NativeLayout.Add(panel, NativeLayout.Text(Text, 12, FontStyle.Bold));
        NativeLayout.AddField(panel, "App connection code", _code);
        NativeLayout.AddField(panel, "Sage company", _company);
        _company.DataSource = settings.Companies.ToArray();
        _company.SelectedItem = settings.Company;
        _details.AccessibleRole = AccessibleRole.StaticText;
        _details.Margin = new(0, 16, 0, 0);
        NativeLayout.Add(panel, _details);
        // The details label is the last row, so giving it 100% lets it take the spare height and
        // keeps the buttons at the bottom.
        var details = panel.RowStyles[^1];
        details.SizeType = SizeType.Percent;
        details.Height = 100;
        var cancel = NativeLayout.Button("&Back");
        NativeLayout.Primary(_connect);
        NativeLayout.Add(panel, NativeLayout.Actions([_connect, cancel]));
        Controls.Add(panel);
        PrimaryButton = _connect;
        // Back is ignored while a request is running.
        cancel.Click += (_, _) => { if (!IsBusy) BackRequested?.Invoke(this, EventArgs.Empty); };
        // Any edit invalidates the shown access, so the button falls back to Continue and the next
        // click inspects again.
        _code.TextChanged += (_, _) => { _preview = null; _details.Text = ""; _connect.Text = "&Continue"; };
        _company.SelectedIndexChanged += (_, _) => { _preview = null; _details.Text = ""; _connect.Text = "&Continue"; };
        _connect.Click += async (_, _) =>
        {
            // Stops a second click from starting a parallel request.
            if (IsBusy) return;
            if (_company.SelectedItem is not SavedCompany company
                || string.IsNullOrWhiteSpace(_code.Text))
            {
                _details.Text = "Paste an app connection code and choose a Sage company.";
                return;
            }
            SetBusy(true);
            // Inputs stay disabled for the whole request, so the code and company cannot change
            // between the inspect or claim call and its result.
            _code.Enabled = _company.Enabled = _connect.Enabled = cancel.Enabled = false;
            try
            {
                var code = NativePairing.NormalizeCode(_code.Text);
                if (login is null)
                {
                    if (_preview is null)
                    {
                        var preview = await NativePairing.InspectAsync(code, Lifetime.Token);
                        // The page may close during the await; touching its controls after
                        // disposal would throw, so each await is followed by this check.
                        if (IsDisposed) return;
                        _details.Text = preview.ProjectName + "\nAllow this app to "
                            + DescribeAccess(preview.Operations) + " in "
                            + company.DisplayName + "?";
                        // Kept only once its access is shown, so the next click claims what the
                        // user saw.
                        _preview = preview;
                        _connect.Text = "&Connect";
                        return;
                    }
                    // The claim carries the preview the user approved, together with the code and
                    // the chosen company.
                    Pairing = await NativePairing.ClaimAsync(new(code, company, _preview), Lifetime.Token);
                    if (IsDisposed) return;
                    Connection = Pairing.Connection;
                    // The callback is awaited inside the try, so its failures reach the same error
                    // display.
                    await connected(new(Connection, Pairing));
                    return;
                }
                using var tokenProvider = new NativeTokenProvider(login);
                using var http = DesktopEndpoints.CreateHttpClient();
                var tokens = await tokenProvider.GetAsync(Lifetime.Token);
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
                // Trimming a trailing slash keeps the path to one separator. The installation id
                // comes from the login and falls back to the saved settings.
                var api = login.BaseUrl.TrimEnd('/') + "/connector/v2/"
                    + (login.InstallationId ?? settings.InstallationId) + "/";
                if (_preview is null)
                {
                    using var response = await http.PostAsJsonAsync(api + "setup/inspect",
                        new InspectSetupRequestDto(code), DurableProtocol.Json, Lifetime.Token);
                    // A 403 is raised as InvalidOperationException so that its text reaches the
                    // user unchanged.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                        throw new InvalidOperationException(
                            "This code expired or was already used. Get a new code from the app.");
                    // Any other failing status throws a different exception type and shows the
                    // generic message.
                    response.EnsureSuccessStatusCode();
                    var preview = await response.Content.ReadFromJsonAsync<SetupPreviewDto>(
                        DurableProtocol.Json, Lifetime.Token)
                        ?? throw new InvalidDataException();
                    if (IsDisposed) return;
                    _details.Text = preview.ProjectName + "\nAllow this app to "
                        + DescribeAccess(preview.Operations) + " in "
                        + company.DisplayName + "?";
                    _preview = preview;
                    _connect.Text = "&Connect";
                    return;
                }
                // This path sends only the code, the company id and the edition; the preview
                // itself is not posted.
                using var claim = await http.PostAsJsonAsync(api + "claim",
                    new ClaimSetupRequestDto(code, company.Id, company.Edition),
                    DurableProtocol.Json, Lifetime.Token);
                // A 409 becomes a readable limit message in the same way a 403 does.
                if (claim.StatusCode == HttpStatusCode.Conflict)
                    throw new InvalidOperationException(
                        "This sign-in has 32 app connections. Disconnect one, then try this code again.");
                claim.EnsureSuccessStatusCode();
                var claimed = await claim.Content.ReadFromJsonAsync<ClaimedConnectionDto>(
                    DurableProtocol.Json, Lifetime.Token)
                    ?? throw new InvalidDataException();
                // Rejects a connection that the server bound to a different company or edition
                // than the one chosen.
                if (claimed.CompanyId != company.Id || claimed.Edition != company.Edition)
                    throw new InvalidDataException("Sage company binding did not match.");
                if (IsDisposed) return;
                // Pairing-authenticated logins name the connection after the company; other logins
                // use the app's project name from the preview.
                Connection = new(login.Id, claimed.ConnectionId, claimed.CompanyId,
                    login.Authentication == NativeAuthentication.Pairing
                        ? company.DisplayName
                        : _preview.ProjectName);
                await connected(new(Connection, Pairing));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Only InvalidOperationException messages are shown as written, including
                // DescribeAccess's unknown-operation message; all others get a generic hint.
                if (!IsDisposed) _details.Text = error is InvalidOperationException
                    ? error.Message
                    : "Could not connect this app. Check your connection or sign in again.";
            }
            finally
            {
                // Also runs after the early returns in the inspect step, so the controls come back
                // on for the Connect click.
                if (!IsDisposed)
                {
                    SetBusy(false);
                    _code.Enabled = _company.Enabled = _connect.Enabled = cancel.Enabled = true;
                }
            }
        };
        // Layout is designed at 96 DPI and scaled to the display's DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(true);
    }
    /// <summary>
    /// Maps each requested operation to a phrase and drops repeated phrases, keeping first-seen
    /// order. UkList, UkGet and CompanyGet give "read records, read company
    /// details". An operation not listed here throws rather than being shown as less access than it
    /// grants.
    /// </summary>
    internal static string DescribeAccess(IReadOnlyList<DurableOperation> operations) =>
        string.Join(", ", operations.Select(operation => operation switch
        {
            DurableOperation.CompanyGet => "read company details",
            DurableOperation.CustomersList => "read customers",
            DurableOperation.ItemsList => "read items",
            DurableOperation.InfoGet => "read Sage version and capabilities",
            DurableOperation.UkList
                or DurableOperation.UkGet
                or DurableOperation.UsList
                or DurableOperation.UsGet => "read records",
            DurableOperation.UkCreate
                or DurableOperation.UsCreate => "create records",
            DurableOperation.UkUpdate
                or DurableOperation.UsUpdate => "update records",
            DurableOperation.UkDelete
                or DurableOperation.UsDelete => "delete records",
            _ => throw new InvalidOperationException("This app requires a newer Boost Sage version."),
        }).Distinct(StringComparer.Ordinal));
    /// <summary>
    /// Set only after a claim succeeds, just before the connected callback.
    /// </summary>
    public SavedAppConnection? Connection { get; private set; }
    /// <summary>
    /// Assigned only on the NativePairing path.
    /// </summary>
    public NativePairingResultDto? Pairing { get; private set; }
    /// <summary>
    /// Raised by the Back button when no request is running.
    /// </summary>
    public event EventHandler? BackRequested;
}
