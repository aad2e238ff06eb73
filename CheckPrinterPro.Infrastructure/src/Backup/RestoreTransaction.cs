/*
 * Swaps a restored data set from a staging folder into the live data folder. Commit sends four
 * named files, then two directories, through Replace, which moves each live item into a uniquely
 * named rollback folder before moving its staged copy in. Each target is recorded before its
 * staged move. If any step throws, the recorded targets are undone newest first: the live item is
 * deleted and its rollback copy moved back, then the rollback folder is removed and the exception
 * rethrown. On success the rollback folder is simply deleted.
 */
namespace CheckPrinterPro.Infrastructure.Backup;

public enum ProfileConflictStrategy
{
    KeepExisting,
    ReplaceWithBackup,
    ImportAsCopy,
}

public enum RestoreMode { ReplaceCurrentData, Merge }
internal static class RestoreTransaction
{
    private static readonly string[] FileTargets = ["bank-profiles.v1.json", "settings.v1.json", "printer-profiles.v1.json", "print-history.v1.json"];
    private static readonly string[] DirectoryTargets = ["Assets", "Layouts"];
    private static void Replace(string staged, string live, string rollback, bool directory, ICollection<(string Live, string Rollback, bool Directory)> processed)
    {
        if (Exists(live, directory)) Move(live, rollback, directory);
        // Recorded before the staged move, so a failure in that move still brings back the
        // original.
        processed.Add((live, rollback, directory));
        // A target missing from staging leaves that live item absent after a successful commit.
        if (Exists(staged, directory)) Move(staged, live, directory);
    }
    private static bool Exists(string path, bool directory) => directory ? Directory.Exists(path) : File.Exists(path);
    private static void Move(string source, string destination, bool directory) { if (directory) Directory.Move(source, destination); else File.Move(source, destination); }
    private static void DeleteIfExists(string path, bool directory) { if (directory && Directory.Exists(path)) Directory.Delete(path, true); else if (!directory && File.Exists(path)) File.Delete(path); }
    internal static void Commit(string stagingRoot, string liveRoot)
    {
        var rollback = Path.Combine(liveRoot, $".restore-rollback-{Guid.NewGuid():N}");
        Directory.CreateDirectory(rollback);
        var processed = new List<(string Live, string Rollback, bool Directory)>();
        try
        {
            foreach (var name in FileTargets) Replace(Path.Combine(stagingRoot, name), Path.Combine(liveRoot, name), Path.Combine(rollback, name), false, processed);
            foreach (var name in DirectoryTargets) Replace(Path.Combine(stagingRoot, name), Path.Combine(liveRoot, name), Path.Combine(rollback, name), true, processed);
            Directory.Delete(rollback, true);
        }
        catch
        {
            for (var i = processed.Count - 1; i >= 0; i--)
            {
                var item = processed[i];
                // File.Move and Directory.Move throw if the destination exists, so the live copy
                // is cleared first.
                DeleteIfExists(item.Live, item.Directory);
                if (Exists(item.Rollback, item.Directory)) Move(item.Rollback, item.Live, item.Directory);
            }
            if (Directory.Exists(rollback)) Directory.Delete(rollback, true);
            throw;
        }
    }
}
