// Stand-in for MITEVEX, the central server: the routes under mitevex/v1/ that a CYRETIX calls through
// CyretixRequestService (ICyretixMitevexRequests). Statuses are MitevexStatusCodes sent as HTTP status codes.
using System.Security.Claims;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using MITEVEX.Common.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Mitevex;

[ApiController]
[Authorize]
[Route("mitevex/v1")]
public class MitevexController(MitevexStore store, ILogger<MitevexController> log) : MitevexControllerBase
{
    private Guid? CallerMachineId => Guid.TryParse(User.FindFirst(MitevexStore.MachineIdClaim)?.Value, out var id) ? id : null;

    private static BulkOperationStatusDto<T> Echo<T>(IEnumerable<T> items, Func<T, bool> accepted) where T : class
    {
        var result = new BulkOperationStatusDto<T>();
        foreach (var item in items)
            result.Add(item, accepted(item) ? MitevexStatusCode.OK : MitevexStatusCode.Status607InvalidParameters);
        return result;
    }

    [AllowAnonymous]
    [HttpGet("IsAlive")]
    public ActionResult IsAlive() => Ok(typeof(MitevexController).Assembly.GetName().Version);

    /// <summary>What the stand-in keeps, to be looked at (not a MITEVEX route).</summary>
    [AllowAnonymous]
    [HttpGet("Received")]
    public ActionResult Received() => Content(store.Snapshot(), "application/json");

    [AllowAnonymous]
    [HttpPost("AuthenticateWithRegistrationRequest")]
    public ActionResult AuthenticateWithRegistrationRequest([FromQuery] int registrationCode, [FromBody] RegistrationRequestDto request)
    {
        var code = store.Catalogue.RegistrationCodes.FirstOrDefault(c => c.Code == registrationCode);
        if (code == null)
        {
            log.LogWarning("Registration refused: unknown registration code {Code}", registrationCode);
            return Result(MitevexStatusCode.Cmn_NotAuthorizedForThisResource);
        }

        var registration = store.Change(state =>
        {
            var machineId = request.MachineInformation?.MachineId ?? Guid.NewGuid();
            var secret = state.Registrations.TryGetValue(machineId, out var known) ? known.MachineSecret : MitevexStore.NewSecret();
            state.Registrations[machineId] = new Registration(machineId, code.Code, code.Entity, secret, DateTime.UtcNow);
            return state.Registrations[machineId];
        });

        var (_, status) = CreateAuthenticationToken(MitevexStore.Issuer, MitevexStore.Audience,
            [new Claim(MitevexStore.MachineIdClaim, registration.MachineId.ToString())], TimeSpan.FromDays(365), store.Catalogue.SigningKey);
        if (status.IsErrorCode())
            return Result(status);

        log.LogInformation("Registered machine {MachineId} for entity {EntityGlobalId}", registration.MachineId, code.Entity.GlobalId);
        return Ok(new RegistrationInformationDto(code.Entity, registration.MachineId, registration.MachineSecret));
    }

    [HttpPost("RemoveRegisteredEntity")]
    public ActionResult RemoveRegisteredEntity([FromQuery] int clientGlobalId, [FromQuery] Guid? machineId)
    {
        var id = machineId ?? CallerMachineId;
        var removed = store.Change(state =>
            id is { } m && (state.Registrations.TryGetValue(m, out var r) && r.Entity.GlobalId == clientGlobalId
                ? state.Registrations.Remove(m)
                : state.ChildMachines.Remove(m)));
        return Result(removed ? MitevexStatusCode.OK : MitevexStatusCode.NothingToDo);
    }

    [HttpPost("RequestConnectionCode")]
    public ActionResult RequestConnectionCode([FromBody] NetworkConfigurationDto networkConfiguration)
    {
        if ((networkConfiguration.MachineId ?? CallerMachineId) is not { } machineId)
            return Result(MitevexStatusCode.Status607InvalidParameters);

        // Get or extend: one code per machine, its expiry pushed out on each request
        var code = store.Change(state =>
        {
            var known = state.ConnectionCodes.Values.FirstOrDefault(c => c.MachineId == machineId);
            var code = new ConnectionCode(known?.Code ?? MitevexStore.NewConnectionCode(state), machineId,
                DateTime.UtcNow.AddMinutes(store.Catalogue.ConnectionCodeLifetimeMinutes), networkConfiguration);
            state.ConnectionCodes[code.Code] = code;
            return code;
        });
        return Ok(new ConnectionCodeDto(code.Code, code.ExpirationUtc));
    }

    [AllowAnonymous]
    [HttpGet("RequestNetworkInformation")]
    public ActionResult RequestNetworkInformation([FromQuery] int connectionCode)
    {
        var code = store.Read(state => state.ConnectionCodes.GetValueOrDefault(connectionCode));
        if (code == null || code.ExpirationUtc < DateTime.UtcNow)
            return Result(MitevexStatusCode.Status404NotFound);
        return Ok(code.NetworkConfiguration);
    }

    [HttpPost("RequestCyretixChildMachineId")]
    public ActionResult RequestCyretixChildMachineId([FromBody] MachineInformationDto childMachineInfo)
    {
        var machineId = store.Change(state =>
        {
            var id = childMachineInfo.MachineId ?? Guid.NewGuid();
            childMachineInfo.MachineId = id;
            state.ChildMachines[id] = childMachineInfo;
            return id;
        });
        return Ok(machineId);
    }

    [HttpGet("RequestProductVersions")]
    public ActionResult RequestProductVersions([FromQuery] bool propagate = false) => Ok(store.ProductVersions);

    [HttpGet("RequestInstallationPackage")]
    public ActionResult RequestInstallationPackage([FromQuery] Guid packageId)
    {
        var package = store.GetPackage(packageId);
        if (package == null)
            return Result(MitevexStatusCode.Status404NotFound);
        return MitevexStream.HttpResult.FromPackage(package, HttpContext.RequestAborted);
    }

    [HttpPost("SynchronizeCollectedMachineInformation")]
    public ActionResult SynchronizeCollectedMachineInformation([FromBody] List<MachineInformationDto> machineInformation, [FromQuery] bool propagate = false)
    {
        store.Change(state =>
        {
            foreach (var m in machineInformation.Where(m => m.MachineId != null))
                state.MachineInformation[m.MachineId!.Value] = m;
        });
        return Ok(Echo(machineInformation, m => m.MachineId != null));
    }

    [HttpPost("SynchronizeMachineSyncTimes")]
    public ActionResult SynchronizeMachineSyncTimes([FromBody] List<MachineSyncTimeDto> syncTimes, [FromQuery] bool propagate = false)
    {
        store.Change(state =>
        {
            foreach (var s in syncTimes)
                state.MachineSyncTimes[s.MachineId] = s.LastSyncDateTimeUtc;
        });
        return Ok(Echo(syncTimes, _ => true));
    }

    [HttpPost("SynchronizeInstallationHistoryRecords")]
    public ActionResult SynchronizeInstallationHistoryRecords([FromBody] List<MachineProductInstallationHistoryDto> histories, [FromQuery] bool propagate = false)
    {
        store.Change(state => state.InstallationHistory.AddRange(histories));
        return Ok(Echo(histories, _ => true));
    }

    [HttpPost("SynchronizeProductApplicationData")]
    public ActionResult SynchronizeProductApplicationData([FromBody] List<ProductApplicationDataDto> appData, [FromQuery] bool propagate = false)
    {
        store.Change(state =>
        {
            state.ApplicationData.RemoveAll(old => appData.Any(d => d.MachineId == old.MachineId && d.ProductId == old.ProductId));
            state.ApplicationData.AddRange(appData);
        });
        return Ok(Echo(appData, _ => true));
    }

    [HttpPost("UploadLogs")]
    public async Task<ActionResult> UploadLogs([FromForm] List<IFormFile> files, [FromQuery] Guid? machineId, [FromQuery] bool propagate = false)
    {
        var dir = Path.Combine(store.LogsDir, (machineId ?? CallerMachineId)?.ToString() ?? "unknown");
        Directory.CreateDirectory(dir);
        var result = new BulkOperationStatusDto<string>();
        foreach (var file in files)
        {
            var path = Path.Combine(dir, Path.GetFileName(file.FileName));
            for (var i = 1; System.IO.File.Exists(path); i++)
                path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(file.FileName)}_{i}{Path.GetExtension(file.FileName)}");
            await using (var fs = System.IO.File.Create(path))
                await file.CopyToAsync(fs);
            store.Change(state => state.Logs.Add(path));
            result.Add(file.FileName, MitevexStatusCode.OK);
        }
        return Ok(result);
    }

    /// <summary>MITEVEX is also the licence server, and this stand-in grants no licence: every licence call is refused.</summary>
    [AllowAnonymous]
    [AcceptVerbs("GET", "POST", Route = "{name}")]
    public ActionResult Other(string name) =>
        Result(name.Contains("licen", StringComparison.OrdinalIgnoreCase) ? MitevexStatusCode.StatusForbidden : MitevexStatusCode.Status404NotFound);
}
