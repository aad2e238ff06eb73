/*
 * Defines the single built-in check layout: a Letter page split into three stacked check regions,
 * with fixed rectangles and text styles for each printed field. Three shared base styles are
 * copied with changed alignment through with expressions, so the originals stay untouched.
 */
using CheckPrinterPro.Core.Geometry;

namespace CheckPrinterPro.Core.Layout;

public static class BuiltInCheckLayouts
{
    public const int CurrentFormatVersion = 1;
    public const string DefaultLayoutId = "us-letter-three-per-page-v1";

    private static readonly LayoutTextStyle NormalLeft = new("Segoe UI", 9, false);
    private static readonly LayoutTextStyle SmallLeft = new("Segoe UI", 8, false);
    private static readonly LayoutTextStyle BoldLeft = new("Segoe UI", 10, true);

    /// <summary>
    /// Built once and the same instance is returned on every read; the record's positional
    /// properties are init-only, so any change needs a with copy. The 850 by 1100 page matches
    /// Letter's 8.5 by 11 inches in hundredths, and the regions start at 25, 375 and 725, each 325
    /// tall, leaving 50 between checks and below the last. The zero-height SignatureLine sits at
    /// 250, the bottom edge of Signature (205 + 45).
    /// </summary>
    public static CheckLayout Default { get; } = new(
        FormatVersion: CurrentFormatVersion,
        LayoutId: DefaultLayoutId,
        DisplayName: "US Letter — three checks (calibration starting point)",
        PaperSize: "Letter",
        PageSize: new PhysicalSize(850, 1100),
        Regions:
        [
            new CheckRegion(0, "Top", new PhysicalRectangle(25, 25, 800, 325)),
            new CheckRegion(1, "Middle", new PhysicalRectangle(25, 375, 800, 325)),
            new CheckRegion(2, "Bottom", new PhysicalRectangle(25, 725, 800, 325))
        ],
        CheckSize: new PhysicalSize(800, 325),
        Payer: new LayoutTextElement(new PhysicalRectangle(25, 20, 235, 70), NormalLeft with { VerticalAlignment = LayoutVerticalAlignment.Top }),
        Bank: new LayoutTextElement(new PhysicalRectangle(270, 10, 260, 80), SmallLeft with { HorizontalAlignment = LayoutHorizontalAlignment.Center, VerticalAlignment = LayoutVerticalAlignment.Top }),
        Logo: new PhysicalRectangle(345, 10, 110, 30),
        CheckNumber: new LayoutTextElement(new PhysicalRectangle(700, 20, 75, 25), BoldLeft with { HorizontalAlignment = LayoutHorizontalAlignment.Right, VerticalAlignment = LayoutVerticalAlignment.Top }),
        Date: new LayoutTextElement(new PhysicalRectangle(610, 52, 165, 24), NormalLeft with { HorizontalAlignment = LayoutHorizontalAlignment.Right }),
        Payee: new LayoutTextElement(new PhysicalRectangle(155, 112, 435, 28), BoldLeft),
        NumericAmount: new LayoutTextElement(new PhysicalRectangle(620, 112, 155, 28), BoldLeft with { HorizontalAlignment = LayoutHorizontalAlignment.Right }),
        WrittenAmount: new LayoutTextElement(new PhysicalRectangle(25, 155, 750, 30), NormalLeft),
        Memo: new LayoutTextElement(new PhysicalRectangle(25, 225, 300, 25), SmallLeft),
        Signature: new PhysicalRectangle(515, 205, 260, 45),
        SignatureLine: new PhysicalRectangle(515, 250, 260, 0),
        Micr: new LayoutTextElement(new PhysicalRectangle(50, 268, 700, 42), new LayoutTextStyle("MICR Encoding", 18, false, LayoutHorizontalAlignment.Left, LayoutVerticalAlignment.Bottom)),
        MicrBaseline: 300)
    {
        // Origin and LayoutRevision are not constructor parameters, so they are set here; revision
        // 3 replaces the record's default of 1.
        Origin = LayoutOrigin.BuiltInDefault,
        LayoutRevision = 3
    };
}
