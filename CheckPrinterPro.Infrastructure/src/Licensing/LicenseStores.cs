using CheckPrinterPro.Core.Licensing;

namespace CheckPrinterPro.Infrastructure.Licensing;

/// <summary>
/// Display-only details of the activation: the customer's e-mail and the masked key.
/// </summary>
public sealed record LicensePresentationState(string? CustomerEmail, string MaskedLicenseKey);

public interface ILicensePresentationStore
{
    Task<LicensePresentationState?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LicensePresentationState state, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The locally cached signed entitlement; a damaged cache throws InvalidDataException.
/// </summary>
public interface ILicenseCacheStore
{
    Task<CachedEntitlement?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CachedEntitlement entitlement, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
