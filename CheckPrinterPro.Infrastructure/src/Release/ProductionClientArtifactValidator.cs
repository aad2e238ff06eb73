/*
 * Checks a built client output folder against expected production licensing settings.
 * ValidateArtifact loads the App, Core and Infrastructure assemblies into a collectible load
 * context. It reads product constants from Core and assembly metadata from App, builds the
 * production license options by reflection, and checks whether the development license type is
 * present. It packs these into a snapshot for ValidateSnapshot, which compares each field and
 * collects readable problem messages. Listed load and reflection failures become a single failure
 * result instead of an exception, and the context is unloaded whether inspection succeeds or
 * fails.
 */
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Infrastructure.Licensing;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace CheckPrinterPro.Infrastructure.Release;

public static class ProductionClientArtifactValidator
{
    public static ProductionClientArtifactValidation ValidateArtifact(
        string artifactDirectory,
        ProductionClientArtifactExpectation expected)
    {
        // Resolving to an absolute path lets the load context below find dependencies in a fixed
        // directory.
        var root = Path.GetFullPath(artifactDirectory);
        var appPath = Path.Combine(root, "CheckPrinterPro.App.dll");
        var corePath = Path.Combine(root, "CheckPrinterPro.Core.dll");
        var infrastructurePath = Path.Combine(root, "CheckPrinterPro.Infrastructure.dll");
        // All three assemblies must be present; if any is missing, a failure result with one
        // message is returned and nothing is loaded.
        if (!File.Exists(appPath) || !File.Exists(corePath) || !File.Exists(infrastructurePath))
        {
            return new ProductionClientArtifactValidation(
                false,
                ["The final client artifact is incomplete."]);
        }

        // A separate collectible context keeps the artifact's assemblies apart from the ones this
        // code runs with. The nameof uses below only supply member names, and values are read from
        // the loaded copies.
        var context = new ArtifactLoadContext(root);
        try
        {
            var app = context.LoadFromAssemblyPath(appPath);
            var core = context.LoadFromAssemblyPath(corePath);
            var infrastructure = context.LoadFromAssemblyPath(infrastructurePath);
            // Metadata keys are matched ordinally, so the TryGetValue lookups below are
            // case-sensitive.
            var metadata = app.GetCustomAttributes<AssemblyMetadataAttribute>()
                .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.Ordinal);
            var licenseProduct = core.GetType("CheckPrinterPro.Core.Licensing.LicenseProduct", throwOnError: true)!;
            // GetRawConstantValue reads the const value stored in metadata; a missing field yields
            // null, which is later reported as a mismatch.
            var productId = (string?)licenseProduct.GetField(nameof(LicenseProduct.ProductId))?.GetRawConstantValue();
            var majorVersion = (int?)licenseProduct.GetField(nameof(LicenseProduct.MajorVersion))?
                .GetRawConstantValue();

            // A missing key leaves its value null, which matches only a null expectation in
            // ValidateSnapshot.
            metadata.TryGetValue("LicenseApiBaseUrl", out var apiBaseUrl);
            metadata.TryGetValue("LicenseVerificationKeyId", out var verificationKeyId);
            metadata.TryGetValue("LicenseVerificationPublicKey", out var verificationPublicKey);
            metadata.TryGetValue("LicenseEnvironment", out var environment);
            metadata.TryGetValue("PurchaseUrl", out var purchaseUrl);

            var optionsType = infrastructure.GetType("CheckPrinterPro.Infrastructure.Licensing.ProductionLicenseOptions", throwOnError: true)!;
            // Selects the six-parameter Create overload; Single throws InvalidOperationException
            // on zero or several matches, and the catch below handles it.
            var create = optionsType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Single(method => method.Name == nameof(ProductionLicenseOptions.Create) &&
                    method.GetParameters().Length == 6);
            var clientVersion = app.GetName().Version?.ToString(3) ?? string.Empty;
            // The argument order must match Create's parameters; anything Create throws arrives
            // wrapped in TargetInvocationException.
            var options = create.Invoke(null,
            [
                apiBaseUrl,
                verificationKeyId,
                verificationPublicKey,
                clientVersion,
                purchaseUrl,
                environment
            ]);
            // A null options object counts as not configured; otherwise IsConfigured is read
            // reflectively from the loaded type.
            var configured = options is not null && (bool)optionsType
                .GetProperty(nameof(ProductionLicenseOptions.IsConfigured))!.GetValue(options)!;
            // throwOnError is false because absence of this type is the wanted state, which is
            // recorded as a boolean.
            var developmentType = infrastructure.GetType(
                "CheckPrinterPro.Infrastructure.Licensing.DevelopmentLicenseService",
                throwOnError: false);

            return ValidateSnapshot(
                new ProductionClientArtifactSnapshot(
                    productId,
                    majorVersion,
                    environment,
                    apiBaseUrl,
                    verificationKeyId,
                    verificationPublicKey,
                    purchaseUrl,
                    configured,
                    developmentType is not null),
                expected);
        }
        catch (Exception exception) when (exception is BadImageFormatException or FileLoadException
            or FileNotFoundException or TypeLoadException or MissingMethodException
            or TargetInvocationException or InvalidOperationException)
        {
            // Only the exception types in the filter become this result; any other exception
            // propagates to the caller after unloading.
            return new ProductionClientArtifactValidation(
                false,
                ["The final client artifact could not be inspected safely."]);
        }
        finally
        {
            // Runs after the snapshot result is returned and after the caught failure alike.
            context.Unload();
        }
    }

    /// <summary>
    /// Compares a snapshot without loading any assemblies and reports every mismatch, not just the
    /// first. The result is valid only when the problem list is empty.
    /// </summary>
    public static ProductionClientArtifactValidation ValidateSnapshot(
        ProductionClientArtifactSnapshot snapshot,
        ProductionClientArtifactExpectation expected)
    {
        var problems = new List<string>();
        // Comparisons are ordinal and case-sensitive; two nulls count as equal.
        if (!string.Equals(snapshot.ProductId, expected.ProductId, StringComparison.Ordinal))
        {
            problems.Add("ProductId is incorrect.");
        }

        if (snapshot.MajorVersion != expected.MajorVersion)
        {
            problems.Add("MajorVersion is incorrect.");
        }

        if (!string.Equals(snapshot.Environment, expected.Environment, StringComparison.Ordinal))
        {
            problems.Add("Licensing environment is incorrect.");
        }

        if (!string.Equals(snapshot.ApiBaseUrl, expected.ApiBaseUrl, StringComparison.Ordinal))
        {
            problems.Add("LicenseApiBaseUrl is incorrect.");
        }

        if (!string.Equals(snapshot.VerificationKeyId, expected.VerificationKeyId, StringComparison.Ordinal))
        {
            problems.Add("LicenseVerificationKeyId is incorrect.");
        }

        if (!string.Equals(snapshot.PurchaseUrl, expected.PurchaseUrl, StringComparison.Ordinal))
        {
            problems.Add("PurchaseUrl is incorrect.");
        }

        if (!snapshot.ProductionOptionsConfigured)
        {
            problems.Add("The artifact's production licensing options are not configured.");
        }

        if (snapshot.DevelopmentLicensePresent)
        {
            problems.Add("The artifact contains the development license implementation.");
        }

        // The key is compared by its SHA-256 digest as hex, ignoring case, because ToHexString
        // emits uppercase.
        byte[]? publicKey = null;
        try
        {
            // A null key is decoded as an empty string instead of throwing; invalid Base64 throws
            // FormatException, which is caught below.
            publicKey = Convert.FromBase64String(snapshot.VerificationPublicKeyBase64 ?? string.Empty);
            var hash = Convert.ToHexString(SHA256.HashData(publicKey));
            if (!string.Equals(hash, expected.VerificationPublicKeySha256, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("LicenseVerificationPublicKey does not match the supplied production key.");
            }
        }
        catch (FormatException)
        {
            problems.Add("LicenseVerificationPublicKey is missing or malformed.");
        }
        finally
        {
            // Clears the decoded key bytes after hashing; the array stays null if decoding failed.
            if (publicKey is not null)
            {
                CryptographicOperations.ZeroMemory(publicKey);
            }
        }

        return new ProductionClientArtifactValidation(problems.Count == 0, problems);
    }

    /// <summary>
    /// Resolves each dependency by simple name to a .dll in the artifact directory; returning null
    /// lets the runtime fall back to the default context.
    /// </summary>
    private sealed class ArtifactLoadContext(string directory) : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            var assemblyPath = Path.Combine(directory, assemblyName.Name + ".dll");
            return File.Exists(assemblyPath) ? LoadFromAssemblyPath(assemblyPath) : null;
        }
    }
}
