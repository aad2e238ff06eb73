/*
 * Holds the page geometry and resolution a printer reports for one page, and builds fixed values
 * for a digital preview when no printer reports any.
 */
using System.Drawing;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Calibration;

public sealed record PrinterDiagnosticData(
    string PrinterName,
    string PaperSize,
    PaperOrientation Orientation,
    Rectangle PageBounds,
    Rectangle MarginBounds,
    RectangleF PrintableArea,
    float HardMarginX,
    float HardMarginY,
    float DpiX,
    float DpiY)
{
    /// <summary>
    /// A null, empty or whitespace printer name is replaced by a preview label. Page, margin and
    /// printable bounds are identical and the hard margins are zero, so the preview has no
    /// unprintable edge.
    /// </summary>
    public static PrinterDiagnosticData DigitalPreview(PrinterProfile profile)
        => new(
            string.IsNullOrWhiteSpace(profile.PrinterName)
                ? "Digital preview — no printer telemetry"
                : profile.PrinterName,
            profile.PaperSize,
            profile.Orientation,
            new Rectangle(0, 0, 850, 1_100),
            new Rectangle(0, 0, 850, 1_100),
            new RectangleF(0, 0, 850, 1_100),
            0,
            0,
            100,
            100);
}
