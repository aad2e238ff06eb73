/*
 * Outcome of an activation attempt: the resulting status, an optional document and an optional
 * error code.
 */
namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseActivationResult(
    bool Succeeded,
    LicenseStatus Status,
    SignedLicenseDocument? LicenseDocument,
    string? ErrorCode = null);
