/*
 * Runs the production license service end to end against real file stores in a temporary folder
 * for each test, and replaces only the licensing API client or the HTTP handler beneath it.
 * Service builds Options, which trusts only _trustedKey under KeyId, and points the device, cache
 * and presentation stores at _directory, so what activation writes is seen by later calls on the
 * same service. Signed builds a server reply signed by any key, so tests can set the trusted
 * signer against a fresh foreign one. xUnit makes a new instance for each test, and Dispose
 * deletes the folder.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Infrastructure.Licensing;
using Org.BouncyCastle.Crypto;

namespace CheckPrinterPro.Tests;

/// <summary>
/// Drives the real ProductionLicenseService and its stores in a temporary folder; only the licensing
/// API (or its HTTP handler) is replaced. Signing keys are made per run and configured only here.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Shared by Options and Signed, so every signed document names the configured key id; trusted
    /// and foreign replies differ only in the key material.
    /// </summary>
    private const string KeyId = "test-key";
    /// <summary>
    /// A new GUID per instance, written without hyphens, so no two tests share device, cache or
    /// presentation files.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "cpro-licensing-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Made once per instance; its public half is the only key Options trusts.
    /// </summary>
    private readonly AsymmetricCipherKeyPair _trustedKey = TestSigning.NewKeyPair();

    public void Dispose()
    {
        // Some tests never write anything, so the folder may not exist, and Directory.Delete
        // throws on a missing path.
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task UnconfiguredBuildAnswersConfigurationRequiredAndRefusesPrinting()
    {
        // The test assembly carries none of the licensing metadata, like an App built without it.
        var service = ProductionLicensing.Create(typeof(LicensingTests).Assembly, "2.0.0");

        var status = await service.GetStatusAsync();
        // A freshly made, well-formed key, so CLIENT_NOT_CONFIGURED cannot come from key
        // validation instead.
        var activation = await service.ActivateAsync(Request(LicenseKey.Create().Value));

        Assert.Equal(LicenseState.ConfigurationRequired, status.State);
        Assert.Equal("CLIENT_NOT_CONFIGURED", activation.ErrorCode);
        Assert.Equal(LicenseState.ConfigurationRequired, (await service.RefreshAsync()).Status.State);
        Assert.Equal(LicenseState.ConfigurationRequired, (await service.DeactivateAsync()).State);
        Assert.False(PrintAuthorizationPolicy.CanSubmit(PrintOutputKind.Production, status));
        Assert.Equal("CheckPrinter Pro licensing is not configured correctly in this build.", PrintAuthorizationPolicy.DenialMessage(status));
    }

    [Fact]
    public async Task MalformedKeyIsRefusedBeforeTheServerIsAsked()
    {
        // The reply throws if it is ever invoked, and Calls is also checked, so any server call
        // fails the test.
        var api = new FakeApi(_ => throw new InvalidOperationException("The server must not be called."));

        // Three groups, where the masked key asserted later has four.
        var result = await Service(api).ActivateAsync(Request("CPRO-0000-ABCD"));

        Assert.False(result.Succeeded);
        Assert.Equal("MALFORMED_KEY", result.ErrorCode);
        Assert.Equal(0, api.Calls);
    }

    /// <summary>
    /// Each row is one way the server side can fail: an explicit refusal whose code and message
    /// pass through, a non-JSON body, JSON with a null code, and a transport failure (null status).
    /// Only the refusal keeps the server's state; the others fold into SERVICE_UNAVAILABLE.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"succeeded":false,"state":"InvalidLicense","code":"LICENSE_REFUSED","message":"Refused.","entitlement":null}""", LicenseState.InvalidLicense, "LICENSE_REFUSED")]
    [InlineData(HttpStatusCode.OK, "<html>Gateway login</html>", LicenseState.LicensingServiceUnavailable, "SERVICE_UNAVAILABLE")]
    [InlineData(HttpStatusCode.OK, """{"succeeded":false,"state":"InvalidLicense","code":null,"message":"Refused."}""", LicenseState.LicensingServiceUnavailable, "SERVICE_UNAVAILABLE")]
    [InlineData(null, null, LicenseState.LicensingServiceUnavailable, "SERVICE_UNAVAILABLE")]
    public async Task UnsuccessfulActivationOverHttpCachesNothing(HttpStatusCode? status, string? body, LicenseState expectedState, string expectedCode)
    {
        // The real HTTP client is used, so the URL and the JSON it builds are checked as well.
        var handler = new FakeHandler(status, body);
        var options = Options(_trustedKey);
        var service = Service(new HttpLicensingApiClient(new HttpClient(handler), options.ApiBaseUri), options);
        var key = LicenseKey.Create().Value;

        // Sent lower-cased, while the body assertion expects the original casing, so the service
        // must normalise the key before sending it.
        var result = await service.ActivateAsync(Request(key.ToLowerInvariant()));

        Assert.False(result.Succeeded);
        Assert.Equal(expectedState, result.Status.State);
        Assert.Equal(expectedCode, result.ErrorCode);
        Assert.Equal("https://localhost:1/activations", handler.RequestUri?.AbsoluteUri);
        Assert.Contains($"\"licenseKey\":\"{key}\"", handler.RequestBody);
        if (expectedCode == "LICENSE_REFUSED") Assert.Equal("Refused.", result.Status.UserMessage);
        // A failed activation must cache nothing, so status stays Missing.
        Assert.Equal(LicenseState.Missing, (await service.GetStatusAsync()).State);
    }

    [Fact]
    public async Task ServerDocumentSignedByAnUnconfiguredKeyIsNotTrusted()
    {
        // Validly signed, but by a key the options don't list; the device id is echoed from the
        // request, so only the signer is wrong.
        var foreignKey = TestSigning.NewKeyPair();
        var service = Service(new FakeApi(request => Signed(foreignKey, ((LicenseActivationRequest)request).DeviceId)));

        var result = await service.ActivateAsync(Request(LicenseKey.Create().Value));

        Assert.False(result.Succeeded);
        Assert.Equal("UNTRUSTED_SERVER_RESPONSE", result.ErrorCode);
        Assert.Equal(LicenseState.InvalidSignature, result.Status.State);
        Assert.Equal(LicenseState.Missing, (await service.GetStatusAsync()).State);
    }

    [Fact]
    public async Task ActivationShowsTheMaskedKeyAndSurvivesAnUntrustedRefreshUntilDeactivated()
    {
        // Captured from the activation request so the stored status can be checked against the
        // device the service actually sent.
        Guid deviceId = Guid.Empty;
        // Activation is signed by the trusted key, every refresh by a brand-new key, and any other
        // request (deactivation) gets a plain unsigned success with state Missing.
        var api = new FakeApi(request => request switch
        {
            LicenseActivationRequest activation => Signed(_trustedKey, deviceId = activation.DeviceId),
            LicenseRefreshRequest refresh => Signed(TestSigning.NewKeyPair(), refresh.DeviceId),
            _ => new LicenseApiResponse(true, LicenseState.Missing, "DEACTIVATED", "Released.")
        });
        var service = Service(api);

        // A lower-case key with spaces and an email with padding test normalisation: the expected
        // masked key is CPRO-****-****-JKLM, and the email must come back trimmed.
        var activation = await service.ActivateAsync(Request("cpro abcd efgh jklm", " owner@example.com "));
        var status = await service.GetStatusAsync();
        var refresh = await service.RefreshAsync();
        var afterRefresh = await service.GetStatusAsync();
        var deactivated = await service.DeactivateAsync();

        Assert.True(activation.Succeeded);
        Assert.Equal(LicenseState.Active, status.State);
        Assert.True(PrintAuthorizationPolicy.CanSubmit(PrintOutputKind.Production, status));
        Assert.Equal("CPRO-****-****-JKLM", status.MaskedLicenseKey);
        Assert.Equal("owner@example.com", status.CustomerEmail);
        Assert.Equal(deviceId, status.DeviceId);
        // An untrusted refresh reports its error but must neither replace nor clear the cached
        // active licence.
        Assert.Equal("UNTRUSTED_SERVER_RESPONSE", refresh.ErrorCode);
        Assert.Equal(LicenseState.Active, afterRefresh.State);
        Assert.Equal(LicenseState.Missing, deactivated.State);
        Assert.Equal(LicenseState.Missing, (await service.GetStatusAsync()).State);
        // Activate, refresh and deactivate each reach the API once; GetStatusAsync never does.
        Assert.Equal(3, api.Calls);
    }

    /// <summary>
    /// Three kinds of damage: text that is not JSON, a payload that is not base64, and a base64
    /// payload that is not data the store wrote.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("""{"formatVersion":1,"protectedPayload":"%%%"}""")]
    [InlineData("""{"formatVersion":1,"protectedPayload":"AAAAAAAAAAAAAAAAAAAAAAAA"}""")]
    public async Task DamagedCacheIsReportedAsCorrupt(string cacheFile)
    {
        // Written straight to the cache path that Service configures, before any service exists.
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, "cache.json"), cacheFile);
        var service = Service(new FakeApi(_ => throw new InvalidOperationException("The server must not be called.")));

        var status = await service.GetStatusAsync();
        // Refresh must also detect the corruption without calling the server, whose reply would
        // throw.
        var refresh = await service.RefreshAsync();

        Assert.Equal(LicenseState.CorruptCache, status.State);
        Assert.False(status.AllowsPrinting);
        Assert.Equal("CORRUPT_CACHE", refresh.ErrorCode);
    }

    [Fact]
    public async Task DeactivatingWhenNotActivatedAsksNoServer()
    {
        var api = new FakeApi(_ => throw new InvalidOperationException("The server must not be called."));

        // With no cached activation there is nothing to release, so the service answers locally.
        var status = await Service(api).DeactivateAsync();

        Assert.Equal(LicenseState.Missing, status.State);
        Assert.Equal("This computer is not activated.", status.UserMessage);
        Assert.Equal(0, api.Calls);
    }

    /// <summary>
    /// Every call makes new store objects, but all of them point into _directory, so two services
    /// in one test would share state.
    /// </summary>
    private ProductionLicenseService Service(ILicensingApiClient api, ProductionLicenseOptions? options = null) =>
        new(
            options ?? Options(_trustedKey),
            api,
            new FileDeviceIdentityStore(Path.Combine(_directory, "device.json")),
            new DpapiLicenseCacheStore(Path.Combine(_directory, "cache.json")),
            new DpapiLicensePresentationStore(Path.Combine(_directory, "presentation.json")));

    /// <summary>
    /// Only the trusted public key varies between setups; the trailing slash on the base URI is
    /// kept so that the activations path asserted above sits directly under it.
    /// </summary>
    private static ProductionLicenseOptions Options(AsymmetricCipherKeyPair key) =>
        ProductionLicenseOptions.Create(
            "https://localhost:1/",
            KeyId,
            Convert.ToBase64String(TestSigning.PublicKey(key)),
            "2.0.0");

    /// <summary>
    /// Only the key and the email are varied by these tests; the other request fields are fixed.
    /// </summary>
    private static LicenseActivationRequest Request(string key, string? email = null) =>
        new(key, "", 0, Guid.Empty, "", email);

    /// <summary>
    /// A successful server reply whose document is signed (P1363 r||s) with the given key under KeyId.
    /// </summary>
    private static LicenseApiResponse Signed(AsymmetricCipherKeyPair key, Guid deviceId)
    {
        // The same activation id goes into the entitlement and into the response, so the two
        // agree.
        var activationId = Guid.NewGuid();
        // The entitlement carries the requesting device's id, so a rejection in the foreign-key
        // test can only come from the signer.
        var document = new SignedLicenseDocument(
            SignedLicenseVerifier.CurrentFormatVersion,
            KeyId,
            "ECDSA_P256_SHA256",
            new LicenseEntitlement(
                Guid.NewGuid(), "REF-1", "CheckPrinterPro", 2, LicenseEntitlementType.PerpetualMajorVersion,
                Selnero1.Licensing.Contracts.LicenseKind.Standard, "Test Customer", DateTimeOffset.UtcNow, null,
                deviceId, activationId, "registration-1", null, null, false),
            "");
        return new LicenseApiResponse(
            true, LicenseState.Active, "ACTIVATED", "Activated.", TestSigning.Sign(document, key), activationId);
    }

    /// <summary>
    /// All three API calls go through one reply function that switches on the request type, and
    /// every call is counted.
    /// </summary>
    private sealed class FakeApi(Func<object, LicenseApiResponse> reply) : ILicensingApiClient
    {
        public int Calls { get; private set; }

        public Task<LicenseApiResponse> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) => Answer(request);

        public Task<LicenseApiResponse> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) => Answer(request);

        public Task<LicenseApiResponse> DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) => Answer(request);

        private Task<LicenseApiResponse> Answer(object request)
        {
            // Counted before reply runs, so a reply that throws still counts as a call.
            Calls++;
            // A reply that throws escapes synchronously from the call rather than as a faulted
            // task.
            return Task.FromResult(reply(request));
        }
    }

    /// <summary>
    /// Answers every request with the given status and body; a null status fails as an unreachable server.
    /// </summary>
    private sealed class FakeHandler(HttpStatusCode? status, string? body) : HttpMessageHandler
    {
        public Uri? RequestUri { get; private set; }
        public string RequestBody { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestUri = request.RequestUri;
            // Read before the null check, so the request is recorded even when the send then
            // fails.
            RequestBody = await request.Content!.ReadAsStringAsync().ConfigureAwait(false);
            // HttpRequestException is the exception HttpClient raises for connection failures.
            if (status is null) throw new HttpRequestException("Connection refused.");
            // Always served as text/plain, so the client cannot rely on the content type to
            // recognise JSON.
            return new HttpResponseMessage(status.Value) { Content = new StringContent(body ?? "", Encoding.UTF8, "text/plain") };
        }
    }
}
