/*
 * Supplies a device GUID, creating one when none exists yet.
 */
namespace CheckPrinterPro.Infrastructure.Licensing;

public interface IDeviceIdentityStore
{
    Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default);
}
