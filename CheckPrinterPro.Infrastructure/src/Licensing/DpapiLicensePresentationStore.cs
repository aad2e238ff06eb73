/*
 * Stores a LicensePresentationState by serializing it to JSON, passing the bytes through the
 * injected protector, and writing the base64 result inside a versioned envelope through
 * AtomicJsonFile; loading reverses these steps. The plaintext and protected buffers are zeroed
 * once they are no longer needed, including when a step throws. During loading, base64, Win32 and
 * JSON failures are rethrown as InvalidDataException, so callers catch one error type for a
 * damaged file.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using CheckPrinterPro.Infrastructure.Security;
using CheckPrinterPro.Infrastructure.Storage;

namespace CheckPrinterPro.Infrastructure.Licensing;

public sealed class DpapiLicensePresentationStore : ILicensePresentationStore
{
    private readonly string _path;
    private readonly ILocalDataProtector _protector;

    public DpapiLicensePresentationStore(
        string? path = null,
        ILocalDataProtector? protector = null)
    {
        _path = path ?? AppDataPaths.LicensePresentationState;
        _protector = protector
            ?? new WindowsDpapiProtector("CheckPrinterPro.Licensing.PresentationState.v1");
    }

    public async Task<LicensePresentationState?> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            ProtectedPresentationState? protectedState =
                await AtomicJsonFile.ReadAsync<ProtectedPresentationState>(
                        _path,
                        cancellationToken)
                    .ConfigureAwait(false);
            // A null result from the reader is returned as null, meaning no saved state, not as an
            // error.
            if (protectedState is null)
            {
                return null;
            }

            // Only version 1 is accepted. InvalidDataException is not in the catch filter below,
            // so this reaches the caller with its own message.
            if (protectedState.FormatVersion != 1)
            {
                throw new InvalidDataException(
                    "The protected license presentation state has an unsupported format.");
            }

            // Invalid base64 throws FormatException here, which the filter below rewraps as a
            // corrupted-state error.
            byte[] protectedBytes = Convert.FromBase64String(
                protectedState.ProtectedPayload);
            byte[] plaintext = _protector.Unprotect(protectedBytes);
            try
            {
                // A payload holding the JSON literal null deserializes to null and is reported as
                // empty, not as a null state.
                return JsonSerializer.Deserialize<LicensePresentationState>(
                           plaintext,
                           AtomicJsonFile.Options)
                    ?? throw new InvalidDataException(
                        "The protected license presentation state is empty.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (Exception exception) when (
            exception is FormatException
                or Win32Exception
                or JsonException)
        {
            throw new InvalidDataException(
                "The protected license presentation state is corrupted.",
                exception);
        }
    }

    public async Task SaveAsync(
        LicensePresentationState state,
        CancellationToken cancellationToken = default)
    {
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(
            state,
            AtomicJsonFile.Options);
        try
        {
            byte[] protectedBytes = _protector.Protect(plaintext);
            try
            {
                // The envelope is always written with version 1, which is the only version
                // LoadAsync accepts.
                await AtomicJsonFile.WriteAsync(
                        _path,
                        new ProtectedPresentationState(
                            1,
                            Convert.ToBase64String(protectedBytes)),
                        cancellationToken)
                    .ConfigureAwait(false);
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
        // Cancellation is checked once, before deleting. A missing file is not an error, so
        // clearing twice succeeds.
        cancellationToken.ThrowIfCancellationRequested();

        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// On-disk envelope: the protected bytes are stored as base64 so the file stays valid JSON.
    /// </summary>
    private sealed record ProtectedPresentationState(
        int FormatVersion,
        string ProtectedPayload);
}
