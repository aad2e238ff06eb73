/*
 * Two small modal dialogs built entirely in code. The first shows an already rendered check sheet
 * with a one-line caption, and the caller prints only when it returns OK. The second lets the user
 * pick a recovery status and an optional note for one recorded print activity. Both dialogs put a
 * right-to-left button row at the bottom and map Enter and Escape through AcceptButton and
 * CancelButton. After ShowDialog the caller reads only the DialogResult and, for the recovery
 * dialog, the Status and Note properties.
 */
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.App;

/// <summary>
/// Shows the rendered sheet before it is printed; OK means print. Mono's PrintPreviewDialog is not used.
/// </summary>
internal sealed class PrintPreviewForm : CheckPrinterProForm
{
    /// <summary>
    /// The only caller, ConfirmInPreview, passes an image that it disposes itself after the dialog
    /// closes.
    /// </summary>
    public PrintPreviewForm(Image sheet, string summary)
    {
        Text = "Print preview"; StartPosition = FormStartPosition.CenterParent; Size = new Size(760, 900); ShowInTaskbar = false;
        var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = sheet, BackColor = Color.DimGray };
        var caption = new Label { Text = summary, Dock = DockStyle.Top, AutoSize = false, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var print = new Button { Text = "&Print", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // In a right-to-left flow the first control added sits rightmost, so Cancel ends up at the
        // right edge with Print to its left.
        actions.Controls.Add(cancel); actions.Controls.Add(print);
        // The fill-docked picture is added before the top and bottom bars, so the bars take their
        // edges and the picture fills what is left.
        Controls.Add(picture); Controls.Add(caption); Controls.Add(actions);
        AcceptButton = print; CancelButton = cancel;
    }
}

/// <summary>
/// Marks what happened on paper for one print activity, with an optional note of at most 240 characters.
/// </summary>
internal sealed class RecoveryStatusForm : CheckPrinterProForm
{
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// MaxLength caps typed and pasted text at the 240 characters the note allows.
    /// </summary>
    private readonly TextBox _note = new() { MaxLength = 240, Dock = DockStyle.Fill };

    public RecoveryStatusForm(PrintActivity activity)
    {
        Text = "Mark recovery status"; StartPosition = FormStartPosition.CenterParent; Size = new Size(480, 220);
        // Setting the minimum and maximum to the current size makes the dialog fixed-size.
        MinimumSize = Size; MaximumSize = Size; ShowInTaskbar = false;
        // The list holds the enum's names, so the activity's current status, selected by its
        // ToString text, matches exactly one item, and Status can parse the choice back.
        _status.Items.AddRange(Enum.GetNames(typeof(PrintRecoveryStatus)));
        _status.SelectedItem = activity.RecoveryStatus.ToString();
        _note.Text = activity.RecoveryNote ?? "";
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(new Label { Text = "Check number(s)", AutoSize = true, Margin = new Padding(3, 6, 8, 3) }, 0, 0);
        table.Controls.Add(new Label { Text = string.Join(", ", activity.CheckNumbers), AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 1, 0);
        table.Controls.Add(new Label { Text = "Recovery status", AutoSize = true, Margin = new Padding(3, 6, 8, 3) }, 0, 1);
        table.Controls.Add(_status, 1, 1);
        table.Controls.Add(new Label { Text = "Note (optional)", AutoSize = true, Margin = new Padding(3, 6, 8, 3) }, 0, 2);
        table.Controls.Add(_note, 1, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Cancel is added first so that, with right-to-left flow, it sits at the right edge and OK
        // sits to its left.
        actions.Controls.Add(cancel); actions.Controls.Add(ok);
        Controls.Add(table); Controls.Add(actions);
        AcceptButton = ok; CancelButton = cancel;
    }

    /// <summary>
    /// Enum.Parse turns the selected name back into the member it came from. With nothing selected,
    /// the NotReviewed name is parsed instead.
    /// </summary>
    public PrintRecoveryStatus Status => (PrintRecoveryStatus)Enum.Parse(typeof(PrintRecoveryStatus), _status.SelectedItem?.ToString() ?? nameof(PrintRecoveryStatus.NotReviewed));

    /// <summary>
    /// The history repository trims the note and stores a blank one as none.
    /// </summary>
    public string? Note => _note.Text;
}
