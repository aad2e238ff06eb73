/*
 * Holds the check-printing and MICR guidance shown on the help window's MICR tab. It is a single
 * text property, rebuilt on each read and converted to platform line endings, and it ends with the
 * terms address kept in the TermsUrl constant.
 */
namespace CheckPrinterPro.App;

public static class CheckPrintingGuidance
{
    /// <summary>
    /// As a public const, this value is copied at compile time into any assembly that references
    /// it, so changing it requires rebuilding those assemblies.
    /// </summary>
    public const string TermsUrl = "https://bralavo.example/Products/CheckPrinterPro/Terms";

    /// <summary>
    /// TermsUrl is appended directly after the terms heading lines, so the address is always the
    /// final line of the text.
    /// </summary>
    public static string Text =>
        ("Check printing / MICR guidance\n\n" +
         "MICR toner or magnetic ink is recommended for checks intended for normal U.S. banking processing and should be used for the MICR routing/account/check-number line to conform with traditional banking/MICR standards. " +
         "Some modern processing equipment can optically read non-magnetic printing, but optical readability does not replace MICR printing standards. Consult your financial institution if uncertain.\n\n" +
         "Only the MICR line requires magnetic properties. The remainder of the check can be printed with ordinary toner or ink, and it is acceptable to print the entire check using compatible MICR toner. " +
         "Avoid unrelated magnetic printing within the MICR clear band.\n\n" +
         "Use suitable check stock, select Actual size / 100%, calibrate positioning, and follow your financial institution's requirements. " +
         "Test with your financial institution when appropriate, and protect banking information and blank check stock securely.\n\n" +
         "Two-printer workflow\n\n" +
         "1. Select MICR Line Only and print the sheet using MICR-compatible toner.\n" +
         "2. Keep the same paper orientation and scaling.\n" +
         "3. Move the sheet to the normal or color printer without rotating or reversing it.\n" +
         "4. Select Check Body Only and print the corresponding check body.\n\n" +
         "MICR-first is recommended. Printer feed tolerances can cause small registration differences, so test one sheet before printing a large batch.\n\n" +
         "Use the saved calibration and settings appropriate to each physical printer, and keep Actual size / 100% scaling for both passes. " +
         "Calibration and visual alignment do not constitute bank certification.\n\n" +
         "Preprinted MICR check stock from any legitimate supplier can be used directly with Check Body Only.\n\n" +
         "CheckPrinter Pro cannot guarantee acceptance by every financial institution.\n\n" +
         "CheckPrinter Pro License Agreement & Terms of Use\n" +
         "Version 1.0 — Effective September 2026\n" +
         TermsUrl).ReplaceLineEndings();
}
