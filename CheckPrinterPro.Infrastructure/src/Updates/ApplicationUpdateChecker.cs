using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using CheckPrinterPro.Infrastructure.Release;

namespace CheckPrinterPro.Infrastructure.Updates;

/// <summary>
/// Reads the release manifest (as ReleaseManifestGenerator writes it) from the update address and
/// compares its version with the installed one. Every failure to check becomes UnableToCheck with a
/// message for the user; nothing is downloaded or installed.
/// </summary>
public sealed class ApplicationUpdateChecker : IApplicationUpdateChecker
{
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly string? _manifestUrl;

    /// <summary>
    /// A null manifestUrl reads the entry assembly's AssemblyMetadata "UpdateManifestUrl", which
    /// the App build sets from the UpdateManifestUrl build property.
    /// </summary>
    public ApplicationUpdateChecker(HttpClient httpClient, string? manifestUrl = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
        _manifestUrl = manifestUrl ?? Assembly.GetEntryAssembly()?
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(static x => x.Key == "UpdateManifestUrl")?.Value;
    }

    public async Task<UpdateCheckResult> CheckAsync(string installedVersion, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(_manifestUrl, UriKind.Absolute, out Uri? manifestUri) ||
            (manifestUri.Scheme != Uri.UriSchemeHttp && manifestUri.Scheme != Uri.UriSchemeHttps))
        {
            return Unable("Update checks are not configured in this build.");
        }
        if (!Version.TryParse(installedVersion, out Version? installed))
        {
            return Unable("The installed version could not be read, so updates were not checked.");
        }

        ReleaseManifest? manifest;
        try
        {
            using var response = await _httpClient.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Unable($"The update server answered {(int)response.StatusCode}. Try again later.");
            }
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, ManifestOptions);
        }
        catch (HttpRequestException)
        {
            return Unable("The update server could not be reached. Check the connection and try again.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation the caller did not ask for.
            return Unable("The update server did not answer in time. Try again later.");
        }
        catch (JsonException)
        {
            return Unable("The update information from the server could not be read.");
        }

        if (!Version.TryParse(manifest?.Version, out Version? available))
        {
            return Unable("The update information from the server could not be read.");
        }
        return Normalize(available!) > Normalize(installed!)
            ? new UpdateCheckResult(
                UpdateCheckStatus.UpdateAvailable,
                $"CheckPrinter Pro {manifest!.Version} is available (installed {installedVersion}).")
            : new UpdateCheckResult(
                UpdateCheckStatus.UpToDate,
                $"CheckPrinter Pro {installedVersion} is up to date.");
    }

    /// <summary>
    /// Treats missing parts as zero, so "2.1" and "2.1.0" compare equal.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private static UpdateCheckResult Unable(string message) => new(UpdateCheckStatus.UnableToCheck, message);
}
