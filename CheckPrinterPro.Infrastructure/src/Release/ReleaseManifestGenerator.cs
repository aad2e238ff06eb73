/*
 * Builds a release manifest by hashing the executable and installer, and writes it as indented
 * camelCase JSON. Create stamps the current format version and describes each file through
 * Describe. WriteAsync serializes to a uniquely named temporary file beside the target, flushes it
 * to disk, then moves it over the destination. The destination is therefore only replaced by a
 * completely written file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CheckPrinterPro.Infrastructure.Release;

public static class ReleaseManifestGenerator
{
    /// <summary>
    /// Stamped into FormatVersion of every manifest that Create builds.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    public static ReleaseManifest Create(
        string product,
        string version,
        string architecture,
        DateTimeOffset buildDateUtc,
        string executablePath,
        string installerPath,
        int layoutFormatVersion,
        string? minimumWindowsVersion = null) => new(
            CurrentFormatVersion,
            product,
            version,
            architecture,
            buildDateUtc,
            Describe(executablePath),
            Describe(installerPath),
            layoutFormatVersion,
            minimumWindowsVersion);

    public static async Task WriteAsync(string path, ReleaseManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // A bare root path has no directory and is rejected; a bare file name is in the current
        // directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new ArgumentException("Manifest path requires a directory.", nameof(path));
        // Creates any missing parent folders and does nothing if they already exist.
        Directory.CreateDirectory(directory);

        // A dot-prefixed name with a random GUID in the same directory avoids clashes between
        // concurrent writers and keeps the final move on one volume.
        var temporary = Path.Combine(
            directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails instead of overwriting if a file with this name already exists.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, manifest,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true },
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
#pragma warning disable CA1416
                stream.Flush(flushToDisk: true);
#pragma warning restore CA1416
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this cleanup only acts when
            // writing or moving failed or was cancelled.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static ReleaseFile Describe(string path)
    {
        var fileInfo = new FileInfo(path);
        // A missing file throws FileNotFoundException before any stream is opened.
        if (!fileInfo.Exists)
        {
            throw new FileNotFoundException("Release artifact was not found.", path);
        }

        using var stream = new FileStream(
            fileInfo.FullName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Only the bare file name is kept, and the digest is stored as 64 lowercase hex
        // characters.
        return new ReleaseFile(fileInfo.Name, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
    }
}
