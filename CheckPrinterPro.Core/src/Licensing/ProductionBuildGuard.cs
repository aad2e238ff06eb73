/*
 * Checks a description of a build package and returns a readable message for each licensing or
 * packaging rule it breaks; an empty list means either that no rule was broken or that the package
 * is not a production package.
 */
namespace CheckPrinterPro.Core.Licensing;

/// <summary>
/// The last four flags default to passing values, so callers that omit them pass those checks.
/// </summary>
public sealed record ProductionBuildGuardConfiguration(
    string Configuration,
    bool IsProductionPackage,
    bool DevelopmentBypassEnabled,
    string LicenseServiceImplementation,
    bool ContainsTestLicenseKeys,
    bool ContainsDebugLicenseFlags,
    bool ContainsProhibitedLegacyIntegration,
    bool HasVerificationKey = true,
    bool HasProductionApiUrl = true,
    bool ContainsPrivateSigningKey = false,
    bool ContainsMockLicensing = false);

public static class ProductionBuildGuard
{
    public static IReadOnlyList<string> Validate(ProductionBuildGuardConfiguration configuration)
    {
        // Non-production packages skip every check and get an empty array.
        if (!configuration.IsProductionPackage) return Array.Empty<string>();

        var issues = new List<string>();
        // Release is matched ignoring case, so "release" passes, but the service name below must
        // be exactly "Production".
        if (!string.Equals(configuration.Configuration, "Release", StringComparison.OrdinalIgnoreCase))
            issues.Add("Production packages must use Release configuration.");
        if (configuration.DevelopmentBypassEnabled)
            issues.Add("Development licensing bypass is enabled.");
        if (!string.Equals(configuration.LicenseServiceImplementation, "Production", StringComparison.Ordinal))
            issues.Add("A production license service is not configured.");
        if (configuration.ContainsTestLicenseKeys)
            issues.Add("Test license keys are present.");
        if (configuration.ContainsDebugLicenseFlags)
            issues.Add("Debug licensing flags are present.");
        if (configuration.ContainsProhibitedLegacyIntegration)
            issues.Add("Prohibited legacy licensing integration is present.");
        if (!configuration.HasVerificationKey)
            issues.Add("The production license verification key is missing.");
        if (!configuration.HasProductionApiUrl)
            issues.Add("The production licensing API URL is missing.");
        if (configuration.ContainsPrivateSigningKey)
            issues.Add("A private signing key is present in the client package.");
        if (configuration.ContainsMockLicensing)
            issues.Add("Mock licensing is configured in the client package.");

        // Messages keep the order of the checks above; all ten checks run, not only until the
        // first failure.
        return issues;
    }
}
