/*
 * Immutable value holder that pairs a network interface name with a host name and a port number,
 * all set once by the constructor.
 */
namespace CYRETIX.UI.Models;

public class IPConfigModel
{
    public IPConfigModel(string interfaceName, string hostName, ushort portNumber)
    {
        InterfaceName = interfaceName;
        HostName = hostName;
        PortNumber = portNumber;
    }

    public string InterfaceName { get; }
    public string HostName { get; }
    public ushort PortNumber { get; }
}
