/*
 * Builds PrintDocument objects for a check sheet or a calibration page, each set up from a printer
 * profile by the shared Configure step. Each document prints exactly one page through a PrintPage
 * handler that passes the printer's Graphics to an injected renderer. The calibration handler also
 * collects the geometry and resolution the printer reports into PrinterDiagnosticData.
 * RenderCheckPage draws the same check page onto any Graphics.
 */
using System.Drawing;
using System.Drawing.Printing;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Printing.Calibration;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.Printing.Printing;

public sealed class PrintDocumentFactory
{
    private readonly ICheckRenderer _checkRenderer;
    private readonly CalibrationPageRenderer _calibrationRenderer;

    public PrintDocumentFactory(ICheckRenderer checkRenderer, CalibrationPageRenderer calibrationRenderer)
    {
        _checkRenderer = checkRenderer;
        _calibrationRenderer = calibrationRenderer;
    }

    public PrintDocument CreateCheckDocument(
        CheckSheet sheet,
        CheckLayout layout,
        PrinterProfile profile,
        CheckRenderOptions? options = null)
    {
        PrintDocument document = Configure(profile);
        // The sample label comes first: if every check is a sample, it wins even under diagnostic
        // options; otherwise diagnostic options give the test label. An empty Checks list counts
        // as all samples, because All returns true for an empty sequence.
        document.DocumentName = sheet.Checks.All(check => check.IsSample)
            ? "CheckPrinter Pro SAMPLE VOID check sheet"
            : options == CheckRenderOptions.Diagnostic
                ? "CheckPrinter Pro TEST VOID check sheet"
                : "CheckPrinter Pro check sheet";
        // The handler draws from the sheet, layout, profile and options passed at creation.
        // Setting HasMorePages to false ends the job after this one page.
        document.PrintPage += (_, args) =>
        {
            Graphics graphics = args.Graphics ?? throw new InvalidOperationException("The printer did not provide a graphics surface.");
            RenderCheckPage(graphics, sheet, layout, profile, options);
            args.HasMorePages = false;
        };
        return document;
    }

    public void RenderCheckPage(
        Graphics graphics,
        CheckSheet sheet,
        CheckLayout layout,
        PrinterProfile profile,
        CheckRenderOptions? options = null)
        => _checkRenderer.RenderSheet(graphics, sheet, layout, profile, options);

    public PrintDocument CreateCalibrationDocument(CheckLayout layout, PrinterProfile profile)
    {
        PrintDocument document = Configure(profile);
        document.DocumentName = "CheckPrinter Pro calibration page";
        document.PrintPage += (_, args) =>
        {
            Graphics graphics = args.Graphics ?? throw new InvalidOperationException("The printer did not provide a graphics surface.");
            PageSettings pageSettings = args.PageSettings ?? throw new InvalidOperationException("The printer did not provide page settings.");
            // Orientation comes from the page settings in effect for this page, not from the
            // profile, and DPI comes from the printer's Graphics, so the calibration page shows
            // what the printer reports.
            var diagnostics = new PrinterDiagnosticData(
                document.PrinterSettings.PrinterName,
                pageSettings.PaperSize.PaperName,
                pageSettings.Landscape ? PaperOrientation.Landscape : PaperOrientation.Portrait,
                args.PageBounds,
                args.MarginBounds,
                pageSettings.PrintableArea,
                pageSettings.HardMarginX,
                pageSettings.HardMarginY,
                graphics.DpiX,
                graphics.DpiY);
            _calibrationRenderer.Render(graphics, layout, profile, diagnostics);
            args.HasMorePages = false;
        };
        return document;
    }

    /// <summary>
    /// Only a non-blank profile printer name replaces the system default printer. Margins are zero
    /// and OriginAtMargins is false, so drawing coordinates are not shifted by margins. Letter
    /// paper is chosen only when the printer lists it; otherwise the printer's default size stays.
    /// </summary>
    private static PrintDocument Configure(PrinterProfile profile)
    {
        var document = new PrintDocument();
        if (!string.IsNullOrWhiteSpace(profile.PrinterName))
        {
            document.PrinterSettings.PrinterName = profile.PrinterName;
        }

        document.DefaultPageSettings.Landscape = profile.Orientation == PaperOrientation.Landscape;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.OriginAtMargins = false;
        PaperSize? letter = document.PrinterSettings.PaperSizes
            .Cast<PaperSize>()
            .FirstOrDefault(p => p.Kind == PaperKind.Letter);
        if (letter is not null)
        {
            document.DefaultPageSettings.PaperSize = letter;
        }

        return document;
    }
}
