/*
 * Checks a signed license document and turns it into a LicenseStatus. SerializePayload builds the
 * bytes the signature covers by serializing every document field except Signature with one fixed
 * JSON setup. Evaluate first checks the format version and algorithm, finds the public key by
 * KeyId, and verifies the ECDSA signature over those bytes. Only after that does it check the
 * entitlement fields in a fixed order, returning the first failure. Status builds every result and
 * copies entitlement details into it when an entitlement is passed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CheckPrinterPro.Core.Licensing;

/// <summary>
/// Every property here is part of the signed payload, so renaming, adding or reordering properties
/// changes the serialized bytes and breaks the signatures of documents that already exist.
/// </summary>
public sealed record LicenseEntitlement(
    Guid LicenseId,
    string LicenseReference,
    string ProductId,
    int MajorVersion,
    LicenseEntitlementType EntitlementType,
    Selnero1.Licensing.Contracts.LicenseKind LicenseKind,
    string CustomerDisplayName,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    Guid DeviceId,
    Guid ActivationId,
    string DeviceRegistrationId,
    DateTimeOffset? RefreshAfterUtc,
    DateTimeOffset? RevocationCheckAfterUtc,
    bool Revoked,
    string Environment = "Production");

/// <summary>
/// Signature is the only field left out of the signed bytes.
/// </summary>
public sealed record SignedLicenseDocument(
    int FormatVersion,
    string KeyId,
    string SignatureAlgorithm,
    LicenseEntitlement Entitlement,
    string Signature);

public static class SignedLicenseVerifier
{
    public const int CurrentFormatVersion = 2;
    /// <summary>
    /// Web defaults give camelCase property names, and Never writes null values such as
    /// "expiresUtc":null instead of leaving them out; changing any of these options changes the
    /// payload bytes.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    /// <summary>
    /// Copies the document into CanonicalLicensePayload so that Signature is never part of the
    /// bytes it signs.
    /// </summary>
    public static byte[] SerializePayload(SignedLicenseDocument document) =>
        JsonSerializer.SerializeToUtf8Bytes(
            new CanonicalLicensePayload(
                document.FormatVersion,
                document.KeyId,
                document.SignatureAlgorithm,
                document.Entitlement),
            CanonicalJson);

    public static LicenseStatus Evaluate(
        SignedLicenseDocument document,
        IReadOnlyDictionary<string, byte[]> verificationKeys,
        string expectedProductId,
        int expectedMajorVersion,
        Guid deviceId,
        bool serviceUnavailable = false,
        string expectedEnvironment = "Production",
        DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(verificationKeys);
        // Comparison is ordinal, so a lowercase algorithm name is rejected; this runs before any
        // key lookup or crypto work.
        if (document.FormatVersion != CurrentFormatVersion ||
            !string.Equals(document.SignatureAlgorithm, "ECDSA_P256_SHA256", StringComparison.Ordinal))
            return Status(LicenseState.InvalidSignature, "This license format or signature algorithm is not supported.");
        // An unknown KeyId and an empty key array both count as an unrecognized key.
        if (!verificationKeys.TryGetValue(document.KeyId, out var publicKeyBytes) || publicKeyBytes.Length == 0)
            return Status(LicenseState.InvalidSignature, "The license signing key is not recognized.");

        byte[] signature;
        // Bad base64 becomes a status instead of an exception.
        try { signature = Convert.FromBase64String(document.Signature); }
        catch (FormatException) { return Status(LicenseState.InvalidSignature, "The license signature is malformed."); }

        try
        {
            using var ecdsa = new BouncyCastleECDsa();
            ecdsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out var bytesRead);
            // The bytesRead check rejects a key blob that has extra bytes after the
            // SubjectPublicKeyInfo structure.
            if (bytesRead != publicKeyBytes.Length ||
                !ecdsa.VerifyData(SerializePayload(document), signature, HashAlgorithmName.SHA256))
                return Status(LicenseState.InvalidSignature, "The license signature is invalid.");
        }
        catch (CryptographicException)
        {
            // Errors from importing or using the key come out here.
            return Status(LicenseState.InvalidSignature, "The license verification key is invalid.");
        }
        finally
        {
            // Runs on every path after decoding, including the early invalid-signature return.
            CryptographicOperations.ZeroMemory(signature);
        }

        // These checks trust the fields only because the signature has already been verified, and
        // their order sets which state is reported. For example, a revoked license for another
        // device reports ActivationRequired, not Revoked.
        var entitlement = document.Entitlement;
        if (!string.Equals(entitlement.Environment, expectedEnvironment, StringComparison.Ordinal))
            return Status(LicenseState.InvalidLicense, "This license belongs to a different licensing environment.", entitlement);
        if (entitlement.LicenseId == Guid.Empty ||
            entitlement.ActivationId == Guid.Empty ||
            entitlement.DeviceId == Guid.Empty)
            return Status(LicenseState.InvalidLicense, "This license contains an invalid identity.", entitlement);
        if (!string.Equals(entitlement.ProductId, expectedProductId, StringComparison.Ordinal))
            return Status(LicenseState.WrongProduct, "This license is for a different product.", entitlement);
        if (entitlement.MajorVersion != expectedMajorVersion)
            return Status(LicenseState.WrongMajorVersion,
                $"This license is for CheckPrinter Pro {entitlement.MajorVersion} and cannot activate CheckPrinter Pro {expectedMajorVersion}.",
                entitlement);
        if (entitlement.DeviceId != deviceId)
            return Status(LicenseState.ActivationRequired, "Activate this license on this computer.", entitlement);
        if (entitlement.Revoked)
            return Status(LicenseState.Revoked, "This license has been revoked.", entitlement);
        // An ExpiresUtc equal to now counts as expired, and null never expires. The now parameter
        // lets a caller fix the clock.
        if (entitlement.ExpiresUtc is { } expires && expires <= (now ?? DateTimeOffset.UtcNow))
            return Status(LicenseState.Expired, "This license has expired.", entitlement);
        if (entitlement.EntitlementType != LicenseEntitlementType.PerpetualMajorVersion)
            return Status(LicenseState.InvalidLicense, "This license entitlement is not supported.", entitlement);

        // serviceUnavailable changes only the state and message; the result stays valid.
        return Status(serviceUnavailable ? LicenseState.LicensingServiceUnavailable : LicenseState.Active,
            serviceUnavailable
                ? "Licensing service is temporarily unavailable. Your existing activation remains valid."
                : $"CheckPrinter Pro {expectedMajorVersion} is activated on this computer.",
            entitlement, valid: true);
    }

    /// <summary>
    /// With no entitlement, every detail field is null and valid stays false.
    /// </summary>
    private static LicenseStatus Status(LicenseState state, string message,
        LicenseEntitlement? entitlement = null, bool valid = false) => new(
        state,
        entitlement?.ExpiresUtc,
        message,
        valid,
        entitlement?.ProductId,
        entitlement?.MajorVersion,
        entitlement?.DeviceId,
        entitlement?.ActivationId,
        entitlement?.CustomerDisplayName);

    private sealed record CanonicalLicensePayload(
        int FormatVersion,
        string KeyId,
        string SignatureAlgorithm,
        LicenseEntitlement Entitlement);
}
