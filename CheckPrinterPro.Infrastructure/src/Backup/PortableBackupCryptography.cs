/*
 * Seals a serialized backup into a password-protected envelope and opens it again, using a
 * PBKDF2-SHA256 key over a random salt and AES-256-GCM with a random nonce. The header holding
 * those parameters is serialized to JSON and bound in as associated data, so Decrypt must rebuild
 * byte-identical JSON from the stored header for authentication to pass. Decrypt accepts only the
 * exact version, algorithm names and iteration count that Encrypt writes, and reports bad
 * metadata, a wrong password or tampering as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CheckPrinterPro.Infrastructure.Backup;

internal static class PortableBackupCryptography
{
    internal const int FormatVersion = 1;
    internal const int KdfIterations = 600_000;
    private const int SaltBytes = 32, NonceBytes = 12, TagBytes = 16;

    internal static PortableBackupEnvelope Encrypt(ReadOnlySpan<byte> plaintext, string password, DateTimeOffset createdAtUtc)
    {
        ValidatePassword(password);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes); var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var header = new PortableBackupHeader(FormatVersion, "PBKDF2-SHA256", KdfIterations, "AES-256-GCM", Convert.ToBase64String(salt), Convert.ToBase64String(nonce), createdAtUtc);
        var aad = JsonSerializer.SerializeToUtf8Bytes(header, Storage.AtomicJsonFile.Options);
        // The derived key length reuses the 32-byte salt size, which is the key size AES-256
        // needs.
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, KdfIterations, HashAlgorithmName.SHA256, SaltBytes);
        var ciphertext = new byte[plaintext.Length]; var tag = new byte[TagBytes];
        // The 16-byte tag is stored beside the ciphertext; GCM ciphertext is the same length as
        // the plaintext.
        try { using var gcm = new AesGcm(key, TagBytes); gcm.Encrypt(nonce, plaintext, ciphertext, tag, aad); return new PortableBackupEnvelope(header, Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag)); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(salt); CryptographicOperations.ZeroMemory(nonce); CryptographicOperations.ZeroMemory(aad); }
    }

    internal static byte[] Decrypt(PortableBackupEnvelope envelope, string password)
    {
        ValidatePassword(password); ValidateHeader(envelope.Header);
        byte[] salt, nonce, ciphertext, tag;
        try { salt = Convert.FromBase64String(envelope.Header.Salt); nonce = Convert.FromBase64String(envelope.Header.Nonce); ciphertext = Convert.FromBase64String(envelope.Ciphertext); tag = Convert.FromBase64String(envelope.AuthenticationTag); }
        catch (FormatException ex) { throw new InvalidDataException("The backup encryption metadata is malformed.", ex); }
        // Ciphertext length is not checked here; an altered body is caught by the tag instead.
        if (salt.Length != SaltBytes || nonce.Length != NonceBytes || tag.Length != TagBytes) throw new InvalidDataException("The backup encryption metadata has invalid lengths.");
        var aad = JsonSerializer.SerializeToUtf8Bytes(envelope.Header, Storage.AtomicJsonFile.Options);
        // The iteration count comes from the header, which ValidateHeader has already pinned to
        // KdfIterations.
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, envelope.Header.KdfIterations, HashAlgorithmName.SHA256, SaltBytes);
        var plaintext = new byte[ciphertext.Length];
        // A tag mismatch cannot tell a wrong password from altered data, so both give the same
        // message, and the partly written plaintext is wiped before throwing.
        try { using var gcm = new AesGcm(key, TagBytes); try { gcm.Decrypt(nonce, ciphertext, tag, plaintext, aad); return plaintext; } catch (AuthenticationTagMismatchException ex) { CryptographicOperations.ZeroMemory(plaintext); throw new InvalidDataException("The backup password is incorrect or the backup was altered.", ex); } }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(salt); CryptographicOperations.ZeroMemory(nonce); CryptographicOperations.ZeroMemory(ciphertext); CryptographicOperations.ZeroMemory(tag); CryptographicOperations.ZeroMemory(aad); }
    }
    /// <summary>
    /// Length counts UTF-16 characters, so eight is the minimum in that unit.
    /// </summary>
    private static void ValidatePassword(string password) { if (string.IsNullOrEmpty(password) || password.Length < 8) throw new ArgumentException("Use a backup password of at least 8 characters.", nameof(password)); }
    private static void ValidateHeader(PortableBackupHeader header) { if (header.FormatVersion != FormatVersion) throw new NotSupportedException($"Portable backup format {header.FormatVersion} is not supported."); if (header.Kdf != "PBKDF2-SHA256" || header.KdfIterations != KdfIterations || header.Cipher != "AES-256-GCM") throw new NotSupportedException("The backup encryption parameters are not supported."); }
}

public sealed record RestoreOptions(RestoreMode Mode, ProfileConflictStrategy ProfileConflicts);
public sealed record BackupSummary(int FormatVersion, DateTimeOffset CreatedAtUtc, int ProfileCount, int AssetCount, int PrinterProfileCount, int LayoutCount, int HistoryCount);
