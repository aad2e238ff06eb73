using CheckPrinterPro.Core.Money;

namespace CheckPrinterPro.Core.Models;

/// <summary>
/// Local-only printable check data. This model intentionally has no cloud,
/// fraud-review, or verification side effects.
/// </summary>
public sealed record CheckDocument(
    CheckAccount Account,
    CheckPayee Payee,
    CheckAmount Amount,
    CheckNumber Number,
    DateOnly Date,
    string? Memo,
    CheckImageOptions Images,
    CheckSheetPosition Position,
    CheckContentMode ContentMode = CheckContentMode.Populated)
{
    /// <summary>
    /// Rebuilt on every read, so it always reflects the current account, number and sample flag.
    /// IsSample is passed through so the encoder can apply sample routing rules.
    /// </summary>
    public MicrData Micr => new(Account.RoutingNumber, Account.AccountNumber, Number, IsSample);

    /// <summary>
    /// Derived from Amount.Value on each access and never stored, so it cannot drift from the
    /// amount.
    /// </summary>
    public string AmountInWords => AmountToWordsConverter.ToCheckWords(Amount.Value);

    /// <summary>
    /// Init-only and outside the positional parameters, so it is set with an object initializer and
    /// defaults to false.
    /// </summary>
    public bool IsSample { get; init; }
}
