using CheckPrinterPro.Core.Geometry;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Explicit renderer inputs that make production and diagnostic output separately addressable.
/// </summary>
/// <param name="ShowDiagnosticGuides">Whether diagnostic guides are drawn.</param>
/// <param name="Watermark">Optional diagnostic watermark supplied by a caller.</param>
/// <param name="PrintMode">The print mode the output is rendered for.</param>
public sealed record CheckRenderOptions(
    bool ShowDiagnosticGuides,
    string? Watermark,
    CheckPrintMode PrintMode = default)
{
    /// <summary>
    /// Gets the production options without diagnostic markings.
    /// </summary>
    public static CheckRenderOptions Production { get; } = new(
        ShowDiagnosticGuides: false,
        Watermark: null);

    /// <summary>
    /// Gets the shared diagnostic options with guides and a void watermark.
    /// </summary>
    public static CheckRenderOptions Diagnostic { get; } = new(
        ShowDiagnosticGuides: true,
        Watermark: "TEST / VOID — NOT NEGOTIABLE");

    /// <summary>
    /// Creates production options for the given print mode.
    /// </summary>
    /// <param name="printMode">The print mode the output is rendered for.</param>
    /// <returns>New production options.</returns>
    public static CheckRenderOptions ForProduction(CheckPrintMode printMode) => new(
        ShowDiagnosticGuides: false,
        Watermark: null,
        PrintMode: printMode);
}

/// <summary>
/// Frozen, renderer-independent content consumed by every check drawing surface.
/// </summary>
/// <param name="Payer">The account holder block: holder name, address lines,
/// city/state/ZIP, and phone.</param>
/// <param name="BankName">The bank name.</param>
/// <param name="BankAddress">The bank address lines.</param>
/// <param name="CheckNumber">The check sequence number.</param>
/// <param name="Date">The rendered check date text.</param>
/// <param name="Payee">The payee name.</param>
/// <param name="NumericAmount">The formatted numeric amount.</param>
/// <param name="WrittenAmount">The amount-in-words phrase.</param>
/// <param name="Memo">The displayed memo label and user value.</param>
public sealed record CheckRenderContent(
    string Payer,
    string BankName,
    string BankAddress,
    string CheckNumber,
    string Date,
    string Payee,
    string NumericAmount,
    string WrittenAmount,
    string Memo)
{
    /// <summary>
    /// Identifies reusable structural form graphics that every interface renderer must draw.
    /// </summary>
    public static IReadOnlyList<CheckStructuralElement> AlwaysDrawnStructure { get; } =
    [
        CheckStructuralElement.DateLine,
        CheckStructuralElement.PayeeLine,
        CheckStructuralElement.NumericAmountBox,
        CheckStructuralElement.WrittenAmountLine,
        CheckStructuralElement.MemoLine,
        CheckStructuralElement.SignatureLine,
    ];

    /// <summary>
    /// Preserves one stable line per displayed account-holder field line.
    /// </summary>
    public IReadOnlyList<string> PayerLines => Payer.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Builds a complete render snapshot from a locked check domain object.
    /// </summary>
    /// <param name="document">The immutable application document.</param>
    /// <returns>A renderer-independent content value.</returns>
    public static CheckRenderContent From(CheckDocument document)
    {
        // In Forms mode the date, payee, amount and words are left empty so the form prints with
        // blank entry fields, while the memo keeps only its label.
        var blankManualCheck = document.ContentMode == CheckContentMode.Forms;
        // Blank or whitespace-only fields are dropped before joining, so the payer block never
        // holds empty lines and can have from zero to five lines.
        var payer = string.Join(
            Environment.NewLine,
            new[]
            {
                document.Account.HolderName,
                document.Account.AddressLine1,
                document.Account.AddressLine2,
                document.Account.CityStateZip,
                document.Account.Phone,
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Bank address lines follow the same rule, so a missing second line adds no trailing
        // newline.
        var bankAddress = string.Join(
            Environment.NewLine,
            new[]
            {
                document.Account.BankAddressLine1,
                document.Account.BankAddressLine2,
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // The date uses the invariant culture and the amount uses en-US currency, so the output is
        // the same on any machine. For example, 1234.5 becomes "$1,234.50".
        return new(
            payer,
            document.Account.BankName,
            bankAddress,
            document.Number.ToString(),
            blankManualCheck ? "" : document.Date.ToString(
                "MMMM d, yyyy",
                System.Globalization.CultureInfo.InvariantCulture),
            blankManualCheck ? "" : document.Payee.Name,
            blankManualCheck ? "" : document.Amount.Value.ToString("C2",
                System.Globalization.CultureInfo.GetCultureInfo("en-US")),
            blankManualCheck ? "" : document.AmountInWords,
            blankManualCheck ? "Memo" : "Memo  " + document.Memo);
    }
}
