/*
 * Defines the licence states the program can report, the single entitlement type (a perpetual
 * licence for a major version), and the service contract that reports status and takes this
 * computer through activation, refresh and deactivation.
 */
namespace CheckPrinterPro.Core.Licensing;

public enum LicenseState
{
    Missing,
    Trial,
    Active,
    GracePeriod,
    Expired,
    Revoked,
    InvalidSignature,
    InvalidLicense,
    WrongProduct,
    WrongMajorVersion,
    ActivationRequired,
    DeviceLimitReached,
    LicensingServiceUnavailable,
    ConfigurationRequired,
    CorruptCache,
    ValidationRequired,
    NotRequired
}

public enum LicenseEntitlementType
{
    PerpetualMajorVersion
}

/// <summary>
/// Licence status and the activation lifecycle of this computer.
/// </summary>
public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only activation takes a request; status, refresh and deactivation take nothing but a
    /// cancellation token.
    /// </summary>
    Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);
    Task<LicenseRefreshResult> RefreshAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default);
}
