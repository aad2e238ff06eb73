/*
 * Maps each print mode onto the two layers it prints, the check body and the MICR line, and
 * supplies its labels. Complete prints both layers, while BodyOnly and MicrOnly each print one.
 * The overlap and complement tests are built from the two layer tests. Each label switch throws on
 * a value outside the three modes.
 */
using System;

namespace CheckPrinterPro.Core.Printing;

public static class CheckPrintModePolicy
{
    public static bool IncludesBody(CheckPrintMode mode) =>
        mode is CheckPrintMode.Complete or CheckPrintMode.BodyOnly;

    public static bool IncludesMicr(CheckPrintMode mode) =>
        mode is CheckPrintMode.Complete or CheckPrintMode.MicrOnly;

    /// <summary>
    /// True when both modes would print the same layer. Complete overlaps each of the three modes,
    /// while BodyOnly and MicrOnly do not overlap each other.
    /// </summary>
    public static bool HasOverlappingLayers(CheckPrintMode left, CheckPrintMode right) =>
        (IncludesBody(left) && IncludesBody(right)) ||
        (IncludesMicr(left) && IncludesMicr(right));

    /// <summary>
    /// Only the MicrOnly and BodyOnly pair counts, in either order. Complete paired with any mode
    /// is not complementary.
    /// </summary>
    public static bool AreComplementary(CheckPrintMode left, CheckPrintMode right) =>
        (left == CheckPrintMode.MicrOnly && right == CheckPrintMode.BodyOnly) ||
        (left == CheckPrintMode.BodyOnly && right == CheckPrintMode.MicrOnly);

    public static string DisplayName(CheckPrintMode mode) =>
        mode switch
        {
            CheckPrintMode.Complete => "Complete Check",
            CheckPrintMode.MicrOnly => "MICR Line Only",
            CheckPrintMode.BodyOnly => "Check Body Only",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    public static string HistoryDisplayName(CheckPrintMode mode) =>
        mode switch
        {
            CheckPrintMode.Complete => "Complete",
            CheckPrintMode.MicrOnly => "MICR Only",
            CheckPrintMode.BodyOnly => "Body Only",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    public static string Description(CheckPrintMode mode) =>
        mode switch
        {
            CheckPrintMode.Complete =>
                "Prints the full check, including the MICR line.",
            CheckPrintMode.MicrOnly =>
                "Prints only the MICR routing/account/check-number line for preparing check stock with MICR toner.",
            CheckPrintMode.BodyOnly =>
                "Prints the check without the MICR line for stock that already has MICR information printed.",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
}
