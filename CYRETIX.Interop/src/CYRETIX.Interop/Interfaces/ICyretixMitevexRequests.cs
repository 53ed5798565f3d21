/*
 * Declares the client contract for calls to a Mitevex service and to a parent Cyretix:
 * registration, connection codes, machine ids, product versions, installation packages, bulk
 * synchronization, log upload and auth tokens kept per origin. Every async call returns a
 * MitevexStatusCode, often paired with a nullable result, and accepts optional request id and
 * caller machine id overrides.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using CYRETIX.Interop.Http.Options;

namespace CYRETIX.Interop.Interfaces;

public interface ICyretixMitevexRequests
{
    /// <summary>
    /// Carries an origin and a token as a tuple, keyed by the same origin string that TokenFor
    /// takes.
    /// </summary>
    public event EventHandler<(string Origin, string Token)>? TokenChanged;

    Guid? MachineId { get; set; }
    MitevexStatusCode ResetAuthTokens();
    string TokenFor(string origin);
    /// <summary>
    /// Both registration calls take an explicit Mitevex URI and a numeric code; this one sends
    /// local machine information, and the next one sends a prepared registration request.
    /// </summary>
    Task<(RegistrationInformationDto? Registration, MitevexStatusCode Status)> AuthenticateWithRegistrationCodeAsync(Uri mitevexUri, MachineInformationDto localMachineInfo, int registrationCode, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    Task<(RegistrationInformationDto? Registration, MitevexStatusCode Status)> AuthenticateWithRegistrationRequestAsync(Uri mitevexUri, RegistrationRequestDto registrationRequest, int registrationCode, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// Takes local network information and no URI; RequestNetworkInformationAsync instead takes a
    /// URI and a connection code and returns a NetworkConfigurationDto.
    /// </summary>
    Task<(ConnectionCodeDto? ConnectionCode, MitevexStatusCode Status)> RequestConnectionCodeAsync(NetworkConfigurationDto localNetworkInfo, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    Task<(NetworkConfigurationDto? NetworkConfiguration, MitevexStatusCode Status)> RequestNetworkInformationAsync(Uri mitevexUri, int connectionCode, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// Needs both the client's global id and its machine id, and reports only a status.
    /// </summary>
    Task<MitevexStatusCode> UnregisterAsync(int clientGlobalId, Guid machineId, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);

    // Module functions
    Task<(Guid? MachineId, MitevexStatusCode Status)> RequestCyretixChildMachineIdAsync(MachineInformationDto childMachineInfo, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null, Uri? controllerUriOverride = null);
    /// <summary>
    /// propagate defaults to false here and in every bulk synchronization call below.
    /// </summary>
    Task<(IEnumerable<ProductVersionDto>? AvailableProductVersions, MitevexStatusCode Status)> RequestProductVersionsAsync(bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// Progress arrives through a callback that returns a Task; the method itself returns only a
    /// status.
    /// </summary>
    Task<MitevexStatusCode> GetRemoteDownloadProgressAsync(Guid packageId, Func<InstallProgressDto, Task> progressCallback, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// The package is not returned: headerCallback receives the package information, a long and an
    /// optional string dictionary, and buffersCallback receives the content as Memory&lt;byte&gt;
    /// chunks.
    /// </summary>
    Task<MitevexStatusCode> RequestInstallationPackageAsync(Guid packageId, Action<InstallPackageInformationDto, long, Dictionary<string, string>?> headerCallback, Action<Memory<byte>> buffersCallback, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// Each synchronization call returns a BulkOperationStatusDto typed by its input element, and
    /// that result is not nullable.
    /// </summary>
    Task<(BulkOperationStatusDto<MachineInformationDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeCollectedMachineInformationAsync(IEnumerable<MachineInformationDto> collectedMachineInfo, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    Task<(BulkOperationStatusDto<MachineSyncTimeDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeMachineSyncTimesAsync(IEnumerable<MachineSyncTimeDto> collectedMachineSyncTimes, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    Task<(BulkOperationStatusDto<MachineProductInstallationHistoryDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeInstallationHistoriesAsync(IEnumerable<MachineProductInstallationHistoryDto> collectedInstallationHistories, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    Task<(BulkOperationStatusDto<ProductApplicationDataDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeProductApplicationDataAsync(IEnumerable<ProductApplicationDataDto> collectedProductAppData, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// Log files are given as paths, and the bulk status is typed by string to match them;
    /// machineId is required here.
    /// </summary>
    Task<(BulkOperationStatusDto<string> SynchronizationStatus, MitevexStatusCode Status)> UploadLogsAsync(IEnumerable<string> logPaths, Guid machineId, bool propagate = false, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);

    // Consumer functions
    Task<MitevexStatusCode> AuthenticateWithCyretixParentAsync(Uri cyretixParentUri, Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);
    /// <summary>
    /// The returned Version is nullable, so check Status before using it.
    /// </summary>
    Task<(Version? Version, MitevexStatusCode Status)> IsCyretixParentAliveAsync(Guid? requestIdOverride = null, Guid? callerMachineIdOverride = null);

}
