/*
 * Activates, refreshes, deactivates and reports the license for this computer by combining a
 * device id, a locally cached signed license document, a licensing API client and a separate
 * presentation store. Every entitlement state comes from SignedLicenseVerifier, which evaluates a
 * signed document against the configured keys, product, major version, environment, device id and
 * current time. Documents from the server are verified before they are cached, and cached
 * documents are verified again on each read. The customer email and masked key live apart from the
 * entitlement and are merged into statuses only for display. All four public methods stop early
 * with ConfigurationRequired when the options are not configured.
 */
using System.Net.Http;
using System.Text.Json;
using CheckPrinterPro.Core.Licensing;

namespace CheckPrinterPro.Infrastructure.Licensing;

public sealed class ProductionLicenseService : ILicenseService
{
    private ProductionLicenseOptions _options;
    private ILicensingApiClient _apiClient;
    private IDeviceIdentityStore _deviceIdentity;
    private ILicenseCacheStore _cache;
    private ILicensePresentationStore _presentationStore;
    private readonly TimeProvider _timeProvider;

    public ProductionLicenseService(
        ProductionLicenseOptions options,
        ILicensingApiClient apiClient,
        IDeviceIdentityStore deviceIdentity,
        ILicenseCacheStore cache,
        ILicensePresentationStore presentationStore,
        TimeProvider? timeProvider = null)
    {
        _options = options;
        _apiClient = apiClient;
        _deviceIdentity = deviceIdentity;
        _cache = cache;
        _presentationStore = presentationStore;
        // All expiry checks and cache timestamps read this clock, so a fixed TimeProvider can be
        // supplied; null falls back to the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            return ConfigurationRequired();
        }

        try
        {
            // The device id is passed to the verifier, so a cached document is checked against
            // this computer's identity and not just its signature.
            var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (cached is null)
            {
                return new LicenseStatus(LicenseState.Missing, null, "Enter a CheckPrinter Pro 2 license key to activate this computer.");
            }

            // No stored status is reused: the cached document is evaluated against the current
            // time on every call, so its state can move to expired without any network call.
            return await WithPresentationAsync(Verify(cached.Document, deviceId), cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            // An unreadable device id or cache file is reported as CorruptCache with the
            // exception's message, not thrown.
            return new LicenseStatus(LicenseState.CorruptCache, null, exception.Message);
        }
    }

    public async Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            return new LicenseActivationResult(false, ConfigurationRequired(), null, "CLIENT_NOT_CONFIGURED");
        }

        // The key is parsed before any network call, so malformed input never reaches the server;
        // it is reported with code MALFORMED_KEY.
        if (!LicenseKey.TryParse(request.LicenseKey, out var normalizedKey))
        {
            return new LicenseActivationResult(
                false,
                new LicenseStatus(LicenseState.CorruptCache, null, "Enter a valid CPRO license key."),
                null,
                "MALFORMED_KEY");
        }

        try
        {
            var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            // The request is copied with the normalized key, and product, major version, device id
            // and application version all come from options, so any values the caller set for
            // those fields are replaced.
            var activationRequest = request with
            {
                LicenseKey = normalizedKey.Value,
                ProductId = _options.ProductId,
                MajorVersion = _options.MajorVersion,
                DeviceId = deviceId,
                ApplicationVersion = _options.ApplicationVersion
            };
            var response = await _apiClient.ActivateAsync(activationRequest, cancellationToken).ConfigureAwait(false);
            // A success flag without a document counts as failure; the server's state, message and
            // code are passed through unchanged.
            if (!response.Succeeded || response.LicenseDocument is null)
            {
                return new LicenseActivationResult(false, FromResponse(response), null, response.Code);
            }

            // Even a successful server response must pass local verification and allow printing,
            // otherwise nothing is cached and the result carries UNTRUSTED_SERVER_RESPONSE.
            var status = Verify(response.LicenseDocument, deviceId);
            if (!status.AllowsPrinting)
            {
                return new LicenseActivationResult(false, status, null, "UNTRUSTED_SERVER_RESPONSE");
            }

            // The cache is written before the presentation store, so if saving the presentation
            // fails the verified document is already cached.
            await _cache.SaveAsync(new CachedEntitlement(response.LicenseDocument, _timeProvider.GetUtcNow()), cancellationToken).ConfigureAwait(false);
            // For example "CPRO-ABCD-EFGH-123456" is stored as "CPRO-****-****-**3456"; a blank
            // email is stored as null.
            var presentation = new LicensePresentationState(NormalizeEmail(request.CustomerEmail), Mask(normalizedKey.Value));
            await _presentationStore.SaveAsync(presentation, cancellationToken).ConfigureAwait(false);
            // The presentation just saved is applied directly instead of being read back from the
            // store.
            return new LicenseActivationResult(true, AddPresentation(status, presentation), response.LicenseDocument);
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            return new LicenseActivationResult(
                false,
                new LicenseStatus(LicenseState.LicensingServiceUnavailable, null, "The licensing service is temporarily unavailable. Please try again."),
                null,
                "SERVICE_UNAVAILABLE");
        }
    }

    public async Task<LicenseRefreshResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            return new LicenseRefreshResult(false, ConfigurationRequired(), null, null, "CLIENT_NOT_CONFIGURED");
        }

        // Exceptions from the device identity store are not caught in this method and reach the
        // caller.
        var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        CachedEntitlement? cached;
        try
        {
            cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            return new LicenseRefreshResult(false, new LicenseStatus(LicenseState.CorruptCache, null, exception.Message), null, null, "CORRUPT_CACHE");
        }

        if (cached is null)
        {
            return new LicenseRefreshResult(false, new LicenseStatus(LicenseState.Missing, null, "Activate this computer first."), null, null, "NO_ACTIVATION");
        }

        var current = Verify(cached.Document, deviceId);
        // Documents that fail signature or integrity checks are not sent to the server; other
        // states, such as an expired document, still go on to the refresh call.
        if (current.State is LicenseState.InvalidSignature or LicenseState.CorruptCache or LicenseState.ValidationRequired)
        {
            return new LicenseRefreshResult(false, current, null, null, "INVALID_CACHE");
        }

        try
        {
            // Refresh is keyed by the cached activation id plus the current device and option
            // values; no license key is sent.
            var request = new LicenseRefreshRequest(cached.Document.Entitlement.ActivationId, _options.ProductId, _options.MajorVersion, deviceId, _options.ApplicationVersion);
            var response = await _apiClient.RefreshAsync(request, cancellationToken).ConfigureAwait(false);
            // Here only a missing document means failure: a response that is not Succeeded but
            // carries a document is still verified, cached and returned below.
            if (response.LicenseDocument is null)
            {
                return new LicenseRefreshResult(false, FromResponse(response), null, null, response.Code);
            }

            var refreshedStatus = Verify(response.LicenseDocument, deviceId);
            // Only an untrusted signature is rejected here, so expired or revoked but correctly signed
            // documents are still cached and reported.
            if (refreshedStatus.State is LicenseState.InvalidSignature or LicenseState.ValidationRequired)
            {
                return new LicenseRefreshResult(false, refreshedStatus, null, null, "UNTRUSTED_SERVER_RESPONSE");
            }

            // The same timestamp is stored in the cache and returned to the caller.
            var now = _timeProvider.GetUtcNow();
            await _cache.SaveAsync(new CachedEntitlement(response.LicenseDocument, now), cancellationToken).ConfigureAwait(false);
            refreshedStatus = await WithPresentationAsync(refreshedStatus, cancellationToken).ConfigureAwait(false);
            // The result reports the server's success flag, and its code only when that flag is
            // false, even though the document was cached.
            return new LicenseRefreshResult(response.Succeeded, refreshedStatus, response.LicenseDocument, now, response.Succeeded ? null : response.Code);
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            // Offline fallback re-evaluates the cached document with serviceUnavailable set: one that
            // still passes the verifier's checks stays valid and is reported as
            // LicensingServiceUnavailable; any other keeps the state the verifier gives it.
            var cachedStatus = SignedLicenseVerifier.Evaluate(
                cached.Document,
                _options.VerificationKeys,
                _options.ProductId,
                _options.MajorVersion,
                deviceId,
                serviceUnavailable: true,
                _options.Environment,
                _timeProvider.GetUtcNow());
            // A malformed or missing presentation leaves the offline status unchanged.
            cachedStatus = await WithPresentationAsync(cachedStatus, cancellationToken).ConfigureAwait(false);
            return new LicenseRefreshResult(false, cachedStatus, null, null, "SERVICE_UNAVAILABLE");
        }
    }

    public async Task<LicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            return ConfigurationRequired();
        }

        var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        // Unlike GetStatusAsync, an unreadable cache throws out of this method instead of becoming
        // a CorruptCache status.
        var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (cached is null)
        {
            return new LicenseStatus(LicenseState.Missing, null, "This computer is not activated.");
        }

        try
        {
            var response = await _apiClient.DeactivateAsync(
                new LicenseDeactivationRequest(cached.Document.Entitlement.ActivationId, deviceId),
                cancellationToken).ConfigureAwait(false);
            // A server refusal leaves both local stores untouched and returns the server's state
            // and message.
            if (!response.Succeeded)
            {
                return FromResponse(response);
            }

            // Local data is removed only after the server confirms the release: the cached
            // entitlement first, then the presentation.
            await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
            await _presentationStore.ClearAsync(cancellationToken).ConfigureAwait(false);
            return new LicenseStatus(
                LicenseState.Missing,
                null,
                "This computer was deactivated and its activation slot was released.");
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            // Do NOT report success when the server activation was not released. The local
            // entitlement is intentionally left intact so the operator can retry later.
            var status = new LicenseStatus(
                LicenseState.LicensingServiceUnavailable,
                null,
                "Deactivation requires a connection. The server activation and local entitlement were not changed.",
                true,
                cached.Document.Entitlement.ProductId,
                cached.Document.Entitlement.MajorVersion,
                deviceId,
                cached.Document.Entitlement.ActivationId,
                cached.Document.Entitlement.CustomerDisplayName,
                null,
                null);
            // The stored email and masked key are added so the user can still see which license
            // remains active on this computer.
            return await WithPresentationAsync(status, cancellationToken).ConfigureAwait(false);
        }
    }

    // Customer email and masked key are presentation metadata, not entitlement authority. A malformed
    // sidecar must never change the signed printing entitlement, so it is ignored locally.
    private async Task<LicenseStatus> WithPresentationAsync(LicenseStatus status, CancellationToken cancellationToken)
    {
        try
        {
            var presentation = await _presentationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // A missing presentation returns the status unchanged.
            return presentation is null ? status : AddPresentation(status, presentation);
        }
        catch (InvalidDataException)
        {
            return status;
        }
    }

    private static LicenseStatus AddPresentation(LicenseStatus status, LicensePresentationState presentation)
    {
        // Only the two display fields are replaced; state and entitlement fields stay as the
        // verifier set them.
        return status with
        {
            CustomerEmail = presentation.CustomerEmail,
            MaskedLicenseKey = presentation.MaskedLicenseKey
        };
    }

    private static string? NormalizeEmail(string? email)
    {
        // No format check is made: whitespace-only input becomes null and any other text is just
        // trimmed.
        return string.IsNullOrWhiteSpace(email) ? null : email.Trim();
    }

    private static string Mask(string normalizedKey)
    {
        // The first segment is always kept, middle segments are fully starred and the last keeps
        // at most four trailing characters; a key without a dash gives the fixed mask.
        var parts = normalizedKey.Split('-');
        if (parts.Length < 2)
        {
            return "CPRO-****";
        }

        for (var index = 1; index < parts.Length - 1; index++)
        {
            parts[index] = new string('*', parts[index].Length);
        }

        // A last segment of four characters or fewer is shown whole, so "CPRO-ABCD" stays
        // "CPRO-ABCD", while "CPRO-ABCDEFG" becomes "CPRO-***DEFG".
        parts[^1] = parts[^1].Length <= 4
            ? parts[^1]
            : new string('*', parts[^1].Length - 4) + parts[^1][^4..];
        return string.Join('-', parts);
    }

    private LicenseStatus Verify(SignedLicenseDocument document, Guid deviceId)
    {
        // The online path passes serviceUnavailable as false; the refresh offline fallback calls
        // the verifier itself with it set to true.
        return SignedLicenseVerifier.Evaluate(
            document,
            _options.VerificationKeys,
            _options.ProductId,
            _options.MajorVersion,
            deviceId,
            serviceUnavailable: false,
            _options.Environment,
            _timeProvider.GetUtcNow());
    }

    private static LicenseStatus FromResponse(LicenseApiResponse response)
    {
        // Only the server's state, message and activation id are carried into the status.
        return new LicenseStatus(response.State, null, response.Message, ActivationId: response.ActivationId);
    }

    private static LicenseStatus ConfigurationRequired()
    {
        return new LicenseStatus(
            LicenseState.ConfigurationRequired,
            null,
            "CheckPrinter Pro licensing is not configured correctly in this build.");
    }

    private static bool IsServiceFailure(Exception exception)
    {
        // A TaskCanceledException, including an HttpClient timeout, is reported as a service
        // failure instead of being rethrown; InvalidDataException and JsonException cover
        // unreadable data from the API or the local stores.
        return exception is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException;
    }
}
