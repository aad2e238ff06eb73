using System.Drawing;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Loads an operator-selected image and returns a defensive detached copy.
/// </summary>
public interface ISafeImageLoader
{
    /// <summary>
    /// The returned bitmap must not depend on the source file or stream, and the caller disposes
    /// it.
    /// </summary>
    Bitmap LoadDetached(string path);
}

/// <summary>
/// Conservatively validates logos and signatures before exposing them to GDI+ so a damaged
/// or unexpectedly large image cannot prevent required text and MICR from printing.
/// </summary>
public sealed class SafeImageLoader : ISafeImageLoader
{
    public const long MaximumFileBytes = 10L * 1024 * 1024;
    public const int MaximumDimension = 10_000;
    public const long MaximumPixels = 40_000_000L;

    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp"
    };

    public Bitmap LoadDetached(string path)
    {
        // Every check runs before decoding, and the file size is checked first, so oversized files
        // never reach GDI+.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string extension = Path.GetExtension(path);
        if (!SupportedExtensions.Contains(extension))
        {
            throw new NotSupportedException("Only PNG, JPEG, and BMP images are supported.");
        }

        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The local image was not found.", path);
        }

        if (file.Length > MaximumFileBytes)
        {
            throw new InvalidDataException("The image exceeds the 10 MB safety limit.");
        }

        // FileShare.Read allows other readers but fails if another process is writing the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using Image image = Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
        if (image.Width > MaximumDimension
            || image.Height > MaximumDimension
            || (long)image.Width * image.Height > MaximumPixels)
        {
            throw new InvalidDataException("The image dimensions exceed safety limits.");
        }

        // The copy is made before the stream is disposed, so the returned bitmap does not hold the
        // file open.
        return new Bitmap(image);
    }
}
