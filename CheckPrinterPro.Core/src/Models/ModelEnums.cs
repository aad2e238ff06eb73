namespace CheckPrinterPro.Core.Models;

/// <summary>
/// The layout region a check is printed in.
/// </summary>
public enum CheckSheetPosition
{
    Top,
    Middle,
    Bottom
}

/// <summary>
/// Populated prints the entered details; Forms prints a blank manual check.
/// </summary>
public enum CheckContentMode
{
    Populated,
    Forms
}

public enum CheckEntryField
{
    None,
    Payee,
    Amount,
    CheckNumber
}

public enum UnsavedChangesDecision
{
    Cancel,
    DiscardAndContinue
}
