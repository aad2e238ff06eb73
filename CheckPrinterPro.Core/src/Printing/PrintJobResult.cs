/*
 * Holds a print job's outcome: its state, when it was submitted, any technical error type, and an
 * optional message for the user.
 */
namespace CheckPrinterPro.Core.Printing;

public sealed record PrintJobResult(
 PrintJobState State,
 DateTimeOffset? SubmittedAt,
 string? TechnicalErrorType,
 string? UserMessage = null)
{
 public const string SubmittedMeaning =
  "Accepted by the Windows printing subsystem; physical paper output is not guaranteed.";
}
