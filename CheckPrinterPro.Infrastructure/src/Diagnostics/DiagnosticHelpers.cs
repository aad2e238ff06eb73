/*
 * Renders a plain-text diagnostics report, one labelled field per line, from caller-supplied state
 * plus the runtime, OS version and process architecture read from the current process at call
 * time.
 */
namespace CheckPrinterPro.Infrastructure.Diagnostics;

/// <summary>
/// Values are printed as given; Build adds no checks or formatting beyond the labels.
/// </summary>
public sealed record DiagnosticsContext(
    string ApplicationVersion,
    string SelectedPrinterName,
    int PrinterCalibrationVersion,
    int LayoutFormatVersion,
    int LayoutRevision,
    bool ProfileDataLoaded,
    int ProfileCount,
    int AssetCount,
    string ApplicationDataPath,
    string LastTechnicalErrorCode);

public static class DiagnosticsSummaryBuilder
{
    /// <summary>
    /// A null printer name or error code prints as (none); any other null string leaves its line
    /// ending right after the label.
    /// </summary>
    public static string Build(DiagnosticsContext context) => string.Join(
        Environment.NewLine,
        "CheckPrinter Pro diagnostics",
        "Application version: " + context.ApplicationVersion,
        ".NET runtime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
        "Windows: " + Environment.OSVersion.VersionString,
        $"Process architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}",
        "Selected printer: " + (context.SelectedPrinterName ?? "(none)"),
        $"Printer calibration version: {context.PrinterCalibrationVersion}",
        $"Layout format/revision: {context.LayoutFormatVersion}/{context.LayoutRevision}",
        $"Profile data loaded: {context.ProfileDataLoaded}",
        $"Profile count: {context.ProfileCount}",
        $"Managed asset count: {context.AssetCount}",
        "Application data path: " + context.ApplicationDataPath,
        "Last technical error code: " + (context.LastTechnicalErrorCode ?? "(none)"));
}
