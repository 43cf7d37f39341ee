/*
 * Base page control that fills its container with the system window colours and DPI scaling. It
 * reports a busy flag through an event raised by SetBusy, and cancels the shared Lifetime token on
 * disposal so derived pages can stop pending work.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RensaRia.Connector.Diagnostics;

internal class ConnectorPage : UserControl
{
    public event EventHandler? BusyChanged;

    public bool IsBusy { get; private set; }

    public IButtonControl? PrimaryButton { get; protected set; }

    protected readonly CancellationTokenSource Lifetime = new();

    public ConnectorPage()
    {
        Dock = DockStyle.Fill;
        Font = new Font("Segoe UI", 10F);
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
    }

    protected void SetBusy(bool busy)
    {
        IsBusy = busy;
        // The event is raised on every call, even when the value is unchanged, so listeners must
        // tolerate repeats.
        BusyChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check keeps a repeated Dispose from cancelling the token source again
        // after it has already been disposed.
        if (disposing && !IsDisposed)
        {
            Lifetime.Cancel();
            Lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
