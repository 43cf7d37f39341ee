/*
 * Builds the WinForms controls and layouts that pages share: labels, buttons, status lines, a
 * progress marquee, single-column stacks and title rows. Stack gives a one-column table that Add
 * and AddField extend one auto-sized row at a time, Actions lines buttons up on the right, and
 * Scroll moves scrolling from such a stack to an outer panel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RensaRia.Connector.Diagnostics;

internal static class NativeLayout
{
    /// <summary>
    /// UseMnemonic is off so an ampersand in the text is drawn as is instead of underlining the
    /// next letter; the bottom margin of 8 spaces stacked labels.
    /// </summary>
    public static Label Text(string text, float size = 10f, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new("Segoe UI", size, style),
        Margin = new(0, 0, 0, 8),
        UseMnemonic = false,
    };

    public static Button Button(string text)
    {
        // Grows with its text but never below 76 by 28 pixels; the right margin of 8 separates it
        // from the next button.
        Button button = new()
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new(76, 28),
            Padding = new(8, 2, 8, 2),
            UseVisualStyleBackColor = true,
            Margin = new(0, 0, 8, 0),
        };
        return button;
    }

    /// <summary>
    /// A button that keeps a fixed minimum width beside an input, such as Browse.
    /// </summary>
    public static Button Secondary(string text, int width)
    {
        Button button = Button(text);
        // Only the width changes; the height stays at the 28 set by Button.
        button.MinimumSize = new(width, 28);
        return button;
    }

    /// <summary>
    /// A wrapping status line for a page; it is empty until something is to be said.
    /// </summary>
    public static Label Message()
    {
        Label label = Text("");
        // A maximum height of 0 leaves the height unbounded, so the auto-sized label wraps at 480
        // pixels and grows downward.
        label.MaximumSize = new(480, 0);
        label.Margin = new(0, 8, 0, 8);
        return label;
    }

    /// <summary>
    /// A thin marquee shown only while work runs, as on the main window.
    /// </summary>
    public static ProgressBar Progress() => new()
    {
        Style = ProgressBarStyle.Marquee,
        Height = 4,
        Visible = false,
        Margin = new(0, 8, 0, 0),
    };

    /// <summary>
    /// Column 0 takes the spare width at 100 percent, pushing the buttons right, and buttons are
    /// placed in reverse so the first argument ends up rightmost. With two buttons, ColumnCount is
    /// 3, buttons[0] goes to column 2 and buttons[1] to column 1.
    /// </summary>
    public static TableLayoutPanel Actions(params Button[] buttons)
    {
        TableLayoutPanel layout = new()
        {
            AutoSize = true,
            ColumnCount = buttons.Length + 1,
            Margin = new(0, 16, 0, 0),
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (int index = 0; index < buttons.Length; index++)
        {
            layout.ColumnStyles.Add(new(SizeType.AutoSize));
            layout.Controls.Add(buttons[index], buttons.Length - index, 0);
        }
        // The rightmost button loses its right margin so it lines up with the edge of the row.
        if (buttons.Length > 0) buttons[0].Margin = Padding.Empty;
        return layout;
    }

    public static void Primary(Button button)
    {
        // Under high contrast the system colors are kept, so the button follows the user's theme.
        if (!SystemInformation.HighContrast)
        {
            button.BackColor = Color.FromArgb(0, 103, 192);
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
        }
    }

    public static Label AddField(TableLayoutPanel layout, string label, Control input)
    {
        Label result = Text(label);
        result.Margin = new(0, 8, 0, 4);
        Add(layout, result);
        // Naming the input after its label lets screen readers announce the field.
        input.AccessibleName = label;
        input.Margin = new(0, 0, 0, 4);
        Add(layout, input);
        return result;
    }

    public static TableLayoutPanel Stack()
    {
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new(20),
            Margin = Padding.Empty,
            AutoScroll = true,
        };
        // The single column fills the width, so controls docked Fill by Add stretch across it.
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        return layout;
    }

    public static TableLayoutPanel Header(string title, Control action)
    {
        TableLayoutPanel row = Row(title, action);
        row.BackColor = SystemColors.Window;
        row.Padding = Padding.Empty;
        row.Margin = new(0, 0, 0, 16);
        // Controls[0] is the title label, which Row adds before the action.
        row.Controls[0].Font = new("Segoe UI", 12, FontStyle.Bold);
        return row;
    }

    public static TableLayoutPanel Row(string title, Control action)
    {
        TableLayoutPanel row = new()
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new(12, 8, 12, 8),
            Margin = new(0, 0, 0, 8),
            BackColor = SystemColors.Control,
        };
        // The title column takes the spare width while the action column sizes to its control,
        // which is anchored right.
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.AutoSize));
        Label label = Text(title);
        label.Anchor = AnchorStyles.Left;
        label.Margin = new(0, 0, 12, 0);
        action.Anchor = AnchorStyles.Right;
        action.Margin = Padding.Empty;
        row.Controls.Add(label, 0, 0);
        row.Controls.Add(action, 1, 0);
        return row;
    }

    public static Panel Scroll(TableLayoutPanel content)
    {
        // Turning off the table's own scrolling and letting it grow to its content, docked to the
        // top, hands scrolling to the outer panel.
        content.AutoScroll = false;
        content.AutoSize = true;
        content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        content.Dock = DockStyle.Top;
        Panel panel = new() { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        panel.Controls.Add(content);
        return panel;
    }

    public static void Add(TableLayoutPanel layout, Control control)
    {
        // RowCount++ yields the old count, so with RowCount 2 the control goes in row 2 and
        // RowCount becomes 3.
        int row = layout.RowCount++;
        layout.RowStyles.Add(new(SizeType.AutoSize));
        // Auto-sized controls keep their own height and dock Top; others fill their cell.
        control.Dock = control.AutoSize ? DockStyle.Top : DockStyle.Fill;
        layout.Controls.Add(control, 0, row);
    }
}
