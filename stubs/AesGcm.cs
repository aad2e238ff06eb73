// Stand-in for .NET's System.Security.Cryptography.AesGcm and AuthenticationTagMismatchException,
// which .NET Framework 4.8 lacks; the cipher is BouncyCastle's GCM over AES.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>AES in Galois/Counter Mode with a 12-byte nonce.</summary>
internal sealed class AesGcm : IDisposable
{
    private const int NonceBytes = 12;
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;
    private bool _disposed;

    /// <summary>Uses a 16, 24 or 32-byte key and tags of 12 to 16 bytes.</summary>
    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("The AES key must be 16, 24 or 32 bytes.");
        if (tagSizeInBytes is < 12 or > 16) throw new ArgumentException("The tag size must be 12 to 16 bytes.", nameof(tagSizeInBytes));
        _key = key.ToArray();
        _tagSizeInBytes = tagSizeInBytes;
    }

    /// <summary>Encrypts <paramref name="plaintext"/> into <paramref name="ciphertext"/> (same length) and writes the tag.</summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        CheckArguments(nonce, plaintext.Length, ciphertext.Length, tag.Length);
        var input = plaintext.ToArray();
        var output = new byte[plaintext.Length + _tagSizeInBytes];
        try
        {
            var cipher = CreateCipher(forEncryption: true, nonce, associatedData);
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length).CopyTo(tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(output);
        }
    }

    /// <summary>
    /// Decrypts <paramref name="ciphertext"/> into <paramref name="plaintext"/> (same length). Throws
    /// <see cref="AuthenticationTagMismatchException"/>, leaving the plaintext zeroed, when the tag does not verify.
    /// </summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        CheckArguments(nonce, plaintext.Length, ciphertext.Length, tag.Length);
        var input = new byte[ciphertext.Length + _tagSizeInBytes];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[ciphertext.Length];
        try
        {
            var cipher = CreateCipher(forEncryption: false, nonce, associatedData);
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            // BouncyCastle writes unverified plaintext before DoFinal checks the tag, so the
            // caller's buffer is filled only after the check passes.
            cipher.DoFinal(output, written);
            output.CopyTo(plaintext);
        }
        catch (InvalidCipherTextException ex)
        {
            plaintext.Clear();
            throw new AuthenticationTagMismatchException(ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(output);
        }
    }

    /// <summary>Zeroes the key copy.</summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_key);
        _disposed = true;
    }

    private void CheckArguments(ReadOnlySpan<byte> nonce, int plaintextLength, int ciphertextLength, int tagLength)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (nonce.Length != NonceBytes) throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
        if (plaintextLength != ciphertextLength) throw new ArgumentException("Plaintext and ciphertext must have the same length.");
        if (tagLength != _tagSizeInBytes) throw new ArgumentException($"The tag must be {_tagSizeInBytes} bytes.", "tag");
    }

    private GcmBlockCipher CreateCipher(bool forEncryption, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        return cipher;
    }
}

/// <summary>Thrown by <see cref="AesGcm.Decrypt"/> when the authentication tag does not verify.</summary>
internal sealed class AuthenticationTagMismatchException : CryptographicException
{
    /// <summary>Creates the exception with the standard message.</summary>
    public AuthenticationTagMismatchException()
        : base("The computed authentication tag did not match the input authentication tag.") { }

    /// <summary>Creates the exception with the standard message and the cipher's own exception.</summary>
    public AuthenticationTagMismatchException(Exception? innerException)
        : base("The computed authentication tag did not match the input authentication tag.", innerException) { }
}
