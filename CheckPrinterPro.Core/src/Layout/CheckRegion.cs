/*
 * Describes a numbered, named check area whose X and Y offsets are the X and Y of its bounds.
 */
using CheckPrinterPro.Core.Geometry;

namespace CheckPrinterPro.Core.Layout;

public sealed record CheckRegion(
    int Index,
    string Name,
    PhysicalRectangle Bounds)
{
    public float OffsetX => Bounds.X;
    public float OffsetY => Bounds.Y;
}
