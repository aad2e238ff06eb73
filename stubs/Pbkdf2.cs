// Stand-in for .NET's static Rfc2898DeriveBytes.Pbkdf2, which .NET Framework 4.8 lacks. It runs on
// BouncyCastle, which under Mono derives a 600,000-iteration SHA-256 key about twice as fast as the
// .NET Framework Rfc2898DeriveBytes class (same bytes).
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>Adds the one-shot PBKDF2 call to <see cref="Rfc2898DeriveBytes"/>.</summary>
internal static class Rfc2898DeriveBytesPbkdf2
{
    // Like .NET, a password with unpaired surrogates is refused rather than silently replaced.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    extension(Rfc2898DeriveBytes)
    {
        /// <summary>
        /// Derives <paramref name="outputLength"/> bytes with PBKDF2 from the UTF-8 bytes of <paramref name="password"/>,
        /// using HMAC with SHA-1, SHA-256, SHA-384 or SHA-512.
        /// </summary>
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            ArgumentNullException.ThrowIfNull(password);
            ArgumentNullException.ThrowIfNull(salt);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(iterations);
            ArgumentOutOfRangeException.ThrowIfNegative(outputLength);
            IDigest digest =
                hashAlgorithm == HashAlgorithmName.SHA256 ? new Sha256Digest() :
                hashAlgorithm == HashAlgorithmName.SHA384 ? new Sha384Digest() :
                hashAlgorithm == HashAlgorithmName.SHA512 ? new Sha512Digest() :
                hashAlgorithm == HashAlgorithmName.SHA1 ? new Sha1Digest() :
                throw new CryptographicException($"Hash algorithm '{hashAlgorithm.Name}' is not supported.");
            if (outputLength == 0) return [];

            var passwordBytes = StrictUtf8.GetBytes(password);
            try
            {
                var generator = new Pkcs5S2ParametersGenerator(digest);
                generator.Init(passwordBytes, salt, iterations);
                return ((KeyParameter)generator.GenerateDerivedMacParameters(checked(outputLength * 8))).GetKey();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(passwordBytes);
            }
        }
    }
}
