using System.Net.Http;
using System.Text;
using System.Text.Json;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Infrastructure.Storage;

namespace CheckPrinterPro.Infrastructure.Licensing;

/// <summary>
/// Posts each licence request as JSON under the API base address and reads the server's reply; an
/// unreachable server or an unreadable reply surfaces as HttpRequestException, TaskCanceledException,
/// InvalidDataException or JsonException.
/// </summary>
public sealed class HttpLicensingApiClient(HttpClient httpClient, Uri? apiBaseUri) : ILicensingApiClient
{
    /// <summary>
    /// Replies are read strictly, so a missing or null field fails here as JsonException instead of
    /// reaching the verifier.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseOptions = new(AtomicJsonFile.Options)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public Task<LicenseApiResponse> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) =>
        PostAsync("activations", request, cancellationToken);

    public Task<LicenseApiResponse> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) =>
        PostAsync("activations/refresh", request, cancellationToken);

    public Task<LicenseApiResponse> DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) =>
        PostAsync("activations/deactivate", request, cancellationToken);

    private async Task<LicenseApiResponse> PostAsync<T>(string path, T request, CancellationToken cancellationToken)
    {
        var address = new Uri(apiBaseUri ?? throw new HttpRequestException("No licensing API address is configured."), path);
        using var content = new StringContent(JsonSerializer.Serialize(request, AtomicJsonFile.Options), Encoding.UTF8, "application/json");
        using var response = await httpClient.PostAsync(address, content, cancellationToken).ConfigureAwait(false);
        // A refusal may come with an error status and a JSON body, so the status is not checked:
        // only a body that is not a licence response fails.
        using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<LicenseApiResponse>(body, ResponseOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The licensing service returned an empty response.");
    }
}
