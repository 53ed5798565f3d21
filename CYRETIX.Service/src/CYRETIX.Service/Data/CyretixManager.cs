/*
 * Sits between callers and the CYRETIX data layer, turning each request into calls on
 * ICyretixRepository, CacheManager or PackageInstallManager and returning a result paired with a
 * MitevexStatusCode. The repository is fetched from the service provider on every call, while
 * AppConfig and CacheManager are fetched once at construction. The bulk sync methods record a
 * status per item in a BulkOperationStatusDto while the call as a whole reports 200. Every method
 * except CleanupAndRestartAfter catches any exception, logs it and returns Status600UnknownError,
 * with null in place of the result.
 */
using MITEVEX.Common;
using MITEVEX.Common.Models;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Interop.Interfaces;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Http;
using CYRETIX.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using MITEVEX.Common.Authentication;

namespace CYRETIX.Service.Data;

/// <summary>
/// Holds no mutable state of its own beyond the three references set in the constructor.
/// </summary>
public class CyretixManager
{
    /// <summary>
    /// Kept so ICyretixRepository and ICyretixMitevexRequests can be resolved inside each method
    /// rather than held for the object's lifetime.
    /// </summary>
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Read only by GetCyretixState, for the MITEVEX URL it reports.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Serves the latest product versions to GetCyretixState and GetLatestVersion.
    /// </summary>
    private readonly CacheManager _cache;

    #region Constructors

    /// <summary>
    /// GetRequiredService throws if AppConfig or CacheManager is not registered, so construction
    /// fails before any method can run without them.
    /// </summary>
    public CyretixManager(IServiceProvider provider)
    {
        Log.Verbose("Initializing CyretixManager class.");

        _provider = provider;
        _config = _provider.GetRequiredService<AppConfig>();
        _cache = _provider.GetRequiredService<CacheManager>();
    }

    #endregion
    #region Method Behavior

    /// <summary>
    /// Children without a MachineId are logged and left out of the result, so the returned status
    /// set can hold fewer entries than the input. For example, three children of which one lacks a
    /// MachineId give two statuses.
    /// </summary>
    public (BulkOperationStatusDto<MachineInformationDto>, MitevexStatusCode) SyncChildMachineInformation(IEnumerable<MachineInformationDto> childMachineInfoList)
    {
        try
        {
            Log.Verbose("CyretixManager.SyncChildMachineInformation was called. ChildMachineInfoList: {@ChildMachineInfoList}", childMachineInfoList);

            var statuses = new BulkOperationStatusDto<MachineInformationDto>();
            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            foreach (var childInfo in childMachineInfoList)
            {
                // Only children that already carry a MachineId are written.
                if (!childInfo.MachineId.HasValue)
                {
                    Log.Warning("Detected a child which is not registered with an CYRETIX parent. ChildMachineInformation: {@ChildMachineInformation}", childInfo);

                    continue;
                }

                // Only the status half of the repository's tuple is kept; the upserted record
                // itself is not returned to the caller.
                var upsertStatus = cyretixRepository.UpsertMachineInformation(childInfo).Item2;

                statuses.Add(childInfo, upsertStatus);
            }

            Log.Verbose("Processed incoming child machine information.");

            // Status200Ok describes the whole batch; per-child failures are visible only in the
            // entries of statuses.
            return (statuses, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to upsert the given child machine information. ChildMachineInfoList: {@ChildMachineInfoList}", childMachineInfoList);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Every sync time in the input gets one status entry, whatever the repository reports for it.
    /// </summary>
    public (BulkOperationStatusDto<MachineSyncTimeDto>, MitevexStatusCode) SyncMachineSyncTimes(IEnumerable<MachineSyncTimeDto> machineSyncTimes)
    {
        try
        {
            Log.Verbose("CyretixManager.SyncMachineSyncTimes was called. MachineSyncTimes: {@MachineSyncTimes}", machineSyncTimes);

            var statuses = new BulkOperationStatusDto<MachineSyncTimeDto>();
            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            foreach (var syncTime in machineSyncTimes)
            {
                // SetMachineSyncTime returns a bare status, which is recorded as is.
                var upsertStatus = cyretixRepository.SetMachineSyncTime(syncTime);

                statuses.Add(syncTime, upsertStatus);
            }

            Log.Verbose("Processed incoming machine sync times.");

            return (statuses, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to upsert the given machine sync times. MachineSyncTimes: {@MachineSyncTimes}", machineSyncTimes);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Each history record is upserted one at a time and its status recorded against that record.
    /// </summary>
    public (BulkOperationStatusDto<MachineProductInstallationHistoryDto>, MitevexStatusCode) SyncInstallationHistories(IEnumerable<MachineProductInstallationHistoryDto> installationHistories)
    {
        try
        {
            Log.Verbose("CyretixManager.SyncInstallationHistories was called. InstallationHistories: {@InstallationHistories}", installationHistories);

            var statuses = new BulkOperationStatusDto<MachineProductInstallationHistoryDto>();
            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            foreach (var installHistory in installationHistories)
            {
                // The second argument is passed as false for every record in this batch.
                var upsertStatus = cyretixRepository.UpsertInstallationHistory(installHistory, false);

                statuses.Add(installHistory, upsertStatus);
            }

            Log.Verbose("Processed incoming installation history records.");

            return (statuses, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to upsert the given installation history records. InstallationHistories: {@InstallationHistories}", installationHistories);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Works like the other bulk sync methods: one upsert and one status entry per application data
    /// record.
    /// </summary>
    public (BulkOperationStatusDto<ProductApplicationDataDto>, MitevexStatusCode) SyncProductApplicationData(IEnumerable<ProductApplicationDataDto> productAppData)
    {
        try
        {
            Log.Verbose("CyretixManager.SyncProductApplicationData was called. ProductAppData: {@ProductAppData}", productAppData);

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();
            var statuses = new BulkOperationStatusDto<ProductApplicationDataDto>();

            foreach (var dataRecord in productAppData)
            {
                var upsertStatus = cyretixRepository.UpsertProductApplicationData(dataRecord);

                statuses.Add(dataRecord, upsertStatus);
            }

            Log.Verbose("Processed incoming application data records.");

            return (statuses, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            // Unlike the sibling sync methods, the failing input is not written into this log
            // entry.
            Log.Error(exception, "An unknown error occurred while attempting to upsert the given application data records.");

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// A null or empty list returns an empty status set with Status260NoLogsToSubmit instead of
    /// 200. Otherwise each non-empty file gets its own status while the call reports 200 overall.
    /// </summary>
    public async Task<(BulkOperationStatusDto<string>, MitevexStatusCode)> SaveLogsAsync(List<IFormFile> files)
    {
        try
        {
            Log.Verbose("CyretixManager.SaveLogsAsync was called.");

            // Empty input is answered before any disk access.
            if (files == null || files.Count == 0)
            {
                Log.Verbose("No files were provided.");

                return (new BulkOperationStatusDto<string>(), MitevexStatusCode.Status260NoLogsToSubmit);
            }

            var uploadStatuses = new BulkOperationStatusDto<string>();

            foreach (var file in files)
            {
                // Zero-length uploads are passed over and get no status entry.
                if (file.Length <= 0)
                {
                    continue;
                }

                try
                {
                    // Path.GetFileName reduces the uploaded name to its last segment, so a name
                    // such as "a/b/c.log" is saved as "c.log" inside the logs directory.
                    var savePath = Path.Combine(CyretixConstants.AppData.Logs.Directory, Path.GetFileName(file.FileName)).EnsureUnusedFilePath();

                    // FileMode.CreateNew throws if the path already exists; that exception is
                    // caught below and the file is recorded as Status600UnknownError.
                    using var fileStream = new FileStream(savePath, FileMode.CreateNew);
                    await file.CopyToAsync(fileStream);

                    // The bytes written are compared with the upload's declared length; a
                    // mismatch, such as 1000 declared against 900 written, records the file as
                    // Status600UnknownError.
                    if (fileStream.Length != file.Length)
                    {
                        uploadStatuses.Add(file.FileName, MitevexStatusCode.Status600UnknownError);

                        continue;
                    }

                    uploadStatuses.Add(file.FileName, MitevexStatusCode.Status200Ok);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "An error occurred while attempting to save the log file to disk.");

                    uploadStatuses.Add(file.FileName, MitevexStatusCode.Status600UnknownError);
                }
            }

            Log.Verbose("Processed incoming log files.");

            // The overall code stays 200 even when every file failed, so callers must read the
            // per-file entries.
            return (uploadStatuses, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to save the log files to disk.");

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Gathers repository flags and identifiers, the registered entities and the cached product
    /// versions into one snapshot.
    /// </summary>
    public (CyretixStateDto, MitevexStatusCode) GetCyretixState()
    {
        try
        {
            Log.Verbose("CyretixManager.GetCyretixState was called.");

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();
            var cyretixMitevex = _provider.GetRequiredService<ICyretixMitevexRequests>();

            var (entities, statusCode) = cyretixRepository.GetEntities();

            // A failure here is only logged; the state is still built, with an empty entity list
            // in its place.
            if (statusCode.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to get the entities registered with the machine. Status: {Status}", statusCode);
            }

            (var cachedVersions, statusCode) = _cache.GetLatestProductVersions(mustBeDownloaded: false);

            if (statusCode.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to get the latest product versions in the cache. Status: {Status}", statusCode);
            }

            // The null-coalescing defaults mean the entity and version lists are never null in the
            // returned state, even when the lookups above failed.
            var state = new CyretixStateDto
            {
                MitevexUrl = _config.Http.MitevexUrl,
                MachineId = cyretixRepository.MachineId,
                CyretixRole = cyretixRepository.CyretixRole,
                CyretixParentUrl = cyretixRepository.CyretixParentUrl,
                LastSyncDateTimeUtc = cyretixRepository.LocalMachineInfo?.LastSyncDateTimeUtc,
                RegisteredEntities = entities ?? Array.Empty<EntityDto>(),
                IsInitialized = cyretixRepository.IsInitialized,
                IsRegistered = cyretixRepository.IsRegistered,
                IsParent = cyretixRepository.IsParent,
                HasParent = cyretixRepository.HasParent,
                IsConfigured = cyretixRepository.IsConfigured,
                ProductVersions = cachedVersions ?? Array.Empty<ProductVersionDto>(),
                ConnectionCode = cyretixRepository.ConnectionCode
            };

            // Status200Ok is returned even if one or both lookups reported an error code.
            return (state, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to get the current state of the CYRETIX Service.");

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// The repository's own status is passed straight through; only exceptions are mapped to
    /// Status600UnknownError.
    /// </summary>
    public MitevexStatusCode ResetConfiguration()
    {
        try
        {
            Log.Verbose("CyretixManager.ResetConfiguration was called.");

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            return cyretixRepository.ResetConfiguration();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to reset the app configuration.");

            return MitevexStatusCode.Status600UnknownError;
        }
    }

    /// <summary>
    /// Returns the version of the latest cached product version's install package for the given
    /// product.
    /// </summary>
    public (Version, MitevexStatusCode) GetLatestVersion(int productId)
    {
        try
        {
            Log.Verbose("CyretixManager.GetLatestVersion was called. ProductId: {ProductId}", productId);

            (var latestProductVersion, var statusCode) = _cache.GetLatestProductVersion(productId, false, true);

            if (statusCode.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to get the latest product versions from the cache. Status: {Status}", statusCode);

                return (null, statusCode);
            }

            // A cached product version without an install package yields a null version.
            var version = latestProductVersion.InstallPackage?.Version;

            // A null version is reported as Status204NoContent rather than as an error, so callers
            // should check the code before using the version.
            return (version, version == null ? MitevexStatusCode.Status204NoContent : MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to determine the latest version for the given product. ProductId: {ProductId}", productId);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Validates the request, starts the install through PackageInstallManager and then waits in
    /// one of three ways. With SuppressAppExitNotification set it awaits the whole install. When
    /// the calling product is the one being installed it polls, returning early once the installer
    /// asks for the app to exit. Otherwise it blocks on the install task's result.
    /// </summary>
    public async Task<MitevexStatusCode> InstallUpdateAsync(int callingProductId, InstallRequestDto installRequest, Func<InstallProgressDto, Task> progressCallback)
    {
        try
        { 
            Log.Verbose("CyretixManager.InstallUpdateAsync was called. CallingProductId: {CallingProductId}, InstallRequest: {@InstallRequest}", callingProductId, installRequest);

            // Requests without an install package are rejected with Status607InvalidParameters
            // before any install work starts.
            if (installRequest.InstallPackage == null)
            {
                Log.Error("The install request must contain an install package to be installed.");

                return MitevexStatusCode.Status607InvalidParameters;
            }

            (var installManager, var statusCode) = PackageInstallManager.StartInstalling(installRequest, _provider);

            // A failure to start is returned unchanged and no callback is registered.
            if (statusCode.IsErrorCode())
            {
                return statusCode;
            }

            // The callback is added after StartInstalling has returned, so it receives only
            // progress reported from this point on.
            if (progressCallback != null)
            {
                installManager.ProgressCallbacks.Add(progressCallback);
            }

            // Awaiting here returns the install's final status and never Status172ReadyToInstall.
            if (installRequest.SuppressAppExitNotification)
            {
                return await installManager.InstallTask;
            }
            else if (callingProductId == installRequest.ProductId)
            {
                // Checks every 250 milliseconds, so at most four times a second; a NotifyAppExit
                // change is seen up to about a quarter second after it happens.
                while (!installManager.InstallTask.IsCompleted)
                {
                    if (installManager.NotifyAppExit)
                    {
                        // The install task is still running at this point; the caller receives
                        // Status172ReadyToInstall while installation continues in the background.
                        return MitevexStatusCode.Status172ReadyToInstall;
                    }

                    await Task.Delay(250);
                }
            }

            // Reached after the polling loop ends on completion, or straight away when the calling
            // product differs from the one being installed; in that case Result blocks this thread
            // until the install finishes.
            return installManager.InstallTask.Result;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to install the package associated with the given product version.");

            return MitevexStatusCode.Status600UnknownError;
        }
    }

    /// <summary>
    /// Upserts the product, then reads it back so the caller receives the stored record rather than
    /// its own input.
    /// </summary>
    public (ProductDto, MitevexStatusCode) StoreProduct(ProductDto product)
    {
        try
        {
            Log.Verbose("CyretixManager.StoreProduct was called. Product: {@Product}", product);

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();
            var storeStatus = cyretixRepository.UpsertProduct(product);

            if (storeStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to ensure that the product is up-to-date in the database. Product: {@Product}, Status: {Status}", product, storeStatus);

                return (null, storeStatus);
            }

            // The read-back's status becomes the method's status, so a failed read after a
            // successful upsert is still reported.
            return cyretixRepository.GetProduct(product.ProductId);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to ensure that the product is up-to-date in the database. Product: {@Product}", product);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Answers with a status code only; the product record found is discarded.
    /// </summary>
    public MitevexStatusCode HasProduct(int productId)
    {
        try
        {
            Log.Verbose("CyretixManager.HasProduct was called. ProductId: {ProductId}", productId);

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            var (_, storeStatus) = cyretixRepository.GetProduct(productId);

            // A missing product is turned into Status204NoContent so it is not treated as an
            // error; any other status, success or failure, is returned unchanged.
            if (storeStatus == MitevexStatusCode.Status404NotFound)
            {
                return MitevexStatusCode.Status204NoContent;
            }

            return storeStatus;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to check if the database contains the product with ProductId: {ProductId}", productId);

            return MitevexStatusCode.Status600UnknownError;
        }
    }

    /// <summary>
    /// Records the installed version of a product and returns the repository's status.
    /// </summary>
    public MitevexStatusCode SetLocalVersion(int productId, Version version)
    {
        try
        {
            Log.Verbose("CyretixManager.SetLocalVersion was called. ProductId: {ProductId}, Version: {Version}", productId, version);

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();
            var storeStatus = cyretixRepository.SetProductLocalVersion(productId, version);

            if (storeStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to set the installed version of the product with ProductId: {ProductId} to Version: {Version}. Status: {Status}", productId, version, storeStatus);
            }

            // Error codes are logged above but returned as they are, not replaced.
            return storeStatus;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to set the installed version of the specified product.");

            return MitevexStatusCode.Status600UnknownError;
        }
    }

    /// <summary>
    /// Upserts package information and returns the stored record read back by PackageId.
    /// </summary>
    public (InstallPackageInformationDto, MitevexStatusCode) StorePackageInfo(InstallPackageInformationDto packageInfo)
    {
        try
        {
            Log.Verbose("CyretixManager.StorePackageInfo was called. PackageInfo: {@PackageInfo}", packageInfo);

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();
            var storeStatus = cyretixRepository.UpsertInstallPackageInformation(packageInfo);

            if (storeStatus.IsErrorCode())
            {
                Log.Error("An error occurred while attempting to ensure that the package is up-to-date in the database. PackageInfo: {@PackageInfo}, Status: {Status}", packageInfo, storeStatus);

                // Any repository error is reported as Status608DatabaseUpdateFailed, not as the
                // repository's own code.
                return (null, MitevexStatusCode.Status608DatabaseUpdateFailed);
            }

            // The read-back's status and record are returned directly.
            return cyretixRepository.GetInstallPackageInformation(packageInfo.PackageId);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to ensure that the package is up-to-date in the database. PackageInfo: {@PackageInfo}", packageInfo);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }

    /// <summary>
    /// Stores each product version, then replaces the license, validation map, management rule and
    /// license extension sets with the ones built from the whole input, and attaches the stored
    /// sets to the read-back versions. The input is enumerated again for each set, so it must be
    /// re-enumerable.
    /// </summary>
    public (IEnumerable<ProductVersionDto>, MitevexStatusCode) StoreProductVersions(IEnumerable<ProductVersionDto> productVersions)
    {
        try
        {
            Log.Verbose("CyretixManager.StoreProductVersions was called. ProductVersion: {@ProductVersion}", productVersions);

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();
            var finalProductVersions = new List<ProductVersionDto>();

            foreach (var productVersion in productVersions)
            {
                // The upsert status is not checked; the read-back below decides whether the
                // version appears in the output.
                cyretixRepository.UpsertProductVersion(productVersion);

                // Product must be non-null for every input version, since its ProductId is read
                // here and its IsManageable below.
                var productId = productVersion.Product.ProductId;
                ProductVersionDto finalProductVersion;
                MitevexStatusCode statusCode;

                // Default to latest version if there is no built install package 
                if (productVersion.InstallPackage == null)
                {
                    (var product, statusCode) = cyretixRepository.GetProduct(productId);

                    // A version whose read-back fails is left out of the result without a status,
                    // so the output can be shorter than the input.
                    if (statusCode.IsErrorCode())
                    {
                        continue;
                    }

                    // Built from the product alone, without a package.
                    finalProductVersion = new ProductVersionDto(product);
                }
                else
                {
                    (finalProductVersion, statusCode) = cyretixRepository.GetProductVersion(productId, productVersion.InstallPackage.PackageId);

                    if (statusCode.IsErrorCode())
                    {
                        continue;
                    }
                }

                finalProductVersions.Add(finalProductVersion);
            }

            // All input licenses are gathered and handed to the repository as one set, then
            // replaced by what the repository returns, or an empty array if that is null.
            var finalLicenses = productVersions.SelectMany(pv => pv.ProductLicenses);
            cyretixRepository.SetProductLicenses(finalLicenses);
            // From here on the stored licenses, not the input ones, are what get attached to the
            // returned versions.
            finalLicenses = cyretixRepository.GetProductLicenses().Item1 ?? Array.Empty<ProductLicenseDto>();

            var finalValidationMaps = productVersions.Where(pv => pv.LicenseValidationMap != null).Select(pv => pv.LicenseValidationMap!);
            cyretixRepository.SetLicenseValidationMaps(finalValidationMaps);
            finalValidationMaps = cyretixRepository.GetLicenseValidationMaps().Item1 ?? Array.Empty<LicenseValidationMapDto>();

            // Management rules are taken only from products marked IsManageable; rules on other
            // products are not passed to SetManagementRules.
            var finalManagementRules = productVersions.Where(pv => pv.Product.IsManageable).SelectMany(pv => pv.ManagementRules);
            cyretixRepository.SetManagementRules(finalManagementRules);
            finalManagementRules = cyretixRepository.GetManagementRules().Item1 ?? Array.Empty<ProductVersionManagementDto>();

            var finalLicenseExtensions = productVersions.SelectMany(pv => pv.LicenseExtensions);
            cyretixRepository.SetProductLicenseExtensions(finalLicenseExtensions);
            finalLicenseExtensions = cyretixRepository.GetProductLicenseExtensions().Item1 ?? Array.Empty<ProductLicenseExtensionDto>();

            // Each returned version is given the stored records that match its ProductId, so two
            // versions of one product receive the same licenses, rules and extensions.
            foreach (var fpv in finalProductVersions)
            {
                var productId = fpv.Product.ProductId;

                // These Where filters are lazy LINQ queries, evaluated when the caller enumerates
                // them.
                fpv.ProductLicenses = finalLicenses.Where(pl => pl.ProductId == productId);
                // Only the first validation map with a matching ProductId is attached.
                fpv.LicenseValidationMap = finalValidationMaps.FirstOrDefault(lvm => lvm.ProductId == productId);
                fpv.ManagementRules = finalManagementRules.Where(mr => mr.ProductId == productId);
                fpv.LicenseExtensions = finalLicenseExtensions.Where(le => le.ProductId == productId);
            }

            return (finalProductVersions, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to ensure that the product version is up-to-date in the database. ProductVersion: {@ProductVersion}", productVersions);

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }
    /// <summary>
    ///     After the delay, flushes the logs and ends the service with a failure exit code, so that its service manager
    ///     (the Windows service recovery, or systemd's Restart=on-failure) starts it again.
    /// </summary>
    public MitevexStatusCode CleanupAndRestartAfter(TimeSpan delay)
    {
        Log.Information("CYRETIX will restart after Delay: {Delay}", delay);

        // Task.Run schedules the wait on a background task, and its result is discarded, so the
        // method does not wait for the delay.
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);
            Log.Information("CYRETIX is exiting to be restarted by its service manager.");
            // Flushes buffered log events before Environment.Exit ends the process; without it the
            // last messages could be lost.
            Log.CloseAndFlush();
            Environment.Exit(1);
        });

        // Returns 200 straight away, before the delay has passed and before the process exits.
        return MitevexStatusCode.Status200Ok;
    }
    #endregion

    #region Authentication
    /// <summary>
    /// On success returns the role taken from authInfo. A missing configuration or an invalid key
    /// return null with an error code.
    /// </summary>
    public (string, MitevexStatusCode) AuthenticateWithCyretix(AuthenticationInformationDto authInfo)
    {
        try
        {
            Log.Verbose("CyretixManager.AuthenticateWithCyretix was called.");

            var cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            // The configuration check applies to every role except "CyretixUserInterface", which
            // can authenticate before CYRETIX is configured.
            if (!cyretixRepository.IsConfigured && authInfo.CyretixAuthRole != "CyretixUserInterface")
            {
                Log.Error("This instance of CYRETIX must be configured with MITEVEX before it can authenticate incoming clients.");

                return (null, MitevexStatusCode.Status705CyretixNotConfigured);
            }

            // CyretixKey.IsValid receives only the key; the role in authInfo is not passed to it.
            var isValidKey = CyretixKey.IsValid(authInfo.Key);

            if (!isValidKey)
            {
                Log.Error("The incoming CYRETIX key is not valid. The client could not be authenticated.");

                return (null, MitevexStatusCode.Status401Unauthorized);
            }

            // The role string is returned exactly as the client supplied it.
            return (authInfo.CyretixAuthRole, MitevexStatusCode.Status200Ok);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "An unknown error occurred while attempting to authenticate the incoming client.");

            return (null, MitevexStatusCode.Status600UnknownError);
        }
    }
    #endregion
}
