/*
 * Provides a small prompt that returns a trimmed name, and a three-tab editor that edits a copy of
 * a BankProfile. The editor fills its controls in LoadProfile and then hooks change events that
 * mark it dirty. Save validates the fields, builds a draft from the original with `with`, runs the
 * draft's own Validate, and resolves the three image assets. Only then does it publish Profile and
 * close with OK. Image picks stay as pending paths or remove flags until Save, which is the only
 * place assets are imported. Each preview picture box owns a bitmap copy, which is disposed when
 * replaced and when the form closes.
 */
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Core.Validation;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.App;

/// <summary>
/// Fixed-size modal prompt: Enter and Escape map to OK and Cancel through AcceptButton and
/// CancelButton, and Result returns the trimmed text.
/// </summary>
internal sealed class NamePromptForm : CheckPrinterProForm
{
    private readonly TextBox _name = new() { Dock = DockStyle.Fill };
    public NamePromptForm(string title, string currentName)
    {
        Text = title; StartPosition = FormStartPosition.CenterParent; Size = new Size(430, 150);
        MinimumSize = Size; MaximumSize = Size; ShowInTaskbar = false; _name.Text = currentName;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // With right-to-left flow, Cancel, added first, sits rightmost with OK to its left. The
        // bottom-docked bar is added after the fill box, so it is docked first and the text box
        // fills the remaining space.
        actions.Controls.Add(cancel); actions.Controls.Add(ok); Controls.Add(_name); Controls.Add(actions);
        AcceptButton = ok; CancelButton = cancel;
    }
    public string Result => _name.Text.Trim();
}

public sealed class ProfileEditorForm : CheckPrinterProForm
{
    private readonly IProfileAssetStore _assets; private readonly ISafeImageLoader _images; private readonly BankProfile _original;
    /// <summary>
    /// A pending path means a newly chosen image and a remove flag means drop it; selecting one
    /// always clears the other. _saved suppresses the discard prompt on the close that follows a
    /// save, and _saving ignores Save while one is still running.
    /// </summary>
    private string? _logoPath, _signaturePath, _backgroundPath; private bool _removeLogo, _removeSignature, _removeBackground, _dirty, _saved, _saving;
    /// <summary>
    /// Every text field comes from Field() and fills its table cell.
    /// </summary>
    private readonly TextBox _displayName = Field(), _holderName = Field(), _address1 = Field(), _address2 = Field(), _cityStateZip = Field(), _phone = Field();
    private readonly TextBox _bankName = Field(), _bankAddress1 = Field(), _bankAddress2 = Field();
    private readonly RoutingNumberTextBox _routing = new() { Name = "RoutingNumber", Dock = DockStyle.Fill };
    private readonly TextBox _account = Field();
    /// <summary>
    /// This range matches the clamp in LoadProfile, so loading a stored number can never push Value
    /// outside it.
    /// </summary>
    private readonly NumericUpDown _nextNumber = new() { Name = "NextCheckNumber", Minimum = 1, Maximum = 999999999, Width = 180, Anchor = AnchorStyles.Left };
    private readonly ComboBox _backgroundMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// The track bar's upper bound comes from BackgroundAppearance.MaximumOpacityPercent, and
    /// LoadProfile clamps stored values to it.
    /// </summary>
    private readonly TrackBar _opacity = new() { Minimum = 0, Maximum = BackgroundAppearance.MaximumOpacityPercent, TickFrequency = 5, Dock = DockStyle.Fill };
    private readonly Label _opacityValue = new() { AutoSize = true };
    private readonly CheckBox _enhanced = new() { Text = "Enhanced text readability", AutoSize = true };
    private readonly PictureBox _logoPreview = PreviewBox(), _signaturePreview = PreviewBox(), _backgroundPreview = PreviewBox();
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.Firebrick };

    /// <summary>
    /// Stays null unless SaveClicked completes. Callers should read it only after an OK result.
    /// </summary>
    public BankProfile? Profile { get; private set; }

    public ProfileEditorForm(BankProfile profile, IProfileAssetStore assets, ISafeImageLoader images)
    {
        _original = profile; AutoScaleMode = AutoScaleMode.Dpi; _assets = assets; _images = images;
        Text = "Bank / Check Profile"; StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(600, 460);
        Size = new Size(720, 560);
        ShowInTaskbar = false;

        var tabs = new TabControl { Name = "ProfileTabs", Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildIdentityTab());
        tabs.TabPages.Add(BuildBankTab());
        tabs.TabPages.Add(BuildImagesTab());
        var save = new Button { Name = "SaveProfile", Text = "&Save", AutoSize = true };
        var cancel = new Button { Name = "CancelProfile", Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        save.Click += SaveClicked;
        var actions = new FlowLayoutPanel { Name = "ProfileActions", Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 48), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Right-to-left flow puts Cancel rightmost, Save beside it, and the status label to their
        // left.
        actions.Controls.Add(cancel); actions.Controls.Add(save); actions.Controls.Add(_status);
        Controls.Add(tabs); Controls.Add(actions);
        AcceptButton = save; CancelButton = cancel;
        // The list holds enum names, so LoadProfile selects by name and SaveClicked parses the
        // selected name back.
        _backgroundMode.Items.AddRange(Enum.GetNames<BackgroundImageMode>());
        // Loading runs before WireDirtyTracking, so filling the controls does not mark the form
        // dirty.
        LoadProfile(profile);
        _opacity.ValueChanged += (_, _) => _opacityValue.Text = $"{_opacity.Value}%";
        WireDirtyTracking();
        FormClosing += ConfirmUnsavedChanges;
        // Releases the preview bitmap copies once the form is gone.
        FormClosed += (_, _) => DisposePreviews();
    }

    private TabPage BuildIdentityTab()
    {
        var page = new TabPage("Account holder"); var table = FormTable("AccountHolderFields");
        AddRow(table, "Profile display name", _displayName);
        AddRow(table, "Account holder / business", _holderName);
        AddRow(table, "Address line 1", _address1);
        AddRow(table, "Address line 2", _address2);
        AddRow(table, "City, state, ZIP", _cityStateZip);
        AddRow(table, "Phone (optional)", _phone);
        AddRow(table, "Next check number", _nextNumber);
        AddStretchSpacer(table);
        page.Controls.Add(table); return page;
    }

    private TabPage BuildBankTab()
    {
        var page = new TabPage("Bank details"); var table = FormTable("BankDetailFields");
        AddRow(table, "Bank name", _bankName);
        AddRow(table, "Bank address line 1", _bankAddress1);
        AddRow(table, "Bank address line 2", _bankAddress2);
        AddRow(table, "Routing number", _routing);
        // The account number is masked by default. The check box below toggles the mask.
        _account.UseSystemPasswordChar = true; AddRow(table, "Account number", _account);
        var reveal = new CheckBox { Text = "Show account number while editing", AutoSize = true };
        reveal.CheckedChanged += (_, _) => _account.UseSystemPasswordChar = !reveal.Checked;
        AddRow(table, "", reveal);
        var hint = new Label
        {
            Text = "Routing and account information are encrypted with Windows CurrentUser DPAPI when saved.",
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            ForeColor = Color.DarkSlateGray
        };
        AddRow(table, "", hint);
        AddStretchSpacer(table);
        page.Controls.Add(table); return page;
    }

    private TabPage BuildImagesTab()
    {
        var page = new TabPage("Local images"); var table = FormTable("LocalImageFields");
        // The choose action records a path only after the image loads, and clears any remove flag.
        // Remove clears the preview at once, but the stored asset id survives until Save resolves
        // it to null.
        AddImageRow(table, "Bank logo", _logoPreview, () => ChooseImage(path => { _logoPath = path; _removeLogo = false; _dirty = true; }, _logoPreview), () => { _removeLogo = true; _logoPath = null; _dirty = true; ReplacePreview(_logoPreview, null); });
        AddImageRow(table, "Local signature", _signaturePreview, () => ChooseImage(path => { _signaturePath = path; _removeSignature = false; _dirty = true; }, _signaturePreview), () => { _removeSignature = true; _signaturePath = null; _dirty = true; ReplacePreview(_signaturePreview, null); });
        AddImageRow(table, "Background", _backgroundPreview, () => ChooseImage(path => { _backgroundPath = path; _removeBackground = false; _dirty = true; }, _backgroundPreview), () => { _removeBackground = true; _backgroundPath = null; _dirty = true; ReplacePreview(_backgroundPreview, null); });
        AddRow(table, "Background placement", _backgroundMode);
        var opacityRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        opacityRow.Controls.Add(_opacity); opacityRow.Controls.Add(_opacityValue);
        AddRow(table, "Background intensity", opacityRow);
        AddRow(table, "", _enhanced);
        AddStretchSpacer(table);
        page.Controls.Add(table); return page;
    }

    private void LoadProfile(BankProfile profile)
    {
        _displayName.Text = profile.DisplayName; _holderName.Text = profile.HolderName;
        _address1.Text = profile.AddressLine1; _address2.Text = profile.AddressLine2;
        _cityStateZip.Text = profile.CityStateZip; _phone.Text = profile.Phone ?? "";
        _bankName.Text = profile.BankName; _bankAddress1.Text = profile.BankAddressLine1;
        _bankAddress2.Text = profile.BankAddressLine2; _routing.Text = profile.RoutingNumber; _account.Text = profile.AccountNumber;
        // NextCheckNumber is a long and the control takes a decimal between 1 and 999999999. A
        // stored 0, for example, loads as 1.
        _nextNumber.Value = Math.Clamp(profile.NextCheckNumber, 1L, 999999999L);
        // If no item matches this name, nothing is selected, and SaveClicked then falls back to
        // Cover.
        _backgroundMode.SelectedItem = profile.Background.Mode.ToString();
        // Clamping keeps TrackBar.Value inside its bounds, since an out-of-range value would
        // throw.
        _opacity.Value = Math.Clamp(profile.Background.OpacityPercent, (byte)_opacity.Minimum, (byte)_opacity.Maximum);
        _opacityValue.Text = $"{_opacity.Value}%"; _enhanced.Checked = profile.Background.EnhancedTextReadability;
        LoadManagedPreview(profile.LogoAssetId, _logoPreview);
        LoadManagedPreview(profile.SignatureAssetId, _signaturePreview);
        LoadManagedPreview(profile.BackgroundAssetId, _backgroundPreview);
    }

    /// <summary>
    /// This is an async void click handler, and Save stays enabled during the awaits. The _saving
    /// flag makes a second click a no-op until the first finishes.
    /// </summary>
    private async void SaveClicked(object? sender, EventArgs e)
    {
        if (_saving) return;
        try
        {
            // ValidateFields throws on the first bad field. The catch below shows its message in
            // the status label and the form stays open.
            _saving = true; _status.Text = ""; ValidateFields();
            // With no selection the mode falls back to "Cover" (Fill/Crop). The drop-down only holds enum
            // names, so the parse cannot see free text.
            var appearance = new BackgroundAppearance(Enum.Parse<BackgroundImageMode>(_backgroundMode.SelectedItem?.ToString() ?? "Cover"),
                (byte)_opacity.Value, _enhanced.Checked);
            // The `with` copy keeps every member not listed here, including the asset ids, which
            // are replaced after the imports.
            var draft = _original with
            {
                DisplayName = _displayName.Text.Trim(), HolderName = _holderName.Text.Trim(),
                AddressLine1 = _address1.Text.Trim(), AddressLine2 = _address2.Text.Trim(),
                CityStateZip = _cityStateZip.Text.Trim(), Phone = NullIfBlank(_phone.Text),
                BankName = _bankName.Text.Trim(), BankAddressLine1 = _bankAddress1.Text.Trim(),
                BankAddressLine2 = _bankAddress2.Text.Trim(), RoutingNumber = _routing.Text.Trim(),
                AccountNumber = _account.Text.Trim(), Background = appearance,
                NextCheckNumber = decimal.ToInt64(_nextNumber.Value)
            };
            // The profile's own rules run before any image import, so a draft that fails them
            // imports nothing.
            draft.Validate();
            // The imports are awaited in turn. An exception from any of them goes to the status
            // label and leaves Profile unset.
            var logoId = await ResolveAssetAsync(_original.LogoAssetId, _logoPath, _removeLogo);
            var signatureId = await ResolveAssetAsync(_original.SignatureAssetId, _signaturePath, _removeSignature);
            var backgroundId = await ResolveAssetAsync(_original.BackgroundAssetId, _backgroundPath, _removeBackground);
            var saved = draft with { LogoAssetId = logoId, SignatureAssetId = signatureId, BackgroundAssetId = backgroundId };
            // _saved is set before Close so ConfirmUnsavedChanges lets this close through without
            // prompting.
            Profile = saved; _saved = true; DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _saving = false; }
    }

    /// <summary>
    /// Remove wins over everything and yields null. With no new path the original id is kept;
    /// otherwise the store imports the file and its returned id is used. For example, remove false
    /// with a null path returns originalId unchanged.
    /// </summary>
    private async Task<string?> ResolveAssetAsync(string? originalId, string? candidatePath, bool remove)
        => remove ? null : string.IsNullOrWhiteSpace(candidatePath) ? originalId : await _assets.ImportAsync(candidatePath, default);

    /// <summary>
    /// Checks run in order and stop at the first failure. The routing length is checked before the
    /// checksum, so a short number reports the length rather than the checksum. The account number
    /// is trimmed before checking, while the routing text is checked as typed.
    /// </summary>
    private void ValidateFields()
    {
        if (string.IsNullOrWhiteSpace(_displayName.Text)) Fail(_displayName, "Enter a profile display name.");
        if (string.IsNullOrWhiteSpace(_holderName.Text)) Fail(_holderName, "Enter the account holder or business name.");
        if (string.IsNullOrWhiteSpace(_address1.Text)) Fail(_address1, "Enter the account-holder address.");
        if (string.IsNullOrWhiteSpace(_cityStateZip.Text)) Fail(_cityStateZip, "Enter the city, state, and ZIP.");
        if (_routing.TextLength != 9) Fail(_routing, "Routing number must contain exactly 9 digits.");
        if (!BankingValidation.IsValidAbaRoutingNumber(_routing.Text)) Fail(_routing, "Enter a valid ABA routing number; the checksum is not valid.");
        if (!BankingValidation.IsValidAccountNumber(_account.Text.Trim())) Fail(_account, "Enter a valid account number.");
    }

    /// <summary>
    /// Never returns normally. It focuses the offending control and then throws for SaveClicked to
    /// catch.
    /// </summary>
    private static void Fail(Control control, string message)
    {
        control.Focus();
        throw new InvalidDataException(message);
    }

    /// <summary>
    /// The image row actions set _dirty themselves, so only the field controls are hooked here. The
    /// opacity track bar also keeps its separate label-updating handler.
    /// </summary>
    private void WireDirtyTracking()
    {
        foreach (var box in new[] { _displayName, _holderName, _address1, _address2, _cityStateZip, _phone, _bankName, _bankAddress1, _bankAddress2, _routing, _account })
            box.TextChanged += (_, _) => _dirty = true;
        _nextNumber.ValueChanged += (_, _) => _dirty = true;
        _backgroundMode.SelectedIndexChanged += (_, _) => _dirty = true;
        _opacity.ValueChanged += (_, _) => _dirty = true;
        _enhanced.CheckedChanged += (_, _) => _dirty = true;
    }

    /// <summary>
    /// Skips the prompt after a save, when nothing changed, or during a Windows shutdown. Any
    /// answer other than Yes cancels the close, and the default button is No.
    /// </summary>
    private void ConfirmUnsavedChanges(object? sender, FormClosingEventArgs e)
    {
        if (_saved || !_dirty || e.CloseReason == CloseReason.WindowsShutDown) return;
        if (MessageBox.Show(this, "Discard unsaved profile changes?", "Unsaved profile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) e.Cancel = true;
    }

    /// <summary>
    /// The file must pass LoadDetached before accept runs, so a rejected image leaves the pending
    /// path and preview as they were. The preview gets its own Bitmap copy because the loaded one
    /// is disposed when this block ends.
    /// </summary>
    private void ChooseImage(Action<string> accept, PictureBox preview)
    {
        using var dialog = new OpenFileDialog { Filter = "Supported images|*.png;*.jpg;*.jpeg;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg|Bitmap|*.bmp", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var bitmap = _images.LoadDetached(dialog.FileName);
            accept(dialog.FileName); ReplacePreview(preview, new Bitmap(bitmap));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Image not accepted", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Profiles without an asset id keep an empty preview. A stored asset that cannot be resolved
    /// or loaded clears the preview instead of failing the dialog.
    /// </summary>
    private void LoadManagedPreview(string? assetId, PictureBox preview)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return;
        try { var path = _assets.ResolvePath(assetId); using var bitmap = _images.LoadDetached(path); ReplacePreview(preview, new Bitmap(bitmap)); }
        catch (Exception) { ReplacePreview(preview, null); }
    }

    /// <summary>
    /// Column 0 sizes to the widest label and column 1 takes the remaining width. AddRows lets
    /// AddRow append rows beyond the initial count.
    /// </summary>
    private static TableLayoutPanel FormTable(string name)
    {
        var table = new TableLayoutPanel { Name = name, Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(14), GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }
    private static TextBox Field() => new() { Dock = DockStyle.Fill };
    private static PictureBox PreviewBox() => new()
    {
        Width = 260,
        Height = 90,
        BorderStyle = BorderStyle.FixedSingle,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.WhiteSmoke
    };
    /// <summary>
    /// RowCount++ returns the old count, which becomes the new row's index, and each row gets its
    /// own AutoSize style. The label's top margin is 4 larger than the control's, which sets the
    /// label lower in the row.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 8, 3) }, 0, row);
        control.Margin = new Padding(3, 5, 3, 5);
        table.Controls.Add(control, 1, row);
    }
    private static void AddImageRow(TableLayoutPanel table, string label, PictureBox preview, Action choose, Action remove)
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true }; panel.Controls.Add(preview);
        var pick = new Button { Text = "Choose image…", AutoSize = true };
        var clear = new Button { Text = "Remove", AutoSize = true };
        pick.Click += (_, _) => choose(); clear.Click += (_, _) => remove(); panel.Controls.Add(pick); panel.Controls.Add(clear);
        AddRow(table, label, panel);
    }
    /// <summary>
    /// The final 100% row absorbs any leftover height, so the auto-sized rows above stay packed at
    /// the top. The spacer spans both columns.
    /// </summary>
    private static void AddStretchSpacer(TableLayoutPanel table)
    {
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var spacer = new Panel { Margin = Padding.Empty }; table.Controls.Add(spacer, 0, row); table.SetColumnSpan(spacer, 2);
    }
    /// <summary>
    /// Used for the optional phone: blank input is stored as null, otherwise trimmed text.
    /// </summary>
    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// The new image is assigned before the old one is disposed, so the box never holds a disposed
    /// image.
    /// </summary>
    private static void ReplacePreview(PictureBox box, Image? image) { var old = box.Image; box.Image = image; old?.Dispose(); }
    private void DisposePreviews() { ReplacePreview(_logoPreview, null); ReplacePreview(_signaturePreview, null); ReplacePreview(_backgroundPreview, null); }
}
