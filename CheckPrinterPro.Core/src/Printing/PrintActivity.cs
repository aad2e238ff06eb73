/*
 * Immutable record of one print attempt: its profile, check numbers, outcome, counter advance,
 * recovery details and mode. CheckCount counts the listed numbers.
 */
namespace CheckPrinterPro.Core.Printing;

public sealed record PrintActivity(
    Guid Id,
    DateTimeOffset Timestamp,
    Guid ProfileId,
    string ProfileDisplayName,
    IReadOnlyList<long> CheckNumbers,
    string? PrinterName,
    PrintJobState Result,
    bool NextNumberAdvanced,
    PrintRecoveryStatus RecoveryStatus,
    string? RecoveryNote,
    PrintRequestMode RequestMode,
    Guid? ReprintOfActivityId,
    CheckPrintMode PrintMode = CheckPrintMode.Complete)
{
    public int CheckCount => CheckNumbers.Count;
}
