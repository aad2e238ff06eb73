/*
 * Lets the user pick an installed printer, edit its four stored offsets and see the result at once
 * on a calibration page drawn into a bitmap. Choosing a printer loads its stored profile into the
 * offset boxes through ShowProfile. Every edit redraws the preview from EditedProfile, which lays
 * the box values over the stored profile kept in _profile. The same edited profile feeds both
 * print buttons, so test prints use unsaved offsets, and Save writes it back with a calibration
 * time and version. Errors from discovery, the profile store, drawing or printing are shown in the
 * status label.
 */
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Printing.Calibration;
using CheckPrinterPro.Printing.Printing;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.App;

/// <summary>
/// Edits one printer's saved offsets against an on-screen calibration page, and prints the
/// calibration page or a TEST / VOID check, neither of which needs a licence.
/// </summary>
public sealed class PrinterCalibrationForm : CheckPrinterProForm
{
    private readonly IPrinterDiscoveryService _printers; private readonly IPrinterProfileStore _printerProfiles;
    private readonly PrintDocumentFactory _documents; private readonly IPrintJobCoordinator _printJobs;
    /// <summary>
    /// _layout and _diagnosticSheet come from the caller and serve both the preview and the printed
    /// TEST / VOID check.
    /// </summary>
    private readonly CalibrationPageRenderer _calibrationRenderer; private readonly CheckLayout _layout; private readonly CheckSheet _diagnosticSheet;
    private readonly string? _initialPrinterName;
    /// <summary>
    /// The stored profile of the selected printer; the offset fields are applied on top of it.
    /// _loading stops the preview redrawing once per field while a profile is put in.
    /// </summary>
    private PrinterProfile _profile = PrinterProfile.Default; private bool _loading;
    private readonly ComboBox _printer = new() { Name = "CalibrationPrinter", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly NumericUpDown _horizontal = Offset("HorizontalOffset"), _vertical = Offset("VerticalOffset"), _micrHorizontal = Offset("MicrHorizontalOffset"), _micrVertical = Offset("MicrVerticalOffset");
    private readonly Label _calibrated = new() { AutoSize = true };
    private readonly PictureBox _preview = new() { Name = "CalibrationPreview", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.WhiteSmoke };
    private readonly Label _status = new() { Name = "CalibrationStatus", AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.DarkSlateGray };
    private readonly Button _printCalibration = new() { Name = "PrintCalibrationPage", Text = "Print &calibration page", AutoSize = true };
    private readonly Button _printTestVoid = new() { Name = "PrintTestVoidCheck", Text = "Print &TEST / VOID check", AutoSize = true };
    private readonly Button _save = new() { Name = "SaveCalibration", Text = "&Save", AutoSize = true };

    /// <summary>
    /// The printer chosen when the form closed, or null when none is installed.
    /// </summary>
    public string? SelectedPrinterName { get; private set; }

    public PrinterCalibrationForm(IPrinterDiscoveryService printers, IPrinterProfileStore printerProfiles, PrintDocumentFactory documents, IPrintJobCoordinator printJobs, CalibrationPageRenderer calibrationRenderer, CheckLayout layout, CheckSheet diagnosticSheet, string? selectedPrinterName)
    {
        _printers = printers; _printerProfiles = printerProfiles; _documents = documents; _printJobs = printJobs;
        _calibrationRenderer = calibrationRenderer; _layout = layout; _diagnosticSheet = diagnosticSheet; _initialPrinterName = selectedPrinterName;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Printer Setup / Calibration"; StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(900, 640); Size = new Size(1040, 760); ShowInTaskbar = false;

        var table = new TableLayoutPanel { Name = "CalibrationFields", Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(14) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(table, "Printer", _printer);
        AddRow(table, "Body horizontal offset", _horizontal);
        AddRow(table, "Body vertical offset", _vertical);
        AddRow(table, "MICR horizontal offset", _micrHorizontal);
        AddRow(table, "MICR vertical offset", _micrVertical);
        AddRow(table, "", new Label
        {
            Text = "Offsets are in hundredths of an inch (100 = 1 inch). Positive values move printing right and down; the MICR offsets are added to the body offsets.",
            AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.DarkSlateGray
        });
        AddRow(table, "Last calibrated", _calibrated);
        AddRow(table, "", _printCalibration);
        AddRow(table, "", _printTestVoid);
        AddRow(table, "", _status);
        // A final 100 percent row takes the leftover height, so the rows above stay packed at the top.
        table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        // The fields column is fixed at 500 pixels, and the preview takes the remaining width.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.Controls.Add(table, 0, 0); split.Controls.Add(_preview, 1, 0);

        var close = new Button { Name = "CloseCalibration", Text = "&Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var actions = new FlowLayoutPanel { Name = "CalibrationActions", Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 48), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Right-to-left flow puts Close at the far right, with Save to its left.
        actions.Controls.Add(close); actions.Controls.Add(_save);
        Controls.Add(split); Controls.Add(actions);
        CancelButton = close;

        _printer.SelectedIndexChanged += PrinterChanged;
        foreach (var box in new[] { _horizontal, _vertical, _micrHorizontal, _micrVertical })
            box.ValueChanged += (_, _) => { if (!_loading) RenderPreview(); };
        _printCalibration.Click += PrintCalibrationClicked;
        _printTestVoid.Click += PrintTestVoidClicked;
        _save.Click += SaveClicked;
        // Handing null to ReplacePreview disposes the last preview bitmap when the form closes.
        FormClosed += (_, _) => ReplacePreview(null);
    }

    /// <summary>
    /// Lists the printers when shown and preselects the requested printer, else the system default.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            var inventory = _printers.GetInventory();
            foreach (var name in inventory.InstalledPrinters) _printer.Items.Add(name);
            // The requested printer wins over the system default, and a candidate counts only if
            // it is among the installed printers, so a saved name for a removed printer falls
            // through.
            var wanted = new[] { _initialPrinterName, inventory.WindowsDefaultPrinter }
                .FirstOrDefault(name => name is not null && _printer.Items.Contains(name));
            // Setting the selection raises SelectedIndexChanged, so PrinterChanged loads and draws
            // that printer's profile.
            if (wanted is not null) _printer.SelectedItem = wanted;
            else if (_printer.Items.Count > 0) _printer.SelectedIndex = 0;
            else { ShowProfile(PrinterProfile.Default); _status.Text = "No printer is installed. The preview shows the uncalibrated page."; }
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private async void PrinterChanged(object? sender, EventArgs e)
    {
        var name = _printer.SelectedItem?.ToString();
        // Updated on every change, so after the form closes it names the last printer picked.
        SelectedPrinterName = name;
        if (name is null) return;
        // A printer with no stored profile starts from DefaultFor with its name.
        try { ShowProfile(await _printerProfiles.GetAsync(name) ?? PrinterProfile.DefaultFor(name)); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private void ShowProfile(PrinterProfile profile)
    {
        // _profile is replaced before the boxes are set, so the final redraw combines the new
        // offsets with the new profile's other values.
        _profile = profile; _loading = true;
        // The finally clears _loading even if setting a box throws, so later edits still redraw.
        try
        {
            // A stored 150 shows as 100; since EditedProfile reads the boxes, saving afterwards
            // stores 100.
            SetOffset(_horizontal, profile.HorizontalOffset); SetOffset(_vertical, profile.VerticalOffset);
            SetOffset(_micrHorizontal, profile.MicrHorizontalOffset); SetOffset(_micrVertical, profile.MicrVerticalOffset);
        }
        finally { _loading = false; }
        _calibrated.Text = profile.LastCalibratedAt?.ToLocalTime().ToString("g") ?? "Not calibrated";
        // This is one redraw after all four boxes are set, in place of the four the handlers would
        // otherwise have made.
        RenderPreview();
    }

    /// <summary>
    /// The stored profile with the offsets as currently edited; nothing is saved.
    /// </summary>
    private PrinterProfile EditedProfile() => _profile with
    {
        HorizontalOffset = (float)_horizontal.Value,
        VerticalOffset = (float)_vertical.Value,
        MicrHorizontalOffset = (float)_micrHorizontal.Value,
        MicrVerticalOffset = (float)_micrVertical.Value
    };

    /// <summary>
    /// Draws the calibration page on a Letter bitmap at 100 DPI, so one pixel is one layout unit.
    /// </summary>
    private void RenderPreview()
    {
        // 850 by 1100 pixels at 100 DPI is 8.5 by 11 inches.
        var bitmap = new Bitmap(850, 1_100);
        // On failure this bitmap is disposed here, because it was never handed to the picture box,
        // and the preview is cleared.
        try
        {
            bitmap.SetResolution(100, 100);
            var profile = EditedProfile();
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // A new bitmap starts out transparent, so it is filled with white to look like
                // paper.
                graphics.Clear(Color.White);
                _calibrationRenderer.Render(graphics, _layout, profile, PrinterDiagnosticData.DigitalPreview(profile));
            }
            // From here the bitmap belongs to the picture box; ReplacePreview disposes the bitmap
            // it replaces.
            ReplacePreview(bitmap);
        }
        catch (Exception ex) { bitmap.Dispose(); ReplacePreview(null); _status.Text = "The preview could not be drawn: " + ex.Message; }
    }

    private async void PrintCalibrationClicked(object? sender, EventArgs e)
        => await PrintAsync(profile => _documents.CreateCalibrationDocument(_layout, profile));

    private async void PrintTestVoidClicked(object? sender, EventArgs e)
        => await PrintAsync(profile => _documents.CreateCheckDocument(_diagnosticSheet, _layout, profile, CheckRenderOptions.Diagnostic));

    /// <summary>
    /// Prints with the offsets as edited. Creating the document can throw, e.g. with no printer
    /// installed; that is shown, not raised.
    /// </summary>
    private async Task PrintAsync(Func<PrinterProfile, System.Drawing.Printing.PrintDocument> create)
    {
        // Only the two print buttons are disabled; Save and the offset boxes stay usable while the
        // job is submitted.
        _printCalibration.Enabled = _printTestVoid.Enabled = false; _status.Text = "Sending to the printer…";
        try
        {
            // The document is disposed when this method ends, after SubmitAsync has completed.
            using var document = create(EditedProfile());
            var result = await _printJobs.SubmitAsync(document, PrintOutputKind.DiagnosticTestVoid);
            // A submitted job shows the shared SubmittedMeaning text and a failed one its
            // technical error type; any other state shows its user message or, without one, the
            // state's name.
            _status.Text = result.State switch
            {
                PrintJobState.Submitted => PrintJobResult.SubmittedMeaning,
                PrintJobState.Failed => "Printing failed (" + result.TechnicalErrorType + ").",
                _ => result.UserMessage ?? result.State.ToString()
            };
        }
        catch (Exception ex) { _status.Text = "Printing failed: " + ex.Message; }
        finally { _printCalibration.Enabled = _printTestVoid.Enabled = true; }
    }

    private async void SaveClicked(object? sender, EventArgs e)
    {
        var name = _printer.SelectedItem?.ToString();
        // Nothing is saved when no printer is selected, as on a computer with none installed.
        if (name is null) { _status.Text = "Choose a printer to save its calibration."; return; }
        try
        {
            // An existing profile name is kept and a blank one becomes the printer name; the time
            // and calibration version are stamped at save.
            var saved = EditedProfile() with
            {
                ProfileName = string.IsNullOrWhiteSpace(_profile.ProfileName) ? name : _profile.ProfileName,
                PrinterName = name,
                LastCalibratedAt = DateTimeOffset.Now,
                CalibrationVersion = PrinterProfile.CurrentCalibrationVersion
            };
            await _printerProfiles.SaveAsync(saved);
            // Updating _profile makes later edits and saves build on what was just stored; if
            // SaveAsync throws, _profile stays as it was.
            _profile = saved; _calibrated.Text = saved.LastCalibratedAt?.ToLocalTime().ToString("g");
            _status.Text = $"Calibration saved for {name}.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    /// <summary>
    /// ±100 hundredths is ±1 inch. One decimal place allows 0.1, a thousandth of an inch, while the
    /// arrows step by 1.
    /// </summary>
    private static NumericUpDown Offset(string name) => new() { Name = name, Minimum = -100, Maximum = 100, DecimalPlaces = 1, Increment = 1, Width = 120, Anchor = AnchorStyles.Left };
    /// <summary>
    /// A stored value outside −100 to 100 is clamped, because assigning it would throw.
    /// </summary>
    private static void SetOffset(NumericUpDown box, float value) => box.Value = Math.Clamp((decimal)value, box.Minimum, box.Maximum);
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // The post-increment gives the new row the old count as its index; the first row is 0.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 8, 3) }, 0, row);
        control.Margin = new Padding(3, 5, 3, 5);
        table.Controls.Add(control, 1, row);
    }
    /// <summary>
    /// The old bitmap is disposed only after the box lets go of it.
    /// </summary>
    private void ReplacePreview(Image? image) { var old = _preview.Image; _preview.Image = image; old?.Dispose(); }
}
