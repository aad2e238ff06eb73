namespace CheckPrinterPro.Infrastructure.Security;

/// <summary>
/// Protects small local-only data.
/// </summary>
public interface ILocalDataProtector
{
    /// <summary>
    /// Protect and Unprotect are a pair: Unprotect reverses what Protect produced.
    /// </summary>
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext);
}
