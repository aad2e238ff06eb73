/*
 * Fits images into rectangles while keeping their proportions. Contain scales the image to fit
 * inside the bounds, scaling up or down, and centres it. CoverSource picks the centred crop of the
 * source that matches the destination's shape. Both throw for non-positive image sizes.
 */
using System.Drawing;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Preserves proportions without stretching or distorting logo and signature images.
/// </summary>
public static class ImagePlacement
{
    public static RectangleF Contain(SizeF imageSize, RectangleF bounds)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageSize));
        }

        // For a 200×100 image in 2×2 inch bounds, the scale is min(0.01, 0.02) = 0.01, giving a
        // 2×1 inch result offset 0.5 inch down.
        float scale = Math.Min(
            bounds.Width / imageSize.Width,
            bounds.Height / imageSize.Height);
        float width = imageSize.Width * scale;
        float height = imageSize.Height * scale;
        return new RectangleF(
            bounds.X + ((bounds.Width - width) / 2f),
            bounds.Y + ((bounds.Height - height) / 2f),
            width,
            height);
    }

    /// <summary>
    /// Selects the largest centered source rectangle with the destination's aspect ratio so
    /// an edge-to-edge background is filled without distorting the image.
    /// </summary>
    public static RectangleF CoverSource(SizeF imageSize, SizeF destinationSize)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageSize));
        }

        if (destinationSize.Width <= 0 || destinationSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(destinationSize));
        }

        float sourceRatio = imageSize.Width / imageSize.Height;
        float destinationRatio = destinationSize.Width / destinationSize.Height;
        // A wider source keeps its full height and is trimmed on both sides. For a 300×100 image
        // with a 2:1 destination, the width is 200 and X is 50.
        if (sourceRatio > destinationRatio)
        {
            float width = imageSize.Height * destinationRatio;
            return new RectangleF((imageSize.Width - width) / 2f, 0, width, imageSize.Height);
        }

        // A taller or equal source keeps its full width and is trimmed at the top and bottom.
        float height = imageSize.Width / destinationRatio;
        return new RectangleF(0, (imageSize.Height - height) / 2f, imageSize.Width, height);
    }
}
