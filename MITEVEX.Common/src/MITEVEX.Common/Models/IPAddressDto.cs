/*
 * Describes one network interface's id, name, IPv4 address and subnet mask as strings;
 * NetworkConfigurationDto holds a list of these.
 */
namespace MITEVEX.Common.Models;

public class IPAddressDto : ValueEquatable
{
    public string InterfaceId { get; set; }
    public string InterfaceName { get; set; }
    public string IPv4Address { get; set; }
    public string SubnetMask { get; set; }

    public IPAddressDto()
    {

    }

    /// <summary>
    /// The address parameter fills IPv4Address, and no value is parsed or format-checked.
    /// </summary>
    public IPAddressDto(string interfaceId, string interfaceName, string address, string subnetMask)
    {
        InterfaceId = interfaceId;
        InterfaceName = interfaceName;
        IPv4Address = address;
        SubnetMask = subnetMask;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return new object[] { InterfaceId, InterfaceName, IPv4Address, SubnetMask };
    }
}
