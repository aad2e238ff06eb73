// Stand-in for the ECDsa that .NET's ECDsa.Create() returns, which Mono does not implement
// (NotImplementedException); verifies P-256 signatures with BouncyCastle. Also stands in for
// AsymmetricAlgorithm.ImportSubjectPublicKeyInfo, which .NET Framework 4.8 lacks.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography;

/// <summary>An ECDsa that imports a P-256 public key and verifies IEEE P1363 (r||s) signatures.</summary>
internal sealed class BouncyCastleECDsa : ECDsa
{
    private const int FieldBytes = 32;
    private ECPublicKeyParameters? _publicKey;

    /// <summary>Creates an instance with no key; import one before verifying.</summary>
    public BouncyCastleECDsa()
    {
        LegalKeySizesValue = [new KeySizes(256, 256, 0)];
        KeySizeValue = 256;
    }

    /// <summary>
    /// Imports a DER SubjectPublicKeyInfo holding a P-256 key (named curve). <paramref name="bytesRead"/> is the
    /// length of the SubjectPublicKeyInfo, so bytes after it are not counted. Throws CryptographicException
    /// when the data is malformed or holds another kind of key.
    /// </summary>
    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        var data = source.ToArray();
        ECPublicKeyParameters key;
        int length;
        try
        {
            Asn1Object? first;
            using (var input = new Asn1InputStream(data)) first = input.ReadObject();
            if (first is null) throw new CryptographicException("The SubjectPublicKeyInfo is empty.");
            // Re-encoding as DER and comparing rejects BER and gives the exact length consumed.
            var der = first.GetEncoded(Asn1Encodable.Der);
            if (der.Length > data.Length || !der.AsSpan().SequenceEqual(data.AsSpan(0, der.Length)))
                throw new CryptographicException("The SubjectPublicKeyInfo is not DER encoded.");
            length = der.Length;

            var info = SubjectPublicKeyInfo.GetInstance(first);
            if (!X9ObjectIdentifiers.IdECPublicKey.Equals(info.Algorithm.Algorithm) ||
                !SecObjectIdentifiers.SecP256r1.Equals(info.Algorithm.Parameters))
                throw new CryptographicException("Only P-256 (named curve) EC public keys are supported.");
            var curve = ECNamedCurveTable.GetByOid(SecObjectIdentifiers.SecP256r1);
            var domain = new ECNamedDomainParameters(SecObjectIdentifiers.SecP256r1, curve);
            // DecodePoint checks that the point lies on the curve.
            var point = curve.Curve.DecodePoint(info.PublicKey.GetOctets());
            key = new ECPublicKeyParameters("ECDSA", point, domain);
        }
        catch (CryptographicException) { throw; }
        catch (Exception ex) { throw new CryptographicException("The SubjectPublicKeyInfo is malformed.", ex); }
        _publicKey = key;
        KeySizeValue = 256;
        bytesRead = length;
    }

    /// <summary>Checks an IEEE P1363 signature (r||s, 64 bytes) over <paramref name="hash"/>.</summary>
    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(hash);
        ArgumentNullException.ThrowIfNull(signature);
        if (_publicKey is null) throw new CryptographicException("No public key has been imported.");
        if (signature.Length != 2 * FieldBytes) return false;
        var r = new BigInteger(1, signature, 0, FieldBytes);
        var s = new BigInteger(1, signature, FieldBytes, FieldBytes);
        var signer = new ECDsaSigner();
        signer.Init(false, _publicKey);
        return signer.VerifySignature(hash, r, s);
    }

    /// <summary>Not supported: this class only verifies.</summary>
    public override byte[] SignHash(byte[] hash) => throw new NotSupportedException("BouncyCastleECDsa only verifies signatures.");

    /// <summary>Hashes for VerifyData; SHA-256, SHA-384 and SHA-512.</summary>
    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using HashAlgorithm hasher = CreateHash(hashAlgorithm);
        return hasher.ComputeHash(data, offset, count);
    }

    /// <summary>Hashes for VerifyData over a stream; SHA-256, SHA-384 and SHA-512.</summary>
    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        using HashAlgorithm hasher = CreateHash(hashAlgorithm);
        return hasher.ComputeHash(data);
    }

    private static HashAlgorithm CreateHash(HashAlgorithmName name) =>
        name == HashAlgorithmName.SHA256 ? SHA256.Create() :
        name == HashAlgorithmName.SHA384 ? SHA384.Create() :
        name == HashAlgorithmName.SHA512 ? SHA512.Create() :
        throw new CryptographicException($"Hash algorithm '{name.Name}' is not supported.");
}

/// <summary>Lets code holding an <see cref="ECDsa"/> variable import a key into a <see cref="BouncyCastleECDsa"/>.</summary>
internal static class ECDsaSubjectPublicKeyInfoExtensions
{
    extension(ECDsa key)
    {
        /// <summary>Forwards to <see cref="BouncyCastleECDsa.ImportSubjectPublicKeyInfo"/>; other ECDsa types are not supported.</summary>
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            if (key is not BouncyCastleECDsa bouncyCastle)
                throw new NotSupportedException("ImportSubjectPublicKeyInfo needs a BouncyCastleECDsa on .NET Framework.");
            bouncyCastle.ImportSubjectPublicKeyInfo(source, out bytesRead);
        }
    }
}
