using System.Security.Cryptography;
using System.Text;

namespace CheckPrinterPro.Infrastructure.Security;

/// <summary>
/// DPAPI in CurrentUser scope, with the purpose string as entropy so data protected for one
/// purpose does not unprotect for another.
/// </summary>
public sealed class WindowsDpapiProtector(string purpose) : ILocalDataProtector
{
    /// <summary>
    /// Mono makes the per-user key on first use without a lock; callers at once would each make one.
    /// </summary>
    private static readonly object KeyLock = new();

    private readonly byte[] _entropy = Encoding.UTF8.GetBytes(purpose);

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        lock (KeyLock)
        {
            return ProtectedData.Protect(plaintext.ToArray(), _entropy, DataProtectionScope.CurrentUser);
        }
    }

    /// <summary>
    /// Data that does not unprotect is reported as InvalidDataException.
    /// </summary>
    public byte[] Unprotect(ReadOnlySpan<byte> ciphertext)
    {
        try
        {
            lock (KeyLock)
            {
                return ProtectedData.Unprotect(ciphertext.ToArray(), _entropy, DataProtectionScope.CurrentUser);
            }
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("The protected data could not be read on this computer.", exception);
        }
    }
}
