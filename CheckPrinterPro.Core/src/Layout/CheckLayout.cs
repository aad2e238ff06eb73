/*
 * A positional record describes one check layout: the page and check sizes, the regions a page
 * holds, a rectangle for each field with a text style where text is drawn, and the MICR baseline.
 */
using CheckPrinterPro.Core.Geometry;

namespace CheckPrinterPro.Core.Layout;

public sealed record CheckLayout(
    int FormatVersion,
    string LayoutId,
    string DisplayName,
    string PaperSize,
    PhysicalSize PageSize,
    IReadOnlyList<CheckRegion> Regions,
    PhysicalSize CheckSize,
    LayoutTextElement Payer,
    LayoutTextElement Bank,
    PhysicalRectangle Logo,
    LayoutTextElement CheckNumber,
    LayoutTextElement Date,
    LayoutTextElement Payee,
    LayoutTextElement NumericAmount,
    LayoutTextElement WrittenAmount,
    LayoutTextElement Memo,
    PhysicalRectangle Signature,
    PhysicalRectangle SignatureLine,
    LayoutTextElement Micr,
    float MicrBaseline)
{
    public LayoutOrigin Origin { get; init; }

    public int LayoutRevision { get; init; } = 1;

    public string? BasedOnLayoutId { get; init; }

    /// <summary>
    /// Returns the shared built-in default, not a new copy.
    /// </summary>
    public static CheckLayout CreateCalibrationLayout() => BuiltInCheckLayouts.Default;
}
