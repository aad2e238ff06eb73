/*
 * Keeps all bank profiles in one container file that holds a format version and a list of entries.
 * Each entry is a profile ID plus a Base64 string of that profile's JSON after it has passed
 * through the protector. Every public method first takes the single-slot gate. Reads go through
 * ReadProfilesAsync, which decodes, unprotects, deserializes and checks each entry. Save and
 * delete read the whole list, change it in memory and rewrite every entry through
 * WriteProfilesAsync, so the two private helpers must only run while the gate is held.
 */
using System.Text.Json;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Infrastructure.Security;

namespace CheckPrinterPro.Infrastructure.Storage;

/// <summary>
/// Stores bank profiles in a single local container. Each profile's sensitive
/// JSON payload is independently protected; this class never logs profile
/// details.
/// </summary>
public sealed class EncryptedBankProfileRepository : IBankProfileRepository
{
    private const int StorageFormatVersion = 1;
    /// <summary>
    /// The count of one lets a single read or read-modify-write cycle on this instance run at a
    /// time, so two concurrent saves cannot both read the old list and overwrite each other's
    /// change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILocalDataProtector _protector;

    public EncryptedBankProfileRepository(
        string? storagePath = null,
        ILocalDataProtector? protector = null)
    {
        _protector = protector ?? new WindowsDpapiProtector(
            "CheckPrinterPro.BankProfile.v1");
        StoragePath = storagePath ?? AppDataPaths.BankProfiles;
    }

    public string StoragePath { get; }

    public async Task<IReadOnlyList<BankProfile>> GetAllAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadProfilesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<BankProfile?> GetAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // The whole container is decrypted and searched in memory, and the result is null when no
        // entry has the ID. The gate is taken inside GetAllAsync, so it is not taken again here.
        return (await GetAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(x => x.Id == id);
    }

    public async Task SaveAsync(
        BankProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate, so an invalid profile fails without waiting on other
        // callers or reading the file.
        profile.Validate();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // ToList copies the sorted read-only array into a list that can be edited.
            var profiles = (await ReadProfilesAsync(cancellationToken)
                .ConfigureAwait(false)).ToList();
            // This is an upsert. A profile whose ID already exists is replaced in place, and a new
            // one is appended. Order is applied only on read, so the file keeps the list's order.
            var index = profiles.FindIndex(x => x.Id == profile.Id);
            if (index >= 0) profiles[index] = profile;
            else profiles.Add(profile);
            await WriteProfilesAsync(profiles, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profiles = (await ReadProfilesAsync(cancellationToken)
                .ConfigureAwait(false)).ToList();
            // An unknown ID removes nothing, but the unchanged list is still rewritten.
            profiles.RemoveAll(x => x.Id == id);
            await WriteProfilesAsync(profiles, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyList<BankProfile>> ReadProfilesAsync(
        CancellationToken cancellationToken)
    {
        ProfileDocument container;
        try
        {
            // A null read becomes an empty version-1 document, so an empty store yields an empty
            // list instead of an error.
            container = await AtomicJsonFile.ReadAsync<ProfileDocument>(
                    StoragePath, cancellationToken)
                .ConfigureAwait(false) ?? new ProfileDocument(
                    StorageFormatVersion, []);
        }
        catch (JsonException exception)
        {
            // The read path never writes, so the container is indeed untouched when parsing fails.
            throw new InvalidDataException(
                "The encrypted profile container is malformed. It was not changed.",
                exception);
        }
        // Any version other than 1 is rejected, older ones as well as newer ones.
        if (container.FormatVersion != StorageFormatVersion)
        {
            throw new NotSupportedException(
                $"Bank profile storage format {container.FormatVersion} is not supported.");
        }
        // The first entry that fails aborts the whole read. Because save and delete read first,
        // one bad entry also blocks every write.
        var decrypted = new List<BankProfile>(container.Profiles.Count);
        foreach (var entry in container.Profiles)
        {
            try
            {
                var protectedData = Convert.FromBase64String(
                    entry.ProtectedPayload);
                var json = _protector.Unprotect(protectedData);
                var profile = JsonSerializer.Deserialize<BankProfile>(
                    json,
                    AtomicJsonFile.Options)
                    ?? throw new InvalidDataException(
                        "The decrypted profile was empty.");
                // The ID check ties each decrypted payload to the entry ID it was stored under, so
                // a payload moved under another entry's ID is refused.
                if (profile.Id != entry.Id)
                    throw new InvalidDataException(
                        "The encrypted profile ID does not match its container.");
                decrypted.Add(profile);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure except cancellation is wrapped with the entry's ID, including bad
                // Base64 from Convert. Cancellation propagates unwrapped.
                throw new ProfileDecryptionException(entry.Id, exception);
            }
        }
        // Profiles are sorted by display name using the current culture and ignoring case, so
        // "alpha" comes before "Beta".
        return decrypted
            .OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private async Task WriteProfilesAsync(
        IReadOnlyList<BankProfile> profiles,
        CancellationToken cancellationToken)
    {
        // Each profile is serialized and protected on its own, and the entries are written in list
        // order.
        var entries = profiles.Select(profile =>
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(profile, AtomicJsonFile.Options);
            var protectedData = _protector.Protect(json);
            return new ProfileEntry(profile.Id, Convert.ToBase64String(protectedData));
        }).ToList();
        await AtomicJsonFile.WriteAsync(
                StoragePath,
                new ProfileDocument(StorageFormatVersion, entries),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private sealed record ProfileDocument(
        int FormatVersion,
        List<ProfileEntry> Profiles);

    private sealed record ProfileEntry(Guid Id, string ProtectedPayload);
}
