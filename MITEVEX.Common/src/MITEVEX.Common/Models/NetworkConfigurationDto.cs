/*
 * Network setup of one machine: an optional machine id, the system name, a TCP port and its
 * interfaces' addresses. All four values go to the ValueEquatable base.
 */
namespace MITEVEX.Common.Models;

public class NetworkConfigurationDto : ValueEquatable
{
    public Guid? MachineId { get; set; }
    public string SystemName { get; set; }
    /// <summary>
    /// As a ushort, the port is limited by its type to 0 through 65535.
    /// </summary>
    public ushort TcpPortNumber { get; set; }
    public IEnumerable<IPAddressDto> IPAddresses { get; set; }

    public NetworkConfigurationDto()
    {

    }

    public NetworkConfigurationDto(Guid? machineId, string systemName, ushort tcpPortNumber, IEnumerable<IPAddressDto> ipAddresses)
    {
        MachineId = machineId;
        SystemName = systemName;
        IPAddresses = ipAddresses;
        TcpPortNumber = tcpPortNumber;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return new object[] { MachineId, SystemName, TcpPortNumber, IPAddresses };
    }
}
