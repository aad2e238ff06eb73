/*
 * Shows the current licence status and lets the user activate with a key, refresh, or deactivate
 * through ILicenseService. Each action runs through RunAsync, which disables the three action
 * buttons, writes the call's message to the status label, and then reloads the status rows with
 * ShowStatusAsync. OnLoad uses the same path with an empty operation, so the status is fetched
 * when the dialog first appears.
 */
using CheckPrinterPro.Core.Licensing;

namespace CheckPrinterPro.App;

/// <summary>
/// Shows this computer's licence and activates, refreshes or deactivates it. The full key is only
/// sent, never shown again; the status shows the masked key.
/// </summary>
public sealed class LicenseForm : CheckPrinterProForm
{
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Read-only value rows, filled in only by ShowStatusAsync.
    /// </summary>
    private readonly Label _state = Value("LicenseState"), _message = Value("LicenseMessage"), _maskedKey = Value("LicenseMaskedKey"), _email = Value("LicenseCustomerEmail"), _expires = Value("LicenseExpires");
    private readonly TextBox _key = new() { Name = "LicenseKey", Dock = DockStyle.Fill };
    private readonly TextBox _activationEmail = new() { Name = "LicenseEmail", Dock = DockStyle.Fill };
    private readonly Label _status = new() { Name = "LicenseStatus", AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.DarkSlateGray };
    private readonly Button _activate = new() { Name = "ActivateLicense", Text = "&Activate", AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly Button _refresh = new() { Name = "RefreshLicense", Text = "&Refresh", AutoSize = true };
    private readonly Button _deactivate = new() { Name = "DeactivateLicense", Text = "&Deactivate…", AutoSize = true };

    public LicenseForm(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "License"; StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(600, 440); Size = new Size(680, 480); ShowInTaskbar = false;
        var table = new TableLayoutPanel { Name = "LicenseFields", Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(14) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(table, "Status", _state);
        AddRow(table, "", _message);
        AddRow(table, "License key", _maskedKey);
        AddRow(table, "Customer e-mail", _email);
        AddRow(table, "Expires", _expires);
        AddRow(table, "", new Label { AutoSize = true, Text = "Activate this computer", Font = new Font(Font, FontStyle.Bold) });
        AddRow(table, "License key", _key);
        AddRow(table, "E-mail (optional)", _activationEmail);
        AddRow(table, "", _activate);
        AddRow(table, "", _status);
        table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var close = new Button { Name = "CloseLicense", Text = "&Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var actions = new FlowLayoutPanel { Name = "LicenseActions", Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 48), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Right-to-left flow puts Close at the far right, with Deactivate and then Refresh to its
        // left.
        actions.Controls.Add(close); actions.Controls.Add(_deactivate); actions.Controls.Add(_refresh);
        Controls.Add(table); Controls.Add(actions);
        // Enter in any field triggers Activate; Escape or Close ends the dialog with Cancel.
        AcceptButton = _activate; CancelButton = close;
        _activate.Click += ActivateClicked; _refresh.Click += RefreshClicked; _deactivate.Click += DeactivateClicked;
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The empty operation blanks the status text, then RunAsync reloads the status rows, with
        // the buttons disabled and any error shown as for the other actions.
        await RunAsync(() => Task.FromResult(""));
    }

    private async void ActivateClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_key.Text)) { _status.Text = "Enter your license key."; _key.Focus(); return; }
        // A blank or whitespace-only e-mail is sent as null rather than as text; the key and the
        // e-mail are both trimmed.
        var email = string.IsNullOrWhiteSpace(_activationEmail.Text) ? null : _activationEmail.Text.Trim();
        // The service fills in the product, major version and device itself.
        var request = new LicenseActivationRequest(_key.Text.Trim(), "", 0, Guid.Empty, ApplicationVersion.Current, email);
        await RunAsync(async () =>
        {
            var result = await _licenseService.ActivateAsync(request);
            // The key is cleared only after a successful activation, so a mistyped key stays in
            // the field for correction.
            if (result.Succeeded) _key.Clear();
            return Outcome(result.Succeeded, result.Status, result.ErrorCode);
        });
    }

    private async void RefreshClicked(object? sender, EventArgs e) => await RunAsync(async () =>
    {
        var result = await _licenseService.RefreshAsync();
        return Outcome(result.Succeeded, result.Status, result.ErrorCode);
    });

    private async void DeactivateClicked(object? sender, EventArgs e)
    {
        // The default button is No, so pressing Enter keeps the activation.
        if (MessageBox.Show(this, "Deactivate CheckPrinter Pro on this computer? Printing checks needs the license to be activated again.", "Deactivate license", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await RunAsync(async () => (await _licenseService.DeactivateAsync()).UserMessage);
    }

    /// <summary>
    /// Runs one licence call with the commands disabled, shows its message, then reloads the status.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> operation)
    {
        // Close is not disabled here, so the dialog can still be closed while a call runs.
        _activate.Enabled = _refresh.Enabled = _deactivate.Enabled = false; _status.Text = "Working…";
        // The status rows are reloaded only after the operation returned. If either step throws,
        // its message replaces the status text, even when only the reload failed after the action
        // itself worked.
        try { _status.Text = await operation(); await ShowStatusAsync(); }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _activate.Enabled = _refresh.Enabled = _deactivate.Enabled = true; }
    }

    private async Task ShowStatusAsync()
    {
        var status = await _licenseService.GetStatusAsync();
        // State is an enum and is shown by its name through ToString.
        _state.Text = status.State.ToString(); _message.Text = status.UserMessage;
        _maskedKey.Text = status.MaskedLicenseKey ?? "—"; _email.Text = status.CustomerEmail ?? "—";
        // "d" gives the current culture's short date; each missing value shows as a dash.
        _expires.Text = status.ExpiresAt?.ToLocalTime().ToString("d") ?? "—";
    }

    /// <summary>
    /// The error code is appended only on a failure that carries one: a failed call with message M
    /// and code C shows "M (C)", while success, or failure without a code, shows M alone.
    /// </summary>
    private static string Outcome(bool succeeded, LicenseStatus status, string? errorCode)
        => succeeded || string.IsNullOrEmpty(errorCode) ? status.UserMessage : $"{status.UserMessage} ({errorCode})";

    private static Label Value(string name) => new() { Name = name, AutoSize = true, MaximumSize = new Size(440, 0) };
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // The post-increment returns the old count as this row's index, so rows appear in the
        // order they are added.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 8, 3) }, 0, row);
        // Read-only values get the label's top margin so their text lines up with it.
        control.Margin = control is Label ? new Padding(3, 9, 3, 3) : new Padding(3, 5, 3, 5);
        table.Controls.Add(control, 1, row);
    }
}
