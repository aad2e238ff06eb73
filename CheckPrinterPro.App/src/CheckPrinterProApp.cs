/*
 * Starts the Windows Forms app. Main either runs a release smoke check and exits with its result
 * code, or wires exception logging, lets only the primary instance continue, optionally seeds a
 * demo profile, and runs the main form. The smoke check saves and reloads a profile in a temporary
 * folder, loads the MICR font, renders a one-check preview and builds the main form. It returns 0
 * on success and 1 on any exception.
 */
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Micr;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Core.Validation;
using CheckPrinterPro.Infrastructure.Logging;
using CheckPrinterPro.Infrastructure.Storage;
using CheckPrinterPro.Printing.Fonts;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.App;

static class Program
{
    /// <summary>
    /// Stays null until Main assigns it after the smoke-test branch, so a smoke run never logs.
    /// </summary>
    internal static ITechnicalLogger? _logger;

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // This branch runs before the logger and the single-instance coordinator are created, so a
        // test run writes no log file and does not depend on another running instance.
        if (args.Contains("--release-smoke-test", StringComparer.OrdinalIgnoreCase))
        {
            Environment.ExitCode = ReleaseSmokeVerifier.Run();
            return;
        }
        _logger = new TechnicalFileLogger(Path.Combine(AppDataPaths.Root, "Logs"));
        // With CatchException, UI-thread exceptions go to the ThreadException handler below
        // instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, exception) => HandleUiException(exception.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, exception) => { if (exception.ExceptionObject is Exception failure) _logger.Error("unhandled-domain-exception", failure); };
        // SetObserved marks the task exception as handled after logging it.
        TaskScheduler.UnobservedTaskException += (_, exception) => { _logger.Error("unobserved-task-exception", exception.Exception); exception.SetObserved(); };
        using var coordinator = new SingleInstanceCoordinator();
        // A secondary instance calls SignalPrimary and returns without opening a window.
        if (!coordinator.IsPrimary) { coordinator.SignalPrimary(); return; }
        if (args.Contains("--screenshot-demo-profile", StringComparer.OrdinalIgnoreCase))
        {
            EnsureScreenshotDemoProfile();
        }
        // The form is declared after the coordinator, so it is disposed first when Main returns.
        using var form = new ProductionMainForm();
        coordinator.Attach(form);
        Application.Run(form);
    }

    static void EnsureScreenshotDemoProfile()
    {
        // This creates a clearly fictional local profile only when explicitly requested.
        try
        {
            var repository = new EncryptedBankProfileRepository();
            // Main is synchronous, so the async calls are blocked on. A profile is saved only when
            // none exists with the demo id, so an existing one is not overwritten.
            if (repository.GetAsync(ScreenshotDemoProfile.Id).GetAwaiter().GetResult() is null)
            {
                repository.SaveAsync(ScreenshotDemoProfile.Create()).GetAwaiter().GetResult();
            }
        }
        catch (Exception exception)
        {
            // No account data is logged.
            _logger?.Error("screenshot-demo-profile-create-failed", exception);
            MessageBox.Show("The fictional screenshot demo profile could not be created. No existing profile was changed.",
                "Screenshot demo unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void HandleUiException(Exception exception)
    {
        _logger?.Error("unhandled-ui-exception", exception);
        MessageBox.Show("CheckPrinter Pro encountered an unexpected error. Your saved data was not intentionally changed. You can copy privacy-safe diagnostics from Help.", "Unexpected error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

/// <summary>
/// Exercises the shipped rendering path so the release executable can
/// validate the stored profile round trip, the embedded MICR font, and form
/// creation.
/// </summary>
static class ReleaseSmokeVerifier
{
    public static int Run()
    {
        // The Guid suffix keeps concurrent runs apart. The profile file is written here instead of
        // the location the parameterless repository uses.
        var root = Path.Combine(Path.GetTempPath(), $"CheckPrinterPro-release-smoke-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        try
        {
            // Persist real data through the public repository boundary;
            // only the file itself is isolated by this probe.
            var profile = BankProfile.CreateNew("Release smoke profile") with
            {
                HolderName = "Sample Account",
                AddressLine1 = "1 Test Street",
                CityStateZip = "Testville, NY 10001",
                BankName = "Sample Bank",
                RoutingNumber = "123456780",
                AccountNumber = "01-80-000"
            };
            var repository = new EncryptedBankProfileRepository(Path.Combine(root, "bank-profiles.json"));
            repository.SaveAsync(profile).GetAwaiter().GetResult();
            var restored = repository.GetAsync(profile.Id).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("Release smoke profile could not be loaded.");
            // An ordinal comparison checks that the save and load round trip kept the account
            // number exactly.
            if (!string.Equals(restored.AccountNumber, profile.AccountNumber, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Release smoke profile did not preserve the account number.");
            }

            using var fonts = new MicrFontLoader();
            // Checks that the loaded family name matches the expected constant, which confirms the
            // embedded font was picked up.
            if (!string.Equals(fonts.FamilyName, MicrFontLoader.ExpectedFamilyName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Embedded MICR font did not load.");
            }
            var renderer = new CheckRenderer(new LegacyCompatibleMicrEncoder(), fonts);
            var document = new CheckDocument(
                restored.ToCheckAccount(),
                new CheckPayee("Sample Payee"),
                new CheckAmount(10.25m),
                new CheckNumber(restored.NextCheckNumber),
                DateOnly.FromDateTime(DateTime.Today),
                "Smoke test",
                new CheckImageOptions(),
                CheckSheetPosition.Top);
            // Renders a sheet holding one document with the default layout and printer profile at
            // 96 dpi. A non-positive width or height counts as failure.
            using var preview = renderer.RenderBitmap(
                new CheckSheet(new[] { document }),
                BuiltInCheckLayouts.Default,
                PrinterProfile.Default,
                dpi: 96);
            if (preview.Width <= 0 || preview.Height <= 0)
            {
                throw new InvalidOperationException("Release preview was empty.");
            }
            // Only construction is tested. The form is disposed without being shown.
            using var form = new ProductionMainForm();
            return 0;
        }
        catch (Exception)
        {
            // No account detail is written to stdout/stderr.
            return 1;
        }
        finally
        {
            // Cleanup errors are swallowed, so a locked temporary file cannot change the exit code
            // already chosen.
            try { Directory.Delete(root, recursive: true); }
            catch (Exception) { }
        }
    }
}
