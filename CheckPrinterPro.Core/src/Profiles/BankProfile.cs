/*
 * Defines the saved bank profile as an immutable record whose defaults start a profile at check
 * number 1001 with the default background appearance. Validate checks identity, names, the routing
 * and account numbers, the check-number range and the background, in that order, and stops at the
 * first failure. ToCheckAccount maps the profile to the CheckAccount model used for printing.
 */
using System.IO;
using System.Text.Json.Serialization;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Validation;

namespace CheckPrinterPro.Core.Profiles;

/// <summary>
/// A stored bank/check profile: the account holder, the bank, the numbers printed in the MICR
/// line, the next check number and managed image asset ids.
/// </summary>
public sealed record BankProfile
{
    public Guid Id { get; init; }
    public string DisplayName { get; init; } = "";
    public string HolderName { get; init; } = "";
    public string AddressLine1 { get; init; } = "";
    public string AddressLine2 { get; init; } = "";
    public string CityStateZip { get; init; } = "";
    public string? Phone { get; init; }
    public string BankName { get; init; } = "";
    public string BankAddressLine1 { get; init; } = "";
    public string BankAddressLine2 { get; init; } = "";
    public string RoutingNumber { get; init; } = "";
    public string AccountNumber { get; init; } = "";
    /// <summary>
    /// Validate accepts 1 through 999,999,999, so the default lies well inside the range.
    /// </summary>
    public long NextCheckNumber { get; init; } = 1001;
    public BackgroundAppearance Background { get; init; } = BackgroundAppearance.Default;
    public string? LogoAssetId { get; init; }
    public string? SignatureAssetId { get; init; }
    public string? BackgroundAssetId { get; init; }

    /// <summary>
    /// The managed asset ids this profile uses, computed from the three image ids.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> ReferencedAssetIds =>
        new[] { LogoAssetId, SignatureAssetId, BackgroundAssetId }
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!);

    /// <summary>
    /// Sets only Id and DisplayName, so the new profile fails Validate until the holder name and
    /// valid routing and account numbers are filled in.
    /// </summary>
    public static BankProfile CreateNew(string displayName) => new()
    {
        Id = Guid.NewGuid(),
        DisplayName = displayName
    };

    /// <summary>
    /// Throws InvalidDataException for the first rule a saved profile breaks.
    /// </summary>
    public void Validate()
    {
        if (Id == Guid.Empty) throw new InvalidDataException("The profile has no identity.");
        if (string.IsNullOrWhiteSpace(DisplayName)) throw new InvalidDataException("Enter a profile display name.");
        if (string.IsNullOrWhiteSpace(HolderName)) throw new InvalidDataException("Enter the account holder or business name.");
        // Routing and account checks are delegated to BankingValidation and run only after the
        // simpler empty-field checks pass.
        if (!BankingValidation.IsValidAbaRoutingNumber(RoutingNumber)) throw new InvalidDataException("Enter a valid ABA routing number.");
        if (!BankingValidation.IsValidAccountNumber(AccountNumber)) throw new InvalidDataException("Enter a valid account number.");
        // Rejects 0, negatives and anything of ten digits or more, e.g. 1_000_000_000.
        if (NextCheckNumber is < 1 or > 999_999_999) throw new InvalidDataException("The next check number must be from 1 through 999999999.");
        (Background ?? throw new InvalidDataException("The profile has no background appearance.")).Validate();
    }

    /// <summary>
    /// Phone is the only nullable field mapped here and becomes an empty string when null; Phone
    /// and CityStateZip are set as init properties, not constructor arguments.
    /// </summary>
    public CheckAccount ToCheckAccount() => new(
        HolderName,
        AddressLine1,
        AddressLine2,
        BankName,
        BankAddressLine1,
        BankAddressLine2,
        RoutingNumber,
        AccountNumber)
    {
        Phone = Phone ?? "",
        CityStateZip = CityStateZip
    };
}
