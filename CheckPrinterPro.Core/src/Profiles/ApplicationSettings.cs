/*
 * Holds the saved application-wide settings, with defaults for a fresh install. Validate throws
 * InvalidDataException on out-of-range values. Normalize instead returns a copy in which
 * out-of-range window sizes and a missing background are replaced by defaults.
 */
using System.IO;

namespace CheckPrinterPro.Core.Profiles;

public sealed record ApplicationSettings(
    Guid? DefaultProfileId,
    string? DefaultPrinterName,
    int DefaultChecksPerSheet,
    bool PreviewBeforePrint)
{
    public Guid? LastSelectedProfileId { get; init; }

    public int WindowWidth { get; init; } = 1320;

    public int WindowHeight { get; init; } = 860;

    public bool WindowMaximized { get; init; }

    public BackgroundAppearance? DefaultBackground { get; init; } = BackgroundAppearance.Default;

    public string? PreferredBackupDirectory { get; init; }

    public static ApplicationSettings Default { get; } = new(
        DefaultProfileId: null,
        DefaultPrinterName: null,
        DefaultChecksPerSheet: 1,
        PreviewBeforePrint: true)
    {
        WindowWidth = 1320,
        WindowHeight = 860,
        DefaultBackground = BackgroundAppearance.Default
    };

    public void Validate()
    {
        if (DefaultChecksPerSheet is < 1 or > 3)
        {
            throw new InvalidDataException("Default checks per sheet must be from one through three.");
        }

        // Widths from 900 through 10,000 and heights from 650 through 10,000 are accepted.
        // Normalize checks the same bounds.
        if (WindowWidth is < 900 or > 10_000 || WindowHeight is < 650 or > 10_000)
        {
            throw new InvalidDataException("Saved window dimensions are outside supported bounds.");
        }

        DefaultBackground!.Validate();
    }

    public ApplicationSettings Normalize()
    {
        // DefaultChecksPerSheet is copied unchanged, so a value outside one through three still
        // fails Validate after normalizing. For example, a width of 500 becomes 1320.
        var normalized = this with
        {
            WindowWidth = WindowWidth is >= 900 and <= 10_000
                ? WindowWidth
                : Default.WindowWidth,
            WindowHeight = WindowHeight is >= 650 and <= 10_000
                ? WindowHeight
                : Default.WindowHeight,
            DefaultBackground = DefaultBackground ?? BackgroundAppearance.Default
        };
        return normalized;
    }
}
