using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Net;
using System.Text.Json;
using MITEVEX.Common;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using MITEVEX.Common.Models;
using Braretec.Common.Logging;
using CYRETIX.Common;
using CYRETIX.Common.Helpers;
using CYRETIX.Interop.Enums;
using CYRETIX.Interop.Interfaces;
using CYRETIX.Service.Authentication;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data;
using CYRETIX.Service.Data.Interfaces;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace CYRETIX.Service.Http;

/// <summary>
/// Contains methods to facilitate HTTP requests to MITEVEX.
/// </summary>
public class RequestManager
{
    #region Private Fields

    private readonly IServiceProvider _provider;
    private readonly AppConfig _config;
    private readonly ICyretixMitevexRequests _requests;
    private readonly MitevexEndpointManager _endpoints;
    private readonly MachineInfoProvider _machineInfoProvider;
    private readonly CacheManager _cache;
    private readonly CyretixManager _cyretixManager;
    private Guid? _requestId;
    private Guid? _callerMachineId;

    #endregion

    #region Public Properties

    public CyretixWebController? Controller { get; set; }

    public Guid RequestId
    {
        get
        {
            if (!_requestId.HasValue)
            {
                var reqIdRaw = Controller?.HttpContext.Items["RequestId"];
                if (reqIdRaw == null)
                {
                    var ex = new Exception("A request ID was not found in the HttpContext.Items collection.");
                    Log.Error(ex,
                        "A request ID was not found in the HttpContext.Items collection at Key: {Key}. Is the MitevexRequestIdMiddleware middleware not registered?",
                        "RequestId", CallerMachineId);
                    throw ex;
                }
                _requestId = (Guid)reqIdRaw;
            }

            return _requestId.Value;
        }
        set => _requestId = value;
    }

    public Guid? CallerMachineId
    {
        get => _callerMachineId ??= (Guid?)Controller?.HttpContext.Items["RequestingMachineId"];
        set => _callerMachineId = value;
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Creates and returns a new instance of the <see cref="RequestManager"/> class.
    /// </summary>
    /// <param name="provider">A service provider.</param>
    public RequestManager(IServiceProvider provider)
    {
        Log.Verbose("Initializing RequestManager class.");

        this._provider = provider;
        this._config = provider.GetRequiredService<AppConfig>();
        this._requests = provider.GetRequiredService<ICyretixMitevexRequests>();
        this._endpoints = provider.GetRequiredService<MitevexEndpointManager>();
        this._machineInfoProvider = provider.GetRequiredService<MachineInfoProvider>();
        this._cache = provider.GetRequiredService<CacheManager>();
        this._cyretixManager = provider.GetRequiredService<CyretixManager>();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Registers this instance of CYRETIX with MITEVEX.
    /// </summary>
    /// <param name="registrationCode">A registration code to authenticate with MITEVEX.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    /// <remarks>
    /// This method will: authenticate with MITEVEX using the provided <paramref name="registrationCode"/> and, if successful, receive a machine ID from MITEVEX.
    /// This method will also synchronize the local machine information with MITEVEX.
    /// </remarks>
    public async Task<(RegistrationInformationDto? Registration, MitevexStatusCode Status)> RegisterWithMitevexAsync(int registrationCode)
    {
        try
        {
            Log.Verbose("RequestManager.RegisterWithMitevexAsync was called. RegistrationCode: {@RegistrationCode}", registrationCode);

            // Get current machine info
            var machineInfo = this._machineInfoProvider.GetLocalMachineInfo();
            var prevMachineId = machineInfo.MachineId;

            // Get collection of existing products to send to the server
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            var (localProducts, localProductStatus) = repo.GetEntities();
            if (localProductStatus.IsErrorCode())
                return (null, localProductStatus);

            // Formulate the registration request
            var registrationRequest = new RegistrationRequestDto(machineInfo, localProducts.Select(e => e.GlobalId));

            // Authenticate and get registration information
            var (registrationDto, registrationStatus) = await this._requests.AuthenticateWithRegistrationRequestAsync(this._endpoints.MitevexControllerUri!, registrationRequest, registrationCode, RequestId, CallerMachineId);
            if (registrationStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to register with MITEVEX. Status: {Status}", registrationStatus);
                return (null, registrationStatus);
            }

            // If registration was successful, save the received registration information to the database.
            var newMachineId = registrationDto!.MachineId;
            if (prevMachineId != null && prevMachineId != newMachineId)
            {
                Log.Information("A new machine ID has been assigned by MITEVEX. MachineId: {MachineId}, OldMachineId: {OldMachineId}", newMachineId, prevMachineId);
            }
            this._requests.MachineId = newMachineId;
            if (registrationDto.MachineSecret != null)
            {
                // This is for JWT signing
                JwtSigningKeyProvider.MitevexSigningKey = registrationDto.MachineSecret;
            }
            registrationStatus = repo.UpsertRegistrationInformation(registrationDto);
            if (registrationStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to save the registration information to the database. RegistrationInfo: {@RegistrationInfo}, Status: {Status}", registrationDto, registrationStatus);
                return (null, registrationStatus);
            }

            // Send the local machine info to the server since it will need to be on the server and we are
            // registering it on the server anyway at this point. If it fails simply log a warning, the changes
            // will be synced the next time SyncData is called so there isn't a need to fail/rollback.
            machineInfo = this._machineInfoProvider.GetLocalMachineInfo();
            var (updatedMachineInfo, upsertStatus) = repo.UpsertMachineInformation(machineInfo);
            if (upsertStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to save the local machine information to the database. LocalMachineInfo: {@LocalMachineInfo}, Status: {Status}", machineInfo, upsertStatus);
                return (null, upsertStatus);
            }

            // Push a global log property indicating that this CYRETIX instance has been registered. We'll also push a log message just to
            // make sure the property gets written out (since logging happens asynchronously).
            if (prevMachineId != repo.MachineId!.Value)
            {
                GlobalLogContext.PushProperty("CyretixMachineId", repo.MachineId!.Value);
                Log.Information("This CYRETIX instance/session has been registered as machine ID {CyretixMachineId}", repo.MachineId!.Value);
            }

            // Immediately try to sync machine data after a successful registration. If it fails, simply log a warning. The changes will be
            // synced the next time SyncData is called so there isn't a need to fail/rollback.
            if (updatedMachineInfo != null)
            {
                machineInfo = updatedMachineInfo;
                var (syncStatusesFinal, syncStatusFinal) = await CollectAndSynchronizeMachineInformationAsync([machineInfo], false);
                if (syncStatusFinal.IsErrorCode() || syncStatusesFinal.First(
                        syncStatus => syncStatus.Item.MachineId == machineInfo.MachineId).Status.IsErrorCode())
                {
                    Log.Warning("An error occurred while attempting to synchronize the updated machine information with MITEVEX. The changes will get picked up on the next attempt. LocalMachineInfo: {@LocalMachineInfo}, Status: {Status}", machineInfo, syncStatusFinal);
                }
            }

            Log.Verbose("Successfully registered with MITEVEX. RegistrationInformation: {@RegistrationInformation}, LocalMachineInfo: {@LocalMachineInfo}", registrationDto, machineInfo);
            return (registrationDto, MitevexStatusCode.Success);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to register with MITEVEX. RegistrationCode: {RegistrationCode}", registrationCode);
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Unregisters a specific instance of CYRETIX with MITEVEX.
    /// </summary>
    /// <param name="clientGlobalId">The global ID of the instance of CYRETIX to unregister from MITEVEX.</param>
    /// <param name="machineId">The machine ID of the instance of CYRETIX to unregister from MITEVEX.</param>
    /// <param name="isLocalEntity">Whether the <paramref name="clientGlobalId"/> parameter is for a local entity or otherwise a descendant entity on a different machine.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    /// <remarks>
    /// This method will: unregister a specific instance of CYRETIX with MITEVEX. Optionally can also unregister a descendant entity on a different machine.
    /// This method will also synchronize the local machine information with MITEVEX.
    /// </remarks>
    public async Task<MitevexStatusCode> UnregisterAsync(int clientGlobalId, Guid? machineId, bool isLocalEntity)
    {
        try
        {
            Log.Verbose("RequestManager.UnregisterAsync was called. ClientGlobalId: {ClientGlobalId}, MachineId: {MachineId}", clientGlobalId, machineId);
            
            // Make sure the caller is allowed to make this request
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX to unregister an entity.");
                return MitevexStatusCode.CyretixNotConfigured;
            }

            // If the clientGlobalId is for a local product (i.e. one that was installed on this machine directly),
            // then we want to unregister it with machine ID for this machine.
            if (isLocalEntity)
            {
                machineId = repo.MachineId;

                // We also want to make sure this entity is registered locally first
                var (entity, productStatus) = repo.GetEntity(clientGlobalId);
                if (productStatus.IsErrorCode())
                {
                    return MitevexStatusCode.NothingToDo;
                }
            }

            if (!machineId.HasValue)
            {
                Log.Error("The calling client did not provide the target machine ID.");
                return MitevexStatusCode.CyretixMachineIdMissing;
            }
            
            // Attempt to unregister the product with MITEVEX
            var status = await this._requests.UnregisterAsync(clientGlobalId, machineId.Value);
            if (status.IsErrorCode())
            {
                Log.Error("MITEVEX could not unregister the entity. Status: {Status}", status);
                return status;
            }

            // If there was nothing to do (e.g. already unregistered), return it as we don't want to unregister locally
            if (status == MitevexStatusCode.NothingToDo) return status;

            
            // Mark the local product as unregistered
            if (isLocalEntity)
            {
                status = repo.RemoveEntity(clientGlobalId);
                if (status.IsErrorCode())
                {
                    return status;
                }
            }
            
            // Return the success status
            return MitevexStatusCode.Success;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to unregister an entity with MITEVEX.");
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }

    /// <summary>
    /// Gets a new connection code for this instance of CYRETIX.
    /// </summary>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    /// <remarks>
    /// This method will: get a new connection code for this instance of CYRETIX.
    /// </remarks>
    public async Task<(ConnectionCodeDto? ConnectionCode, MitevexStatusCode Status)> GetOrExtendConnectionCodeAsync()
    {
        try
        {
            Log.Verbose("RequestManager.GetOrExtendConnectionCodeAsync was called.");

            // Get the current machine info
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsRegistered)
            {
                Log.Error("This instance of CYRETIX must be registered with MITEVEX before it can get a connection code.");
                return (null, MitevexStatusCode.CyretixNotRegisteredWithMitevex);
            }

            // Get the network information to send with the connection code request
            var networkConfig = this._machineInfoProvider.GetLocalNetworkInfo();

            // Request a connection code from MITEVEX
            var (connectionCode, status) = await this._requests.RequestConnectionCodeAsync(networkConfig, RequestId, CallerMachineId);
            if (status.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to get a connection code from MITEVEX. Status: {Status}", status);
                return (null, status);
            }
            repo.ConnectionCode = connectionCode;

            Log.Verbose("Successfully retrieved a connection code.");
            return (connectionCode, MitevexStatusCode.Success);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to get a connection code from MITEVEX.");
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Connects this instance of CYRETIX to a parent by providing this instance with it's parent's URI.
    /// </summary>
    /// <param name="cyretixParentUri">The URI of the CYRETIX parent instance (if available). This will be used
    /// to connect to CYRETIX, however if it is not available/correct it can be proxied through MITEVEX or using
    /// a connection code.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    /// <remarks>
    /// This method will: authenticate with CYRETIX if the URL is provided, request and receive an CYRETIX machine ID from the instance's parent,
    /// update information for this instance in MITEVEX, and save data locally.
    /// </remarks>
    public async Task<MitevexStatusCode> ConnectToParentAsync(Uri cyretixParentUri)
    {
        try
        {
            Log.Verbose("RequestManager.ConnectToParentAsync (with URI) was called. CyretixParentUri: {CyretixParentUri}", cyretixParentUri);
            
            // Build the Origin URL
            cyretixParentUri = MitevexEndpointManager.BuildCyretixParentUri(cyretixParentUri);
            
            // This will also keep track of the token which is mapped to the Origin URL
            var authStatus = await this._requests.AuthenticateWithCyretixParentAsync(cyretixParentUri, RequestId, CallerMachineId);
            if (authStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to connect to a parent instance of CYRETIX. Status: {Status}", authStatus);
                return authStatus;
            }

            // Request a machine ID from the parent CYRETIX instance (it might pass it along to MITEVEX)
            var (machineId, machineIdStatus) = await this._requests.RequestCyretixChildMachineIdAsync(this._machineInfoProvider.GetLocalMachineInfo(), this.RequestId, this.CallerMachineId, cyretixParentUri);
            if (machineIdStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to get a machine ID for this instance. Status: {Status}", machineIdStatus);
                return machineIdStatus;
            }

            // Save the machine ID
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (repo.MachineId != machineId)
            {
                repo.MachineId = machineId;
                this._requests.MachineId = machineId!.Value;
            }

            // Save the parent URL
            var cyretixParentUrl = MitevexEndpointManager.Origin(cyretixParentUri);
            repo.CyretixParentUrl = cyretixParentUrl;
            repo.CyretixParentToken = this._requests.TokenFor(cyretixParentUrl);

            // Save the CyretixParentUri in memory so we don't need to look it up every time
            this._endpoints.SetCyretixParentUri(cyretixParentUri);

            // Send the local machine info to the server since it will need to be on the server
            // at this point. If it fails simply log a warning, the changes will be
            // synced the next time SyncData is called so there isn't a need to fail/rollback.
            var machineInfo = this._machineInfoProvider.GetLocalMachineInfo();
            var (updatedMachineInfo, upsertStatus) = repo.UpsertMachineInformation(machineInfo);
            if (upsertStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to save the local machine information to the database. LocalMachineInfo: {@LocalMachineInfo}, Status: {Status}", machineInfo, upsertStatus);
                return upsertStatus;
            }

            // Immediately try to sync machine data after a successful registration. If it fails, simply log a warning. The changes will be
            // synced the next time SyncData is called so there isn't a need to fail/rollback.
            if (updatedMachineInfo != null)
            {
                machineInfo = updatedMachineInfo;
                var (syncStatusesFinal, syncStatusFinal) = await CollectAndSynchronizeMachineInformationAsync([machineInfo], false);
                if (syncStatusFinal.IsErrorCode() || syncStatusesFinal.First(
                        syncStatus => syncStatus.Item.MachineId == machineInfo.MachineId).Status.IsErrorCode())
                {
                    Log.Warning("An error occurred while attempting to synchronize the updated machine information with MITEVEX. The changes will get picked up on the next attempt. LocalMachineInfo: {@LocalMachineInfo}, Status: {Status}", machineInfo, syncStatusFinal);
                }
            }

            Log.Verbose("Successfully connected to a parent.");
            return MitevexStatusCode.Success;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to connect to a parent instance with a URI.");
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }

    /// <summary>
    /// Connects this instance of CYRETIX to a parent by providing this instance with it's parent's network configuration information.
    /// </summary>
    /// <param name="networkConfiguration">A <see cref="NetworkConfigurationDto"/> instance containing the parent's network configuration.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    /// <remarks>
    /// This method will: determine the most likely Uri for CYRETIX given the network information, authenticate with CYRETIX, request and receive an CYRETIX machine ID
    /// from the instance's parent, update information for this instance in MITEVEX, and save data locally.
    /// </remarks>
    public async Task<MitevexStatusCode> ConnectToParentAsync(NetworkConfigurationDto networkConfiguration)
    {
        try
        {            
            Log.Verbose("RequestManager.ConnectToParentAsync (with Network Configuration) was called. NetworkConfiguration: {@NetworkConfiguration}", networkConfiguration);

            // Try by the system name first
            var cyretixParentUri = MitevexEndpointManager.BuildOrigin("http", networkConfiguration.SystemName, networkConfiguration.TcpPortNumber);
            Log.Verbose("Attempting to connect to the CYRETIX instance at CyretixParentUri: {CyretixParentUri}.", cyretixParentUri);
            
            var status = await ConnectToParentAsync(cyretixParentUri);
            if (status.IsSuccessStatusCode())
            {
                Log.Verbose("Successfully connected to the CYRETIX instance.");
                return status;
            }
            Log.Verbose("Failed to connect to the CYRETIX instance.");

            // If the system name fails, we want to take any associated IP addresses and use those as well
            foreach (var ipAddress in networkConfiguration.IPAddresses)
            {
                cyretixParentUri = MitevexEndpointManager.BuildOrigin("http", ipAddress.IPv4Address, networkConfiguration.TcpPortNumber);
                Log.Verbose("Attempting to connect to the CYRETIX instance at CyretixParentUri: {CyretixParentUri} (InterfaceName: {InterfaceName}). IPAddress: {@IPAddress}",
                    cyretixParentUri, ipAddress.InterfaceName, ipAddress);

                status = await ConnectToParentAsync(cyretixParentUri);
                if (status.IsSuccessStatusCode())
                {
                    Log.Verbose("Successfully connected to the CYRETIX instance.");
                    return status;
                }
                
                Log.Verbose("Failed to connect to the CYRETIX instance.");
            }
            
            Log.Error("An error occurred while attempting to connect to the CYRETIX instance.");
            return MitevexStatusCode.AllPossibleCyretixUrlsInvalid;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to connect to a parent instance with it's network configuration information.");
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }

    /// <summary>
    /// Connects this instance of CYRETIX to a parent by providing this instance with it's parent's connection code.
    /// </summary>
    /// <param name="connectionCode">A connection code that is associated with the parent's network configuration.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    /// <remarks>
    /// This method will: obtain the network information for the parent using the provided <paramref name="connectionCode"/>,
    /// determine the most likely Uri for CYRETIX given the network information, authenticate with CYRETIX, request and receive an CYRETIX machine ID
    /// from the instance's parent, update information for this instance in MITEVEX, and save data locally.
    /// </remarks>
    public async Task<MitevexStatusCode> ConnectToParentAsync(int connectionCode)
    {
        try
        {
            Log.Verbose("RequestManager.ConnectToParentAsync (with Connection Code) was called. ConnectionCode: {ConnectionCode}", connectionCode);
            
            // Get the network information from MITEVEX using the connection code
            var (networkConfig, status) = await this._requests.RequestNetworkInformationAsync(this._endpoints.MitevexControllerUri ?? new Uri(this._config.Http.MitevexUrl), connectionCode, RequestId, CallerMachineId);
            if (status.IsErrorCode())
            {
                Log.Error("Unable to get parent network information from MITEVEX.");
                return status;
            }
            
            Log.Verbose("Successfully retrieved the parent network information from MITEVEX. NetworkConfiguration: {@NetworkConfiguration}", networkConfig);

            // Connect to CYRETIX using the network information
            return await ConnectToParentAsync(networkConfig!);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to connect to a parent instance with a connection code.");
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }

    /// <summary>
    /// Gets a machine ID in behalf of a child instance of CYRETIX.
    /// </summary>
    /// <param name="childMachineInfo">Information about the child instance of CYRETIX, including its machine ID and parent machine ID.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and an <see cref="Guid"/> which will be the machine ID.</returns>
    /// <remarks>
    /// This method will: send machine information to MITEVEX to get a machine ID.
    /// </remarks>
    public async Task<(Guid? MachineId, MitevexStatusCode Status)> GetMachineIdForCyretixChildAsync(MachineInformationDto childMachineInfo)
    {
        try
        {
            Log.Verbose("RequestManager.GetMachineIdForCyretixChildAsync was called. ChildMachineInfo: {@ChildMachineInfo}", childMachineInfo);

            // Determine whether this CYRETIX instance is a child
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX to request a machine ID in behalf of a child.");
                return (null, MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent);
            }

            // If the CyretixParentMachineId is not set, set it to the local machine ID
            if (childMachineInfo.CyretixParentMachineId == null)
            {
                Log.Verbose("The child instance of CYRETIX is an immediate descendant.");
                childMachineInfo.CyretixParentMachineId = repo.MachineId;
            }
            
            // Authenticate with CYRETIX/MITEVEX and request a machine ID in behalf of the child CYRETIX instance
            var (machineId, status) = await this._requests.RequestCyretixChildMachineIdAsync(childMachineInfo, RequestId, CallerMachineId);
            if (status.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to get a machine ID in behalf of the child. Status: {Status}", status);
                return (null, status);
            }

            Log.Verbose("Successfully received a machine ID in behalf of a child.");
            return (machineId, status);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to get a machine ID in behalf of a child. ChildMachineInfo: {@ChildMachineInfo}", childMachineInfo);
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Requests latest product version information from the server.
    /// </summary>
    /// <param name="propagate">Whether this call should be propagated down to child
    /// instances if there are any.</param>
    /// <param name="returnServerOriginal">Whether the returned payload should use the information exactly how it
    /// was sent by the server instead of using the information as it applies to the caller of this method.
    /// E.g. Current=true when this is false.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and an
    /// <see cref="IEnumerable{ProductVersionDto}"/> which will be the latest version
    /// information for the local system and it's descendants.</returns>
    /// <remarks>
    /// This method will: request version information from MITEVEX for the local product collection and
    /// optionally it's descendants.
    /// </remarks>
    public async Task<(IEnumerable<ProductVersionDto>? VersionInfo, MitevexStatusCode Status)> RequestProductVersionsAsync(bool propagate, bool returnServerOriginal = false)
    {
        try
        {      
            Log.Verbose("RequestManager.RequestProductVersionsAsync was called. Propagate: {Propagate}", propagate);

            // Determine whether this CYRETIX instance is configured
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX to request product version information.");
                return (null, MitevexStatusCode.CyretixNotConfigured);
            }

            // If this call should be propagated or this is not a controller method...
            if (propagate || this.Controller == null)
            {
                // Authenticate with CYRETIX/MITEVEX and request and save the latest version information
                var (serverVersionInfo, status) = await this._requests.RequestProductVersionsAsync(propagate, RequestId, CallerMachineId);
                if (status.IsErrorCode())
                {
                    Log.Error("An error occurred while attempting to get the latest product version information from the server.");
                    return (null, status);
                }
                
                var (localVersionInfo, saveStatus) = this._cyretixManager.StoreProductVersions(serverVersionInfo!);
                if (saveStatus.IsErrorCode())
                {
                    return (null, saveStatus);
                }

                return (returnServerOriginal ? serverVersionInfo : localVersionInfo, MitevexStatusCode.Success);
            }

            // If this is a controller call and no propagation, we'll grab the current cache information and return that
            return this._cache.GetLatestProductVersions();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to get the latest version information. Propagate: {Propagate}", propagate);
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    public async Task<MitevexStatusCode> GetRemoteDownloadProgressAsync(Guid packageId, Func<InstallProgressDto?, Task> progressCallback)
    {
        try
        {
            Log.Verbose("RequestManager.GetRemoteDownloadProgressAsync was called. PackageId: {PackageId}", packageId);

            // We default to using the CYRETIX to handle package downloads going forward since it means CYRETIX might be able to eventually
            // provide a package to a client even if the system is disconnected from MITEVEX (provided this CYRETIX instance has it cached).
            // However, there will be rare cases when MITEVEX might need to provide the installation package (i.e. for the root CYRETIX instance
            // or first-time downloads of latest-version packages)
            
            // First check if we're already downloading the package
            if (PackageDownloadManager.IsDownloading(packageId, out var download))
            {
                download!.ProgressCallbacks.Add(progressCallback);
                return await download.DownloadTask; // Returns the MitevexStatusCode
            }

            // Determine CyretixController/MitevexController
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (repo.IsRoot)
            {
                // We cannot provide progress information for an item we aren't downloading...since that will
                // eventually end as a FileNotFound error. We will simply cut ties now with a more applicable result.
                return MitevexStatusCode.DownloadInProgressNotFound;
            }

            return await this._requests.GetRemoteDownloadProgressAsync(packageId, async installProgress =>
            {
                // MITEVEX will return "Success" when the download is at 100% but the install (and cache process) is still in progress on CYRETIX.
                // We'll manually return a 206 instead to indicate package is still being worked on.
                if (installProgress is { InstallState: InstallState.Complete or InstallState.Downloaded })
                {
                    installProgress.InstallState = InstallState.Installing;
                }

                await progressCallback(installProgress);
            }, this.RequestId, this.CallerMachineId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to get the remote download/install progress for PackageId: {PackageId}", packageId);
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }
    
    /// <summary>
    /// Gets an installation package for the given package ID. Package ID must be a product ID or product version ID and MUST NOT be a group version or group version report entry ID.
    /// </summary>
    /// <param name="packageId">The ID of the item to download (either a product ID or product version ID).</param>
    /// <param name="headerCallback">An optional callback hook to process headers before/while downloading is in progress.</param>
    /// <param name="buffersCallback">An optional callback hook to process the data stream while downloading is in progress.</param>
    /// <param name="progressCallback">An optional callback hook to track progress to be reported back to the caller.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information.</returns>
    public async Task<MitevexStatusCode> GetInstallationPackageAsync(Guid packageId, Action<Dictionary<string, string>>? headerCallback = null, Action<Memory<byte>>? buffersCallback = null, Func<InstallProgressDto?, Task>? progressCallback = null,
        bool allowAutomaticInstalls = true)
    {
        try
        {
            Log.Verbose("RequestManager.GetInstallationPackageAsync was called. PackageId: {PackageId}, AllowAutomaticInstalls: {AllowAutomaticInstalls}", packageId, allowAutomaticInstalls);

            // We default to using the CYRETIX to handle package downloads going forward since it means CYRETIX might be able to eventually
            // provide a package to a client even if the system is disconnected from MITEVEX (provided this CYRETIX instance has it cached).
            // However, there will be rare cases when MITEVEX might need to provide the installation package (i.e. for the root CYRETIX instance
            // or first-time downloads of latest-version packages)
            
            // First check if CYRETIX is already downloading the package
            if (PackageDownloadManager.IsDownloading(packageId, out var download))
            {
                Log.Verbose("The requested package is already being downloaded.");
                return MitevexStatusCode.DownloadAlreadyInProgress;
            }
            
            // Otherwise, set the current download to the one we're about to start and make sure there's not a race condition where
            // the current download has now been set (if so return "Already in progress")
            download = PackageDownloadManager.TryStartDownloading(packageId, headerCallback, buffersCallback, RequestId, CallerMachineId, this._provider, allowAutomaticInstalls);
            if (download == null)
            {
                Log.Verbose("The download could not be started. Another download operation for the package has already been started.");
                return MitevexStatusCode.DownloadAlreadyInProgress;
            }

            // Add the progress callback
            if (progressCallback != null)
            {
                download.ProgressCallbacks.Add(progressCallback);
            }

            // Return the status of the download (has to be awaited)
            return await download.DownloadTask;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to get the installation package for the given PackageId: {PackageId}", packageId);
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }

    /// <summary>
    /// Synchronizes the collected machine information with the server.
    /// </summary>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and a <see cref="BulkOperationStatusDto{MachineInformationDto}"/> with the sync status(es).</returns>
    public async Task<(BulkOperationStatusDto<MachineInformationDto>? SyncStatus, MitevexStatusCode Status)>
        CollectAndSynchronizeMachineInformationAsync(List<MachineInformationDto>? machineInformationOverride = null, bool propagate = false)
    {
        try
        {
            Log.Verbose("RequestManager.CollectAndSynchronizeMachineInformationAsync was called. MachineInformationOverrideList: {@MachineInformationOverrideList}, Propagate: {Propagate}", machineInformationOverride, propagate);

            // Determine whether this CYRETIX instance is configured
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX before it can synchronize machine information with the server.");
                return (null, MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent);
            }

            var machineInformation = machineInformationOverride ?? [];
            
            // Collect machine information from the local database if this call should be propagated or an override is
            // not provided
            if (propagate || machineInformationOverride == null)
            {
                // Get the machine information
                var (outOfSyncMachines, machineInfoStatus) = repo.GetOutOfSyncMachineInformation();
                if (machineInfoStatus.IsErrorCode())
                {
                    Log.Error("An error occurred while attempting to get out-of-sync machine information. Status: {Status}", machineInfoStatus);
                    return (null, machineInfoStatus);
                }
                
                // Add information to send to the server
                machineInformation.AddRange(outOfSyncMachines);
            }
            
            // We don't want to send duplicate information in the case that this client has no children
            // and this method was called with an machineInformationOverride. We want to ensure the local machine information
            // is up-to-date before bubbling up, so it's expected at times this will happen.
            machineInformation = machineInformation.Distinct().ToList();

            // If there is nothing to sync, return early
            if (machineInformation.Count == 0)
            {
                Log.Verbose("There is no machine information to sync.");
                return (new (), MitevexStatusCode.NothingToDo);
            }
            
            Log.Verbose("Collected the following machine information to sync: CollectedMachineInformation: {@CollectedMachineInformation}", machineInformation);
            
            // Sync the collected entries with the server
            var (syncStatuses, syncStatus) = await this._requests.SynchronizeCollectedMachineInformationAsync(machineInformation, propagate, RequestId, CallerMachineId);
            if (syncStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to synchronize the collected machine information with the server.");
                return (null, syncStatus);
            }

            // Flag those with successful syncs 
            var setSuccessList = syncStatuses
                .Where(s => s.Status.IsSuccessStatusCode())
                .Select(s => s.Item.MachineId!.Value);
            repo.FlagMachinesSyncedWithServer(setSuccessList);
            
            // When propagating, any statuses returned from MITEVEX will be for the corresponding direct child exactly. Locally, each of those could
            // be a bulk operation (requiring a collection of responses), hence BulkOperationStatusDto where 1 sync operation might contain 10 individual statuses
            // (or whatever the direct child CYRETIX returned).
            Log.Verbose("Successfully collected and synchronized machine information with the server. SyncStatuses: {@SyncStatuses}", syncStatuses);
            return (syncStatuses, syncStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to synchronize the collected machine information with the server. MachineInformationOverrideList: {MachineInformationOverrideList}", machineInformationOverride);
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Synchronizes the collected machine sync times with the server.
    /// </summary>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and a <see cref="BulkOperationStatusDto{MachineSyncTimeDto}"/> with the sync status(es).</returns>
    public async Task<(BulkOperationStatusDto<MachineSyncTimeDto>? SyncStatus, MitevexStatusCode Status)>
        SynchronizeMachineSyncTimesAsync(bool propagate = false)
    {
        try
        {
            Log.Verbose("RequestManager.SynchronizeMachineSyncTimesAsync was called. Propagate: {Propagate}", propagate);

            // Determine whether this CYRETIX instance is configured
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX before it can synchronize machine sync times with the server.");
                return (null, MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent);
            }
            
            // Collect machine sync times from the local database
            var machineSyncTimes = new List<MachineSyncTimeDto>();
            var (outOfSyncTimes, machineSyncTimeStatus) = repo.GetOutOfSyncMachineSyncTimes();
            if (machineSyncTimeStatus.IsErrorCode())
            {
                return (null, machineSyncTimeStatus);
            }
            
            // Add information to send to the server
            machineSyncTimes.AddRange(outOfSyncTimes);

            // If there is nothing to sync, return early
            if (machineSyncTimes.Count == 0)
            {
                Log.Verbose("There are no machine sync times to sync.");
                return (new (), MitevexStatusCode.NothingToDo);
            }
            
            Log.Verbose("Collected the following machine sync times to sync: CollectedMachineSyncTimes: {@CollectedMachineSyncTimes}", machineSyncTimes);
            
            // Sync the collected entries with the server
            var (syncStatuses, syncStatus) = await this._requests.SynchronizeMachineSyncTimesAsync(machineSyncTimes, propagate, RequestId, CallerMachineId);
            if (syncStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to synchronize the collected machine sync times with the server.");
                return (null, syncStatus);
            }
            
            // Flag those with successful syncs
            var setSuccessList = syncStatuses
                .Where(s => s.Status.IsSuccessStatusCode())
                .Select(s => s.Item.MachineId);
            repo.FlagMachineSyncTimesSyncedWithServer(setSuccessList);
            
            // When propagating, any statuses returned from MITEVEX will be for the corresponding direct child exactly. Locally, each of those could
            // be a bulk operation (requiring a collection of responses), hence BulkOperationStatusDto where 1 sync operation might contain 10 individual statuses
            // (or whatever the direct child CYRETIX returned).
            Log.Verbose("Successfully collected and synchronized machine sync times with the server. SyncStatuses: {@SyncStatuses}", syncStatuses);
            return (syncStatuses, syncStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to synchronize the collected machine sync times with the server.");
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Synchronizes the collected product installation history with the server.
    /// </summary>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and a <see cref="BulkOperationStatusDto{MachineProductInstallationHistoryDto}"/> with the sync status(es).</returns>
    public async Task<(BulkOperationStatusDto<MachineProductInstallationHistoryDto>? SyncStatus, MitevexStatusCode Status)>
        SynchronizeInstallationHistoryAsync(bool propagate = false)
    {
        try
        {
            Log.Verbose("RequestManager.SynchronizeInstallationHistoryAsync was called. Propagate: {Propagate}", propagate);
            
            // Determine whether this CYRETIX instance is configured
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX before it can synchronize machine information with the server.");
                return (null, MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent);
            }
            
            // Collect product installation history from the local database
            var machineProductInstallationHistories = new List<MachineProductInstallationHistoryDto>();
            var (outOfSyncHistories, outOfSyncHistoriesStatus) = repo.GetOutOfSyncInstallationHistories();
            if (outOfSyncHistoriesStatus.IsErrorCode())
            {
                return (null, outOfSyncHistoriesStatus);
            }
            
            // Add information to send to the server
            machineProductInstallationHistories.AddRange(outOfSyncHistories);

            // If there is nothing to sync, return early
            if (machineProductInstallationHistories.Count == 0)
            {
                Log.Verbose("There are no installation history records to sync.");
                return (new (), MitevexStatusCode.NothingToDo);
            }
            
            Log.Verbose("Collected the following installation history records to sync: CollectedInstallationHistories: {@CollectedInstallationHistories}", machineProductInstallationHistories);
            
            // Sync the collected entries with the server
            var (syncStatuses, syncStatus) = await this._requests.SynchronizeInstallationHistoriesAsync(machineProductInstallationHistories, propagate, RequestId, CallerMachineId);
            if (syncStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to synchronize the collected installation history records with the server.");
                return (null, syncStatus);
            }

            foreach (var syncSet in syncStatuses!)
            {
                // When propagating, these statuses correspond to what the direct child CYRETIX returned, not necessarily MITEVEX.
                // I.e. if MITEVEX was unable to sync the array of entries with one of it's children, it will send a status
                // for that specific item up the chain (until it gets to the local CYRETIX).
                if (syncSet.Status.IsErrorCode())
                {
                    Log.Error("An installation history record failed to synchronize with the server. InstallationHistory: {InstallationHistory}, Status: {Status}", syncSet.Item, syncSet.Status);
                    continue;
                }
                
                // Mark history locally as synced
                repo.UpsertInstallationHistory(syncSet.Item, true);
            }
            
            // When propagating, any statuses returned from MITEVEX will be for the corresponding direct child exactly. Locally, each of those could
            // be a bulk operation (requiring a collection of responses), hence BulkOperationStatusDto where 1 sync operation might contain 10 individual statuses
            // (or whatever the direct child CYRETIX returned).
            Log.Verbose("Successfully collected and synchronized installation histories with the server. SyncStatuses: {@SyncStatuses}", syncStatuses);
            return (syncStatuses, syncStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to synchronize the collected installation history records with the server.");
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Synchronizes the collected product application data with the server.
    /// </summary>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and a <see cref="BulkOperationStatusDto{ProductApplicationDataDto}"/> with the sync status(es).</returns>
    public async Task<(BulkOperationStatusDto<ProductApplicationDataDto>? SyncStatus, MitevexStatusCode Status)>
        SynchronizeProductApplicationDataAsync(bool propagate = false)
    {
        try
        {
            Log.Verbose("RequestManager.SynchronizeProductApplicationDataAsync was called. Propagate: {Propagate}", propagate);
            
            // Determine whether this CYRETIX instance is configured
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be a child of another instance or registered with MITEVEX before it can synchronize application data with the server.");
                return (null, MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent);
            }
            
            // Collect application data from the local database
            var productApplicationData = new List<ProductApplicationDataDto>();
            var (outOfSyncAppData, outOfSyncAppDataStatus) = repo.GetOutOfSyncProductAppData();
            if (outOfSyncAppDataStatus.IsErrorCode())
            {
                return (null, outOfSyncAppDataStatus);
            }
            
            // Add information to send to the server
            productApplicationData.AddRange(outOfSyncAppData);

            // If there is nothing to sync, return early
            if (productApplicationData.Count == 0)
            {
                Log.Verbose("There are no application data records to sync.");
                return (new (), MitevexStatusCode.NothingToDo);
            }
            
            // Sync the collected entries with the server
            var (syncStatuses, syncStatus) = await this._requests.SynchronizeProductApplicationDataAsync(productApplicationData, propagate, RequestId, CallerMachineId);
            if (syncStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to synchronize the collected application data records with the server.");
                return (null, syncStatus);
            }

            foreach (var syncSet in syncStatuses!)
            {
                // When propagating, these statuses correspond to what the direct child CYRETIX returned, not necessarily MITEVEX.
                // I.e. if MITEVEX was unable to sync the array of entries with one of it's children, it will send a status
                // for that specific item up the chain (until it gets to the local CYRETIX).
                if (syncSet.Status.IsErrorCode())
                {
                    Log.Error("An application data record failed to synchronize with the server. Status: {Status}", syncSet.Status);
                    continue;
                }
                
                // Mark history locally as synced
                repo.FlagProductAppDataAsSynced(syncSet.Item);
            }
            
            // Delete excess application data
            repo.DeleteOldProductAppData();
            
            // When propagating, any statuses returned from MITEVEX will be for the corresponding direct child exactly. Locally, each of those could
            // be a bulk operation (requiring a collection of responses), hence BulkOperationStatusDto where 1 sync operation might contain 10 individual statuses
            // (or whatever the direct child CYRETIX returned).
            Log.Verbose("Successfully collected and synchronized application data records with the server.");
            return (syncStatuses, syncStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to synchronize the collected application data records with the server.");
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }
    
    /// <summary>
    /// Uploads inactive log files to MITEVEX.
    /// </summary>
    /// <param name="propagate">Whether this call should be propagated down to child instances
    /// if there are any.</param>
    /// <returns>A <see cref="ValueTuple"/> containing the response information and a <see cref="BulkOperationStatusDto{String}"/> describing
    /// each log file uploaded and it's corresponding status code.</returns>
    /// <remarks>
    /// This method will: upload inactive log files to MITEVEX. After uploading a log file, CYRETIX will delete the file on the local machine.
    /// </remarks>
    public async Task<(BulkOperationStatusDto<string>? Statuses, MitevexStatusCode Status)> UploadInactiveLogFiles(bool propagate = false)
    {
        try
        {
            Log.Verbose("RequestManager.UploadInactiveLogFiles was called. Propagate: {Propagate}", propagate);

            // Determine whether this CYRETIX instance is configured
            var repo = this._provider.GetRequiredService<ICyretixRepository>();
            if (!repo.IsConfigured)
            {
                Log.Verbose("This instance of CYRETIX must be configured before it can upload logs.");
                return (null, MitevexStatusCode.CyretixNotConfigured);
            }

            // Make sure the log directory exists
            var logDir = new DirectoryInfo(CyretixConstants.AppData.Logs.Directory);
            if (!logDir.Exists)
            {
                Log.Verbose("The log directory does not exist. There are no logs to upload.");
                return (new BulkOperationStatusDto<string>(), MitevexStatusCode.NothingToDo);
            }
            
            // Move any (inactive) JSON log files to the Upload directory
            var uploadDir = new DirectoryInfo(CyretixConstants.AppData.Logs.Upload.Directory);
            if (!uploadDir.Exists)
            {
                uploadDir.Create();
            }
            var logFiles = logDir.EnumerateFiles("*.json", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false
            });
            foreach (var logFile in logFiles.Where(log => !log.Name.Contains(DateTime.Now.ToString("yyyyMMdd")))) // today's file is still written (on Linux it can be moved while open)
            {
                var newFilePath = Path.Combine(uploadDir.FullName, logFile.Name);
                try
                {
                    logFile.MoveTo(newFilePath, true);
                }
                catch (Exception e)
                {
                    // We don't want to capture every exception given this runs in the background
                    Log.Debug(e,
                        "A log file could not be moved to the upload directory. Another attempt will be made in the next iteration. LogFileName: {LogFileName}",
                        logFile.Name);
                }
            }

            // Collect any JSON log files to upload in the upload directory
            logFiles = uploadDir.EnumerateFiles("*.json", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false
            });
            if (!logFiles.Any())
            {
                Log.Verbose("There are no logs to upload.");
                return (new BulkOperationStatusDto<string>(), MitevexStatusCode.NothingToDo);
            }
            
            // Attempt to upload
            Log.Debug("Uploading logs to the server...");
            var (statuses, overallStatus) = await this._requests.UploadLogsAsync(logFiles.Select(log => log.FullName), (Guid)repo.MachineId!, propagate, RequestId, CallerMachineId);
            if (overallStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to upload the inactive log files to the server");
                return (null, overallStatus);
            }
            
            // Remove the uploaded log files locally
            foreach (var status in statuses!)
            {
                if (!status.Status.IsSuccessStatusCode())
                {
                    continue;
                }

                try
                {
                    File.Delete(status.Item);
                }
                catch (Exception e)
                {
                    Log.Error(e, "The log file {LogFile} was successfully uploaded to MITEVEX but could not be deleted locally.", status.Item);
                }
            }
            
            Log.Verbose("Successfully uploaded log files to the server.");
            return (statuses, overallStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to upload the inactive log files");
            return (null, MitevexStatusCode.CYRETIXCaughtException);
        }
    }

    /// <summary>
    /// Sends a message to MITEVEX instructing all CYRETIX instances to perform a configuration reset, perform a factory reset, or to stop working.
    /// </summary>
    /// <param name="options">Options on how the reset should be performed (factory reset or just config reset with optional machine info sync).</param>
    /// <param name="requireUpload">Whether to require that pending synchronizations are successful. The default is true since the caller generally
    /// wants to maintain product installation history. For pending sync operations that failed, they will remain in the instance's database and
    /// will be uploaded when it regains communication.</param>
    /// <returns>An <see cref="MitevexStatusCode"/>.</returns>
    public async Task<MitevexStatusCode> ResetCyretixAsync(CyretixResetOptions options, bool requireUpload = true)
    {
        try
        {
            Log.Verbose("RequestManager.ResetCyretixAsync was called. ResetOptions: {@ResetOptions}", options);
            
            // === Step 1: Sync Data If/As Requested ===
            var overallStatus = MitevexStatusCode.Success;

            var repo = this._provider.GetRequiredService<ICyretixRepository>();

            // We'll continue on error, but the overall status will still be returned. Meaning: we can still try to
            // forget about relations/products, regardless of whether we could sync the current data to the server.
            var (installHistories, installHistoriesStatus) = await SynchronizeInstallationHistoryAsync();
            if (installHistoriesStatus != MitevexStatusCode.Unauthorized && installHistoriesStatus != MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent)
            {
                // Check the overall status for issues
                if (requireUpload)
                {
                    if (installHistoriesStatus.IsErrorCode())
                    {
                        overallStatus = installHistoriesStatus;
                    }
                    else if (installHistories != null)
                    {
                        foreach (var history in installHistories)
                        {
                            if (history.Status.IsErrorCode())
                                overallStatus = history.Status;
                        }
                    }

                    if (overallStatus.IsErrorCode())
                        return overallStatus;
                }

                if (options.HasFlag(CyretixResetOptions.Products))
                {
                    var (appData, appDataStatus) = await SynchronizeProductApplicationDataAsync();

                    // Check the overall status for issues
                    if (requireUpload)
                    {
                        if (appDataStatus.IsErrorCode())
                        {
                            overallStatus = appDataStatus;
                        }
                        else if (appData != null)
                        {
                            foreach (var data in appData)
                            {
                                if (data.Status.IsErrorCode())
                                    overallStatus = data.Status;
                            }
                        }

                        if (overallStatus.IsErrorCode())
                            return overallStatus;
                    }
                }
            }


            // === Step 2: Reset Configuration ===
            if (options.HasFlag(CyretixResetOptions.Config))
            {
                // CYRETIX Configuration
                var status = this._cyretixManager.ResetConfiguration();
                if (status.IsErrorCode())
                {
                    overallStatus = status;
                }

                // Auth tokens
                var requests = this._provider.GetRequiredService<ICyretixMitevexRequests>();
                status = requests.ResetAuthTokens();
                if (status.IsErrorCode())
                {
                    overallStatus = status;
                }

                // Upstream CYRETIX
                var endpointManager = this._provider.GetRequiredService<MitevexEndpointManager>();
                endpointManager.SetCyretixParentUri(null);
            }

            // === Step 3: Reset Products ===
            if (options.HasFlag(CyretixResetOptions.Products))
            {
                var status = repo.ResetProducts();
                if (status.IsErrorCode())
                {
                    overallStatus = status;
                }
            }
            else
            {
                // In this scenario we're keeping products, but registering them again since - technically - this is a new
                // session
                var status = this._cache.Reset();
                if (status.IsErrorCode())
                {
                    overallStatus = status;
                }

                if (options.HasFlag(CyretixResetOptions.Licenses))
                {
                    status = repo.ResetProductLicenses();
                    if (status.IsErrorCode())
                    {
                        overallStatus = status;
                    }
                }
            }

            return overallStatus;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An unknown error occurred while attempting to perform an CYRETIX reset.");
            return MitevexStatusCode.CYRETIXCaughtException;
        }
    }

    #endregion
}
