/*
 * Top-level entry point. It initializes Windows Forms and the Avalonia printing runtime, sends
 * unhandled exceptions to a single error box that then ends the process with exit code 1, and runs
 * MainForm on the message loop.
 */
using CheckPrinterPro.App;
using CheckPrinterPro.Core.Commands;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Checks;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Infrastructure.Licensing;
using CheckPrinterPro.Infrastructure.Settings;
using CheckPrinterPro.Infrastructure.Storage;
using CheckPrinterPro.Printing.Avalonia;

ApplicationConfiguration.Initialize();
AvaloniaRuntime.EnsureInitialized();
// ThreadException catches exceptions from UI-thread callbacks. UnhandledException catches the
// rest, and the fallback covers thrown objects that are not Exception instances.
Application.ThreadException += (_, eventArgs) => ShowFriendlyError(eventArgs.Exception);
AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) => ShowFriendlyError(eventArgs.ExceptionObject as Exception ?? new InvalidOperationException("An unexpected error occurred."));
Application.Run(new MainForm());

static void ShowFriendlyError(Exception exception)
{
    MessageBox.Show("CheckPrinter Pro encountered a problem.\n\n" + exception.Message, "CheckPrinter Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
    // Exiting right after the message box means the run never continues past an unhandled error.
    Environment.Exit(1);
}
