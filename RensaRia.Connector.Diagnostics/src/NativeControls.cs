namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Input controls in the same font and docking as the NativeLayout helpers.
/// </summary>
internal static class NativeControls
{
    /// <summary>
    /// Editable, so a company folder can be typed as well as picked from the detected list.
    /// </summary>
    public static ComboBox Companies() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDown,
        Font = new("Segoe UI", 10f),
        Dock = DockStyle.Top,
    };

    public static ComboBox Combo() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new("Segoe UI", 10f),
        Dock = DockStyle.Top,
    };

    public static TextBox Text(bool password = false) => new()
    {
        UseSystemPasswordChar = password,
        Font = new("Segoe UI", 10f),
        Dock = DockStyle.Top,
    };
}
