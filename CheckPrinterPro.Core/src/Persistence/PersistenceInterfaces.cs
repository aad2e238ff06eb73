/*
 * Declares the storage contracts the core works against: bank profiles keyed by Guid, application
 * settings loaded and saved whole, calibration profiles keyed by printer name, the print history
 * with its recovery status, managed image assets, and inspection of a legacy data folder. Every
 * member except ResolvePath is asynchronous and cancellable.
 */
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;

namespace CheckPrinterPro.Core.Persistence;

public interface IBankProfileRepository
{
    Task<IReadOnlyList<BankProfile>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<BankProfile?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(BankProfile profile, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

public interface IApplicationSettingsStore
{
    Task<ApplicationSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// One calibration profile per printer name.
/// </summary>
public interface IPrinterProfileStore
{
    Task<IReadOnlyList<PrinterProfile>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<PrinterProfile?> GetAsync(string printerName, CancellationToken cancellationToken = default);
    Task SaveAsync(PrinterProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// Recent print attempts, newest first.
/// </summary>
public interface IPrintHistoryRepository
{
    Task<IReadOnlyList<PrintActivity>> GetRecentAsync(int count, CancellationToken cancellationToken = default);
    Task AddAsync(PrintActivity activity, CancellationToken cancellationToken = default);
    /// <summary>
    /// Changes the recovery status and optional note of one recorded attempt, found by its Guid.
    /// </summary>
    Task UpdateRecoveryAsync(Guid activityId, PrintRecoveryStatus status, string? note, CancellationToken cancellationToken = default);
}

/// <summary>
/// Copies operator images into managed storage and maps their ids back to files.
/// </summary>
public interface IProfileAssetStore
{
    Task<string> ImportAsync(string sourcePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an id as returned by ImportAsync and is the only synchronous member of these
    /// contracts.
    /// </summary>
    string ResolvePath(string assetId);
}

public interface ILegacyDataImporter
{
    /// <summary>
    /// Returns a plan for the given legacy folder; no contract shown here performs the import
    /// itself.
    /// </summary>
    Task<LegacyImportPlan> InspectAsync(string legacyRoot, CancellationToken cancellationToken = default);
}
