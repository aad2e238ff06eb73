/*
 * Copies the application's data files and the top-level files of its asset and layout folders into
 * a new, uniquely named folder under Recovery, then prunes older snapshots so only the newest few
 * remain. CreateAsync drives both copy helpers and deletes its own half-written snapshot if any
 * step throws.
 */
namespace CheckPrinterPro.Infrastructure.Backup;

public sealed class LocalRecoverySnapshotService
{
    /// <summary>
    /// Each file is copied only if it exists, so a snapshot can hold any subset of these.
    /// </summary>
    private static readonly string[] RootFiles =
    [
        "bank-profiles.v1.json",
        "settings.v1.json",
        "printer-profiles.v1.json",
        "print-history.v1.json",
        "migration-state.v1.json"
    ];
    private static readonly string[] RootDirectories = ["Assets", "Layouts"];
    private readonly string root;
    private readonly int retained;
    /// <summary>
    /// The retained count is not checked here; an out-of-range value surfaces only when CreateAsync
    /// runs.
    /// </summary>
    public LocalRecoverySnapshotService(string applicationDataRoot, int retainedSnapshots = 3)
    { root = applicationDataRoot; retained = retainedSnapshots; }

    public async Task<string> CreateAsync(CancellationToken cancellationToken = default)
    {
        if (retained is < 1 or > 10) throw new ArgumentOutOfRangeException("retainedSnapshots");
        var recoveryRoot = Path.Combine(root, "Recovery"); Directory.CreateDirectory(recoveryRoot);
        // Fixed-width digits with the year first make ordinal name order match creation order,
        // which pruning relies on; the GUID suffix keeps two snapshots made in the same
        // millisecond apart.
        var snapshot = Path.Combine(recoveryRoot, $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(snapshot);
        try
        {
            foreach (var name in RootFiles)
            {
                var source = Path.Combine(root, name);
                if (File.Exists(source)) await CopyFileAsync(source, Path.Combine(snapshot, name), cancellationToken).ConfigureAwait(false);
            }
            foreach (var name in RootDirectories)
            {
                var source = Path.Combine(root, name);
                if (Directory.Exists(source)) await CopyDirectoryAsync(source, Path.Combine(snapshot, name), cancellationToken).ConfigureAwait(false);
            }
            // Sorted newest first by name, every folder after the first retained ones is deleted,
            // and the new snapshot counts toward that total; any other folder under Recovery is
            // pruned the same way.
            foreach (var old in Directory.EnumerateDirectories(recoveryRoot).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(retained))
                Directory.Delete(old, recursive: true);
            return snapshot;
        }
        catch { if (Directory.Exists(snapshot)) Directory.Delete(snapshot, recursive: true); throw; }
    }

    /// <summary>
    /// Copies only files directly inside source; subfolders are not carried into the snapshot.
    /// </summary>
    private static async Task CopyDirectoryAsync(string source, string destination, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            await CopyFileAsync(file, Path.Combine(destination, Path.GetFileName(file)), cancellationToken).ConfigureAwait(false);
    }

    private static async Task CopyFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew throws if the destination already exists rather than overwriting it.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        // Flushing to disk makes the copy durable before CreateAsync reports success.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false); output.Flush(flushToDisk: true);
    }
}
