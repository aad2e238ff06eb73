/*
 * Groups one to three checks printed on one sheet; Validate enforces that count and that either
 * all checks are samples or none are.
 */
using CheckPrinterPro.Core.Models;

namespace CheckPrinterPro.Core.Layout;

public sealed record CheckSheet(IReadOnlyList<CheckDocument> Checks)
{
    /// <summary>
    /// The cast makes this constructor chain to the primary constructor rather than to itself.
    /// </summary>
    public CheckSheet(params CheckDocument[] checks)
        : this((IReadOnlyList<CheckDocument>)checks)
    {
    }

    public void Validate()
    {
        if (Checks.Count is < 1 or > 3)
        {
            throw new InvalidOperationException("A sheet must contain one to three checks.");
        }

        if (Checks.Any(check => check.IsSample != Checks[0].IsSample))
        {
            throw new InvalidOperationException("Sample and normal checks cannot be mixed on one sheet.");
        }
    }
}
