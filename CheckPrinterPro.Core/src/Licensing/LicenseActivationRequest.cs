/*
 * Immutable activation payload of key, product, major version, device and app version, with an
 * optional email.
 */
namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseActivationRequest(
    string LicenseKey,
    string ProductId,
    int MajorVersion,
    Guid DeviceId,
    string ApplicationVersion,
    string? CustomerEmail = null);
