namespace CheckPrinterPro.App;

/// <summary>
/// A text box for an ABA routing number: ASCII digits only, at most nine.
/// </summary>
public sealed class RoutingNumberTextBox : TextBox
{
    public RoutingNumberTextBox() => MaxLength = 9;

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Control keys (backspace, copy, paste) pass; other non-digit keys are dropped.
        if (!char.IsControl(e.KeyChar) && e.KeyChar is < '0' or > '9') e.Handled = true;
        base.OnKeyPress(e);
    }

    /// <summary>
    /// Pasted or assigned text is cut down to its first nine digits; the corrected assignment raises
    /// TextChanged once more with the clean text.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        var digits = new string(Text.Where(c => c is >= '0' and <= '9').Take(9).ToArray());
        if (digits != Text) { Text = digits; SelectionStart = digits.Length; return; }
        base.OnTextChanged(e);
    }
}
