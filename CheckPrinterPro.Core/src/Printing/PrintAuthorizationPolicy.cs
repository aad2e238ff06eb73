/*
 * Decides whether a print job may be submitted under the current license status, and words the
 * refusal. Diagnostic test-void output may be submitted whatever the license says. Preview
 * rendering is allowed for every status.
 */
using CheckPrinterPro.Core.Licensing;

namespace CheckPrinterPro.Core.Printing;

public static class PrintAuthorizationPolicy
{
    public static bool CanSubmit(
        PrintOutputKind outputKind,
        LicenseStatus status) =>
        outputKind == PrintOutputKind.DiagnosticTestVoid || status.AllowsPrinting;

    public static bool CanRenderPreview(LicenseStatus status) => true;

    /// <summary>
    /// WrongMajorVersion uses the status's own message when one is present. States not listed here
    /// fall through to the generic activation message.
    /// </summary>
    public static string DenialMessage(LicenseStatus status) =>
        status.State switch
        {
            LicenseState.DeviceLimitReached => "This license has reached its activation limit.",
            LicenseState.WrongMajorVersion => status.UserMessage ??
                "This license is for another major version.",
            LicenseState.Revoked => "This license has been revoked.",
            LicenseState.ConfigurationRequired =>
                "CheckPrinter Pro licensing is not configured correctly in this build.",
            _ => "CheckPrinter Pro must be activated with a valid license " +
                 "before checks can be printed or exported."
        };
}
