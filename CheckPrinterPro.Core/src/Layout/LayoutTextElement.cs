/*
 * Pairs a physical rectangle with a text style; when not given, the alignment defaults to left
 * horizontally and centered vertically.
 */
using CheckPrinterPro.Core.Geometry;

namespace CheckPrinterPro.Core.Layout;

public sealed record LayoutTextStyle(
    string FontFamily,
    float SizeInPoints,
    bool Bold,
    LayoutHorizontalAlignment HorizontalAlignment = LayoutHorizontalAlignment.Left,
    LayoutVerticalAlignment VerticalAlignment = LayoutVerticalAlignment.Center);

public sealed record LayoutTextElement(
    PhysicalRectangle Bounds,
    LayoutTextStyle Style);
