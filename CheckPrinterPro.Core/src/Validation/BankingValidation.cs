namespace CheckPrinterPro.Core.Validation;

public static class BankingValidation
{
    /// <summary>
    /// Nine digits whose ABA 3-7-1 weighted sum is a multiple of ten.
    /// </summary>
    public static bool IsValidAbaRoutingNumber(string? routingNumber)
    {
        if (routingNumber is not { Length: 9 } || !routingNumber.All(char.IsAsciiDigit)) return false;
        int[] weights = [3, 7, 1, 3, 7, 1, 3, 7, 1];
        return routingNumber.Select((digit, index) => (digit - '0') * weights[index]).Sum() % 10 == 0;
    }

    /// <summary>
    /// MICR-safe: 4 to 17 digits or hyphens, with at least one digit.
    /// </summary>
    public static bool IsValidAccountNumber(string? accountNumber) =>
        accountNumber is { Length: >= 4 and <= 17 }
        && accountNumber.All(character => char.IsAsciiDigit(character) || character == '-')
        && accountNumber.Any(char.IsAsciiDigit);
}
