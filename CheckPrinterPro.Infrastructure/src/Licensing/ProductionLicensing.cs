using System.Net.Http;
using System.Reflection;

namespace CheckPrinterPro.Infrastructure.Licensing;

/// <summary>
/// Builds the production licence service from the application's build-time settings.
/// </summary>
public static class ProductionLicensing
{
    /// <summary>
    /// Reads the assembly's LicenseApiBaseUrl, LicenseVerificationKeyId, LicenseVerificationPublicKey,
    /// LicenseEnvironment and PurchaseUrl metadata; with any of the first three missing the service
    /// reports ConfigurationRequired.
    /// </summary>
    public static ProductionLicenseService Create(Assembly applicationAssembly, string applicationVersion)
    {
        ArgumentNullException.ThrowIfNull(applicationAssembly);
        var metadata = applicationAssembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
        string? Read(string key) => metadata.LastOrDefault(attribute => attribute.Key == key)?.Value;

        var options = ProductionLicenseOptions.Create(
            Read("LicenseApiBaseUrl"),
            Read("LicenseVerificationKeyId"),
            Read("LicenseVerificationPublicKey"),
            applicationVersion,
            Read("PurchaseUrl"),
            Read("LicenseEnvironment") ?? "Production");
        return new ProductionLicenseService(
            options,
            new HttpLicensingApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, options.ApiBaseUri),
            new FileDeviceIdentityStore(),
            new DpapiLicenseCacheStore(),
            new DpapiLicensePresentationStore());
    }
}
