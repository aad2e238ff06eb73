/*
 * Draws check sheets with GDI+ in inch page units. RenderSheet sets quality hints and draws each
 * check into its matching layout region. RenderBitmap runs RenderSheet on a white bitmap sized
 * from the page. RenderCheck clips to the region shifted by the printer profile, then draws by
 * print mode: first the body (background, MICR clear zone, form lines, text fields, signature),
 * then the MICR line, then any watermark. Text and background images go through UseDeviceUnits,
 * which switches to device units for Mono's libgdiplus and is always followed by restoring the
 * page unit. Each method that changes the caller's Graphics saves its state and restores it in a
 * finally block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using CheckPrinterPro.Core.Geometry;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Micr;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Printing.Fonts;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Production check renderer. Provide a dedicated renderer for the printer thread;
/// GDI+ graphics objects cannot be shared across threads.
/// </summary>
public sealed class CheckRenderer : ICheckRenderer
{
    /// <summary>
    /// Looking up the Mono.Runtime type succeeds only under Mono. It is checked once per process
    /// and decides font scaling and the choice between point and pixel device units.
    /// </summary>
    private static readonly bool IsMono = Type.GetType("Mono.Runtime") is not null;

    private readonly IMicrEncoder _micrEncoder;
    private readonly IMicrFontProvider _micrFontProvider;
    /// <summary>
    /// Used for every background, logo and signature load.
    /// </summary>
    private readonly ISafeImageLoader _imageLoader;

    public CheckRenderer(
        IMicrEncoder micrEncoder,
        IMicrFontProvider micrFontProvider,
        ISafeImageLoader? imageLoader = null)
    {
        _micrEncoder = micrEncoder;
        _micrFontProvider = micrFontProvider;
        // Without an injected loader, the SafeImageLoader limits on extension, size and dimensions
        // apply.
        _imageLoader = imageLoader ?? new SafeImageLoader();
    }

    public void RenderSheet(
        Graphics graphics,
        CheckSheet sheet,
        CheckLayout layout,
        PrinterProfile printerProfile,
        CheckRenderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(graphics);

        sheet.Validate();
        // The state is saved before the page unit and hints change, so the finally block gives the
        // caller its own settings back even when a check throws.
        GraphicsState state = graphics.Save();
        try
        {
            graphics.PageUnit = GraphicsUnit.Inch;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // This is tested before anything is drawn. With 3 checks and 2 regions it throws; with
            // 2 checks and 3 regions it draws two checks and leaves the third region blank.
            if (sheet.Checks.Count > layout.Regions.Count)
            {
                throw new InvalidOperationException("The layout has too few check regions.");
            }

            // Check i always goes into region i. A null options falls back to Production for every
            // check.
            for (int position = 0; position < sheet.Checks.Count; position++)
            {
                RenderCheck(
                    graphics,
                    sheet.Checks[position],
                    layout,
                    layout.Regions[position],
                    printerProfile,
                    options ?? CheckRenderOptions.Production);
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// The bitmap size is the page size in inches times dpi. An 8.5 by 11 inch page at 100 DPI
    /// gives 850 by 1100 pixels.
    /// </summary>
    public Bitmap RenderBitmap(
        CheckSheet sheet,
        CheckLayout layout,
        PrinterProfile printerProfile,
        int dpi = 100,
        CheckRenderOptions? options = null)
    {
        // Both ends are inclusive, so 72 and 1200 are accepted.
        if (dpi is < 72 or > 1200)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi));
        }

        var bitmap = new Bitmap(
            (int)Math.Round(PhysicalUnits.ToInches(layout.PageSize.Width) * dpi),
            (int)Math.Round(PhysicalUnits.ToInches(layout.PageSize.Height) * dpi));
        // Setting the resolution makes the Graphics report DpiX and DpiY equal to dpi, which
        // DrawString and DrawBackground use to turn inches into pixels.
        bitmap.SetResolution(dpi, dpi);
        try
        {
            using Graphics graphics = Graphics.FromImage(bitmap);
            // A new bitmap starts transparent, so it is cleared to give an opaque paper colour
            // under the check.
            graphics.Clear(Color.White);
            RenderSheet(graphics, sheet, layout, printerProfile, options);
        }
        catch
        {
            // On failure no one else holds the bitmap, so it is disposed here before the exception
            // is rethrown.
            bitmap.Dispose();
            throw;
        }

        // The caller owns the returned bitmap and must dispose it; only the Graphics is disposed
        // here, and the bitmap too when rendering fails.
        return bitmap;
    }

    [SuppressMessage(
        "Maintainability",
        "CA1502:Avoid excessive complexity",
        Justification = "Each branch represents an independent check field with its own null-safe drawing rule, keeping the full document visible in one method.")]
    private void RenderCheck(
        Graphics graphics,
        CheckDocument document,
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile,
        CheckRenderOptions options)
    {
        // The origin is the region offset plus the profile calibration offset. The clip and the
        // watermark both use these bounds.
        PhysicalRectangle bounds = LayoutCalculator.RegionBounds(layout, region, profile);
        GraphicsState state = graphics.Save();
        // The clip keeps backgrounds, text and watermarks from spilling into neighbouring checks
        // on the same sheet. Restoring the state in finally removes the clip again.
        graphics.SetClip(ToInches(bounds));
        try
        {
            // Body and MICR are decided separately, so a mode can print either one without the
            // other.
            bool includeBody = CheckPrintModePolicy.IncludesBody(options.PrintMode);
            bool includeMicr = CheckPrintModePolicy.IncludesMicr(options.PrintMode);
            if (includeBody)
            {
                // The background is drawn first so that every later line and text paints over it.
                // The clear zone then lightens the background behind the MICR band.
                DrawBackground(
                    graphics,
                    document.Images.BackgroundPath,
                    bounds,
                    document.Images.BackgroundAppearance ?? BackgroundAppearance.Default);
                DrawMicrClearZone(graphics, layout, region, profile);
            }

            if (options.ShowDiagnosticGuides)
            {
                using var pen = new Pen(Color.FromArgb(170, Color.RoyalBlue), 0.008f)
                {
                    DashStyle = DashStyle.Dash
                };
                graphics.DrawRectangle(pen, ToInches(bounds));
            }
            // Readability mode needs both the appearance flag and a non-blank background path; it
            // does not check that the file exists. It makes every field font bold through
            // CreateFont, but not the MICR font.
            bool enhancedReadability = (document.Images.BackgroundAppearance ?? BackgroundAppearance.Default)
                .EnhancedTextReadability && !string.IsNullOrWhiteSpace(document.Images.BackgroundPath);
            // All fonts are created before any drawing and are disposed when the try block ends.
            var content = CheckRenderContent.From(document);
            using Font payerFont = CreateFont(layout.Payer.Style, enhancedReadability);
            using Font bankNameFont = CreateFont(layout.Bank.Style with
            {
                SizeInPoints = Math.Max(9f, layout.Bank.Style.SizeInPoints + 1f),
                Bold = true
            }, enhancedReadability);
            using Font bankAddressFont = CreateFont(layout.Bank.Style, enhancedReadability);
            using Font checkNumberFont = CreateFont(layout.CheckNumber.Style, enhancedReadability);
            using Font dateFont = CreateFont(layout.Date.Style, enhancedReadability);
            using Font payeeFont = CreateFont(layout.Payee.Style, enhancedReadability);
            using Font payeeLabelFont = CreateFont(layout.Payee.Style with
            {
                SizeInPoints = 8f,
                Bold = false
            }, enhancedReadability);
            using Font numericFont = CreateFont(layout.NumericAmount.Style, enhancedReadability);
            using Font writtenFont = CreateFont(layout.WrittenAmount.Style, enhancedReadability);
            using Font memoFont = CreateFont(layout.Memo.Style, enhancedReadability);

            // Form lines are drawn before the text so the text sits on top of them.
            if (includeBody)
            {
                DrawFormStructure(graphics, layout, region, profile);
                DrawAccountHolder(graphics, content, layout, region, profile, payerFont);
                DrawBankHeader(
                    graphics,
                    document,
                    content,
                    layout,
                    region,
                    profile,
                    bankNameFont,
                    bankAddressFont);
                DrawText(
                    graphics,
                    content.CheckNumber,
                    checkNumberFont,
                    LayoutCalculator.Place(layout.CheckNumber.Bounds, region, profile),
                    layout.CheckNumber.Style);
                DrawText(
                    graphics,
                    content.Date,
                    dateFont,
                    LayoutCalculator.Place(layout.Date.Bounds, region, profile),
                    layout.Date.Style);
                // The fixed label is right-aligned so it ends against the edge of its geometry
                // box, next to the payee field.
                DrawText(
                    graphics,
                    "Pay to the order of",
                    payeeLabelFont,
                    LayoutCalculator.Place(CheckFormGeometry.PayeeLabelBounds(layout), region, profile),
                    layout.Payee.Style with
                    {
                        SizeInPoints = 8f,
                        Bold = false,
                        HorizontalAlignment = LayoutHorizontalAlignment.Right
                    });
                DrawText(
                    graphics,
                    content.Payee,
                    payeeFont,
                    LayoutCalculator.Place(layout.Payee.Bounds, region, profile),
                    layout.Payee.Style);
                DrawText(
                    graphics,
                    content.NumericAmount,
                    numericFont,
                    LayoutCalculator.Place(layout.NumericAmount.Bounds, region, profile),
                    layout.NumericAmount.Style);
                DrawText(
                    graphics,
                    content.WrittenAmount,
                    writtenFont,
                    LayoutCalculator.Place(layout.WrittenAmount.Bounds, region, profile),
                    layout.WrittenAmount.Style);
                DrawText(
                    graphics,
                    content.Memo,
                    memoFont,
                    LayoutCalculator.Place(layout.Memo.Bounds, region, profile),
                    layout.Memo.Style);
                // A missing or damaged signature image is skipped without error.
                DrawOptionalImage(
                    graphics,
                    document.Images.LocalSignaturePath,
                    LayoutCalculator.Place(layout.Signature, region, profile));
            }

            // The MICR font comes from the provider at the layout's size. Placing with isMicr adds
            // the profile's MICR offsets on top of the normal calibration.
            if (includeMicr)
            {
                using Font micrFont = _micrFontProvider.CreateFont(layout.Micr.Style.SizeInPoints);
                DrawText(
                    graphics,
                    _micrEncoder.Encode(document.Micr),
                    micrFont,
                    LayoutCalculator.Place(layout.Micr.Bounds, region, profile, isMicr: true),
                    layout.Micr.Style);
            }

            // Sample documents always get the fixed text, which overrides options.Watermark. They
            // also get a larger font (25 point against 19) and a stronger red (alpha 105 against
            // 65 of 255).
            string? watermark = document.IsSample
                ? "SAMPLE / VOID — NOT NEGOTIABLE"
                : options.Watermark;
            if (!string.IsNullOrWhiteSpace(watermark))
            {
                using var font = new Font(
                    "Segoe UI",
                    document.IsSample ? 25 : 19,
                    FontStyle.Bold,
                    GraphicsUnit.Point);
                using var brush = new SolidBrush(Color.FromArgb(
                    document.IsSample ? 105 : 65,
                    Color.Red));
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                // The watermark is centred over the whole check bounds. The null-forgiving
                // operator relies on the whitespace test just above.
                DrawString(graphics, watermark!, font, brush, ToInches(bounds), format);
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private static void DrawAccountHolder(
        Graphics graphics,
        CheckRenderContent content,
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile,
        Font font)
    {
        // Exactly one band is requested per payer line, and each line is vertically centred in its
        // own band.
        IReadOnlyList<PhysicalRectangle> lines = CheckFormGeometry.AccountHolderLineBounds(
            layout,
            content.PayerLines.Count);

        for (int index = 0; index < content.PayerLines.Count; index++)
        {
            DrawText(
                graphics,
                content.PayerLines[index],
                font,
                LayoutCalculator.Place(lines[index], region, profile),
                layout.Payer.Style with { VerticalAlignment = LayoutVerticalAlignment.Center });
        }
    }

    private void DrawBankHeader(
        Graphics graphics,
        CheckDocument document,
        CheckRenderContent content,
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile,
        Font bankNameFont,
        Font bankAddressFont)
    {
        // A logo counts only if its file exists. A file that exists but fails to load still
        // reserves logo space, and that space stays blank because DrawOptionalImage swallows the
        // failure.
        bool hasLogo = !string.IsNullOrWhiteSpace(document.Images.LogoPath)
                       && File.Exists(document.Images.LogoPath);
        // Samples reserve logo space even without a logo so that a placeholder can be drawn there.
        // Both flags go to the geometry so it can arrange the name and address around the logo.
        bool hasLogoSpace = hasLogo || document.IsSample;
        bool hasBankName = !string.IsNullOrWhiteSpace(content.BankName);
        BankHeaderGeometry header = CheckFormGeometry.BankHeader(layout, hasBankName, hasLogoSpace);

        if (hasLogo)
        {
            DrawOptionalImage(
                graphics,
                document.Images.LogoPath,
                LayoutCalculator.Place(header.LogoBounds, region, profile));
        }
        else if (document.IsSample)
        {
            DrawSampleLogo(
                graphics,
                LayoutCalculator.Place(header.LogoBounds, region, profile));
        }

        if (hasBankName)
        {
            DrawText(
                graphics,
                content.BankName,
                bankNameFont,
                LayoutCalculator.Place(header.BankNameBounds, region, profile),
                layout.Bank.Style with
                {
                    Bold = true,
                    HorizontalAlignment = LayoutHorizontalAlignment.Center
                });
        }

        // Name and address are tested separately, so either one can print alone in its own centred
        // box.
        if (!string.IsNullOrWhiteSpace(content.BankAddress))
        {
            DrawText(
                graphics,
                content.BankAddress,
                bankAddressFont,
                LayoutCalculator.Place(header.BankAddressBounds, region, profile),
                layout.Bank.Style with
                {
                    HorizontalAlignment = LayoutHorizontalAlignment.Center
                });
        }
    }

    /// <summary>
    /// The ellipse fills the whole placed rectangle and the text is centred inside it. The pen
    /// width is in inches because of the page unit set in RenderSheet.
    /// </summary>
    private static void DrawSampleLogo(Graphics graphics, PhysicalRectangle bounds)
    {
        RectangleF rectangle = ToInches(bounds);
        using var pen = new Pen(Color.FromArgb(45, 75, 105), 0.018f);
        using var brush = new SolidBrush(Color.FromArgb(45, 75, 105));
        using var font = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Point);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        graphics.DrawEllipse(pen, rectangle);
        DrawString(graphics, "LB", font, brush, rectangle, format);
    }

    /// <summary>
    /// Draws the fixed form lines with a pen 0.008 inch wide: underlines for the date, payee,
    /// written amount and memo, a box around the numeric amount, and a signature rule.
    /// </summary>
    private static void DrawFormStructure(
        Graphics graphics,
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile)
    {
        using var pen = new Pen(Color.Black, 0.008f);
        DrawBottomLine(graphics, pen, LayoutCalculator.Place(layout.Date.Bounds, region, profile));
        DrawBottomLine(graphics, pen, LayoutCalculator.Place(layout.Payee.Bounds, region, profile));

        graphics.DrawRectangle(
            pen,
            ToInches(LayoutCalculator.Place(layout.NumericAmount.Bounds, region, profile)));
        DrawBottomLine(
            graphics,
            pen,
            LayoutCalculator.Place(layout.WrittenAmount.Bounds, region, profile));
        DrawBottomLine(graphics, pen, LayoutCalculator.Place(layout.Memo.Bounds, region, profile));

        PhysicalRectangle signatureLine = LayoutCalculator.Place(
            layout.SignatureLine,
            region,
            profile);
        // The signature rule runs along the top edge (Y) of the SignatureLine rectangle, unlike
        // the field underlines, which use Bottom.
        graphics.DrawLine(
            pen,
            PhysicalUnits.ToInches(signatureLine.X),
            PhysicalUnits.ToInches(signatureLine.Y),
            PhysicalUnits.ToInches(signatureLine.Right),
            PhysicalUnits.ToInches(signatureLine.Y));
    }

    /// <summary>
    /// Draws a line along the bottom edge of a field's placed rectangle.
    /// </summary>
    private static void DrawBottomLine(Graphics graphics, Pen pen, PhysicalRectangle bounds)
    {
        graphics.DrawLine(
            pen,
            PhysicalUnits.ToInches(bounds.X),
            PhysicalUnits.ToInches(bounds.Bottom),
            PhysicalUnits.ToInches(bounds.Right),
            PhysicalUnits.ToInches(bounds.Bottom));
    }

    [SuppressMessage(
        "Design",
        "MA0051:Method is too long",
        Justification = "Focused internal rendering method splitting would scatter tightly coupled GDI+ state changes.")]
    private static void DrawText(
        Graphics graphics,
        string text,
        Font font,
        PhysicalRectangle bounds,
        LayoutTextStyle style)
    {
        // GenericTypographic removes GDI+'s extra padding. NoWrap with EllipsisCharacter keeps
        // each field on one line and cuts overlong text with an ellipsis inside the bounds.
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        // Any horizontal value other than Center or Right maps to Near, and any vertical value
        // other than Top or Bottom maps to Center.
        format.Alignment = style.HorizontalAlignment switch
        {
            LayoutHorizontalAlignment.Center => StringAlignment.Center,
            LayoutHorizontalAlignment.Right => StringAlignment.Far,
            _ => StringAlignment.Near
        };
        format.LineAlignment = style.VerticalAlignment switch
        {
            LayoutVerticalAlignment.Top => StringAlignment.Near,
            LayoutVerticalAlignment.Bottom => StringAlignment.Far,
            _ => StringAlignment.Center
        };

        DrawString(graphics, text, font, Brushes.Black, ToInches(bounds), format);
    }

    /// <summary>
    /// Draws text into a rectangle given in inches. Mono's libgdiplus ignores the inch page unit
    /// for text, so the text is drawn in device units (inches times DPI), which Windows GDI+
    /// places the same way; libgdiplus's printer surface measures text in points. libgdiplus also
    /// sizes fonts for a 96 DPI display, so under Mono the font is scaled to the device.
    /// </summary>
    internal static void DrawString(Graphics graphics, string text, Font font, Brush brush, RectangleF inches, StringFormat format)
    {
        // UseDeviceUnits changes PageUnit, so the old unit is kept and restored in finally even if
        // drawing throws.
        GraphicsUnit unit = graphics.PageUnit;
        (float dpiX, float dpiY) = UseDeviceUnits(graphics);
        // Only under Mono is the font rescaled by dpiY/96. A 10 point font at 300 DPI becomes
        // 31.25 point; on the Mono printer surface, where dpiY is 72, it becomes 7.5 point.
        Font? scaled = IsMono ? new Font(font.FontFamily, font.SizeInPoints * dpiY / 96f, font.Style, GraphicsUnit.Point) : null;
        try
        {
            // The rectangle is moved from inches into device units. At 300 DPI, X = 1.5 inches
            // becomes 450.
            graphics.DrawString(
                text,
                scaled ?? font,
                brush,
                new RectangleF(inches.X * dpiX, inches.Y * dpiY, inches.Width * dpiX, inches.Height * dpiY),
                format);
        }
        finally
        {
            graphics.PageUnit = unit;
            scaled?.Dispose();
        }
    }

    /// <summary>
    /// Sets the page unit to device units and returns how many make an inch: pixels, or points on
    /// the libgdiplus printer surface.
    /// </summary>
    private static (float X, float Y) UseDeviceUnits(Graphics graphics)
    {
        // The printer case needs both Mono and an empty visible clip once the clip is reset.
        bool monoPrinter = IsMono && HasNoPixels(graphics);
        graphics.PageUnit = monoPrinter ? GraphicsUnit.Point : GraphicsUnit.Pixel;
        // Outside the Mono printer case, the device's own DPI gives the number of pixels per inch.
        return monoPrinter ? (72f, 72f) : (graphics.DpiX, graphics.DpiY);
    }

    /// <summary>
    /// The libgdiplus printer surface has no pixels, so with the clip reset nothing is visible.
    /// </summary>
    private static bool HasNoPixels(Graphics graphics)
    {
        // Saving and restoring around ResetClip leaves the caller's clip unchanged after the
        // probe.
        GraphicsState state = graphics.Save();
        graphics.ResetClip();
        bool empty = graphics.IsVisibleClipEmpty;
        graphics.Restore(state);
        return empty;
    }

    private void DrawOptionalImage(Graphics graphics, string? path, PhysicalRectangle bounds)
    {
        // A blank path or a missing file means there is nothing to draw, so the method returns
        // silently.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            using Bitmap image = _imageLoader.LoadDetached(path);
            // The pixel size is used only for its aspect ratio; Contain then centres the image in
            // the field without distortion.
            RectangleF destination = ImagePlacement.Contain(
                new SizeF(image.Width, image.Height),
                ToInches(bounds));
            graphics.DrawImage(image, destination);
        }
        catch (Exception exception) when (IsRecoverableImageFailure(exception))
        {
            // A damaged or unsupported optional image must not prevent legally required text and MICR.
        }
    }

    /// <summary>
    /// Draws the background at the requested opacity, fitted by mode. Contain shrinks the
    /// destination to the image's proportions, Cover crops the source to the destination's
    /// proportions, and any other mode stretches the whole image over the check bounds.
    /// </summary>
    private void DrawBackground(
        Graphics graphics,
        string? path,
        PhysicalRectangle bounds,
        BackgroundAppearance appearance)
    {
        // Zero opacity would draw nothing visible, so the load is skipped entirely.
        if (string.IsNullOrWhiteSpace(path)
            || !File.Exists(path)
            || appearance.OpacityPercent == 0)
        {
            return;
        }

        Bitmap image;
        try
        {
            image = _imageLoader.LoadDetached(path);
        }
        catch (Exception exception) when (IsRecoverableImageFailure(exception))
        {
            // Only the recoverable exception types are swallowed; any other load failure
            // propagates out of the render.
            return;
        }

        using (image)
        {
            RectangleF destination = ToInches(bounds);
            var sourceRectangle = new RectangleF(0, 0, image.Width, image.Height);
            if (appearance.Mode == BackgroundImageMode.Contain)
            {
                destination = ImagePlacement.Contain(
                    new SizeF(image.Width, image.Height),
                    destination);
            }
            else if (appearance.Mode == BackgroundImageMode.Cover)
            {
                sourceRectangle = ImagePlacement.CoverSource(
                    new SizeF(image.Width, image.Height),
                    destination.Size);
            }

            using var attributes = new ImageAttributes();
            // OpacityPercent 40 gives 0.4, so every pixel's alpha is multiplied by 0.4.
            float opacity = appearance.OpacityPercent / 100f;
            // The matrix is the identity except for Matrix33, so colours pass through unchanged
            // and only alpha is scaled.
            var matrix = new ColorMatrix
            {
                Matrix00 = 1,
                Matrix11 = 1,
                Matrix22 = 1,
                Matrix33 = opacity,
                Matrix44 = 1
            };
            attributes.SetColorMatrix(matrix);

            // The three points give the upper-left, upper-right and lower-left corners, which is
            // the DrawImage overload that accepts both a source rectangle and ImageAttributes.
            // libgdiplus scales only the first corner by the inch page unit, so the corners are
            // given in device units, as DrawString does for text.
            GraphicsUnit unit = graphics.PageUnit;
            (float dpiX, float dpiY) = UseDeviceUnits(graphics);
            // The page unit is restored in finally so later field text is placed in inches again.
            try
            {
                graphics.DrawImage(
                    image,
                    [
                        new PointF(destination.Left * dpiX, destination.Top * dpiY),
                        new PointF(destination.Right * dpiX, destination.Top * dpiY),
                        new PointF(destination.Left * dpiX, destination.Bottom * dpiY)
                    ],
                    sourceRectangle,
                    GraphicsUnit.Pixel,
                    attributes);
            }
            finally
            {
                graphics.PageUnit = unit;
            }
        }
    }

    /// <summary>
    /// Paints a near-opaque white rectangle (alpha 242 of 255) over the MICR band, reaching 10
    /// physical units beyond it on every side, so background artwork does not show behind the MICR
    /// characters.
    /// </summary>
    private static void DrawMicrClearZone(
        Graphics graphics,
        CheckLayout layout,
        CheckRegion region,
        PrinterProfile profile)
    {
        PhysicalRectangle micr = LayoutCalculator.Place(
            layout.Micr.Bounds,
            region,
            profile,
            isMicr: true);
        // A MICR box at (X, Y) with width W grows to start at (X−10, Y−10) with width W+20 and
        // height H+20.
        var clearZone = new PhysicalRectangle(
            micr.X - 10f,
            micr.Y - 10f,
            micr.Width + 20f,
            micr.Height + 20f);
        using var brush = new SolidBrush(Color.FromArgb(242, Color.White));
        graphics.FillRectangle(brush, ToInches(clearZone));
    }

    /// <summary>
    /// Uses a bold face when the style requests it, or when enhanced readability is applied
    /// over a user background.
    /// </summary>
    private static Font CreateFont(LayoutTextStyle style, bool enhancedReadability = false) =>
        new(
            style.FontFamily,
            style.SizeInPoints,
            (style.Bold || enhancedReadability) ? FontStyle.Bold : FontStyle.Regular,
            GraphicsUnit.Point);

    /// <summary>
    /// Only these four types count as damaged or unsupported images; callers let every other
    /// exception through.
    /// </summary>
    private static bool IsRecoverableImageFailure(Exception exception) =>
        exception is InvalidDataException
            or NotSupportedException
            or ArgumentException
            or ExternalException;

    /// <summary>
    /// Converts each coordinate separately, giving a rectangle that matches the inch page unit set
    /// in RenderSheet.
    /// </summary>
    internal static RectangleF ToInches(PhysicalRectangle value) => new(
        PhysicalUnits.ToInches(value.X),
        PhysicalUnits.ToInches(value.Y),
        PhysicalUnits.ToInches(value.Width),
        PhysicalUnits.ToInches(value.Height));
}
