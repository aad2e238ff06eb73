/*
 * Defines the check data model: the account and bank identity, payee, check number, amount, MICR
 * fields and optional image paths. CheckNumber and CheckAmount validate in their constructors, so
 * constructing one with out-of-range input throws before any value is stored.
 */
using System.Globalization;
using CheckPrinterPro.Core.Profiles;

namespace CheckPrinterPro.Core.Models;

/// <summary>Account identity information printed on the check and stored locally.</summary>
public sealed record CheckAccount(
    string HolderName,
    string AddressLine1,
    string AddressLine2,
    string BankName,
    string BankAddressLine1,
    string BankAddressLine2,
    string RoutingNumber,
    string AccountNumber)
{
    public string Phone { get; init; } = "";
    public string CityStateZip { get; init; } = "";
}

public sealed record CheckPayee(string Name);

public readonly record struct CheckNumber
{
    public CheckNumber(long value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Check number must be positive.");
        }
        Value = value;
    }

    public long Value { get; }
    /// <summary>
    /// Leading zeros are added only when the number is shorter than minimumDigits. For example, 42
    /// becomes "0042", while 123456 stays unchanged because PadLeft never truncates.
    /// </summary>
    public string ToMicrString(int minimumDigits = 4)
        => Value.ToString(CultureInfo.InvariantCulture).PadLeft(minimumDigits, '0');

    public override string ToString()
        => Value.ToString(CultureInfo.InvariantCulture);
}

public readonly record struct CheckAmount
{
    public CheckAmount(decimal value)
    {
        if (value < 0 || value > 999999999.99m)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Amount must be from zero through 999,999,999.99.");
        }
        // Rounding happens after the range check and goes half away from zero to cents, so 10.005
        // becomes 10.01. An input of 999999999.995 throws instead, because it fails the range
        // check first.
        Value = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    public decimal Value { get; }
}

public sealed record MicrData(
    string RoutingNumber,
    string AccountNumber,
    CheckNumber CheckNumber,
    bool IsSample = false);

public sealed record CheckImageOptions(
    string? LogoPath = null,
    string? LocalSignaturePath = null,
    string? BackgroundPath = null,
    BackgroundAppearance? BackgroundAppearance = null);
