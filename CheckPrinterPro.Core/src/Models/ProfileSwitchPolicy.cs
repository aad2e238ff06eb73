/*
 * Allows a profile switch when there are no unsaved changes or the user chose to discard them.
 */
namespace CheckPrinterPro.Core.Models;

public static class ProfileSwitchPolicy
{
 public static bool CanSwitch(bool hasUnsavedChanges, UnsavedChangesDecision decision) =>
  !hasUnsavedChanges || decision == UnsavedChangesDecision.DiscardAndContinue;
}
