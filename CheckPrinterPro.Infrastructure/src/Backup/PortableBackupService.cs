/*
 * Builds password-encrypted backup files from the stored bank profiles, settings, printer
 * profiles, layouts, recent print history and referenced image assets, and restores them.
 * CreateAsync captures the current data, validates it, serializes it to JSON and writes the
 * encrypted envelope. InspectAsync and RestoreAsync both go through ReadAndValidateAsync, which
 * checks the file size, decrypts and applies the same ValidatePayload rules. RestoreAsync then
 * merges the backup with current data or replaces it, writes the result into a fresh staging
 * directory under the application data root, takes a recovery snapshot and only then commits the
 * staged directory. Decrypted plaintext buffers are zeroed once they are no longer needed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Infrastructure.Storage;

namespace CheckPrinterPro.Infrastructure.Backup;

/// <summary>
/// Creates, inspects and safely restores authenticated v1 portable backups.
/// </summary>
public sealed class PortableBackupService
{
    /// <summary>
    /// Only payloads whose PayloadVersion equals this value pass ValidatePayload, both when writing
    /// a backup and when reading one.
    /// </summary>
    private const int PayloadVersion = 1;
    /// <summary>
    /// Upper bound of 300 * 1024 * 1024 bytes, applied both to the backup file size on read and to
    /// the running total of asset bytes inside a payload.
    /// </summary>
    private const long MaximumArchiveBytes = 300L * 1024 * 1024;
    /// <summary>
    /// Per-asset limit of 10 * 1024 * 1024 bytes, checked on asset files read from disk and on
    /// assets carried inside a payload.
    /// </summary>
    private const long MaximumAssetBytes = 10L * 1024 * 1024;

    private readonly IBankProfileRepository _bankProfiles;
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IPrinterProfileStore _printerProfiles;
    private readonly IPrintHistoryRepository _printHistory;
    private readonly IProfileAssetStore _assets;
    /// <summary>
    /// Folder whose top-level *.json files are read as layouts when capturing a backup and when
    /// merging on restore.
    /// </summary>
    private readonly string _layoutsDirectory;
    /// <summary>
    /// Root under which the staging directory is created; it is also the root handed to the
    /// recovery snapshot and the target of the commit.
    /// </summary>
    private readonly string _applicationDataRoot;

    public PortableBackupService(
        IBankProfileRepository bankProfiles,
        IApplicationSettingsStore settingsStore,
        IPrinterProfileStore printerProfiles,
        IPrintHistoryRepository printHistory,
        IProfileAssetStore assets,
        string layoutsDirectory,
        string applicationDataRoot)
    {
        _bankProfiles = bankProfiles;
        _settingsStore = settingsStore;
        _printerProfiles = printerProfiles;
        _printHistory = printHistory;
        _assets = assets;
        _layoutsDirectory = layoutsDirectory;
        _applicationDataRoot = applicationDataRoot;
    }

    /// <summary>
    /// Validates the captured data before anything is encrypted, so a backup that would fail the
    /// read-side checks is never written. The encrypted envelope is then written atomically.
    /// Returns counts from the payload together with the version and time from the new envelope
    /// header.
    /// </summary>
    public async Task<BackupSummary> CreateAsync(
        string destinationPath,
        string password,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var payload = await CaptureAsync(cancellationToken).ConfigureAwait(false);
        ValidatePayload(payload);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(payload, AtomicJsonFile.Options);
        try
        {
            var createdAtUtc = DateTimeOffset.UtcNow;
            var envelope = PortableBackupCryptography.Encrypt(plaintext, password, createdAtUtc);

            await AtomicJsonFile.WriteAsync(destinationPath, envelope, cancellationToken)
                .ConfigureAwait(false);

            return Summary(payload, envelope.Header);
        }
        finally
        {
            // Zeroes the serialized plaintext whether encryption and the write succeed or throw.
            // The buffer exists only once serialization has succeeded, which is why it is created
            // before the try.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Decrypts and fully validates a backup without changing any stored data, returning the same
    /// summary shape that CreateAsync returns.
    /// </summary>
    public async Task<BackupSummary> InspectAsync(
        string backupPath,
        string password,
        CancellationToken cancellationToken = default)
    {
        var (payload, header) = await ReadAndValidateAsync(backupPath, password, cancellationToken)
            .ConfigureAwait(false);
        return Summary(payload, header);
    }

    /// <summary>
    /// Merge mode loads the current data and combines it with the backup. ReplaceCurrentData uses
    /// empty current collections, so only backup data ends up staged. The live data directory is
    /// not touched by this method until the staging is written and a recovery snapshot exists.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(
        string backupPath,
        string password,
        RestoreOptions options,
        CancellationToken cancellationToken = default)
    {
        var (backup, _) = await ReadAndValidateAsync(backupPath, password, cancellationToken)
            .ConfigureAwait(false);

        var currentProfiles = options.Mode == RestoreMode.Merge
            ? await _bankProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false)
            : Array.Empty<BankProfile>();
        // In Merge mode the stored settings are kept and the backup's settings are not applied;
        // only ReplaceCurrentData stages the backup's settings.
        var currentSettings = options.Mode == RestoreMode.Merge
            ? await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false)
            : backup.Settings;
        var currentPrinterProfiles = options.Mode == RestoreMode.Merge
            ? await _printerProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false)
            : Array.Empty<PrinterProfile>();
        var currentHistory = options.Mode == RestoreMode.Merge
            ? await _printHistory.GetRecentAsync(250, cancellationToken).ConfigureAwait(false)
            : Array.Empty<PrintActivity>();
        var currentLayouts = options.Mode == RestoreMode.Merge
            ? await LoadLayoutsAsync(_layoutsDirectory, cancellationToken).ConfigureAwait(false)
            : Array.Empty<CheckLayout>();
        // Current assets are loaded only for the ids that current profiles reference, keyed
        // case-insensitively to match how backup asset ids are compared.
        Dictionary<string, BackupAsset> currentAssets = options.Mode == RestoreMode.Merge
            ? await LoadAssetsAsync(currentProfiles, cancellationToken).ConfigureAwait(false)
            : new Dictionary<string, BackupAsset>(StringComparer.OrdinalIgnoreCase);

        // Assets are merged before profiles because MergeAssets may give a colliding backup asset
        // a new id. It rewrites the backup profiles' asset ids to match before MergeProfiles sees
        // them.
        var (restoredProfiles, assetMap) = MergeAssets(backup.Profiles, backup.Assets, currentAssets, options.Mode);
        var finalProfiles = MergeProfiles(currentProfiles, restoredProfiles, options);
        var finalPrinterProfiles = MergePrinterProfiles(currentPrinterProfiles, backup.PrinterProfiles, options.Mode);
        var finalLayouts = MergeLayouts(currentLayouts, backup.Layouts, options);
        var finalHistory = MergeHistory(currentHistory, backup.PrintHistory, options.Mode);
        // Only assets referenced by the final profile set are staged; assets of backup profiles
        // dropped by a KeepExisting conflict, or current assets no longer referenced, are left out
        // of the restored data.
        var referencedAssets = finalProfiles.SelectMany(static x => x.ReferencedAssetIds)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var finalAssets = assetMap
            .Where(x => referencedAssets.Contains(x.Key))
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

        // A new GUID in the folder name gives each restore its own staging directory, so a
        // leftover staging folder is not reused.
        string stagingRoot = Path.Combine(
            _applicationDataRoot,
            ".restore-staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        try
        {
            await WriteStageAsync(
                    stagingRoot,
                    finalProfiles,
                    currentSettings,
                    finalPrinterProfiles,
                    finalLayouts,
                    finalHistory,
                    finalAssets.Values,
                    cancellationToken)
                .ConfigureAwait(false);

            // The recovery snapshot is taken after staging has succeeded and before commit, and
            // its path is returned in the result.
            string recoveryPath = await new LocalRecoverySnapshotService(
                    _applicationDataRoot,
                    3)
                .CreateAsync(cancellationToken)
                .ConfigureAwait(false);
            // Last cancellation check in this method; once Commit starts, the token is not passed
            // on.
            cancellationToken.ThrowIfCancellationRequested();
            RestoreTransaction.Commit(stagingRoot, _applicationDataRoot);

            return new RestoreResult(
                finalProfiles.Count,
                finalAssets.Count,
                finalPrinterProfiles.Count,
                finalLayouts.Count,
                recoveryPath);
        }
        finally
        {
            // Removes the staging directory on every exit path, whether staging, snapshot or
            // commit threw, if it still exists afterward.
            if (Directory.Exists(stagingRoot))
            {
                Directory.Delete(stagingRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Reads every source the backup covers. Asset loading comes last because it needs the profile
    /// list to know which asset ids to read, and a missing or wrongly sized asset fails the whole
    /// capture.
    /// </summary>
    private async Task<PortableBackupPayload> CaptureAsync(CancellationToken cancellationToken)
    {
        var profiles = await _bankProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var printers = await _printerProfiles.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var layouts = await LoadLayoutsAsync(_layoutsDirectory, cancellationToken).ConfigureAwait(false);
        var history = await _printHistory.GetRecentAsync(250, cancellationToken).ConfigureAwait(false);
        var assets = await LoadAssetsAsync(profiles, cancellationToken).ConfigureAwait(false);
        return new PortableBackupPayload(
            PayloadVersion,
            profiles,
            settings,
            printers,
            layouts,
            history,
            assets.Values.ToArray());
    }

    /// <summary>
    /// Existence and size are checked before reading, so an empty file or one over
    /// MaximumArchiveBytes is rejected without parsing. JSON errors in the container and in the
    /// decrypted payload are both rethrown as InvalidDataException. The decrypted bytes are zeroed
    /// even when deserialization or validation throws.
    /// </summary>
    private async Task<(PortableBackupPayload Payload, PortableBackupHeader Header)> ReadAndValidateAsync(
        string backupPath,
        string password,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);

        var information = new FileInfo(backupPath);
        if (!information.Exists)
        {
            throw new FileNotFoundException("The backup file was not found.", backupPath);
        }
        if (information.Length <= 0 || information.Length > MaximumArchiveBytes)
        {
            throw new InvalidDataException("The backup file is empty or exceeds the 300 MB safety limit.");
        }

        PortableBackupEnvelope envelope;
        try
        {
            envelope = await AtomicJsonFile.ReadAsync<PortableBackupEnvelope>(
                    backupPath,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("The backup file is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The backup container is malformed.", exception);
        }

        // Any exception raised by decryption propagates unchanged, since this call sits outside
        // the catch blocks.
        byte[] plaintext = PortableBackupCryptography.Decrypt(envelope, password);
        try
        {
            PortableBackupPayload payload;
            try
            {
                payload = JsonSerializer.Deserialize<PortableBackupPayload>(
                        plaintext,
                        AtomicJsonFile.Options)
                    ?? throw new InvalidDataException("The backup payload is empty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("The authenticated backup payload is malformed.", exception);
            }
            ValidatePayload(payload);
            return (payload, envelope.Header);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from asset id to BackupAsset for every distinct id referenced
    /// by the given profiles. Each file is hashed with SHA-256 into an uppercase hex string. An id
    /// referenced by two profiles is read once; with no profiles the map is empty.
    /// </summary>
    private async Task<Dictionary<string, BackupAsset>> LoadAssetsAsync(
        IReadOnlyList<BankProfile> profiles,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, BackupAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (string assetId in profiles.SelectMany(static x => x.ReferencedAssetIds).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string path = _assets.ResolvePath(assetId);
            var information = new FileInfo(path);
            if (!information.Exists)
            {
                throw new InvalidDataException($"Managed asset {assetId} is missing.");
            }
            // Zero-length files and files over MaximumAssetBytes are both rejected, matching the
            // size rule ValidatePayload applies to backup assets.
            if (information.Length <= 0 || information.Length > MaximumAssetBytes)
            {
                throw new InvalidDataException($"Managed asset {assetId} has an invalid size.");
            }

            byte[] content = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            result.Add(assetId, new BackupAsset(
                assetId,
                Convert.ToHexString(SHA256.HashData(content)),
                content));
        }
        return result;
    }

    /// <summary>
    /// Reads each top-level .json file in the folder as one CheckLayout; subfolders are ignored and
    /// a missing folder yields an empty list. A file that deserializes to null throws
    /// InvalidDataException, while malformed JSON surfaces as the serializer's own exception.
    /// </summary>
    private static async Task<IReadOnlyList<CheckLayout>> LoadLayoutsAsync(
        string directory,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<CheckLayout>();
        }

        var layouts = new List<CheckLayout>();
        foreach (string path in Directory.EnumerateFiles(
            directory,
            "*.json",
            SearchOption.TopDirectoryOnly))
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            var layout = await JsonSerializer.DeserializeAsync<CheckLayout>(
                    stream,
                    AtomicJsonFile.Options,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    $"Layout {Path.GetFileName(path)} is empty.");
            layouts.Add(layout);
        }
        return layouts;
    }

    /// <summary>
    /// Throws on the first rule the payload breaks; nothing is repaired. The order matters for
    /// assets: the asset map is filled first, so that referenced ids can be checked against it
    /// afterward.
    /// </summary>
    private static void ValidatePayload(PortableBackupPayload payload)
    {
        if (payload.PayloadVersion != PayloadVersion)
        {
            throw new NotSupportedException(
                $"Backup payload version {payload.PayloadVersion} is not supported.");
        }

        payload.Settings.Normalize().Validate();
        // Profile ids must be unique; Distinct uses the default equality of the id type.
        if (payload.Profiles.Select(static x => x.Id).Distinct().Count() != payload.Profiles.Count)
        {
            throw new InvalidDataException("The backup contains duplicate profile IDs.");
        }
        foreach (BankProfile profile in payload.Profiles)
        {
            profile.Validate();
        }
        if (payload.PrinterProfiles.Any(static x =>
            string.IsNullOrWhiteSpace(x.PrinterName) ||
            x.CalibrationVersion > PrinterProfile.CurrentCalibrationVersion))
        {
            throw new InvalidDataException("The backup contains an invalid printer profile.");
        }
        // Layout ids must be unique ignoring case and must be bare file names. Path.GetFileName
        // returning something different means the id contains a directory part. Format versions
        // newer than the current one and revisions of zero or less are refused.
        if (payload.Layouts.Select(static x => x.LayoutId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != payload.Layouts.Count ||
            payload.Layouts.Any(static x =>
                x.FormatVersion > BuiltInCheckLayouts.CurrentFormatVersion ||
                x.LayoutRevision <= 0 ||
                string.IsNullOrWhiteSpace(x.LayoutId) ||
                Path.GetFileName(x.LayoutId) != x.LayoutId))
        {
            throw new InvalidDataException("The backup contains an invalid check layout.");
        }

        var assets = new Dictionary<string, BackupAsset>(StringComparer.OrdinalIgnoreCase);
        long totalAssetBytes = 0;
        foreach (BackupAsset asset in payload.Assets)
        {
            ValidateAssetId(asset.AssetId);
            if (!assets.TryAdd(asset.AssetId, asset))
            {
                throw new InvalidDataException("The backup contains duplicate asset IDs.");
            }
            if (asset.Content.LongLength <= 0 ||
                asset.Content.LongLength > MaximumAssetBytes ||
                !HasSupportedImageSignature(asset.Content))
            {
                throw new InvalidDataException(
                    $"Backup asset {asset.AssetId} is not a supported safe image.");
            }
            // checked makes an overflow of the running total throw OverflowException instead of
            // wrapping. The MaximumArchiveBytes test right after it ends the loop long before
            // long's range is reached.
            totalAssetBytes = checked(totalAssetBytes + asset.Content.LongLength);
            if (totalAssetBytes > MaximumArchiveBytes)
            {
                throw new InvalidDataException("The backup contains too much asset data.");
            }

            // The stored hash is hex text, and text that is not valid hex makes
            // Convert.FromHexString throw FormatException. FixedTimeEquals returns false when the
            // lengths differ, so a truncated hash fails the integrity check.
            byte[] actual = SHA256.HashData(asset.Content);
            byte[] expected = Convert.FromHexString(asset.Sha256);
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                throw new InvalidDataException(
                    $"Backup asset {asset.AssetId} failed its integrity check.");
            }
        }

        // Every asset id a profile references must be present in the payload; the dictionary's
        // comparer makes this lookup case-insensitive.
        foreach (string assetId in payload.Profiles.SelectMany(static x => x.ReferencedAssetIds))
        {
            if (!assets.ContainsKey(assetId))
            {
                throw new InvalidDataException(
                    $"Referenced asset {assetId} is absent from the backup.");
            }
        }

        foreach (var activity in payload.PrintHistory)
        {
            // Each history entry needs non-empty ids, one to three check numbers that are all
            // positive, a recovery note of at most 240 characters when present, and a PrintMode
            // that is a defined enum value.
            if (activity.Id == Guid.Empty ||
                activity.ProfileId == Guid.Empty ||
                activity.CheckNumbers.Count is < 1 or > 3 ||
                activity.CheckNumbers.Any(static x => x <= 0) ||
                activity.RecoveryNote?.Length > 240 ||
                !Enum.IsDefined(activity.PrintMode))
            {
                throw new InvalidDataException("The backup contains invalid print history.");
            }
        }
    }

    /// <summary>
    /// Starts from the current assets in Merge mode, or from nothing in ReplaceCurrentData, and
    /// then adds each backup asset. An id already present with the same hash, compared ignoring hex
    /// case, counts as the same file and is skipped. An id present with a different hash gets a
    /// fresh GUID id that keeps the original extension. For example, backup &lt;id&gt;.png with
    /// hash H1 against current &lt;id&gt;.png with hash H2 is stored as &lt;new guid&gt;.png, and a
    /// backup profile whose logo pointed at &lt;id&gt;.png now points there.
    /// </summary>
    private static (IReadOnlyList<BankProfile> Profiles, Dictionary<string, BackupAsset> Assets) MergeAssets(
        IReadOnlyList<BankProfile> backupProfiles,
        IReadOnlyList<BackupAsset> backupAssets,
        Dictionary<string, BackupAsset> existingAssets,
        RestoreMode mode)
    {
        var assets = mode == RestoreMode.Merge
            ? new Dictionary<string, BackupAsset>(existingAssets, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, BackupAsset>(StringComparer.OrdinalIgnoreCase);
        var remap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (BackupAsset backupAsset in backupAssets)
        {
            if (!assets.TryGetValue(backupAsset.AssetId, out BackupAsset? existingAsset))
            {
                assets.Add(backupAsset.AssetId, backupAsset);
                continue;
            }
            if (string.Equals(existingAsset.Sha256, backupAsset.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string extension = Path.GetExtension(backupAsset.AssetId);
            string replacementId = Guid.NewGuid().ToString("N") + extension;
            remap.Add(backupAsset.AssetId, replacementId);
            assets.Add(replacementId, backupAsset with { AssetId = replacementId });
        }

        // Only the logo, signature and background asset ids are rewritten; null ids and ids
        // without a remap entry stay as they are.
        IReadOnlyList<BankProfile> profiles = backupProfiles.Select(profile => profile with
        {
            LogoAssetId = Remap(profile.LogoAssetId, remap),
            SignatureAssetId = Remap(profile.SignatureAssetId, remap),
            BackgroundAssetId = Remap(profile.BackgroundAssetId, remap),
        }).ToArray();
        return (profiles, assets);
    }

    /// <summary>
    /// In Merge mode a conflict is either the same Id or a DisplayName that is equal under
    /// current-culture case-insensitive comparison. The list searched includes backup profiles
    /// already added, so two backup profiles can conflict with each other. KeepExisting skips the
    /// incoming profile, ReplaceWithBackup removes every conflicting profile and adds the incoming
    /// one, and any other strategy adds it as a copy.
    /// </summary>
    private static List<BankProfile> MergeProfiles(
        IReadOnlyList<BankProfile> current,
        IReadOnlyList<BankProfile> backup,
        RestoreOptions options)
    {
        if (options.Mode == RestoreMode.ReplaceCurrentData)
        {
            return backup.ToList();
        }

        var result = current.ToList();
        foreach (BankProfile incoming in backup)
        {
            List<BankProfile> conflicts = result
                .Where(x =>
                    x.Id == incoming.Id ||
                    string.Equals(x.DisplayName, incoming.DisplayName, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
            if (conflicts.Count == 0)
            {
                result.Add(incoming);
                continue;
            }
            if (options.ProfileConflicts == ProfileConflictStrategy.KeepExisting)
            {
                continue;
            }
            if (options.ProfileConflicts == ProfileConflictStrategy.ReplaceWithBackup)
            {
                // Up to two profiles can be removed here: one matching the id and another matching
                // the name.
                result.RemoveAll(x => conflicts.Any(c => c.Id == x.Id));
                result.Add(incoming);
                continue;
            }

            // The copy gets a new Id and a name no profile in the result uses. For a profile named
            // Checking, the first try is Checking (restored), then Checking (restored) 2, Checking
            // (restored) 3, and so on.
            string baseName = incoming.DisplayName + " (restored)";
            string name = baseName;
            int suffix = 2;
            while (result.Any(x => string.Equals(x.DisplayName, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                name = $"{baseName} {suffix++}";
            }
            result.Add(incoming with { Id = Guid.NewGuid(), DisplayName = name });
        }
        return result;
    }

    /// <summary>
    /// Printer profiles are keyed by PrinterName ignoring case. In Merge mode a current profile
    /// always wins, and a backup profile is added only for a printer not already present.
    /// </summary>
    private static List<PrinterProfile> MergePrinterProfiles(
        IReadOnlyList<PrinterProfile> current,
        IReadOnlyList<PrinterProfile> backup,
        RestoreMode mode)
    {
        if (mode == RestoreMode.ReplaceCurrentData)
        {
            return backup.ToList();
        }

        var result = current.ToList();
        foreach (var profile in backup)
        {
            if (!result.Any(x => string.Equals(x.PrinterName, profile.PrinterName, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(profile);
            }
        }
        return result;
    }

    /// <summary>
    /// Layout ids are compared ordinally ignoring case. ReplaceWithBackup removes the current
    /// layout and appends the backup one at the end of the list.
    /// </summary>
    private static List<CheckLayout> MergeLayouts(
        IReadOnlyList<CheckLayout> current,
        IReadOnlyList<CheckLayout> backup,
        RestoreOptions options)
    {
        if (options.Mode == RestoreMode.ReplaceCurrentData)
        {
            return backup.ToList();
        }

        var result = current.ToList();
        foreach (CheckLayout layout in backup)
        {
            CheckLayout? existing = result.FirstOrDefault(
                x => string.Equals(x.LayoutId, layout.LayoutId, StringComparison.OrdinalIgnoreCase));
            // For an existing layout ID, KeepExisting keeps the current layout, and ImportAsCopy
            // copies only user-made layouts; other conflicting backup layouts are dropped.
            if (existing is null)
            {
                result.Add(layout);
            }
            else if (options.ProfileConflicts == ProfileConflictStrategy.ReplaceWithBackup)
            {
                result.Remove(existing);
                result.Add(layout);
            }
            else if (options.ProfileConflicts == ProfileConflictStrategy.ImportAsCopy &&
                     layout.Origin == LayoutOrigin.UserCopy)
            {
                // The copy's id is the original id plus -restored- and a new GUID, so it cannot
                // collide with the original, and BasedOnLayoutId records the original id.
                result.Add(layout with
                {
                    LayoutId = $"{layout.LayoutId}-restored-{Guid.NewGuid():N}",
                    DisplayName = layout.DisplayName + " (restored)",
                    BasedOnLayoutId = layout.LayoutId,
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Merge puts current entries before backup ones, so when both hold an entry with the same Id,
    /// First keeps the current one. Either way the result is sorted newest first by Timestamp and
    /// cut to 250 entries. For example, 200 current and 100 backup entries with 30 shared ids give
    /// 270 distinct entries, of which the 250 newest are staged.
    /// </summary>
    private static List<PrintActivity> MergeHistory(
        IReadOnlyList<PrintActivity> current,
        IReadOnlyList<PrintActivity> backup,
        RestoreMode mode) =>
        mode == RestoreMode.Merge
            ? current.Concat(backup)
                .GroupBy(static x => x.Id)
                .Select(static x => x.First())
                .OrderByDescending(static x => x.Timestamp)
                .Take(250)
                .ToList()
            : backup.OrderByDescending(static x => x.Timestamp).Take(250).ToList();

    /// <summary>
    /// Writes the complete data set under root with the same file names and store classes as the
    /// live data. The profile, settings, printer-profile and history files go at the top, layouts
    /// go under Layouts and asset files under Assets. Profiles are saved one at a time through the
    /// repository.
    /// </summary>
    private static async Task WriteStageAsync(
        string root,
        IReadOnlyList<BankProfile> profiles,
        ApplicationSettings settings,
        IReadOnlyList<PrinterProfile> printers,
        IReadOnlyList<CheckLayout> layouts,
        IReadOnlyList<PrintActivity> history,
        IEnumerable<BackupAsset> backupAssets,
        CancellationToken cancellationToken)
    {
        string profilePath = Path.Combine(root, "bank-profiles.v1.json");
        var profileStore = new EncryptedBankProfileRepository(profilePath);
        // With no profiles the repository is never called, so an empty container in the
        // repository's own shape is written directly to keep the staged set complete.
        if (profiles.Count == 0)
        {
            await AtomicJsonFile.WriteAsync(
                    profilePath,
                    new { formatVersion = 1, profiles = Array.Empty<BankProfile>() },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            foreach (BankProfile profile in profiles)
            {
                await profileStore.SaveAsync(profile, cancellationToken).ConfigureAwait(false);
            }
        }

        await new JsonApplicationSettingsStore(
                Path.Combine(root, "settings.v1.json"))
            .SaveAsync(settings.Normalize(), cancellationToken)
            .ConfigureAwait(false);
        await AtomicJsonFile.WriteAsync(
                Path.Combine(root, "printer-profiles.v1.json"),
                new { version = 1, profiles = printers },
                cancellationToken)
            .ConfigureAwait(false);
        await AtomicJsonFile.WriteAsync(
                Path.Combine(root, "print-history.v1.json"),
                new { version = 1, activities = history },
                cancellationToken)
            .ConfigureAwait(false);

        string layoutDirectory = Path.Combine(root, "Layouts");
        var layoutStore = new JsonCheckLayoutStore(layoutDirectory);
        Directory.CreateDirectory(layoutDirectory);
        foreach (CheckLayout layout in layouts)
        {
            await layoutStore.SaveAsync(layout, cancellationToken).ConfigureAwait(false);
        }

        // Asset files are named exactly by their asset id. Because WriteAssetAsync uses CreateNew,
        // a name that already exists fails the staging instead of being overwritten.
        string assetDirectory = Path.Combine(root, "Assets");
        Directory.CreateDirectory(assetDirectory);
        foreach (BackupAsset asset in backupAssets)
        {
            await WriteAssetAsync(
                    Path.Combine(assetDirectory, asset.AssetId),
                    asset.Content,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Reads the staged profiles back through the repository; an exception here stops the
        // restore before the recovery snapshot and the commit.
        await profileStore.GetAllAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a new file only, because FileMode.CreateNew throws if the path already exists.
    /// WriteThrough and the final Flush(flushToDisk: true) push the bytes to the storage device
    /// before the method returns.
    /// </summary>
    internal static async Task WriteAssetAsync(
        string path,
        byte[] content,
        CancellationToken cancellationToken)
    {
        using var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.WriteThrough);
        await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Accepts only a bare file name whose stem parses as a 32-hex-digit GUID in N format and whose
    /// extension, ignoring case, is .png, .jpg, .jpeg or .bmp. A name with a folder part, such as
    /// ../x.png, fails the first test.
    /// </summary>
    private static void ValidateAssetId(string assetId)
    {
        if (Path.GetFileName(assetId) != assetId ||
            !Guid.TryParseExact(Path.GetFileNameWithoutExtension(assetId), "N", out _) ||
            Path.GetExtension(assetId).ToLowerInvariant() is not
                (".png" or ".jpg" or ".jpeg" or ".bmp"))
        {
            throw new InvalidDataException("The backup contains an invalid asset identifier.");
        }
    }

    /// <summary>
    /// Requires at least 8 bytes and then matches the start of the content against one of three
    /// fixed byte prefixes, one four bytes long and two two bytes long. The asset's extension is
    /// not consulted here.
    /// </summary>
    internal static bool HasSupportedImageSignature(ReadOnlySpan<byte> content) =>
        content.Length >= 8 &&
        ((content[0] == 0x89 &&
          content[1] == 0x50 &&
          content[2] == 0x4E &&
          content[3] == 0x47) ||
         (content[0] == 0xFF && content[1] == 0xD8) ||
         (content[0] == 0x42 && content[1] == 0x4D));

    private static string? Remap(
        string? assetId,
        IReadOnlyDictionary<string, string> remap) =>
        assetId is not null && remap.TryGetValue(assetId, out string? replacement)
            ? replacement
            : assetId;

    /// <summary>
    /// Counts come from the decrypted payload; the format version and creation time come from the
    /// envelope header.
    /// </summary>
    private static BackupSummary Summary(
        PortableBackupPayload payload,
        PortableBackupHeader header) =>
        new(
            header.FormatVersion,
            header.CreatedAtUtc,
            payload.Profiles.Count,
            payload.Assets.Count,
            payload.PrinterProfiles.Count,
            payload.Layouts.Count,
            payload.PrintHistory.Count);
}
