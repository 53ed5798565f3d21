/*
 * Describes a machine: its id, Cyretix role, parent machine id, last sync time, nested hardware
 * description and status. Both machine ids are nullable, and all six values go to the
 * ValueEquatable base.
 */
using MITEVEX.Common.Enums;

namespace MITEVEX.Common.Models;

public class MachineInformationDto : ValueEquatable
{
    public Guid? MachineId { get; set; }
    public CyretixRole CyretixRole { get; set; }
    public Guid? CyretixParentMachineId { get; set; }
    public DateTime? LastSyncDateTimeUtc { get; set; }
    public HardwareInformationDto HardwareInformation { get; set; }
    public Status Status { get; set; }

    public MachineInformationDto()
    {
    }

    /// <summary>
    /// status is Status.Active when the argument is omitted; the parameterless constructor instead
    /// leaves Status at default(Status).
    /// </summary>
    public MachineInformationDto(Guid? machineId, CyretixRole cyretixRole, Guid? cyretixParentMachineId, DateTime? lastSyncDateTimeUtc, HardwareInformationDto hardwareInformation, Status status = Status.Active)
    {
        MachineId = machineId;
        CyretixRole = cyretixRole;
        CyretixParentMachineId = cyretixParentMachineId;
        LastSyncDateTimeUtc = lastSyncDateTimeUtc;
        HardwareInformation = hardwareInformation;
        Status = status;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return new object[] { MachineId, CyretixRole, CyretixParentMachineId, LastSyncDateTimeUtc, HardwareInformation, Status };
    }
}
