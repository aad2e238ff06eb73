namespace CheckPrinterPro.Infrastructure.Updates;

/// <summary>
/// Checks whether a newer application build is available.
/// </summary>
public interface IApplicationUpdateChecker
{
    /// <summary>
    /// Compares the installed version string with the newest build available.
    /// </summary>
    Task<UpdateCheckResult> CheckAsync(string installedVersion, CancellationToken cancellationToken = default);
}

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    /// <summary>
    /// Reported when the check could not finish, which does not mean the application is up to date.
    /// </summary>
    UnableToCheck,
}

/// <summary>
/// The outcome of an update check and the message shown to the user.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, string Message);
