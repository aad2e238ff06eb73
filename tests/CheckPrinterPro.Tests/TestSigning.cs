/*
 * Tests call NewKeyPair, hand the public half to the verifier through PublicKey, and pass the same
 * pair to Sign, which returns a copy of the document carrying a Base64 signature over its
 * serialized payload.
 */
using CheckPrinterPro.Core.Licensing;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CheckPrinterPro.Tests;

/// <summary>
/// P-256 key pairs made per test run and the signature (P1363 r||s) the verifier checks; no key is
/// configured in the product.
/// </summary>
internal static class TestSigning
{
    public static AsymmetricCipherKeyPair NewKeyPair()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    /// <summary>
    /// Because the pair was generated from the curve's OID, this DER SubjectPublicKeyInfo names
    /// P-256 by OID, the form BouncyCastleECDsa.ImportSubjectPublicKeyInfo accepts.
    /// </summary>
    public static byte[] PublicKey(AsymmetricCipherKeyPair key) =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded();

    public static SignedLicenseDocument Sign(SignedLicenseDocument document, AsymmetricCipherKeyPair key)
    {
        var payload = SignedLicenseVerifier.SerializePayload(document);
        // PLAIN-ECDSA emits the 64-byte r||s form rather than DER, the only length VerifyHash
        // accepts.
        var signer = SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");
        signer.Init(true, key.Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        // The with expression returns a new copy, replacing any earlier Signature and leaving the
        // input document unchanged.
        return document with { Signature = Convert.ToBase64String(signer.GenerateSignature()) };
    }
}
