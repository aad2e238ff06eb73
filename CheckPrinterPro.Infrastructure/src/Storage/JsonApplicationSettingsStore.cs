/*
 * Loads and saves application settings as one JSON document that wraps a format version around the
 * settings. A semaphore lets only one load or save run at a time. Loading turns malformed JSON,
 * invalid data or an unsupported version into the default settings and sets
 * UsedFallbackOnLastLoad. A null read also returns the defaults but leaves the flag false.
 */
using System.Text.Json;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Profiles;

namespace CheckPrinterPro.Infrastructure.Storage;

public sealed class JsonApplicationSettingsStore : IApplicationSettingsStore
{
    private const int StorageFormatVersion = 1;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonApplicationSettingsStore(string? storagePath = null)
    {
        StoragePath = storagePath ?? AppDataPaths.Settings;
    }

    public string StoragePath { get; }

    /// <summary>
    /// This is reset at the start of each load, so it only describes the most recent call.
    /// </summary>
    public bool UsedFallbackOnLastLoad { get; private set; }

    public async Task<ApplicationSettings> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            UsedFallbackOnLastLoad = false;
            try
            {
                var document = await AtomicJsonFile.ReadAsync<SettingsDocument>(
                        StoragePath, cancellationToken)
                    .ConfigureAwait(false);
                // Nothing stored counts as a normal default, not a fallback, so the flag stays
                // false.
                if (document is null) return ApplicationSettings.Default;
                if (document.FormatVersion != StorageFormatVersion)
                {
                    throw new NotSupportedException(
                        $"Settings format {document.FormatVersion} is not supported.");
                }
                // A failure in Validate becomes a fallback only if it throws one of the three
                // caught exception types.
                var settings = document.Settings.Normalize();
                settings.Validate();
                return settings;
            }
            catch (Exception exception) when (
                exception is JsonException or InvalidDataException
                    or NotSupportedException)
            {
                // I/O errors and cancellation are not caught. They propagate, and the flag stays
                // false.
                UsedFallbackOnLastLoad = true;
                return ApplicationSettings.Default;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        ApplicationSettings settings,
        CancellationToken cancellationToken = default)
    {
        // The settings are checked before the gate, so invalid settings never wait on other
        // callers or reach the file.
        settings.Validate();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AtomicJsonFile.WriteAsync(
                    StoragePath,
                    new SettingsDocument(StorageFormatVersion, settings),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed record SettingsDocument(
        int FormatVersion,
        ApplicationSettings Settings);
}
