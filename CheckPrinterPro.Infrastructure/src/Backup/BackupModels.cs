using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;

namespace CheckPrinterPro.Infrastructure.Backup;

/// <summary>Counts of durable data recreated by a portable backup restore.</summary>
public sealed record RestoreResult(
    int ProfileCount,
    int AssetCount,
    int PrinterProfileCount,
    int LayoutCount,
    string RecoverySnapshotPath);

/// <summary>A portable asset file stored with its content hash.</summary>
internal sealed record BackupAsset(string AssetId, string Sha256, byte[] Content);

/// <summary>The decrypted portable backup payload.</summary>
internal sealed record PortableBackupPayload(
    int PayloadVersion,
    IReadOnlyList<BankProfile> Profiles,
    ApplicationSettings Settings,
    IReadOnlyList<PrinterProfile> PrinterProfiles,
    IReadOnlyList<CheckLayout> Layouts,
    IReadOnlyList<PrintActivity> PrintHistory,
    IReadOnlyList<BackupAsset> Assets
);

/// <summary>Header of the portable backup. Carries the format version, the KDF parameters, the cipher, the
/// salt and nonce, and the creation time.</summary>
internal sealed record PortableBackupHeader(
    int FormatVersion,
    string Kdf,
    int KdfIterations,
    string Cipher,
    string Salt,
    string Nonce,
    DateTimeOffset CreatedAtUtc);

/// <summary>Container pairing the backup header with the ciphertext and its authentication tag.</summary>
internal sealed record PortableBackupEnvelope(
    PortableBackupHeader Header,
    string Ciphertext,
    string AuthenticationTag);
