using System.Drawing.Printing;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Printing;

/// <summary>
/// Submits print documents after the licence gate.
/// </summary>
public interface IPrintJobCoordinator
{
    PrintJobResult NotStarted();
    PrintJobResult UserCancelled();
    Task<PrintJobResult> SubmitAsync(PrintDocument document, PrintOutputKind outputKind, CancellationToken cancellationToken = default);
}

/// <summary>
/// Lists the installed printers.
/// </summary>
public interface IPrinterDiscoveryService
{
    PrinterInventory GetInventory();
    bool IsInstalled(string printerName);
}
