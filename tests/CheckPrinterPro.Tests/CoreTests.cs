using CheckPrinterPro.Core.Money;

namespace CheckPrinterPro.Tests;

public sealed class CoreTests
{
    [Theory]
    [InlineData(1234.5, "One Thousand Two Hundred Thirty-Four and 50/100 Dollars")]
    [InlineData(0.07, "Zero and 07/100 Dollars")]
    [InlineData(999999999.99, "Nine Hundred Ninety-Nine Million Nine Hundred Ninety-Nine Thousand Nine Hundred Ninety-Nine and 99/100 Dollars")]
    public void AmountInWordsSpellsDollarsAndCents(decimal amount, string expected) =>
        Assert.Equal(expected, AmountToWordsConverter.ToCheckWords(amount));
}
