using CheckPrinterPro.Core.Persistence;
using CheckPrinterPro.Infrastructure.Backup;

namespace CheckPrinterPro.Infrastructure.Storage;

/// <summary>
/// Keeps operator images in the Assets folder under ids of the form
/// "&lt;32-hex GUID&gt;.&lt;png|jpg|jpeg|bmp&gt;", the only ids a portable backup accepts.
/// </summary>
public sealed class ProfileAssetStore : IProfileAssetStore
{
    private const long MaximumAssetBytes = 10L * 1024 * 1024;
    private readonly string _directory;

    public ProfileAssetStore(string? directory = null)
    {
        _directory = directory ?? AppDataPaths.Assets;
    }

    /// <summary>
    /// Refuses what the image loader would refuse before decoding (extension, missing file, over
    /// 10 MB) and content without a PNG, JPEG or BMP signature; the source file is left unchanged.
    /// </summary>
    public async Task<string> ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!IsSupportedExtension(extension))
        {
            throw new NotSupportedException("Only PNG, JPEG, and BMP images are supported.");
        }
        var file = new FileInfo(sourcePath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The local image was not found.", sourcePath);
        }
        if (file.Length <= 0 || file.Length > MaximumAssetBytes)
        {
            throw new InvalidDataException("The image is empty or exceeds the 10 MB safety limit.");
        }

        byte[] content = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        if (!PortableBackupService.HasSupportedImageSignature(content))
        {
            throw new InvalidDataException("The file is not a PNG, JPEG, or BMP image.");
        }

        string assetId = Guid.NewGuid().ToString("N") + extension;
        Directory.CreateDirectory(_directory);
        // The write never replaces an existing file; the GUID name makes a clash practically impossible.
        await PortableBackupService.WriteAssetAsync(Path.Combine(_directory, assetId), content, cancellationToken)
            .ConfigureAwait(false);
        return assetId;
    }

    /// <summary>
    /// Throws ArgumentException for any id that is not a managed asset id, so no id can reach a
    /// file outside the Assets folder.
    /// </summary>
    public string ResolvePath(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId) ||
            Path.GetFileName(assetId) != assetId ||
            !Guid.TryParseExact(Path.GetFileNameWithoutExtension(assetId), "N", out _) ||
            !IsSupportedExtension(Path.GetExtension(assetId).ToLowerInvariant()))
        {
            throw new ArgumentException("The value is not a managed asset identifier.", nameof(assetId));
        }
        return Path.Combine(_directory, assetId);
    }

    private static bool IsSupportedExtension(string extension) =>
        extension is ".png" or ".jpg" or ".jpeg" or ".bmp";
}
