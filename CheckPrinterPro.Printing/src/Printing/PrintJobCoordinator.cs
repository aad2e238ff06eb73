/*
 * Decides whether a print document may be submitted and returns the outcome as a PrintJobResult
 * rather than letting print errors escape. PrintAuthorizationPolicy checks the license status
 * first. Only when it allows the job does the injected submit action run; without one, the action
 * defaults to PrintDocument.Print.
 */
using System.Drawing.Printing;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Core.Printing;

namespace CheckPrinterPro.Printing.Printing;

public sealed class PrintJobCoordinator : IPrintJobCoordinator
{
    private readonly ILicenseService? _licenseService;
    private readonly Action<PrintDocument> _submitDocument;

    public PrintJobCoordinator(ILicenseService? licenseService = null, Action<PrintDocument>? submitDocument = null)
    {
        _licenseService = licenseService;
        _submitDocument = submitDocument ?? (document => document.Print());
    }

    public PrintJobResult NotStarted() => new(PrintJobState.NotStarted, null, null, null);

    public PrintJobResult UserCancelled() => new(PrintJobState.UserCancelled, null, null, null);

    public async Task<PrintJobResult> SubmitAsync(
        PrintDocument document,
        PrintOutputKind outputKind,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Diagnostic test-void output skips the license lookup. For any other kind, a missing
        // license service is treated as an invalid signature, so the policy refuses it just as it
        // would a failed license.
        LicenseStatus status = outputKind == PrintOutputKind.DiagnosticTestVoid
            ? new LicenseStatus(LicenseState.NotRequired, null, "Diagnostic output needs no license.")
            : _licenseService is null
                ? new LicenseStatus(LicenseState.InvalidSignature, null, UserMessage: "No production license service is configured.")
                : await _licenseService.GetStatusAsync(cancellationToken).ConfigureAwait(true);
        if (!PrintAuthorizationPolicy.CanSubmit(outputKind, status))
        {
            return new PrintJobResult(
                PrintJobState.AuthorizationRequired,
                null,
                TechnicalErrorType: status.State.ToString(),
                UserMessage: PrintAuthorizationPolicy.DenialMessage(status));
        }

        try
        {
            _submitDocument(document);
            return new PrintJobResult(PrintJobState.Submitted, SubmittedAt: DateTimeOffset.UtcNow, null);
        }
        catch (Exception exception)
        {
            return new PrintJobResult(PrintJobState.Failed, null, TechnicalErrorType: exception.GetType().FullName);
        }
    }
}
