/*
 * Moves region-local rectangles onto the page by adding the region's offset and the printer
 * profile's calibration offsets. MICR rectangles also get the profile's MICR-specific offsets.
 */
using CheckPrinterPro.Core.Geometry;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Converts reusable region-relative coordinates to page coordinates.
/// </summary>
public static class LayoutCalculator
{
    public static PhysicalRectangle Place(
        PhysicalRectangle local,
        CheckRegion region,
        PrinterProfile profile,
        bool isMicr = false)
    {
        return local.Offset(
            region.OffsetX + profile.HorizontalOffset + (isMicr ? profile.MicrHorizontalOffset : 0),
            region.OffsetY + profile.VerticalOffset + (isMicr ? profile.MicrVerticalOffset : 0));
    }

    public static PhysicalRectangle RegionBounds(
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile)
    {
        // The origin comes from the region offset plus calibration, and the size from
        // region.Bounds. The MICR offsets are not applied here.
        return new PhysicalRectangle(
            region.OffsetX + profile.HorizontalOffset,
            region.OffsetY + profile.VerticalOffset,
            region.Bounds.Width,
            region.Bounds.Height);
    }
}
