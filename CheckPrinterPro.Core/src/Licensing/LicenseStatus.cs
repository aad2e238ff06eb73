/*
 * Immutable license snapshot whose optional fields default to null or false; printing depends on
 * both entitlement and state.
 */
namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseStatus(
    LicenseState State,
    DateTimeOffset? ExpiresAt,
    string UserMessage,
    bool HasValidEntitlement = false,
    string? ProductId = null,
    int? MajorVersion = null,
    Guid? DeviceId = null,
    Guid? ActivationId = null,
    string? CustomerDisplayName = null,
    string? CustomerEmail = null,
    string? MaskedLicenseKey = null,
    bool IsDevelopmentLicense = false)
{
    /// <summary>
    /// Active without HasValidEntitlement blocks printing, as does any state other than Trial,
    /// Active or GracePeriod.
    /// </summary>
    public bool AllowsPrinting => HasValidEntitlement && State is LicenseState.Trial or LicenseState.Active or LicenseState.GracePeriod;
}
