using System.Reflection;

namespace CheckPrinterPro.App;

/// <summary>
/// Resolves the version shown to users from build metadata; no version literal is stored in source.
/// </summary>
public static class ApplicationVersion
{
    /// <summary>
    /// Build metadata after '+' is dropped, so "1.2.0+abc" shows as "1.2.0"; falls back to the
    /// assembly version, then "unknown".
    /// </summary>
    public static string Current =>
        (typeof(ApplicationVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(ApplicationVersion).Assembly.GetName().Version?.ToString()
        ?? "unknown").Split('+', 2)[0];
}
