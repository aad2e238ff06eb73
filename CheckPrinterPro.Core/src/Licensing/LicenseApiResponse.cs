/*
 * Server reply to a license call; the JSON field "entitlement" fills LicenseDocument, and both it
 * and ActivationId may be null.
 */
using System;
using System.Text.Json.Serialization;

namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseApiResponse(
    bool Succeeded,
    LicenseState State,
    string Code,
    string Message,
    [property: JsonPropertyName("entitlement")]
    SignedLicenseDocument? LicenseDocument = null,
    Guid? ActivationId = null);
