/*
 * Runs at most one package download per package id and tracks it in a static registry guarded by a
 * lock. The constructor registers the instance and starts a background task. That task requests
 * the package, streams each buffer into the cache, reports progress to the registered callbacks,
 * completes the cache entry, validates it with the installer and, when allowed, installs it. On an
 * error status or exception the partial cache entry is discarded. In every case the task's finally
 * block unregisters the manager and clears its callbacks.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Installation;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Installation.Models;
using MITEVEX.Common.Models;
using CYRETIX.Interop.Interfaces;
using CYRETIX.Service.Data;
using CYRETIX.Service.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CYRETIX.Service.Http;

public sealed class PackageDownloadManager
{
    #region STATIC

    /// <summary>
    /// Holds one manager per package id; the constructor adds the entry and the download task's
    /// finally block removes it.
    /// </summary>
    private static readonly Dictionary<Guid, PackageDownloadManager> _downloadManagers = new();
    private static readonly Lock _downloadManagerLock = new();

    /// <summary>
    /// Returns true only when a manager is registered for the id and its task has not completed.
    /// </summary>
    public static bool IsDownloading(Guid packageId, [NotNullWhen(true)] out PackageDownloadManager? downloadManager)
    {
        using var lockScope = _downloadManagerLock.EnterScope();
        return _downloadManagers.TryGetValue(
                packageId,
                out downloadManager) &&
            !downloadManager.DownloadTask.IsCompleted;
    }

    public static PackageDownloadManager? TryStartDownloading(
        Guid packageId,
        Action<Dictionary<string, string>>? headerCallback,
        Action<Memory<byte>>? buffersCallback,
        Guid requestId,
        Guid? callerMachineId,
        IServiceProvider provider,
        bool installIfAutomatic = true)
    {
        // The lock is held across the check and the construction. Lock is reentrant on the same
        // thread, so the nested entries in IsDownloading and the constructor succeed while other
        // threads wait. This makes check-and-register atomic, and the task's finally block cannot
        // unregister before this method returns.
        using var lockScope = _downloadManagerLock.EnterScope();

        // Null means a download of this package is already running; a caller can fetch that
        // manager through IsDownloading and add to its ProgressCallbacks.
        if (IsDownloading(packageId, out _))
            return null;

        return new PackageDownloadManager(
            packageId,
            headerCallback,
            buffersCallback,
            requestId,
            callerMachineId,
            provider,
            installIfAutomatic);
    }

    #endregion

    private readonly ICyretixMitevexRequests _requests;
    private readonly CacheManager _cache;
    private readonly CyretixManager _cyretixManager;
    private readonly CancellationTokenSource _cts;
    private readonly Action<Dictionary<string, string>>? _headerCallback;
    private readonly Action<Memory<byte>>? _buffersCallback;
    private readonly InstallProgressDto _progress;

    private InstallPackageInformationDto? _packageInfo;

    public Guid PackageId { get; }
    public Guid RequestId { get; }
    public Guid? CallerMachineId { get; }
    public bool InstallIfAutomatic { get; private set; }
    /// <summary>
    /// Other threads may add callbacks while the download runs; the list is cleared when the task
    /// ends.
    /// </summary>
    public ConcurrentBag<Func<InstallProgressDto, Task>> ProgressCallbacks { get; }
    public Task<MitevexStatusCode> DownloadTask { get; private set; }

    public InstallPackageInformationDto? PackageInfo
    {
        get => _packageInfo;
        private set
        {
            if (_packageInfo == value)
                return;

            _packageInfo = value;
        }
    }

    public long PackageSizeBytes { get; private set; }
    public long DownloadedBytes { get; private set; }

    /// <summary>
    /// The tasks returned by the callbacks are discarded, so the download loop only waits for each
    /// callback's synchronous part.
    /// </summary>
    private void HandleProgressNotification(InstallProgressDto progress)
    {
        // Skips the array copy when nobody is subscribed.
        if (ProgressCallbacks.Count <= 0)
            return;

        foreach (var callback in ProgressCallbacks.ToArray()) // a copy: callers add theirs while it runs
        {
            _ = callback(progress);
        }
    }

    /// <summary>
    /// Adapts the synchronous notifier to the Task-returning callback shape that InstallUpdateAsync
    /// takes; it completes synchronously.
    /// </summary>
    private async Task HandleProgressNotificationAsync(InstallProgressDto progress)
    {
        HandleProgressNotification(progress);
        await Task.CompletedTask;
    }

    private PackageDownloadManager(
        Guid packageId,
        Action<Dictionary<string, string>>? headerCallback,
        Action<Memory<byte>>? buffersCallback,
        Guid requestId,
        Guid? callerMachineId,
        IServiceProvider provider,
        bool installIfAutomatic)
    {
        Log.Verbose(
            "PackageDownloadManager is being initialized. PackageId: {PackageId}, RequestId: {RequestId}, CallerMachineId: {CallerMachineId}",
            packageId,
            requestId,
            callerMachineId);

        _requests = provider.GetRequiredService<ICyretixMitevexRequests>();
        _cache = provider.GetRequiredService<CacheManager>();
        _cyretixManager = provider.GetRequiredService<CyretixManager>();
        _cts = provider.GetRequiredService<CancellationTokenSource>();

        PackageId = packageId;

        // Registration happens before the task starts, so the Remove in the task's finally always
        // has a matching entry.
        using (var lockScope = _downloadManagerLock.EnterScope())
        {
            _downloadManagers[PackageId] = this;
        }

        _headerCallback = headerCallback;
        _buffersCallback = buffersCallback;

        ProgressCallbacks = new ConcurrentBag<Func<InstallProgressDto, Task>>();
        _progress = new InstallProgressDto(InstallState.Requesting);

        RequestId = requestId;
        CallerMachineId = callerMachineId;
        InstallIfAutomatic = installIfAutomatic;

        // Task.Run lets the constructor return at once; the task's result is the final status of
        // download plus optional install.
        DownloadTask = Task.Run(
            async () =>
            {
                try
                {
                    var status = await _requests.RequestInstallationPackageAsync(
                        PackageId,
                        (packageInfo, packageSizeBytes, headers) =>
                        {
                            PackageInfo = packageInfo;
                            PackageSizeBytes = packageSizeBytes;

                            _headerCallback?.Invoke(headers);
                        },
                        buffer =>
                        {
                            // Consume receives whatever PackageInfo the header callback stored.
                            _cache.Consume(PackageInfo, buffer.Span);

                            // Accumulates buffer lengths, e.g. three 65536-byte buffers give
                            // 196608, which is then reported against PackageSizeBytes.
                            DownloadedBytes += buffer.Length;
                            _buffersCallback?.Invoke(buffer);

                            // About every download sequence has to emit this, 
                            // so we also provide it through the package download manager 
                            // as a direct progress notification.
                            _progress.FileSizeBytes = PackageSizeBytes;
                            _progress.DownloadedBytes = DownloadedBytes;

                            // The same _progress instance is passed on every notification, so
                            // callbacks that keep a reference see its later changes.
                            HandleProgressNotification(_progress);
                        },
                        RequestId,
                        CallerMachineId);

                    if (status.IsErrorCode())
                    {
                        // PackageInfo is only set once the header callback ran, so there is
                        // nothing cached to discard before that.
                        if (PackageInfo is not null)
                            _cache.Discard(PackageInfo);

                        return status;
                    }

                    // Complete takes the backing field by ref, so it may replace the package
                    // information that the validation and install steps below use.
                    status = _cache.Complete(ref _packageInfo);

                    if (status.IsErrorCode())
                    {
                        Log.Error("An error occurred while attempting to complete the cache operation for PackageInfo: {@PackageInfo}. Status: {Status}", PackageInfo, status);
                        _cache.Discard(PackageInfo);
                        return status;
                    }

                    _progress.InstallState = InstallState.Downloaded;
                    HandleProgressNotification(_progress);

                    var installRequest = new InstallRequestDto(PackageInfo)
                    {
                        RequestType = InstallRequestType.InstallRequest,
                        SuppressAppExitNotification = true
                    };

                    // Validates the downloaded package and yields the procedure whose
                    // ExecutionType decides whether it may start right away.
                    var (procedure, resultStatus) = AipInstallerBase.GetProcedure(installRequest);

                    if (resultStatus.IsErrorCode())
                    {
                        Log.Verbose("The package was successfully downloaded, but could not be validated by the installer. Status: {Status}", resultStatus);
                        _cache.Discard(PackageInfo);
                        return resultStatus;
                    }

                    Log.Verbose("The package has been validated successfully. Procedure: {@Procedure}", procedure);

                    // When automatic install is off or the procedure lacks the Start flag, the
                    // completed package stays in the cache and this status is returned.
                    if (!InstallIfAutomatic ||
                        !procedure.ExecutionType.HasFlag(InstallPackageExecutionType.Start))
                    {
                        // Install package will not be installed right away anymore,
                        // but will be installed by the user through the GUI or other means.
                        return MitevexStatusCode.Installation_RequestedInstallation;
                    }

                    Log.Verbose("The package will be installed now.");

                    installRequest.CyretixMachineId = CallerMachineId!.Value;
                    // Taken before the install so the recorded installation marks when it began.
                    var startTime = DateTime.UtcNow;
                    var installStatus = await _cyretixManager.InstallUpdateAsync(
                        callingProductId: 1,
                        installRequest,
                        HandleProgressNotificationAsync);
                    if (installStatus.IsSuccessStatusCode()) // as InstallUpdate does: else InstallAutomaticUpdates installs it again
                        provider.GetRequiredService<ICyretixRepository>().RecordNewInstallation(PackageId, startTime);

                    return installStatus;
                }
                catch (Exception ex)
                {
                    // Any exception, including one thrown synchronously by a callback, becomes a
                    // Failure status, so the body does not fault DownloadTask.
                    Log.Error(ex, "An error occurred while attempting to download the install package.");
                    if (PackageInfo is not null)
                        _cache.Discard(PackageInfo);

                    return MitevexStatusCode.Failure;
                }
                finally
                {
                    // When download is completed, we can remove the manager from the dictionary
                    using (var lockScope = _downloadManagerLock.EnterScope())
                    {
                        // Removal runs inside the task, before it completes, so once DownloadTask
                        // is completed a new download of the same package can start.
                        _downloadManagers.Remove(PackageId);
                    }

                    // Clearing drops the subscriber references once the manager is no longer
                    // registered.
                    ProgressCallbacks.Clear();
                }
            });
    }
}
