/*
 * Declares the contract a product uses with the local Cyretix service: version reporting and
 * updates, product application data, licenses, machine id, state, liveness, and starting Cyretix
 * or its UI. Every call returns a MitevexStatusCode, mostly paired with a nullable result.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Interop.Http.Options;

namespace CYRETIX.Interop.Interfaces;

public interface ICyretixRequests
{
    string Hostname { get; }
    ushort TcpPort { get; }

    /// <summary>
    /// Unlike every other call here that takes propagate, this one defaults it to true.
    /// </summary>
    Task<MitevexStatusCode> ReportInstalledVersionAsync(Version version, bool propagate = true);
    Task<(Version? NewVersion, MitevexStatusCode Status)> GetLatestVersionAsync(bool propagate = false);
    /// <summary>
    /// timeout and progressCallback are optional; by default the install uses InstallMode.Silent
    /// and startCyretixUiIfNotRunning is true.
    /// </summary>
    Task<MitevexStatusCode> InstallUpdateNowAsync(Version targetVersion, TimeSpan? timeout = null, Func<InstallProgressDto, Task>? progressCallback = null, InstallMode installMode = InstallMode.Silent, bool startCyretixUiIfNotRunning = true);

    Task<MitevexStatusCode> SetProductApplicationData(string applicationData, bool propagate = false);
    Task<(string? ApplicationData, MitevexStatusCode Status)> GetCurrentProductApplicationData();

    Task<(IEnumerable<ProductLicenseDto>? ProductLicenses, MitevexStatusCode Status)> GetProductLicenses(bool propagate = false, bool allLicenses = true);

    Task<(Guid? MachineId, MitevexStatusCode Status)> GetMachineIdAsync();

    Task<(CyretixStateDto? CyretixState, MitevexStatusCode Status)> GetCyretixStateAsync();
    /// <summary>
    /// Passing null leaves the polling settings to the implementation; a new PollingOptions uses a
    /// 6 s interval, 5 s per request and a 5 min limit.
    /// </summary>
    Task<(Version? CyretixVersion, MitevexStatusCode Status)> IsCyretixAliveAsync(PollingOptions? pollingOptions = null);

    Task<MitevexStatusCode> StartCyretixAsync(bool startUI = false, bool showUI = false);
    Task<MitevexStatusCode> StartCyretixUiAsync(bool showUI = false);
    Task<(LicenseExpirationDto? LicenseExpirationTime, MitevexStatusCode Status)> GetLicenseExpirationTime(bool propagate = false);
}
