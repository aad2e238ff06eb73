/*
 * Checks the payee, then the amount, then the check number, in that order, and stops at the first
 * failure. A failure returns the field and a message for the user. When every check passes, it
 * returns the shared Valid instance.
 */
namespace CheckPrinterPro.Core.Models;

public sealed record CheckEntryValidationResult(bool IsValid, CheckEntryField FirstInvalidField, string? Message)
{
 public static CheckEntryValidationResult Valid { get; } = new(true, CheckEntryField.None, null);
}

public static class CheckEntryValidator
{
 public static CheckEntryValidationResult Validate(string? payee, decimal amount, long checkNumber)
 {
  if (string.IsNullOrWhiteSpace(payee)) return new(false, CheckEntryField.Payee, "Enter a payee before printing.");
  if (amount <= 0) return new(false, CheckEntryField.Amount, "Enter an amount greater than zero.");
  // This upper bound matches the largest amount that AmountToWordsConverter accepts.
  if (amount > 999_999_999.99m) return new(false, CheckEntryField.Amount, "The amount exceeds the supported maximum.");
  if (checkNumber <= 0) return new(false, CheckEntryField.CheckNumber, "Check number must be positive.");
  return CheckEntryValidationResult.Valid;
 }
}
