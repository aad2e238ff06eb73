// Temporary stand-ins for types other helpers are writing concurrently, matching their contracts, so
// the App compiles until the real ones are merged. Delete each one as it lands on main.
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Infrastructure.Backup;
using CheckPrinterPro.Printing.Calibration;
using CheckPrinterPro.Printing.Printing;

namespace CheckPrinterPro.Infrastructure.Storage
{
    /// <summary>Stand-in: copies images into the Assets folder.</summary>
    public sealed class ProfileAssetStore(string? directory = null) : IProfileAssetStore
    {
        private readonly string _directory = directory ?? AppDataPaths.Assets;
        public async Task<string> ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
        {
            Directory.CreateDirectory(_directory);
            var id = $"{Guid.NewGuid():N}{Path.GetExtension(sourcePath).ToLowerInvariant()}";
            using (var source = File.OpenRead(sourcePath))
            using (var target = File.Create(Path.Combine(_directory, id))) await source.CopyToAsync(target);
            return id;
        }
        public string ResolvePath(string assetId) => Path.Combine(_directory, Path.GetFileName(assetId));
    }

    /// <summary>Stand-in: keeps printer profiles in memory.</summary>
    public sealed class JsonPrinterProfileStore(string? storagePath = null) : IPrinterProfileStore
    {
        private readonly List<PrinterProfile> _profiles = [];
        public string StoragePath { get; } = storagePath ?? AppDataPaths.PrinterProfiles;
        public Task<IReadOnlyList<PrinterProfile>> GetAllAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<PrinterProfile>>(_profiles.ToArray());
        public Task<PrinterProfile?> GetAsync(string printerName, CancellationToken cancellationToken = default) => Task.FromResult<PrinterProfile?>(_profiles.FirstOrDefault(p => p.PrinterName == printerName));
        public Task SaveAsync(PrinterProfile profile, CancellationToken cancellationToken = default) { _profiles.RemoveAll(p => p.PrinterName == profile.PrinterName); _profiles.Add(profile); return Task.CompletedTask; }
    }

    /// <summary>Stand-in: keeps print history in memory, newest first.</summary>
    public sealed class JsonPrintHistoryRepository(string? storagePath = null) : IPrintHistoryRepository
    {
        private readonly List<PrintActivity> _activities = [];
        public string StoragePath { get; } = storagePath ?? AppDataPaths.PrintHistory;
        public Task<IReadOnlyList<PrintActivity>> GetRecentAsync(int count, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<PrintActivity>>(_activities.Take(count).ToArray());
        public Task AddAsync(PrintActivity activity, CancellationToken cancellationToken = default) { _activities.Insert(0, activity); return Task.CompletedTask; }
        public Task UpdateRecoveryAsync(Guid activityId, PrintRecoveryStatus status, string? note, CancellationToken cancellationToken = default)
        {
            var index = _activities.FindIndex(a => a.Id == activityId);
            if (index >= 0) _activities[index] = _activities[index] with { RecoveryStatus = status, RecoveryNote = note };
            return Task.CompletedTask;
        }
    }
}

namespace CheckPrinterPro.Infrastructure.Logging
{
    /// <summary>Stand-in: writes nothing.</summary>
    public sealed class TechnicalFileLogger(string logDirectory) : ITechnicalLogger
    {
        public string LogDirectory { get; } = logDirectory;
        public string LastErrorCode { get; private set; } = "";
        public void Information(string eventName, IReadOnlyDictionary<string, object?>? properties = null) { }
        public void Error(string eventName, Exception exception, IReadOnlyDictionary<string, object?>? properties = null) => LastErrorCode = eventName;
    }
}

namespace CheckPrinterPro.Infrastructure.Updates
{
    /// <summary>Stand-in: never reaches a server.</summary>
    public sealed class ApplicationUpdateChecker(System.Net.Http.HttpClient httpClient, string? manifestUrl = null) : IApplicationUpdateChecker
    {
        public System.Net.Http.HttpClient HttpClient { get; } = httpClient;
        public string? ManifestUrl { get; } = manifestUrl;
        public Task<UpdateCheckResult> CheckAsync(string installedVersion, CancellationToken cancellationToken = default) =>
            Task.FromResult(new UpdateCheckResult(UpdateCheckStatus.UnableToCheck, "Update checks are not available in this build."));
    }
}

namespace CheckPrinterPro.App
{
    /// <summary>Stand-in: returns the printer it was given.</summary>
    public sealed class PrinterCalibrationForm(IPrinterDiscoveryService printers, IPrinterProfileStore printerProfiles, PrintDocumentFactory documents, IPrintJobCoordinator printJobs, CalibrationPageRenderer calibrationRenderer, CheckLayout layout, CheckSheet diagnosticSheet, string? selectedPrinterName) : CheckPrinterProForm
    {
        public string? SelectedPrinterName { get; } = selectedPrinterName;
        public object[] Parts { get; } = [printers, printerProfiles, documents, printJobs, calibrationRenderer, layout, diagnosticSheet];
    }

    /// <summary>Stand-in: restores nothing.</summary>
    public sealed class BackupRestoreForm(PortableBackupService backups, IApplicationSettingsStore settingsStore) : CheckPrinterProForm
    {
        public bool Restored => false;
        public object[] Parts { get; } = [backups, settingsStore];
    }

    /// <summary>Stand-in: shows nothing.</summary>
    public sealed class LicenseForm(ILicenseService licenseService) : CheckPrinterProForm
    {
        public ILicenseService LicenseService { get; } = licenseService;
    }
}
