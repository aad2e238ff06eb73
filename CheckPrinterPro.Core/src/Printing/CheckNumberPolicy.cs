/*
 * Computes the check numbers for one print request and the next-number counter after a job.
 * Sequential counts up from the counter. NextAfter moves the counter past the highest submitted
 * number, but only for a submitted job.
 */
using CheckPrinterPro.Core.Models;

namespace CheckPrinterPro.Core.Printing;

public static class CheckNumberPolicy
{
    public static IReadOnlyList<CheckNumber> Sequential(long nextCheckNumber, int count)
    {
        if (nextCheckNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nextCheckNumber));
        }

        if (count is < 1 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Example: a counter of 1001 with a count of 3 gives 1001, 1002 and 1003. The checked
        // addition throws if the long overflows.
        return
            Enumerable.Range(0, count)
                .Select(offset => new CheckNumber(checked(nextCheckNumber + offset)))
                .ToArray();
    }

    public static long NextAfter(
        PrintJobState state,
        long currentNext,
        IEnumerable<CheckNumber> submittedNumbers)
    {
        if (currentNext <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentNext));
        }

        if (state != PrintJobState.Submitted)
        {
            return currentNext;
        }

        var submitted = submittedNumbers?.Select(x => x.Value).ToArray()
            ?? throw new ArgumentNullException(nameof(submittedNumbers));

        // Math.Max keeps the counter from moving backwards. For example, a counter of 1005 after
        // submitting 998 through 1000 stays 1005.
        return submitted.Length == 0
            ? currentNext
            : Math.Max(currentNext, checked(submitted.Max() + 1));
    }
}
