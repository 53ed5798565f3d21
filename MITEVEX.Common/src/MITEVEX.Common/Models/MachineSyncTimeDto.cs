/*
 * Pairs a machine id with its last sync time; the time is nullable, so a machine with no recorded
 * sync carries null.
 */
namespace MITEVEX.Common.Models;

public class MachineSyncTimeDto : ValueEquatable
{
    public Guid MachineId { get; set; }
    public DateTime? LastSyncDateTimeUtc { get; set; }

    public MachineSyncTimeDto()
    {

    }

    public MachineSyncTimeDto(Guid machineId, DateTime? lastSyncDateTimeUtc)
    {
        MachineId = machineId;
        LastSyncDateTimeUtc = lastSyncDateTimeUtc;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return new object[] { MachineId, LastSyncDateTimeUtc };
    }
}
