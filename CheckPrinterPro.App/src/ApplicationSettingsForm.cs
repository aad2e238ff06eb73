/*
 * Edits application-wide defaults in a fixed-size dialog. The constructor fills each control from
 * the given ApplicationSettings and the installed-printer list, and the caller then reads Result
 * after OK. Result copies the original record with a with-expression, so properties this form does
 * not show keep their values. The profile name and data path are shown only for display; the
 * profile id that gets stored comes from the argument passed to Result. The calibration button
 * does nothing except invoke the supplied callback.
 */
using CheckPrinterPro.Core.Profiles;

namespace CheckPrinterPro.App;

/// <summary>
/// Application-wide defaults for printing and backgrounds.
/// </summary>
public sealed class ApplicationSettingsForm : CheckPrinterProForm
{
    /// <summary>
    /// Kept so that Result can carry over every setting this dialog does not edit.
    /// </summary>
    private readonly ApplicationSettings _originalSettings;
    private readonly ComboBox _printer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly NumericUpDown _checks = new() { Minimum = 1, Maximum = 3, Dock = DockStyle.Fill };
    private readonly CheckBox _preview = new() { Text = "Preview before printing", AutoSize = true };
    private readonly ComboBox _backgroundMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly NumericUpDown _backgroundOpacity = new() { Minimum = 0, Maximum = BackgroundAppearance.MaximumOpacityPercent, Dock = DockStyle.Fill };
    private readonly CheckBox _enhancedReadability = new() { Text = "Enhanced text readability", AutoSize = true };

    public ApplicationSettingsForm(ApplicationSettings settings, IReadOnlyList<string> installedPrinters, string dataPath, string? currentProfileName, Action openCalibration)
    {
        _originalSettings = settings;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Application Settings"; StartPosition = FormStartPosition.CenterParent; Size = new Size(620, 420); MinimumSize = Size; MaximumSize = Size; ShowInTaskbar = false;
        // The placeholder sits at index 0. Result maps index 0, or no selection (-1), to a null
        // printer name.
        _printer.Items.Add("(No default)");
        foreach (var name in installedPrinters) _printer.Items.Add(name);
        // A saved printer that is no longer installed falls back to the placeholder. Saving in
        // that state clears the stored default.
        _printer.SelectedItem = settings.DefaultPrinterName is not null && _printer.Items.Contains(settings.DefaultPrinterName) ? settings.DefaultPrinterName : "(No default)";
        // The NumericUpDown Value setter throws if the value lies outside its range, so
        // DefaultChecksPerSheet must be between 1 and 3 here.
        _checks.Value = settings.DefaultChecksPerSheet; _preview.Checked = settings.PreviewBeforePrint;
        // The items are the enum member names, so the SelectedItem assignment below matches
        // Mode.ToString(). An unmatched name leaves the combo box with no selection.
        _backgroundMode.Items.AddRange(Enum.GetNames<BackgroundImageMode>());
        _backgroundMode.SelectedItem = settings.DefaultBackground.Mode.ToString();
        // Clamping keeps the Value setter within range. A stored value above MaximumOpacityPercent
        // is shown as that maximum, and saving writes the clamped value back.
        _backgroundOpacity.Value = Math.Clamp(settings.DefaultBackground.OpacityPercent, (byte)0, BackgroundAppearance.MaximumOpacityPercent);
        _enhancedReadability.Checked = settings.DefaultBackground.EnhancedTextReadability;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(table, "Default printer", _printer);
        AddRow(table, "Default profile", new TextBox { Text = currentProfileName ?? "(No profile selected)", ReadOnly = true, Dock = DockStyle.Fill, TabStop = false });
        AddRow(table, "Default checks per sheet", _checks);
        AddRow(table, "", _preview);
        AddRow(table, "Default background mode", _backgroundMode);
        AddRow(table, "Default background intensity", _backgroundOpacity);
        AddRow(table, "", _enhancedReadability);
        AddRow(table, "Application data", new TextBox { Text = dataPath, ReadOnly = true, Dock = DockStyle.Fill, TabStop = false });
        var calibrate = new Button { Text = "Open printer calibration…", AutoSize = true }; calibrate.Click += (_, _) => openCalibration(); AddRow(table, "", calibrate);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var save = new Button { Text = "&Save", AutoSize = true, DialogResult = DialogResult.OK }; var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(save); Controls.Add(table); Controls.Add(buttons); AcceptButton = save; CancelButton = cancel;
    }
    /// <summary>
    /// The same profile id is written to both DefaultProfileId and LastSelectedProfileId. "Cover"
    /// is parsed only when no background mode is selected.
    /// </summary>
    public ApplicationSettings Result(Guid? defaultProfileId) => _originalSettings with
    {
        DefaultProfileId = defaultProfileId,
        DefaultPrinterName = _printer.SelectedIndex <= 0 ? null : _printer.SelectedItem?.ToString(),
        DefaultChecksPerSheet = decimal.ToInt32(_checks.Value),
        PreviewBeforePrint = _preview.Checked,
        LastSelectedProfileId = defaultProfileId,
        DefaultBackground = new BackgroundAppearance(Enum.Parse<BackgroundImageMode>(_backgroundMode.SelectedItem?.ToString() ?? "Cover"), (byte)_backgroundOpacity.Value, _enhancedReadability.Checked)
    };
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // RowCount++ returns the old count as the new row index. On the first call, row is 0 and
        // RowCount becomes 1. Each row sizes itself to its content.
        int row = table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 8, 3) }, 0, row);
        control.Margin = new Padding(3, 5, 3, 5); table.Controls.Add(control, 1, row);
    }
}
