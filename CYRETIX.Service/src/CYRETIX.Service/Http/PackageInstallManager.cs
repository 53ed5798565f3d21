using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Installation;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using CYRETIX.Common;
using CYRETIX.Common.Installation;
using CYRETIX.Common.Ipc.Interfaces;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Serilog;

namespace CYRETIX.Service.Http;

/// <summary>
///     Provides methods for starting, tracking, and monitoring package installations. Installations are run as either
///     background tasks with no communication back to the UI or as cooperative tasks with the UI, receiving progress
///     notifications from the installer which are forwarded to the UI.
/// </summary>
public sealed class PackageInstallManager
{
    private static readonly Dictionary<Guid, PackageInstallManager> _installManagers = new();
    private static readonly Lock _installManagerLock = new();

    private readonly AppConfig _config;
    private readonly ICyretixRepository _repo;
    private readonly IIpcController<InstallRequestDto, InstallProgressDto> _ipcInstaller;
    private readonly IIpcController<InstallRequestDto, UiShutdownDetailsDto> _ipcShutdown;

    /// <summary>
    ///     Indicates whether the process should tell the CYRETIX UI that it is exiting after the installer has been signaled to
    ///     proceed. Default is <see langword="false"/>.
    /// </summary>
    public bool NotifyAppExit { get; private set; }

    /// <summary>
    ///     Gets the unique identifier of the package being installed.
    /// </summary>
    public Guid PackageId { get; }

    /// <summary>
    ///     Gets the product identifier associated with the package being installed.
    /// </summary>
    public int ProductId { get; }

    /// <summary>
    ///     Gets the asynchronous task representing the package installation operation.
    /// </summary>
    public Task<MitevexStatusCode> InstallTask { get; private set; }

    /// <summary>
    ///     Gets the collection of asynchronous callbacks invoked to report installation progress updates.
    /// </summary>
    public ConcurrentBag<Func<InstallProgressDto, Task>> ProgressCallbacks { get; }

    private PackageInstallManager(InstallRequestDto installRequest, IServiceProvider provider)
    {
        Log.Verbose("PackageInstallManager is being initialized. InstallRequest: {@InstallRequest}", installRequest);
        _config = provider.GetRequiredService<AppConfig>();
        _repo = provider.GetRequiredService<ICyretixRepository>();
        _ipcInstaller = provider.GetRequiredService<IIpcController<InstallRequestDto, InstallProgressDto>>();
        _ipcShutdown = provider.GetRequiredService<IIpcController<InstallRequestDto, UiShutdownDetailsDto>>();

        PackageId = installRequest.PackageId!.Value;
        ProductId = installRequest.InstallPackage.Product.ProductId;
        using (_installManagerLock.EnterScope())
        {
            _installManagers[PackageId] = this;
        }

        ProgressCallbacks = [];
        InstallTask = Task.Run(async () =>
        {
            try
            {
                var (currentProduct, status) = _repo.GetProduct(ProductId);
                if (status.IsErrorCode())
                {
                    Log.Error("An error occurred while getting the product with ProductId: {ProductId}", ProductId);
                    return status;
                }

                Log.Debug("CYRETIX is preparing to install {ProductName} version {Version}...", currentProduct.Name, installRequest.Version);

                installRequest.LocalVersion = currentProduct.LocalInstalledVersion;

                // Even when using the signal/respond model to coordinate the installation with the UI, the service is
                // responsible for rolling the user-provided timeout out to the UI in the event they do not provide one,
                // or they provide an invalid one (TimeSpan less than TimeSpan.Zero). The rolled out value will be used
                // to stop the installation process, but the UI will use whatever value it receives or defaults to its
                // own if it receives null (rather than returning an error).
                if (installRequest.ProcessShutdownTimeout is null || installRequest.ProcessShutdownTimeout < TimeSpan.Zero)
                {
                    installRequest.ProcessShutdownTimeout = _config.Installation.DefaultTimeout;
                }

                (var procedure, status) = AipInstallerBase.GetProcedure(installRequest);
                if (status.IsErrorCode())
                    return status;

                var isCyretixInstallation = installRequest.ProductId == 1;
                if (!isCyretixInstallation && installRequest.InstallMode != InstallMode.Silent)
                {
                    Log.Debug("The service is coordinating an interactive installation with the UI. InstallRequest: {@InstallRequest}", installRequest);
                    status = await _ipcInstaller.SendMessageAsync(installRequest, progress =>
                    {
                        if (ProgressCallbacks.Count > 0)
                        {
                            foreach (var callback in ProgressCallbacks.ToArray()) // a copy: callers add theirs while it runs
                            {
                                callback(progress);
                            }
                        }
                        if (progress?.NotifyAppExitOnStep is not null && progress.CurrentStep == progress.NotifyAppExitOnStep)
                        {
                            NotifyAppExit = true;
                        }
                    });

                    if (status == MitevexStatusCode.Error_HostRespondTimeout)
                    {
                        Log.Error("The CYRETIX UI is required to start the installer, but a connection could not be established. Please ensure the CYRETIX UI is running and try again.");
                        return MitevexStatusCode.Error_UiNotFound;
                    }

                    return status;
                }

                if (!isCyretixInstallation)
                {
                    Log.Debug("The service is beginning a silent installation. InstallRequest: {@InstallRequest}", installRequest);
                    return await AipInstaller.InstallAsync(CyretixEnvironment.Component.InstallAgent, installRequest, _config.Installation.InstallVariables, async progress =>
                    {
                        await Task.CompletedTask;
                        if (ProgressCallbacks.Count > 0)
                        {
                            foreach (var callback in ProgressCallbacks.ToArray()) // a copy: callers add theirs while it runs
                            {
                                callback(progress);
                            }
                        }
                        if (progress?.NotifyAppExitOnStep is not null && progress.CurrentStep == progress.NotifyAppExitOnStep)
                        {
                            NotifyAppExit = true;
                        }
                    });
                }

                Log.Debug("The service is preparing to self-update to version {Version}...", installRequest.Version);
                var (cyretixUiProcessId, prepareStatus) = await PrepareForSelfUpdateAsync(installRequest);
                if (prepareStatus.IsErrorCode() || prepareStatus == MitevexStatusCode.Error_Aborted)
                {
                    return prepareStatus;
                }
                else if (cyretixUiProcessId.HasValue)
                {
                    installRequest.ProcessId = cyretixUiProcessId.Value;
                }

                return await AipInstaller.InstallAsync(CyretixEnvironment.Component.Utility.InstallAgent, installRequest, _config.Installation.InstallVariables, async progress =>
                {
                    await Task.CompletedTask;
                    if (ProgressCallbacks.Count > 0)
                    {
                        foreach (var callback in ProgressCallbacks.ToArray()) // a copy: callers add theirs while it runs
                        {
                            callback(progress);
                        }
                    }
                    if (progress?.NotifyAppExitOnStep is not null && progress.CurrentStep == progress.NotifyAppExitOnStep)
                    {
                        NotifyAppExit = true;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to install the package.");
                return MitevexStatusCode.Error_Exception;
            }
            finally
            {
                // Remove the install manager from the dictionary when the installation is complete
                using (_installManagerLock.EnterScope())
                {
                    _installManagers.Remove(PackageId);
                }
                ProgressCallbacks.Clear();
            }
        });
    }

    /// <summary>
    ///     Attempts to retrieve the <see cref="PackageInstallManager"/> associated with the specified package identifier
    ///     and determine its installation status.
    /// </summary>
    /// <param name="packageId">
    ///     The unique identifier of the package whose installation state is being queried.
    /// </param>
    /// <param name="installManager">
    ///     When this method returns, contains the <see cref="PackageInstallManager"/> for the specified package identifier,
    ///     if a manager exists; otherwise <see langword="null"/>.
    /// </param>
    /// <returns>
    ///     <see langword="true"/> if an install manager exists for the specified package identifier and its install task
    ///     has not completed; otherwise <see langword="false"/>.
    /// </returns>
    public static bool IsInstalling(Guid packageId, [NotNullWhen(true)] out PackageInstallManager? installManager)
    {
        using var lockScope = _installManagerLock.EnterScope(); // a manager is added and its task set under the lock
        return _installManagers.TryGetValue(packageId, out installManager) && !installManager.InstallTask.IsCompleted;
    }

    /// <summary>
    ///     Attempts to find an <see cref="PackageInstallManager"/> instance associated with the specified product
    ///     identifier.
    /// </summary>
    /// <param name="productId">
    ///     The unique identifier of the product whose install manager is to be retrieved.
    /// </param>
    /// <param name="installManager">
    ///     When this method returns, contains the <see cref="PackageInstallManager"/> corresponding to the specified
    ///     product identifier, if found; otherwise, <see langword="null"/>.
    /// </param>
    /// <returns>
    ///     <see langword="true"/> if an install manager exists for the specified product; otherwise,
    ///     <see langword="false"/>.
    /// </returns>
    public static bool IsInstalling(int productId, [NotNullWhen(true)] out PackageInstallManager? installManager)
    {
        using var lockScope = _installManagerLock.EnterScope();
        return _installManagers.Values.TryGetEntity(installer => installer.ProductId == productId, out installManager);
    }

    /// <summary>
    ///     Attempts to start the installation process for the specified package installation request.
    /// </summary>
    /// <param name="installRequest">
    ///     The request containing all required information to perform the package installation, including package
    ///     metadata.
    /// </param>
    /// <param name="provider">
    ///     The service provider used to resolve dependencies required to create the install manager.
    /// </param>
    /// <returns>
    ///     A tuple containing the created <see cref="PackageInstallManager"/> instance, or null if an install operation
    ///     for the same product is already in progress, and an <see cref="MitevexStatusCode"/> indicating whether
    ///     the installation process was successfully started. The status code will be <see cref="MitevexStatusCode.Success"/>
    ///     if the installation was successfully started or is already running, or an appropriate error code indicating
    ///     the reason for failure.
    /// </returns>
    public static (PackageInstallManager? installer, MitevexStatusCode status) StartInstalling(InstallRequestDto installRequest, IServiceProvider provider)
    {
        using (_installManagerLock.EnterScope())
        {
            // If an install task for the package is already in progress, return that install task
            if (IsInstalling(installRequest.InstallPackage.PackageId, out var installer))
            {
                return (installer, MitevexStatusCode.Success);
            }

            // If there is any other installation for this product already in progress, return a conflict
            if (IsInstalling(installRequest.InstallPackage.Product.ProductId, out _))
            {
                return (null, MitevexStatusCode.Conflict_Installer);
            }

            // Otherwise, create a new install task
            var install = new PackageInstallManager(installRequest, provider);
            return (install, MitevexStatusCode.Success);
        }
    }

    internal static void GetChildPathsRecursively(DirectoryInfo sourceDirectory, DirectoryInfo destinationDirectory, out List<DirectoryInfo> sourceDirectories, out List<FileInfo> sourceFiles)
    {
        var directories = new List<DirectoryInfo>();
        var files = new List<FileInfo>();

        static void _GetChildPathsRecursively(DirectoryInfo directory, DirectoryInfo destinationDirectory, ref List<DirectoryInfo> directories, ref List<FileInfo> files)
        {
            if (string.Equals(directory.FullName, destinationDirectory.FullName, StringComparison.OrdinalIgnoreCase))
            {
                // Ignore the destination directory so we do not get stuck in an infinite recursive loop
                return;
            }

            directories.Add(directory);
            files.AddRange(directory.GetFiles());

            foreach (var subDirectory in directory.GetDirectories())
            {
                _GetChildPathsRecursively(subDirectory, destinationDirectory, ref directories, ref files);
            }
        }

        _GetChildPathsRecursively(sourceDirectory, destinationDirectory, ref directories, ref files);
        sourceDirectories = directories;
        sourceFiles = files;
    }

    private static void CreateInstallUtilities()
    {
        void CopyFiles(DirectoryInfo sourceDirectory, DirectoryInfo destinationDirectory, List<DirectoryInfo> sourceDirectories, List<FileInfo> sourceFiles, List<string> blacklist)
        {
            foreach (var rootPath in sourceDirectories)
            {
                var relative = Path.GetRelativePath(sourceDirectory.FullName, rootPath.FullName);
                var destinationPath = Path.Combine(destinationDirectory.FullName, relative);
                try
                {
                    Directory.CreateDirectory(destinationPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to create sub-directory within the destination: {DirectoryName}. The process will continue, but the directory and all contained files may not be available.", destinationPath);
                }
            }

            foreach (var copyFrom in sourceFiles)
            {
                // Prevent blacklisted files from being copied
                if (blacklist.Contains(copyFrom.FullName, StringComparer.OrdinalIgnoreCase))
                    continue;

                var relative = Path.GetRelativePath(sourceDirectory.FullName, copyFrom.FullName);
                var destinationPath = Path.Combine(destinationDirectory.FullName, relative);
                try
                {
                    copyFrom.CopyTo(destinationPath, true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to copy file from {SourceFile} to {DestinationFile}. The process will continue, but the file may not be available.", copyFrom.FullName, destinationPath);
                }
            }
        }

        try
        {
            var sourceDirectory = CyretixEnvironment.Component.InstallDir;
            var destinationDirectory = CyretixEnvironment.Component.Utility.UtilityDir;
            var blacklist = new List<string>(2)
            {
                CyretixEnvironment.Component.Service,
                CyretixEnvironment.Component.ServiceStarter
            };

            Log.Verbose("Creating install-time utilities... {SourceDirectory} -> {DestinationDirectory}", sourceDirectory, destinationDirectory);
            var source = new DirectoryInfo(sourceDirectory);
            var destination = new DirectoryInfo(destinationDirectory);
            if (destination.Exists)
            {
                try { destination.Delete(true); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "The destination directory already exists and could not be deleted. The operation will continue with the risk that old utilities may be used.");
                }
            }

            GetChildPathsRecursively(source, destination, out var sourceDirs, out var sourceFiles);
            CopyFiles(source, destination, sourceDirs, sourceFiles, blacklist);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to copy the CYRETIX installation directory to the CYRETIX install utilities directory.");
        }
    }

    private async Task<(int? cyretixUiProcessId, MitevexStatusCode status)> PrepareForSelfUpdateAsync(InstallRequestDto installRequest)
    {
        int? cyretixUi = null;
        int? updateMonitor = null;

        var utilityProcesses = new List<string>(2)
        {
            Path.GetFileNameWithoutExtension(CyretixEnvironment.Component.Utility.UpdateMonitor),
            Path.GetFileNameWithoutExtension(CyretixEnvironment.Component.Utility.InstallAgent)
        };
        var killed = await ProcessKiller.KillAsync(utilityProcesses);
        if (!killed)
        {
            Log.Error("One or more install-time utilites were still running and failed to be killed. The installation will continue with the risk that old versions of the utilities will be used.");
        }

        #region Create install-time utilities

        Log.Debug("Copying install-time utilities...");
        CreateInstallUtilities();

        #endregion

        #region Handle signal/respond to CYRETIX UI

        Log.Debug("Asking the CYRETIX UI to confirm the self-update shut itself down gracefully...");
        var status = await _ipcShutdown.SendMessageAsync(installRequest, (shutdownDetails) =>
        {
            if (shutdownDetails is null)
            {
                return;
            }

            cyretixUi = shutdownDetails.UiProcessId;
            updateMonitor = shutdownDetails.UpdateMonitorProcessId;
        });

        if (status == MitevexStatusCode.Error_Aborted)
        {
            Log.Debug("The CYRETIX UI has reported that the self-update was denied by a user. The installation will be aborted.");
            return (null, status);
        }
        if (status.IsErrorCode())
        {
            Log.Warning("A connection could not be established with the CYRETIX UI. It is likely the CYRETIX UI is not running. The installation will continue. Status: {Status}", status);
        }

        #endregion

        #region Wait for process(es) to exit

        // CyretixEnvironment.Component.Utility.Temp is in the install dir, so killing these processes will leave the remaining processes without the folder
        // If this is not done, the installer's cleanup task will attempt to remove the utilities and fail because IDrive and/or the custom actions are in use
        var cyretixComponentProcesses = new List<string>(2 + utilityProcesses.Count)
        {
            Path.GetFileNameWithoutExtension(CyretixEnvironment.Component.UserInterface),
            Path.GetFileNameWithoutExtension(CyretixEnvironment.Component.ServiceStarter)
        };
        cyretixComponentProcesses.AddRange(utilityProcesses);
        using var killer = ProcessKiller.Target(cyretixComponentProcesses);
        killer.Forgive(cyretixUi);
        killer.Forgive(updateMonitor);
        killed = await killer.KillAsync();
        if (!killed)
        {
            Log.Error("One or more processes which have file handles open in the CYRETIX install directory failed to be killed. The installation will continue with the risk that the installation and/or the Windows RestartManager may fail.");
        }

        #endregion

        return (cyretixUi, MitevexStatusCode.Success);
    }

    #region Process kill nested class

    private class ProcessKiller : IDisposable
    {
        private readonly List<Process> _processesToKill;

        private ProcessKiller(List<Process> processesToKill)
        {
            _processesToKill = processesToKill.DistinctBy(process => process.Id).ToList();
        }

        /// <summary>
        ///     Creates a new <see cref="ProcessKiller"/> that targets instances of the processes with the given names.
        /// </summary>
        /// <param name="processNames">
        ///     The names of the processes to be killed.
        /// </param>
        /// <returns>
        ///     The new <see cref="ProcessKiller"/> instance.
        /// </returns>
        public static ProcessKiller Target(List<string> processNames)
        {
            var processes = new List<Process>();
            foreach (var processName in processNames)
            {
                try
                {
                    processes.AddRange(Process.GetProcessesByName(processName));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while querying for running instances of the process {ProcessName} on the local machine. The installation will continue, with the risk that the process will remain running.", processName);
                }
            }

            return new ProcessKiller(processes);
        }

        /// <summary>
        ///     Removes the process to be killed from the list of processes to be killed if it exists.
        /// </summary>
        /// <param name="processId">
        ///     The process identifier of the process to be killed.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the process was forgiven and removed from the list otherwise
        ///     <see langword="false"/>.
        /// </returns>
        public bool Forgive(int? processId)
        {
            if (processId is null)
            {
                return false;
            }

            var process = _processesToKill.FirstOrDefault(process => process.Id == processId);
            if (process is null)
            {
                return false;
            }

            process.Dispose(); // Dispose releases only the processes still in the list
            return _processesToKill.Remove(process);
        }

        private static bool KillProcess(Process process, TimeSpan timeout)
        {
            Log.Verbose("Attempting to kill process {ProcessName} ({ProcessId})...", process.ProcessName, process.Id);
            if (process is null)
            {
                return true;
            }

            if (process.HasExited)
            {
                return true;
            }

            bool exited;
            try
            {
                process.Kill(true);
                exited = process.WaitForExit(timeout);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to kill the process {ProcessName}.", process.ProcessName);
                return false;
            }

            if (!exited)
            {
                Log.Error("The process {ProcessName} did not exit within the timeout of {Timeout}.", process.ProcessName, timeout);
            }
            return exited;
        }

        /// <summary>
        ///     Kills all processes in the list of processes to be killed asynchronously.
        /// </summary>
        /// <param name="timeout">
        ///     The amount of time to wait for each process to exit after being killed. Default is 30 seconds.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if all targeted processes were successfully killed; otherwise
        ///     <see langword="false"/>.
        /// </returns>
        public async Task<bool> KillAsync(TimeSpan? timeout = null)
        {
            // If nothing is being passed in to kill, immediately return true
            if (_processesToKill.Count == 0)
            {
                return true;
            }

            timeout ??= TimeSpan.FromSeconds(30);

            // Kill all processes which have a target on them asynchronously
            var tasks = _processesToKill.Select(process => Task.Run(() => KillProcess(process, timeout.Value)));
            var results = await Task.WhenAll(tasks);

            // If any processes failed to be killed, return false
            return !results.Any(killed => !killed);
        }

        /// <summary>
        ///     Kills all processes which have the given name asynchronously.
        /// </summary>
        /// <param name="processNames">
        ///     The names of the processes to be killed.
        /// </param>
        /// <param name="timeout">
        ///     The amount of time to wait for each process to exit after being killed. Default is 30 seconds.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if all targeted processes were successfully killed otherwise
        ///     <see langword="false"/>.
        /// </returns>
        public static async Task<bool> KillAsync(List<string> processNames, TimeSpan? timeout = null)
        {
            // Create a process killer for the list of process names asynchronously and kill the processes
            // Dispose the process killer after the processes are killed to prevent resource leakage
            using var processKiller = Target(processNames);
            return await processKiller.KillAsync(timeout);
        }

        public void Dispose()
        {
            foreach (var process in _processesToKill)
            {
                process?.Dispose();
            }
        }
    }

    #endregion
}
