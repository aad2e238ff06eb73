using System.IO;

namespace CheckPrinterPro.Core.Profiles;

/// <summary>
/// Contain fits the whole image (Fit), Cover fills and crops (Fill/Crop), Stretch fills without
/// keeping proportions.
/// </summary>
public enum BackgroundImageMode
{
    Contain,
    Cover,
    Stretch
}

/// <summary>
/// How a background image is placed and how strongly it shows; intensity is limited to 0–60
/// percent.
/// </summary>
public sealed record BackgroundAppearance(
    BackgroundImageMode Mode,
    byte OpacityPercent,
    bool EnhancedTextReadability)
{
    public const byte MaximumOpacityPercent = 60;

    public static BackgroundAppearance Default { get; } = new(BackgroundImageMode.Cover, 20, true);

    public void Validate()
    {
        if (!Enum.IsDefined(typeof(BackgroundImageMode), Mode))
            throw new InvalidDataException("The background placement is not supported.");
        if (OpacityPercent > MaximumOpacityPercent)
            throw new InvalidDataException("Background intensity must be from 0 through 60 percent.");
    }
}
