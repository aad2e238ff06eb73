/*
 * Pairs a signed license document with the time it was last successfully refreshed.
 */
using System;

namespace CheckPrinterPro.Core.Licensing;

public sealed record CachedEntitlement(
    SignedLicenseDocument Document,
    DateTimeOffset LastSuccessfulRefreshAtUtc);
