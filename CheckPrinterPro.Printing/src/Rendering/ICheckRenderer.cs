using System.Drawing;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Draws a sheet of checks onto any graphics surface: a printer page or a preview bitmap.
/// </summary>
public interface ICheckRenderer
{
    void RenderSheet(Graphics graphics, CheckSheet sheet, CheckLayout layout, PrinterProfile printerProfile, CheckRenderOptions? options = null);
}

/// <summary>
/// Form graphics drawn on every check, filled or blank.
/// </summary>
public enum CheckStructuralElement
{
    DateLine,
    PayeeLine,
    NumericAmountBox,
    WrittenAmountLine,
    MemoLine,
    SignatureLine
}
