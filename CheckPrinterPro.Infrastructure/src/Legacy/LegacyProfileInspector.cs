/*
 * Builds a read-only import plan for a legacy data folder by listing the bank profile files in its
 * Profiles subfolder, without opening or changing them.
 */
using CheckPrinterPro.Core.Persistence;

namespace CheckPrinterPro.Infrastructure.Legacy;

/// <summary>
/// Read-only legacy inspection. This intentionally does not decrypt profile data.
/// </summary>
public sealed class LegacyProfileInspector : ILegacyDataImporter
{
    public Task<LegacyImportPlan> InspectAsync(string legacyRoot, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(legacyRoot);
        var profiles = Path.Combine(legacyRoot, "Profiles");
        // A missing Profiles folder is not an error: the plan then holds one item that names the
        // expected path.
        if (!Directory.Exists(profiles))
        {
            return Task.FromResult(new LegacyImportPlan([new LegacyImportItem("Bank profiles", profiles, false, "Legacy profile directory was not found.")]));
        }

        // Only *.sha files directly inside Profiles are listed, so subfolders are skipped and an
        // empty folder yields a plan with no items.
        var items = Directory.EnumerateFiles(profiles, "*.sha", SearchOption.TopDirectoryOnly)
            .Select(path => new LegacyImportItem(
                "Bank profile",
                path,
                false,
                "Inspection only: the exact legacy Encrypt/Decrypt implementation is missing, so this file will not be decrypted or modified."))
            .ToArray();
        return Task.FromResult(new LegacyImportPlan(items));
    }
}
