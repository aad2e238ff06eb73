/*
 * Renders a calibration test page in inches with GDI+, saving the Graphics state first and
 * restoring it at the end so the caller's units and smoothing stay as they were. Rulers are drawn
 * from the paper origin with no offsets, while region outlines and field boxes go through
 * LayoutCalculator with the printer profile, so the printed boxes can be compared against the
 * rulers. A text block below the first region lists the layout, printer, offsets and diagnostics,
 * all formatted with the invariant culture.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using CheckPrinterPro.Core.Geometry;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.Printing.Calibration;

/// <summary>
/// Draws the page a printer is calibrated with: inch rulers along the top and left paper edges
/// without offsets, every check region, the field boxes of the first region with the profile's
/// offsets, and the offsets and printer values as text, marked as a test page and not a check.
/// </summary>
public sealed class CalibrationPageRenderer
{
    /// <summary>
    /// Drawn twice: faint and centered over the first region, then solid as the heading of the text
    /// block.
    /// </summary>
    private const string TestMark = "CALIBRATION TEST PAGE — NOT A CHECK";

    public void Render(Graphics graphics, CheckLayout layout, PrinterProfile profile, PrinterDiagnosticData diagnostics)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        // Save captures PageUnit and SmoothingMode, so the finally block can restore them even if
        // drawing throws.
        GraphicsState state = graphics.Save();
        try
        {
            // Everything is placed in inches, as the check renderer does.
            graphics.PageUnit = GraphicsUnit.Inch;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            // The width is in page units, so once PageUnit is inches every pen is one hundredth of
            // an inch wide.
            using var pen = new Pen(Color.Black, 0.01f);
            using var guidePen = new Pen(Color.Gray, 0.01f) { DashStyle = DashStyle.Dash };
            // Font sizes are given in points, so they do not depend on the inch page unit.
            using var labelFont = new Font("Segoe UI", 7, FontStyle.Regular, GraphicsUnit.Point);
            using var textFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);
            using var titleFont = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Point);
            // An alpha of 70 out of 255 makes the overlay mark about 27% opaque, so the boxes
            // beneath stay readable.
            using var markBrush = new SolidBrush(Color.FromArgb(70, Color.Gray));
            // NoWrap keeps each label and text line on a single line instead of wrapping it.
            using var format = new StringFormat { FormatFlags = StringFormatFlags.NoWrap };
            using var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            DrawRulers(graphics, pen, labelFont, format, layout.PageSize);
            foreach (CheckRegion region in layout.Regions)
            {
                // Each outline comes from LayoutCalculator.RegionBounds and is converted to inches
                // before drawing; its label sits in a 0.15 inch strip just inside the bottom edge.
                RectangleF bounds = CheckRenderer.ToInches(LayoutCalculator.RegionBounds(layout, region, profile));
                graphics.DrawRectangle(guidePen, bounds);
                CheckRenderer.DrawString(graphics, $"{region.Name} check region", labelFont, Brushes.Gray, new RectangleF(bounds.X + 0.02f, bounds.Bottom - 0.16f, bounds.Width, 0.15f), format);
            }

            // The first region's boxes carry the test mark across them, and the text starts below it.
            RectangleF first = CheckRenderer.ToInches(LayoutCalculator.RegionBounds(layout, layout.Regions[0], profile));
            // Regions[0] is used both above and here, so a layout with no regions throws before
            // any field box is drawn.
            DrawFieldBoxes(graphics, pen, labelFont, format, layout, layout.Regions[0], profile);
            CheckRenderer.DrawString(graphics, TestMark, titleFont, markBrush, first, centered);
            // The text block starts 0.45 inch below the first region: a region ending at 3.5
            // inches puts the heading at 3.95 and the first detail line at 4.35.
            float top = first.Bottom + 0.45f;
            // Leaves 0.75 inch on each side: on 8.5 inch paper the text is 7 inches wide and
            // starts at x = 0.75.
            float width = PhysicalUnits.ToInches(layout.PageSize.Width) - 1.5f;
            CheckRenderer.DrawString(graphics, TestMark, titleFont, Brushes.Black, new RectangleF(0.75f, top, width, 0.3f), format);
            top += 0.4f;
            foreach (string line in Lines(layout, profile, diagnostics))
            {
                CheckRenderer.DrawString(graphics, line, textFont, Brushes.Black, new RectangleF(0.75f, top, width, 0.2f), format);
                // Each detail line gets a 0.2 inch band, so the twelve lines from Lines take 2.4
                // inches.
                top += 0.2f;
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Ticks every tenth of an inch, longer at half and whole inches, with whole inches numbered.
    /// </summary>
    private static void DrawRulers(Graphics graphics, Pen pen, Font font, StringFormat format, PhysicalSize page)
    {
        float width = PhysicalUnits.ToInches(page.Width);
        float height = PhysicalUnits.ToInches(page.Height);
        // Counting starts at 1, so there is no tick on the paper edge, and the last tick is the
        // last whole tenth inside the page, e.g. 85 ticks across 8.5 inches.
        for (int tenth = 1; tenth * 0.1f <= width; tenth++)
        {
            float x = tenth * 0.1f;
            graphics.DrawLine(pen, x, 0, x, TickLength(tenth));
            if (tenth % 10 == 0)
            {
                // The number is tenth / 10, placed 0.03 inch right of the tick and 0.22 inch down,
                // beside the 0.4 inch whole-inch tick.
                CheckRenderer.DrawString(graphics, (tenth / 10).ToString(CultureInfo.InvariantCulture), font, Brushes.Black, new RectangleF(x + 0.03f, 0.22f, 0.3f, 0.15f), format);
            }
        }

        for (int tenth = 1; tenth * 0.1f <= height; tenth++)
        {
            float y = tenth * 0.1f;
            graphics.DrawLine(pen, 0, y, TickLength(tenth), y);
            if (tenth % 10 == 0)
            {
                // Mirrors the top ruler: the number sits 0.22 inch in from the left edge, just
                // below its tick.
                CheckRenderer.DrawString(graphics, (tenth / 10).ToString(CultureInfo.InvariantCulture), font, Brushes.Black, new RectangleF(0.22f, y + 0.01f, 0.3f, 0.15f), format);
            }
        }
    }

    /// <summary>
    /// Tenth 10 gives 0.4, tenth 15 gives 0.3 and tenth 7 gives 0.2; the whole-inch test comes
    /// first because multiples of 10 are also multiples of 5.
    /// </summary>
    private static float TickLength(int tenth) => tenth % 10 == 0 ? 0.4f : tenth % 5 == 0 ? 0.3f : 0.2f;

    private static void DrawFieldBoxes(
        Graphics graphics,
        Pen pen,
        Font font,
        StringFormat format,
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile)
    {
        // Logo and Signature are plain rectangles in the layout; the other fields supply their
        // Bounds.
        var boxes = new (string Name, PhysicalRectangle Bounds)[]
        {
            ("Payer", layout.Payer.Bounds),
            ("Bank", layout.Bank.Bounds),
            ("Logo", layout.Logo),
            ("Check number", layout.CheckNumber.Bounds),
            ("Date", layout.Date.Bounds),
            ("Payee", layout.Payee.Bounds),
            ("Amount", layout.NumericAmount.Bounds),
            ("Written amount", layout.WrittenAmount.Bounds),
            ("Memo", layout.Memo.Bounds),
            ("Signature", layout.Signature),
        };
        foreach ((string name, PhysicalRectangle bounds) in boxes)
        {
            // Each box is placed with the region and profile and then converted to inches, as the
            // outlines in Render are.
            DrawBox(graphics, pen, font, format, name, CheckRenderer.ToInches(LayoutCalculator.Place(bounds, region, profile)));
        }

        // The signature line has no height, so it is drawn as a line.
        RectangleF line = CheckRenderer.ToInches(LayoutCalculator.Place(layout.SignatureLine, region, profile));
        // Only the top edge of the placed rectangle is drawn, from Left to Right.
        graphics.DrawLine(pen, line.Left, line.Top, line.Right, line.Top);
        // The MICR box is placed with isMicr set, and its label names the MICR offsets, which
        // Lines prints separately from the body offsets.
        DrawBox(graphics, pen, font, format, "MICR line (MICR offsets)", CheckRenderer.ToInches(LayoutCalculator.Place(layout.Micr.Bounds, region, profile, isMicr: true)));
    }

    private static void DrawBox(Graphics graphics, Pen pen, Font font, StringFormat format, string name, RectangleF box)
    {
        graphics.DrawRectangle(pen, box);
        CheckRenderer.DrawString(graphics, name, font, Brushes.Black, Inset(box), format);
    }

    private static IEnumerable<string> Lines(CheckLayout layout, PrinterProfile profile, PrinterDiagnosticData diagnostics)
    {
        yield return $"Layout: {layout.DisplayName} ({layout.LayoutId}, revision {layout.LayoutRevision})";
        yield return $"Printer: {diagnostics.PrinterName}";
        yield return $"Paper: {diagnostics.PaperSize}, {diagnostics.Orientation}";
        // Offsets are printed as stored, and the label gives their unit as hundredths of an inch.
        yield return Format("Body offset (1/100 in): horizontal {0}, vertical {1}", profile.HorizontalOffset, profile.VerticalOffset);
        yield return Format("MICR offset (1/100 in): horizontal {0}, vertical {1}", profile.MicrHorizontalOffset, profile.MicrVerticalOffset);
        yield return "Page bounds (1/100 in): " + Format(diagnostics.PageBounds);
        yield return "Margin bounds (1/100 in): " + Format(diagnostics.MarginBounds);
        yield return "Printable area (1/100 in): " + Format(diagnostics.PrintableArea);
        yield return Format("Hard margins (1/100 in): X {0}, Y {1}", diagnostics.HardMarginX, diagnostics.HardMarginY);
        yield return Format("Resolution (DPI): {0} × {1}", diagnostics.DpiX, diagnostics.DpiY);
        yield return "Rulers: inches and tenths from the paper's top and left edges, with no offsets.";
        yield return "Boxes: the first check's fields, moved by the offsets above.";
    }

    private static string Format(RectangleF value) =>
        Format("X {0}, Y {1}, width {2}, height {3}", value.X, value.Y, value.Width, value.Height);

    /// <summary>
    /// Every number goes through the invariant culture, so decimals print with '.' whatever the
    /// system locale.
    /// </summary>
    private static string Format(string format, params object[] values) =>
        string.Format(CultureInfo.InvariantCulture, format, values);

    /// <summary>
    /// Insets 0.02 inch from the left and 0.01 inch from the top; Math.Max keeps the size at zero
    /// or more, so a 0.03 inch wide box gives width 0.
    /// </summary>
    private static RectangleF Inset(RectangleF box) => new(box.X + 0.02f, box.Y + 0.01f, Math.Max(0f, box.Width - 0.04f), Math.Max(0f, box.Height - 0.02f));
}
