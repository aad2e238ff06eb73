/*
 * Builds a help window with About, usage, MICR guidance and diagnostics tabs, and adds an update
 * check on the About tab. The public constructor passes nulls to the internal one, which then
 * creates its own HttpClient and ApplicationUpdateChecker; tests or callers can inject a checker
 * and a page-launch delegate instead. The update button runs CheckForUpdates, which writes the
 * outcome to the status label and may open the product page through the launch delegate. Dispose
 * releases the HttpClient only when this form created it.
 */
using System.Diagnostics;
using System.Net.Http;
using CheckPrinterPro.Infrastructure.Updates;

namespace CheckPrinterPro.App;

public sealed class AboutHelpForm : CheckPrinterProForm
{
    private readonly TextBox _diagnostics;
    private readonly IApplicationUpdateChecker _updateChecker;
    private readonly Func<ProcessStartInfo, bool> _launchOfficialPage;
    /// <summary>
    /// Non-null only when this form built the default checker. This field marks ownership for
    /// Dispose, so the client behind an injected checker is never disposed here.
    /// </summary>
    private readonly HttpClient? _updateHttpClient;
    /// <summary>
    /// Field initializers run before the constructor body, so this button and the status label
    /// already exist when the constructor wires Click and sets the label text.
    /// </summary>
    private readonly Button _checkForUpdates = new() { Name = "CheckForUpdates", Text = "Check for &updates", AutoSize = true, MinimumSize = new Size(130, 30) };
    private readonly Label _updateStatus = new() { Name = "UpdateStatus", AutoSize = true, ForeColor = Color.DarkSlateGray, Margin = new Padding(3, 8, 12, 3) };

    public AboutHelpForm(string diagnostics) : this(diagnostics, updateChecker: null, launchOfficialPage: null) { }

    internal AboutHelpForm(string diagnostics, IApplicationUpdateChecker? updateChecker, Func<ProcessStartInfo, bool>? launchOfficialPage)
    {
        if (updateChecker is null)
        {
            // The Timeout caps each request sent through this client at ten seconds.
            _updateHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _updateChecker = new ApplicationUpdateChecker(_updateHttpClient);
        }
        else
        {
            _updateChecker = updateChecker;
        }

        // Only an exception is a failure; shell-launching a URL can return a null Process even when
        // it opened.
        _launchOfficialPage = launchOfficialPage ?? (startInfo => { Process.Start(startInfo)?.Dispose(); return true; });
        _checkForUpdates.Click += CheckForUpdates;
        _updateStatus.Text = "Installed version: " + ApplicationVersion.Current;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "CheckPrinter Pro — Help / About";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(720, 560);
        Size = new Size(820, 680);
        ShowInTaskbar = false;
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(AboutPage());
        tabs.TabPages.Add(Page("Using CheckPrinter Pro", AboutHelpContent.Using));
        tabs.TabPages.Add(Page("Check Printing / MICR", CheckPrintingGuidance.Text));
        // Assigned here rather than inline because it needs the constructor argument. Both the
        // copy lambda and SaveDiagnostics read its current Text.
        _diagnostics = TextArea(diagnostics);
        var diagnosticsPage = new TabPage("Diagnostics") { Padding = new Padding(10) };
        diagnosticsPage.Controls.Add(_diagnostics);
        tabs.TabPages.Add(diagnosticsPage);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(8) };
        var copy = new Button { Text = "&Copy diagnostics", AutoSize = true };
        var save = new Button { Text = "&Save diagnostics…", AutoSize = true };
        var close = new Button { Text = "&Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The whitespace check skips the clipboard call entirely, because Clipboard.SetText
        // rejects an empty string.
        copy.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_diagnostics.Text)) Clipboard.SetText(_diagnostics.Text); };
        save.Click += SaveDiagnostics;
        buttons.Controls.Add(copy);
        buttons.Controls.Add(save);
        buttons.Controls.Add(close);
        // Adding tabs before buttons leaves the bottom-docked button strip at the back of the
        // z-order. It is therefore docked first, and the filled tab control takes only the space
        // that remains.
        Controls.Add(tabs);
        Controls.Add(buttons);
        // Close is both the accept and cancel button, so Enter and Escape both close the form with
        // DialogResult.Cancel.
        AcceptButton = close;
        CancelButton = close;
    }

    private TabPage AboutPage()
    {
        var page = Page("About", AboutHelpContent.About);
        var updatePanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 8, 0, 0),
            WrapContents = true,
            AccessibleName = "Application update commands"
        };
        updatePanel.Controls.Add(_checkForUpdates);
        updatePanel.Controls.Add(_updateStatus);
        page.Controls.Add(updatePanel);
        // Sends the panel to the back of the z-order so Dock=Top is laid out first and the
        // filled text area takes the space left below it.
        updatePanel.SendToBack();
        return page;
    }

    /// <summary>
    /// This handler is async void because it is an event handler. Every exception is caught inside,
    /// and the button stays disabled until the finally block, so checks cannot overlap.
    /// </summary>
    private async void CheckForUpdates(object? sender, EventArgs e)
    {
        _checkForUpdates.Enabled = false;
        _updateStatus.Text = "Checking for updates…";
        try
        {
            UpdateCheckResult result = await _updateChecker.CheckAsync(ApplicationVersion.Current);
            _updateStatus.Text = result.Message;
            // Any status other than UpdateAvailable leaves the checker's message in the label and
            // stops there without a prompt.
            if (result.Status != UpdateCheckStatus.UpdateAvailable)
            {
                return;
            }
            if (MessageBox.Show(this, result.Message + "\n\nOpen the official CheckPrinter Pro page?", "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The inner try keeps launch problems separate from check problems. Both a thrown
                // exception and a false result from the delegate show the could-not-open message,
                // not the outer could-not-check one.
                if (!_launchOfficialPage(new ProcessStartInfo { FileName = "https://bralavo.example/Products/CheckPrinterPro", UseShellExecute = true })) _updateStatus.Text = "The official CheckPrinter Pro page could not be opened.";
            }
            catch
            {
                _updateStatus.Text = "The official CheckPrinter Pro page could not be opened.";
            }
        }
        catch
        {
            _updateStatus.Text = "CheckPrinter Pro could not check for updates right now.";
        }
        finally
        {
            _checkForUpdates.Enabled = true;
        }
    }

    private void SaveDiagnostics(object? sender, EventArgs e)
    {
        using var dialog = new SaveFileDialog { Filter = "Text document|*.txt", AddExtension = true, DefaultExt = "txt", FileName = "CheckPrinterPro-diagnostics.txt" };
        // Cancelling the dialog writes nothing. On OK, the diagnostics text replaces the whole
        // content of the chosen file.
        if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, _diagnostics.Text);
    }
    private static TabPage Page(string title, string text)
    {
        var page = new TabPage(title) { Padding = new Padding(10) };
        page.Controls.Add(TextArea(text));
        return page;
    }
    /// <summary>
    /// Line endings are normalized again here, so diagnostics text passed in with bare \n also
    /// displays its breaks.
    /// </summary>
    private static TextBox TextArea(string text) => new()
    {
        Text = text.ReplaceLineEndings(),
        ReadOnly = true,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill,
        BackColor = SystemColors.Window
    };

    /// <summary>
    /// Releases the HTTP client this form created for the default update checker.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // When called from a finalizer (disposing is false), the managed HttpClient is left alone.
        if (disposing)
        {
            _updateHttpClient?.Dispose();
        }

        base.Dispose(disposing);
    }
}
