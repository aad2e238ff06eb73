/*
 * Outcome of a license refresh; the new document and the refresh time are nullable, and ErrorCode
 * defaults to null.
 */
using System;

namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseRefreshResult(
    bool Succeeded,
    LicenseStatus Status,
    SignedLicenseDocument? UpdatedDocument,
    DateTimeOffset? RefreshedAtUtc,
    string? ErrorCode = null);
