using System.Text.Json;
using CheckPrinterPro.Infrastructure.Storage;

namespace CheckPrinterPro.Infrastructure.Licensing;

/// <summary>
/// Keeps this installation's device id in a small JSON file, created on first use.
/// </summary>
public sealed class FileDeviceIdentityStore(string? path = null) : IDeviceIdentityStore
{
    private readonly string _path = path ?? AppDataPaths.DeviceIdentity;

    /// <summary>
    /// A damaged file throws InvalidDataException rather than being replaced, since a new id would
    /// orphan the existing activation.
    /// </summary>
    public async Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        DeviceIdentity? stored;
        try
        {
            stored = await AtomicJsonFile.ReadAsync<DeviceIdentity>(_path, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The device identity file is corrupted.", exception);
        }

        if (stored is not null)
        {
            return stored.DeviceId != Guid.Empty
                ? stored.DeviceId
                : throw new InvalidDataException("The device identity file is corrupted.");
        }

        var created = new DeviceIdentity(Guid.NewGuid());
        await AtomicJsonFile.WriteAsync(_path, created, cancellationToken).ConfigureAwait(false);
        return created.DeviceId;
    }

    private sealed record DeviceIdentity(Guid DeviceId);
}
