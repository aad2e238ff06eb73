using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Samples;
using CheckPrinterPro.Core.Validation;

namespace CheckPrinterPro.Core.Micr;

/// <summary>
/// A deliberately conservative compatibility encoder for older MICR fonts/printers.
/// Modern MICR printer drivers may map variable-length tokens differently, so print
/// output still requires real-device calibration.
/// </summary>
public sealed class LegacyCompatibleMicrEncoder : IMicrEncoder
{
    public string Encode(MicrData data)
    {
        // Routing is validated before the account, so a check with both numbers invalid reports
        // the routing error.
        ArgumentNullException.ThrowIfNull(data);

        if (!SampleCheckPolicy.IsValidRoutingNumber(data.RoutingNumber, data.IsSample))
        {
            throw new ArgumentException("A valid ABA routing number is required.", nameof(data));
        }

        if (!BankingValidation.IsValidAccountNumber(data.AccountNumber))
        {
            throw new ArgumentException("A MICR-safe account number is required.", nameof(data));
        }

        // Hyphens in the account become 'D' and letters are uppercased, e.g. "12-ab" becomes
        // "12DAB".
        var normalizedAccount = data.AccountNumber
            .ToUpperInvariant()
            .Replace('-', 'D');

        // 'A' wraps the routing number and 'C' follows the account, with two spaces before each
        // following field.
        return $"A{data.RoutingNumber}A  {normalizedAccount}C  {data.CheckNumber.ToMicrString(4)}";
    }
}
