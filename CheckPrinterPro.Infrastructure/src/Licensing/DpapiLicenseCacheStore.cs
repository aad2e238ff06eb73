/*
 * Saves and loads the cached licence entitlement as a JSON envelope whose payload is encrypted by
 * an ILocalDataProtector, which defaults to Windows DPAPI. Saving serializes the entitlement,
 * protects the bytes and writes a version-1 envelope through AtomicJsonFile; loading reverses
 * those steps. Plaintext and ciphertext buffers are wiped once they have been used. Base64, JSON
 * and listed protector failures all surface as InvalidDataException. When AtomicJsonFile returns
 * no envelope, the result is null.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Infrastructure.Security;
using CheckPrinterPro.Infrastructure.Storage;

namespace CheckPrinterPro.Infrastructure.Licensing;

/// <summary>
/// Keeps the signed entitlement protected for the current user; a damaged file throws
/// InvalidDataException.
/// </summary>
public sealed class DpapiLicenseCacheStore : ILicenseCacheStore
{
    private readonly string _path;
    private readonly ILocalDataProtector _protector;

    public DpapiLicenseCacheStore(string? path = null, ILocalDataProtector? protector = null)
    {
        // With no arguments, the store uses the shared licence cache path and a DPAPI protector.
        _path = path ?? AppDataPaths.LicenseCache;
        // The purpose string is part of the protection context; changing it orphans saved caches.
        _protector = protector ?? new WindowsDpapiProtector("CheckPrinterPro.Licensing.Cache.v1");
    }

    public async Task<CachedEntitlement?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            ProtectedCache? protectedCache = await AtomicJsonFile.ReadAsync<ProtectedCache>(_path, cancellationToken).ConfigureAwait(false);
            if (protectedCache is null)
            {
                return null;
            }

            // Only envelope version 1 is read, and SaveAsync always writes 1.
            if (protectedCache.FormatVersion != 1)
            {
                throw new InvalidDataException("The license cache has an unsupported format.");
            }

            byte[] plaintext = _protector.Unprotect(Convert.FromBase64String(protectedCache.ProtectedPayload));
            try
            {
                CachedEntitlement? cached = JsonSerializer.Deserialize<CachedEntitlement>(plaintext, AtomicJsonFile.Options);
                // A document that parses but carries no Document.Entitlement is reported as
                // damaged, unlike a read that yields no envelope, which returns null.
                return cached?.Document?.Entitlement is null
                    ? throw new InvalidDataException("The license cache is empty.")
                    : cached;
            }
            finally
            {
                // Runs in finally, so the decrypted bytes are cleared whether deserialization
                // succeeds or throws.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (Exception exception) when (exception is FormatException or ArgumentNullException or Win32Exception or JsonException)
        {
            // The four listed types are wrapped into one InvalidDataException that keeps the cause
            // as its inner exception; the InvalidDataExceptions thrown above, and other types such
            // as cancellation, pass through unchanged.
            throw new InvalidDataException("The license cache is corrupted.", exception);
        }
    }

    public async Task SaveAsync(CachedEntitlement entitlement, CancellationToken cancellationToken = default)
    {
        // Nested finally blocks wipe the ciphertext after the write and then the plaintext, even
        // when protection or the write throws.
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(entitlement, AtomicJsonFile.Options);
        try
        {
            byte[] protectedBytes = _protector.Protect(plaintext);
            try
            {
                await AtomicJsonFile.WriteAsync(_path, new ProtectedCache(1, Convert.ToBase64String(protectedBytes)), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Clearing an absent cache is a no-op. The work is synchronous, so the returned task has
        // already completed.
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// On-disk envelope holding a format version and the base64 ciphertext.
    /// </summary>
    private sealed record ProtectedCache(int FormatVersion, string ProtectedPayload);
}
