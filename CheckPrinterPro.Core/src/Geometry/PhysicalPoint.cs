/*
 * An immutable X and Y coordinate pair that compares by value.
 */
namespace CheckPrinterPro.Core.Geometry;

public readonly record struct PhysicalPoint(float X, float Y);
