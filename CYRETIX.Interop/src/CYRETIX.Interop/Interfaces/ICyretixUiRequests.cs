/*
 * Declares the contract a Cyretix UI uses: registering with Mitevex, restarting, joining a parent,
 * unregistering, resetting, reading state, synchronizing machine information, listing product
 * versions, uploading logs, installing updates and polling liveness. Unlike
 * ICyretixMitevexRequests, these calls take no request id or caller machine id overrides.
 */
#pragma warning disable CS8604 // Possible null reference argument.

using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using CYRETIX.Interop.Enums;
using CYRETIX.Interop.Http.Options;

namespace CYRETIX.Interop.Interfaces;

public interface ICyretixUiRequests
{
    Task<MitevexStatusCode> RegisterWithMitevexAsync(int registrationCode);
    Task<MitevexStatusCode> Restart(TimeSpan delay);

    // Connection code workflows
    Task<(ConnectionCodeDto? ConnectionCode, MitevexStatusCode Status)> GetConnectionCodeAsync();
    /// <summary>
    /// Three overloads let a parent be given as a URI string, a NetworkConfigurationDto or a
    /// numeric connection code.
    /// </summary>
    Task<MitevexStatusCode> ConnectToParentAsync(string cyretixParentUri);
    Task<MitevexStatusCode> ConnectToParentAsync(NetworkConfigurationDto networkConfiguration);
    Task<MitevexStatusCode> ConnectToParentAsync(int connectionCode);

    Task<MitevexStatusCode> UnregisterAsync(int clientGlobalId);

    /// <summary>
    /// options are CyretixResetOptions flags and can be combined, for example Config | Licenses
    /// gives 0b101; the returned state is nullable.
    /// </summary>
    Task<(CyretixStateDto? State, MitevexStatusCode Status)> ResetCyretixAsync(CyretixResetOptions options);
    Task<(CyretixStateDto? CyretixState, MitevexStatusCode Status)> GetCyretixStateAsync();

    Task<(BulkOperationStatusDto<MachineInformationDto> SynchronizationStatus, MitevexStatusCode Status)> SynchronizeMachineInformationAsync(bool propagate = false);
    Task<(IEnumerable<ProductVersionDto>? AvailableProductVersions, MitevexStatusCode Status)> GetProductVersionsAsync(bool propagate = false);
    /// <summary>
    /// Takes no log paths, unlike the Mitevex upload, and its upload result is nullable there where
    /// it is not.
    /// </summary>
    Task<(BulkOperationStatusDto<string>? UploadResult, MitevexStatusCode Status)> UploadLogsAsync(bool propagate = false);
    Task<MitevexStatusCode> InstallUpdateAsync(InstallRequestDto installRequest, Func<InstallProgressDto, Task>? progressCallback = null);

    Task<(Version? CyretixVersion, MitevexStatusCode Status)> IsCyretixAliveAsync(PollingOptions? pollingOptions = null);
}
