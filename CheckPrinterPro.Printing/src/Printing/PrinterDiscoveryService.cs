/*
 * Lists installed printers, sorted case-insensitively in the current culture, and reports the
 * system default only when that name appears in the list, compared ordinally without regard to
 * case.
 */
using System.Drawing.Printing;

namespace CheckPrinterPro.Printing.Printing;

public sealed record PrinterInventory(IReadOnlyList<string> InstalledPrinters, string? WindowsDefaultPrinter);

public sealed class PrinterDiscoveryService : IPrinterDiscoveryService
{
    public PrinterInventory GetInventory()
    {
        var installed = PrinterSettings.InstalledPrinters
            .Cast<string>()
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var defaultPrinter = new PrinterSettings().PrinterName;
        return new PrinterInventory(
            installed,
            installed.Contains(defaultPrinter, StringComparer.OrdinalIgnoreCase) ? defaultPrinter : null);
    }

    /// <summary>
    /// Matching ignores case, so a name that differs only in letter case still counts as installed.
    /// </summary>
    public bool IsInstalled(string printerName)
        => PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName, StringComparer.OrdinalIgnoreCase);
}
