/*
 * Holds the licensing configuration and checks whether it is usable. Create parses raw strings
 * leniently: a rejected URL becomes null, invalid base64 leaves the key set empty, and an unknown
 * environment becomes Production, so bad settings never make construction throw. IsConfigured then
 * reports whether the result can be used.
 */
using System.Security.Cryptography;

namespace CheckPrinterPro.Infrastructure.Licensing;

public sealed record ProductionLicenseOptions(
    Uri? ApiBaseUri,
    IReadOnlyDictionary<string, byte[]> VerificationKeys,
    string ProductId,
    int MajorVersion,
    string ApplicationVersion,
    Uri? PurchaseUri = null,
    string Environment = "Production")
{
    /// <summary>
    /// Key ids and key bytes are not checked when added, so they are checked here. For example, an
    /// empty key set, or one key that is not a 256-bit public key, gives false.
    /// </summary>
    public bool IsConfigured =>
        IsProductionHttpsUri(ApiBaseUri)
        && VerificationKeys.Count > 0
        && VerificationKeys.All(
            x => IsValidKeyId(x.Key) && IsP256SubjectPublicKeyInfo(x.Value));

    public static ProductionLicenseOptions Create(
        string? apiBaseUrl,
        string? keyId,
        string? publicKeyBase64,
        string applicationVersion,
        string? purchaseUrl = null,
        string environment = "Production")
    {
        Uri? apiBaseUri = null;
        if (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out Uri? parsedApi)
            && IsProductionHttpsUri(parsedApi))
        {
            // Forces exactly one trailing slash so that relative paths resolve under the base
            // path; a path ending "/v1" or "/v1//" becomes "/v1/".
            apiBaseUri = new Uri(
                parsedApi.AbsoluteUri.TrimEnd('/') + "/",
                UriKind.Absolute);
        }

        Uri? purchaseUri = null;
        if (Uri.TryCreate(purchaseUrl, UriKind.Absolute, out Uri? parsedPurchase)
            && IsProductionHttpsUri(parsedPurchase))
        {
            purchaseUri = parsedPurchase;
        }

        // Ordinal comparison makes key ids case-sensitive. At most one key can come from Create.
        var verificationKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(keyId)
            && !string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            try
            {
                // Neither the key id nor the decoded bytes are validated here; IsConfigured does
                // that.
                verificationKeys[keyId] = Convert.FromBase64String(publicKeyBase64);
            }
            catch (FormatException)
            {
                // Leave the key set empty rather than failing application startup.
            }
        }

        return new ProductionLicenseOptions(
            apiBaseUri,
            verificationKeys,
            ProductId: "CheckPrinterPro",
            MajorVersion: 2,
            applicationVersion,
            purchaseUri,
            NormalizeEnvironment(environment));
    }

    /// <summary>
    /// Example: "key-1.a_b" passes; "key 1" fails because of the space, and so does a 65-character
    /// id.
    /// </summary>
    public static bool IsValidKeyId(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 64
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_');

    public static bool IsP256SubjectPublicKeyInfo(byte[] value)
    {
        try
        {
            using ECDsa key = new BouncyCastleECDsa();
            key.ImportSubjectPublicKeyInfo(value, out int bytesRead);
            // Requiring every byte to be consumed rejects input with trailing data. A
            // CryptographicException from the import is reported as false.
            return bytesRead == value.Length && key.KeySize == 256;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects http, a missing host, embedded user info, and any query or fragment.
    /// </summary>
    private static bool IsProductionHttpsUri(Uri? value) =>
        value?.IsAbsoluteUri == true
        && value.Scheme == Uri.UriSchemeHttps
        && !string.IsNullOrWhiteSpace(value.Host)
        && string.IsNullOrEmpty(value.UserInfo)
        && string.IsNullOrEmpty(value.Query)
        && string.IsNullOrEmpty(value.Fragment);

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so "staging" and null both give
    /// Production.
    /// </summary>
    private static string NormalizeEnvironment(string? value) =>
        value?.Trim() switch
        {
            "Staging" => "Staging",
            "Production" => "Production",
            _ => "Production",
        };
}
