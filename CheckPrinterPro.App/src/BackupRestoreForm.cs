/*
 * Builds a two-tab dialog around PortableBackupService. The Create tab writes a new backup file
 * protected by a password that is typed twice. The Restore tab picks a file, checks it against its
 * password with an inspect step, then restores it by replacing or merging the current data. Every
 * service call goes through RunAsync, which disables the buttons registered by Command, runs the
 * work on a pool thread, and writes the outcome or the exception message to the shared status
 * label. File pickers go through ChooseFileAsync, which starts in the preferred backup folder from
 * the settings store and updates it, and Restored tells the caller afterwards whether local data
 * changed.
 */
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Infrastructure.Backup;

namespace CheckPrinterPro.App;

/// <summary>
/// Creates, inspects and restores password-protected portable backups. Every failure, including a
/// wrong password or a damaged file, is shown in the status line and leaves the dialog open.
/// </summary>
public sealed class BackupRestoreForm : CheckPrinterProForm
{
    /// <summary>
    /// Shared by the save and open dialogs, so only files with this extension are offered.
    /// </summary>
    private const string BackupFilter = "CheckPrinter Pro backup|*.checkprinterbackup";
    private readonly PortableBackupService _backups; private readonly IApplicationSettingsStore _settingsStore;
    private readonly TextBox _createPassword = Password("BackupPassword"), _confirmPassword = Password("BackupPasswordConfirmation");
    private readonly TextBox _backupFile = new() { Name = "BackupFile", Dock = DockStyle.Fill, ReadOnly = true, TabStop = false };
    private readonly TextBox _restorePassword = Password("RestorePassword");
    private readonly Label _summary = new() { Name = "BackupSummary", AutoSize = true, MaximumSize = new Size(460, 0), Text = "Inspect a backup to see what it contains." };
    private readonly ComboBox _mode = new() { Name = "RestoreMode", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _conflicts = new() { Name = "ProfileConflicts", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Label _status = new() { Name = "BackupStatus", AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = Color.DarkSlateGray, Margin = new Padding(3, 8, 12, 3) };
    /// <summary>
    /// Every button made by Command, Close included, is collected here so RunAsync can disable and
    /// re-enable them all together.
    /// </summary>
    private readonly List<Button> _commands = new();

    /// <summary>
    /// True once a restore has replaced or merged the local data, so the caller reloads it.
    /// </summary>
    public bool Restored { get; private set; }

    public BackupRestoreForm(PortableBackupService backups, IApplicationSettingsStore settingsStore)
    {
        _backups = backups; _settingsStore = settingsStore;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Backup / Restore"; StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 500); Size = new Size(720, 540); ShowInTaskbar = false;
        // Choice pairs each enum value with the text the list shows; Replace comes first, and the
        // constructor selects it as the default below.
        _mode.Items.AddRange(new object[] { new Choice<RestoreMode>("Replace current data", RestoreMode.ReplaceCurrentData), new Choice<RestoreMode>("Merge with current data", RestoreMode.Merge) });
        _conflicts.Items.AddRange(new object[]
        {
            new Choice<ProfileConflictStrategy>("Keep the existing profile", ProfileConflictStrategy.KeepExisting),
            new Choice<ProfileConflictStrategy>("Replace it with the backup's profile", ProfileConflictStrategy.ReplaceWithBackup),
            new Choice<ProfileConflictStrategy>("Import the backup's profile as a copy", ProfileConflictStrategy.ImportAsCopy)
        });
        // Index 0 is Replace, which has no profile conflicts, so the conflict list starts
        // disabled; these selections are made before the handler below is attached, so it does not
        // fire for them.
        _mode.SelectedIndex = 0; _conflicts.SelectedIndex = 0; _conflicts.Enabled = false;
        // The conflict choice only matters when merging, so the list is enabled exactly while
        // Merge is selected.
        _mode.SelectedIndexChanged += (_, _) => _conflicts.Enabled = SelectedMode == RestoreMode.Merge;

        var tabs = new TabControl { Name = "BackupTabs", Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildCreateTab());
        tabs.TabPages.Add(BuildRestoreTab());
        // Close has no click handler; its DialogResult alone ends the dialog with Cancel. Being
        // made by Command, it is also disabled while an operation runs.
        var close = Command("CloseBackup", "&Close", null); close.DialogResult = DialogResult.Cancel;
        var actions = new FlowLayoutPanel { Name = "BackupActions", Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 48), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // With right-to-left flow the first control added sits at the far right, so Close is
        // rightmost and the status text lies to its left.
        actions.Controls.Add(close); actions.Controls.Add(_status);
        Controls.Add(tabs); Controls.Add(actions);
        CancelButton = close;
    }

    private TabPage BuildCreateTab()
    {
        var page = new TabPage("Create backup"); var table = FormTable("CreateBackupFields");
        AddRow(table, "", Hint("The backup holds every bank profile, image, printer calibration, layout, setting and recent print history, encrypted with the password below. Keep the password: without it the backup cannot be restored."));
        AddRow(table, "Backup password", _createPassword);
        AddRow(table, "Confirm password", _confirmPassword);
        AddRow(table, "", Command("CreateBackup", "Create &backup…", CreateClicked));
        AddStretchSpacer(table);
        page.Controls.Add(table); return page;
    }

    private TabPage BuildRestoreTab()
    {
        var page = new TabPage("Restore backup"); var table = FormTable("RestoreBackupFields");
        var fileRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var choose = Command("ChooseBackup", "C&hoose…", ChooseClicked);
        // No outer margins, so the field lines up with the password field below.
        _backupFile.Margin = new Padding(0, 2, 3, 0); choose.Margin = new Padding(3, 0, 0, 0);
        fileRow.Controls.Add(_backupFile, 0, 0); fileRow.Controls.Add(choose, 1, 0);
        AddRow(table, "Backup file", fileRow);
        AddRow(table, "Backup password", _restorePassword);
        AddRow(table, "", Command("InspectBackup", "&Inspect", InspectClicked));
        AddRow(table, "Contents", _summary);
        AddRow(table, "Restore mode", _mode);
        AddRow(table, "Profile conflicts", _conflicts);
        AddRow(table, "", Hint("Replace puts the backup's data in place of everything stored now. Merge keeps current data and settings and adds the backup's; the choice above decides a bank profile present in both. A recovery copy of the current data is saved first either way."));
        AddRow(table, "", Command("RestoreBackup", "&Restore…", RestoreClicked));
        AddStretchSpacer(table);
        page.Controls.Add(table); return page;
    }

    /// <summary>
    /// The null-forgiving cast holds because the list is a drop-down list whose index was set in
    /// the constructor and whose items are all Choice&lt;RestoreMode&gt;.
    /// </summary>
    private RestoreMode SelectedMode => ((Choice<RestoreMode>)_mode.SelectedItem!).Value;

    private async void CreateClicked(object? sender, EventArgs e)
    {
        // Only equality is checked here; two empty fields match, and the request goes on to the
        // service.
        if (_createPassword.Text != _confirmPassword.Text) { _status.Text = "The passwords do not match."; _confirmPassword.Focus(); return; }
        // The suggested name carries the current local date as year-month-day, and OverwritePrompt
        // asks before an existing file is replaced.
        using var dialog = new SaveFileDialog { Filter = BackupFilter, DefaultExt = "checkprinterbackup", AddExtension = true, OverwritePrompt = true, FileName = $"CheckPrinterPro-{DateTime.Now:yyyy-MM-dd}.checkprinterbackup" };
        var path = await ChooseFileAsync(dialog);
        if (path is null) return;
        // Read on the UI thread before Task.Run, since a TextBox must not be touched from the pool
        // thread that runs the service call.
        var password = _createPassword.Text;
        await RunAsync(async () =>
        {
            // Task.Run keeps the slow key derivation off the UI thread; the await resumes on the
            // UI thread, so the fields can safely be cleared on the next line.
            var summary = await Task.Run(() => _backups.CreateAsync(path, password));
            // Reached only when CreateAsync completed, so a failed attempt leaves both passwords
            // in place for another try.
            _createPassword.Clear(); _confirmPassword.Clear();
            return $"Backup saved to {path}.\n{Describe(summary)}";
        });
    }

    private async void ChooseClicked(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = BackupFilter, CheckFileExists = true };
        var path = await ChooseFileAsync(dialog);
        if (path is null) return;
        // A summary from an earlier inspection described a different file, so it is reset whenever
        // a new file is picked.
        _backupFile.Text = path; _summary.Text = "Inspect a backup to see what it contains."; _restorePassword.Focus();
    }

    private async void InspectClicked(object? sender, EventArgs e)
    {
        if (!RestoreInputsReady(out var path, out var password)) return;
        await RunAsync(async () =>
        {
            // If InspectAsync throws, this assignment never runs; the previous summary stays while
            // the status shows the error.
            _summary.Text = Describe(await Task.Run(() => _backups.InspectAsync(path, password)));
            return "The backup is intact and the password is correct.";
        });
    }

    private async void RestoreClicked(object? sender, EventArgs e)
    {
        if (!RestoreInputsReady(out var path, out var password)) return;
        // The mode and conflict strategy are captured before the confirmation box, so the restore
        // uses exactly what the question describes.
        var options = new RestoreOptions(SelectedMode, ((Choice<ProfileConflictStrategy>)_conflicts.SelectedItem!).Value);
        // In merge mode the question names the chosen strategy; interpolating the selected item
        // calls Choice.ToString, which gives its friendly name.
        var question = options.Mode == RestoreMode.ReplaceCurrentData
            ? "Replace all current profiles, images, calibrations, layouts, settings and print history with the backup's?"
            : $"Merge the backup into the current data?\nFor a bank profile present in both: {_conflicts.SelectedItem}.";
        // The default button is No, so pressing Enter does not restore.
        if (MessageBox.Show(this, question + "\n\nA recovery copy of the current data is saved first.", "Restore backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await RunAsync(async () =>
        {
            var result = await Task.Run(() => _backups.RestoreAsync(path, password, options));
            // Restored is set only after RestoreAsync returned, so a failed restore leaves it
            // false and the caller does not reload.
            Restored = true; _restorePassword.Clear();
            return $"Restored {result.ProfileCount} bank profile(s), {result.AssetCount} image(s), {result.PrinterProfileCount} printer profile(s) and {result.LayoutCount} layout(s).\nThe previous data was saved to {result.RecoverySnapshotPath}.";
        });
    }

    private bool RestoreInputsReady(out string path, out string password)
    {
        // The path can only come from ChooseClicked, since the file box is read-only. The password
        // is taken as typed, with no trimming, so spaces count as characters.
        path = _backupFile.Text; password = _restorePassword.Text;
        if (path.Length == 0) { _status.Text = "Choose a backup file first."; return false; }
        if (password.Length == 0) { _status.Text = "Enter the backup's password."; _restorePassword.Focus(); return false; }
        return true;
    }

    /// <summary>
    /// Opens the dialog in the preferred backup folder and remembers the folder of the chosen file.
    /// </summary>
    private async Task<string?> ChooseFileAsync(FileDialog dialog)
    {
        // Any failure here, including loading or saving the settings after a file was chosen, is
        // shown in the status and yields null, so the calling action stops.
        try
        {
            var folder = (await _settingsStore.LoadAsync()).PreferredBackupDirectory;
            // The stored folder is used only when it is set and still exists; otherwise the dialog
            // keeps its own starting folder.
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
            // Cancelling returns null, and every caller treats null as "do nothing".
            if (dialog.ShowDialog(this) != DialogResult.OK) return null;
            var chosenFolder = Path.GetDirectoryName(dialog.FileName);
            // Loaded again so a setting changed elsewhere meanwhile is not overwritten.
            var settings = await _settingsStore.LoadAsync();
            // The comparison is ordinal, so a folder that differs only in letter case is still
            // saved; an unchanged folder causes no write.
            if (!string.Equals(settings.PreferredBackupDirectory, chosenFolder, StringComparison.Ordinal))
                await _settingsStore.SaveAsync(settings with { PreferredBackupDirectory = chosenFolder });
            return dialog.FileName;
        }
        catch (Exception ex) { _status.Text = ex.Message; return null; }
    }

    /// <summary>
    /// Key derivation takes seconds, so the commands are disabled and "Working…" shown until the
    /// operation ends; its message or the failure's replaces it.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> operation)
    {
        foreach (var button in _commands) button.Enabled = false;
        _status.Text = "Working…"; UseWaitCursor = true;
        // The operation's returned text replaces "Working…"; if the operation throws, one of the
        // handlers below writes the message instead.
        try { _status.Text = await operation(); }
        // .NET Framework appends "Parameter name: …" to an ArgumentException message; only the first line is for the user.
        catch (ArgumentException ex) { _status.Text = ex.Message.Split('\n')[0].TrimEnd('\r'); }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { UseWaitCursor = false; foreach (var button in _commands) button.Enabled = true; }
    }

    /// <summary>
    /// CreatedAtUtc is converted to local time and printed in the current culture's short date and
    /// time pattern ("g").
    /// </summary>
    private static string Describe(BackupSummary summary) =>
        $"Format {summary.FormatVersion}, created {summary.CreatedAtUtc.ToLocalTime():g}: {summary.ProfileCount} bank profile(s), {summary.AssetCount} image(s), {summary.PrinterProfileCount} printer profile(s), {summary.LayoutCount} layout(s), {summary.HistoryCount} print history record(s).";

    /// <summary>
    /// click may be null, as it is for Close; the button is registered in _commands either way.
    /// </summary>
    private Button Command(string name, string text, EventHandler? click)
    {
        var button = new Button { Name = name, Text = text, AutoSize = true };
        if (click is not null) button.Click += click;
        _commands.Add(button); return button;
    }
    private static TextBox Password(string name) => new() { Name = name, Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private static Label Hint(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Color.DarkSlateGray };
    private static TableLayoutPanel FormTable(string name)
    {
        var table = new TableLayoutPanel { Name = name, Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(14), GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // The post-increment yields the old count as this row's index: on an empty table the first
        // row gets index 0 and RowCount becomes 1.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 8, 3) }, 0, row);
        // Buttons keep their own width instead of stretching across the column.
        if (control is Button) control.Anchor = AnchorStyles.Left;
        control.Margin = new Padding(3, 5, 3, 5);
        table.Controls.Add(control, 1, row);
    }
    /// <summary>
    /// A final 100 percent row takes up the leftover height, so the rows above stay at the top.
    /// </summary>
    private static void AddStretchSpacer(TableLayoutPanel table)
    {
        table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    }

    /// <summary>
    /// A drop-down entry showing a friendly name for an enum value.
    /// </summary>
    private sealed record Choice<T>(string Name, T Value)
    {
        /// <summary>
        /// The combo box displays ToString, so Name is what the user sees and what the merge
        /// question quotes.
        /// </summary>
        public override string ToString() => Name;
    }
}
