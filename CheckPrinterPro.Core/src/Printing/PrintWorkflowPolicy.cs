/*
 * Applies workflow rules on top of the check-number and mode policies. It decides whether a job
 * advances the next-number counter, what that counter becomes, and whether a request repeats a
 * recent submission. The overloads that take no print mode treat the job as Complete.
 */
using CheckPrinterPro.Core.Models;

namespace CheckPrinterPro.Core.Printing;

public static class PrintWorkflowPolicy
{
    public static bool ShouldAdvance(PrintJobState state, PrintRequestMode mode) =>
        ShouldAdvance(state, mode, CheckPrintMode.Complete);

    public static bool ShouldAdvance(
        PrintJobState state,
        PrintRequestMode mode,
        CheckPrintMode printMode)
    {
        // Only a submitted, normal-mode job that includes the body advances the counter. MicrOnly
        // stock preparation leaves the counter untouched.
        return
            state == PrintJobState.Submitted &&
            mode == PrintRequestMode.Normal &&
            printMode != CheckPrintMode.MicrOnly;
    }

    public static long NextAfter(
        PrintJobState state,
        PrintRequestMode mode,
        long currentNext,
        IEnumerable<CheckNumber> submittedNumbers) =>
        NextAfter(state, mode, CheckPrintMode.Complete, currentNext, submittedNumbers);

    public static long NextAfter(
        PrintJobState state,
        PrintRequestMode mode,
        CheckPrintMode printMode,
        long currentNext,
        IEnumerable<CheckNumber> submittedNumbers)
    {
        return ShouldAdvance(state, mode, printMode)
            ? CheckNumberPolicy.NextAfter(state, currentNext, submittedNumbers)
            : currentNext;
    }

    public static bool IsRecentDuplicate(
        Guid profileId,
        IEnumerable<long> requestedNumbers,
        IEnumerable<PrintActivity> recentActivity)
    {
        return IsRecentDuplicate(
            profileId,
            requestedNumbers,
            CheckPrintMode.Complete,
            recentActivity);
    }

    public static bool IsRecentDuplicate(
        Guid profileId,
        IEnumerable<long> requestedNumbers,
        CheckPrintMode requestedMode,
        IEnumerable<PrintActivity> recentActivity)
    {
        // A request is a duplicate when a submitted activity for the same profile shares any
        // requested number and prints an overlapping layer. For example, BodyOnly for check 1001
        // after a MicrOnly run of 1001 is not a duplicate.
        var requested = requestedNumbers.ToHashSet();
        return recentActivity.Any(activity =>
            activity.ProfileId == profileId &&
            activity.Result == PrintJobState.Submitted &&
            CheckPrintModePolicy.HasOverlappingLayers(requestedMode, activity.PrintMode) &&
            activity.CheckNumbers.Any(requested.Contains));
    }
}
