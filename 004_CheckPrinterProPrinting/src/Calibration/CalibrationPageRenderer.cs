using System.Drawing;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Calibration;

/// <summary>
/// Draws the page a printer is calibrated with.
/// </summary>
public sealed class CalibrationPageRenderer
{
    public void Render(Graphics graphics, CheckLayout layout, PrinterProfile profile, PrinterDiagnosticData diagnostics)
        => throw new NotImplementedException();
}
