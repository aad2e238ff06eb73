/*
 * Supplies the plain-text bodies of the About and Using tabs as computed properties. Each read
 * rebuilds its string with \n separators and converts them to the platform's line endings through
 * ReplaceLineEndings, so multiline TextBox controls show real line breaks.
 */
namespace CheckPrinterPro.App;

internal static class AboutHelpContent
{
    /// <summary>
    /// Reads ApplicationVersion.Current on every access, so the version shown always comes from
    /// build metadata and never from a literal stored here.
    /// </summary>
    public static string About =>
        ("CheckPrinter Pro\nBralavo.com LLC\nVersion " + ApplicationVersion.Current + "\n\n" +
         "A focused Windows application for writing and printing ordinary checks.\n\n" +
         "MICR compatibility depends on the printer, ink or toner, check stock, driver settings, and physical testing. " +
         "Calibration and visual alignment do not constitute bank certification.\n\n" +
         "Create portable encrypted backups regularly. Local bank profiles remain on this computer unless you explicitly create a portable backup file.\n\n" +
         "No profile, signature, check, or backup-password information is uploaded by this application.").ReplaceLineEndings();

    /// <summary>
    /// The keyboard shortcut list is only descriptive text. Nothing in this class binds those keys,
    /// so the list has to be kept in step by hand with whatever code handles them.
    /// </summary>
    public static string Using =>
        ("Getting started\n\n" +
         "1. Create a bank/check profile and enter its NEXT CHECK NUMBER.\n" +
         "2. Open Printer Setup / Calibration and calibrate the selected printer.\n" +
         "3. Enter payee, amount, date, and memo.\n" +
         "4. Amount-in-words is automatic.\n" +
         "5. Choose one, two, or three checks.\n" +
         "6. Enable different details only when needed.\n" +
         "7. Review the production preview, then print.\n\n" +
         "Print recovery\n\n" +
         "Recent Print Activity shows submitted numbers, printer, advancement, and recovery status. A duplicate number produces a warning. Intentional reprints never advance NEXT CHECK NUMBER.\n\n" +
         "Marking an activity status never rolls a number backward; corrections are explicit.\n\n" +
         "Images\n\nLogos and signatures use Fit placement. Backgrounds support Fit, Fill/Crop, or Stretch with controlled intensity. The MICR area remains strongly faded.\n\n" +
         "Backups\n\nBackup / Restore creates a portable password-encrypted .checkprinterbackup file. The password is not stored and cannot be recovered.\n\n" +
         "Restore authenticates the complete archive and creates a bounded local recovery snapshot before replacement.\n\n" +
         "Keyboard shortcuts\n\nCtrl+N — New/reset check entry\nCtrl+S — Save NEXT CHECK NUMBER\nCtrl+P — Print\nCtrl+Shift+P — Refresh print preview\nCtrl+L — Select profile\nF5 — Refresh preview").ReplaceLineEndings();
}
