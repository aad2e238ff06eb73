/*
 * Describes one release build: product, version, architecture, build time, hashed executable and
 * installer, and layout format version.
 */
namespace CheckPrinterPro.Infrastructure.Release;

public sealed record ReleaseManifest(
    int FormatVersion,
    string Product,
    string Version,
    string Architecture,
    DateTimeOffset BuildDateUtc,
    ReleaseFile Executable,
    ReleaseFile Installer,
    int LayoutFormatVersion,
    string? MinimumWindowsVersion);
