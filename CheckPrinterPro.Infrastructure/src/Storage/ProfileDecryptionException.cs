namespace CheckPrinterPro.Infrastructure.Storage;

/// <summary>
/// A stored profile could not be decrypted or read; carries the profile id, never its data.
/// </summary>
public sealed class ProfileDecryptionException(Guid profileId, Exception innerException)
    : Exception($"Bank profile {profileId} could not be decrypted on this computer.", innerException)
{
    public Guid ProfileId { get; } = profileId;
}
