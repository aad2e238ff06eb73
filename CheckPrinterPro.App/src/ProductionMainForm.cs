/*
 * Drives the check-printing window: the constructor builds every control in code, and OnLoad reads
 * settings synchronously and then, asynchronously, the layout, the printer choice, the printer
 * profile, the bank profiles and the recent history. Every user edit goes through EntryChanged,
 * which updates which fields are enabled and the number text, then redraws the preview from a
 * freshly built CheckSheet. Printing validates the entry, may ask about recent duplicates or show
 * a preview, submits the document, records a PrintActivity and saves any advanced NEXT CHECK
 * NUMBER back into the profile. Buttons, menu items and shortcut keys all run through RunAsync.
 * The _loading flag that Quietly sets keeps programmatic control changes from counting as edits or
 * starting a profile switch.
 */
using System.Globalization;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Micr;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Money;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Infrastructure.Backup;
using CheckPrinterPro.Infrastructure.Diagnostics;
using CheckPrinterPro.Infrastructure.Licensing;
using CheckPrinterPro.Infrastructure.Storage;
using CheckPrinterPro.Printing.Calibration;
using CheckPrinterPro.Printing.Fonts;
using CheckPrinterPro.Printing.Printing;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.App;

/// <summary>
/// The main window: profiles, check entry, the sheet's preview, printing and recent print activity.
/// The constructor touches no user data; everything is loaded when the window loads.
/// </summary>
public sealed class ProductionMainForm : CheckPrinterProForm
{
    private readonly EncryptedBankProfileRepository _profiles = new();
    private readonly JsonApplicationSettingsStore _settingsStore = new();
    private readonly ProfileAssetStore _assets = new();
    private readonly JsonPrinterProfileStore _printerProfiles = new();
    private readonly JsonPrintHistoryRepository _history = new();
    private readonly JsonCheckLayoutStore _layouts = new();
    private readonly MicrFontLoader _fonts = new();
    private readonly SafeImageLoader _images = new();
    /// <summary>
    /// Assigned in the constructor because it needs the font and image loaders, which field
    /// initializers cannot reference. The preview, the print document and the calibration form all
    /// share this one renderer.
    /// </summary>
    private readonly CheckRenderer _renderer;
    private readonly CalibrationPageRenderer _calibrationRenderer = new();
    private readonly PrintDocumentFactory _documents;
    /// <summary>
    /// The same licensing service is handed to the print coordinator and to the licence dialog.
    /// </summary>
    private readonly ProductionLicenseService _licensing = ProductionLicensing.Create(typeof(Program).Assembly, ApplicationVersion.Current);
    private readonly PrintJobCoordinator _printJobs;
    private readonly PrinterDiscoveryService _printers = new();

    /// <summary>
    /// Holds defaults until OnLoad reads the store, so the constructor sizes the window from the
    /// default size.
    /// </summary>
    private ApplicationSettings _settings = ApplicationSettings.Default;
    /// <summary>
    /// _settingsLoaded lets OnFormClosing save only after a successful read, so a failed read never
    /// overwrites stored settings with defaults. _profilesLoaded only feeds the diagnostics
    /// summary. _loading mutes change handlers. _busy drops a print request while another print is
    /// running.
    /// </summary>
    private bool _settingsLoaded, _profilesLoaded, _loading, _busy;
    /// <summary>
    /// Set when payee, amount, memo or date change; cleared by a reset, a profile switch or a submitted print.
    /// </summary>
    private bool _entryChanged;
    /// <summary>
    /// Replaced in LoadDataAsync by the stored copy of the default layout.
    /// </summary>
    private CheckLayout _layout = BuiltInCheckLayouts.Default;
    private List<BankProfile> _profileList = [];
    /// <summary>
    /// Null while no profile exists; most commands then show a message or do nothing.
    /// </summary>
    private BankProfile? _profile;
    /// <summary>
    /// Null only when no printer is configured, no system default exists and none is installed.
    /// </summary>
    private string? _printerName;
    private PrinterProfile _printerProfile = PrinterProfile.Default;

    private readonly ComboBox _profileChoice = DropDown();
    /// <summary>
    /// ResetEntry clamps into this same range, because setting a NumericUpDown value outside
    /// Minimum to Maximum throws.
    /// </summary>
    private readonly NumericUpDown _nextNumber = new() { Minimum = 1, Maximum = 999999999, Width = 140, Anchor = AnchorStyles.Left };
    private readonly Label _numbers = new() { AutoSize = true, ForeColor = Color.DarkSlateGray };
    /// <summary>
    /// At most three checks per sheet, one for each CheckFields set in _checks.
    /// </summary>
    private readonly NumericUpDown _checkCount = new() { Minimum = 1, Maximum = 3, Width = 60, Anchor = AnchorStyles.Left };
    private readonly CheckBox _differentDetails = new() { Text = "Different details for each check", AutoSize = true };
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill };
    /// <summary>
    /// Index 0 supplies every check unless different details are on (see FieldsFor).
    /// </summary>
    private readonly CheckFields[] _checks = [new(), new(), new()];
    private readonly ComboBox _contentMode = DropDown();
    private readonly ComboBox _printMode = DropDown();
    private readonly Label _printModeDescription = new() { AutoSize = true, MaximumSize = new Size(330, 0), ForeColor = Color.DarkSlateGray };
    /// <summary>
    /// Holds the last rendered bitmap, which RefreshPreview disposes whenever it replaces it.
    /// </summary>
    private readonly PictureBox _preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DimGray };
    private readonly ListView _activity = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _printerStatus = new();
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
    private readonly SplitContainer _rightSplit = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };

    public ProductionMainForm()
    {
        _renderer = new CheckRenderer(new LegacyCompatibleMicrEncoder(), _fonts, _images);
        _documents = new PrintDocumentFactory(_renderer, _calibrationRenderer);
        _printJobs = new PrintJobCoordinator(_licensing);
        Text = "CheckPrinter Pro";
        Icon = ApplicationIconProvider.Load() ?? Icon;
        MinimumSize = new Size(900, 650);
        // _settings still holds the defaults here; OnLoad applies the saved size.
        Size = new Size(_settings.WindowWidth, _settings.WindowHeight);
        // The drop-down calendar shows no day numbers under Mono unless its font is set.
        _date.CalendarFont = Font;

        // The item order must follow the CheckContentMode values, since SelectedIndex is cast
        // straight to that enum.
        _contentMode.Items.AddRange(["Filled checks", "Blank forms (manual checks)"]);
        _contentMode.SelectedIndex = (int)CheckContentMode.Populated;
        // Display names are listed in enum value order, so SelectedPrintMode can cast the selected
        // index back to CheckPrintMode.
        _printMode.Items.AddRange(Enum.GetValues(typeof(CheckPrintMode)).Cast<CheckPrintMode>().Select(CheckPrintModePolicy.DisplayName).ToArray());
        _printMode.SelectedIndex = (int)CheckPrintMode.Complete;
        _printModeDescription.Text = CheckPrintModePolicy.Description(CheckPrintMode.Complete);
        // The column order must match the cell order built in RefreshActivityAsync.
        foreach (var (title, width) in new[] { ("Time", 120), ("Numbers", 90), ("Printer", 110), ("Mode", 120), ("Result", 140), ("Advanced", 65), ("Recovery", 110), ("Note", 200) })
            _activity.Columns.Add(title, width);

        _split.Panel1.Controls.Add(BuildEntryPanel());
        _rightSplit.Panel1.Controls.Add(_preview);
        _rightSplit.Panel2.Controls.Add(BuildActivityPanel());
        _split.Panel2.Controls.Add(_rightSplit);
        var statusStrip = new StatusStrip();
        statusStrip.Items.AddRange([_status, _printerStatus]);
        Controls.Add(_split);
        Controls.Add(statusStrip);
        // The menu is added after the split, like the status strip, so it claims its edge before
        // the fill-docked split takes the rest.
        var menu = BuildMenu();
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Handlers are attached last, so the index and value set while building the form fire no
        // change events.
        WireEntryEvents();
    }

    /// <summary>
    /// The settings store never resumes on the UI thread, so waiting for it here cannot deadlock;
    /// the window then opens at its saved size. Everything else loads after.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            _settings = _settingsStore.LoadAsync().GetAwaiter().GetResult();
            // Only a successful read allows OnFormClosing to write settings back.
            _settingsLoaded = true;
            Size = new Size(_settings.WindowWidth, _settings.WindowHeight);
            if (_settings.WindowMaximized) WindowState = FormWindowState.Maximized;
        }
        catch (Exception exception) { Report("settings-load-failed", "The application settings could not be read; defaults are used.", exception); }
        // Splitter distances are set here, once the containers have their real sizes. At 62% the
        // preview gets most of the right side: a 700-pixel-high pane puts the splitter at 434, and
        // the result never drops below 100.
        _split.SplitterDistance = 450;
        _rightSplit.SplitterDistance = Math.Max(100, _rightSplit.Height * 62 / 100);
        // The last profile used takes precedence over the default profile. RunAsync reports a
        // failed load instead of letting the exception escape this async void handler.
        await RunAsync(() => LoadDataAsync(_settings.LastSelectedProfileId ?? _settings.DefaultProfileId));
    }

    /// <summary>
    /// Loads layout, printer, profiles and history, then shows the chosen profile.
    /// </summary>
    private async Task LoadDataAsync(Guid? selectProfileId)
    {
        // Loaded first because every preview render needs the layout.
        _layout = await _layouts.LoadAsync(BuiltInCheckLayouts.DefaultLayoutId);
        var inventory = _printers.GetInventory();
        // Falls back from the configured printer to the system default and then to the first
        // installed printer; the name stays null only when none exists.
        _printerName = _settings.DefaultPrinterName ?? inventory.WindowsDefaultPrinter ?? inventory.InstalledPrinters.FirstOrDefault();
        await LoadPrinterProfileAsync();
        await ReloadProfilesAsync(selectProfileId);
    }

    private async Task LoadPrinterProfileAsync()
    {
        // A printer with no saved profile gets a default profile for its name; with no printer at
        // all, the generic default is used.
        _printerProfile = _printerName is null ? PrinterProfile.Default : await _printerProfiles.GetAsync(_printerName) ?? PrinterProfile.DefaultFor(_printerName);
        // The status bar shows which printer prints go to, or that none is installed.
        _printerStatus.Text = "Printer: " + (_printerName ?? "(none installed)");
    }

    private async Task ReloadProfilesAsync(Guid? selectProfileId)
    {
        // Stays false if the read throws, so diagnostics taken afterwards show that profiles are
        // not loaded.
        _profilesLoaded = false;
        // The combo is filled from this same sorted list, so a combo index is always a list index.
        _profileList = (await _profiles.GetAllAsync()).OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        _profilesLoaded = true;
        // An unknown or missing id falls back to the first profile; an empty list gives null.
        var selected = _profileList.FirstOrDefault(p => p.Id == selectProfileId) ?? _profileList.FirstOrDefault();
        // Refilled quietly so that clearing the items does not start a profile switch.
        Quietly(() =>
        {
            _profileChoice.Items.Clear();
            _profileChoice.Items.AddRange(_profileList.Select(p => (object)p.DisplayName).ToArray());
        });
        await ShowProfileAsync(selected);
    }

    /// <summary>
    /// Makes the profile current and starts a fresh entry with its NEXT CHECK NUMBER; the same profile
    /// saved again keeps the entry and takes only its number.
    /// </summary>
    private async Task ShowProfileAsync(BankProfile? profile)
    {
        // Compared by id, so a freshly saved copy of the current profile counts as the same
        // profile.
        var sameProfile = profile is not null && profile.Id == _profile?.Id;
        _profile = profile;
        // -1 clears the combo when there is no profile.
        Quietly(() => _profileChoice.SelectedIndex = profile is null ? -1 : _profileList.FindIndex(p => p.Id == profile.Id));
        if (!sameProfile) ResetEntry();
        else
        {
            // Only the number is taken from the saved profile; payee, amount, memo and date stay
            // as typed.
            Quietly(() => _nextNumber.Value = profile!.NextCheckNumber);
            UpdateEntryState();
            RefreshPreview();
        }
        // The activity list is filtered by the current profile, so it is re-read on every change
        // of profile.
        await RefreshActivityAsync();
        SetStatus(profile is null ? "Create a bank/check profile (File > New profile…) to begin." : "Profile: " + profile.DisplayName);
    }

    // ---- Check entry ----

    private Control BuildEntryPanel()
    {
        // An auto-sized table docked to the top inside an auto-scrolling panel, so a long entry
        // form scrolls instead of being squeezed.
        var table = new AutoHeightTableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(table, "Profile (Ctrl+L)", _profileChoice);
        AddRow(table, "", Buttons(("New profile…", () => RunAsync(NewProfileAsync)), ("Edit profile…", () => RunAsync(EditProfileAsync))));
        AddRow(table, "NEXT CHECK NUMBER", _nextNumber);
        AddRow(table, "", _numbers);
        AddRow(table, "Checks per sheet", _checkCount);
        AddRow(table, "", _differentDetails);
        AddRow(table, "Date", _date);
        // All three field sets are always built; UpdateEntryState only enables or disables them.
        for (var index = 0; index < _checks.Length; index++)
        {
            var fields = _checks[index];
            AddRow(table, "", new Label { Text = $"Check {index + 1}", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            AddRow(table, "Payee", fields.Payee);
            AddRow(table, "Amount", fields.Amount);
            AddRow(table, "In words", fields.Words);
            AddRow(table, "Memo", fields.Memo);
        }
        AddRow(table, "Content", _contentMode);
        AddRow(table, "Print mode", _printMode);
        AddRow(table, "", _printModeDescription);
        AddRow(table, "", Buttons(("Print… (Ctrl+P)", () => RunAsync(() => PrintAsync())), ("Reset entry (Ctrl+N)", () => { ResetEntry(); return Task.CompletedTask; })));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(table);
        return scroll;
    }

    private void WireEntryEvents()
    {
        // Fire-and-forget is enough because RunAsync catches and reports its own failures. Quiet
        // selection changes never start a switch.
        _profileChoice.SelectedIndexChanged += (_, _) => { if (!_loading) _ = RunAsync(SwitchProfileAsync); };
        foreach (var fields in _checks)
        {
            // Only payee, amount and memo (plus the date) pass true as detail edits; number,
            // count, checkbox and mode changes pass false and only refresh.
            foreach (var box in new[] { fields.Payee, fields.Amount, fields.Memo }) box.TextChanged += (_, _) => EntryChanged(true);
            // The words label follows the amount as it is typed. Being a label, it has no change
            // handler of its own.
            fields.Amount.TextChanged += (_, _) => fields.Words.Text = AmountWords(fields.Amount.Text);
        }
        _date.ValueChanged += (_, _) => EntryChanged(true);
        _nextNumber.ValueChanged += (_, _) => EntryChanged(false);
        _checkCount.ValueChanged += (_, _) => EntryChanged(false);
        _differentDetails.CheckedChanged += (_, _) => EntryChanged(false);
        _contentMode.SelectedIndexChanged += (_, _) => EntryChanged(false);
        // The description updates first, so a mode change shows its new text along with the
        // redrawn preview.
        _printMode.SelectedIndexChanged += (_, _) => { _printModeDescription.Text = CheckPrintModePolicy.Description(SelectedPrintMode); EntryChanged(false); };
    }

    private void EntryChanged(bool detailsChanged)
    {
        // Ignored during quiet updates, so loading and resets neither mark the entry changed nor
        // redraw once per field.
        if (_loading) return;
        // OR-ing keeps an earlier detail edit marked when a later change that is not a detail edit
        // arrives.
        _entryChanged |= detailsChanged;
        UpdateEntryState();
        RefreshPreview();
    }

    /// <summary>
    /// Checks 2 and 3 have their own fields only while "different details" is on and the sheet holds them.
    /// </summary>
    private void UpdateEntryState()
    {
        var count = (int)_checkCount.Value;
        // The checkbox only means something when the sheet holds more than one check.
        _differentDetails.Enabled = count > 1;
        // Check 1 is always editable. For example, with 3 checks and different details off, checks
        // 2 and 3 are disabled and print check 1's details.
        for (var index = 1; index < _checks.Length; index++) _checks[index].SetEnabled(_differentDetails.Checked && index < count);
        // Lists the same CheckNumberPolicy.Sequential result that RefreshPreview and PrintAsync
        // use for this number and count.
        _numbers.Text = "Prints check number" + (count > 1 ? "s " : " ") + string.Join(", ", CheckNumberPolicy.Sequential((long)_nextNumber.Value, count));
    }

    /// <summary>
    /// Ctrl+N: clears payee, amount and memo, today's date, the profile's NEXT CHECK NUMBER and the
    /// default number of checks; the content and print modes stay.
    /// </summary>
    private void ResetEntry()
    {
        // Done quietly so that each field change neither redraws nor marks the entry changed; a
        // single redraw follows.
        Quietly(() =>
        {
            foreach (var fields in _checks) fields.Clear();
            _date.Value = DateTime.Today;
            // Clamped because setting the spinner outside its range throws. With no profile, the
            // entry starts at 1.
            _nextNumber.Value = Math.Clamp(_profile?.NextCheckNumber ?? 1, 1L, 999999999L);
            // The default from settings is clamped to the one to three checks a sheet holds.
            _checkCount.Value = Math.Clamp(_settings.DefaultChecksPerSheet, 1, 3);
            _differentDetails.Checked = false;
        });
        // Cleared after the quiet changes. The number now equals the profile's, so HasUnsavedEntry
        // stays false until the user edits.
        _entryChanged = false;
        UpdateEntryState();
        RefreshPreview();
        // Focus goes to the first payee, ready for the next check.
        _checks[0].Payee.Focus();
    }

    /// <summary>
    /// Counts a detail edit, or a number that differs from the profile's saved one; moving 1001 to
    /// 1005 without Ctrl+S counts as unsaved. With no profile, nothing is unsaved.
    /// </summary>
    private bool HasUnsavedEntry => _profile is not null && (_entryChanged || (long)_nextNumber.Value != _profile.NextCheckNumber);

    /// <summary>
    /// Max maps the -1 of an empty selection to the first mode instead of an undefined enum value.
    /// </summary>
    private CheckPrintMode SelectedPrintMode => (CheckPrintMode)Math.Max(0, _printMode.SelectedIndex);

    /// <summary>
    /// With different details off, every check on the sheet uses check 1's fields.
    /// </summary>
    private CheckFields FieldsFor(int index) => _differentDetails.Checked ? _checks[index] : _checks[0];

    /// <summary>
    /// Accepts surrounding spaces, one leading dollar sign and current-culture separators; anything
    /// unparsable becomes 0. In an English culture " $1,250.50" gives 1250.50, and "abc" gives 0.
    /// </summary>
    private static decimal ParseAmount(string text) =>
        decimal.TryParse(text.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : 0m;

    /// <summary>
    /// Words appear only for amounts above zero up to 999,999,999.99; zero, negative, too large or
    /// unparsable amounts show an empty label.
    /// </summary>
    private static string AmountWords(string text) => ParseAmount(text) is > 0 and <= 999_999_999.99m and var amount ? AmountToWordsConverter.ToCheckWords(amount) : "";

    /// <summary>
    /// Blank forms need no payee or amount; filled checks report the validator's first invalid field
    /// of the first invalid check and focus it.
    /// </summary>
    private bool ValidateEntry(IReadOnlyList<CheckNumber> numbers)
    {
        // Blank forms print no payee or amount, so nothing is checked.
        if (_contentMode.SelectedIndex == (int)CheckContentMode.Forms) return true;
        for (var index = 0; index < numbers.Count; index++)
        {
            // Uses the same FieldsFor mapping as BuildSheet, so validation sees exactly the fields
            // that will print for each number.
            var fields = FieldsFor(index);
            var result = CheckEntryValidator.Validate(fields.Payee.Text, ParseAmount(fields.Amount.Text), numbers[index].Value);
            if (result.IsValid) continue;
            // The check prefix is added only when the checks can differ.
            MessageBox.Show(this, (_differentDetails.Checked ? $"Check {index + 1}: " : "") + result.Message, "Check entry", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            (result.FirstInvalidField switch { CheckEntryField.Payee => fields.Payee, CheckEntryField.Amount => fields.Amount, _ => (Control)_nextNumber }).Focus();
            return false;
        }
        return true;
    }

    /// <summary>
    /// One check per number, in sheet order; an amount that cannot be printed shows as zero until validation refuses it.
    /// </summary>
    private CheckSheet BuildSheet(BankProfile profile, IReadOnlyList<CheckNumber> numbers)
    {
        // Blank asset ids resolve to null paths, so missing images are not looked up.
        var images = new CheckImageOptions(AssetPath(profile.LogoAssetId), AssetPath(profile.SignatureAssetId), AssetPath(profile.BackgroundAssetId), profile.Background);
        // -1 maps to the first content mode, as in SelectedPrintMode.
        var contentMode = (CheckContentMode)Math.Max(0, _contentMode.SelectedIndex);
        var date = DateOnly.FromDateTime(_date.Value);
        return new CheckSheet(numbers.Select((number, index) =>
        {
            var fields = FieldsFor(index);
            var amount = ParseAmount(fields.Amount.Text);
            // The payee and memo are trimmed. The sheet position comes from the index, so the n-th
            // number lands in slot n. IsSample is set only for the demo profile's sheets.
            return new CheckDocument(profile.ToCheckAccount(), new CheckPayee(fields.Payee.Text.Trim()), new CheckAmount(amount is >= 0 and <= 999_999_999.99m ? amount : 0),
                number, date, fields.Memo.Text.Trim(), images, (CheckSheetPosition)index, contentMode) { IsSample = profile.Id == ScreenshotDemoProfile.Id };
        }).ToArray());
    }

    private string? AssetPath(string? assetId) => string.IsNullOrWhiteSpace(assetId) ? null : _assets.ResolvePath(assetId!);

    // ---- Preview ----

    private Bitmap RenderPreview(CheckSheet sheet, CheckPrintMode mode) =>
        _renderer.RenderBitmap(sheet, _layout, _printerProfile, 100, CheckRenderOptions.ForProduction(mode));

    private void RefreshPreview()
    {
        // Skipped during quiet updates; the caller redraws once afterwards.
        if (_loading) return;
        Bitmap? image = null;
        try
        {
            // With no profile the image stays null, which clears the preview. Any failure is
            // reported only in the status bar, because this runs on every keystroke.
            if (_profile is not null) image = RenderPreview(BuildSheet(_profile, CheckNumberPolicy.Sequential((long)_nextNumber.Value, (int)_checkCount.Value)), SelectedPrintMode);
        }
        catch (Exception exception) { Report("preview-failed", "The preview could not be drawn: " + exception.Message, exception, dialog: false); }
        // The old bitmap is disposed only after the picture box holds the new one, so it never
        // paints a disposed image.
        var old = _preview.Image;
        _preview.Image = image;
        old?.Dispose();
    }

    // ---- Profiles ----

    /// <summary>
    /// Asks before unsaved entry is dropped; the answer goes through ProfileSwitchPolicy.
    /// </summary>
    private bool CanLeaveEntry()
    {
        var unsaved = HasUnsavedEntry;
        // No prompt appears when nothing is unsaved. No, and closing the prompt, both map to
        // Cancel, and No is the default button.
        var decision = unsaved && MessageBox.Show(this, "Discard the unsaved check entry?", "Unsaved check entry", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes
            ? UnsavedChangesDecision.DiscardAndContinue
            : UnsavedChangesDecision.Cancel;
        return ProfileSwitchPolicy.CanSwitch(unsaved, decision);
    }

    private async Task SwitchProfileAsync()
    {
        var index = _profileChoice.SelectedIndex;
        // An index outside the list, such as -1, is treated as no choice.
        var chosen = index >= 0 && index < _profileList.Count ? _profileList[index] : null;
        // Reselecting the current profile does nothing.
        if (chosen is null || chosen.Id == _profile?.Id) return;
        if (!CanLeaveEntry())
        {
            // On refusal the combo goes back to the current profile quietly, so the revert does
            // not trigger another switch.
            Quietly(() => _profileChoice.SelectedIndex = _profileList.FindIndex(p => p.Id == _profile?.Id));
            return;
        }
        await ShowProfileAsync(chosen);
    }

    private async Task NewProfileAsync()
    {
        // Asked first, because saving the new profile shows it and resets the entry.
        if (!CanLeaveEntry()) return;
        string name;
        using (var prompt = new NamePromptForm("New bank / check profile name", ""))
        {
            // A cancelled prompt or an empty name creates nothing.
            if (prompt.ShowDialog(this) != DialogResult.OK || prompt.Result.Length == 0) return;
            name = prompt.Result;
        }
        // The new profile takes the default background from settings when one is set, and the
        // built-in default otherwise.
        await EditAndSaveAsync(BankProfile.CreateNew(name) with { Background = _settings.DefaultBackground ?? BackgroundAppearance.Default });
    }

    private async Task EditProfileAsync()
    {
        // With no profile, Edit behaves like New.
        if (_profile is null) { await NewProfileAsync(); return; }
        await EditAndSaveAsync(_profile);
    }

    private async Task EditAndSaveAsync(BankProfile profile)
    {
        BankProfile saved;
        using (var editor = new ProfileEditorForm(profile, _assets, _images))
        {
            // Nothing is saved when the editor is cancelled or returns no profile.
            if (editor.ShowDialog(this) != DialogResult.OK || editor.Profile is null) return;
            saved = editor.Profile;
        }
        await _profiles.SaveAsync(saved);
        // Reloading with the saved id keeps that profile selected. When it is the current profile,
        // ShowProfileAsync keeps the entry and takes only the saved number.
        await ReloadProfilesAsync(saved.Id);
        SetStatus($"Profile \"{saved.DisplayName}\" saved.");
    }

    private void SelectProfile()
    {
        _profileChoice.Focus();
        // The list drops down only when there is something to choose.
        if (_profileChoice.Items.Count > 0) _profileChoice.DroppedDown = true;
    }

    // ---- NEXT CHECK NUMBER ----

    private async Task SaveNextNumberAsync()
    {
        if (_profile is null) { SetStatus("Create or select a profile first."); return; }
        // Only the number changes in a copy of the profile. Payee, amount and memo are not saved,
        // and _entryChanged keeps its value.
        var updated = _profile with { NextCheckNumber = (long)_nextNumber.Value };
        await _profiles.SaveAsync(updated);
        // Keeps the cached list in step, so later index lookups and the HasUnsavedEntry comparison
        // use the saved number.
        ReplaceProfile(updated);
        SetStatus($"NEXT CHECK NUMBER {updated.NextCheckNumber} saved to \"{updated.DisplayName}\".");
    }

    private void ReplaceProfile(BankProfile profile)
    {
        _profile = profile;
        var index = _profileList.FindIndex(p => p.Id == profile.Id);
        if (index >= 0) _profileList[index] = profile;
    }

    // ---- Printing ----

    /// <summary>
    /// Prints the entry (or, for an intentional reprint, the given numbers with the current entry),
    /// records the attempt and advances NEXT CHECK NUMBER only as PrintWorkflowPolicy allows.
    /// </summary>
    private async Task PrintAsync(IReadOnlyList<CheckNumber>? reprintNumbers = null, Guid? reprintOfActivityId = null)
    {
        var profile = _profile;
        if (profile is null) { MessageBox.Show(this, "Create or select a bank/check profile first.", "Print", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // A print request that arrives while another print is running is dropped.
        if (_busy) return;
        // A reprint is recognised by the presence of the activity id alone.
        var requestMode = reprintOfActivityId is null ? PrintRequestMode.Normal : PrintRequestMode.IntentionalReprint;
        var printMode = SelectedPrintMode;
        // The number in the spinner is the base for advancing, even if it was never saved to the
        // profile.
        var current = (long)_nextNumber.Value;
        // A reprint prints the given numbers and ignores the checks-per-sheet count.
        var numbers = reprintNumbers ?? CheckNumberPolicy.Sequential(current, (int)_checkCount.Value);
        if (!ValidateEntry(numbers)) return;
        // Set only after validation, so a refused entry never leaves the flag set; the finally
        // clears it on every other path.
        _busy = true;
        try
        {
            var sheet = BuildSheet(profile, numbers);
            var numberText = string.Join(", ", numbers);
            // Every branch below yields a result, cancellations included, so every attempt is
            // recorded.
            PrintJobResult result;
            // An intentional reprint repeats numbers on purpose, so only a normal print is checked for duplicates.
            if (requestMode == PrintRequestMode.Normal
                && PrintWorkflowPolicy.IsRecentDuplicate(profile.Id, numbers.Select(n => n.Value), printMode, await _history.GetRecentAsync(250))
                && MessageBox.Show(this, $"Check number(s) {numberText} were already submitted recently for this profile.\n\nPrint them again?", "Possible duplicate check numbers", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                result = _printJobs.UserCancelled();
            else if (_settings.PreviewBeforePrint && !ConfirmInPreview(sheet, printMode, numberText))
                result = _printJobs.UserCancelled();
            else
                result = await SubmitAsync(sheet, printMode);

            // The policy decides the next number from the outcome, the request mode, the print
            // mode and the numbers; advanced simply means it differs from the number printed from.
            var next = PrintWorkflowPolicy.NextAfter(result.State, requestMode, printMode, current, numbers);
            var advanced = next != current;
            // Recorded before the profile is saved, so a cancelled or failed attempt still appears
            // in the activity list, starting as NotReviewed.
            await _history.AddAsync(new PrintActivity(Guid.NewGuid(), DateTimeOffset.Now, profile.Id, profile.DisplayName, numbers.Select(n => n.Value).ToArray(),
                _printerName, result.State, advanced, PrintRecoveryStatus.NotReviewed, null, requestMode, reprintOfActivityId, printMode));
            if (advanced)
            {
                // The profile captured at the start is copied with the new number, written back,
                // mirrored into the list and shown in the spinner.
                var updated = profile with { NextCheckNumber = next };
                await _profiles.SaveAsync(updated);
                ReplaceProfile(updated);
                // Quiet, so the new number does not count as an edit.
                Quietly(() => _nextNumber.Value = next);
            }
            // Only a submitted print clears the detail flag; after a cancel or failure the entry
            // still counts as unsaved.
            if (result.State == PrintJobState.Submitted) _entryChanged = false;
            UpdateEntryState();
            RefreshPreview();
            await RefreshActivityAsync();
            // ShowResult runs last, so its message reflects the saved number and the refreshed
            // list.
            ShowResult(result, numberText, advanced, next);
        }
        finally { _busy = false; }
    }

    private bool ConfirmInPreview(CheckSheet sheet, CheckPrintMode printMode, string numberText)
    {
        // The dialog gets its own render at the same resolution as the preview. Both the image and
        // the form are disposed when it closes.
        using var image = RenderPreview(sheet, printMode);
        using var preview = new PrintPreviewForm(image, $"{CheckPrintModePolicy.DisplayName(printMode)} — check number(s) {numberText} — printer {_printerName ?? "(system default)"}");
        return preview.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>
    /// Creating the document already talks to the printer system (with no printer installed Mono
    /// throws InvalidPrinterException), so that failure is a failed attempt like any other.
    /// </summary>
    private async Task<PrintJobResult> SubmitAsync(CheckSheet sheet, CheckPrintMode printMode)
    {
        try
        {
            // The document is disposed once the coordinator's submission has returned or thrown.
            using var document = _documents.CreateCheckDocument(sheet, _layout, _printerProfile, CheckRenderOptions.ForProduction(printMode));
            return await _printJobs.SubmitAsync(document, PrintOutputKind.Production);
        }
        catch (Exception exception)
        {
            Program._logger?.Error("print-document-failed", exception);
            // The exception's type name becomes the technical detail that ShowResult shows for a
            // failed attempt.
            return new PrintJobResult(PrintJobState.Failed, null, exception.GetType().FullName);
        }
    }

    private void ShowResult(PrintJobResult result, string numberText, bool advanced, long next)
    {
        // The message tells the user whether the spinner now shows a new number.
        var nextText = advanced ? $"NEXT CHECK NUMBER is now {next}." : "NEXT CHECK NUMBER was not advanced.";
        var (message, icon) = result.State switch
        {
            PrintJobState.Submitted => ($"Check number(s) {numberText} were sent to {_printerName ?? "the default printer"}.\n{PrintJobResult.SubmittedMeaning}\n\n{nextText}", MessageBoxIcon.Information),
            PrintJobState.AuthorizationRequired => ((result.UserMessage ?? "Printing needs an active license.") + "\n\n" + nextText, MessageBoxIcon.Warning),
            PrintJobState.UserCancelled => ("Printing was cancelled. " + nextText, MessageBoxIcon.None),
            _ => ($"The print attempt failed ({result.TechnicalErrorType ?? result.State.ToString()}).\n\n{nextText}", MessageBoxIcon.Error)
        };
        // The status bar gets the same text flattened to a single line.
        SetStatus(message.Replace("\n\n", " ").Replace('\n', ' '));
        // A cancellation goes to the status bar only, without a message box.
        if (icon != MessageBoxIcon.None) MessageBox.Show(this, message, "Print", MessageBoxButtons.OK, icon);
    }

    // ---- Recent print activity ----

    private Control BuildActivityPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        var header = new Label { Text = "Recent Print Activity", Dock = DockStyle.Top, Height = 24, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0) };
        var actions = Buttons(("Mark recovery status…", () => RunAsync(MarkRecoveryAsync)), ("Intentional reprint…", () => RunAsync(ReprintAsync)));
        actions.Dock = DockStyle.Bottom;
        // The fill-docked list is added first, so the header and the buttons claim the top and
        // bottom edges.
        panel.Controls.Add(_activity);
        panel.Controls.Add(header);
        panel.Controls.Add(actions);
        return panel;
    }

    /// <summary>
    /// Lists the current profile's most recent attempts, newest first.
    /// </summary>
    private async Task RefreshActivityAsync()
    {
        // Reads the latest 250 attempts across all profiles and keeps the current profile's, so
        // fewer than 250 rows may appear. With no profile the list is emptied.
        List<PrintActivity> recent = _profile is null ? [] : (await _history.GetRecentAsync(250)).Where(a => a.ProfileId == _profile.Id).ToList();
        _activity.BeginUpdate();
        _activity.Items.Clear();
        foreach (var activity in recent)
        {
            // The cell order follows the columns set up in the constructor. Tag keeps the record
            // for SelectedActivity.
            _activity.Items.Add(new ListViewItem(new[] {
                activity.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture),
                string.Join(", ", activity.CheckNumbers),
                activity.PrinterName ?? "",
                CheckPrintModePolicy.HistoryDisplayName(activity.PrintMode) + (activity.RequestMode == PrintRequestMode.IntentionalReprint ? " (reprint)" : ""),
                activity.Result.ToString(),
                activity.NextNumberAdvanced ? "Yes" : "No",
                activity.RecoveryStatus.ToString(),
                activity.RecoveryNote ?? "" }) { Tag = activity });
        }
        _activity.EndUpdate();
    }

    private PrintActivity? SelectedActivity()
    {
        // Tag always holds the PrintActivity set in RefreshActivityAsync.
        if (_activity.SelectedItems.Count > 0) return (PrintActivity)_activity.SelectedItems[0].Tag;
        MessageBox.Show(this, "Select an activity in Recent Print Activity first.", "Recent Print Activity", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    /// <summary>
    /// Records what happened on paper; never changes NEXT CHECK NUMBER.
    /// </summary>
    private async Task MarkRecoveryAsync()
    {
        if (SelectedActivity() is not { } activity) return;
        using var form = new RecoveryStatusForm(activity);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // Only the recovery status and note of the selected activity are written.
        await _history.UpdateRecoveryAsync(activity.Id, form.Status, form.Note);
        await RefreshActivityAsync();
        // Uses the numbers of the record captured before the list was refreshed.
        SetStatus($"Recovery status of check number(s) {string.Join(", ", activity.CheckNumbers)} set to {form.Status}.");
    }

    private async Task ReprintAsync()
    {
        if (SelectedActivity() is not { } activity) return;
        var numbers = string.Join(", ", activity.CheckNumbers);
        // No is the default button, so Enter alone does not reprint.
        if (MessageBox.Show(this, $"Reprint check number(s) {numbers} with the current entry details?\n\nAn intentional reprint never advances NEXT CHECK NUMBER.", "Intentional reprint", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The recorded numbers become CheckNumbers, and passing the activity id makes PrintAsync
        // treat this as an intentional reprint linked to that activity.
        await PrintAsync(activity.CheckNumbers.Select(n => new CheckNumber(n)).ToArray(), activity.Id);
    }

    // ---- Other screens ----

    private async Task OpenCalibrationAsync(IWin32Window owner)
    {
        // With no profile the diagnostic check comes from the fictional demo profile, which prints as a sample.
        var profile = _profile ?? ScreenshotDemoProfile.Create();
        // The demo profile uses its own saved number; a real profile uses whatever the spinner
        // currently shows.
        var number = new CheckNumber(_profile is null ? profile.NextCheckNumber : (long)_nextNumber.Value);
        string? selected;
        // A one-check sheet built from the current entry is passed in for the diagnostic print.
        using (var form = new PrinterCalibrationForm(_printers, _printerProfiles, _documents, _printJobs, _calibrationRenderer, _layout, BuildSheet(profile, [number]), _printerName))
        {
            form.ShowDialog(owner);
            selected = form.SelectedPrinterName;
        }
        // Closing without picking a printer keeps the current one.
        _printerName = selected ?? _printerName;
        // Reloaded because the calibration dialog can change the printer and its profile; the
        // preview is then redrawn with them.
        await LoadPrinterProfileAsync();
        RefreshPreview();
    }

    private async Task OpenSettingsAsync()
    {
        ApplicationSettings updated;
        // Declared outside the using so that the calibration callback can pass the open settings
        // dialog as its owner. The variable is assigned before the dialog can call the callback.
        ApplicationSettingsForm? form = null;
        using (form = new ApplicationSettingsForm(_settings, _printers.GetInventory().InstalledPrinters, AppDataPaths.Root, _profile?.DisplayName, () => _ = RunAsync(() => OpenCalibrationAsync(form!))))
        {
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // Result receives the current profile's id.
            updated = form.Result(_profile?.Id);
        }
        await _settingsStore.SaveAsync(updated);
        _settings = updated;
        // A setting without a default printer keeps the current printer.
        if (updated.DefaultPrinterName is not null) _printerName = updated.DefaultPrinterName;
        await LoadPrinterProfileAsync();
        // The new default number of checks is applied straight away, quietly, then shown once.
        Quietly(() => _checkCount.Value = Math.Clamp(updated.DefaultChecksPerSheet, 1, 3));
        UpdateEntryState();
        RefreshPreview();
        SetStatus("Application settings saved.");
    }

    private void OpenHelp()
    {
        // Counts the stored asset files for the diagnostics summary; a missing folder counts as
        // zero.
        var assets = Directory.Exists(AppDataPaths.Assets) ? Directory.GetFiles(AppDataPaths.Assets).Length : 0;
        var context = new DiagnosticsContext(ApplicationVersion.Current, _printerName ?? "(none)", _printerProfile.CalibrationVersion, _layout.FormatVersion, _layout.LayoutRevision,
            _profilesLoaded, _profileList.Count, assets, AppDataPaths.Root, Program._logger?.LastErrorCode ?? "(none)");
        using var form = new AboutHelpForm(DiagnosticsSummaryBuilder.Build(context));
        form.ShowDialog(this);
    }

    private async Task OpenBackupAsync()
    {
        var backups = new PortableBackupService(_profiles, _settingsStore, _printerProfiles, _history, _assets, AppDataPaths.Layouts, AppDataPaths.Root);
        bool restored;
        using (var form = new BackupRestoreForm(backups, _settingsStore))
        {
            form.ShowDialog(this);
            restored = form.Restored;
        }
        // The dialog saves the chosen backup folder and a restore the settings, so both are taken up
        // here; closing would otherwise write the old copy back.
        _settings = await _settingsStore.LoadAsync();
        // Without a restore, only the reloaded settings are taken up.
        if (!restored) return;
        // Reloading with the current id keeps that profile when it still exists and falls back to
        // the first otherwise.
        await LoadDataAsync(_profile?.Id);
        SetStatus("Backup restored; profiles, settings and history were reloaded.");
    }

    private void OpenLicense()
    {
        using var form = new LicenseForm(_licensing);
        form.ShowDialog(this);
    }

    // ---- Menu, keys, closing ----

    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip();
        // Shortcut texts are display only; ProcessCmdKey handles the keys themselves.
        menu.Items.Add(SubMenu("&File",
            Item("&New profile…", "", () => RunAsync(NewProfileAsync)),
            Item("&Edit profile…", "", () => RunAsync(EditProfileAsync)),
            Item("Select &profile", "Ctrl+L", () => { SelectProfile(); return Task.CompletedTask; }),
            Item("&Save NEXT CHECK NUMBER", "Ctrl+S", () => RunAsync(SaveNextNumberAsync)),
            Item("&Backup / Restore…", "", () => RunAsync(OpenBackupAsync)),
            Item("E&xit", "", () => { Close(); return Task.CompletedTask; })));
        menu.Items.Add(SubMenu("&Check",
            Item("&New / reset entry", "Ctrl+N", () => { ResetEntry(); return Task.CompletedTask; }),
            Item("&Refresh preview", "F5 / Ctrl+Shift+P", () => { RefreshPreview(); return Task.CompletedTask; }),
            Item("&Print…", "Ctrl+P", () => RunAsync(() => PrintAsync())),
            Item("&Mark recovery status…", "", () => RunAsync(MarkRecoveryAsync)),
            Item("&Intentional reprint…", "", () => RunAsync(ReprintAsync))));
        menu.Items.Add(SubMenu("&Tools",
            Item("Printer &Setup / Calibration…", "", () => RunAsync(() => OpenCalibrationAsync(this))),
            Item("&Application Settings…", "", () => RunAsync(OpenSettingsAsync)),
            Item("&Licence…", "", () => { OpenLicense(); return Task.CompletedTask; })));
        menu.Items.Add(SubMenu("&Help", Item("&Help / About…", "", () => { OpenHelp(); return Task.CompletedTask; })));
        return menu;
    }

    /// <summary>
    /// The shortcuts of AboutHelpContent.Using, handled here so they work from every field.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // keyData carries every modifier, so Ctrl+Shift+P matches only the refresh entry while
        // Ctrl+P alone prints.
        Func<Task>? command = keyData switch
        {
            Keys.Control | Keys.N => () => { ResetEntry(); return Task.CompletedTask; },
            Keys.Control | Keys.S => SaveNextNumberAsync,
            Keys.Control | Keys.P => () => PrintAsync(),
            Keys.Control | Keys.Shift | Keys.P or Keys.F5 => () => { RefreshPreview(); return Task.CompletedTask; },
            Keys.Control | Keys.L => () => { SelectProfile(); return Task.CompletedTask; },
            _ => null
        };
        // Keys without a command go through normal processing.
        if (command is null) return base.ProcessCmdKey(ref msg, keyData);
        _ = RunAsync(command);
        // Returning true consumes the key, so the focused control does not handle it as well.
        return true;
    }

    /// <summary>
    /// Window size, maximized state and the current profile are kept for the next start.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A cancelled close, or settings that were never loaded, writes nothing.
        if (e.Cancel || !_settingsLoaded) return;
        // RestoreBounds gives the normal-state size when the window closes maximized or minimized.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        var updated = _settings with
        {
            WindowWidth = bounds.Width,
            WindowHeight = bounds.Height,
            WindowMaximized = WindowState == FormWindowState.Maximized,
            LastSelectedProfileId = _profile?.Id ?? _settings.LastSelectedProfileId
        };
        // The store does not resume on the UI thread, so waiting cannot deadlock; the process may end right after.
        try { _settingsStore.SaveAsync(updated).GetAwaiter().GetResult(); }
        catch (Exception exception) { Program._logger?.Error("window-settings-save-failed", exception); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The preview bitmap was created by RenderPreview and belongs to this form.
            _preview.Image?.Dispose();
            _fonts.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---- Helpers ----

    /// <summary>
    /// Runs a command; a failure is logged and its message shown, and the window stays usable.
    /// </summary>
    private async Task RunAsync(Func<Task> command)
    {
        // The command is awaited here, so both synchronous and asynchronous failures land in the
        // catch.
        try { await command(); }
        catch (Exception exception) { Report("main-window-command-failed", exception.Message, exception); }
    }

    private void Report(string code, string message, Exception exception, bool dialog = true)
    {
        // Logged even when no dialog is shown, as for preview failures.
        Program._logger?.Error(code, exception);
        SetStatus(message);
        if (dialog) MessageBox.Show(this, message, "CheckPrinter Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void SetStatus(string message) => _status.Text = message;

    /// <summary>
    /// Changes controls without counting it as entry or starting a profile switch.
    /// </summary>
    private void Quietly(Action change)
    {
        // The previous value is restored rather than false, so a nested quiet change does not end
        // an outer one early.
        var wasLoading = _loading;
        _loading = true;
        try { change(); }
        finally { _loading = wasLoading; }
    }

    private static ToolStripMenuItem SubMenu(string text, params ToolStripMenuItem[] items)
    {
        var menu = new ToolStripMenuItem(text);
        menu.DropDownItems.AddRange(items);
        return menu;
    }

    private ToolStripMenuItem Item(string text, string shortcut, Func<Task> command)
    {
        // The text only displays the shortcut; no ShortcutKeys are set.
        var item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = shortcut };
        item.Click += (_, _) => _ = RunAsync(command);
        return item;
    }

    private FlowLayoutPanel Buttons(params (string Text, Func<Task> Command)[] buttons)
    {
        // Auto-sized without wrapping, so the buttons stay on one row.
        var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = false };
        foreach (var (text, command) in buttons)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => _ = RunAsync(command);
            panel.Controls.Add(button);
        }
        return panel;
    }

    private static ComboBox DropDown() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };

    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // RowCount++ returns the old count as this row's index, so the fifth call places its
        // controls in row 4.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) }, 0, row);
        // Every value control gets the same margin, regardless of what it had.
        control.Margin = new Padding(3, 3, 3, 3);
        table.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Payee, amount, amount in words and memo of one check on the sheet.
    /// </summary>
    private sealed class CheckFields
    {
        public TextBox Payee { get; } = new() { Dock = DockStyle.Fill };
        public TextBox Amount { get; } = new() { Width = 140, Anchor = AnchorStyles.Left };
        public Label Words { get; } = new() { AutoSize = true, MaximumSize = new Size(330, 0), ForeColor = Color.DarkSlateGray };
        public TextBox Memo { get; } = new() { Dock = DockStyle.Fill };

        /// <summary>
        /// Words stays enabled because it is a label derived from the amount.
        /// </summary>
        public void SetEnabled(bool enabled) { Payee.Enabled = enabled; Amount.Enabled = enabled; Memo.Enabled = enabled; }

        /// <summary>
        /// Words is cleared directly because an amount that is already empty raises no TextChanged.
        /// </summary>
        public void Clear() { Payee.Text = ""; Amount.Text = ""; Memo.Text = ""; Words.Text = ""; }
    }
}
