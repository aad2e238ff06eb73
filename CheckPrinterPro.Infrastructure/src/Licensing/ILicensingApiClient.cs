/*
 * Declares the licensing service calls that activate, refresh and deactivate a license, each
 * taking its own request type and returning a LicenseApiResponse.
 */
using CheckPrinterPro.Core.Licensing;

namespace CheckPrinterPro.Infrastructure.Licensing;

public interface ILicensingApiClient
{
    Task<LicenseApiResponse> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken);
}
