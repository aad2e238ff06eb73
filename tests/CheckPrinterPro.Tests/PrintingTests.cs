/*
 * Renders checks to 100 DPI bitmaps and reads pixels back to verify which parts get ink and where,
 * along with direct tests of layout math, image fitting, image loading and print-job
 * authorisation. Render draws a sheet with the default layout and profile, Placed maps a layout
 * box into the first check region, and Ink returns the bounding rectangle of matching pixels
 * inside a box. Most assertions therefore reduce to whether that rectangle is empty or how far it
 * moved. One MicrFontLoader serves every render in a test and is disposed with the instance, and
 * the print-job tests collect submitted documents in a list.
 */
using System.Drawing;
using System.Drawing.Printing;
using CheckPrinterPro.Core.Geometry;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Core.Micr;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Printing.Calibration;
using CheckPrinterPro.Printing.Fonts;
using CheckPrinterPro.Printing.Printing;
using CheckPrinterPro.Printing.Rendering;

namespace CheckPrinterPro.Tests;

/// <summary>
/// Pages are rendered at 100 DPI, so one layout unit is one pixel. The MICR font must be installed
/// for fontconfig (.ci/run does it) for the MICR line to get ink under Mono.
/// </summary>
public sealed class PrintingTests : IDisposable
{
    /// <summary>
    /// Region 1 of this layout starts at (25, 375), as the calculator test below works out.
    /// </summary>
    private static readonly CheckLayout Layout = BuiltInCheckLayouts.Default;
    /// <summary>
    /// Holds the loaded MICR font for every render in one test and is released in Dispose.
    /// </summary>
    private readonly MicrFontLoader _fonts = new();

    public void Dispose() => _fonts.Dispose();

    /// <summary>
    /// Body ink is checked in three boxes and MICR ink in one; each mode must ink exactly the
    /// expected ones.
    /// </summary>
    [Theory]
    [InlineData(CheckPrintMode.Complete, true, true)]
    [InlineData(CheckPrintMode.BodyOnly, true, false)]
    [InlineData(CheckPrintMode.MicrOnly, false, true)]
    public void PrintModeDecidesWhetherTheBodyAndTheMicrLineGetInk(CheckPrintMode mode, bool body, bool micr)
    {
        using Bitmap page = Render(Check(), options: CheckRenderOptions.ForProduction(mode));

        // Placed maps the field box from layout coordinates into page coordinates of the first
        // check.
        Assert.Equal(body, !Ink(page, Placed(Layout.Payee.Bounds)).IsEmpty);
        Assert.Equal(body, !Ink(page, Placed(Layout.NumericAmount.Bounds)).IsEmpty);
        // Everything of the first check above the MICR clear zone.
        Assert.Equal(body, !Ink(page, new PhysicalRectangle(25, 25, 800, 255)).IsEmpty);
        // isMicr makes Placed apply the MICR offsets, as the renderer does for that line.
        Assert.Equal(micr, !Ink(page, Placed(Layout.Micr.Bounds, isMicr: true)).IsEmpty);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void OnlyASampleCheckCarriesTheRedWatermark(bool sample, bool red)
    {
        using Bitmap page = Render(Check(sample));

        // Only strongly red pixels count (R above 200, G and B below 200), so black text and grey
        // lines do not match.
        Rectangle ink = Ink(page, Layout.Regions[0].Bounds, color => color.R > 200 && color.G < 200 && color.B < 200);
        Assert.Equal(red, !ink.IsEmpty);
    }

    [Fact]
    public void TheBackgroundFillsTheCheckFadedToItsOpacity()
    {
        // A solid blue 40 by 20 PNG in the temp folder, used as the background image.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        using (var blue = new Bitmap(40, 20))
        {
            // The Graphics is disposed before Save, so the drawing is complete when the file is
            // written.
            using (Graphics graphics = Graphics.FromImage(blue)) graphics.Clear(Color.Blue);
            blue.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        try
        {
            var images = new CheckImageOptions(BackgroundPath: path, BackgroundAppearance: BackgroundAppearance.Default with { OpacityPercent = 50 });
            using Bitmap page = Render(Check() with { Images = images });

            // A single pixel in the first check is expected to show only the faded background.
            Color paper = page.GetPixel(300, 230);
            // Blue at 50% over white paper gives R and G of about 255 × 0.5 ≈ 127 while B stays
            // 255; the range 120 to 135 leaves room for rounding in the blend.
            Assert.InRange(paper.R, 120, 135);
            Assert.Equal(255, paper.B);
        }
        finally
        {
            // Deleted in finally, so a failed assertion doesn't leave the file behind.
            File.Delete(path);
        }
    }

    [Fact]
    public void PrinterOffsetsMoveTheBodyAndMicrOffsetsMoveOnlyTheMicrLine()
    {
        // The body moves 20 right and 10 down; the MICR line also gets 30 more horizontally, so it
        // moves 50 right and 10 down in total.
        var shifted = PrinterProfile.Default with { HorizontalOffset = 20, VerticalOffset = 10, MicrHorizontalOffset = 30 };
        using Bitmap plain = Render(Check());
        using Bitmap moved = Render(Check(), shifted);
        // Wide enough for the amount in words and the MICR line in both places.
        var wordsArea = new PhysicalRectangle(40, 178, 400, 30);
        var micrArea = new PhysicalRectangle(60, 285, 760, 62);

        // Ink bounds are measured in the same fixed boxes before and after, and AssertMoved allows
        // one pixel either way.
        AssertMoved(Ink(plain, wordsArea), Ink(moved, wordsArea), 20, 10);
        AssertMoved(Ink(plain, micrArea), Ink(moved, micrArea), 50, 10);
    }

    [Fact]
    public void CalibrationPagePlacesTheMicrBoxAtTheMicrOffsetAndWritesItsText()
    {
        var profile = PrinterProfile.Default with { MicrHorizontalOffset = 20 };
        // 850 by 1,100 pixels at 100 DPI is an 8.5 by 11 inch page, so pixels equal layout units.
        using var page = new Bitmap(850, 1_100);
        page.SetResolution(100, 100);
        using (Graphics graphics = Graphics.FromImage(page))
        {
            graphics.Clear(Color.White);
            new CalibrationPageRenderer().Render(graphics, Layout, profile, PrinterDiagnosticData.DigitalPreview(profile));
        }

        // The MICR box's left edge is at 25 + 50 + 20 = 95 and not at 75 without the offset.
        Assert.False(Ink(page, new PhysicalRectangle(93, 300, 4, 30), inset: 0).IsEmpty);
        // A 4-pixel strip at the unshifted edge, with inset 0, must stay blank, which shows the
        // box moved rather than grew wider.
        Assert.True(Ink(page, new PhysicalRectangle(73, 300, 4, 30), inset: 0).IsEmpty);
        // The heading below the first check region.
        Assert.False(Ink(page, new PhysicalRectangle(75, 395, 400, 30)).IsEmpty);
    }

    [Fact]
    public void FormsModeLeavesTheEntryFieldsBlankAndKeepsTheMemoLabel()
    {
        // Forms mode blanks the fields filled in by hand but keeps the check number and the payer
        // lines from the account.
        CheckRenderContent content = CheckRenderContent.From(Check(mode: CheckContentMode.Forms));

        Assert.Equal(new[] { "", "", "", "" }, new[] { content.Date, content.Payee, content.NumericAmount, content.WrittenAmount });
        Assert.Equal("Memo", content.Memo);
        Assert.Equal("1001", content.CheckNumber);
        Assert.Equal(new[] { "Jane Holder", "1 Elm Street" }, content.PayerLines);
    }

    [Fact]
    public void LayoutCalculatorAddsRegionAndPrinterOffsetsAndMicrOffsetsOnlyForMicr()
    {
        var profile = PrinterProfile.Default with { HorizontalOffset = 3, VerticalOffset = -4, MicrHorizontalOffset = 5, MicrVerticalOffset = 7 };
        CheckRegion region = Layout.Regions[1];
        var box = new PhysicalRectangle(10, 20, 30, 40);

        // Region 1 sits at (25, 375): 10 + 25 + 3 = 38 and 20 + 375 − 4 = 391, and the size is
        // unchanged.
        Assert.Equal(new PhysicalRectangle(38, 391, 30, 40), LayoutCalculator.Place(box, region, profile));
        // MICR adds 5 and 7 more, giving 43 and 398.
        Assert.Equal(new PhysicalRectangle(43, 398, 30, 40), LayoutCalculator.Place(box, region, profile, isMicr: true));
        // Region bounds get only the printer offsets: 25 + 3 = 28 and 375 − 4 = 371, with the
        // region's own size of 800 by 325.
        Assert.Equal(new PhysicalRectangle(28, 371, 800, 325), LayoutCalculator.RegionBounds(Layout, region, profile));
    }

    [Fact]
    public void ImagePlacementKeepsTheImageProportions()
    {
        // A 4:2 image in a 1 by 1 box fits at width 1 and height 0.5, centred vertically: 20 + (1
        // − 0.5) / 2 = 20.25.
        Assert.Equal(new RectangleF(10, 20.25f, 1, 0.5f), ImagePlacement.Contain(new SizeF(4, 2), new RectangleF(10, 20, 1, 1)));
        // CoverSource crops the source: for a 2:1 target, a 400 by 100 image keeps 200 by 100 from
        // the centre, at x = (400 − 200) / 2 = 100.
        Assert.Equal(new RectangleF(100, 0, 200, 100), ImagePlacement.CoverSource(new SizeF(400, 100), new SizeF(2, 1)));
        // A tall 100 by 400 image for a square target keeps 100 by 100 at y = (400 − 100) / 2 =
        // 150.
        Assert.Equal(new RectangleF(0, 150, 100, 100), ImagePlacement.CoverSource(new SizeF(100, 400), new SizeF(1, 1)));
        // A zero width in either the image or the target size is rejected with an exception
        // instead of being divided by.
        Assert.Throws<ArgumentOutOfRangeException>(() => ImagePlacement.Contain(new SizeF(0, 2), new RectangleF(0, 0, 1, 1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ImagePlacement.CoverSource(new SizeF(4, 2), new SizeF(0, 1)));
    }

    [Fact]
    public void SafeImageLoaderRefusesOtherTypesAndMissingFiles()
    {
        var loader = new SafeImageLoader();

        // The .gif is refused for its type; the .png has a random name and is refused as missing.
        Assert.Throws<NotSupportedException>(() => loader.LoadDetached(Path.Combine(Path.GetTempPath(), "logo.gif")));
        Assert.Throws<FileNotFoundException>(() => loader.LoadDetached(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png")));
    }

    [Fact]
    public async Task AnUnlicensedCheckIsRefusedWithThePolicyMessage()
    {
        var submitted = new List<PrintDocument>();
        // submitted.Add is the submit delegate, so the list holds exactly what would reach the
        // printer.
        var jobs = new PrintJobCoordinator(new MissingLicense(), submitted.Add);
        using var document = new PrintDocument();

        PrintJobResult result = await jobs.SubmitAsync(document, PrintOutputKind.Production);

        Assert.Equal(PrintJobState.AuthorizationRequired, result.State);
        // The result carries the same text the policy gives for a missing licence.
        Assert.Equal(PrintAuthorizationPolicy.DenialMessage(MissingLicense.Status), result.UserMessage);
        Assert.Empty(submitted);
    }

    [Fact]
    public async Task ATestVoidCheckIsSubmittedWithoutALicence()
    {
        var submitted = new List<PrintDocument>();
        var jobs = new PrintJobCoordinator(new MissingLicense(), submitted.Add);
        using var document = new PrintDocument();

        // Diagnostic test-void output bypasses licensing, so it goes through even with a Missing
        // licence.
        PrintJobResult result = await jobs.SubmitAsync(document, PrintOutputKind.DiagnosticTestVoid);

        Assert.Equal(PrintJobState.Submitted, result.State);
        Assert.Same(document, Assert.Single(submitted));
    }

    [Fact]
    public async Task AFailingSubmitReportsItsExceptionType()
    {
        // Only the submit delegate is given; the exception it throws must come back as a Failed
        // result named by its type, not be rethrown.
        var jobs = new PrintJobCoordinator(submitDocument: _ => throw new InvalidOperationException("Paper jam."));
        using var document = new PrintDocument();

        PrintJobResult result = await jobs.SubmitAsync(document, PrintOutputKind.DiagnosticTestVoid);

        Assert.Equal(PrintJobState.Failed, result.State);
        Assert.Equal(typeof(InvalidOperationException).FullName, result.TechnicalErrorType);
    }

    /// <summary>
    /// Text may land one pixel off the exact shift.
    /// </summary>
    private static void AssertMoved(Rectangle before, Rectangle after, int dx, int dy)
    {
        // Stops the test passing when nothing was drawn in the first place.
        Assert.False(before.IsEmpty);
        Assert.InRange(after.X - before.X, dx - 1, dx + 1);
        Assert.InRange(after.Y - before.Y, dy - 1, dy + 1);
    }

    /// <summary>
    /// Sample checks use a different routing number, and IsSample is set from the same flag.
    /// </summary>
    private static CheckDocument Check(bool sample = false, CheckContentMode mode = CheckContentMode.Populated) => new(
        new CheckAccount("Jane Holder", "1 Elm Street", "", "First Example Bank", "100 Bank Plaza", "", sample ? "123456789" : "011000015", "12-3456"),
        new CheckPayee("Acme Widgets"),
        new CheckAmount(1234.5m),
        new CheckNumber(1001),
        new DateOnly(2025, 3, 14),
        "Invoice 42",
        new CheckImageOptions(),
        CheckSheetPosition.Top,
        mode)
    {
        IsSample = sample
    };

    /// <summary>
    /// Always uses the first region and the default profile, matching what Render uses when no
    /// profile is passed.
    /// </summary>
    private static PhysicalRectangle Placed(PhysicalRectangle box, bool isMicr = false) =>
        LayoutCalculator.Place(box, Layout.Regions[0], PrinterProfile.Default, isMicr);

    /// <summary>
    /// A new renderer for every call, sharing only the font loader; profile falls back to the
    /// default.
    /// </summary>
    private Bitmap Render(CheckDocument check, PrinterProfile? profile = null, CheckRenderOptions? options = null) =>
        new CheckRenderer(new LegacyCompatibleMicrEncoder(), _fonts)
            .RenderBitmap(new CheckSheet(check), Layout, profile ?? PrinterProfile.Default, 100, options);

    /// <summary>
    /// The bounds of the pixels that match (by default, anything not near white) inside the box,
    /// shrunk by the inset so box outlines stay out; empty when there are none.
    /// </summary>
    private static Rectangle Ink(Bitmap page, PhysicalRectangle box, Func<Color, bool>? match = null, int inset = 3)
    {
        // By default any channel below 200 counts as ink, so white and near-white paper do not.
        match ??= color => color.R < 200 || color.G < 200 || color.B < 200;
        // right stays −1 until some pixel matches, which is how an empty result is detected.
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        // Box edges are truncated to int and shrunk by inset on every side; for example, box (93,
        // 300, 4, 30) with inset 0 scans x from 93 to 96.
        for (int y = (int)box.Y + inset; y < (int)box.Bottom - inset; y++)
        {
            for (int x = (int)box.X + inset; x < (int)box.Right - inset; x++)
            {
                if (match(page.GetPixel(x, y)))
                {
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        // Adding 1 makes right and bottom exclusive, so a single matching pixel gives a 1 by 1
        // rectangle.
        return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// Always reports Missing; the other members throw, since these tests only read the status.
    /// </summary>
    private sealed class MissingLicense : ILicenseService
    {
        public static readonly LicenseStatus Status = new(LicenseState.Missing, null, "No licence is installed.");

        public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(Status);

        public Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<LicenseRefreshResult> RefreshAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<LicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
