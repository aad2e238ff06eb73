namespace CheckPrinterPro.Core.Printing;

public enum PrintJobState
{
    NotStarted,
    Submitted,
    UserCancelled,
    AuthorizationRequired,
    Failed
}

/// <summary>
/// What the operator recorded about a print attempt after looking at the paper.
/// </summary>
public enum PrintRecoveryStatus
{
    NotReviewed,
    PrintedCorrectly,
    Misprinted,
    Voided
}

/// <summary>
/// Intentional reprints never advance NEXT CHECK NUMBER.
/// </summary>
public enum PrintRequestMode
{
    Normal,
    IntentionalReprint
}

/// <summary>
/// Complete must stay the zero value: render options that omit the mode print the whole check.
/// </summary>
public enum CheckPrintMode
{
    Complete,
    MicrOnly,
    BodyOnly
}

/// <summary>
/// Diagnostic TEST / VOID output prints without a licence.
/// </summary>
public enum PrintOutputKind
{
    Production,
    DiagnosticTestVoid
}

public enum PaperOrientation
{
    Portrait,
    Landscape
}
