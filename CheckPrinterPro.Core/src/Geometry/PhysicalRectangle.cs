using System.Text.Json.Serialization;

namespace CheckPrinterPro.Core.Geometry;

/// <summary>
/// A rectangle in layout units (hundredths of an inch).
/// </summary>
public readonly record struct PhysicalRectangle(float X, float Y, float Width, float Height)
{
    [JsonIgnore]
    public float Right => X + Width;

    [JsonIgnore]
    public float Bottom => Y + Height;

    /// <summary>
    /// The same size moved by dx and dy.
    /// </summary>
    public PhysicalRectangle Offset(float dx, float dy) => this with { X = X + dx, Y = Y + dy };
}

/// <summary>
/// A width and height in layout units.
/// </summary>
public readonly record struct PhysicalSize(float Width, float Height);

/// <summary>
/// Layout units are hundredths of an inch: the Letter page is 850 by 1100.
/// </summary>
public static class PhysicalUnits
{
    public const float UnitsPerInch = 100f;

    public static float ToInches(float value) => value / UnitsPerInch;
}
