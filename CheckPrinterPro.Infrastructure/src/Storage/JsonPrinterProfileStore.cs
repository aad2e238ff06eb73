/*
 * Persists printer calibration profiles as one versioned JSON document, with every read and write
 * taken under one semaphore. Saving checks the profile, reads the current list, removes every
 * entry whose printer name matches ignoring case, appends the new one and writes the whole
 * document through AtomicJsonFile. Lookups read the full file and return the first match. A
 * malformed file or another format version is reported as an error, and the file is not rewritten.
 */
using System.Text.Json;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Infrastructure.Storage;

/// <summary>
/// Stores one calibration profile per printer name (compared ignoring case) in
/// printer-profiles.v1.json, in the shape a portable backup restore writes.
/// </summary>
public sealed class JsonPrinterProfileStore : IPrinterProfileStore
{
    private const int StorageFormatVersion = 1;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _storagePath;

    public JsonPrinterProfileStore(string? storagePath = null)
    {
        _storagePath = storagePath ?? AppDataPaths.PrinterProfiles;
    }

    public async Task<IReadOnlyList<PrinterProfile>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes the gate through GetAllAsync, not directly; a null printerName matches only a stored
    /// profile whose name is also null, and SaveAsync never stores such a profile.
    /// </summary>
    public async Task<PrinterProfile?> GetAsync(string printerName, CancellationToken cancellationToken = default) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(x => string.Equals(x.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Replaces the stored profile of the same printer name, otherwise appends; refuses what a
    /// backup would refuse (no printer name, a newer calibration version).
    /// </summary>
    public async Task SaveAsync(PrinterProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Older calibration versions are accepted; only a version above
        // PrinterProfile.CurrentCalibrationVersion is refused.
        if (string.IsNullOrWhiteSpace(profile.PrinterName) ||
            profile.CalibrationVersion > PrinterProfile.CurrentCalibrationVersion)
        {
            throw new ArgumentException("The printer profile has no printer name or an unsupported calibration version.", nameof(profile));
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profiles = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Also removes entries that differ only in case, e.g. "HP Laser" and "hp laser", so
            // exactly one profile per name remains after the save.
            profiles.RemoveAll(x => string.Equals(x.PrinterName, profile.PrinterName, StringComparison.OrdinalIgnoreCase));
            // The saved profile always goes to the end of the list, so replacing a printer's
            // profile changes its position.
            profiles.Add(profile);
            await AtomicJsonFile.WriteAsync(
                    _storagePath,
                    new PrinterProfileDocument(StorageFormatVersion, profiles),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<PrinterProfile>> ReadAsync(CancellationToken cancellationToken)
    {
        PrinterProfileDocument? document;
        try
        {
            document = await AtomicJsonFile.ReadAsync<PrinterProfileDocument>(_storagePath, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            // Surfaced rather than treated as empty, so the next save cannot overwrite unreadable data.
            throw new InvalidDataException("The printer profile file is malformed. It was not changed.", exception);
        }
        if (document is null) return [];
        if (document.Version != StorageFormatVersion)
        {
            throw new NotSupportedException($"Printer profile storage format {document.Version} is not supported.");
        }
        // ToList copies the deserialized list; a null Profiles list reads as empty.
        return document.Profiles?.ToList() ?? [];
    }

    private sealed record PrinterProfileDocument(int Version, List<PrinterProfile>? Profiles);
}
