using CheckPrinterPro.Core.Validation;

namespace CheckPrinterPro.Core.Samples;

public static class SampleCheckPolicy
{
    /// <summary>
    /// Sample checks print fictional numbers, so any nine digits pass; real checks need the ABA
    /// checksum.
    /// </summary>
    public static bool IsValidRoutingNumber(string? routingNumber, bool isSample) =>
        isSample
            ? routingNumber is { Length: 9 } && routingNumber.All(char.IsAsciiDigit)
            : BankingValidation.IsValidAbaRoutingNumber(routingNumber);
}
