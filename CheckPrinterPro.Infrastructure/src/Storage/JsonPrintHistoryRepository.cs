/*
 * Persists the print history as one versioned JSON document, with all access serialized through a
 * single semaphore so reads and read-modify-write cycles of one instance never interleave. Every
 * change reads the whole file, applies a callback to the list, sorts by timestamp descending,
 * trims to the limit and writes the document back through AtomicJsonFile. Reads fail rather than
 * return an empty list when the file is malformed or has another format version.
 */
using System.Text.Json;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Infrastructure.Storage;

/// <summary>
/// Keeps the 250 most recent print attempts in print-history.v1.json, newest first, in the shape a
/// portable backup restore writes.
/// </summary>
public sealed class JsonPrintHistoryRepository : IPrintHistoryRepository
{
    private const int StorageFormatVersion = 1;
    /// <summary>
    /// Applied on every write, so adding the 251st activity drops the oldest one; reads never trim.
    /// </summary>
    private const int MaximumActivities = 250;
    private const int MaximumNoteLength = 240;
    /// <summary>
    /// Serializes only the callers of this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _storagePath;

    public JsonPrintHistoryRepository(string? storagePath = null)
    {
        _storagePath = storagePath ?? AppDataPaths.PrintHistory;
    }

    public async Task<IReadOnlyList<PrintActivity>> GetRecentAsync(int count, CancellationToken cancellationToken = default)
    {
        // A count of zero returns an empty array; a count above the stored total returns
        // everything, newest first.
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (await ReadAsync(cancellationToken).ConfigureAwait(false)).Take(count).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task AddAsync(PrintActivity activity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(activity);
        // The new activity is appended unsorted, and UpdateAsync sorts it into place; if 250 newer
        // activities already exist, it is dropped by the same write.
        return UpdateAsync(activities => activities.Add(activity), cancellationToken);
    }

    /// <summary>
    /// Changes only the recovery status and note of one activity; its check numbers and result stay
    /// as recorded. A note over 240 characters is refused, as a backup would refuse it.
    /// </summary>
    public Task UpdateRecoveryAsync(
        Guid activityId,
        PrintRecoveryStatus status,
        string? note,
        CancellationToken cancellationToken = default)
    {
        // Rejects values cast from integers that match no declared member.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }
        // Blank notes become null and others are trimmed before the length check, so "  abc  " is
        // stored as "abc" and 240 characters with surrounding spaces are accepted.
        note = string.IsNullOrWhiteSpace(note) ? null : note!.Trim();
        if (note?.Length > MaximumNoteLength)
        {
            throw new ArgumentException($"The recovery note must be {MaximumNoteLength} characters or fewer.", nameof(note));
        }
        return UpdateAsync(activities =>
        {
            // The lookup runs inside the gate on freshly read data; an unknown id throws before
            // anything is written, so the file stays as it was.
            int index = activities.FindIndex(x => x.Id == activityId);
            if (index < 0)
            {
                throw new KeyNotFoundException("The print activity was not found.");
            }
            // The with expression copies the record and changes only the two recovery fields.
            activities[index] = activities[index] with { RecoveryStatus = status, RecoveryNote = note };
        }, cancellationToken);
    }

    private async Task UpdateAsync(Action<List<PrintActivity>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var activities = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // An exception from the callback skips the write below, and finally still releases the
            // gate.
            change(activities);
            var kept = activities
                .OrderByDescending(static x => x.Timestamp)
                .Take(MaximumActivities)
                .ToList();
            await AtomicJsonFile.WriteAsync(
                    _storagePath,
                    new HistoryDocument(StorageFormatVersion, kept),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the stored activities newest first; a missing file is an empty history.
    /// </summary>
    private async Task<List<PrintActivity>> ReadAsync(CancellationToken cancellationToken)
    {
        HistoryDocument? document;
        try
        {
            document = await AtomicJsonFile.ReadAsync<HistoryDocument>(_storagePath, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            // Surfaced rather than treated as empty, so the next write cannot overwrite unreadable data.
            throw new InvalidDataException("The print history file is malformed. It was not changed.", exception);
        }
        if (document is null) return [];
        if (document.Version != StorageFormatVersion)
        {
            throw new NotSupportedException($"Print history storage format {document.Version} is not supported.");
        }
        // A null Activities list reads as empty; sorting here gives callers newest-first order
        // even if the file was written in another order.
        return (document.Activities ?? []).OrderByDescending(static x => x.Timestamp).ToList();
    }

    private sealed record HistoryDocument(int Version, List<PrintActivity>? Activities);
}
