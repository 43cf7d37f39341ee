/*
 * Lists the saved app connections that belong to the current login, each with a Disconnect button,
 * and raises ConnectRequested when the header button is clicked. Disconnecting asks for
 * confirmation, posts a revoke to the server with a bearer token, then removes the entry from the
 * shared settings and saves them. Busy state locks the page during that call, and
 * RefreshConnections rebuilds the rows from the settings afterwards. Failures appear in an alert
 * label below the list.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace RensaRia.Connector.Diagnostics;
internal sealed record ConnectAppResultDto(SavedAppConnection Connection, NativePairingResultDto? Pairing);
/// <summary>Customer-app connection settings.</summary>
internal sealed class AppConnectionsPage : ConnectorPage
{
    private readonly AppConnectionsPageDto _request;
    /// <summary>
    /// Single-column table whose rows are rebuilt by RefreshConnections.
    /// </summary>
    private readonly TableLayoutPanel _connections = new() { ColumnCount = 1, AutoSize = true, Margin = Padding.Empty, AccessibleName = "Connections" };
    private readonly Label _error = NativeLayout.Text("");
    /// <summary>
    /// Holds the constructor's local Disconnect so that rows built later can call it with the
    /// captured login, settings, save callback and add button.
    /// </summary>
    private readonly Func<SavedAppConnection, Task> _disconnect;
    public event EventHandler? ConnectRequested;
    public AppConnectionsPage(AppConnectionsPageDto request)
    {
        _request = request;
        SuspendLayout();
        var (settings, login, save) = request;
        Text = "Connections";
        var page = NativeLayout.Stack();
        // The button label depends on whether branding sets a project id.
        var add = NativeLayout.Button(DesktopBranding.Current.ProjectId is null ? "&Connect app" : "&Connect company");
        NativeLayout.Primary(add);
        NativeLayout.Add(page, NativeLayout.Header(Text, add));
        _connections.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        NativeLayout.Add(page, _connections);
        _error.AccessibleRole = AccessibleRole.Alert;
        _error.Visible = false;
        // The label hides itself whenever its text becomes empty, so clearing the text also hides
        // the error.
        _error.TextChanged += (_, _) => _error.Visible = _error.Text.Length > 0;
        NativeLayout.Add(page, _error);
        Controls.Add(NativeLayout.Scroll(page));
        async Task Disconnect(SavedAppConnection connection)
        {
            // Ignores clicks while another disconnect is running.
            if (IsBusy) return;
            if (MessageBox.Show(this, $"Disconnect {connection.DisplayName}? Reconnect with a new code when ready.", "Disconnect", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            SetBusy(true); add.Enabled = _connections.Enabled = false; _error.Text = "";
            try
            {
                using var tokenProvider = new NativeTokenProvider(login);
                var tokens = await tokenProvider.GetAsync(Lifetime.Token);
                using var client = DesktopEndpoints.CreateHttpClient();
                // The installation id from the login is preferred, and the one in settings is the
                // fallback.
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{login.BaseUrl.TrimEnd('/')}/connector/v2/{login.InstallationId ?? settings.InstallationId}/connections/{connection.ConnectionId}/revoke");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
                using var response = await client.SendAsync(request, Lifetime.Token);
                response.EnsureSuccessStatusCode();
                // This is reached only after the server accepted the revoke, so a failed revoke
                // leaves the local entry in place; a page closed meanwhile still drops it.
                settings.Connections.RemoveAll(item => item.ConnectionId == connection.ConnectionId);
                var saved = save();
                // The page may have been closed during the awaits, so no controls are touched
                // after that.
                if (IsDisposed) return;
                if (!saved) _error.Text = "Disconnected online, but local settings could not be saved. Check disk space and restart the connector.";
            }
            catch (Exception)
            {
                if (!IsDisposed) _error.Text = "Could not disconnect. Check your connection and try again.";
            }
            finally
            {
                // SetBusy(false) must run before RefreshConnections, because that method returns
                // without rebuilding while the page is busy.
                if (!IsDisposed) { SetBusy(false); add.Enabled = _connections.Enabled = true; RefreshConnections(); }
            }
        }
        _disconnect = Disconnect;
        add.Click += (_, _) => ConnectRequested?.Invoke(this, EventArgs.Empty);
        RefreshConnections();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(true);
    }
    internal void RefreshConnections()
    {
        if (IsBusy) return;
        _connections.SuspendLayout();
        // Removed rows are disposed explicitly, because Controls.Clear only detaches them.
        foreach (var control in _connections.Controls.Cast<Control>().ToArray()) control.Dispose();
        _connections.Controls.Clear(); _connections.RowStyles.Clear(); _connections.RowCount = 0;
        // Only connections of this login are shown: for example, with three saved and two matching
        // the login, two rows appear.
        foreach (var connection in _request.Settings.Connections.Where(item => item.LoginId == _request.Login.Id))
        {
            var action = NativeLayout.Button("Disconnect"); action.AccessibleName = $"Disconnect {connection.DisplayName}";
            action.Click += async (_, _) => await _disconnect(connection);
            NativeLayout.Add(_connections, NativeLayout.Row(connection.DisplayName, action));
        }
        // RowCount was reset to zero above, so the placeholder appears when the loop added no
        // rows.
        if (_connections.RowCount == 0) NativeLayout.Add(_connections, NativeLayout.Text("No connections yet"));
        _connections.ResumeLayout(true);
    }
}
