/*
 * Names one release file and records its SHA-256 digest as text.
 */
namespace CheckPrinterPro.Infrastructure.Release;

public sealed record ReleaseFile(string FileName, string Sha256);
