/*
 * Serves the service's versioned HTTP API. Each action hands its work, a log template and its
 * arguments to the base class's Respond or RespondAsync helper. The work returns Result(status)
 * when a status code decides the reply, or Ok(payload) otherwise. Calls that reach the parent node
 * go through RequestManager; local state goes through CyretixManager, stored data through the
 * repository, and install packages through CacheManager. The child sync endpoints store the
 * caller's data locally first; when propagate is set they push it upward and then trim the upward
 * results to the caller's own items. Streaming endpoints write progress into a channel from
 * HttpResult.FromWorker, and they share the injected CancellationTokenSource's token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Common;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using static MITEVEX.Common.Http.MitevexStream;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Interop.Enums;
using CYRETIX.Service.Authentication;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data;
using CYRETIX.Service.Data.Interfaces;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CYRETIX.Service.Http
{
    /// <summary>
    /// The class-level Authorize covers every action unless the action carries AllowAnonymous, and
    /// each action's role list narrows who may call it. The route puts the API version in the path,
    /// so IsAlive is reached at a URL such as cyretix/v1.0/IsAlive.
    /// </summary>
    [ApiVersion("1.0")]
    [Authorize]
    [Produces("application/json",
        "application/octet-stream")]
    [Route("cyretix/v{version:apiVersion}")]
    [ApiController]
    public class CyretixWebController : MitevexControllerBase
    {
        /// <summary>
        /// The provider is kept because several actions resolve the repository or ExecutableService
        /// per call instead of taking them from the constructor.
        /// </summary>
        private readonly IServiceProvider _provider;
        private readonly AppConfig _config;
        private readonly RequestManager _requestManager;
        private readonly CyretixManager _cyretixManager;
        private readonly CacheManager _cache;

        /// <summary>
        /// This source's Token is passed to every streamed worker, every channel write and every
        /// background upload in this class, so cancelling the one shared source stops all of them.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// GetService is used instead of GetRequiredService, so a missing registration leaves this
        /// null instead of throwing during construction.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        public CyretixWebController(IServiceProvider provider)
        {
            Log.Verbose($"Initializing {nameof(CyretixWebController)} class.");

            // service providers
            _provider = provider;
            // Each GetRequiredService call throws when its type is not registered, which makes the
            // controller fail to construct before any action runs.
            _config = _provider.GetRequiredService<AppConfig>();
            _requestManager = _provider.GetRequiredService<RequestManager>();
            _cyretixManager = _provider.GetRequiredService<CyretixManager>();
            _cache = _provider.GetRequiredService<CacheManager>();
            _cts = _provider.GetRequiredService<CancellationTokenSource>();
            _jsonOptions = _provider.GetService<JsonSerializerOptions>();

            // This hands the manager a reference back to this controller instance. Every
            // construction overwrites the property, so it refers to whichever controller was built
            // most recently.
            _requestManager.Controller = this;
        }

        [AllowAnonymous]
        [HttpGet("IsAlive")]
        public ActionResult<Version> IsAlive()
        {
            // IsAlive allows anonymous callers, so it reports readiness without needing a token.
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            // The payload is the assembly version either way. A caller tells a configured node
            // from an unconfigured one only by the status, OK or OK_NotConfigured.
            var response = Result(repo.IsConfigured
                    ? MitevexStatusCode.OK
                    : MitevexStatusCode.OK_NotConfigured,
                VersionHelper.GetAssemblyVersion<CyretixWebController>());

            return response;
        }

        [Authorize(Roles = "CyretixChild")]
        [HttpPost("RequestCyretixChildMachineId")]
        public async Task<ActionResult<Guid>> RequestCyretixChildMachineIdAsync([FromBody] MachineInformationDto childMachineInfo)
        {
            // The @ in the template makes Serilog log the DTO's properties instead of its ToString
            // result.
            var response = await RespondAsync("ChildMachineInfo: {@ChildMachineInfo}",
                new object[] { childMachineInfo },
                async () =>
            {
                // The machine ID is obtained before anything is stored. An error status here
                // returns at once, and nothing is written to the repository.
                var (childMachineId, status) = await _requestManager.GetMachineIdForCyretixChildAsync(childMachineInfo);
                if (status.IsErrorCode())
                    return Result(status);
                // The assigned ID is written into the incoming DTO so that the upsert below stores
                // the record under that ID.
                childMachineInfo.MachineId = childMachineId;

                var repo = _provider.GetRequiredService<ICyretixRepository>();

                // Only the status element of the upsert's tuple is used; the first element is
                // discarded.
                status = repo.UpsertMachineInformation(childMachineInfo).Item2;
                if (status.IsErrorCode())
                    return Result(status);

                // The caller receives the assigned ID only after its machine information has been
                // stored successfully.
                return Ok(childMachineId);
            }, nameof(RequestCyretixChildMachineIdAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild,CyretixUserInterface")]
        [HttpGet("RequestProductVersions")]
        public async Task<ActionResult<IEnumerable<ProductVersionDto>>> RequestProductVersionsAsync([FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
            {
                // The CyretixChild role check is made once and drives three things: the sync
                // report, the flag passed to the version request, and the stripping of installer
                // file paths below.
                var callerIsCyretixChild = User.IsInRole("CyretixChild");
                var repo = _provider.GetRequiredService<ICyretixRepository>();
                if (callerIsCyretixChild)
                {
                    // Collect the child machine's ID for synchronization purposes
                    // and status reporting for the CYRETIX MITEVEX interface
                    var callerMachineId = (Guid?)HttpContext.Items["RequestingMachineId"];
                    if (callerMachineId.HasValue)
                        repo.ReportMachineSynced(callerMachineId.Value);
                }

                // The same rule picks the signing key in every action that issues tokens: a parent
                // node uses the MITEVEX key and any other node uses the local key.
                var signingKey = repo.IsParent
                    ? JwtSigningKeyProvider.MitevexSigningKey
                    : JwtSigningKeyProvider.LocalSigningKey;
                // The token is renewed before the version request runs, so the caller gets fresh
                // credentials even if that request later fails with an error status.
                RefreshAuthenticationToken(signingKey);

                // The second argument tells the request manager whether a child node is asking,
                // alongside whether to propagate the request upward.
                var ( versions, status ) = await _requestManager.RequestProductVersionsAsync(propagate, callerIsCyretixChild);
                if (status.IsErrorCode())
                    return Result(status);

                // Child ASMs should not receive embedded installers as they should
                // only request installation packages with the InstallPackageInformationDto.DownloadUri.
                if (callerIsCyretixChild)
                {
                    // The returned DTOs are changed in place. Only InstallPackage.FilePath is
                    // cleared, and a version with no install package is left as it is.
                    foreach (var version in versions)
                    {
                        if (version.InstallPackage is not null)
                            version.InstallPackage.FilePath = null;
                    }
                }

                return Ok(versions);
            }, nameof(RequestProductVersionsAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild,CyretixUserInterface")]
        [HttpPost("RemoveRegisteredEntity")]
        public async Task<ActionResult> UnregisterAsync([FromQuery] int clientGlobalId, [FromQuery] Guid? machineId)
        {
            // Only the client ID is logged; the optional machine ID is passed on but does not
            // appear in the log entry.
            var response = await RespondAsync("ClientGlobalId: {ClientGlobalId}",
                new object[] { clientGlobalId },
                async () =>
                {
                    // The third argument is true whenever the caller holds the
                    // CyretixUserInterface role, so a token with both roles is treated as the user
                    // interface.
                    var status = await _requestManager.UnregisterAsync(clientGlobalId, machineId, User.IsInRole("CyretixUserInterface"));

                    return Result(status);
                }, nameof(UnregisterAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("ResetCyretix")]
        public async Task<ActionResult<CyretixStateDto>> ResetCyretixAsync([FromBody] CyretixResetOptions options)
        {
            var response = await RespondAsync(async () =>
            {
                // Notify centrally managed resources to remove any information related to this CYRETIX instance
                var status = await _requestManager.ResetCyretixAsync(options, requireUpload: true);
                if (status.IsErrorCode())
                    return Result(status);

                // Only the state element is used. The status of GetCyretixState is ignored here
                // because the reset has already succeeded.
                var cyretixState = _cyretixManager.GetCyretixState().Item1;

                // Return an empty state in the case of a full reset, cannot return null for this call
                cyretixState ??= new CyretixStateDto();

                return Ok(cyretixState);
            }, nameof(ResetCyretixAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild")]
        [HttpPost("SynchronizeCollectedMachineInformation")]
        public async Task<ActionResult<BulkOperationStatusDto<MachineInformationDto>>> SynchronizeCollectedMachineInformationAsync(
            [FromBody] IEnumerable<MachineInformationDto> childMachineInfo,
            [FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("ChildMachineInfo: {@ChildMachineInfo}, Propagate: {Propagate}",
                new object[] { childMachineInfo, propagate },
                async () =>
                {
                    // Unconditionally synchronize collected result locally
                    var (syncResult, status) = _cyretixManager.SyncChildMachineInformation(childMachineInfo);
                    if (status.IsErrorCode())
                        return Result(status);

                    if (propagate)
                    {
                        // Synchronize latest information and retrieve synchronization data to return
                        (syncResult, status) = await _requestManager.CollectAndSynchronizeMachineInformationAsync(null, propagate);
                        if (status.IsErrorCode())
                            return Result(status);

                        // Remove sync results for machines that did not request the synchronization
                        var childMachineIds = childMachineInfo.Select(mi => mi.MachineId).ToList();
                        // Only machines named in the request survive. Example: the caller sends
                        // machines A and B and the upward sync reports A, B and C, so C's entry is
                        // removed and A and B are returned.
                        syncResult.RemoveAll(syncStatus => !childMachineIds.Contains(syncStatus.Item.MachineId));
                    }

                    return Ok(syncResult);
                }, nameof(SynchronizeCollectedMachineInformationAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild")]
        [HttpPost("SynchronizeMachineSyncTimes")]
        public async Task<ActionResult<BulkOperationStatusDto<MachineSyncTimeDto>>> SynchronizeMachineSyncTimesAsync(
            [FromBody] IEnumerable<MachineSyncTimeDto> machineSyncTimes,
            [FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("MachineSyncTimes: {@MachineSyncTimes}, Propagate: {Propagate}",
                new object[] { machineSyncTimes, propagate },
                async () =>
                {
                    // Unconditionally synchronize collected result locally
                    var (syncResult, status) = _cyretixManager.SyncMachineSyncTimes(machineSyncTimes);
                    if (status.IsErrorCode())
                        return Result(status);

                    if (propagate)
                    {
                        // Synchronize latest information and retrieve synchronization data to return
                        (syncResult, status) = await _requestManager.SynchronizeMachineSyncTimesAsync(propagate);
                        if (status.IsErrorCode())
                            return Result(status);

                        // Remove sync results for machines that were not included in the request
                        var childMachineIds = machineSyncTimes.Select(mi => mi.MachineId).ToList();
                        // List.Contains scans linearly for each result, so trimming costs the
                        // request size times the result size.
                        syncResult.RemoveAll(syncStatus => !childMachineIds.Contains(syncStatus.Item.MachineId));
                    }

                    return Ok(syncResult);
                }, nameof(SynchronizeMachineSyncTimesAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild")]
        [HttpPost("SynchronizeInstallationHistoryRecords")]
        public async Task<ActionResult<BulkOperationStatusDto<MachineProductInstallationHistoryDto>>> SynchronizeInstallationHistoryAsync(
            [FromBody] IEnumerable<MachineProductInstallationHistoryDto> installationHistories,
            [FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("InstallationHistories: {@InstallationHistories}, Propagate: {Propagate}",
                new object[] { installationHistories, propagate },
                async () =>
                {
                    // Unconditionally synchronize collected result locally
                    var (syncResult, status) = _cyretixManager.SyncInstallationHistories(installationHistories);
                    if (status.IsErrorCode())
                        return Result(status);

                    if (propagate)
                    {
                        (syncResult, status) = await _requestManager.SynchronizeInstallationHistoryAsync(propagate);
                        if (status.IsErrorCode())
                            return Result(status);

                        // Remove sync results for installs that were not included in the request
                        var ihKeys = installationHistories.Select(ih => (ih.MachineInformation.MachineId, ih.Product.ProductId, ih.InstallDateTimeUtc)).ToList();
                        // Value tuples compare element by element. A result is kept only if its
                        // machine ID, product ID and install time all equal one request entry; a
                        // record for the same machine and product with a different
                        // InstallDateTimeUtc is removed.
                        syncResult.RemoveAll(syncStatus => !ihKeys.Contains((syncStatus.Item.MachineInformation.MachineId, syncStatus.Item.Product.ProductId, syncStatus.Item.InstallDateTimeUtc)));
                    }

                    return Ok(syncResult);
                }, nameof(SynchronizeInstallationHistoryAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild")]
        [HttpPost("SynchronizeProductApplicationData")]
        public async Task<ActionResult<BulkOperationStatusDto<ProductApplicationDataDto>>> SynchronizeProductApplicationDataAsync(
            [FromBody] IEnumerable<ProductApplicationDataDto> productAppData,
            [FromQuery] bool propagate = false)
        {
            // The application data payload is left out of the log; only the propagate flag is
            // recorded.
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
                {
                    // Unconditionally synchronize collected result locally
                    var (syncResult, status) = _cyretixManager.SyncProductApplicationData(productAppData);
                    if (status.IsErrorCode())
                        return Result(status);

                    if (propagate)
                    {
                        (syncResult, status) = await _requestManager.SynchronizeProductApplicationDataAsync(propagate);
                        if (status.IsErrorCode())
                            return Result(status);

                        // Remove sync results for synced data that were not included in the request
                        var padKeys = productAppData.Select(pad => (pad.MachineId, pad.ProductId)).ToList();
                        // Results are matched on the machine and product pair. Example: the caller
                        // sends data for (M1, P5), so an upward result for (M1, P6) is removed.
                        syncResult.RemoveAll(syncStatus => !padKeys.Contains((syncStatus.Item.MachineId, syncStatus.Item.ProductId)));
                    }

                    return Ok(syncResult);
                }, nameof(SynchronizeProductApplicationDataAsync));

            return response;
        }

        [Authorize(Roles = "CyretixChild")]
        [HttpPost("UploadLogs")]
        public async Task<ActionResult<BulkOperationStatusDto<string>>> RecieveLogsAsync(
            [FromForm] List<IFormFile> files,
            [FromQuery] bool propagate = false)
        {
            // The uploaded files themselves are not logged; only the propagate flag is.
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
                {
                    // Unconditionally synchronize collected result locally
                    var (syncResult, status) = await _cyretixManager.SaveLogsAsync(files);
                    if (status.IsErrorCode())
                        return Result(status);

                    if (propagate)
                    {
                        (syncResult, status) = await _requestManager.UploadInactiveLogFiles(propagate);
                        if (status.IsErrorCode())
                            return Result(status);

                        // Remove sync results for logs that were not included in the request
                        var filePaths = files.Select(file => file.FileName).ToList();
                        // Upload results carry paths while form files carry names, so the
                        // comparison strips directories first. Example: a result for logs/app.log
                        // matches the uploaded file app.log and is kept.
                        syncResult.RemoveAll(uploadStatus => !filePaths.Contains(Path.GetFileName(uploadStatus.Item))
                    );
                        // After trimming, each kept Item is rewritten to its bare file name, so
                        // logs/app.log is returned as app.log.
                        syncResult.ForEach(uploadStatus => uploadStatus.Item = Path.GetFileName(uploadStatus.Item)); // the caller knows its files by name
                    }

                    return Ok(syncResult);
                }, nameof(RecieveLogsAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("RegisterWithMitevex")]
        public async Task<ActionResult> RegisterWithMitevexAsync([FromQuery] int registrationCode)
        {
            var response = await RespondAsync("RegistrationCode: {RegistrationCode}",
                new object[] { registrationCode },
                async () =>
            {
                // Register this CYRETIX with the managing MITEVEX using the specified integer code
                var (_, status) = await _requestManager.RegisterWithMitevexAsync(registrationCode);
                if (status.IsErrorCode())
                    return Result(status);

                // Save installed CYRETIX version immediately
                var assemblyVersion = VersionHelper.GetAssemblyVersion<Program>();
                if (assemblyVersion is not null)
                {
                    Log.Information("Storing CYRETIX installed version in the database. AssemblyVersion: {AssemblyVersion}",
                        assemblyVersion);

                    // The status of SetLocalVersion is not checked, so a failed store does not
                    // change the response.
                    _cyretixManager.SetLocalVersion(1, assemblyVersion);
                }

                Log.Verbose("Successfully authenticated with MITEVEX.");
                return Ok();
            }, nameof(RegisterWithMitevexAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("Restart")]
        public ActionResult Restart([FromBody] TimeSpan delay)
            => Respond("Delay: {Delay}",
                new object[] { delay },
                () =>
                {
                    // The delay arrives as a JSON TimeSpan in the body, and the manager's status
                    // becomes the response as it is.
                    var status = _cyretixManager.CleanupAndRestartAfter(delay);

                    return Result(status);
                }, nameof(Restart));

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpGet("GetConnectionCode")]
        public async Task<ActionResult<ConnectionCodeDto>> GetConnectionCodeAsync()
        {
            var response = await RespondAsync(async () =>
            {
                // The manager either returns the current connection code or extends it; any error
                // status is returned without a body.
                var (connectionCode, status) = await _requestManager.GetOrExtendConnectionCodeAsync();
                if (status.IsErrorCode())
                    return Result(status);

                return Ok(connectionCode);
            }, nameof(GetConnectionCodeAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("ConnectToParentWithUri")]
        public async Task<ActionResult> ConnectToParentAsync([FromBody] Uri cyretixParentUri)
        {
            // Three ConnectToParentAsync overloads share one method name and differ only in their
            // route and body type: a URI, a network configuration, or an integer code.
            var response = await RespondAsync("CyretixParentUri: {CyretixParentUri}",
                new object[] { cyretixParentUri },
                async () =>
                {
                    // Reset data directory and remove old interop and sync data
                    var status = await _requestManager.ResetCyretixAsync(CyretixResetOptions.All, false);
                    if (status.IsErrorCode())
                        return Result(MitevexStatusCode.CYRETIX_ResetFailed_ConnectAborted);

                    // The connect status is returned as it is, success or error.
                    status = await _requestManager.ConnectToParentAsync(cyretixParentUri);

                    return Result(status);
                }, nameof(ConnectToParentAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("ConnectToParentWithNetworkConfiguration")]
        public async Task<ActionResult> ConnectToParentAsync([FromBody] NetworkConfigurationDto networkConfiguration)
        {
            var response = await RespondAsync("NetworkConfiguration: {@NetworkConfiguration}",
                new object[] { networkConfiguration },
                async () =>
                {
                    // Reset data directory and remove old interop and sync data
                    var status = await _requestManager.ResetCyretixAsync(CyretixResetOptions.All, false);
                    if (status.IsErrorCode())
                        return Result(MitevexStatusCode.CYRETIX_ResetFailed_ConnectAborted);

                    status = await _requestManager.ConnectToParentAsync(networkConfiguration);

                    return Result(status);
                }, nameof(ConnectToParentAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("ConnectToParentWithConnectionCode")]
        public async Task<ActionResult> ConnectToParentAsync([FromBody] int connectionCode)
        {
            var response = await RespondAsync("ConnectionCode: {ConnectionCode}",
                new object[] { connectionCode },
                async () =>
                {
                    // Reset data directory and remove old interop and sync data
                    var status = await _requestManager.ResetCyretixAsync(CyretixResetOptions.All, false);
                    if (status.IsErrorCode())
                        return Result(MitevexStatusCode.CYRETIX_ResetFailed_ConnectAborted);

                    status = await _requestManager.ConnectToParentAsync(connectionCode);

                    return Result(status);
                }, nameof(ConnectToParentAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface,ObsafenApplication")]
        [HttpGet("GetCyretixState")]
        public ActionResult<CyretixStateDto> GetCyretixState()
        {
            // Both the user interface and product applications may read the state. An error status
            // from the manager replaces the state in the response.
            var response = Respond(() =>
            {
                var (state, status) = _cyretixManager.GetCyretixState();
                if (status.IsErrorCode())
                    return Result(status);

                return Ok(state);
            }, nameof(GetCyretixState));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("SynchronizeMachineInformation")]
        public async Task<ActionResult<BulkOperationStatusDto<MachineInformationDto>>> SynchronizeMachineInformationAsync([FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
                {
                    // Unlike the child endpoint, nothing is stored locally from the request first.
                    // The manager collects the information itself, and its result is returned
                    // without trimming.
                    var (syncResult, status) = await _requestManager.CollectAndSynchronizeMachineInformationAsync(null, propagate);
                    if (status.IsErrorCode())
                        return Result(status);

                    return Ok(syncResult);
                }, nameof(SynchronizeMachineInformationAsync));

            return response;
        }

        [Authorize(Roles = "CyretixUserInterface")]
        [HttpPost("UploadInactiveLogs")]
        public async Task<ActionResult<BulkOperationStatusDto<string>>> UploadLogsAsync([FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
                {
                    // The result of uploading inactive log files is returned in full, subject only
                    // to the propagate flag being passed through.
                    var (uploadResult, status) = await _requestManager.UploadInactiveLogFiles(propagate);
                    if (status.IsErrorCode())
                        return Result(status);

                    return Ok(uploadResult);
                }, nameof(UploadLogsAsync));

            return response;
        }

        [Authorize(Roles = "ObsafenApplication")]
        [HttpPost("ReportInstalledVersion")]
        public ActionResult ReportInstalledVersion([FromBody] Version version, [FromQuery] bool propagate = true)
        {
            var response = Respond("Version: {Version}, Propagate: {Propagate}",
                new object[] { version, propagate },
                () =>
            {
                // See if the calling client has a ProductId claim, proceed only if the request has one
                int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                if (!productId.HasValue)
                    return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);

                // Save the received version
                var status = _cyretixManager.SetLocalVersion(productId.Value, version);

                // Propagate this update to the parent CYRETIX if directed
                if (propagate
                && status.IsSuccessStatusCode()
                && status != MitevexStatusCode.OK_NoAction)
                {
                    var executable = _provider.GetRequiredService<ExecutableService>();
                    // The task is started and discarded, so the response returns without waiting.
                    // Installation history is uploaded before machine sync times, and both stop if
                    // the shared token is cancelled.
                    _ = Task
                        .Run(async () =>
                        {
                            // Trigger product installation history upload immediately
                            await executable.UploadInstallationHistory.ExecuteNowAsync(_cts.Token);
                            await executable.UploadMachineSyncTimes.ExecuteNowAsync(_cts.Token);
                        });
                }

                return Result(status);
            }, nameof(ReportInstalledVersion));

            return response;
        }

        [Authorize(Roles = "ObsafenApplication")]
        [HttpGet("GetLatestVersion")]
        public async Task<ActionResult<Version>> GetLatestVersionAsync([FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
            {
                // See if the calling client has a ProductId claim, proceed only if the request has one
                int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                if (!productId.HasValue)
                    return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);

                Version installedVersion;
                MitevexStatusCode status;
                // With propagate, the answer comes from the upward version list instead of the
                // local store.
                if (propagate)
                {
                    (var packageVersions, status) = await _requestManager.RequestProductVersionsAsync(propagate, false);
                    if (status.IsErrorCode())
                        return Result(status);

                    // Entries are filtered to the caller's product, and the highest install
                    // package version wins. Max skips null versions and returns null when none
                    // match. Version compares numerically, so 1.10 beats 1.2.
                    installedVersion = packageVersions.Where(pv => pv.Product.ProductId == productId).Max(pv => pv.InstallPackage?.Version);
                }
                else
                {
                    (var version, status) = _cyretixManager.GetLatestVersion(productId.Value);
                    installedVersion = version;

                    if (status.IsErrorCode())
                        return Result(status);
                }

                // Both branches reach this log, with the version that will be returned and the
                // last status seen.
                Log.Verbose("Latest Version Information: ProductId: {ProductId}, LatestVersion: {LatestVersion}, Status: {Status}",
                    productId,
                    installedVersion,
                    status);

                // Renew authentication credentials if any of the API data was cached
                var repo = _provider.GetRequiredService<ICyretixRepository>();
                var signingKey = repo.IsParent
                    ? JwtSigningKeyProvider.MitevexSigningKey
                    : JwtSigningKeyProvider.LocalSigningKey;
                // The token is renewed only after a version has been found; any earlier error
                // return skips the renewal.
                RefreshAuthenticationToken(signingKey);

                return Ok(installedVersion);
            }, nameof(GetLatestVersionAsync));

            return response;
        }

        [Authorize(Roles = "ObsafenApplication")]
        [HttpPost("SetApplicationData")]
        public async Task<ActionResult> SetApplicationDataAsync([FromBody] ProductApplicationDataDto productAppData,
            [FromQuery] bool propagate = false)
        {
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
            {
                // See if the calling client has a ProductId claim, proceed only if the request has one
                int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                if (!productId.HasValue)
                    return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);

                // Only allow the calling product to set its application data
                if (productId != productAppData.ProductId)
                {
                    Log.Error("The incoming product application data is for a product other than the the authenticated product.");
                    return Result(MitevexStatusCode.CYRETIX_ProductIdClaimMismatch);
                }

                // Save the product application data immediately
                var repo = _provider.GetRequiredService<ICyretixRepository>();

                // The data is stored before any propagation, so a later upward failure still
                // leaves the local copy saved.
                var status = repo.UpsertProductApplicationData(productAppData);
                if (status.IsErrorCode())
                    return Result(status);

                if (propagate)
                {
                    (_, status) = await _requestManager.SynchronizeProductApplicationDataAsync(propagate);
                    if (status.IsErrorCode())
                        return Result(status);
                }

                return Ok();
            }, nameof(SetApplicationDataAsync));

            return response;
        }

        [Authorize(Roles = "ObsafenApplication")]
        [HttpGet("GetApplicationData")]
        public ActionResult<string> GetApplicationData()
        {
            var response = Respond(() =>
            {
                // See if the calling client has a ProductId claim, proceed only if the request has one
                int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                if (!productId.HasValue)
                    return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);

                var repo = _provider.GetRequiredService<ICyretixRepository>();
                // This action checks IsInitialized, while the license and install actions check
                // IsConfigured.
                if (!repo.IsInitialized)
                {
                    Log.Error("This instance of CYRETIX must be initialized before it can store product application data.");
                    return Result(MitevexStatusCode.CYRETIX_NotInitialized_ConnectionInfoRequired);
                }

                var (productAppData, status) = repo.GetLatestProductApplicationData(productId.Value);
                if (status.IsErrorCode())
                    return Result(status);

                // When no data is stored for the product, productAppData is null and the response
                // is Ok with a null body.
                return Ok(productAppData?.AppData);
            }, nameof(GetApplicationData));

            return response;
        }

        /// <summary>
        /// Retrieves a collection of <see cref="ProductLicenseDto"/> objects based on the validation map or all licensing information.
        /// </summary>
        /// <param name="propagate">
        /// Determines if the HTTP request will be forwarded to the parent CYRETIX. If the HTTP request is forwarded this method will retrieve the latest cached data.
        /// </param>
        /// <param name="allLicenses">
        /// Specifies whether to retrieve all product licenses without relying on the validation map.
        /// If set to <c>true</c>, retrieves all licenses; otherwise, retrieves licenses based on the validation map.
        /// </param>
        /// <returns><see cref="ActionResult{T}"/> where T is <see cref="IEnumerable{ProductLicenseDto}"/>.</returns>
        /// <list type="bullet">
        /// <listheader>Return Status Codes</listheader>
        /// <item>401 - Not Authorized</item>
        /// <item>705 - Node Is MISSING Connection Information</item>
        /// <item>200 - OK</item>
        /// </list>
        [Authorize(Roles = "ObsafenApplication")]
        [HttpGet("GetProductLicenses")]
        public async Task<ActionResult<IEnumerable<ProductLicenseDto>>> GetProductLicensesAsync(
            [FromQuery] bool propagate = false,
            [FromQuery] bool allLicenses = true)
        {
            // Unlike the version actions, no token is renewed here. A propagated request only
            // refreshes the local cache, and the reply always comes from the repository.
            var response = await RespondAsync("Propagate: {Propagate}, AllLicenses: {AllLicenses}",
                new object[] { propagate, allLicenses },
                async () =>
                {
                    // See if the calling client has a ProductId claim, proceed only if the request has one
                    int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                    if (!productId.HasValue)
                        return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);

                    var repo = _provider.GetRequiredService<ICyretixRepository>();
                    if (!repo.IsConfigured)
                    {
                        Log.Error("This instance of CYRETIX must be configured before it can return product license information.");
                        return Result(MitevexStatusCode.CYRETIX_NotConfigured_ConfigureRequired);
                    }

                    MitevexStatusCode status;
                    if (propagate)
                    {
                        // Force an upward request to update locally cached values
                        (_, status) = await _requestManager.RequestProductVersionsAsync(propagate: true, false);
                        if (status.IsErrorCode())
                            return Result(status);
                    }

                    // Retrieve validation maps and use it to compare the requesting client information to the licenses stored locally
                    var (validationMaps, status2) = repo.GetLicenseValidationMaps();
                    // A null result is replaced with an empty array before the status check, so
                    // the lookup below never runs on null.
                    validationMaps ??= Array.Empty<LicenseValidationMapDto>();
                    if (status2.IsErrorCode())
                        return Result(status2);

                    var (licenses, status3) = repo.GetProductLicenses();
                    licenses ??= Array.Empty<ProductLicenseDto>();
                    if (status3.IsErrorCode())
                        return Result(status3);

                    var (licenseExten, status4) = repo.GetProductLicenseExtensions();
                    if (status4.IsErrorCode())
                        return Result(status4);

                    // Since this request may be being fulfilled from a cache in memory, we don't want to manipulate it
                    List<ProductLicenseDto> clone = [];
                    clone.AddRange(licenses);
                    licenses = clone;

                    foreach (var license in licenses)
                    {
                        // Each license gets the extension time that applies to it from the full
                        // set of extensions, and that time is stored as its ExtensionExpiration.
                        var applicableExtensionTime = license.GetLicenseExtensionTime(licenseExten);
                        license.ExtensionExpiration = applicableExtensionTime;
                    }

                    // allLicenses defaults to true, so by default every license is returned and
                    // the validation maps read above are not used.
                    if (allLicenses)
                    {
                        return Ok(licenses);
                    }

                    // Only the first map whose ProductId equals the caller's claim is used. With
                    // no matching map the response is Ok with an empty array, not an error.
                    var validationMap = validationMaps.FirstOrDefault(vm => vm.ProductId == productId);
                    if (validationMap == null)
                    {
                        return Ok(Array.Empty<ProductLicenseDto>());
                    }

                    // The map selects which of the extended licenses apply to the calling product.
                    licenses = validationMap.GetRelevantLicenses(licenses);
            
                    return Ok(licenses);
                }, nameof(GetProductLicensesAsync));

            return response;
        }

        [AllowAnonymous]
        [HttpGet("GetMachineId")]
        public ActionResult<Guid?> GetMachineId()
        {
                // This action allows anonymous callers. It returns the stored machine ID, or
                // CYRETIX_NotConfigured_ConfigureRequired when none is set.
                var response = Respond(() =>
            {
                var repo = _provider.GetRequiredService<ICyretixRepository>();

                var machineId = repo.MachineId;
                if (!machineId.HasValue)
                {
                    Log.Error("This instance of CYRETIX does not have a Machine ID because it has not been configured with CYRETIX yet.");
                    return Result(MitevexStatusCode.CYRETIX_NotConfigured_ConfigureRequired);
                }

                return Ok(machineId.Value);
            }, nameof(GetMachineId));

            return response;
        }

        /// <summary>
        /// Retrieves the license expiration information for the calling product based on its validation map.
        /// </summary>
        /// <param name="propagate">
        /// Determines if the HTTP request will be forwarded to the parent CYRETIX. If the HTTP request is forwarded this method will retrieve the latest cached data.
        /// </param>
        /// <returns><see cref="ActionResult{T}"/> where T is <see cref="LicenseExpirationDto"/>.</returns>
        /// <list type="bullet">
        /// <listheader>Return Status Codes</listheader>
        /// <item>401 - Not Authorized</item>
        /// <item>705 - Node Is MISSING Connection Information</item>
        /// <item>200 - OK</item>
        /// </list>
        [Authorize(Roles = "ObsafenApplication")]
        [HttpGet("GetLicenseExpirationTime")]
        public async Task<ActionResult<LicenseExpirationDto>> GetLicenseExpirationTime(
            [FromQuery] bool propagate = false)
        {
            // The claim check, configuration check and propagate refresh are the same as in
            // GetProductLicensesAsync.
            var response = await RespondAsync("Propagate: {Propagate}",
                new object[] { propagate },
                async () =>
                {
                    // See if the calling client has a ProductId claim, proceed only if the request has one
                    int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                    if (!productId.HasValue)
                        return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);

                    var repo = _provider.GetRequiredService<ICyretixRepository>();
                    if (!repo.IsConfigured)
                    {
                        Log.Error("This instance of CYRETIX must be configured before it can return product license information.");
                        return Result(MitevexStatusCode.CYRETIX_NotConfigured_ConfigureRequired);
                    }

                    MitevexStatusCode status;
                    if (propagate)
                    {
                        // Force an upward request to update locally cached values
                        (_, status) = await _requestManager.RequestProductVersionsAsync(propagate: true, false);
                        if (status.IsErrorCode())
                            return Result(status);
                    }

                    // A null map list becomes empty, so FirstOrDefault below yields null instead
                    // of throwing when nothing is stored.
                    var (validationMaps, status2) = repo.GetLicenseValidationMaps();
                    validationMaps ??= Array.Empty<LicenseValidationMapDto>();
                    if (status2.IsErrorCode())
                        return Result(status2);

                    var validationMap = validationMaps.FirstOrDefault(vm => vm.ProductId == productId);

                    var (licenses, status3) = repo.GetProductLicenses();
                    if (status3.IsErrorCode())
                        return Result(status3);

                    var (licenseExten, status4) = repo.GetProductLicenseExtensions();
                    if (status4.IsErrorCode())
                        return Result(status4);

                    // Null license or extension collections are replaced with empty arrays before
                    // the expiration is computed from the caller's map.
                    var result = validationMap.GetLicenseExpiration(licenses ?? Array.Empty<ProductLicenseDto>(), licenseExten ?? Array.Empty<ProductLicenseExtensionDto>());

                    return Ok(result);
                }, nameof(GetLicenseExpirationTime));

            return response;
        }

        /// <summary>
        /// This action allows anonymous callers because it is how a caller first obtains a token.
        /// It returns an empty Ok once the token has been created.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("AuthenticateWithCyretix")]
        public ActionResult AuthenticateWithCyretix([FromBody] AuthenticationInformationDto authInfo)
            => Respond("AuthInfo: {AuthInfo}",
                new object[] { authInfo },
                () =>
                {
                    // Verify the password and get the appropriate role
                    var (role, status) = _cyretixManager.AuthenticateWithCyretix(authInfo);
                    if (status.IsErrorCode())
                        return Result(status);

                    var repo = _provider.GetRequiredService<ICyretixRepository>();
                    var signingKey = repo.IsParent
                        ? JwtSigningKeyProvider.MitevexSigningKey
                        : JwtSigningKeyProvider.LocalSigningKey;

                    // Return the JWT for passwordless authentication through the specified role.
                    var roleClaim = new Claim(ClaimTypes.Role, role);
                    // The product ID is stored as a string claim. Other actions read it back with
                    // TryExtractClaim<int>, which is how they learn the caller's product.
                    var productIdClaim = new Claim("CyretixClient.ProductId", authInfo.ProductId.ToString());

                    var claims = new List<Claim> { roleClaim, productIdClaim };
                    // Issuer, audience and lifetime come from the configuration, and the key is
                    // chosen by the parent rule above. Only the status element of the result is
                    // used here.
                    status = CreateAuthenticationToken(_config.Authentication.Issuer,
                        _config.Authentication.Audience,
                        claims,
                        _config.Authentication.Lifetime,
                        signingKey).Item2;
                    if (status.IsErrorCode())
                        return Result(status);

                    Log.Information("The user was successfully authenticated. AuthRole: {AuthRole}, ProductId: {ProductId}",
                        role,
                        authInfo.ProductId);
                    return Ok();
                }, nameof(AuthenticateWithCyretix));

        /// <summary>
        /// This Produces attribute narrows the class-level list, so this action replies as JSON
        /// only.
        /// </summary>
        [Authorize(Roles = "CyretixChild")]
        [HttpGet("GetRemoteDownloadProgress")]
        [Produces("application/json")]
        public ActionResult GetRemoteDownloadProgress([FromQuery] Guid packageId)
            => Respond("PackageId: {PackageId}",
                new object[] { packageId },
                () =>
                {
                    // Write the updates to the http response stream without streaming a file in the HttpStreamResult.
                    var result = HttpResult.FromWorker<InstallProgressDto>(async channel =>
                    {
                        // Each progress update from the remote download is written into the
                        // channel as it arrives, and the status the manager returns becomes the
                        // worker's result.
                        var status = await _requestManager.GetRemoteDownloadProgressAsync(packageId, async progress =>
                        {
                            await channel.Writer.WriteAsync(progress, _cts.Token);
                        });

                        return status;
                    },
                    _cts.Token);

                    return result;
                }, nameof(GetRemoteDownloadProgress));

        [Authorize(Roles = "CyretixChild")]
        [HttpGet("RequestInstallationPackage")]
        [Produces("application/octet-stream")]
        public ActionResult RequestInstallationPackage([FromQuery] Guid packageId)
            => Respond("PackageId: {PackageId}",
                new object[] { packageId },
                () =>
                {
                    // A package already cached and fully downloaded is served directly from the
                    // cache.
                    var (installPackage, status) = _cache.GetPackage(packageId, mustBeDownloaded: true);
                    if (status.IsErrorCode())
                    {
                        // When the cache lookup fails, the package is fetched from upstream
                        // instead. Response headers are set through headerCallback and each buffer
                        // is written into the channel as it arrives.
                        var result = HttpResult.FromWorker(async (channel, headerCallback) =>
                        {
                            var status = await _requestManager.GetInstallationPackageAsync(packageId, headerCallback, async buffer =>
                            {
                                await channel.Writer.WriteAsync(buffer, _cts.Token);
                            });

                            return status;
                        },
                        _cts.Token);

                        return result;
                    }

                    return HttpResult.FromPackage(installPackage, _cts.Token);
                }, nameof(RequestInstallationPackage));

        /// <summary>
        /// Both the user interface and product applications may start an installation. Progress is
        /// streamed back as InstallProgressDto items.
        /// </summary>
        [Authorize(Roles = "CyretixUserInterface,ObsafenApplication")] // Allow the CYRETIX User Interface and Obsafen Application to install software
        [HttpPost("InstallUpdate")]
        public ActionResult InstallUpdate([FromBody] InstallRequestDto installRequest)
            => Respond("InstallRequest: {@InstallRequest}",
                new object[] { installRequest },
                () =>
                {
                    var repo = _provider.GetRequiredService<ICyretixRepository>();
                    // The configuration check runs before streaming starts, so an unconfigured
                    // node returns a plain status instead of a stream.
                    if (!repo.IsConfigured)
                    {
                        Log.Error("This instance of CYRETIX must be configured before it can return product license information.");
                        return Result(MitevexStatusCode.CYRETIX_NotConfigured_ConfigureRequired);
                    }

                    // The request is stamped with this node's machine ID before the worker runs.
                    installRequest.CyretixMachineId = repo.MachineId!.Value;

                    // Write the updates to the http response stream without streaming a file in the HttpStreamResult.
                    var result = HttpResult.FromWorker<InstallProgressDto>(async channel =>
                    {
                        // The start time is captured before any download, so the installation
                        // record below uses the moment the request began.
                        var startTime = DateTime.UtcNow;

                        // The product claim is read inside the worker, so a missing claim ends the
                        // stream with Cmn_NotAuthorizedForThisResource.
                        int? productId = User.TryExtractClaim<int>("CyretixClient.ProductId");
                        if (!productId.HasValue)
                            return MitevexStatusCode.Cmn_NotAuthorizedForThisResource;

                        // If the user passes in any install mode except for using the provided package (custom package file),
                        // verify and ensure we have the package requested.
                        var status = _cache.AssertPackage(ref installRequest, false);

                        // Package could not be found locally while uninstalling a known product, so record it as no longer installed
                        if (status is MitevexStatusCode.CYRETIX_InstallPackage_PackageNotFound or MitevexStatusCode.NotFound // the repository's "not found"
                            && installRequest.InstallMode == InstallMode.Uninstall
                            && installRequest.ProductId != 0) // Can be zero when uninstalling
                        {
                            return _cyretixManager.SetLocalVersion(installRequest.ProductId, null);
                        }

                        // These two install modes do not contain the file path to the installation executable
                        // attempt to retrieve it from the local database.
                        if (installRequest.InstallMode is InstallMode.ModifyOrRepair or InstallMode.Uninstall)
                        {
                            try
                            {
                                // These modes need the asserted package to find the product, so an
                                // assertion error returns here, and for an uninstall the finally
                                // below still runs.
                                if (status.IsErrorCode())
                                {
                                    Log.Error("The specified install package could not be asserted. It is required to determine the product to modify/uninstall. InstallRequest: {@InstallRequest}",
                                        installRequest);
                                    return status;
                                }

                                // The package is looked up by ID without requiring a downloaded
                                // file, and its product ID is used to find the installed package
                                // record.
                                var (installPackage, packageStatus) = _cache.GetPackage(installRequest.PackageId!.Value, mustBeDownloaded: false);
                                if (packageStatus.IsErrorCode())
                                    return packageStatus;

                                // The installed package record replaces the request's package, so
                                // the installer runs from the file that was actually installed.
                                var (copyPackage, installedPackageStatus) = repo.GetInstalledInstallPackageInformation(installPackage.Product.ProductId);
                                if (installedPackageStatus.IsErrorCode())
                                    return installedPackageStatus;

                                // Ensure FilePath is correct before attempting installation
                                installRequest.InstallPackage = copyPackage;

                                // Allow installation to proceed with stage step
                                status = await _cyretixManager.InstallUpdateAsync(productId.Value,
                                    installRequest,
                                    async progress => await channel.Writer.WriteAsync(progress, _cts.Token));

                                return status;
                            }
                            finally
                            {
                                // When uninstalling a known product set CYRETIX state version to NULL
                                // as a failsafe against excess requests
                                if (installRequest.InstallMode == InstallMode.Uninstall
                                    && installRequest.ProductId != 0)
                                {
                                    // This finally block runs on every exit from the try,
                                    // including error returns. An uninstall of a nonzero product
                                    // therefore clears the stored version whether or not it
                                    // succeeded.
                                    _cyretixManager.SetLocalVersion(installRequest.ProductId, null);
                                }
                            }
                        }

                        // Use the request from the client to download the package from requested node
                        // while simultaneously making a request to the client to update progress about
                        // the installation.
                        if (status.IsErrorCode() || installRequest.InstallPackage.FilePath is null)
                        {
                            if (!installRequest.PackageId.HasValue)
                            {
                                Log.Error("The specified install package does not exist locally and a package Id was not provided. The package cannot be downloaded because no identifying information was provided. InstallRequest: {@InstallRequest}", installRequest);
                                return MitevexStatusCode.CYRETIX_InstallPackage_PackageNotFound;
                            }

                            // Each attempt streams download progress. While the parent reports
                            // CYRETIX_Busy_ActiveInstallOperation, its remote progress is
                            // forwarded to the caller and the download is tried again; any other
                            // status ends the loop.
                            do
                            {
                                status = await _requestManager.GetInstallationPackageAsync(
                                    installRequest.PackageId.Value,
                                    null,
                                    null,
                                    async progress => await channel.Writer.WriteAsync(progress, _cts.Token),
                                    allowAutomaticInstalls: false); // installed below, not a second time after a Start-flagged download

                                // If the parent CYRETIX is still busy post install, do not exit, retry the request
                                if (status == MitevexStatusCode.CYRETIX_Busy_ActiveInstallOperation)
                                {
                                    await _requestManager.GetRemoteDownloadProgressAsync(installRequest.PackageId.Value,
                                        async progress => await channel.Writer.WriteAsync(progress, _cts.Token));
                                }
                            } while (status == MitevexStatusCode.CYRETIX_Busy_ActiveInstallOperation);

                            if (status.IsErrorCode())
                            {
                                Log.Error("An error occurred while attempting to download the package with PackageId: {PackageId}, Status: {Status}", installRequest.PackageId, status);
                                return status;
                            }
                            
                            // Validate and record the download
                            (installRequest.InstallPackage, status) = _cache.GetPackage(installRequest.PackageId.Value, mustBeDownloaded: true);
                            if (status.IsErrorCode())
                            {
                                Log.Error("An error occurred while attempting to retrieve from the cache the package that was just downloaded. Status: {Status}", status);
                                return status;
                            }
                        }

                        // Check if this CYRETIX has a local copy, start the install process
                        status = await _cyretixManager.InstallUpdateAsync(productId.Value,
                            installRequest,
                            async progress => await channel.Writer.WriteAsync(progress, _cts.Token));
                        if (!status.IsSuccessStatusCode())
                            return status;

                        // Record the new installed version if the operation succeeded
                        var recordStatus = repo.RecordNewInstallation(installRequest.PackageId!.Value, startTime);
                        // As in ReportInstalledVersion, the background uploads are started only
                        // when recording succeeded with a status other than OK_NoAction, and they
                        // run after the response continues.
                        if (recordStatus.IsSuccessStatusCode()
                            && recordStatus != MitevexStatusCode.OK_NoAction)
                        {
                            var executable = _provider.GetRequiredService<ExecutableService>();
                            _ = Task.Run(async () =>
                            {
                                // Trigger product installation history upload immediately
                                await executable.UploadInstallationHistory.ExecuteNowAsync(_cts.Token);
                                await executable.UploadMachineSyncTimes.ExecuteNowAsync(_cts.Token);
                            });
                        }

                        // The installation status is returned, not the record status, so a failed
                        // record does not change what the caller sees.
                        return status;
                    },
                    _cts.Token);

                    return result;
                }, nameof(InstallUpdate));
    }
}
