/*
 * Stores each check layout as its own JSON file in one directory, named by its layout ID. Loading
 * validates the ID and recreates the built-in default when its file is missing. It rejects newer
 * format versions and replaces a stored built-in default whose revision is older than the shipped
 * one, writing the replacement back. Other layouts are returned as parsed. Saving accepts only the
 * current format version, and this class has no lock around its reads and writes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CheckPrinterPro.Core.Layout;

namespace CheckPrinterPro.Infrastructure.Storage;

public sealed class JsonCheckLayoutStore : ICheckLayoutStore
{
    private readonly string _directory;

    public JsonCheckLayoutStore(string? directory = null)
    {
        _directory = directory ?? AppDataPaths.Layouts;
    }

    public async Task<CheckLayout> LoadAsync(
        string layoutId,
        CancellationToken cancellationToken = default)
    {
        // The ID becomes part of a file name, so it is validated before any path is built.
        ValidateId(layoutId);
        var path = Path.Combine(_directory, layoutId + ".json");
        // Only the shipped built-in is recreated automatically. Customized or
        // otherwise user-owned layouts preserve their original missing-file error.
        if (!File.Exists(path)
            && layoutId == BuiltInCheckLayouts.DefaultLayoutId)
        {
            // The recreated default is written before it is returned, so later loads read it from
            // disk.
            await SaveAsync(BuiltInCheckLayouts.Default, cancellationToken)
                .ConfigureAwait(false);
            return BuiltInCheckLayouts.Default;
        }

        try
        {
            // A null read is reported the same way as a missing file.
            var layout = await AtomicJsonFile.ReadAsync<CheckLayout>(
                    path, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new FileNotFoundException(
                    "The check layout was not found.", path);
            // Older versions pass this check, but SaveAsync requires the exact current version, so
            // an older layout loaded here cannot be saved back as is.
            if (layout.FormatVersion > BuiltInCheckLayouts.CurrentFormatVersion)
            {
                throw new NotSupportedException(
                    $"Layout format {layout.FormatVersion} is newer than this application supports.");
            }
            // Refit only the untouched, version-old bundled default. Never
            // relocate a saved custom layout or overwrite parsed customization.
            if (layoutId == BuiltInCheckLayouts.DefaultLayoutId
                && layout.Origin == LayoutOrigin.BuiltInDefault
                && layout.LayoutRevision
                    < BuiltInCheckLayouts.Default.LayoutRevision)
            {
                // For example, a stored default at revision 2 against a shipped revision 3 is
                // overwritten and the shipped copy is returned. A custom origin or an equal
                // revision keeps the stored file.
                await SaveAsync(BuiltInCheckLayouts.Default, cancellationToken)
                    .ConfigureAwait(false);
                return BuiltInCheckLayouts.Default;
            }
            return layout;
        }
        catch (JsonException exception)
        {
            // Only JSON parse errors are translated. The NotSupportedException above and I/O
            // errors propagate as they are.
            throw new InvalidDataException(
                "The check layout file is not valid JSON.", exception);
        }
    }

    /// <summary>
    /// The method is not async, so ID and version errors are thrown at the call itself rather than
    /// stored in the returned task.
    /// </summary>
    public Task SaveAsync(
        CheckLayout layout,
        CancellationToken cancellationToken = default)
    {
        ValidateId(layout.LayoutId);
        // An exact match is required, so both older and newer versions are refused.
        if (layout.FormatVersion != BuiltInCheckLayouts.CurrentFormatVersion)
        {
            throw new NotSupportedException(
                $"Layout format {layout.FormatVersion} cannot be saved by this version.");
        }
        return AtomicJsonFile.WriteAsync(
            Path.Combine(_directory, layout.LayoutId + ".json"),
            layout,
            cancellationToken);
    }

    private static void ValidateId(string layoutId)
    {
        // A null, empty or whitespace ID throws here before the pattern is tried.
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutId);
        if (!SafeId.IsMatch(layoutId))
        {
            throw new ArgumentException(
                "Layout ID may contain letters, digits, periods, underscores, and hyphens only.",
                nameof(layoutId));
        }
    }

    /// <summary>
    /// The pattern is anchored at both ends, so the whole ID must match. For example, "bank-1.v2"
    /// passes, while "my layout" fails because of the space.
    /// </summary>
    private static readonly Regex SafeId = new("^[A-Za-z0-9._-]+$", RegexOptions.Compiled);
}
