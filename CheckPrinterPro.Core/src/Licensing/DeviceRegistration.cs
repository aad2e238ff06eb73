/*
 * Immutable record pairing an installation Guid with a server device identifier.
 */
namespace CheckPrinterPro.Core.Licensing;

public sealed record DeviceRegistration(Guid InstallationId, string ServerDeviceId);
