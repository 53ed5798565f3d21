/*
 * Defines the service's recurring background jobs. Each job is a ScheduledExecutable built from a
 * name, a repository predicate, a delay function and an async body that returns a result together
 * with a MitevexStatusCode. The constructor resolves the shared config, RequestManager,
 * CyretixManager, cache and machine-info provider. Each upload or download body writes the run's
 * RequestId and caller machine id into that one RequestManager before calling it. Delay functions
 * read IntervalExecutionIndex or Repository.HasParent to choose between startup delays and the
 * regular or Client interval settings. An install package counts as downloaded only after a CRC-32
 * check, and a mismatching file is deleted so the download job fetches it again.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using CYRETIX.Common;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using File = System.IO.File;

namespace CYRETIX.Service
{
    /// <summary>
    /// Holds the eight job definitions as read-only fields and also in a list; nothing in this
    /// class runs them itself.
    /// </summary>
    public class ExecutableService
    {
        /// <summary>
        /// Kept so that every ScheduledExecutable receives the same provider as its last
        /// constructor argument.
        /// </summary>
        private readonly IServiceProvider _services;
        private readonly AppConfig _config;
        private readonly RequestManager _requestManager;
        private readonly CyretixManager _cyretixManager;
        private readonly CacheManager _cache;
        private readonly MachineInfoProvider _machineInfoProvider;

        public readonly ScheduledExecutable CleanupInstallUtilities;
        public readonly ScheduledExecutable UploadMachineChanges;
        public readonly ScheduledExecutable DownloadSoftwareUpdates;
        public readonly ScheduledExecutable InstallAutomaticUpdates;
        public readonly ScheduledExecutable UploadMachineSyncTimes;
        public readonly ScheduledExecutable UploadInstallationHistory;
        public readonly ScheduledExecutable UploadLogs;
        public readonly ScheduledExecutable UploadAppData;

        /// <summary>
        /// Holds the same eight jobs as the fields, in the order cleanup, download, install and
        /// then the uploads, ending with UploadLogs. This differs from the field order.
        /// </summary>
        private readonly List<ScheduledExecutable> _scheduledExecutables;
        /// <summary>
        /// AsReadOnly returns a wrapper over the list, so callers can enumerate the jobs but can't
        /// add or remove any.
        /// </summary>
        public IReadOnlyList<ScheduledExecutable> ScheduledExecutables => _scheduledExecutables.AsReadOnly();

        /// <summary>
        /// Local construction time. DownloadSoftwareUpdates adds SelfUpdateStartupDelay to it and
        /// compares the sum with DateTime.Now, so both sides of that comparison are local time.
        /// </summary>
        private readonly DateTime _startTime;

        public ExecutableService(IServiceProvider services)
        {
            _services = services;
            // GetRequiredService throws when a service isn't registered, so a missing dependency
            // fails construction instead of surfacing later inside a job body.
            _config = services.GetRequiredService<AppConfig>();
            _requestManager = services.GetRequiredService<RequestManager>();
            _cyretixManager = services.GetRequiredService<CyretixManager>();
            _cache = services.GetRequiredService<CacheManager>();
            _machineInfoProvider = services.GetRequiredService<MachineInfoProvider>();

            _startTime = DateTime.Now;

            // Its predicate ignores the repository, so this job doesn't depend on IsConfigured.
            // The delay is CleanupUtilStartupDelay for index 0 and TimeSpan.MaxValue for every
            // later index.
            CleanupInstallUtilities = new ScheduledExecutable(
                nameof(CleanupInstallUtilities),
                _ => true,
                parameters => parameters.IntervalExecutionIndex == 0
                    ? _config.Intervals.CleanupUtilStartupDelay
                    : TimeSpan.MaxValue,
                async parameters =>
                {
                    // Without BypassInterval only the run with index 1 deletes anything. Index 0
                    // and every index past 1 return BlockedByProcessInterval, while a bypassed
                    // call deletes at any index.
                    if (!parameters.BypassInterval && parameters.IntervalExecutionIndex != 1)
                    {
                        return (null, MitevexStatusCode.BlockedByProcessInterval);
                    }

                    Log.Verbose("Cleaning up install-time utilities...");

                    // While an installation is in progress, the utility directory is left in place
                    // and the run reports PackageInstallInProgress.
                    if (PackageInstallManager.IsInstalling(1, out _))
                    {
                        Log.Information("Unable to clean up install-time utilities. An CYRETIX installation is in progress.");
                        return (null, MitevexStatusCode.PackageInstallInProgress);
                    }

                    try
                    {
                        // The Exists check avoids DirectoryNotFoundException when there is nothing
                        // to clean. Delete(true) removes contents recursively, and any IO or
                        // permission error is logged and mapped to InternalError.
                        var utilDir = new DirectoryInfo(CYRETIX.Common.CyretixEnvironment.Component.Utility.UtilityDir);
                        if (utilDir.Exists)
                            utilDir.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "An error occurred while attempting to clean up the CYRETIX install utilities directory.");
                        return (null, MitevexStatusCode.InternalError);
                    }

                    // The body has no other await; this line keeps the lambda async like the other
                    // job bodies.
                    await Task.CompletedTask;
                    return (null, MitevexStatusCode.Ok);
                },
                _services);

            // Writes local machine info to the repository, then synchronizes the collected machine
            // info through RequestManager. The delay uses the Client interval setting when the
            // repository has a parent.
            UploadMachineChanges = new ScheduledExecutable(
                nameof(UploadMachineChanges),
                repo => repo.IsConfigured,
                parameters => parameters.Repository.HasParent ? _config.Intervals.Client.SyncMachineInfo : _config.Intervals.SyncMachineInfo,
                async parameters =>
                {
                    // RequestManager is a single shared instance used by several jobs, so this
                    // run's RequestId and caller machine id are written into it right before the
                    // calls that use them.
                    _requestManager.RequestId = parameters.RequestId;
                    _requestManager.CallerMachineId = parameters.Repository.MachineId;

                    var machineInfo = _machineInfoProvider.GetLocalMachineInfo();
                    // Only the status (Item2) is used. An upsert failure is logged but doesn't
                    // stop the synchronization below.
                    var upsertStatus = parameters.Repository.UpsertMachineInformation(machineInfo).Item2;
                    if (upsertStatus.IsErrorCode())
                    {
                        Log.Error("An error occurred while attempting to upsert the local machine information to the repository. Status: {Status}", upsertStatus);
                    }
                    else if (upsertStatus == MitevexStatusCode.DatabaseRecordDidNotChange)
                    {
                        // DatabaseRecordDidNotChange is not an error code here; it only means the
                        // stored record already matched.
                        Log.Verbose("Local machine information was already up-to-date.");
                    }
                    else
                    {
                        Log.Verbose("Updated local machine information in the database.");
                    }

                    (var syncStatuses, var mitevexStatus) = await _requestManager.CollectAndSynchronizeMachineInformationAsync();
                    // The job returns the synchronization status, not the upsert status.
                    // Per-record failures only produce a warning, because the next interval picks
                    // them up again.
                    if (mitevexStatus.IsErrorCode())
                    {
                        Log.Error($"An error occurred while attempting to collect and synchronize machine info with MITEVEX. Status: {{Status}}", mitevexStatus);
                    }
                    else if (syncStatuses.Any(syncStatus => syncStatus.Status.IsErrorCode()))
                    {
                        Log.Warning("One or more of the machine information records failed to synchronize. The changes will get picked up in the next interval.");
                    }

                    Log.Verbose("Operation completed with the following results. SyncStatuses: {@SyncStatuses}", syncStatuses);
                    return (syncStatuses, mitevexStatus);
                },
                _services);

            // For each product version offered by RequestProductVersionsAsync, downloads the
            // install package unless it is absent or already on disk with a matching CRC. It
            // records one status per product.
            DownloadSoftwareUpdates = new ScheduledExecutable(
                nameof(DownloadSoftwareUpdates),
                repo => repo.IsConfigured,
                parameters => parameters.Repository.HasParent ? _config.Intervals.Client.CheckForUpdates : _config.Intervals.CheckForUpdates,
                async parameters =>
                {
                    _requestManager.RequestId = parameters.RequestId;
                    _requestManager.CallerMachineId = parameters.Repository.MachineId;

                    (var productVersions, var mitevexStatus) = await _requestManager.RequestProductVersionsAsync(false);
                    // On a failed request the list is never iterated; the error is returned with
                    // no per-item results.
                    if (mitevexStatus.IsErrorCode())
                        return (null, mitevexStatus);

                    var bulkStatuses = new BulkOperationStatusDto<ProductVersionDto>();
                    foreach (var productVersion in productVersions)
                    {
                        // A product version without an install package is recorded as
                        // NoUpdateAvailable, and nothing is downloaded for it.
                        if (productVersion.InstallPackage == null)
                        {
                            bulkStatuses.Add(productVersion, MitevexStatusCode.NoUpdateAvailable);
                            continue;
                        }

                        // A file that exists but fails the CRC check is deleted inside this call,
                        // so the loop falls through and downloads the package again in the same
                        // pass.
                        if (PackageIsDownloaded(productVersion.InstallPackage, deleteIfMalformed: true))
                        {
                            bulkStatuses.Add(productVersion, MitevexStatusCode.PackageAlreadyExists);
                            continue;
                        }

                        // Version comparison treats null as lower than any version, so this picks
                        // the larger of the two and is null only when both are. Example: installed
                        // 2.1 and history 2.3 give 2.3; installed null and history 1.0 give 1.0.
                        var installedVersion = productVersion.Product.LocalInstalledVersion > productVersion.Product.LocalHistoryVersion
                            ? productVersion.Product.LocalInstalledVersion
                            : productVersion.Product.LocalHistoryVersion;
                        var allowAutomaticInstallsAfter = _startTime + _config.Intervals.SelfUpdateStartupDelay;
                        Log.Debug("CYRETIX will now download package {ProductName} {ProductVersion}. " +
                            "InstalledVersion: {InstalledVersion}, AllowAutomaticInstallsAfter: {AllowAutomaticInstallsAfter}",
                            productVersion.Product.Name, productVersion.InstallPackage.Version, installedVersion, allowAutomaticInstallsAfter);

                        // Example: the service started at T and SelfUpdateStartupDelay is 10
                        // minutes, and the check runs 5 minutes after T. Product 1 gets false, any
                        // other product with a known version gets true, and a product with no
                        // installed or history version always gets false.
                        bool ignoreBlockedByUpdate = installedVersion is not null
                            && (productVersion.Product.ProductId != 1
                            || allowAutomaticInstallsAfter <= DateTime.Now);

                        // mitevexStatus is reassigned for each package. The status returned after
                        // the loop is therefore the last download's, or the version request's own
                        // status if no download ran.
                        mitevexStatus = await _requestManager.GetInstallationPackageAsync(
                            productVersion.InstallPackage.PackageId,
                            allowAutomaticInstalls: ignoreBlockedByUpdate
                            );
                        bulkStatuses.Add(productVersion, mitevexStatus);
                    }

                    // Cache cleanup runs once after the loop. It is skipped on the early error
                    // return above.
                    _cache.Cleanup();
                    return (bulkStatuses, mitevexStatus);
                },
                _services);

            // Installs already-downloaded packages that are newer than the locally known version
            // of each product, recording each successful install in the repository.
            InstallAutomaticUpdates = new ScheduledExecutable(
                nameof(InstallAutomaticUpdates),
                repo => repo.IsConfigured,
                parameters => parameters.IntervalExecutionIndex == 0
                    ? _config.Intervals.SelfUpdateStartupDelay // We want to give CYRETIX a chance to perform a maintenance cycle after updating itself
                    : _config.Intervals.InstallAutomaticUpdates,
                async parameters =>
                {
                    // Without BypassInterval, the first run (index 0) returns before installing
                    // anything; installs begin with index 1.
                    if (!parameters.BypassInterval && parameters.IntervalExecutionIndex == 0)
                        return (null, MitevexStatusCode.BlockedByProcessInterval);

                    (var products, var mitevexStatus) = parameters.Repository.GetAllProducts();
                    if (mitevexStatus.IsErrorCode())
                        return (null, mitevexStatus);

                    // Products are processed in descending ProductId order, so product 1 is
                    // handled after any product with a larger id.
                    products = products.OrderByDescending(p => p.ProductId);

                    var bulkStatuses = new BulkOperationStatusDto<ProductVersionDto>();
                    foreach (var product in products)
                    {
                        (var productVersion, mitevexStatus) = parameters.Repository.GetLatestProductVersion(product.ProductId);
                        // A failed latest-version lookup skips the product without adding any
                        // entry to bulkStatuses.
                        if (mitevexStatus.IsErrorCode())
                        {
                            continue;
                        }

                        if (productVersion.InstallPackage == null)
                        {
                            bulkStatuses.Add(productVersion, MitevexStatusCode.InstallPackageNotUpdatedViaMitevex);
                            continue;
                        }

                        // Only packages already on disk with a matching CRC are installed. A
                        // mismatching file is deleted here and reported the same way as a missing
                        // one.
                        if (!PackageIsDownloaded(productVersion.InstallPackage, deleteIfMalformed: true))
                        {
                            bulkStatuses.Add(productVersion, MitevexStatusCode.InstallPackageNotUpdatedViaMitevex);
                            continue;
                        }

                        Version installedVersion = productVersion.Product.LocalInstalledVersion > productVersion.Product.LocalHistoryVersion
                            ? productVersion.Product.LocalInstalledVersion
                            : productVersion.Product.LocalHistoryVersion;

                        // With neither an installed nor a history version the product isn't
                        // present locally, so this job never performs a first-time install.
                        if (installedVersion is null)
                        {
                            bulkStatuses.Add(productVersion, MitevexStatusCode.OperationInvalidInCurrentState);
                            continue;
                        }
                        else if (productVersion.InstallPackage.Version <= installedVersion)
                        {
                            // Example: a 3.2 package with installed 3.2 or 3.4 is skipped as
                            // PackageAlreadyExists; only a strictly newer package goes on to
                            // install.
                            bulkStatuses.Add(productVersion, MitevexStatusCode.PackageAlreadyExists);
                            continue;
                        }

                        if (productVersion.Product.ProductId == 1
                            && !parameters.BypassInterval
                            && parameters.IntervalExecutionIndex == 0)
                        {
                            bulkStatuses.Add(productVersion, MitevexStatusCode.BlockedByProcessInterval);
                            continue;
                        }

                        // MachineId is read with .Value, which throws InvalidOperationException if
                        // the repository has no machine id.
                        var updateRequest = new InstallRequestDto(productVersion.InstallPackage)
                        {
                            CyretixMachineId = parameters.Repository.MachineId.Value,
                            RequestType = InstallRequestType.Update,
                            SuppressAppExitNotification = true,
                        };

                        // Captured in UTC before the install starts, then passed to
                        // RecordNewInstallation as the installation's start time.
                        var startTime = DateTime.UtcNow;
                        mitevexStatus = await _cyretixManager.InstallUpdateAsync((int)InstallRequestType.Update, updateRequest, null);
                        if (mitevexStatus.IsSuccessStatusCode()) // as InstallUpdate does: else the next run installs it again
                            parameters.Repository.RecordNewInstallation(updateRequest.PackageId!.Value, startTime);
                        bulkStatuses.Add(productVersion, mitevexStatus);
                    }

                    // Always returns Ok at the top level; per-product failures appear only in
                    // bulkStatuses.
                    return (bulkStatuses, MitevexStatusCode.Ok);
                },
                _services);

            // Follows the same pattern as UploadMachineChanges but without the local upsert; it
            // only synchronizes machine sync times.
            UploadMachineSyncTimes = new ScheduledExecutable(
                nameof(UploadMachineSyncTimes),
                repo => repo.IsConfigured,
                parameters => parameters.Repository.HasParent ? _config.Intervals.Client.UploadMachineSyncTimes : _config.Intervals.UploadMachineSyncTimes,
                async parameters =>
                {
                    _requestManager.RequestId = parameters.RequestId;
                    _requestManager.CallerMachineId = parameters.Repository.MachineId;

                    (var syncStatuses, var mitevexStatus) = await _requestManager.SynchronizeMachineSyncTimesAsync();
                    if (mitevexStatus.IsErrorCode())
                    {
                        Log.Error($"An error occurred while attempting to synchronize machine sync times with MITEVEX. Status: {{Status}}", mitevexStatus);
                    }
                    else if (syncStatuses.Any(syncStatus => syncStatus.Status.IsErrorCode()))
                    {
                        Log.Warning("One or more of the machine sync times failed to synchronize. The changes will get picked up in the next interval.");
                    }

                    Log.Verbose("Operation completed with the following results. SyncStatuses: {@SyncStatuses}", syncStatuses);
                    return (syncStatuses, mitevexStatus);
                },
                _services);

            // Synchronizes installation history records through the shared RequestManager, using
            // the Client interval when the repository has a parent.
            UploadInstallationHistory = new ScheduledExecutable(
                nameof(UploadInstallationHistory),
                repo => repo.IsConfigured,
                parameters => parameters.Repository.HasParent ? _config.Intervals.Client.UploadInstallationHistory : _config.Intervals.UploadInstallationHistory,
                async parameters =>
                {
                    _requestManager.RequestId = parameters.RequestId;
                    _requestManager.CallerMachineId = parameters.Repository.MachineId;

                    (var syncStatuses, var mitevexStatus) = await _requestManager.SynchronizeInstallationHistoryAsync();
                    if (mitevexStatus.IsErrorCode())
                    {
                        Log.Error($"An error occurred while attempting to synchronize installation history records with MITEVEX. Status: {{Status}}", mitevexStatus);
                    }
                    else if (syncStatuses.Any(syncStatus => syncStatus.Status.IsErrorCode()))
                    {
                        Log.Warning("One or more of the installation history records failed to synchronize. The changes will get picked up in the next interval.");
                    }

                    Log.Verbose("Operation completed with the following results. SyncStatuses: {@SyncStatuses}", syncStatuses);
                    return (syncStatuses, mitevexStatus);
                },
                _services);

            // Uploads inactive log files. Unlike the other upload jobs it logs no verbose summary
            // of the per-file statuses.
            UploadLogs = new ScheduledExecutable(
                nameof(UploadLogs),
                repo => repo.IsConfigured,
                parameters => parameters.Repository.HasParent ? _config.Intervals.Client.UploadLogs : _config.Intervals.UploadLogs,
                async parameters =>
                {
                    _requestManager.RequestId = parameters.RequestId;
                    _requestManager.CallerMachineId = parameters.Repository.MachineId;

                    (var uploadStatuses, var mitevexStatus) = await _requestManager.UploadInactiveLogFiles(propagate: false);
                    if (mitevexStatus.IsErrorCode())
                    {
                        Log.Error($"An error occurred while attempting to upload logs to the server. Status: {{Status}}", mitevexStatus);
                    }
                    else if (uploadStatuses.Any(uploadStatus => uploadStatus.Status.IsErrorCode()))
                    {
                        Log.Warning("One or more of the files failed to upload. The changes will get picked up in the next interval.");
                    }

                    return (uploadStatuses, mitevexStatus);
                },
                _services);

            // Synchronizes product application data through the shared RequestManager, with the
            // same error and warning handling as the other sync jobs.
            UploadAppData = new ScheduledExecutable(
                nameof(UploadAppData),
                repo => repo.IsConfigured,
                parameters => parameters.Repository.HasParent ? _config.Intervals.Client.UploadProductAppData : _config.Intervals.UploadProductAppData,
                async parameters =>
                {
                    _requestManager.RequestId = parameters.RequestId;
                    _requestManager.CallerMachineId = parameters.Repository.MachineId;

                    (var syncStatuses, var mitevexStatus) = await _requestManager.SynchronizeProductApplicationDataAsync();
                    if (mitevexStatus.IsErrorCode())
                    {
                        Log.Error($"An error occurred while attempting to synchronize application data records with MITEVEX. Status: {{Status}}", mitevexStatus);
                    }
                    else if (syncStatuses.Any(syncStatus => syncStatus.Status.IsErrorCode()))
                    {
                        Log.Warning("One or more of the application data records failed to synchronize. The changes will get picked up in the next interval.");
                    }

                    Log.Verbose("Operation completed with the following results. SyncStatuses: {@SyncStatuses}", syncStatuses);
                    return (syncStatuses, mitevexStatus);
                },
                _services);

            // A collection expression builds the List<ScheduledExecutable>. A new job field
            // appears in ScheduledExecutables only if it is also added here.
            _scheduledExecutables = [
                CleanupInstallUtilities,
                DownloadSoftwareUpdates,
                InstallAutomaticUpdates,
                UploadMachineChanges,
                UploadMachineSyncTimes,
                UploadInstallationHistory,
                UploadAppData,
                UploadLogs,
            ];
        }

        /// <summary>
        /// Streams the whole file through System.IO.Hashing's Crc32 and compares the result with
        /// expectedChecksum. On a mismatch it can delete the file, and any failure to open or hash
        /// the file counts as not equal.
        /// </summary>
        private static bool ChecksumEquals(string path, byte[] expectedChecksum, bool deleteIfMalformed = false)
        {
            byte[] actualChecksum = null;
            bool deleteFile = false;

            try
            {
                using var fs = File.OpenRead(path);
                var crc32 = new Crc32();
                crc32.Append(fs);
                // Crc32 produces a 4-byte hash in little-endian order, and SequenceEqual compares
                // byte by byte. expectedChecksum must therefore be those same 4 bytes in the same
                // order.
                actualChecksum = crc32.GetCurrentHash();

                bool equals = actualChecksum.SequenceEqual(expectedChecksum);
                // deleteFile is set only after a hash has been computed. If opening or reading
                // throws, it stays false, so an unreadable file is never deleted.
                deleteFile = !equals;

                return equals;
            }
            catch (Exception ex)
            {
                // A null expectedChecksum makes SequenceEqual throw ArgumentNullException, which
                // is caught here and turns into false.
                Log.Error(ex, "The file could not be opened or a checksum hash could not be created. Path: {Path}", path);
                return false;
            }
            finally
            {
                // The finally block runs after the return value is already fixed, so deleting
                // can't change the result: a mismatch still returns false even when the delete
                // itself fails.
                if (deleteFile)
                {
                    Log.Information($"The file is malformed{(deleteIfMalformed ? " and will be deleted" : "")}. " +
                        "Path: {Path}, ExpectedChecksum: {ExpectedChecksum}, ActualChecksum: {ActualChecksum}, DeleteIfMalformed: {DeleteIfMalformed}",
                        path, expectedChecksum, actualChecksum, deleteIfMalformed);

                    if (deleteIfMalformed)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "The file could not be deleted. Path: {Path}", path);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The conditions short-circuit in order: null path, file existence, null expected hash,
        /// and only then the full-file CRC read. Missing metadata or a missing file therefore never
        /// leads to opening or deleting anything.
        /// </summary>
        private static bool PackageIsDownloaded(InstallPackageInformationDto package, bool deleteIfMalformed = false)
        {
            return package.FilePath != null && File.Exists(package.FilePath) && package.Crc32Hash != null
                && ChecksumEquals(package.FilePath, package.Crc32Hash, deleteIfMalformed);
        }
    }
}
