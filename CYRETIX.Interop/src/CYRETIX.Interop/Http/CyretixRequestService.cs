using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CYRETIX.Common;
using CYRETIX.Common.Communication;
using CYRETIX.Interop.Enums;
using CYRETIX.Interop.Http.Options;
using CYRETIX.Interop.Interfaces;
using MITEVEX.Common.Authentication;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace CYRETIX.Interop.Http;

/// <summary>
/// HTTP client of the CYRETIX service (cyretix/v1/, see CyretixWebController), of a parent CYRETIX and of MITEVEX (mitevex/v1/).
/// Status codes are the numeric MitevexStatusCodes; 261 answers carry a MitevexStream.
/// </summary>
public class CyretixRequestService : ICyretixRequests, ICyretixUiRequests, ICyretixMitevexRequests
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const int StreamStatus = 261;

    private readonly int _productId;
    private readonly string _authRole;
    private readonly ConcurrentDictionary<string, string> _tokens;
    private readonly IServiceProvider _provider;
    private readonly HttpClient _http;

    public event EventHandler<(string Origin, string Token)>? TokenChanged;

    public CyretixRequestService(int productId, string authRole, Dictionary<string, string> initialTokensByOrigin, IServiceProvider provider)
    {
        _productId = productId;
        _authRole = authRole;
        _tokens = new(initialTokensByOrigin.Where(t => t.Value is not null));
        _provider = provider;
        _http = provider.GetService<IHttpClientFactory>()?.CreateClient(nameof(CyretixRequestService)) ?? new HttpClient();
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public static CyretixRequestService Create(int productId, IServiceProvider provider)
        => new(productId, productId == 1 ? "CyretixUserInterface" : "ObsafenApplication", new(), provider);

    public Guid? MachineId { get; set; }
    public string Hostname => CyretixEnvironment.Hosting.Hostname;
    public ushort TcpPort => CyretixEnvironment.Hosting.TcpPort;
    private Uri LocalControllerUri => new($"http://{Hostname}:{TcpPort}/cyretix/v1/");
    private MitevexEndpointManager? Endpoints => _provider.GetService<MitevexEndpointManager>();
    private Uri Upstream(Uri? controllerUriOverride = null)
        => controllerUriOverride ?? Endpoints?.CyretixParentUri ?? Endpoints?.MitevexControllerUri ?? LocalControllerUri;

    #region Transport

    private static Func<HttpContent> Json<TBody>(TBody body) => () => JsonContent.Create(body, options: JsonOptions);

    private void SetToken(string origin, string token)
    {
        token = token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token[7..] : token;
        if (_tokens.TryGetValue(origin, out var current) && current == token)
            return;
        _tokens[origin] = token;
        TokenChanged?.Invoke(this, (origin, token));
    }

    private async Task<(HttpResponseMessage? Response, MitevexStatusCode Status)> SendAsync(HttpMethod method, Uri controllerUri, string action,
        Func<HttpContent>? content, Guid? requestIdOverride, Guid? callerMachineIdOverride, bool streamed = false, TimeSpan? timeout = null, bool mayReauthenticate = true)
    {
        var config = new HttpClientConfiguration(controllerUri, LocalControllerUri, callerMachineIdOverride, requestIdOverride ?? Guid.NewGuid());
        using var request = new HttpRequestMessage(method, new Uri(controllerUri, action)) { Content = content?.Invoke() };
        request.Headers.Add(MitevexHeaders.RequestId, config.RequestId.ToString());
        if ((config.CallerMachineIdOverride ?? MachineId) is Guid machineId)
            request.Headers.Add(MitevexHeaders.MachineId, machineId.ToString());
        if (_tokens.TryGetValue(config.Origin, out var token))
            request.Headers.Authorization = new("Bearer", token);
        request.Headers.Accept.Add(new("application/json"));
        foreach (var (name, value) in config.Headers)
            request.Headers.Add(name, value);

        HttpResponseMessage response;
        using (var cts = new CancellationTokenSource(timeout ?? config.Timeout ?? Timeout.InfiniteTimeSpan))
        {
            try
            {
                response = await _http.SendAsync(request, streamed ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, cts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                return (null, MitevexStatusCode.CommunicationFailed);
            }
        }

        if (response.Headers.NonValidated.TryGetValues("Authorization", out var tokens))
            SetToken(config.Origin, tokens.First());

        // A JwtBearer rejection (not the controller's own 401) from a CYRETIX: the token is missing or from before its restart
        if (mayReauthenticate && response.StatusCode == HttpStatusCode.Unauthorized
            && response.Headers.WwwAuthenticate.Any(h => h.Scheme == "Bearer")
            && controllerUri.AbsolutePath.Contains("/cyretix/", StringComparison.OrdinalIgnoreCase))
        {
            response.Dispose();
            var authStatus = await AuthenticateAsync(controllerUri, requestIdOverride, callerMachineIdOverride);
            if (!authStatus.IsSuccessStatusCode())
                return (null, authStatus);
            return await SendAsync(method, controllerUri, action, content, requestIdOverride, callerMachineIdOverride, streamed, timeout, false);
        }

        return (response, response.StatusCode == HttpStatusCode.NoContent ? MitevexStatusCode.OK : (MitevexStatusCode)response.StatusCode);
    }

    private async Task<(T? Value, MitevexStatusCode Status)> CallAsync<T>(HttpMethod method, Uri controllerUri, string action, Func<HttpContent>? content = null,
        Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null, TimeSpan? timeout = null)
    {
        var (response, status) = await SendAsync(method, controllerUri, action, content, requestIdOverride, callerMachineIdOverride, timeout: timeout);
        using (response)
        {
            if (response is null || !response.IsSuccessStatusCode)
                return (default, status);
            var body = await response.Content.ReadAsStringAsync();
            return (string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions), status);
        }
    }

    private async Task<MitevexStatusCode> StatusAsync(HttpMethod method, Uri controllerUri, string action, Func<HttpContent>? content = null,
        Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
    {
        var (response, status) = await SendAsync(method, controllerUri, action, content, requestIdOverride, callerMachineIdOverride);
        response?.Dispose();
        return status;
    }

    private async Task<MitevexStatusCode> StreamAsync(HttpMethod method, Uri controllerUri, string action, Func<HttpContent>? content,
        Func<HttpResponseMessage, Stream, Task<MitevexStatusCode>> consume, Guid? requestIdOverride, Guid? callerMachineIdOverride)
    {
        var (response, status) = await SendAsync(method, controllerUri, action, content, requestIdOverride, callerMachineIdOverride, streamed: true);
        using (response)
        {
            if (response is null || (int)response.StatusCode != StreamStatus)
                return status;
            return await consume(response, await response.Content.ReadAsStreamAsync());
        }
    }

    private Task<MitevexStatusCode> ProgressStreamAsync(HttpMethod method, Uri controllerUri, string action, Func<HttpContent>? content,
        Func<InstallProgressDto, Task>? progressCallback, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => StreamAsync(method, controllerUri, action, content, async (_, stream) =>
        {
            var pending = Task.CompletedTask;
            var status = await MitevexStream.ConsumeAsync<InstallProgressDto>(stream,
                item => pending = Task.WhenAll(pending, progressCallback?.Invoke(item) ?? Task.CompletedTask), CancellationToken.None);
            await pending;
            return status;
        }, requestIdOverride, callerMachineIdOverride);

    private Task<MitevexStatusCode> AuthenticateAsync(Uri cyretixControllerUri, Guid? requestIdOverride, Guid? callerMachineIdOverride)
        => StatusAsync(HttpMethod.Post, cyretixControllerUri, "AuthenticateWithCyretix",
            Json(new AuthenticationInformationDto(_productId, _authRole, CyretixKey.Create())), requestIdOverride, callerMachineIdOverride);

    private async Task<(BulkOperationStatusDto<T> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeAsync<T>(string action, IEnumerable<T> items,
        bool propagate, Guid? requestIdOverride, Guid? callerMachineIdOverride) where T : class
    {
        var (result, status) = await CallAsync<BulkOperationStatusDto<T>>(HttpMethod.Post, Upstream(), $"{action}?propagate={propagate}", Json(items), requestIdOverride, callerMachineIdOverride);
        return (result ?? new(), status);
    }

    #endregion

    #region ICyretixRequests (Obsafen applications) and shared members

    public Task<MitevexStatusCode> ReportInstalledVersionAsync(Version version, bool propagate = true)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, $"ReportInstalledVersion?propagate={propagate}", Json(version));

    public Task<(Version? NewVersion, MitevexStatusCode Status)> GetLatestVersionAsync(bool propagate = false)
        => CallAsync<Version>(HttpMethod.Get, LocalControllerUri, $"GetLatestVersion?propagate={propagate}");

    public async Task<MitevexStatusCode> InstallUpdateNowAsync(Version targetVersion, TimeSpan? timeout = null, Func<InstallProgressDto, Task>? progressCallback = null,
        InstallMode installMode = InstallMode.Silent, bool startCyretixUiIfNotRunning = true)
    {
        if (startCyretixUiIfNotRunning)
            await StartCyretixUiAsync();

        return await InstallUpdateAsync(new InstallRequestDto(_productId, targetVersion)
        {
            InstallMode = installMode,
            RequestType = InstallRequestType.Update,
            ProcessId = Environment.ProcessId,
            ProcessShutdownTimeout = timeout
        }, progressCallback);
    }

    public Task<MitevexStatusCode> SetProductApplicationData(string applicationData, bool propagate = false)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, $"SetApplicationData?propagate={propagate}",
            Json(new ProductApplicationDataDto(null, _productId, DateTime.UtcNow, applicationData)));

    public Task<(string? ApplicationData, MitevexStatusCode Status)> GetCurrentProductApplicationData()
        => CallAsync<string>(HttpMethod.Get, LocalControllerUri, "GetApplicationData");

    public Task<(IEnumerable<ProductLicenseDto>? ProductLicenses, MitevexStatusCode Status)> GetProductLicenses(bool propagate = false, bool allLicenses = true)
        => CallAsync<IEnumerable<ProductLicenseDto>>(HttpMethod.Get, LocalControllerUri, $"GetProductLicenses?propagate={propagate}&allLicenses={allLicenses}");

    public Task<(Guid? MachineId, MitevexStatusCode Status)> GetMachineIdAsync()
        => CallAsync<Guid?>(HttpMethod.Get, LocalControllerUri, "GetMachineId");

    public Task<(CyretixStateDto? CyretixState, MitevexStatusCode Status)> GetCyretixStateAsync()
        => CallAsync<CyretixStateDto>(HttpMethod.Get, LocalControllerUri, "GetCyretixState");

    public async Task<(Version? CyretixVersion, MitevexStatusCode Status)> IsCyretixAliveAsync(PollingOptions? pollingOptions = null)
    {
        var giveUpAt = DateTime.UtcNow + (pollingOptions?.GiveUpAfter ?? TimeSpan.Zero);
        while (true)
        {
            var result = await CallAsync<Version>(HttpMethod.Get, LocalControllerUri, "IsAlive", timeout: pollingOptions?.RequestTimeout);
            if (pollingOptions is null || result.Status.IsSuccessStatusCode() || DateTime.UtcNow + pollingOptions.RequestInterval > giveUpAt)
                return result;
            await Task.Delay(pollingOptions.RequestInterval);
        }
    }

    public async Task<MitevexStatusCode> StartCyretixAsync(bool startUI = false, bool showUI = false)
    {
        var status = await _provider.GetRequiredService<ICyretixCommunication>().StartServiceAsync();
        if (!status.IsSuccessStatusCode())
            return status;
        status = (await IsCyretixAliveAsync(new PollingOptions())).Status;
        return startUI && status.IsSuccessStatusCode() ? await StartCyretixUiAsync(showUI) : status;
    }

    public Task<MitevexStatusCode> StartCyretixUiAsync(bool showUI = false)
        => _provider.GetRequiredService<ICyretixCommunication>().StartUserInterfaceAsync(showUI);

    public Task<(LicenseExpirationDto? LicenseExpirationTime, MitevexStatusCode Status)> GetLicenseExpirationTime(bool propagate = false)
        => CallAsync<LicenseExpirationDto>(HttpMethod.Get, LocalControllerUri, $"GetLicenseExpirationTime?propagate={propagate}");

    #endregion

    #region ICyretixUiRequests

    public Task<MitevexStatusCode> RegisterWithMitevexAsync(int registrationCode)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, $"RegisterWithMitevex?registrationCode={registrationCode}");

    public Task<MitevexStatusCode> Restart(TimeSpan delay)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, "Restart", Json(delay));

    public Task<(ConnectionCodeDto? ConnectionCode, MitevexStatusCode Status)> GetConnectionCodeAsync()
        => CallAsync<ConnectionCodeDto>(HttpMethod.Get, LocalControllerUri, "GetConnectionCode");

    public Task<MitevexStatusCode> ConnectToParentAsync(string cyretixParentUri)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, "ConnectToParentWithUri",
            Json(cyretixParentUri.Contains("://") ? cyretixParentUri : "http://" + cyretixParentUri));

    public Task<MitevexStatusCode> ConnectToParentAsync(NetworkConfigurationDto networkConfiguration)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, "ConnectToParentWithNetworkConfiguration", Json(networkConfiguration));

    public Task<MitevexStatusCode> ConnectToParentAsync(int connectionCode)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, "ConnectToParentWithConnectionCode", Json(connectionCode));

    public Task<MitevexStatusCode> UnregisterAsync(int clientGlobalId)
        => StatusAsync(HttpMethod.Post, LocalControllerUri, $"RemoveRegisteredEntity?clientGlobalId={clientGlobalId}");

    public Task<(CyretixStateDto? State, MitevexStatusCode Status)> ResetCyretixAsync(CyretixResetOptions options)
        => CallAsync<CyretixStateDto>(HttpMethod.Post, LocalControllerUri, "ResetCyretix", Json(options));

    public async Task<(BulkOperationStatusDto<MachineInformationDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeMachineInformationAsync(bool propagate = false)
    {
        var (result, status) = await CallAsync<BulkOperationStatusDto<MachineInformationDto>>(HttpMethod.Post, LocalControllerUri, $"SynchronizeMachineInformation?propagate={propagate}");
        return (result ?? new(), status); // as the other synchronizations: an empty result when the request fails
    }

    public Task<(IEnumerable<ProductVersionDto>? AvailableProductVersions, MitevexStatusCode Status)> GetProductVersionsAsync(bool propagate = false)
        => CallAsync<IEnumerable<ProductVersionDto>>(HttpMethod.Get, LocalControllerUri, $"RequestProductVersions?propagate={propagate}");

    public Task<(BulkOperationStatusDto<string>? UploadResult, MitevexStatusCode Status)> UploadLogsAsync(bool propagate = false)
        => CallAsync<BulkOperationStatusDto<string>>(HttpMethod.Post, LocalControllerUri, $"UploadInactiveLogs?propagate={propagate}");

    public Task<MitevexStatusCode> InstallUpdateAsync(InstallRequestDto installRequest, Func<InstallProgressDto, Task>? progressCallback = null)
        => ProgressStreamAsync(HttpMethod.Post, LocalControllerUri, "InstallUpdate", Json(installRequest), progressCallback);

    #endregion

    #region ICyretixMitevexRequests (the service towards its parent CYRETIX or MITEVEX)

    public MitevexStatusCode ResetAuthTokens()
    {
        _tokens.Clear();
        return MitevexStatusCode.OK;
    }

    public string TokenFor(string origin) => _tokens.GetValueOrDefault(origin)!;

    public Task<(RegistrationInformationDto? Registration, MitevexStatusCode Status)> AuthenticateWithRegistrationCodeAsync(Uri mitevexUri, MachineInformationDto localMachineInfo,
        int registrationCode, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => AuthenticateWithRegistrationRequestAsync(mitevexUri, new RegistrationRequestDto(localMachineInfo, []), registrationCode, requestIdOverride, callerMachineIdOverride);

    public Task<(RegistrationInformationDto? Registration, MitevexStatusCode Status)> AuthenticateWithRegistrationRequestAsync(Uri mitevexUri, RegistrationRequestDto registrationRequest,
        int registrationCode, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => CallAsync<RegistrationInformationDto>(HttpMethod.Post, mitevexUri, $"AuthenticateWithRegistrationRequest?registrationCode={registrationCode}",
            Json(registrationRequest), requestIdOverride, callerMachineIdOverride);

    public Task<(ConnectionCodeDto? ConnectionCode, MitevexStatusCode Status)> RequestConnectionCodeAsync(NetworkConfigurationDto localNetworkInfo,
        Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => CallAsync<ConnectionCodeDto>(HttpMethod.Post, Endpoints!.MitevexControllerUri!, "RequestConnectionCode", Json(localNetworkInfo), requestIdOverride, callerMachineIdOverride);

    public Task<(NetworkConfigurationDto? NetworkConfiguration, MitevexStatusCode Status)> RequestNetworkInformationAsync(Uri mitevexUri, int connectionCode,
        Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => CallAsync<NetworkConfigurationDto>(HttpMethod.Get, MitevexEndpointManager.BuildMitevexControllerUri(mitevexUri), $"RequestNetworkInformation?connectionCode={connectionCode}",
            null, requestIdOverride, callerMachineIdOverride);

    public Task<MitevexStatusCode> UnregisterAsync(int clientGlobalId, Guid machineId, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => StatusAsync(HttpMethod.Post, Upstream(), $"RemoveRegisteredEntity?clientGlobalId={clientGlobalId}&machineId={machineId}", null, requestIdOverride, callerMachineIdOverride);

    public Task<(Guid? MachineId, MitevexStatusCode Status)> RequestCyretixChildMachineIdAsync(MachineInformationDto childMachineInfo, Guid? requestIdOverride = null,
        Guid? callerMachineIdOverride = null, Uri? controllerUriOverride = null)
        => CallAsync<Guid?>(HttpMethod.Post, Upstream(controllerUriOverride), "RequestCyretixChildMachineId", Json(childMachineInfo), requestIdOverride, callerMachineIdOverride);

    public Task<(IEnumerable<ProductVersionDto>? AvailableProductVersions, MitevexStatusCode Status)> RequestProductVersionsAsync(bool propagate = false,
        Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => CallAsync<IEnumerable<ProductVersionDto>>(HttpMethod.Get, Upstream(), $"RequestProductVersions?propagate={propagate}", null, requestIdOverride, callerMachineIdOverride);

    public Task<MitevexStatusCode> GetRemoteDownloadProgressAsync(Guid packageId, Func<InstallProgressDto, Task> progressCallback,
        Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => ProgressStreamAsync(HttpMethod.Get, Upstream(), $"GetRemoteDownloadProgress?packageId={packageId}", null, progressCallback, requestIdOverride, callerMachineIdOverride);

    public Task<MitevexStatusCode> RequestInstallationPackageAsync(Guid packageId, Action<InstallPackageInformationDto, long, Dictionary<string, string>?> headerCallback,
        Action<Memory<byte>> buffersCallback, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => StreamAsync(HttpMethod.Get, Upstream(), $"RequestInstallationPackage?packageId={packageId}", null, async (response, stream) =>
        {
            var headers = new Dictionary<string, string>
            {
                [MitevexHeaders.InstallPackageInfo] = response.Headers.GetValues(MitevexHeaders.InstallPackageInfo).First(),
                [MitevexHeaders.FileSizeBytes] = response.Headers.GetValues(MitevexHeaders.FileSizeBytes).First()
            };
            headerCallback(JsonSerializer.Deserialize<InstallPackageInformationDto>(headers[MitevexHeaders.InstallPackageInfo], JsonOptions)!,
                long.Parse(headers[MitevexHeaders.FileSizeBytes]), headers);
            return await MitevexStream.ConsumeAsync(stream, buffersCallback, CancellationToken.None);
        }, requestIdOverride, callerMachineIdOverride);

    public Task<(BulkOperationStatusDto<MachineInformationDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeCollectedMachineInformationAsync(
        IEnumerable<MachineInformationDto> collectedMachineInfo, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => SynchronizeAsync("SynchronizeCollectedMachineInformation", collectedMachineInfo, propagate, requestIdOverride, callerMachineIdOverride);

    public Task<(BulkOperationStatusDto<MachineSyncTimeDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeMachineSyncTimesAsync(
        IEnumerable<MachineSyncTimeDto> collectedMachineSyncTimes, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => SynchronizeAsync("SynchronizeMachineSyncTimes", collectedMachineSyncTimes, propagate, requestIdOverride, callerMachineIdOverride);

    public Task<(BulkOperationStatusDto<MachineProductInstallationHistoryDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeInstallationHistoriesAsync(
        IEnumerable<MachineProductInstallationHistoryDto> collectedInstallationHistories, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => SynchronizeAsync("SynchronizeInstallationHistoryRecords", collectedInstallationHistories, propagate, requestIdOverride, callerMachineIdOverride);

    public Task<(BulkOperationStatusDto<ProductApplicationDataDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeProductApplicationDataAsync(
        IEnumerable<ProductApplicationDataDto> collectedProductAppData, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => SynchronizeAsync("SynchronizeProductApplicationData", collectedProductAppData, propagate, requestIdOverride, callerMachineIdOverride);

    public async Task<(BulkOperationStatusDto<string> SynchronizationStatus, MitevexStatusCode Status)> UploadLogsAsync(IEnumerable<string> logPaths, Guid machineId,
        bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
    {
        var paths = logPaths.ToList();
        var (result, status) = await CallAsync<BulkOperationStatusDto<string>>(HttpMethod.Post, Upstream(), $"UploadLogs?propagate={propagate}&machineId={machineId}", () =>
        {
            var form = new MultipartFormDataContent();
            try
            {
                foreach (var path in paths)
                    form.Add(new StreamContent(File.OpenRead(path)), "files", Path.GetFileName(path));
            }
            catch
            {
                form.Dispose(); // and the files it opened so far
                throw;
            }
            return form;
        }, requestIdOverride, callerMachineIdOverride);

        // The receiver answers with the uploaded file names; the caller deletes the uploaded files by their full local path
        foreach (var itemStatus in result ?? [])
            itemStatus.Item = paths.FirstOrDefault(p => Path.GetFileName(p) == itemStatus.Item) ?? itemStatus.Item;
        return (result ?? new(), status);
    }

    public Task<MitevexStatusCode> AuthenticateWithCyretixParentAsync(Uri cyretixParentUri, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => AuthenticateAsync(cyretixParentUri, requestIdOverride, callerMachineIdOverride);

    public Task<(Version? Version, MitevexStatusCode Status)> IsCyretixParentAliveAsync(Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null)
        => CallAsync<Version>(HttpMethod.Get, Upstream(), "IsAlive", null, requestIdOverride, callerMachineIdOverride);

    #endregion
}
